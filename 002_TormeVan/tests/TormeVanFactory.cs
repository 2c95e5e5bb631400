/*
 * Gives each app instance its own temporary folder. The constructor copies appsettings.json and
 * the EmailTemplates, CertificateTemplates, protected and wwwroot trees from the project folder.
 * It writes any given settings as appsettings.Development.json and makes that folder the process's
 * current directory as well as the host's content root. Db and AddUser open a service scope on the
 * running app to change its data directly. Tests in the assembly run one at a time, which a
 * process-wide current directory needs.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using TormeVan.Data;
using TormeVan.Models;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TormeVan.Tests;

/// <summary>
/// Starts the real Program in a new empty working folder that holds a copy of the files TormeVan ships.
/// </summary>
public class TormeVanFactory : WebApplicationFactory<Program>
{
    /// <summary>
    /// Four levels above the build output, so tests/bin/&lt;configuration&gt;/&lt;framework&gt;/
    /// resolves to the folder that holds tests.
    /// </summary>
    public static readonly string ProjectFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    public string Folder { get; } = Directory.CreateTempSubdirectory("tormevan").FullName;

    public TormeVanFactory(Dictionary<string, string> settings = null)
    {
        // Only files whose first relative path segment is one of these names are copied; for
        // example, wwwroot/css/a.css has the segment wwwroot.
        foreach (var file in Directory.GetFiles(ProjectFolder, "*", SearchOption.AllDirectories)
                     .Where(f => Path.GetRelativePath(ProjectFolder, f).Split('/')[0].Is("appsettings.json", "EmailTemplates", "CertificateTemplates", "protected", "wwwroot")))
        {
            var target = Path.Combine(Folder, Path.GetRelativePath(ProjectFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        if (settings != null)
            File.WriteAllText(Path.Combine(Folder, "appsettings.Development.json"), System.Text.Json.JsonSerializer.Serialize(
                settings.GroupBy(s => s.Key.Split(':')[0]).ToDictionary(g => g.Key, g => g.ToDictionary(s => s.Key.Split(':')[1], s => s.Value))));
        Directory.SetCurrentDirectory(Folder);
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseContentRoot(Folder);

    /// <summary>Changes the database as the program's own context sees it, and saves.</summary>
    public void Db(Action<ApplicationDbContext> change)
    {
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
        change(db);
        db.SaveChanges();
    }

    /// <summary>
    /// Creates the user through UserManager with no password, and fails the test with Identity's
    /// error descriptions if creation is refused.
    /// </summary>
    public async Task<AspNetUser> AddUser(string email, string apiKey = null)
    {
        using var scope = Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<AspNetUser>>();
        var user = new AspNetUser { UserName = email, Email = email, ApiKey = apiKey };
        var result = await users.CreateAsync(user);
        Assert.True(result.Succeeded, string.Join(", ", result.Errors.Select(e => e.Description)));
        return user;
    }
}

static class StringExtensions
{
    /// <summary>
    /// True when value equals any of the listed strings.
    /// </summary>
    public static bool Is(this string value, params string[] any) => any.Contains(value);
}
