// Stand-in for WMI's System.Management, which throws under Mono. It answers queries of the form
// "SELECT a, b FROM Win32_Process WHERE Name = 'x'" from the process table in /proc: Name is the
// program's file name (a Windows name's ".exe" is ignored), ProcessId its id, CommandLine its arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _queryString;

        public ManagementObjectSearcher(string queryString)
        {
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // The SELECT list is not checked against the result: every match carries Name,
            // ProcessId and CommandLine, whereas WMI returns only the selected properties and
            // throws on any other.
            var query = Regex.Match(_queryString, @"^\s*SELECT\s+(.+?)\s+FROM\s+Win32_Process(?:\s+WHERE\s+Name\s*=\s*'([^']*)')?\s*$", RegexOptions.IgnoreCase);
            if (!query.Success) throw new ManagementException("Invalid query");

            string name = query.Groups[2].Success ? query.Groups[2].Value : null;
            var found = new List<ManagementObject>();
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int id)) continue;
                string[] args;
                try
                {
                    args = File.ReadAllText(Path.Combine(dir, "cmdline")).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                }
                catch (IOException) { continue; }
                catch (UnauthorizedAccessException) { continue; }
                // Processes with an empty cmdline, such as kernel threads, are left out, unlike
                // WMI, which lists every process.
                if (args.Length == 0) continue;

                var process = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Name"] = Path.GetFileName(args[0]),
                    ["ProcessId"] = (uint)id,
                    ["CommandLine"] = string.Join(" ", args)
                };
                if (name != null && !SameProgram((string)process["Name"], name)) continue;
                found.Add(new ManagementObject(process));
            }
            return new ManagementObjectCollection(found);
        }

        public void Dispose() { }

        private static bool SameProgram(string a, string b) =>
            string.Equals(StripExe(a), StripExe(b), StringComparison.OrdinalIgnoreCase);

        private static string StripExe(string name) =>
            name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - 4) : name;
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) => _objects = objects;

        public IEnumerator GetEnumerator() => _objects.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObject
    {
        private readonly IDictionary<string, object> _properties;

        internal ManagementObject(IDictionary<string, object> properties) => _properties = properties;

        public object this[string propertyName] =>
            _properties.TryGetValue(propertyName, out var value) ? value : throw new ManagementException("Not found");
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }
}
