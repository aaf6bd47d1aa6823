// Stand-in for WMI (System.Management): the one query the installer asks, Win32_Process, answered
// from this machine's processes in /proc. A Mono process is named by the .exe it runs, as Windows
// would name it. Any other class is an error, as an unknown WMI class is.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception { public ManagementException(string message) : base(message) { } }

    public class ManagementObject
    {
        readonly Dictionary<string, object> values;
        internal ManagementObject(Dictionary<string, object> values) { this.values = values; }
        /// <summary>
        /// A property the object lacks gives null here, whereas the real indexer throws a
        /// ManagementException.
        /// </summary>
        public object this[string property] { get { object v; return values.TryGetValue(property, out v) ? v : null; } }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public int Count { get { return items.Count; } }
        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectCollection Get()
        {
            // Only the class is checked: a WHERE clause or column list is ignored, so every
            // readable process comes back, whereas real WMI returns only the matching rows.
            if (!Regex.IsMatch(query, @"\bFROM\s+Win32_Process\b", RegexOptions.IgnoreCase)) throw new ManagementException("Invalid class");
            var list = new List<ManagementObject>();
            foreach (string dir in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try
                {
                    string[] args = File.ReadAllText(Path.Combine(dir, "cmdline")).TrimEnd('\0').Split('\0');
                    string exe = new FileInfo(Path.Combine(dir, "exe")).Exists ? ReadLink(Path.Combine(dir, "exe")) : null;
                    if (exe != null && Path.GetFileName(exe).StartsWith("mono"))
                        foreach (string a in args)
                            if (a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { exe = Path.GetFullPath(Path.Combine(ReadLink(Path.Combine(dir, "cwd")) ?? "/", a)); break; }
                    list.Add(new ManagementObject(new Dictionary<string, object> {
                        { "ProcessId", (uint)pid }, { "Name", exe != null ? Path.GetFileName(exe) : args[0] },
                        { "ExecutablePath", exe }, { "CommandLine", string.Join(" ", args) } }));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return new ManagementObjectCollection(list);
        }

        static string ReadLink(string path)
        {
            var buffer = new byte[4096];
            int n = readlink(path, buffer, buffer.Length);
            return n > 0 ? System.Text.Encoding.UTF8.GetString(buffer, 0, n) : null;
        }

        [System.Runtime.InteropServices.DllImport("libc", SetLastError = true)]
        static extern int readlink(string path, byte[] buffer, int size);

        public void Dispose() { }
    }
}
