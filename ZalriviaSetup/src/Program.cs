/*
 * Reads a list of setup steps from steps.json beside the executable and decides whether each is
 * done, either because all its checks pass or because done.json under the user's application data
 * holds a tick for it. Main parses every flag in one pass and loads the Setup, then branches. The
 * headless flags act and exit with a code, the test and preview flags draw the window offscreen,
 * and otherwise a named mutex keeps one window per mode. Rewards runs a hidden second copy of the
 * program with --pay, which asks a Python script for tokens for each step whose checks pass and
 * which tokens.json lists, and stores each positive amount in earned.json for the window to take
 * later. done.json and earned.json are both written to a temporary file that then replaces the
 * real one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Holds the entry point and the two window titles that a second instance searches for with
/// FindWindow when it starts.
/// </summary>
internal static class Program {
    public const string SetupTitle = "zalriVia Continue Setup";
    public const string SettingsTitle = "zalriVia Settings";

    // Set by --files-dir.
    public static string FilesDir;

    /// <summary>
    /// WinForms and the WebView2 control need their UI thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static int Main(string[] args) {
        // steps.json names folders under %USERPROFILE%, which Windows always sets and Mono doesn't.
        if (Environment.GetEnvironmentVariable("USERPROFILE") == null)
            Environment.SetEnvironmentVariable("USERPROFILE", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        // The Codex edition has host.txt at the install root, one folder up.
        Host.Codex = Host.FileSaysCodex(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
        // Each of these holds the value that followed its flag, and null means the flag was
        // absent.
        string markDone = null, go = null, preview = null;
        bool statusOnly = false, payOnly = false, reset = false, settings = false, more = false, bottom = false;
        int pixW = 0, pixH = 0;
        Rectangle claudeBounds = Rectangle.Empty;
        float scale = 0f; // 0 = ask the OS
        // Flags are matched in lower case, so --GO works too, but values keep their case. A
        // value-taking flag given last has no value, matches no branch and is ignored.
        for (int i = 0; i < args.Length; i++) {
            string a = args[i].ToLowerInvariant();
            string next = i + 1 < args.Length ? args[i + 1] : null;
            if (a == "--mark-done" && next != null) { markDone = next; i++; }
            else if (a == "--go" && next != null) { go = next; i++; }
            else if (a == "--status") { statusOnly = true; }
            else if (a == "--pay") { payOnly = true; }
            else if (a == "--settings") { settings = true; }
            else if (a == "--preview" && next != null) { preview = next; i++; }
            else if (a == "--more") { more = true; }
            else if (a == "--bottom") { bottom = true; }
            else if (a == "--size" && next != null) {
                // For example "1920x1080" gives pixW 1920 and pixH 1080. A part that fails to
                // parse stays 0, and the preview size then falls back to its default.
                string[] s = next.ToLowerInvariant().Split('x');
                if (s.Length == 2) { int.TryParse(s[0], out pixW); int.TryParse(s[1], out pixH); }
                i++;
            }
            else if (a == "--reset") { reset = true; }
            else if (a == "--files-dir" && next != null) {
                // Strips surrounding spaces and double quotes, so "C:\data" arrives as C:\data.
                FilesDir = next.Trim().Trim('"');
                i++;
            }
            else if (a == "--scale" && next != null) {
                float v;
                // Invariant culture lets "1.5" parse on comma-decimal systems. Values outside the
                // open range 0.5 to 5, such as "5", leave scale at 0, so the OS setting is used.
                if (float.TryParse(next, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0.5f && v < 5f) scale = v;
                i++;
            }
            else if (a == "--claude-bounds" && next != null) {
                // left,top,right,bottom
                string[] c = next.Split(',');
                // For example "100,50,900,650" gives an 800 by 600 rectangle at 100,50. A zero or
                // negative width or height leaves Rectangle.Empty.
                int l, t, r, b;
                if (c.Length == 4 && int.TryParse(c[0].Trim(), out l) && int.TryParse(c[1].Trim(), out t)
                    && int.TryParse(c[2].Trim(), out r) && int.TryParse(c[3].Trim(), out b) && r > l && b > t)
                    claudeBounds = Rectangle.FromLTRB(l, t, r, b);
                i++;
            }
        }

        // This is an exact, case-sensitive match on the raw arguments, and it runs before
        // steps.json is read, so a broken step list does not block it.
        if (Array.IndexOf(args, "--security") >= 0) {
            return Security.Run(args, claudeBounds);
        }

        Setup setup;
        try { setup = Setup.Load(); }
        catch (Exception ex) {
            // Headless mode must never pop a dialog over the session. A preview's failure also goes
            // to its file beside the output image.
            if (markDone != null || statusOnly || payOnly || go != null || preview != null) {
                Console.Error.WriteLine("Could not read steps.json: " + ex.Message);
                if (preview != null) File.WriteAllText(preview + ".error.txt", ex.ToString());
                return 3;
            }
            MessageBox.Show((settings ? "Settings" : "Continue Setup")
                + " couldn't start because its list of steps is missing or damaged. "
                + "Please reinstall zalriVia.", "zalriVia");
            return 3;
        }

        // Exit 2 means the id is not in steps.json. Find matches case-insensitively, and the tick
        // is stored under the spelling that was passed.
        if (markDone != null) {
            if (setup.Find(markDone) == null) return 2;
            DoneStore.Set(markDone, true);
            return 0;
        }
        // Clears only the ticks. Steps whose checks still pass stay done, and earned notes are
        // untouched.
        if (reset) {
            DoneStore.Clear();
            return 0;
        }
        if (payOnly) {
            Rewards.PayNow(setup);
            return 0;
        }
        // Exit 4 when Opener.Open returns a non-null result, 0 otherwise.
        if (go != null) {
            Step s = setup.Find(go);
            if (s == null) return 2;
            return Opener.Open(s) == null ? 0 : 4;
        }

        // ---- test entries: each runs the window and quits ----

        int ti = Array.IndexOf(args, "--test-video");
        // Each test entry puts the window far offscreen at -32000 with a default scale of 1.5. -4
        // is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2, and the try swallows the failure on
        // systems without that API.
        if (ti >= 0 && ti + 1 < args.Length) {
            try { Native.SetProcessDpiAwarenessContext((IntPtr)(-4)); } catch { }
            Application.Run(new SetupScreen(setup, new Rectangle(-32000, -32000, 1300, 800), scale > 0 ? scale : 1.5f, settings) { TestVideoTo = args[ti + 1] });
            return 0;
        }

        int fi = Array.IndexOf(args, "--test-follow");
        if (fi >= 0 && fi + 1 < args.Length) {
            try { Native.SetProcessDpiAwarenessContext((IntPtr)(-4)); } catch { }
            var f = new SetupScreen(setup, new Rectangle(-32000, -32000, 1300, 800), scale > 0 ? scale : 1.5f, settings);
            // The handle is read as hexadecimal, so "1A2B" becomes 0x1A2B. An argument that is not
            // hex throws here.
            f.FollowForTest(new IntPtr(Convert.ToInt64(args[fi + 1], 16)));
            Application.Run(f);
            return 0;
        }

        int ri = Array.IndexOf(args, "--test-rewards");
        if (ri >= 0 && ri + 1 < args.Length) {
            try { Native.SetProcessDpiAwarenessContext((IntPtr)(-4)); } catch { }
            Application.Run(new SetupScreen(setup, new Rectangle(-32000, -32000, 1300, 800), scale > 0 ? scale : 1.5f, settings) { TestRewardsTo = args[ri + 1] });
            return 0;
        }

        if (preview != null) {
            try { Native.SetProcessDpiAwarenessContext((IntPtr)(-4)); } catch { }
            float s = scale > 0 ? scale : 1.5f;
            // With no --size and no --scale the image is 1300×1.5 by 900×1.5, which is 1950 by
            // 1350 pixels.
            int totalW = pixW > 0 ? pixW : (int)(1300 * s), totalH = pixH > 0 ? pixH : (int)(900 * s);
            try {
                using (var scr = new SetupScreen(setup, new Rectangle(-30000, -30000, totalW, totalH), s, settings)) {
                    scr.PreviewCard = Array.IndexOf(args, "--card") >= 0;
                    scr.PreviewEarned = Array.IndexOf(args, "--earned") >= 0;
                    scr.RenderTo(preview, totalW, totalH, more, bottom);
                }
            } catch (Exception ex) {
                // A render failure is written beside the output image and ends with exit 5.
                File.WriteAllText(preview + ".error.txt", ex.ToString());
                return 5;
            }
            return 0;
        }
        if (statusOnly) {
            // -1 attaches to the parent process's console, because a WinForms program has none of
            // its own to print the JSON to.
            Native.AttachConsole(-1);
            Console.Out.WriteLine(setup.StatusJson());
            Console.Out.Flush();
            // At most this starts a separate --pay process, and status returns without waiting for
            // it.
            Rewards.PayIfDue(setup);
            return 0;
        }

        try { Native.SetProcessDpiAwarenessContext((IntPtr)(-4)); } catch { /* older Windows: fixed DPI */ }

        // "--settings" has its own mutex and window title, so it never takes over Continue Setup.
        bool firstRun;
        // With initiallyOwned true, firstRun comes back false when another process already holds
        // this mode's mutex.
        using (var guard = new Mutex(true, settings ? "zalriVia.Settings" : "zalriVia.ContinueSetup", out firstRun)) {
            if (!firstRun) {
                IntPtr other = Native.FindWindow(null, settings ? SettingsTitle : SetupTitle);
                if (other != IntPtr.Zero) { Native.ShowWindow(other, 5 /* SW_SHOW */); Native.SetForegroundWindow(other); }
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupScreen(setup, claudeBounds, scale, settings));
            // Released only after the window closes, so a second launch finds the mutex held for
            // as long as the window is open.
            guard.ReleaseMutex();
        }
        return 0;
    }
}
/// <summary>
/// One condition from steps.json. Which fields it reads depends on Type: Path and Text for
/// file-contains, Path for path-exists, Key, Name and EqualsValue for registry, Kind for connected,
/// and Id for chrome-extension.
/// </summary>
internal class Check {
    public string Type;           // file-contains | path-exists | registry | connected | chrome-extension
    public string Path;
    public string Text;
    public string Id;
    public string Key;
    public string Name;
    public string EqualsValue;
    public string Kind;
}

