using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

/// <summary>
/// Where the installer works, and its log. With --sandbox every folder it writes (home, app data,
/// the install folder, the Start menu and the registry) lives under the sandbox root, so a test
/// install never touches the real ones; the Real* folders are always this computer's own.
/// </summary>
internal static class Sys
{
    public static bool Sandbox, Fresh, NoLogFile, Quiet;
    public static string SandboxRoot;
    /// <summary>Every note of this run, for the report.</summary>
    public static readonly List<string> Lines = new List<string>();

    static string In(string real, params string[] sandboxed) { return Sandbox ? Path.Combine(SandboxRoot, Path.Combine(sandboxed)) : real; }

    public static string RealAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData); } }
    public static string RealLocalAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
    public static string Home { get { return In(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "home"); } }
    public static string Documents { get { return In(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "home", "Documents"); } }
    public static string Downloads { get { return Path.Combine(Home, "Downloads"); } }
    public static string LocalAppData { get { return In(RealLocalAppData, "LocalAppData"); } }
    public static string AppData { get { return In(RealAppData, "AppData"); } }
    public static string StartMenu { get { return In(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "StartMenu"); } }
    /// <summary>%APPDATA%\zalriVia, where the suite keeps account.json, tokens and reports.</summary>
    public static string StateDir { get { return Path.Combine(AppData, "zalriVia"); } }
    public static string InstallDir { get { return Path.Combine(LocalAppData, "Programs", "zalriVia"); } }
    static string LogFile { get { return Path.Combine(StateDir, "setup-log.txt"); } }

    /// <summary>One line of the install log, kept for the report and written to the log file.</summary>
    public static void Note(string line)
    {
        string stamped = DateTime.Now.ToString("HH:mm:ss ") + line;
        lock (Lines) Lines.Add(stamped);
        if (NoLogFile) return;
        try { Directory.CreateDirectory(StateDir); File.AppendAllText(LogFile, stamped + Environment.NewLine); } catch { }
    }
}

/// <summary>
/// The registry, hives "HKCU" and "HKLM". Set records what it changed, so uninstall can put it
/// back. In a sandbox the values live in a file under the sandbox root instead.
/// </summary>
internal static class Reg
{
    static string SandboxFile { get { return Path.Combine(Sys.SandboxRoot, "registry.json"); } }

    static Dictionary<string, object> Sandboxed()
    {
        try { if (File.Exists(SandboxFile)) return (Dictionary<string, object>)Json.Parse(File.ReadAllText(SandboxFile)); } catch { }
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    static string KeyName(string hive, string key) { return hive + "\\" + key.TrimEnd('\\'); }
    static RegistryKey Root(string hive) { return hive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser; }

    public static object Get(string hive, string key, string name)
    {
        try
        {
            if (Sys.Sandbox)
            {
                object values, v;
                return Sandboxed().TryGetValue(KeyName(hive, key), out values) && ((Dictionary<string, object>)values).TryGetValue(name, out v) ? v : null;
            }
            using (RegistryKey k = Root(hive).OpenSubKey(key)) return k == null ? null : k.GetValue(name);
        }
        catch { return null; }
    }

    public static string GetString(string hive, string key, string name)
    {
        object v = Get(hive, key, name);
        return v == null ? null : Convert.ToString(v);
    }

    public static bool KeyExists(string hive, string key)
    {
        if (Sys.Sandbox) return Sandboxed().ContainsKey(KeyName(hive, key));
        try { using (RegistryKey k = Root(hive).OpenSubKey(key)) return k != null; } catch { return false; }
    }

    /// <summary>Writes the value; false when it couldn't be written.</summary>
    public static bool Set(string hive, string key, string name, object value, RegistryValueKind kind)
    {
        object before = Get(hive, key, name);
        try
        {
        if (Sys.Sandbox)
        {
            var all = Sandboxed();
            object values;
            if (!all.TryGetValue(KeyName(hive, key), out values)) all[KeyName(hive, key)] = values = new Dictionary<string, object>();
            ((Dictionary<string, object>)values)[name] = value;
            Files.WriteAtomic(SandboxFile, Json.Write(all));
        }
        else
            using (RegistryKey k = Root(hive).CreateSubKey(key)) k.SetValue(name, value, kind);
        }
        catch (Exception e) { Sys.Note("registry: couldn't set " + KeyName(hive, key) + "\\" + name + ": " + e.Message); return false; }
        Record.Add(new Dictionary<string, object> { { "type", "reg" }, { "hive", hive }, { "key", key }, { "name", name },
            { "existed", before != null }, { "before", before == null ? null : Convert.ToString(before) }, { "kind", kind.ToString() }, { "after", Convert.ToString(value) } });
        return true;
    }

    public static void DeleteValue(string hive, string key, string name)
    {
        if (Sys.Sandbox)
        {
            var all = Sandboxed();
            object values;
            if (all.TryGetValue(KeyName(hive, key), out values) && ((Dictionary<string, object>)values).Remove(name)) Files.WriteAtomic(SandboxFile, Json.Write(all));
            return;
        }
        try { using (RegistryKey k = Root(hive).OpenSubKey(key, true)) if (k != null) k.DeleteValue(name, false); } catch { }
    }

    public static void DeleteTree(string hive, string key)
    {
        if (Sys.Sandbox)
        {
            var all = Sandboxed();
            foreach (string k in new List<string>(all.Keys))
                if (k.Equals(KeyName(hive, key), StringComparison.OrdinalIgnoreCase) || k.StartsWith(KeyName(hive, key) + "\\", StringComparison.OrdinalIgnoreCase)) all.Remove(k);
            Files.WriteAtomic(SandboxFile, Json.Write(all));
            return;
        }
        try { Root(hive).DeleteSubKeyTree(key, false); } catch { }
    }
}

/// <summary>What the install changed, in order, kept in the state folder for uninstall.</summary>
internal static class Record
{
    static string FilePath { get { return Path.Combine(Sys.StateDir, "install-record.json"); } }

