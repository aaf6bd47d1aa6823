/*
 * Collects chat session ids from profile.json files under the My Life folder, matches them against
 * the local_*.json session records Claude keeps, and groups the matching chats by an org/project
 * key taken from each record's folder path. It then walks the sidebar sections and group scopes in
 * the desktop config, adding a manual "My Life" group and section where needed and assigning each
 * matched chat to it. Run does all the work in one pass and returns a status string instead of
 * throwing. Child is the null-tolerant lookup used to reach the nested config maps. The new config
 * is written to a side file and swapped in with File.Replace only if something changed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

// File every chat named by a profile.json under the "My Life" documents folder into a manual
// sidebar section of the same name in Claude's desktop config. Each chat is keyed by its own
// session id ("code:<id>"). The config is only rewritten while Claude is closed, keeping a
// one-time copy of the original and a backup of the file it replaces.

internal static class LifeSidebar {
    public const string SectionName = "My Life";

    private static string ClaudeDir { get {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude"); } }
    private static string ConfigFile { get {
        return Path.Combine(ClaudeDir, "claude_desktop_config.json"); } }
    /// <summary>
    /// Looks up processes named "claude" and disposes each handle, since only the count is needed.
    /// </summary>
    public static bool ClaudeRunning() {
        Process[] p = Process.GetProcessesByName("claude");
        foreach (Process pr in p) pr.Dispose();
        return p.Length > 0;
    }

    /// <summary>
    /// Uses the default locations under the roaming app data and Documents folders, with the
    /// process check turned on.
    /// </summary>
    public static string Run() {
        return Run(ConfigFile, Path.Combine(ClaudeDir, "claude-code-sessions"),
            MyLifeDir, true);
    }

    static string MyLifeDir { get { return Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.Personal), SectionName); } }

    /// <summary>
    /// Passing checkClaude as false skips both process checks, so the config can be rewritten
    /// whatever Claude is doing.
    /// </summary>
    public static string Run(string configFile, string sessionsDir, string myLifeDir,
            bool checkClaude) {
        try {
            if (checkClaude && ClaudeRunning())
                return "my life sidebar: Claude is running, not now";
            if (!File.Exists(configFile)) return "my life sidebar: no Claude settings file";

            // Case-insensitive, so the same session id written with different casing in two
            // profiles is counted once.
            HashSet<string> wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            JavaScriptSerializer js = new JavaScriptSerializer();
            // Raised from the serializer's default limit, which would otherwise throw on large
            // config or session files.
            js.MaxJsonLength = int.MaxValue;
            if (Directory.Exists(myLifeDir))
                foreach (string prof in Directory.GetFiles(myLifeDir, "profile.json",
                         SearchOption.AllDirectories)) {
                    // A profile that cannot be read or parsed, or has no non-empty string
                    // "session", is skipped without stopping the scan.
                    try {
                        Dictionary<string, object> po = js.DeserializeObject(
                            File.ReadAllText(prof)) as Dictionary<string, object>;
                        object sid;
                        if (po != null && po.TryGetValue("session", out sid) &&
                                sid is string && ((string)sid).Length > 0)
                            wanted.Add((string)sid);
                    } catch {
                    }
                }
            Dictionary<string, List<string>> members =
                new Dictionary<string, List<string>>();
            // The session folder is only scanned when at least one profile named a session.
            if (wanted.Count > 0 && Directory.Exists(sessionsDir)) {
                foreach (string file in Directory.GetFiles(sessionsDir, "local_*.json",
                         SearchOption.AllDirectories)) {
                    try {
                        Dictionary<string, object> o = js.DeserializeObject(File.ReadAllText(file))
                            as Dictionary<string, object>;
                        object cli;
                        // The profile's session id is matched against cliSessionId, but the id
                        // that gets filed is the record's own sessionId.
                        if (o == null || !o.TryGetValue("cliSessionId", out cli) ||
                            !(cli is string) || !wanted.Contains((string)cli)) continue;
                        object sid;
                        if (!o.TryGetValue("sessionId", out sid) || !(sid is string)) continue;
                        string project = Path.GetDirectoryName(file);
                        string org = Path.GetDirectoryName(project);
                        // For sessionsDir\orgA\projB\local_1.json the key is "orgA/projB", which
                        // must equal a key of dframe-code-sections for the chat to be filed.
                        string key = Path.GetFileName(org) + "/" + Path.GetFileName(project);
                        if (!members.ContainsKey(key))
                            members[key] = new List<string>();
                        members[key].Add("code:" + (string)sid);
                    } catch {
                    }
                }
            }

            string raw = File.ReadAllText(configFile);
            Dictionary<string, object> config = js.DeserializeObject(raw)
                as Dictionary<string, object>;
            Dictionary<string, object> prefs = Child(config, "preferences");
            Dictionary<string, object> epitax = Child(prefs, "epitaxyPrefs");
            Dictionary<string, object> sections = Child(epitax, "dframe-code-sections");
            Dictionary<string, object> scopes = Child(epitax, "dframe-group-scopes");
            // Both maps must already exist; this code creates per-key entries inside them but
            // never the maps themselves.
            if (sections == null || scopes == null)
                return "my life sidebar: Claude hasn't set up its sidebar yet";

            bool dirty = false;
            int filed = 0;
            foreach (string key in new List<string>(sections.Keys)) {
                Dictionary<string, object> scope = sections[key] as Dictionary<string, object>;
                object[] sectionList = scope != null ? scope["sections"] as object[] : null;
                if (sectionList == null) continue;
                List<string> wantedHere;
                members.TryGetValue(key, out wantedHere);
                if (wantedHere == null) wantedHere = new List<string>();
                // A scope is only created for a section key when there are chats to file there.
                if (!scopes.ContainsKey(key)) {
                    if (wantedHere.Count == 0) continue;
                    scopes[key] = new Dictionary<string, object> {
                        { "groups", new object[0] },
                        { "assignments", new Dictionary<string, object>() },
                        { "order", new Dictionary<string, object>() }
                    };
                    dirty = true;
                }
                Dictionary<string, object> scopeData = scopes[key] as Dictionary<string, object>;
                if (scopeData == null) continue;

                List<object> groups = new List<object>(
                    scopeData.ContainsKey("groups") && scopeData["groups"] is object[]
                        ? (object[])scopeData["groups"] : new object[0]);
                string groupId = null;
                // The first group whose name is exactly "My Life" is reused, so repeated runs do
                // not add a second group.
                foreach (Dictionary<string, object> g in groups)
                    if ((g["name"] as string) == SectionName) { groupId = g["id"] as string; break; }
                if (groupId == null) {
                    if (wantedHere.Count == 0) continue;
                    // New group ids are "cg-" followed by a fresh GUID, and the same id is used
                    // for the sidebar section below.
                    groupId = "cg-" + Guid.NewGuid().ToString();
                    groups.Add(new Dictionary<string, object> { { "id", groupId }, { "name", SectionName } });
                    scopeData["groups"] = groups.ToArray();
                    dirty = true;
                }

                bool exists = false;
                // With existing orders 1 and 3 the new section gets 4, and with no orders at all
                // it gets 1.
                int maxOrder = 0;
                Dictionary<string, object> template = null;
                foreach (Dictionary<string, object> sec in sectionList) {
                    if ((sec["id"] as string) == groupId) exists = true;
                    object o;
                    if (sec.TryGetValue("order", out o) && o != null)
                        maxOrder = Math.Max(maxOrder, Convert.ToInt32(o));
                    // The first manual section found serves as a template for any fields this code
                    // does not set itself.
                    if (template == null && (sec["kind"] as string) == "manual") template = sec;
                }
                if (!exists) {
                    Dictionary<string, object> newSection = new Dictionary<string, object> {
                        { "id", groupId }, { "kind", "manual" }, { "v", 2 },
                        { "name", SectionName }, { "order", maxOrder + 1 },
                        { "sortBy", "recency" }, { "ascending", false },
                        { "show", new Dictionary<string, object> {
                            { "metadata", false }, { "emptyGroups", false }, { "sideChats", false } } },
                        { "collapsed", true }, { "shown", true },
                        { "members", new object[0] }, { "groupBy", "none" } };
                    // Only keys missing from the new section are copied, so the values set above
                    // always win over the template's.
                    if (template != null)
                        foreach (KeyValuePair<string, object> kvp in template)
                            if (!newSection.ContainsKey(kvp.Key)) newSection[kvp.Key] = kvp.Value;
                    // The sections array cannot grow in place, so it is copied into a list and
                    // written back as a new array.
                    List<object> sl = new List<object>(sectionList);
                    sl.Add(newSection);
                    scope["sections"] = sl.ToArray();
                    dirty = true;
                }

                Dictionary<string, object> assignments = scopeData.ContainsKey("assignments")
                    ? scopeData["assignments"] as Dictionary<string, object> : null;
                if (assignments == null) {
                    assignments = new Dictionary<string, object>();
                    scopeData["assignments"] = assignments;
                }
                Dictionary<string, object> order = scopeData.ContainsKey("order")
                    ? scopeData["order"] as Dictionary<string, object> : null;
                if (order == null) {
                    order = new Dictionary<string, object>();
                    scopeData["order"] = order;
                }
                List<object> orderList = new List<object>(order.ContainsKey(groupId)
                    && order[groupId] is object[] ? (object[])order[groupId] : new object[0]);
                // A chat that already has an assignment to any group is left where it is, and
                // filed counts only newly assigned chats.
                foreach (string member in wantedHere) {
                    if (!assignments.ContainsKey(member)) {
                        assignments[member] = groupId;
                        if (!orderList.Contains(member))
                            orderList.Add(member);
                        dirty = true;
                        filed++;
                    }
                }
                // Written back on every pass, but this alone does not mark the config dirty.
                order[groupId] = orderList.ToArray();
            }
            if (!dirty) return "my life sidebar: nothing new to file";

            string json = js.Serialize(config);
            // Parsing the output again makes any serialization that cannot be read back throw
            // before any file is written.
            js.DeserializeObject(json);
            string backup = configFile + ".hitgo-original";
            // Written only if it does not exist yet, from the text read at the start, so it keeps
            // the first config seen before any change.
            if (!File.Exists(backup)) File.WriteAllText(backup, raw, new UTF8Encoding(false));
            string newFile = configFile + ".hitgo-new";
            // Written without a byte order mark.
            File.WriteAllText(newFile, json, new UTF8Encoding(false));
            // A second check shortly before the swap; if Claude has started, the new file is
            // removed and the config stays as it was.
            if (checkClaude && ClaudeRunning()) {
                File.Delete(newFile);
                return "my life sidebar: Claude started meanwhile, not now";
            }
            // Swaps the new file in and moves the previous config to the ".hitgo-backup" file,
            // replacing any earlier backup of that name.
            File.Replace(newFile, configFile, configFile + ".hitgo-backup");
            return "my life sidebar: filed " + filed + " chat(s) under \"" + SectionName + "\"";
        } catch (Exception e) {
            // Any failure, including a missing key or an unexpected element type in the config,
            // ends the run with this message.
            return "my life sidebar: skipped (" + e.Message + ")";
        }
    }

    /// <summary>
    /// Returns null for a null parent, a missing key or a value that is not an object, so chained
    /// calls pass null along instead of throwing.
    /// </summary>
    static Dictionary<string, object> Child(Dictionary<string, object> o, string key) {
        if (o == null) return null;
        object v;
        if (!o.TryGetValue(key, out v)) return null;
        return v as Dictionary<string, object>;
    }
}