/// <summary>
/// One row of the setup list. Its texts and targets come from steps.json, while Seen and Ticked are
/// recomputed by Setup.Refresh.
/// </summary>
internal class Step {
    public string Id;
    public string Name;
    public string Why;
    public string Note;
    public string OpenType;
    public string OpenTarget;
    public string ManageType;
    public string ManageTarget;
    public string Section;
    public string StateText;
    public int Importance;
    public bool More;
    public readonly List<string> HowTo = new List<string>();
    public readonly List<Check> Checks = new List<Check>();
    /// <summary>
    /// Parsed from the step's "glyph" hex string, with 0xE713 used when the key is absent.
    /// </summary>
    public char Glyph;           // icon for the row

    /// <summary>
    /// Seen means every check passed; Ticked means done.json holds the id. Either one counts as
    /// done.
    /// </summary>
    public bool Seen, Ticked;
    public bool Done { get { return Seen || Ticked; } }
}

/// <summary>
/// Holds the step list and the screen texts. Each text keeps its default here when steps.json lacks
/// its key.
/// </summary>
internal class Setup {
    public string Title = "Continue Setup";
    public string Subtitle = "";
    public string MoreButton = "More Setup";
    public string MoreHeading = "";
    public string SettingsTitle = "Settings";
    public string SettingsSubtitle = "Manage your preferences and connections.";
    public string RewardCard;
    public string RewardEarned;
    public string TitleEarning;
    public readonly List<Step> Steps = new List<Step>();

