/*
 * Builds a throwaway slapd for each instance. It writes a slapd.conf that includes three schema
 * files and declares an mdb database in a temporary folder. It loads the base entry and the
 * caller's LDIF offline with slapadd, then starts slapd on the chosen port and probes it with TCP
 * connections until one succeeds. Dispose kills the process, waits for it and deletes the folder.
 */
using System.Diagnostics;
using System.Net.Sockets;

namespace TormeVan.Tests;

/// <summary>
/// Debian's slapd on a free port of 127.0.0.1 with a temporary config and database holding the given LDIF
/// under dc=example,dc=org (bind as cn=admin,dc=example,dc=org / secret).
/// </summary>
public sealed class Slapd : IDisposable
{
    public const string BaseDn = "dc=example,dc=org", BindDn = "cn=admin,dc=example,dc=org", Password = "secret";
    private readonly Process _process;
    private readonly string _folder = Directory.CreateTempSubdirectory("slapd").FullName;
    public int Port { get; } = Listeners.FreePort();

    public Slapd(string ldif)
    {
        Directory.CreateDirectory(Path.Combine(_folder, "db"));
        var config = Path.Combine(_folder, "slapd.conf");
        File.WriteAllText(config, string.Concat(new[] { "core", "cosine", "inetorgperson" }.Select(s => $"include /etc/ldap/schema/{s}.schema\n")) +
            $"modulepath /usr/lib/ldap\nmoduleload back_mdb\ndatabase mdb\nsuffix \"{BaseDn}\"\nrootdn \"{BindDn}\"\nrootpw {Password}\ndirectory {_folder}/db\n");
        // LDIF entries are separated by a blank line, so the caller's text starts its own entries
        // after the base entry.
        File.WriteAllText(Path.Combine(_folder, "data.ldif"), $"dn: {BaseDn}\nobjectClass: dcObject\nobjectClass: organization\no: Example\ndc: example\n\n{ldif}");
        // slapadd must finish before slapd starts, because both use the same database folder.
        Process.Start("/usr/sbin/slapadd", ["-f", config, "-l", Path.Combine(_folder, "data.ldif")]).WaitForExit();
        // Debug level 0 keeps slapd in the foreground as this child process, so Kill in Dispose
        // stops the server itself.
        _process = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", ["-f", config, "-h", $"ldap://127.0.0.1:{Port}/", "-d", "0"]) { RedirectStandardError = true });
        // Probes every 100 ms. The filter lets SocketException through once i reaches 50, so a
        // server that is not listening after about 5 seconds makes the constructor throw.
        for (var i = 0; ; i++)
            try { using var probe = new TcpClient("127.0.0.1", Port); return; }
            catch (SocketException) when (i < 50) { Thread.Sleep(100); }
    }

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(_folder, true);
    }
}
