/*
 * Makes the one HMAC-SHA256 key from the UTF-8 bytes of the Jwt:Key setting. Program uses
 * SigningKey to validate incoming tokens, and GenerateJwtToken signs new tokens with the same key.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using TormeVan.Models;
using TormeVan.ServiceProvider;

namespace TormeVan.Secuirty.TokenGeneration
{
    public static class JWTTokenGeneration
    {
        public static SymmetricSecurityKey SigningKey(IConfiguration config) =>
            new(Encoding.UTF8.GetBytes(config["Jwt:Key"]));

        /// <summary>
        /// A bearer token for the user, issued by the host that was asked, with the claims the API reads.
        /// </summary>
        public static string GenerateJwtToken(AspNetUser user, string host)
        {
            var config = ServiceLocator.GetService<IConfiguration>();
            var claims = new[]
            {
                new Claim("id", user.Id),
                new Claim(ClaimTypes.NameIdentifier, user.Id),
                new Claim(ClaimTypes.Email, user.Email ?? ""),
                new Claim(ClaimTypes.Name, user.UserName ?? ""),
            };
            // The host is both issuer and audience, and the token expires seven days after it is
            // issued.
            var token = new JwtSecurityToken(host, host, claims, expires: DateTime.UtcNow.AddDays(7),
                signingCredentials: new SigningCredentials(SigningKey(config), SecurityAlgorithms.HmacSha256));
            return new JwtSecurityTokenHandler().WriteToken(token);
        }
    }
}