    /// <summary>
    /// The executable's own folder: steps.json is read from here, and ToolbarPlaces looks one
    /// folder above it.
    /// </summary>
    public static string Folder { get { return Path.GetDirectoryName(Application.ExecutablePath); } }

    /// <summary>
    /// Casts throw on a wrong JSON type, and indexing throws on a missing "steps" array or a
    /// missing step id, name or why. Any such exception reaches Main as a damaged step list.
    /// </summary>
    public static Setup Load() {
        var ser = new JavaScriptSerializer();
        string json = File.ReadAllText(Path.Combine(Folder, "steps.json"), Encoding.UTF8);
        var root = (Dictionary<string, object>)ser.DeserializeObject(json);
        var s = new Setup();
        if (root.ContainsKey("title")) s.Title = (string)root["title"];
        if (root.ContainsKey("subtitle")) s.Subtitle = (string)root["subtitle"];
        if (root.ContainsKey("moreButton")) s.MoreButton = (string)root["moreButton"];
        if (root.ContainsKey("settingsTitle")) s.SettingsTitle = (string)root["settingsTitle"];
        if (root.ContainsKey("settingsSubtitle")) s.SettingsSubtitle = (string)root["settingsSubtitle"];
        if (root.ContainsKey("moreHeading")) s.MoreHeading = (string)root["moreHeading"];
        s.RewardCard = Str(root, "rewardCard");
        s.RewardEarned = Str(root, "rewardEarned");
        s.TitleEarning = Str(root, "titleEarning");

        foreach (var item in (object[])root["steps"]) {
            var d = (Dictionary<string, object>)item;
            // A step with no "platforms" list is kept. A step that has the list but lacks
            // "windows" is skipped.
            if (d.ContainsKey("platforms")) {
                var platforms = (object[])d["platforms"];
                if (Array.IndexOf(platforms, "windows") < 0) continue;
            }
            var step = new Step {
                Id = (string)d["id"],
                Name = (string)d["name"],
                Why = (string)d["why"],
                Note = Str(d,"note"),
                Importance = d.ContainsKey("importance") ? Convert.ToInt32(d["importance"]) : 0,
                More = Str(d, "tier") == "more",
                Glyph = (char)(d.ContainsKey("glyph") ? Convert.ToInt32((string)d["glyph"], 16) : 0xE713)
            };
            if (d.ContainsKey("howto")) foreach (string h in (object[])d["howto"]) step.HowTo.Add(h);
            if (d.ContainsKey("open")) {
                var o = (Dictionary<string, object>)d["open"];
                step.OpenType = (string)o["type"];
                step.OpenTarget = (string)o["target"];
            }
            if (d.ContainsKey("manage")) {
                var m = (Dictionary<string, object>)d["manage"];
                // Only the "windows" entry of "manage" is read, so a manage block without one
                // leaves ManageType null.
                if (m.ContainsKey("windows")) {
                    var w = (Dictionary<string, object>)m["windows"];
                    step.ManageType = (string)w["type"];
                    step.ManageTarget = (string)w["target"];
                }
            }
            if (d.ContainsKey("checks")) {
                foreach (var c in (object[])d["checks"]) {
                    var cd = (Dictionary<string, object>)c;
                    step.Checks.Add(new Check {
                        Type = (string)cd["type"],
                        Path = Str(cd,"path"),
                        Text = Str(cd, "text"),
                        Id = Str(cd,"id"),
                        Key = Str(cd,"key"),
                        Name = Str(cd,"name"),
                        EqualsValue = Str(cd, "equals"),
                        Kind = Str(cd,"kind")
                    });
                }
            }
            s.Steps.Add(step);
        }
        // Seen and Ticked are set before the list is reordered.
        s.Refresh();
        // Main steps first, then the 'more' tier, each kept in file order.
        var main = s.Steps.FindAll(delegate(Step st) { return !st.More; });
        var more = s.Steps.FindAll(delegate(Step st) { return st.More; });
        s.Steps.Clear();
        s.Steps.AddRange(main);
        s.Steps.AddRange(more);
        return s;
    }

