using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TormeVan.Data;
using TormeVan.Models;
using TormeVan.Secuirty.LDAP;

namespace TormeVan.Tests;

public class LdapTests
{
    private static string Person(string uid, string first, string last) =>
        $"dn: uid={uid},{Slapd.BaseDn}\nobjectClass: inetOrgPerson\nuid: {uid}\ncn: {first} {last}\nsn: {last}\ngivenName: {first}\nmail: {uid}@example.org\n\n";

    [Fact]
    public async Task DirectoryUsersAreFoundAndEnsureUserInDbAddsThemOnce()
    {
        using var slapd = new Slapd(Person("ann", "Ann", "Lee") + Person("bob", "Bob", "Stone"));
        using var factory = new TormeVanFactory(new()
        {
            ["Ldap:Server"] = "127.0.0.1", ["Ldap:Port"] = slapd.Port.ToString(), ["Ldap:BindDn"] = Slapd.BindDn,
            ["Ldap:BindPassword"] = Slapd.Password, ["Ldap:BaseDn"] = Slapd.BaseDn,
        });
        factory.CreateClient();
        using var scope = factory.Services.CreateScope();
        var ldap = new LdapAuthentication(scope.ServiceProvider.GetRequiredService<IConfiguration>());

        Assert.Equal(new[] { "ann@example.org", "bob@example.org" }, ldap.GetUsers().Select(u => u.Email).Order());
        // The filter Query.Users searches with when no cached user matches.
        var found = Assert.Single(ldap.GetUsers("(|(sAMAccountName=*sto*)(mail=*sto*)(givenName=*sto*)(sn=*sto*))"));
        Assert.Equal(("Bob", "Stone"), (found.FirstName, found.LastName));
        Assert.Null(ldap.GetUserByEmail("nobody@example.org"));
        Assert.Empty(new LdapAuthentication(new ConfigurationBuilder().Build()).GetUsers());

        var bob = ldap.GetUserByEmail("bob@example.org");
        Assert.Equal(found.Id, bob.Id);
        var context = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        var userManager = scope.ServiceProvider.GetRequiredService<UserManager<AspNetUser>>();
        ldap.EnsureUserInDB(bob.UserName, bob, userManager, context);
        ldap.EnsureUserInDB(bob.UserName, ldap.GetUserByEmail("bob@example.org"), userManager, context);
        var stored = Assert.Single(context.AspNetUsers.Where(u => u.Email == "bob@example.org"));
        Assert.Equal((bob.Id, "bob@example.org", "Stone"), (stored.Id, stored.UserName, stored.LastName));

        // editUser with provider LDAP stores the directory user, on every request.
        var client = GraphQLTests.As(factory, stored);
        var ann = ldap.GetUserByEmail("ann@example.org");
        foreach (var name in new[] { "Annie", "Anna" })
            await GraphQLTests.Gql(client, $"mutation {{ editUser(editUserDTO:{{id:\"{ann.Id}\", provider:\"LDAP\", username:\"ann\", email:\"ann@example.org\", firstName:\"{name}\", lastName:\"Lee\"}}) {{ firstName }} }}");
        Assert.Equal("Anna", context.AspNetUsers.AsNoTracking().Single(u => u.Id == ann.Id).FirstName);
    }
}