    public static void Add(Dictionary<string, object> change)
    {
        var all = All();
        all.Add(change);
        Files.WriteAtomic(FilePath, Json.Write(all));
    }

    public static List<Dictionary<string, object>> All()
    {
        var list = new List<Dictionary<string, object>>();
        try
        {
            if (File.Exists(FilePath))
                foreach (object o in (object[])Json.Parse(File.ReadAllText(FilePath)))
                    if (o is Dictionary<string, object>) list.Add((Dictionary<string, object>)o);
        }
        catch { }
        return list;
    }

    public static void Clear() { try { File.Delete(FilePath); } catch { } }
}

/// <summary>The files the payload put in the install folder, so an update or uninstall knows them.</summary>
internal static class InstalledFiles
{
    static string FilePath { get { return Path.Combine(Sys.StateDir, "installed-files.txt"); } }
    public static void Add(List<string> files) { Directory.CreateDirectory(Sys.StateDir); File.AppendAllLines(FilePath, files); }
    public static void Clear() { try { File.Delete(FilePath); } catch { } }
}

internal static class Files
{
    /// <summary>Writes through a side file swapped in, so readers see the old text or the new, never half.</summary>
    public static void WriteAtomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }

    /// <summary>A copy of the file beside it, once, before the installer first changes it; returns the copy's path.</summary>
    public static string Backup(string path)
    {
        string copy = path + ".zalrivia-backup";
        if (File.Exists(path) && !File.Exists(copy)) File.Copy(path, copy);
        return copy;
    }

    /// <summary>Copies over a file that may be running: a busy one is moved aside first, and removed later.</summary>
    public static void CopyOverBusy(string from, string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to));
        try { File.Copy(from, to, true); }
        catch (IOException)
        {
            File.Move(to, to + "." + DateTime.Now.Ticks + ".old");
            File.Copy(from, to, true);
        }
    }

    /// <summary>Removes what CopyOverBusy moved aside, now that nothing runs it.</summary>
    public static void DeleteMovedAside(string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (string f in Directory.GetFiles(dir, "*.old", SearchOption.AllDirectories)) try { File.Delete(f); } catch { }
    }

    public static void DeleteTree(string dir)
    {
        if (!Directory.Exists(dir)) return;
        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(dir, true);
    }

    /// <summary>True when a file can be written in the folder (or the file's folder).</summary>
    public static bool Writable(string path)
    {
        try
        {
            string dir = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
            Directory.CreateDirectory(dir);
            string probe = Path.Combine(dir, ".zalrivia-write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch { return false; }
    }
}

internal static class Json
{
    public static object Parse(string text) { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text); }
    public static string Write(object value) { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value); }
}