    private static string Str(Dictionary<string, object> d, string k) { return d.ContainsKey(k) ? (string)d[k] : null; }

    /// <summary>
    /// Matches ids case-insensitively and returns the first match, so with duplicate ids the
    /// earlier step wins.
    /// </summary>
    public Step Find(string id) {
        foreach (var s in Steps) if (string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase)) return s;
        return null;
    }

    /// <summary>
    /// Returns whether any step's Seen or Ticked changed. A step with no checks is never Seen and
    /// is done only by a tick. A tick counts by key presence alone, whatever value is stored.
    /// </summary>
    public bool Refresh() {
        var marks = DoneStore.Load();
        bool changed = false;
        foreach (var s in Steps) {
            bool seen = s.Checks.Count > 0;
            foreach (var c in s.Checks) if (!Passes(c)) { seen = false; break; }
            bool tick = marks.ContainsKey(s.Id);
            if (seen != s.Seen || tick != s.Ticked) { s.Seen = seen; s.Ticked = tick; changed = true; }
        }
        return changed;
    }

    /// <summary>
    /// more picks the tier, and doneOnly limits the count to done steps. DoneCount and MainCount
    /// cover the main tier only.
    /// </summary>
    public int Count(bool more, bool doneOnly) {
        int n = 0;
        foreach (var s in Steps) if (s.More == more && (!doneOnly || s.Done)) n++;
        return n;
    }
    public int DoneCount { get { return Count(false, true); } }
    public int MainCount { get { return Count(false, false); } }

    /// <summary>
    /// Any exception, such as an unreadable file, a null Path or Text, or a denied registry key,
    /// makes the check fail rather than stop Refresh. An unknown Type also fails.
    /// </summary>
    private static bool Passes(Check c) {
        try {
            switch (c.Type) {
                case "file-contains": {
                    string p = Environment.ExpandEnvironmentVariables(c.Path);
                    // Reads the whole file and matches Text case-sensitively.
                    return File.Exists(p) && File.ReadAllText(p).IndexOf(c.Text, StringComparison.Ordinal) >= 0;
                }
                case "path-exists": {
                    string p = Environment.ExpandEnvironmentVariables(c.Path);
                    return File.Exists(p) || Directory.Exists(p);
                }
                case "registry": {
                    // Expands short hive names, so HKCU\Software\X becomes
                    // HKEY_CURRENT_USER\Software\X as Registry.GetValue expects.
                    string full = c.Key.Replace("HKCU\\", "HKEY_CURRENT_USER\\").Replace("HKLM\\", "HKEY_LOCAL_MACHINE\\");
                    object v = Registry.GetValue(full, c.Name, null);
                    // Registry.GetValue gives null for a missing key or value. Comparing text lets
                    // a DWORD 1 match "1".
                    return v != null && string.Equals(v.ToString(), c.EqualsValue, StringComparison.OrdinalIgnoreCase);
                }
                case "connected":
                    return ConnectedKinds().Contains(c.Kind);
                case "chrome-extension": {
                    // Installed when some Chrome profile holds the extension's folder with a version inside.
                    string userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data");
                    if (!Directory.Exists(userData)) return false;
                    // Every direct subfolder of User Data is tried as a profile, and only a folder
                    // holding at least one subfolder counts.
                    foreach (string profile in Directory.GetDirectories(userData)) {
                        string extensionDir = Path.Combine(profile, "Extensions", c.Id);
                        if (Directory.Exists(extensionDir) && Directory.GetDirectories(extensionDir).Length > 0) return true;
                    }
                    return false;
                }
            }
        } catch { }
        return false;
    }

    // The folder above this one first, then three levels above ZALRIVIA_VIDEOS_DIR.
    public static List<string> ToolbarPlaces(string file) {
        var places = new List<string>();
        places.Add(Path.Combine(Path.GetDirectoryName(Folder), file));
        string videosDir = Environment.GetEnvironmentVariable("ZALRIVIA_VIDEOS_DIR");
        if (!string.IsNullOrWhiteSpace(videosDir)) {
            var p = new DirectoryInfo(videosDir.Trim());
            if (p.Parent != null && p.Parent.Parent != null && p.Parent.Parent.Parent != null)
                places.Add(Path.Combine(p.Parent.Parent.Parent.FullName, file));
        }
        return places;
    }

    /// <summary>
    /// What the toolbar's own connectors.json lists as connected.
    /// </summary>
    private static HashSet<string> ConnectedKinds() {
        foreach (string place in ToolbarPlaces("connectors.json")) {
            try {
                var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(place, Encoding.UTF8)) as Dictionary<string, object>;
                var connected = d != null && d.ContainsKey("connected") ? d["connected"] as object[] : null;
                if (connected == null) continue;
                var kinds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var k in connected) kinds.Add(Convert.ToString(k));
                return kinds;
            } catch { }
        }
        return new HashSet<string>();
    }

    /// <summary>
    /// Built by hand, for example
    /// {"done":2,"total":5,"moreDone":0,"moreTotal":3,"steps":[{"id":"a","done":true,"seen":false,"more":false}]}.
    /// The totals are per tier, and the steps array follows Steps order.
    /// </summary>
    public string StatusJson() {
        var sb = new StringBuilder();
        sb.Append("{\"done\":").Append(DoneCount).Append(",\"total\":").Append(MainCount)
          .Append(",\"moreDone\":").Append(Count(true, true)).Append(",\"moreTotal\":").Append(Count(true, false))
          .Append(",\"steps\":[");
        for (int i = 0; i < Steps.Count; i++) {
            if (i > 0) sb.Append(',');
            sb.Append("{\"id\":\"").Append(Steps[i].Id).Append("\",\"done\":")
              .Append(Steps[i].Done ? "true" : "false")
              .Append(",\"seen\":").Append(Steps[i].Seen ? "true" : "false")
              .Append(",\"more\":").Append(Steps[i].More ? "true" : "false").Append('}');
        }
        return sb.Append("]}").ToString();
    }
}

