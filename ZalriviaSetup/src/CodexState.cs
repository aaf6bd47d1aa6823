/*
 * Turns an agent tool's saved settings into a status dictionary of plain values for display. Read
 * pulls flags and an apps list from config.toml under Home, an agent mode from the global-state
 * JSON (falling back to its .bak copy), a count of automation folders, and a tri-state microphone
 * answer from the registry. Toml.Read parses the config into tables of raw value text. Toml.Set
 * works separately: it re-reads the file as lines, replaces or adds one key, and writes through a
 * temporary file after a one-time backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

// Reads Codex's persisted settings so the Status panel can show the truth.
static class CodexState
{
    /// <summary>
    /// Plugin base names that are left out of the apps list; any enabled plugin not named here is
    /// listed under its Pretty name.
    /// </summary>
    static readonly HashSet<string> NotApps = new HashSet<string>(new[] { "visualize", "browser", "codex-app-tools", "documents", "pdf", "spreadsheets", "presentations", "template-creator", "unified-computer-use", "computer-use", "chrome" });
    public static string Home
    {
        get
        {
            // A non-empty CODEX_HOME overrides the default of .codex under the user profile.
            var h = Environment.GetEnvironmentVariable("CODEX_HOME");
            return string.IsNullOrEmpty(h) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex") : h;
        }
    }

    public static Dictionary<string, object> Read()
    {
        var r = new Dictionary<string, object>();
        // A missing file still yields an empty root table, so every lookup below returns null and
        // every flag is false.
        var cfg = Toml.Read(Path.Combine(Home, "config.toml"));
        r["webSearch"] = cfg.Str("", "web_search");
        // Raw compares the exact text, so only a bare true counts; a quoted "true" or True reads
        // as false.
        r["networkAccess"] = cfg.Raw("sandbox_workspace_write", "network_access") == "true";
        r["memories"] = cfg.Raw("features", "memories") == "true";
        var apps = new List<string>();
        bool chromePlugin = false, computerUse = false;
        foreach (var t in cfg.TableNames)
        {
            if (!t.StartsWith("plugins.")) continue;
            if (cfg.Raw(t, "enabled") != "true") continue;
            // Substring(8) drops the "plugins." prefix and quotes are trimmed, so
            // [plugins."github@market"] gives github@market and then the base name github.
            var id = t.Substring(8).Trim().Trim('"');
            var name = id.Split('@')[0];
            if (name == "chrome") chromePlugin = true;
            if (name == "computer-use" || name == "unified-computer-use") computerUse = true;
            if (!NotApps.Contains(name)) apps.Add(Pretty(name));
        }
        r["apps"] = apps;
        r["chromePlugin"] = chromePlugin;
        r["computerUse"] = computerUse;

        string agentMode = null;
        bool approvedApp = false;
        // The backup file is read only when the primary is missing, fails to parse, or lacks the
        // persisted state object.
        foreach (var file in new[] { ".codex-global-state.json", ".codex-global-state.json.bak" })
        {
            try
            {
                var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
                    .DeserializeObject(File.ReadAllText(Path.Combine(Home, file))) as Dictionary<string, object>;
                var persisted = root != null && root.ContainsKey("electron-persisted-atom-state")
                    ? root["electron-persisted-atom-state"] as Dictionary<string, object> : null;
                if (persisted == null) continue;
                // Stays "auto" only when neither selection key is present.
                agentMode = "auto"; // absent selection means the product default
                object sel;
                if (persisted.TryGetValue("permission-selection-by-host-id:local", out sel) && sel is Dictionary<string, object>)
                {
                    var s = (Dictionary<string, object>)sel;
                    var kind = s.ContainsKey("kind") ? s["kind"] as string : null;
                    // Kind agent-mode yields its agentMode text, custom or profile yield "custom",
                    // and any other kind yields null.
                    agentMode = kind == "agent-mode" && s.ContainsKey("agentMode") ? s["agentMode"] as string
                        : (kind == "custom" || kind == "profile") ? "custom" : null;
                }
                else if (persisted.TryGetValue("agent-mode-by-host-id", out sel) && sel is Dictionary<string, object>
                    && ((Dictionary<string, object>)sel).ContainsKey("local"))
                {
                    // Used only when the newer selection key is absent.
                    agentMode = ((Dictionary<string, object>)sel)["local"] as string; // legacy
                }
                object ap;
                approvedApp = persisted.TryGetValue("has-approved-computer-use-app", out ap) && ap is bool && (bool)ap;
            }
            catch { continue; }
            // Reached only after a successful parse, which ends the search.
            break;
        }
        r["agentMode"] = agentMode;
        r["approvedApp"] = approvedApp;

        int autos = 0;
        // Subfolders whose names start with a dot are not counted; a missing automations folder
        // leaves 0.
        try { foreach (var d in Directory.GetDirectories(Path.Combine(Home, "automations"))) if (!Path.GetFileName(d).StartsWith(".")) autos++; } catch { }
        r["automations"] = autos;
        r["mic"] = Mic();
        r["wispr"] = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WisprFlow\\Wispr Flow.exe"));
        return r;
    }

    /// <summary>
    /// Capitalises each hyphen-separated word and joins them with spaces, so google-drive becomes
    /// Google Drive; github is special-cased.
    /// </summary>
    static string Pretty(string id)
    {
        if (id == "github") return "GitHub";
        var words = id.Split('-');
        for (int i = 0; i < words.Length; i++) if (words[i].Length > 0) words[i] = char.ToUpperInvariant(words[i][0]) + words[i].Substring(1);
        return string.Join(" ", words);
    }

    /// <summary>
    /// Returns true, false or null for unknown; ClaudeState also calls it.
    /// </summary>
    internal static object Mic()
    {
        var grants = new List<string>();
        try
        {
            // Three reads: the user's setting, the user's setting for non-packaged apps, then the
            // machine-wide one; a missing key records null.
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone"))
                grants.Add(k == null ? null : k.GetValue("Value") as string);
            using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone\\NonPackaged"))
                grants.Add(k == null ? null : k.GetValue("Value") as string);
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\CapabilityAccessManager\\ConsentStore\\microphone"))
                grants.Add(k == null ? null : k.GetValue("Value") as string);
        }
        catch { return null; } // cannot read the answer
        // A Deny anywhere wins, even when another key is missing.
        foreach (var g in grants) if (g == "Deny") return false;
        // True needs all three to be Allow; a missing or other value makes the answer unknown.
        foreach (var g in grants) if (g != "Allow") return null;
        return true;
    }
}

// A hand parser scoped to its one purpose. It reads enough of config.toml to
// mirror Codex's real state into the Status panel, and it writes inside named
// tables.
class Toml
{
    /// <summary>
    /// Table name to key to raw value text; the "" table holds keys above any header.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, string>> tables = new Dictionary<string, Dictionary<string, string>>();
    /// <summary>
    /// Holds each named table once and never the root table.
    /// </summary>
    public readonly List<string> TableNames = new List<string>(); // In file order.

    public static Toml Read(string path)
    {
        var t = new Toml();
        t.tables[""] = new Dictionary<string, string>();
        if (!File.Exists(path)) return t;
        string current = "";
        int arrayDepth = 0; // Inside a multi-line array; its entries are strings, not keys.
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            // Lines of a multi-line array are skipped while the bracket balance is counted back to
            // zero, so x = [ then "a", then ] ends after the third line.
            if (arrayDepth > 0) { arrayDepth += Count(line, '[') - Count(line, ']'); continue; }
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // Array-of-tables headers do not change the current table.
            if (line.StartsWith("[") && !line.StartsWith("[["))
            {
                // Takes the text between the first character and the last ], so [ features ]
                // becomes features.
                current = line.Substring(1, line.LastIndexOf(']') - 1).Trim();
                if (!t.tables.ContainsKey(current)) { t.tables[current] = new Dictionary<string, string>(); t.TableNames.Add(current); }
                continue;
            }
            string key, value;
            if (!Split(line, out key, out value)) continue;
            if (value.StartsWith("["))
            {
                // A single-line array such as [1, 2] nets 0 and is stored as raw text; an opened
                // array is not stored at all.
                int depth = Count(value, '[') - Count(value, ']');
                if (depth > 0) { arrayDepth = depth; continue; }
            }
            if (!t.tables.ContainsKey(current)) t.tables[current] = new Dictionary<string, string>();
            // A repeated key keeps its last value.
            t.tables[current][key] = value;
        }
        return t;
    }

    public string Raw(string table, string key)
    {
        Dictionary<string, string> tb; string v;
        if (tables.TryGetValue(table, out tb) && tb.TryGetValue(key, out v)) return v;
        // Finds features.memories = true written at the root as well as under [features].
        if (table != "" && tables[""].TryGetValue(table + "." + key, out v)) return v; // Dotted form.
        return null;
    }

    public string Str(string table, string key)
    {
        var v = Raw(table, key);
        // Unquoted, null or very short values come back unchanged; otherwise the first and last
        // characters are dropped.
        if (v == null || v.Length < 2 || (v[0] != '"' && v[0] != '\'')) return v;
        return v.Substring(1, v.Length - 2);
    }

    static int Count(string s, char c)
    {
        int n = 0; foreach (var ch in s) if (ch == c) n++; return n;
    }

    static bool Split(string s, out string key, out string value)
    {
        key = value = null;
        int eq = s.IndexOf('=');
        if (eq <= 0) return false;
        // Splits at the first =, so a = "x" # c gives key a and value "x", and b = 3 # c gives 3.
        key = s.Substring(0, eq).Trim().Trim('"');
        value = s.Substring(eq + 1).Trim();
        if (value.StartsWith("\"")) { int end = value.IndexOf('"', 1); if (end > 0) value = value.Substring(0, end + 1); }
        else { int h = value.IndexOf('#'); if (h >= 0) value = value.Substring(0, h).Trim(); }
        return true;
    }

    // Set key = raw (already a TOML value) inside [table], replacing or appending
    // it. Inline comments on other lines survive. The file is backed up the first time.
    public static void Set(string path, string table, string key, string raw)
    {
        string text = File.Exists(path) ? File.ReadAllText(path) : "";
        // Keeps CRLF endings if any are present; the trailing empty line from a final newline is
        // dropped here and restored on write.
        string eol = text.Contains("\r\n") ? "\r\n" : "\n";
        var lines = new List<string>(text.Length == 0 ? new string[0] : text.Replace("\r\n", "\n").Split('\n'));
        if (lines.Count > 0 && lines[lines.Count - 1] == "") lines.RemoveAt(lines.Count - 1);

        int start = -1, end = lines.Count;
        if (table == "") start = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            var ln = lines[i].Trim();
            if (!ln.StartsWith("[") || ln.StartsWith("[[")) continue;
            var name = ln.Substring(1, ln.LastIndexOf(']') - 1).Trim();
            // Checked before the match, so the header that sets start never also ends the section.
            if (start >= 0 && i >= start) { end = i; break; }
            if (table != "" && name == table) start = i + 1;
        }

        string want = key + " = " + raw;
        // With no [table] header, a dotted table.key line in the root section is rewritten in
        // place.
        if (start < 0 && table != "")
        {
            // The table may already use dotted keys above any [section]
            int first = lines.FindIndex(l => l.Trim().StartsWith("["));
            for (int i = 0; i < (first < 0 ? lines.Count : first); i++)
            {
                string k2, v2;
                if (!Split(lines[i].Trim(), out k2, out v2) || k2 != table + "." + key) continue;
                lines[i] = table + "." + key + " = " + raw;
                // Marks the dotted rewrite as done so no section gets appended.
                start = -2; // done
                break;
            }
        }
        if (start != -2)
        {
            if (start < 0)
            {
                // A new section gets a blank separator line unless the file already ends with one.
                if (lines.Count > 0 && lines[lines.Count - 1].Trim() != "") lines.Add("");
                lines.Add("[" + table + "]");
                lines.Add(want);
            }
            else
            {
                // last starts just above the first body line, so a key is inserted right after the
                // header in an empty section, or else after the last key line, ahead of trailing
                // comments.
                int hit = -1, last = start - 1;
                for (int i = start; i < end; i++)
                {
                    var ln = lines[i].Trim();
                    if (ln.Length == 0 || ln.StartsWith("#")) continue;
                    string k, v;
                    if (!Split(ln, out k, out v)) continue;
                    last = i;
                    if (k == key) { hit = i; break; }
                }
                if (hit >= 0)
                { var ind = lines[hit].Substring(0, lines[hit].Length - lines[hit].TrimStart().Length); lines[hit] = ind + want; }
                else
                    lines.Insert(last + 1, want);
            }
        }

        // backedUp is static, so only the first Set in a process makes a backup, whatever path it
        // targets.
        if (File.Exists(path) && !backedUp)
        {
            File.Copy(path, path + ".zalrivia-backup-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), true);
            backedUp = true;
            // Keep the configuration backup set from flooding siblings forever.
            var old = new List<string>(Directory.GetFiles(Path.GetDirectoryName(path), Path.GetFileName(path) + ".zalrivia-backup-*"));
            // The fixed-width timestamp sorts by time, so all but the newest three backups are
            // deleted; a failed delete is ignored.
            old.Sort();
            for (int i = 0; i < old.Count - 3; i++) try { File.Delete(old[i]); } catch { }
        }
        var tmp = path + ".zalrivia-tmp";
        // Writing to a side file first means a failed write leaves the existing config untouched
        // until File.Replace swaps it in.
        File.WriteAllText(tmp, string.Join(eol, lines) + eol);
        if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
    }
    static bool backedUp;
}
