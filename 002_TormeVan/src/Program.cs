/*
 * Configures and starts the web host. It sets up configuration, Serilog logging, two SQLite
 * databases, ASP.NET Identity with JWT bearer authentication, controllers and a HotChocolate
 * GraphQL endpoint. After the build it publishes the root service provider and the environment
 * through static holders, and creates both databases if they are missing. It then seeds the three
 * roles and builds the middleware pipeline, whose order decides which checks each request meets
 * first.
 */
using System.Text;
using HotChocolate.Types;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.FeatureManagement;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using Syridor.CodeKnight.Email;
using TormeVan;
using TormeVan.BusinessLayer.Identities;
using TormeVan.CustomMiddleware;
using TormeVan.Data;
using TormeVan.GraphQL;
using TormeVan.Models;
using TormeVan.Secuirty;
using TormeVan.Secuirty.TokenGeneration;
using TormeVan.ServiceProvider;
using TormeVan.Settings;
using TormeVan.Webhooks;

var builder = WebApplication.CreateBuilder(args);
// This source is added after the builder's default sources, so its keys override the same keys
// from appsettings. Because it is optional, a missing file is no error.
builder.Configuration.AddJsonFile(Path.Combine(Directory.GetCurrentDirectory(), "systemsettings.json"), optional: true, reloadOnChange: true);

Log.Logger = new LoggerConfiguration().ReadFrom.Configuration(builder.Configuration).WriteTo.Console().CreateLogger();
builder.Host.UseSerilog();

var workingFolder = Directory.GetCurrentDirectory();
// Both database files live in the process's current directory, so the working directory at launch
// decides which files are opened.
builder.Services.AddDbContext<ApplicationDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(workingFolder, "BraneVia")}"));
builder.Services.AddDbContext<VersionHistoryDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(workingFolder, "VersionHistory")}"));

builder.Services.AddIdentity<AspNetUser, AspNetRole>()
    .AddEntityFrameworkStores<ApplicationDbContext>()
    .AddUserValidator<CustomUserValidator<AspNetUser>>()
    .AddDefaultTokenProviders();
builder.Services.AddAuthentication(o =>
{
    o.DefaultScheme = JwtBearerDefaults.AuthenticationScheme;
    o.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
    o.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
}).AddJwtBearer(o => o.TokenValidationParameters = new TokenValidationParameters
{
    ValidateIssuer = false,
    ValidateAudience = false,
    IssuerSigningKey = JWTTokenGeneration.SigningKey(builder.Configuration),
});
builder.Services.AddAuthorization();

builder.Services.AddMemoryCache();
builder.Services.AddHttpContextAccessor();
builder.Services.AddFeatureManagement();
builder.Services.AddScoped<WebHookManager>();
// HotChocolate takes a root type registered here from the request's services, so Mutation holds that request's UserManager and provider.
builder.Services.AddScoped<Mutation>();
builder.Services.AddControllers().AddNewtonsoftJson();
// Each query resolver gets its own service scope (its own DbContext); mutations run one after another in the request scope.
builder.Services.AddGraphQLServer()
    .AddQueryType<Query>()
    .AddMutationType<Mutation>()
    .ModifyOptions(o =>
    {
        o.DefaultQueryDependencyInjectionScope = DependencyInjectionScope.Resolver;
        o.DefaultMutationDependencyInjectionScope = DependencyInjectionScope.Request;
    });

// The SMTP settings are copied once at start into a static, so later edits to the reloading
// configuration don't reach them. A missing section gives default SmtpSettings instead of null.
SmtpConfiguration.Settings = builder.Configuration.GetSection("SmtpConfiguration").Get<SmtpSettings>() ?? new SmtpSettings();

var app = builder.Build();
// These are set before any request runs, so code built outside dependency injection can reach
// services and the environment from the first request on.
ServiceLocator.Instance = app.Services;
StaticHostingEnvironment.WebHostEnvironment = app.Environment;

using (var scope = app.Services.CreateScope())
{
    var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
    // EnsureCreated builds the schema only when the database has none; it does not alter an
    // existing file.
    foreach (var database in new DbContext[] { context, scope.ServiceProvider.GetRequiredService<VersionHistoryDbContext>() })
    {
        database.Database.EnsureCreated();
        // EF Core creates SQLite files in WAL mode; with a rollback journal each committed row is in the main file the admin downloads copy.
        database.Database.ExecuteSqlRaw("PRAGMA journal_mode = DELETE");
    }
    foreach (var (id, name) in new[] {
        (SecurityConstants.AdministrationRoleId, SecurityConstants.AdministrationRoleName),
        (SecurityConstants.EditorRoleId, SecurityConstants.EditorRoleName),
        (SecurityConstants.GuestRoleId, SecurityConstants.GuestRoleName) })
    {
        // Roles are matched by their fixed id, so a restart adds nothing twice, and a stored role
        // keeps its stored name.
        if (!context.AspNetRoles.Any(r => r.Id == id))
            context.AspNetRoles.Add(new AspNetRole { Id = id, Name = name, NormalizedName = name.ToUpperInvariant() });
    }
    context.SaveChanges();
}

// These two run ahead of static files and routing, so they see every request, including file
// requests.
app.UseMiddleware<PreflightRequestMiddleware>();
app.UseMiddleware<RestrictGetRequestsMiddleware>();
app.UseStaticFiles();
app.UseSerilogRequestLogging();
app.UseRouting();
// The API key check runs after routing has chosen the endpoint and before JWT authentication and
// authorization.
app.UseMiddleware<CheckForApiKey>();
app.UseAuthentication();
app.UseAuthorization();
app.UseMiddleware<AllowIframeMiddleware>();
app.MapControllers();
app.MapControllerRoute("default", "{controller}/{action}/{id?}");
app.MapGraphQL();

app.Run();

public partial class Program { }