/// <summary>
/// Keeps the manual ticks in %APPDATA%\zalriVia\setup\done.json as an object from step id to the
/// time of the tick.
/// </summary>
internal static class DoneStore {
    public static string FilePath { get { return Path.Combine(Rewards.AppDir, @"setup\done.json"); } }

    /// <summary>
    /// A missing, unreadable or non-object file reads as no ticks. The copy ignores case, so ids
    /// match Find's matching.
    /// </summary>
    public static Dictionary<string, object> Load() {
        try {
            if (File.Exists(FilePath)) {
                var d = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(FilePath, Encoding.UTF8)) as Dictionary<string, object>;
                if (d != null) return new Dictionary<string, object>(d, StringComparer.OrdinalIgnoreCase);
            }
        } catch { }
        return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }

    public static void Set(string id, bool done) {
        var d = Load();
        // Format "s" writes local time as yyyy-MM-ddTHH:mm:ss. Unticking just drops the key.
        if (done) d[id] = DateTime.Now.ToString("s"); else d.Remove(id);
        Save(d);
    }

    public static void Clear() { Save(new Dictionary<string, object>()); }

    /// <summary>
    /// Writing to .tmp and then swapping it in means readers see either the old file or the new one
    /// whole. File.Replace needs an existing target, hence the Move branch for the first save.
    /// </summary>
    private static void Save(Dictionary<string, object> d) {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(d), new UTF8Encoding(false));
        if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
        else File.Move(tmp, FilePath);
    }
}

