using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

// Reads Claude Desktop's persisted settings so the Status panel can show the
// truth instead of asking a question. Mirrors CodexState.cs. Best-effort by
// design: a settings file of unknown shape renders as an unknown row, never a
// guess.
static class ClaudeState
{
    /// <summary>
    /// MaxJsonLength is raised so large settings files are not rejected by the serializer's default
    /// limit.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    static Dictionary<string, object> Load(string path)
    {
        // A missing, unreadable or non-object file gives null, and the helpers below accept null,
        // so a lookup chain just ends in null.
        try { return File.Exists(path) ? Json.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object> : null; }
        catch { return null; }
    }
    static Dictionary<string, object> Obj(Dictionary<string, object> d, string key)
    {
        object v; return d != null && d.TryGetValue(key, out v) ? v as Dictionary<string, object> : null;
    }
    static string Str(Dictionary<string, object> d, string key)
    {
        object v; return d != null && d.TryGetValue(key, out v) ? v as string : null;
    }
    static object Bool(Dictionary<string, object> d, string key)
    {
        // Returns a boxed bool or null; null means absent or not a boolean, so callers can apply
        // their own default.
        object v; return d != null && d.TryGetValue(key, out v) && v is bool ? v : null;
    }
    static string Norm(string path)
    {
        // Expands variables, makes the path absolute, drops trailing backslashes and lowercases,
        // so the same folder matches regardless of spelling; a bad path is only lowercased.
        try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path)).TrimEnd('\\').ToLowerInvariant(); }
        catch { return (path ?? "").ToLowerInvariant(); }
    }
    // A bare array, or the first of the named members that holds one; any
    // other shape yields null.
    static object[] ListIn(object root, params string[] names)
    {
        if (root is object[]) return (object[])root;
        var d = root as Dictionary<string, object>;
        if (d != null) foreach (var n in names) { object v; if (d.TryGetValue(n, out v) && v is object[]) return (object[])v; }
        return null;
    }

    public static Dictionary<string, object> Read()
    {
        var r = new Dictionary<string, object>();
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string appdata = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        // A managed policy's default mode wins over the user's own.
        var user = Load(Path.Combine(home, ".claude\\settings.json"));
        var managed = Load(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ClaudeCode\\managed-settings.json"));
        var policy = Str(Obj(managed, "permissions"), "defaultMode");
        // A managed defaultMode, when present, overrides the user's; managedMode records which one
        // applied.
        r["defaultMode"] = policy ?? Str(Obj(user, "permissions"), "defaultMode");
        r["managedMode"] = policy != null;
        var mem = Bool(user, "autoMemoryEnabled"); // absent means the product default on
        r["autoMemory"] = mem == null || (bool)mem;
        bool webDenied = false;
        var perms = Obj(user, "permissions");
        object deny;
        if (perms != null && perms.TryGetValue("deny", out deny) && deny is object[])
            foreach (var e in (object[])deny)
            {
                // A deny entry like "WebFetch(domain:x)" is reduced to its tool name, so any
                // scoped rule for either web tool counts as denying web access.
                var tool = (Convert.ToString(e) ?? "").Split('(')[0].Trim();
                if (tool == "WebSearch" || tool == "WebFetch") webDenied = true;
            }
        r["webDenied"] = webDenied;

        var cfg = Load(Path.Combine(appdata, "Claude\\claude_desktop_config.json"));
        var prefs = Obj(cfg, "preferences");
        bool approved = false;
        var bypass = Obj(prefs, "bypassPermissionsOptInByAccount");
        // The switch counts as approved if any account has opted in.
        if (bypass != null) foreach (var v in bypass.Values) if (v is bool && (bool)v) approved = true;
        r["bypassSwitch"] = approved;

        r["remoteControl"] = Bool(prefs, "ccRemoteControlDefaultEnabled");
        r["chromePaired"] = !string.IsNullOrEmpty(Str(Obj(prefs, "chromeExtension"), "pairedDeviceId"));

        // Uses the app's configured files folder when set, else Documents\Claude Files under the
        // user's home.
        string folder = !string.IsNullOrEmpty(Program.FilesDir) ? Program.FilesDir : Path.Combine(home, "Documents\\Claude Files");
        string folderMode = null;
        var epx = Obj(prefs, "epitaxyPrefs");
        if (epx != null) foreach (var top in epx)
            if (top.Key.StartsWith("epitaxy-folder-permission-mode-v2.") && top.Value as Dictionary<string, object> != null)
                foreach (var kv in (Dictionary<string, object>)top.Value)
                    if (kv.Value is string && Norm(kv.Key) == Norm(folder)) folderMode = (string)kv.Value;
        r["folderMode"] = folderMode;

        // The plan name lives in .claude.json.
        r["plan"] = Str(Obj(Load(Path.Combine(home, ".claude.json")), "oauthAccount"), "planDisplayName");

        // The Claude extension counts as installed when any Chrome profile holds
        // a non-empty extension directory for it. Any failure leaves it off.
        bool chrome = false;
        try
        {
            string ud = Path.Combine(local, "Google\\Chrome\\User Data");
            if (Directory.Exists(ud))
                foreach (var pr in Directory.GetDirectories(ud))
                {
                    string ext = Path.Combine(pr, "Extensions\\fcoeoabgfenejglbffodgkkbkcdhcgfn");
                    // An empty extension directory is not treated as installed.
                    if (Directory.Exists(ext) && Directory.GetFileSystemEntries(ext).Length > 0) { chrome = true; break; }
                }
        }
        catch { }
        r["chromeInstalled"] = chrome;

        // Each reader touches one file, parses defensively, and leaves null on
        // any failure.
        object connected = null;
        try
        {
            // Next to the app's own data directory.
            var cj = Load(Path.Combine(Path.GetDirectoryName(Security.AppDir), "connectors.json"));
            var live = ListIn(cj, "connected");
            if (live != null)
            {
                var con = new List<string>();
                foreach (var x in live)
                {
                    var name = Convert.ToString(x);
                    // Only these four connector names are reported; any other entries are ignored.
                    if (name == "email" || name == "calendar" || name == "contacts" || name == "cloud files") con.Add(name); // vocabulary we name
                }
                // An empty list means the file was read and none are connected, which differs from
                // null.
                connected = con;
            }
        }
        catch { }
        r["connected"] = connected;

        int tasks = 0;
        try
        {
            // <account>\<session>\scheduled-tasks.json under the desktop app's
            // user data: an array of task objects, or an object holding one.
            // enabled absent means on; a file we cannot find or parse
            // contributes nothing.
            var sessions = Path.Combine(appdata, "Claude\\claude-code-sessions");
            if (Directory.Exists(sessions))
                foreach (var account in Directory.GetDirectories(sessions))
                    foreach (var session in Directory.GetDirectories(account))
                    {
                        var f = Path.Combine(session, "scheduled-tasks.json");
                        if (!File.Exists(f)) continue;
                        object[] arr = null;
                        try { arr = ListIn(Json.DeserializeObject(File.ReadAllText(f)), "tasks", "scheduledTasks"); } catch { }
                        if (arr == null) continue;
                        foreach (var o in arr)
                        {
                            var t = o as Dictionary<string, object>;
                            var enabled = Bool(t, "enabled");
                            // Non-object entries and tasks with enabled set to false are skipped.
                            if (t == null || (enabled != null && !(bool)enabled)) continue;
                            tasks++;
                        }
                    }
        }
        catch { }
        r["tasks"] = tasks;

        // Agents: .zalrivia\agents\agents.json under the user's home, holding an
        // "agents" array whose entries may carry a "paused" flag. An absent or
        // unreadable file counts as 0.
        int agents = 0, agentsRunning = 0;
        try
        {
            var aj = Json.DeserializeObject(File.ReadAllText(Path.Combine(home, ".zalrivia\\agents\\agents.json")));
            var list = ListIn(aj, "agents");
            if (list != null) foreach (var o in list)
            {
                var a = o as Dictionary<string, object>;
                if (a == null) continue;
                agents++;
                // Only an explicit true marks an agent paused.
                var paused = Bool(a, "paused"); // absent = running
                if (paused == null || !(bool)paused) agentsRunning++;
            }
        }
        catch { }
        r["agents"] = agents;
        r["agentsRunning"] = agentsRunning;

        r["mic"] = CodexState.Mic(); // per-user, device-wide, shared with Codex
        r["wispr"] = File.Exists(Path.Combine(local, "WisprFlow\\Wispr Flow.exe"));
        return r;
    }
}