/// <summary>
/// Claims the tokens for finished steps through zalrivia_tokens.py and keeps notes of what was
/// claimed, so the setup window can show it later.
/// </summary>
internal static class Rewards {
    /// <summary>
    /// APPDATA comes from the environment when set and from the special folder otherwise. Both
    /// tokens.json and the setup subfolder live under the zalriVia folder here.
    /// </summary>
    public static string AppDir {
        get {
            string a = Environment.GetEnvironmentVariable("APPDATA");
            return Path.Combine(string.IsNullOrEmpty(a) ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) : a, "zalriVia");
        }
    }
    private static string TokensFile { get { return Path.Combine(AppDir, "tokens.json"); } }
    private static string EarnedFile { get { return Path.Combine(AppDir, @"setup\earned.json"); } }

    /// <summary>
    /// A non-object gives an empty map. Values that don't convert or aren't positive are dropped,
    /// so {"a":5,"b":0,"c":"x"} gives {a:5}.
    /// </summary>
    private static Dictionary<string, int> Amounts(object o) {
        // Each step's own positive amount.
        var got = new Dictionary<string, int>();
        var d = o as Dictionary<string, object>;
        if (d == null) return got;
        foreach (var kv in d) {
            int v = 0;
            try { v = Convert.ToInt32(kv.Value); } catch { }
            if (v > 0) got[kv.Key] = v;
        }
        return got;
    }

    // What is paid for right now, each step with its own amount. null = unreadable:
    // the caller keeps what it showed before rather than blanking the amounts.
    public static Dictionary<string, int> Listed() {
        try {
            if (!File.Exists(TokensFile)) return new Dictionary<string, int>();
            var file = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(TokensFile, Encoding.UTF8)) as Dictionary<string, object>;
            return Amounts(file != null && file.ContainsKey("setup_rewards") ? file["setup_rewards"] : null);
        } catch { return null; }
    }

    /// <summary>
    /// Equal when both have the same keys with the same amounts, in any order.
    /// </summary>
    public static bool Same(Dictionary<string, int> a, Dictionary<string, int> b) {
        if (a.Count != b.Count) return false;
        foreach (var kv in a) { int v; if (!b.TryGetValue(kv.Key, out v) || v != kv.Value) return false; }
        return true;
    }

    // What the sweep covers: seen by its checks, and listed with an amount.
    public static List<string> Due(Setup setup, Dictionary<string, int> listed) {
        var ids = new List<string>();
        foreach (var st in setup.Steps) if (st.Seen && listed.ContainsKey(st.Id)) ids.Add(st.Id);
        return ids;
    }

    /// <summary>
    /// Starts the sweep as a separate process, so the caller does not wait on the Python calls.
    /// </summary>
    public static void PayIfDue(Setup setup) {
        var listed = Listed();
        if (listed == null || Due(setup, listed).Count == 0) return;
        PayInBackground();
    }

    public static void PayInBackground() {
        try {
            // Runs this same executable with --pay, with its window hidden.
            var psi = new ProcessStartInfo(Application.ExecutablePath, "--pay") {
                UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);
        } catch { } // nothing to pay with: say nothing
    }

    // The sweep behind the --pay flag, under a named mutex so concurrent instances don't
    // race each other. The Python that settles each step is zalrivia_tokens.py.
    public static void PayNow(Setup setup) {
        bool first;
        using (var guard = new Mutex(true, "zalriVia.SetupPay", out first)) {
            if (!first) return; // another process is already settling this
            var listed = Listed();
            if (listed != null) {
                foreach (string id in Due(setup, listed)) {
                    int t = Claim(id);
                    if (t > 0) Note(id, t);
                }
            }
            guard.ReleaseMutex();
        }
    }

    /// <summary>
    /// Uses the first existing zalrivia_tokens.py and runs, for example, py -3
    /// "C:\A\account\zalrivia_tokens.py" setup-done "step-id". Any failure, timeout or output that
    /// is not an object with "earned" gives 0.
    /// </summary>
    private static int Claim(string id) {
        string tokens = null;
        string py = Python();
        foreach (string place in Setup.ToolbarPlaces(@"account\zalrivia_tokens.py")) {
            if (File.Exists(place)) { tokens = place; break; }
        }
        if (tokens == null || py == null) return 0;
        try {
            var psi = new ProcessStartInfo(py, "-3 \"" + tokens + "\" setup-done " + Quote(id)) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true
            };
            using (var p = Process.Start(psi)) {
                // Reading starts before the wait so a full output pipe cannot stall the child.
                // After 30 seconds the child is killed.
                var reading = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(30000)) { try { p.Kill(); } catch { } return 0; }
                var got = new JavaScriptSerializer().DeserializeObject(reading.Result) as Dictionary<string, object>;
                return got != null && got.ContainsKey("earned") ? Convert.ToInt32(got["earned"]) : 0;
            }
        } catch { return 0; }
    }

    // One command-line argument, quoted so it can't split into more.
    private static string Quote(string value) {
        var sb = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in value ?? "") {
            if (ch == '\\') { slashes++; continue; }
            if (ch == '"') { sb.Append('\\', slashes * 2 + 1); sb.Append('"'); }
            else { sb.Append('\\', slashes); sb.Append(ch); }
            slashes = 0;
        }
        sb.Append('\\', slashes * 2);
        return sb.Append('"').ToString();
    }

    // Plain PATH search for py.exe, then the launcher's standard per-user place.
    private static string Python() {
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)) {
            try { if (dir.Trim().Length > 0 && File.Exists(Path.Combine(dir.Trim(), "py.exe"))) return Path.Combine(dir.Trim(), "py.exe"); } catch { }
        }
        string standard = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Launcher\py.exe");
        return File.Exists(standard) ? standard : null;
    }

    // Serializes access to the earned notes across processes.
    private static void Locked(Action work) {
        using (var gate = new Mutex(false, "zalriVia.SetupEarned")) {
            bool held;
            try { held = gate.WaitOne(2000); }
            catch (AbandonedMutexException) { held = true; } // the other instance died mid-write: its JSON write is atomic, so this is safe
            if (!held) return;
            try { work(); } catch { }
            gate.ReleaseMutex();
        }
    }

    /// <summary>
    /// Throws on bad JSON. Every caller runs it inside Locked, where that ends the work with
    /// nothing changed.
    /// </summary>
    private static Dictionary<string, int> ReadEarned() {
        if (!File.Exists(EarnedFile)) return new Dictionary<string, int>();
        return Amounts(new JavaScriptSerializer().DeserializeObject(File.ReadAllText(EarnedFile, Encoding.UTF8)));
    }

    // What the sweep said was just claimed, with its amount. Takes the gate itself.
    private static void Note(string id, int tokens) {
        Locked(delegate() {
            var got = ReadEarned();
            got[id] = tokens;
            Directory.CreateDirectory(Path.GetDirectoryName(EarnedFile));
            string tmp = EarnedFile + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(got), new UTF8Encoding(false));
            if (File.Exists(EarnedFile)) File.Replace(tmp, EarnedFile, null);
            else File.Move(tmp, EarnedFile);
        });
    }

    // Everything claimed and not yet shown, without clearing it.
    public static Dictionary<string, int> Earned() {
        var got = new Dictionary<string, int>();
        if (!File.Exists(EarnedFile)) return got;
        Locked(delegate() { got = ReadEarned(); });
        return got;
    }

    // One step from the notes, removed from the notes: the rest stay queued for the next call.
    public static KeyValuePair<string, int>? TakeOne() {
        if (!File.Exists(EarnedFile)) return null;
        KeyValuePair<string, int>? one = null;
        Locked(delegate() {
            var got = ReadEarned();
            foreach (var kv in got) { one = kv; break; }
            // An empty {} file is deleted, so the next call returns at the existence check.
            if (one == null) { File.Delete(EarnedFile); return; }
            got.Remove(one.Value.Key);
            // Deleting the file once it is empty keeps later calls from waiting on the gate.
            if (got.Count == 0) File.Delete(EarnedFile);
            else {
                string tmp = EarnedFile + ".tmp";
                File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(got), new UTF8Encoding(false));
                File.Replace(tmp, EarnedFile, null);
            }
        });
        return one;
    }
}
