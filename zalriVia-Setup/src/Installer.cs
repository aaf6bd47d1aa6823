using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Net;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;
using System.Management;
using System.IO.Compression;
using Microsoft.Win32;

/// The set-up run: each step in turn, for Claude or, in the Codex edition,
/// for ChatGPT's Codex. When something goes wrong the step is skipped,
/// the failure is kept in the install log and reported at the end, and the
/// steps still to come go on.
class Installer {
	readonly IProgress ui; readonly Answers a;
	public bool DeclineAdmin;
	public string PretendPlan;      // test: ok, signedout, noplan, offline
	public bool Stopped;
    readonly Tap tap;

    /// The title of the step that is working right now, or null when no step
    /// is working.
    public string CurrentStep() {
        // The first Working row in display order. Step sets its row to Working before the body
        // runs.
        foreach (string id in tap.Order) if (tap.States[id] == RowState.Working) return tap.Titles[id];
        return null;
    }
	public Scan S = new Scan();
	public HashSet<string> PretendMissing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// Whether the run ends with a report and an install check; test runs turn it off.
    public bool WriteReport = true;
    /// Steps that needed the person and were skipped, for the report.
    public readonly List<string> Problems = new List<string>();
    /// Where the report was saved, once it was.
    public string ReportPath;

	public Installer(IProgress ui, Answers a) { this.ui = tap = new Tap(ui); this.a = a; }

	string ToolbarPath { get { return Path.Combine(Sys.InstallDir, Config.ToolbarExe); } }

	public void Run() {
		Sys.Note("zalriVia installer " + Program.Version + (Sys.Sandbox ? " (sandbox " + Sys.SandboxRoot + (Sys.Fresh ? ", fresh" : "") + ")" : ""));
		Sys.Note("answers: mode=" + a.Mode + " files=" + a.FilesDir + " chrome=" + a.InstallChrome + " license=" + (a.EulaVersion ?? "not shown (test)"));
		if (a.EulaVersion != null) EulaAgreement.Save(a.EulaVersion);
        // The Codex edition uses its own short list of rows and still ends with the report and the
        // check.
        if (Host.Codex) { RunForCodex(); Finish(); return; }
        ui.Row("look", "Looking over this computer.");
        ui.Row("claude", "Claude.");
        ui.Row("tools", "zalriVia and its tools.");
        ui.Row("settings", "Claude's settings and your files folder.");
        ui.Row("notices", "Notices from zalriVia and Claude.");
        ui.Row("mic", "Microphone switches.");
        ui.Row("pickmic", "Your microphone.");
        ui.Row("chrome", "Chrome and Claude's extension.");
        ui.Row("start", "Restarting Claude and starting zalriVia.");
        ui.Row("plan", "Your Claude plan.");
        ui.Row("dnd", "Do not disturb.");
		Step("look", Look);
		Step("claude", Claude);
		Step("tools", Tools);
		Step("settings", Settings);
		Step("notices", Notices);
		Step("mic", Microphone);
		Step("pickmic", PickMicrophone);
		Step("chrome", Chrome);
		Step("start", Start);
		Step("plan", Plan);
		Step("dnd", DoNotDisturb);
		Finish();
	}

    /// The end of a run: the report first, then the install check on a thread
    /// of its own, with the outcome of the run.
    void Finish() {
        Sys.Note("done");
        // If the report fails, the failure is logged and the install check still goes out.
        if (WriteReport) try { ReportPath = Report.Write(this, a, tap); Sys.Note("report: " + ReportPath); }
            catch (Exception e) { Sys.Note("report failed: " + e.Message); }
        if (WriteReport) { string outcome = Stopped ? "stopped" : Problems.Count > 0 ? "finished with problems" : "finished";
            int wait = Stopped ? 0 : 20;
            // A foreground thread, so the process stays alive until the check is sent. A normal
            // finish waits 20 seconds first; a stopped run sends at once.
            new Thread(delegate() { SendCheck(outcome, wait); }) { IsBackground = false, Name = "install check" }.Start(); }
    }

    /// The state of every step as it stands now, sent with the outcome.
    public void SendCheck(string outcome) { SendCheck(outcome, 0); }
    public void SendCheck(string outcome, int waitSeconds) {
        var rows = new List<KeyValuePair<string, string>>();
        // This runs on its own thread while the UI may still change rows. The order is copied with
        // ToArray, and any error leaves the list partly filled rather than stopping the check.
        try { foreach (string id in tap.Order.ToArray()) rows.Add(new KeyValuePair<string, string>(id, tap.States[id].ToString())); } catch { }
        InstallCheck.SendSetup(outcome, rows, S.CodexVersion, waitSeconds);
    }

    /// The Codex edition's run: ChatGPT needs to be installed and signed in before
    /// anything else, and once there the rest is the same work, for the Codex edition.
    void RunForCodex() {
        ui.Row("look", "Looking over this computer.");
        ui.Row("codex", "ChatGPT.");
        ui.Row("tools", "zalriVia and its tools.");
        ui.Row("settings", "Your files folder.");
        ui.Row("start", "Starting zalriVia.");
        Step("look", Look);
        Step("codex", CodexStep);
        // Without a Codex program nothing after this can work, so the run stops and the remaining
        // rows are marked as waiting.
        if (S.CodexExe == null) Stopped = true;
        if (Stopped) {
            foreach (string id in new[] {"tools", "settings", "start"}) ui.State(id, RowState.Skipped, "This waits for ChatGPT.");
            return;
        }
        Step("tools", Tools);
        Step("settings", Settings);
        Step("start", Start);
    }

    public string ToolbarExePath { get { return ToolbarPath; } }

    // --- steps ---

	void Step(string id, Action body) {
		ui.State(id, RowState.Working);
		// Any exception in a step is caught here, so the failure of one step never keeps the later
		// ones from running.
		try { body(); } catch (Exception e) {
			Sys.Note("step " + id + " failed: " + e);
			// Locked because the report and the check can read Problems from another thread.
			lock (Problems) Problems.Add(tap.Titles[id]);
			ui.State(id, RowState.Skipped, "Something went wrong here, so zalriVia skipped it.");
		}
	}

	void Look() {
		S.ClaudeInstalled = !Host.Codex && !PretendMissing.Contains("claude") && ClaudeInstalled();
        // Signing in puts a sessions folder in Claude's data folder; Codex is another program's sign-in, elsewhere.
        string signedInWhy = "";
		S.ClaudeSignedIn = S.ClaudeInstalled && ClaudeSignedIn(out signedInWhy);
        if (S.ClaudeInstalled) Sys.Note("signed-in check: " + signedInWhy);
		S.ClaudeRunning = ClaudeProcesses().Count > 0;
		S.ChromePath = PretendMissing.Contains("chrome") ? null : ChromePath();
		S.PythonOk = !PretendMissing.Contains("python") && PythonInstalled();
		S.WebView2Ok = !PretendMissing.Contains("webview2") && WebView2Installed();
		S.Mics = PretendMissing.Contains("mics") ? new List<Mic>() : Audio.List();
		// A null value here means the machine switch is unset, which the mic step treats as
		// allowed.
		S.MachineMic = PretendMissing.Contains("machinemic") ? "Deny" : Reg.GetString("HKLM", Config.MicKey, "Value");
		object pol = Reg.Get("HKLM", Config.MicPolicyKey, "LetAppsAccessMicrophone");
		// A policy value of 2 locks the microphone off for apps, so the mic step does not try to
		// change it.
		S.MicPolicyLocked = pol != null && Convert.ToInt32(pol) == 2;
		S.Managed = IsManaged();
		S.Dnd = Wnf.QuietHoursProfile();
		Sys.Note("scan: claude=" + S.ClaudeInstalled + " signedIn=" + S.ClaudeSignedIn + " running=" + S.ClaudeRunning +
			" chrome=" + (S.ChromePath ?? "none") + " python=" + S.PythonOk + " webview2=" + S.WebView2Ok + " mics=" + S.Mics.Count +
			" machineMic=" + (S.MachineMic ?? "unset") + " micPolicyLocked=" + S.MicPolicyLocked + " managed=" + S.Managed + " dnd=" + S.Dnd);
		ui.State("look", RowState.Done);
	}

	// Claude is installed when its package folder or its unpackaged program is there.
	static bool ClaudeInstalled() {
		return Directory.Exists(Path.Combine(Sys.RealLocalAppData, @"Packages\" + Config.ClaudePfn)) ||
		       File.Exists(Path.Combine(Sys.RealLocalAppData, @"AnthropicClaude\claude.exe"));
	}

	/// Claude's data folders: an unpackaged install's, and the packaged install's.
	static IEnumerable<string> ClaudeDataDirs() {
		yield return Path.Combine(Sys.RealAppData, "Claude");
		yield return Path.Combine(Sys.RealLocalAppData, @"Packages\" + Config.ClaudePfn + @"\LocalCache\Roaming\Claude");
	}

	/// "Signed in" is not just "has logged in once". Claude's config.json keeps the
	/// last account's ID on this computer after a sign-out, so that test is only a
	/// suspicion: a sessions folder with something in it under Claude's data
	/// directory counts as the sign-in. config.json still counts when there is no
	/// such folder and the file says there is an account.
	static bool ClaudeSignedIn() { string why; return ClaudeSignedIn(out why); }
	static bool ClaudeSignedIn(out string why) {
		List<string> seen = new List<string>();
		foreach (string dir in ClaudeDataDirs()) {
			string sessions = Path.Combine(dir, "claude-code-sessions");
			// A sessions folder with at least one subfolder wins at once, before config.json is
			// read, because config.json keeps the account ID after a sign-out.
			if (Directory.Exists(sessions) && Directory.GetDirectories(sessions).Length > 0) { why = "account folder in " + sessions; return true; }
			string file = Path.Combine(dir, "config.json");
			if (File.Exists(file)) {
				try { if (HasAccount(file)) { why = "account in " + file; return true; } seen.Add(file + " (no account)"); }
				catch (Exception e) { seen.Add(file + " (unreadable: " + e.Message + ")"); }
			}
			// Recorded only for the log line, so the "why" text tells a data folder without
			// config.json apart from no data folder at all.
			if (Directory.Exists(dir) && !File.Exists(file)) seen.Add(dir + " (no config.json)");
		}
		// Nothing seen in either data folder gives a fixed phrase; otherwise every place looked at
		// is joined with "; ".
		why = seen.Count == 0 ? "no Claude data folder found" : string.Join("; ", seen.ToArray());
		return false;
	}

	/// True when the file holds a non-empty value for the account key, without
	/// parsing the whole file (config.json has other JSON in it).
	internal static bool HasAccount(string file) {
		using (StreamReader r = new StreamReader(file)) {
			string want = "\"lastKnownAccountUuid\""; // key with its quotes
			int matched = 0, c;
			while ((c = r.Read()) >= 0) {
				// Matches the quoted key one character at a time; on a miss the count restarts at
				// 1 when the character is itself a quote, since it can begin the key anew.
				// Example: after "\"lastKnownAccountUuid" a stray '"' gives matched = 1, not 0.
				if (matched == want.Length) {
					while (c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == ':') c = r.Read();
					// Past the key, blanks and the colon are skipped. The value counts only when
					// it opens with a quote and the next character exists and is not the closing
					// quote, so "" and null both count as no account.
					return c == '"' && r.Peek() >= 0 && r.Peek() != '"';
				}
				matched = (c == want[matched]) ? matched + 1 : (c == want[0] ? 1 : 0);
			}
		}
		return false;
	}

	static List<Process> ClaudeProcesses() {
		List<Process> found = new List<Process>();
		foreach (Process p in Process.GetProcessesByName("Claude")) {
            string path = "";
            try { path = p.MainModule.FileName; } catch { }
            // In a sandbox test that quits Claude, only copies running from inside the sandbox
            // root count, so the person's own Claude is never closed. The trailing backslash keeps
            // a sibling folder with a longer name from matching.
            if (Sys.Sandbox && Environment.GetEnvironmentVariable("ZALRIVIA_TEST_QUIT") != null
                && !path.StartsWith(Sys.SandboxRoot.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) continue;
            // A process that only has the name "Claude" does not count: its path must be in the
            // packaged WindowsApps folder or the unpackaged AnthropicClaude folder. A path that
            // could not be read is empty and is left out.
            if (path.IndexOf("\\WindowsApps\\Claude_", StringComparison.OrdinalIgnoreCase) < 0
                && path.IndexOf(@"\AnthropicClaude\", StringComparison.OrdinalIgnoreCase) < 0) continue;
			found.Add(p);
		}
		return found;
	}

    public static string ChromePath() {
        List<string> paths = new List<string> {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"),
            Path.Combine(Sys.RealLocalAppData, @"Google\Chrome\Application\chrome.exe"),
        };
        foreach (RegistryKey hive in new[] {
            Registry.CurrentUser, Registry.LocalMachine }) {
            try { using (RegistryKey k = hive.OpenSubKey(@"Software\Microsoft\Windows\App Paths\chrome.exe"))
                if (k != null && k.GetValue("") != null) paths.Add(k.GetValue("").ToString().Trim('"')); }
            catch { }
        }
        foreach (string path in paths)
            if (File.Exists(path)) return path;
        return null;
    }

    /// The WebView2 Evergreen Runtime. Its presence is its version key with a
    /// real version in it, in either place the machine install writes it, or in
    /// the user's own hive.
    public static bool WebView2Installed() {
        foreach (string p in new[] {
            @"SOFTWARE\WOW6432Node\" + Config.WebView2Client,
            @"SOFTWARE\" + Config.WebView2Client }) {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(p))
                if (k != null && GoodVersion(k.GetValue("pv"))) return true;
        }
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(
            @"Software\" + Config.WebView2Client))
            if (k != null && GoodVersion(k.GetValue("pv"))) return true;
        return false;
    }
    static bool GoodVersion(object pv) { string s = pv as string; return !string.IsNullOrEmpty(s) && s != "0.0.0.0"; }
    /// Python counts as there only when its launcher is there AND at least one
    /// real version under PythonCore: a launcher left behind with no version
    /// would otherwise say yes, and the step would skip the install it is there
    /// to make.
    static bool PythonInstalled() { return PythonLauncher() != null && PythonCoreVersion() != null; }

    /// The windowless Python launcher, where one is: <LocalAppData>\Programs\
    /// Python\Launcher\pyw.exe for the version the step installs (per-user), or
    /// Windows\pyw.exe when a machine Python put one there. What starts the
    /// search index at the end of Tools; null when there is none.
    public static string PythonLauncher() {
        string[] paths = {
            Path.Combine(Sys.RealLocalAppData, @"Programs\Python\Launcher\pyw.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "pyw.exe") };
        foreach (string path in paths) if (File.Exists(path)) return path;
        return null;
    }

    /// A Python 3.x version registered in either hive, the first one found.
    static string PythonCoreVersion() {
        foreach (RegistryKey hive in new[] {
            Registry.CurrentUser, Registry.LocalMachine }) {
            try { using (RegistryKey k = hive.OpenSubKey(@"Software\Python\PythonCore"))
                if (k != null) foreach (string name in k.GetSubKeyNames())
                    if (name.StartsWith("3.")) return name; } catch { }
        }
        return null;
    }

	/// A domain-joined work PC, an MDM enrollment, or both.
	static bool IsManaged() {
		// A user domain that is not the machine's own name means the PC is joined to a domain.
		try { if (!string.Equals(Environment.UserDomainName, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return true; } catch { }
		try {
			using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Enrollments"))
				if (k != null) foreach (string sub in k.GetSubKeyNames())
					using (RegistryKey e = k.OpenSubKey(sub)) if (e != null && e.GetValue("UPN") != null) return true;
		} catch { }
		return false;
	}

	// --- Claude ---

	void Claude() {
		if (!S.ClaudeInstalled) {
			ui.State("claude", RowState.Working, "Downloading Claude.");
			if (Sys.Sandbox) { Sys.Note("  sandbox: would download " + Config.ClaudeDownload + " and run it"); }
			else {
				string exe = Download(Config.ClaudeDownload, "Claude-Setup.exe", "Anthropic");
				if (exe == null) { NeedsYou("claude", "Claude didn't download. GO! opens Claude's download page.", "https://claude.ai/download"); return; }
				ui.State("claude", RowState.Working, "Installing Claude.");
				Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
                // The ten minutes are for the installer and its first launch, which are slow.
				DateTime deadline = DateTime.Now.AddMinutes(10);
				while (!ClaudeInstalled() && DateTime.Now < deadline) Thread.Sleep(1000);
				if (!ClaudeInstalled()) { NeedsYou("claude", "Claude didn't finish installing. GO! opens Claude's download page.", "https://claude.ai/download"); return; }
			}
			S.ClaudeInstalled = true;
		}
		if (!S.ClaudeSignedIn) {
			// Claude is started for the sign-in only when it is not already running.
			if (!Sys.Sandbox && ClaudeProcesses().Count == 0) LaunchClaude();
			ui.State("claude", RowState.Working, "Sign in to Claude in its window. zalriVia waits here.");
			// The wait uses the same test as Look, so a leftover config.json alone does not end it
			// early.
			S.ClaudeSignedIn = ui.WaitForSignIn(ClaudeSignedIn);
			if (!S.ClaudeSignedIn) { ui.State("claude", RowState.Skipped, "You can sign in to Claude later."); return; }
		}
		ui.State("claude", RowState.Done, "Claude is here and you're signed in.");
	}

    void CodexStep() {
        string package = PretendMissing.Contains("codex") ? null : CodexPackage();
        Sys.Note("codex package: " + (package ?? "none"));
        if (package == null) {
            StopFor("This needs the new ChatGPT app, the one with Codex in it. GO! opens chatgpt.com/download. Get it there, sign in, then run this setup again.", "https://chatgpt.com/download");
            return;
        }
        string exe = FindCodex(package);
        Sys.Note("codex program: " + (exe ?? "none"));
        if (exe == null) { StopFor("Open ChatGPT once, then run this again.", null); return; }
        string said; int code = RunQuiet(exe, "login status", 20, out said);
        Sys.Note("codex login status: exit " + code);
        // Three things count as not signed in: a non-zero exit, a timeout (-2), or output that
        // lacks the exact English phrase.
        if (PretendMissing.Contains("codexsignin") || code != 0 || said.IndexOf("Logged in using ChatGPT", StringComparison.Ordinal) < 0) {
            StopFor("ChatGPT isn't signed in. Open ChatGPT, sign in, then run this setup again.", null); return;
        }
        S.CodexExe = exe;
        RunQuiet(exe, "--version", 20, out said);
        // Strips the "codex-cli " prefix from the version text. The value kept for the check is
        // cut to 40 characters; the full text goes to the log and the record.
        string version = said.Trim().Replace("codex-cli ", "");
        Sys.Note("codex version: " + version);
        S.CodexVersion = version.Length > 40 ? version.Substring(0, 40) : version;
        Record.Add(new Dictionary<string, object> { { "type", "codex" }, { "version", version } });
        string extra = version == Config.CodexTested ? "" : " Its Codex is " + version + ", not the " + Config.CodexTested + " zalriVia was tested with.";
        // The sandbox test runs a harmless command through Codex. A failure here does not stop the
        // run; the row is only marked as needing the person.
        code = PretendMissing.Contains("codexsandbox") ? 1 : RunQuiet(exe, "sandbox powershell.exe -NoProfile -Command Get-Date", 30, out said);
        Sys.Note("codex sandbox test: exit " + code);
        if (code != 0) { NeedsYou("codex", "ChatGPT signed in, but zalriVia couldn't run a test command through it, so agents may not work yet. Open ChatGPT and finish its Windows setup." + extra, null); return; }
        ui.State("codex", RowState.Done, "ChatGPT is here and you're signed in." + extra);
    }

    void StopFor(string text, string uri) {
        Stopped = true;
        NeedsYou("codex", text, uri);
    }

    /// The install folder of the ChatGPT package when one is there.
    static string CodexPackage() {
        string outText;
        // Mono names no system folder; there PowerShell is found on PATH.
        string shell = Type.GetType("Mono.Runtime") != null ? "powershell.exe" : Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
        if (RunQuiet(shell, "-NoProfile -NonInteractive -Command \"(Get-AppxPackage OpenAI.Codex).InstallLocation\"", 30, out outText) != 0) return null;
        // Gives the first output line that starts with a drive letter, so blank lines and any
        // PowerShell noise are skipped.
        foreach (string line in outText.Split('\r', '\n')) if (Regex.IsMatch(line.Trim(), @"^[A-Za-z]:\\")) return line.Trim();
        return null;
    }

    /// The Codex program: one ChatGPT updates goes into the user's folder, the
    /// newest copy there; otherwise the one the package carries.
    static string FindCodex(string package) {
        string best = null; DateTime bestTime = DateTime.MinValue;
        try {
            string bin = Path.Combine(Sys.RealLocalAppData, @"OpenAI\Codex\bin");
            if (Directory.Exists(bin)) foreach (string dir in Directory.GetDirectories(bin)) {
                string exe = Path.Combine(dir, "codex.exe");
                // Among the per-user copies, the one with the newest write time wins. The copy
                // inside the package is used only when there is no per-user copy.
                if (File.Exists(exe) && File.GetLastWriteTimeUtc(exe) > bestTime) { best = exe; bestTime = File.GetLastWriteTimeUtc(exe); }
            }
        } catch (Exception e) { Sys.Note("  couldn't look in Codex's folder: " + e.Message); }
        if (best != null) return best;
        string packaged = Path.Combine(package, @"app\resources\codex.exe");
        return File.Exists(packaged) ? packaged : null;
    }

    /// A program run quietly, with every OPENAI_ and CODEX_ variable taken out
    /// of its environment.
    static int RunQuiet(string exe, string args, int seconds, out string said) {
        said = "";
        ProcessStartInfo psi = new ProcessStartInfo(exe, args) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        var remove = new List<string>();
        // OPENAI_ and CODEX_ variables are removed from the environment, so what the child process
        // reports comes from its own sign-in and not from any key set by the caller.
        foreach (string name in psi.EnvironmentVariables.Keys)
            if (name.StartsWith("OPENAI_", StringComparison.OrdinalIgnoreCase) || name.StartsWith("CODEX_", StringComparison.OrdinalIgnoreCase)) remove.Add(name);
        // Names are gathered first and removed afterwards, because removing keys while enumerating
        // the collection would throw.
        foreach (string name in remove) psi.EnvironmentVariables.Remove(name);
        try {
            using (Process p = Process.Start(psi)) {
                // Stdin is closed so a child that waits for input ends instead of hanging. Both
                // output streams are read at the same time so that neither pipe fills up and
                // blocks the child.
                p.StandardInput.Close();
                var stdout = p.StandardOutput.ReadToEndAsync(); var stderr = p.StandardError.ReadToEndAsync();
                // Codes: -2 means the child timed out and was killed; -1 means it could not be
                // started.
                if (!p.WaitForExit(seconds * 1000)) { try { p.Kill(); } catch { } return -2; }
                said = stdout.Result + "\n" + stderr.Result;
                return p.ExitCode;
            }
        } catch (Exception e) { Sys.Note("  " + Path.GetFileName(exe) + " didn't run: " + e.Message); return -1; }
    }

    static void LaunchClaude() {
        string exe = Path.Combine(Sys.RealLocalAppData, @"AnthropicClaude\claude.exe");
        if (File.Exists(exe)) { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true }); return; }
        Process.Start(new ProcessStartInfo("explorer.exe", @"shell:AppsFolder\" + Config.ClaudeAumid) { UseShellExecute = true });
    }

    // --- tools + files ---

    void Tools() {
        if (!S.PythonOk) {
            ui.State("tools", RowState.Working, "Installing Python, a free helper some zalriVia tools use.");
            if (Sys.Sandbox) {
                Sys.Note("  sandbox: would download " + Config.PythonDownload + " and run it with " + Config.PythonArgs);
            } else {
                string exe = Download(Config.PythonDownload, "python-setup.exe", "Python Software Foundation");
                // The setup is per user (InstallAllUsers=0), which puts the launcher under
                // LocalAppData where PythonLauncher looks. A download that fails shows as -1.
                int code = exe == null ? -1 : RunAndWait(exe, Config.PythonArgs, 15);
                Sys.Note("  python installer exit " + code);
                // Lets running programs pick up the new PATH without the person signing out.
                if (code == 0) BroadcastEnvironmentChange();
                else Fix("tools", "Python didn't install, so a few zalriVia tools won't open yet. GO! opens Python's download page.", "https://www.python.org/downloads/windows/");
			}
		}
		if (!S.WebView2Ok) {
			ui.State("tools", RowState.Working, "Installing a Microsoft part that zalriVia's screens use.");
            if (Sys.Sandbox) {
                Sys.Note("  sandbox: would download " + Config.WebView2Download + " and run it with /silent /install");
            } else {
                string exe = Download(Config.WebView2Download, "MicrosoftEdgeWebview2Setup.exe", "Microsoft Corporation");
                int code = exe == null ? -1 : RunAndWait(exe, "/silent /install", 10);
                Sys.Note("  WebView2 installer exit " + code + ", installed now: " + WebView2Installed());
                // Success is judged by the registry and not by the installer's exit code.
                if (!WebView2Installed()) Fix("tools", "A Microsoft part that several zalriVia screens need didn't install. GO! opens Microsoft's page: click Download under \"Evergreen Bootstrapper\".", "https://developer.microsoft.com/microsoft-edge/webview2/");
            }
        }
        ui.State("tools", RowState.Working, "Copying zalriVia's files.");
        // Running toolbars keep their files open, so they are closed before the payload is written
        // over them.
        StopRunningToolbar();
        Directory.CreateDirectory(Sys.InstallDir);
        // The file list is recorded before the extraction, so a run that fails partway still
        // leaves a list the uninstall can use.
        InstalledFiles.Add(PayloadFiles());
        int n = ExtractPayload(Sys.InstallDir);
        Sys.Note("  payload: " + n + " files into " + Sys.InstallDir);
        // host.txt is in the payload only for the Codex edition; a Claude install deletes it after
        // extracting.
        if (!Host.Codex) File.Delete(Path.Combine(Sys.InstallDir, "host.txt"));
        RemoveOldNames();
        PrecompilePython();
        StartSearchIndex();
        // The setup copies itself in as the uninstaller.
        string self = Assembly.GetExecutingAssembly().Location;
        string uninstaller = Path.Combine(Sys.InstallDir, Config.SetupExe);
        // When the setup is already running from the install folder, it is not copied onto itself.
        if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(uninstaller), StringComparison.OrdinalIgnoreCase))
        {
            Files.CopyOverBusy(self, uninstaller);
            // Its .config goes with it: under Mono that maps the Windows DLLs it calls.
            if (File.Exists(self + ".config")) Files.CopyOverBusy(self + ".config", uninstaller + ".config");
        }
        // Runs after the copy, which can move busy files aside to put the new ones in.
        Files.DeleteMovedAside(Sys.InstallDir);
        Record.Add(new Dictionary<string, object> { { "type", "dir" }, { "path", Sys.InstallDir } });
        // Starts at login.
        Reg.Set(@"HKCU", Config.RunKey, "zalriVia", "\"" + ToolbarPath + "\"", RegistryValueKind.String);
        string lnk = Path.Combine(Sys.StartMenu, "zalriVia.lnk");
        if (Shortcut(lnk, ToolbarPath, Sys.InstallDir, "zalriVia, your AI toolbar.")) Record.Add(new Dictionary<string, object> { { "type", "file" }, { "path", lnk } });
        Reg.Set(@"HKCU", Config.UninstallKey, "DisplayName", "zalriVia", RegistryValueKind.String);
        Reg.Set(@"HKCU", Config.UninstallKey, "DisplayVersion", Program.Version, RegistryValueKind.String);
        Reg.Set(@"HKCU", Config.UninstallKey, "Publisher", "zalriVia.ai", RegistryValueKind.String);
        Reg.Set(@"HKCU", Config.UninstallKey, "DisplayIcon", ToolbarPath, RegistryValueKind.String);
        Reg.Set(@"HKCU", Config.UninstallKey, "InstallLocation", Sys.InstallDir, RegistryValueKind.String);
        Reg.Set(@"HKCU", Config.UninstallKey, "UninstallString", "\"" + uninstaller + "\" --uninstall", RegistryValueKind.String);
        Reg.Set(@"HKCU", Config.UninstallKey, "NoModify", 1, RegistryValueKind.DWord);
        Reg.Set(@"HKCU", Config.UninstallKey, "NoRepair", 1, RegistryValueKind.DWord);
        UpdateTask.Ensure(uninstaller);
        Record.Add(new Dictionary<string, object> { { "type", "task" }, { "name", Config.UpdateTaskName } });
        ui.State("tools", RowState.Done);
    }

    // --- the payload ---

    // The files inside, as fixed relative paths.
    internal static List<string> PayloadFiles() {
        List<string> rels = new List<string>();
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
            if (s == null) throw new InvalidOperationException("this build has no payload");
            // Zip entries ending in "/" are folders, not files. The names are turned to Windows
            // separators so they line up with the paths that are extracted.
            using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read)) foreach (ZipArchiveEntry e in z.Entries) if (!e.FullName.EndsWith("/")) rels.Add(e.FullName.Replace('/', '\\'));
        }
        return rels;
    }

    /// Unpacks the payload into a folder, overwriting.
    internal static int ExtractPayload(string dir) {
        int n = 0;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
            if (s == null) throw new InvalidOperationException("this build has no payload");
            using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read)) {
                foreach (ZipArchiveEntry e in z.Entries) {
                    if (e.FullName.EndsWith("/")) continue;
                    string target = Path.GetFullPath(Path.Combine(dir, e.FullName));
                    // An entry whose full path falls outside the target folder, through ".." or a
                    // rooted name, is skipped and not written.
                    if (!target.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Existing files are made writable first, so that a read-only file from an
                    // earlier install does not stop the overwrite.
                    if (File.Exists(target)) Files.Writable(target);
                    e.ExtractToFile(target, true);
                    n++;
                }
            }
        }
        return n;
    }

    /// Every running copy of the toolbar, by its current name and its former
    /// ones, with its path, so callers can tell ours from another program of
    /// the same name.
    static List<KeyValuePair<Process, string>> ToolbarProcesses() {
        List<KeyValuePair<Process, string>> found = new List<KeyValuePair<Process, string>>();
        List<string> names = new List<string>(Config.OldToolbarExes);
        names.Add(Config.ToolbarExe);
        foreach (string exe in names)
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))) {
                string path = "";
                try { path = p.MainModule.FileName; } catch { }
                if (path.Length > 0) found.Add(new KeyValuePair<Process, string>(p, path));
            }
        return found;
    }

    static void CloseToolbar(Process p, string path) {
        // /exit asks the toolbar to end itself; one that has not ended in time
        // is ended by force.
        try { RunAndWait(path, "/exit", 1); } catch { }
        // Four seconds after the /exit request, a toolbar that is still there is killed.
        if (!p.WaitForExit(4000)) { try { p.Kill(); } catch { } }
    }

    /// Closes every running toolbar whose own path is in the folder about to be
    /// written over, so the overwrite works. Normal first (the toolbar saves its
    /// chats on the way out).
    internal void StopRunningToolbar() {
        if (Sys.Sandbox) {
            if (Environment.GetEnvironmentVariable("ZALRIVIA_TEST_RUNNER") != null)
                Runner.Stop(5000, false);   // a browser the toolbar started holds its folder's files open
            EndLeftovers();
            return;
        }
        foreach (KeyValuePair<Process, string> t in ToolbarProcesses()) {
            // Only toolbars running from this install folder are closed; a copy of the same name
            // somewhere else is left alone.
            if (!t.Value.StartsWith(Sys.InstallDir + "\\", StringComparison.OrdinalIgnoreCase)) continue;
            CloseToolbar(t.Key, t.Value);
        }
        // Unlike the sandbox branch, which passes false, this call stops the runner with true and
        // a one-second wait.
        Runner.Stop(1000, true);
        EndLeftovers();
    }

    /// Anything still running with a file in the install folder gets ended, in
    /// two passes, so the copy does not stop on a locked file. The agents
    /// program and the setup are left alone.
    internal void EndLeftovers() {
        // The sandbox must not kill processes of the person's real install.
        if (Sys.Sandbox && Environment.GetEnvironmentVariable("ZALRIVIA_TEST_PROCS") == null) return;
        // There are two passes because killing one process can leave behind another that starts
        // from the folder. The loop stops early when nothing is left to end.
        for (int pass = 0; pass < 2; pass++) {
            List<InstallFolderProcesses.Info> procs = InstallFolderProcesses.List();
            // The agents program and the setup itself stay running even though their files are in
            // the install folder.
            procs.RemoveAll(p => p.IsAgents || p.IsSetup);
            if (procs.Count == 0) return;
            foreach (InstallFolderProcesses.Info p in procs) try {
                Process q = Process.GetProcessById(p.Pid);
                // The start time is checked so that a process ID reused by an unrelated program
                // since the listing is not killed.
                if (q.StartTime != p.Started) continue;
                q.Kill();
                q.WaitForExit(3000);
                Sys.Note("  ended " + p.Name + " (" + p.Pid + "), still running from the install folder");
            } catch (Exception e) { Sys.Note("  couldn't end " + p.Name + " (" + p.Pid + "): " + e.Message); }
            Thread.Sleep(500);
        }
    }

    /// Takes away toolbars under their former names from the install folder,
    /// and moves desktop shortcuts that point at them out of the way.
    internal void RemoveOldNames() {
        foreach (string old in Config.OldToolbarExes) {
            string oldPath = Path.Combine(Sys.InstallDir, old);
            if (File.Exists(oldPath)) {
                try { File.Delete(oldPath); Sys.Note("  removed the old " + old); }
                catch (Exception e) { Sys.Note("  couldn't remove " + oldPath + ": " + e.Message); }
            }
        }
        string desktop = Sys.Sandbox
            ? Path.Combine(Sys.SandboxRoot, "desktop")
            : Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (!Directory.Exists(desktop)) return;
        foreach (string lnk in Directory.GetFiles(desktop, "*.lnk")) {
            string target = ShortcutTarget(lnk);
            bool pointsAtOld = false;
            foreach (string old in Config.OldToolbarExes) if (target != null && target.EndsWith("\\" + old, StringComparison.OrdinalIgnoreCase)) pointsAtOld = true;
            if (!pointsAtOld) continue;
            // Moved into a folder, not deleted: the shortcut is the person's.
            string keep = Path.Combine(Sys.StateDir, "old-shortcuts");
            Directory.CreateDirectory(keep);
            try { File.Move(lnk, Path.Combine(keep, Path.GetFileName(lnk))); Sys.Note("  moved the old shortcut " + lnk + " (to " + target + ") into " + keep); }
            catch (Exception e) { Sys.Note("  couldn't move " + lnk + ": " + e.Message); }
        }
    }

    /// Compiles the installed Python scripts now, during the set-up, so the
    /// tools start quickly the first time they open.
    internal void PrecompilePython() {
        string launcher = PythonLauncher();
        // py.exe is expected next to pyw.exe. If it is not there, precompiling is skipped.
        string py = launcher != null ? Path.Combine(Path.GetDirectoryName(launcher), "py.exe") : null;
        if (py == null || !File.Exists(py)) { Sys.Note("  no Python launcher yet; skipped precompiling"); return; }
        ui.State("tools", RowState.Working, "Getting zalriVia's tools ready to start quickly.");
        Stopwatch sw = Stopwatch.StartNew();
        // The -x pattern leaves out any "dist" folder; the capped wait is three minutes.
        int code = RunAndWait(py, "-3 -m compileall -q -x \"[\\\\/]dist[\\\\/]\" \"" + Sys.InstallDir + "\"", 3);
        Sys.Note("  precompiled Python in " + sw.Elapsed.TotalSeconds.ToString("0.0") + " s (exit " + code + ")");
    }

    /// Starts the search index in the background; the set-up does not wait for it.
    internal void StartSearchIndex() {
        string script = Path.Combine(Sys.InstallDir, "search\\search.pyw");
        if (!File.Exists(script)) return;
        string launcher = PythonLauncher();
        if (launcher == null) { Sys.Note("  no Python launcher yet; skipped the search index"); return; }
        if (Sys.Sandbox) { Sys.Note("  would start the search index: " + script); return; }
        try {
            Process.Start(new ProcessStartInfo(launcher, "-3 \"" + script + "\" index") { UseShellExecute = false, CreateNoWindow = true });
            Sys.Note("  started the search index in the background");
        } catch (Exception e) { Sys.Note("  couldn't start the search index: " + e.Message); }
    }

    /// A shortcut file's target, or null when it cannot be read.
    static string ShortcutTarget(string lnk) {
        try {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object wsh = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] { lnk });
            string target = (string)sc.GetType().InvokeMember("TargetPath", BindingFlags.GetProperty, null, sc, null);
            Marshal.ReleaseComObject(sc); Marshal.ReleaseComObject(wsh);
            return target;
        } catch { return null; }
    }

    /// Makes a shortcut file; false when it could not be made.
    static bool Shortcut(string lnk, string target, string workDir, string description) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object wsh = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, wsh, new object[] { lnk });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { workDir });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { description });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            Marshal.ReleaseComObject(sc); Marshal.ReleaseComObject(wsh);
            return true;
        } catch (Exception e) { Sys.Note("  shortcut failed: " + e.Message); return false; }
    }

    /// Closes every running toolbar that is not the one at the install path,
    /// so only the fresh copy runs.
    internal void CloseOtherToolbars() {
        foreach (KeyValuePair<Process, string> t in ToolbarProcesses()) {
            // Every copy not at the exact install path is closed, including copies under former
            // names. This keeps the fresh copy the only one running.
            if (string.Equals(t.Value, ToolbarPath, StringComparison.OrdinalIgnoreCase)) continue;
            Sys.Note("  closing an earlier toolbar copy: " + t.Value);
            CloseToolbar(t.Key, t.Value);
        }
    }

    // --- settings ---

    void Settings() {
        // In the sandbox a files folder outside it is only noted, not made.
        bool inSandboxAlready = Sys.Sandbox && !a.FilesDir.StartsWith(Sys.SandboxRoot, StringComparison.OrdinalIgnoreCase);
        if (inSandboxAlready) Sys.Note("  sandbox: would make " + a.FilesDir);
        else {
            try { Directory.CreateDirectory(a.FilesDir); }
            catch (Exception e) { Sys.Note("  couldn't make " + a.FilesDir + " (" + e.Message + "), so files go in " + Config.FilesFolder); a.FilesDir = Path.Combine(Sys.Documents, Config.FilesFolder); Directory.CreateDirectory(a.FilesDir); }
        }
        // Always written: the toolbar reads it to find the files folder.
        string filesNote = Path.Combine(Sys.InstallDir, "files-folder.txt");
        // Written for both editions, before the Codex branch returns.
        Files.WriteAtomic(filesNote, a.FilesDir);
        if (Host.Codex) { ui.State("settings", RowState.Done); return; }
        string claudeDir = Path.Combine(Sys.Home, ".claude");
        Directory.CreateDirectory(claudeDir);
		bool mergedSettings = MergeClaudeSettings(Path.Combine(claudeDir, "settings.json"));
		WriteClaudeMd(Path.Combine(claudeDir, "CLAUDE.md"));
        // The settings.json result alone decides the row; CLAUDE.md is written either way.
        if (mergedSettings) ui.State("settings", RowState.Done, ModeWords(a.Mode));
		else { lock (Problems) Problems.Add(tap.Titles["settings"]); ui.State("settings", RowState.Skipped, "Claude's settings file couldn't be read, so zalriVia left it as it was. Claude asks before acting until it's sorted out."); }
	}

	public static string ModeWords(string mode) {
		if (mode == "default") return "Claude asks before every change.";
		if (mode == "bypassPermissions") return "Claude works without asking.";
		return "Claude asks only before risky things.";
	}

	/// Sets defaultMode and adds the files folder to additionalDirectories,
	/// keeping everything that is there; backs up the file first if it exists.
	bool MergeClaudeSettings(string path) {
		Dictionary<string, object> root;
		if (File.Exists(path)) {
			string text = File.ReadAllText(path);
			// An empty or blank file is treated as an empty object. Text that parses to anything
			// other than an object leaves the file untouched and returns false.
			if (text.Trim().Length == 0) root = new Dictionary<string, object>();
			else {
				try { root = Json.Parse(text) as Dictionary<string, object>; }
				catch (Exception e) { Sys.Note("  settings.json unreadable, left alone: " + e.Message); return false; }
				if (root == null) { Sys.Note("  settings.json isn't an object, left alone"); return false; }
			}
            // The backup is made only when the file exists and parsed, so an unreadable file is
            // left exactly as it was found.
            string bak = Files.Backup(path);
            Sys.Note("  backed up settings.json to " + bak);
		} else root = new Dictionary<string, object>();

        Dictionary<string, object> perms;
        object permsObj;
        // A permissions value that is not an object is replaced by a new one.
        if (root.TryGetValue("permissions", out permsObj) && permsObj is Dictionary<string, object>) perms = (Dictionary<string, object>)permsObj;
        else { perms = new Dictionary<string, object>(); root["permissions"] = perms; }
        object oldMode;
        perms.TryGetValue("defaultMode", out oldMode);
        perms["defaultMode"] = a.Mode;
        List<object> dirs = new List<object>();
        object dirsObj;
        if (perms.TryGetValue("additionalDirectories", out dirsObj) && dirsObj is object[]) dirs.AddRange((object[])dirsObj);
        bool present = false;
        // The folder is compared without case and without trailing backslashes, so "C:\X\" and
        // "c:\x" count as already present and are not added twice.
        foreach (object d in dirs) if (d is string && string.Equals(((string)d).TrimEnd('\\'), a.FilesDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) present = true;
        if (!present) dirs.Add(a.FilesDir);
        perms["additionalDirectories"] = dirs.ToArray();

        Files.WriteAtomic(path, Json.Write(root));
        // addedDirectory stays null when the folder was already listed, so the uninstall removes
        // only what this run added.
        Record.Add(new Dictionary<string, object> { { "type", "claude-settings" }, { "path", path }, { "modeBefore", oldMode }, { "modeAfter", a.Mode }, { "addedDirectory", present ? null : a.FilesDir } });
        Sys.Note("  settings.json: defaultMode " + (oldMode ?? "unset") + " -> " + a.Mode + (present ? "" : ", added " + a.FilesDir));
		return true;
	}

	/// Writes between the markers, keeping the rest, and records what it did.
	void WriteClaudeMd(string path) {
        bool existed = File.Exists(path);
        string before = existed ? File.ReadAllText(path) : "";
        // New text follows the file's own line endings: CRLF if any CRLF appears, otherwise LF.
        string eol = before.Contains("\r\n") ? "\r\n" : "\n";
        // The rule on this computer, wherever it sits in the file, so the words
        // put between the markers can point at it instead of repeating it.
        FilesRule rule = FilesRule.Find(before);
        if (rule != null) Sys.Note("  CLAUDE.md already has a files rule, so zalriVia adds none: " + rule.Line);
        string about = rule != null
            ? "My own instructions say where to save the files you make for me. The My Files button on my zalriVia toolbar opens `" + a.FilesDir + "`." + eol
            : "When you make a file for me to open, like a document, spreadsheet, picture or report, save it in `" + a.FilesDir + "` and tell me its name." + eol +
              "The My Files button on my zalriVia toolbar opens that folder. Files that belong to a project stay in the project." + eol;
        string block = Config.ClaudeMdStart + eol +
            "## Files you make for me" + eol + about + Config.ClaudeMdEnd + eol;
        int start = before.IndexOf(Config.ClaudeMdStart, StringComparison.Ordinal), end = before.IndexOf(Config.ClaudeMdEnd, StringComparison.Ordinal);
        string separator = "";
        // When both markers are present in order, only the marked part is replaced. A missing
        // marker, or an end before the start, adds a new block at the end instead.
        if (start >= 0 && end > start) before = before.Substring(0, start) + block + before.Substring(BlockEnd(before, end));
        else {
            if (existed) Files.Backup(path);
            // The gap before an added block: nothing for an empty file, one line ending after a
            // trailing newline, two otherwise. It is recorded so the uninstall can take it away.
            separator = before.Length == 0 ? "" : before.EndsWith("\n") ? eol : eol + eol;
            before = before + separator + block;
        }
        Files.WriteAtomic(path, before);
        Record.Add(new Dictionary<string, object> { { "type", "claude-md" }, { "path", path }, { "separator", separator }, { "created", !existed } });
    }

    /// What's in the user's CLAUDE.md now, or "" if there isn't one.
    /// The whole file rather than a number of its start: the instructions do
    /// not stop at some length (Claude Code reads them whole), so the question
    /// "does my own file already give instructions about files" has to be
    /// asked of all of it.
    public static string ClaudeMdText() {
        try {
            string path = Path.Combine(Sys.Home, ".claude\\CLAUDE.md");
            return File.Exists(path) ? File.ReadAllText(path) : "";
        } catch { return ""; }
    }

    /// Where the part the setup wrote ends: after the end marker and the line
    /// it ends, so taking it away leaves the file as the person had it.
    public static int BlockEnd(string text, int endMarker) {
        int e = endMarker + Config.ClaudeMdEnd.Length;
        // Steps past one CR and one LF after the marker. For "…-->\r\nX", e points at X.
        if (e < text.Length && text[e] == '\r') e++;
        if (e < text.Length && text[e] == '\n') e++;
        return e;
    }

    // --- notices ---

    void Notices() {
        bool ok = true;
        ok &= TurnOn("HKCU", Config.ToastKey, "ToastEnabled");
        ok &= TurnOn("HKCU", Config.NotifySettingsKey + "\\" + Config.ClaudeAumid, "Enabled");
        if (ok) { ui.State("notices", RowState.Done); return; }
        NeedsYou("notices", "Windows didn't let zalriVia turn on notices. GO! opens the page: turn on Notifications, and Claude in the list.", "ms-settings:notifications");
    }

    static bool TurnOn(string hive, string key, string name) {
        object v = Reg.Get(hive, key, name);
        // Only an explicit 0 counts as off. When the value is missing it is already on by default,
        // and nothing is written.
        if (v == null || Convert.ToInt32(v) != 0) return true;
        // Success is read back from the registry, not taken from what the write returned.
        return Reg.Set(hive, key, name, 1, RegistryValueKind.DWord) && Convert.ToInt32(Reg.Get(hive, key, name)) == 1;
    }

    // --- microphone ---

    // The capability store's microphone switches: the main one, its part for
    // programs that aren't packaged, and Claude's packaged entry when it has one.
    void Microphone() {
        // A single & rather than &&, so the NonPackaged switch is still set when the first one
        // fails.
        bool ok = AllowMic(Config.MicKey)
                & AllowMic(Config.MicKey + @"\NonPackaged");
        if (Reg.KeyExists("HKCU", Config.MicKey + "\\" + Config.ClaudePfn))
            ok &= AllowMic(Config.MicKey + "\\" + Config.ClaudePfn);
        // An unset machine switch counts as allowed; only a different value asks for the elevated
        // change.
        bool machineOk = S.MachineMic == null || S.MachineMic == "Allow";
        if (!machineOk) {
            // Someone else controls this: a policy is re-applied at sign-in and would undo the switch.
            if (S.MicPolicyLocked) {
                Fix("mic", "Whoever manages this computer has turned its microphone off. Ask them to turn it on.", null);
                ui.State("mic", RowState.NeedsYou); return;
            }
            ui.State("mic", RowState.Working, "Windows asks you to say Yes, so zalriVia can turn on the main microphone switch.");
            machineOk = TurnOnMachineMic();
        }
        if (ok && machineOk) { ui.State("mic", RowState.Done); return; }
        NeedsYou("mic", machineOk ? "Windows didn't let zalriVia turn on the microphone switches. GO! opens the page: turn on all three."
            : "The main microphone switch is still off. GO! opens the page: turn on \"Microphone access\".", "ms-settings:privacy-microphone");
    }

    static bool AllowMic(string key) {
        if (Reg.GetString("HKCU", key, "Value") == "Allow") return true;
        return Reg.Set("HKCU", key, "Value", "Allow", RegistryValueKind.String)
            && Reg.GetString("HKCU", key, "Value") == "Allow";
    }

    bool TurnOnMachineMic() {
        if (DeclineAdmin) { Sys.Note("  test: admin prompt declined"); return false; }
        if (Sys.Sandbox) return Reg.Set("HKLM", Config.MicKey, "Value", "Allow", RegistryValueKind.String);
        try {
            // Runs this program again elevated with --machine-mic, which leads to
            // MachineMicElevated. When the person declines the prompt, Win32Exception is thrown.
            Process p = Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "--machine-mic") { UseShellExecute = true, Verb = "runas" });
            p.WaitForExit();
            // The exit code and the HKLM value read back must both agree.
            bool done = p.ExitCode == 0 && Reg.GetString("HKLM", Config.MicKey, "Value") == "Allow";
            if (done) {
                // Recorded with what was there before, so the uninstall can put it back.
                Record.Add(new Dictionary<string, object> { { "type", "reg" }, { "hive", "HKLM" }, { "key", Config.MicKey }, { "name", "Value" }, { "existed", S.MachineMic != null }, { "before", S.MachineMic }, { "kind", "String" }, { "after", "Allow" }, { "admin", true } });
            }
            return done;
        } catch (Win32Exception e) { Sys.Note("  admin prompt: " + e.Message); return false; }
    }

    public static int MachineMicElevated() {
        try {
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Config.MicKey))
                k.SetValue("Value", "Allow", RegistryValueKind.String);
            return 0;
        } catch { return 1; }
    }

    void PickMicrophone() {
        if (S.Mics.Count == 0) { ui.State("pickmic", RowState.Skipped, "No microphone is plugged in. You can choose one later."); return; }
        string id = ui.PickMic(S.Mics);
        if (id == null) { ui.State("pickmic", RowState.Skipped, "You can choose a microphone later."); return; }
        Mic mic = S.Mics.Find(x => x.Id == id);
        var state = new Dictionary<string, object> { { "id", id }, { "name", mic != null ? mic.Name : "" }, { "chosen", DateTime.Now.ToString("s") } };
        Files.WriteAtomic(Path.Combine(Sys.StateDir, "microphone.json"), Json.Write(state));
        ui.State("pickmic", RowState.Done, mic != null ? mic.Name + "." : null);
    }

    // --- Chrome ---

    void Chrome() {
        // Chrome is installed only when it is missing and the person chose to install it. A
        // decline just skips the row further down.
        if (S.ChromePath == null && a.InstallChrome) {
            ui.State("chrome", RowState.Working, "Installing Chrome.");
            if (Sys.Sandbox) { Sys.Note("  sandbox: would download Chrome's per-user installer and run it with /silent /install"); S.ChromePath = "(sandbox)"; }
            else {
                string exe = Download(Config.ChromeDownload, "ChromeSetup.exe", "Google");
                int code = exe == null ? -1 : RunAndWait(exe, "/silent /install", 15);
                Sys.Note("  chrome installer exit " + code);
                S.ChromePath = ChromePath();
            }
        }
        if (S.ChromePath == null) {
            if (a.InstallChrome) { NeedsYou("chrome", "Chrome didn't install. GO! opens Chrome's download page.", "https://www.google.com/chrome/"); return; }
            ui.State("chrome", RowState.Skipped, "Chrome isn't on this computer, so Claude can't use a web browser yet."); return;
        }
        if (ChromeHasExtension()) { ui.State("chrome", RowState.Done, "Claude's extension is already in Chrome."); return; }
        string policy = @"Software\Google\Chrome\Extensions\" + Config.ChromeExtension;
        // The value is written only when it is not already set to the store's update address.
        bool wrote = Reg.GetString("HKCU", policy, "update_url") == Config.ChromeUpdateUrl
                  || Reg.Set("HKCU", policy, "update_url", Config.ChromeUpdateUrl, RegistryValueKind.String);
        if (wrote) { ui.State("chrome", RowState.Done, "Next time Chrome opens, it asks to turn on Claude. Click \"Enable extension\"."); return; }
        NeedsYou("chrome", "GO! opens Claude's page in Chrome's store. Click \"Add to Chrome\".", "https://chromewebstore.google.com/detail/claude/fcoeoabgfenejglbffodgkkbkcdhcgfn");
    }

    static bool ChromeHasExtension() {
        string userData = Path.Combine(Sys.RealLocalAppData, @"Google\Chrome\User Data");
        if (!Directory.Exists(userData)) return false;
        foreach (string profile in Directory.GetDirectories(userData)) {
            string dir = Path.Combine(profile, "Extensions", Config.ChromeExtension);
            // An extension folder counts only when it has a version subfolder.
            if (Directory.Exists(dir) && Directory.GetDirectories(dir).Length > 0) return true; // installed = has version dirs
        }
        return false;
    }

    // --- plan ---

    static readonly Regex SignedOutWords = new Regex(@"not logged in|login expired|/login|invalid api key|oauth token|authentication_error|unauthorized", RegexOptions.IgnoreCase);
    static readonly Regex LimitWords = new Regex(@"usage limit|rate limit|limit reached|hit your limit|out of usage|quota", RegexOptions.IgnoreCase);
    static readonly Regex NoPlanWords = new Regex(@"subscription|upgrade|claude pro|claude max|free plan|your plan|not included|not available|does ?n[o']t (have|include)|no access|requires a", RegexOptions.IgnoreCase);

    void Plan() {
        if (!S.ClaudeSignedIn) { ui.State("plan", RowState.Skipped, "zalriVia checks this once you're signed in to Claude."); return; }
        string verdict = PlanCheck();
        Sys.Note("  plan check: " + (verdict ?? "no answer"));
        if (verdict == "ok") { ui.State("plan", RowState.Done, "Your plan includes Claude Code, which zalriVia uses."); return; }
        if (verdict == "signedout") { NeedsYou("plan", "Claude Code isn't signed in yet. GO! opens Claude's Code tab. Sign in there if Claude asks.", "claude://code/new"); return; }
        if (verdict == "noplan") { NeedsYou("plan", "Your Claude plan doesn't include Claude Code, which zalriVia uses for its work. Claude Pro or Max does. GO! opens Claude's plans page.", "https://claude.ai/upgrade"); return; }
        if (verdict == "missing") { ui.State("plan", RowState.Skipped, "Claude's Code tab is still getting ready, so zalriVia couldn't check yet."); return; }
        ui.State("plan", RowState.Skipped, "zalriVia couldn't reach Claude just now to check.");
    }

    /// Runs Claude's own agent program on one tiny request. "ok", "signedout",
    /// "noplan", "missing" (the program never arrived), or null (no answer).
    public string PlanCheck() {
        if (Sys.Sandbox) {
            // The sandbox runs no request: it answers what the test pretends.
            if (PretendPlan == null) { Sys.Note("  sandbox: would run one tiny Claude Code request to check the plan"); return "ok"; }
            return PretendPlan == "offline" ? null : PretendPlan;
        }
        // Claude downloads its agent program after its first launch, so this
        // waits up to a minute for it to arrive.
        string exe = null;
        DateTime arrived = DateTime.Now.AddSeconds(60);
        // Polls every five seconds for up to about a minute.
        while (exe == null) { exe = FindClaudeCode(); if (exe != null || DateTime.Now > arrived) break; Thread.Sleep(5000); }
        if (exe == null) return "missing";
        string dir = Path.Combine(Path.GetTempPath(), "zalriVia-plan-check");
        try { Directory.CreateDirectory(dir); } catch { }
        ProcessStartInfo psi = new ProcessStartInfo(exe,
            "-p \"Reply with the single word OK.\" --output-format json --restricted --tools Read --permission-mode default --strict-mcp-config --no-chrome --model haiku --no-session-persistence") {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = dir };
        // These variables are cleared so the check runs on the app's own sign-in, not on an API
        // key or on settings from a parent Claude Code process.
        foreach (string v in new[] { "ANTHROPIC_API_KEY", "ANTHROPIC_AUTH_TOKEN", "ANTHROPIC_BASE_URL", "CLAUDE_CODE_ENTRYPOINT", "CLAUDECODE" }) psi.EnvironmentVariables.Remove(v);
        try {
            using (Process p = Process.Start(psi)) {
                p.StandardInput.Close();
                var stdout = p.StandardOutput.ReadToEndAsync(); var stderr = p.StandardError.ReadToEndAsync();
                // After 90 seconds the program is killed, and that counts as no answer.
                if (!p.WaitForExit(90000)) { try { p.Kill(); } catch { } return null; }
                string outText = stdout.Result, combined = outText + "\n" + stderr.Result;
                try {
                    var obj = Json.Parse(outText.Trim()) as Dictionary<string, object>;
                    if (obj != null) {
                        // A JSON reply with is_error false is success, whatever the text says.
                        // Otherwise the words are searched in the result together with stderr.
                        if (obj.ContainsKey("is_error") && obj["is_error"] is bool && !(bool)obj["is_error"]) return "ok";
                        combined = Convert.ToString(obj.ContainsKey("result") ? obj["result"] : "") + "\n" + stderr.Result;
                    }
                } catch { }
                Sys.Note("  plan check answer: " + combined.Trim().Replace("\r", " ").Replace("\n", " "));
                if (SignedOutWords.IsMatch(combined)) return "signedout";
                // Checked before the no-plan words, because a limit message can also mention a
                // plan or an upgrade.
                if (LimitWords.IsMatch(combined)) return "ok"; // limit-reached only happens to people who have a plan
                if (NoPlanWords.IsMatch(combined)) return "noplan";
                return null;
            }
        } catch (Exception e) { Sys.Note("  plan check didn't run: " + e.Message); return null; }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    /// The path to Claude's agent program as the agents program finds it, or
    /// null while it has not arrived.
    static string FindClaudeCode() {
        string tool = Path.Combine(Sys.InstallDir, "zalrivia-agents.exe");
        string over = Environment.GetEnvironmentVariable("ZALRIVIA_AGENTS_EXE");
        // The override is used only when the installed agents program is missing.
        if (!File.Exists(tool) && over != null && File.Exists(over)) tool = over; // dev: the exe under test
        if (!File.Exists(tool)) return null;
        try {
            ProcessStartInfo psi = new ProcessStartInfo(tool, "find-claude") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi)) {
                // Read while the wait runs, so a program that hangs with its output open is still
                // stopped after 20 seconds.
                var read = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(20000)) { try { p.Kill(); } catch { } return null; }
                string outText = read.Result;
                var obj = Json.Parse(outText.Trim()) as Dictionary<string, object>;
                object ok, path;
                if (obj != null && obj.TryGetValue("ok", out ok) && ok is bool && (bool)ok
                    && obj.TryGetValue("path", out path) && File.Exists(Convert.ToString(path))) return Convert.ToString(path);
            }
        } catch { }
        return null;
    }

    // --- start ---

    void Start() {
        if (Sys.Sandbox) {
            if (Environment.GetEnvironmentVariable("ZALRIVIA_TEST_QUIT") != null && ClaudeProcesses().Count > 0) {
                bool quit = QuitClaude();
                Sys.Note("  sandbox: Claude " + (quit ? "quit" : "was left running") + ", and zalriVia wasn't started");
                if (quit) ui.State("start", RowState.Done, "Sandbox: Claude quit, and zalriVia wasn't started.");
                return;
            }
            Sys.Note("  sandbox: would restart Claude (" + ClaudeProcesses().Count + " Claude processes running) and start " + ToolbarPath);
            ui.State("start", RowState.Done, "Sandbox: Claude was left running, and zalriVia wasn't started.");
            return;
        }
        // Claude's settings are read when it starts, so a running Claude is
        // closed (only with a yes) and opened again. When it is left running,
        // zalriVia is started all the same.
        if (S.ClaudeInstalled) {
            // If the person declines the restart, the toolbar is started and the step returns
            // without Done, since LeftRunning has already set the row to NeedsYou.
            if (ClaudeProcesses().Count > 0 && !QuitClaude()) {
                ui.State("start", RowState.Working, "Starting zalriVia.");
                CloseOtherToolbars();
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + ToolbarPath + "\"") { UseShellExecute = true });
                return;
            }
            // Claude is closed here, so the toolbar's filing of My Life chats can run.
            FileMyLifeChats();
            LaunchClaude();
            // Claude is opened on Code only after it has a sign-in to use.
            if (S.ClaudeSignedIn) OpenClaudeInCode();
        }
        ui.State("start", RowState.Working, "Starting zalriVia.");
        CloseOtherToolbars();
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + ToolbarPath + "\"") { UseShellExecute = true });
        ui.State("start", RowState.Done);
    }

    /// Runs the toolbar's own filing of My Life chats, only while Claude is closed.
    void FileMyLifeChats() {
        if (!File.Exists(ToolbarPath) || ClaudeProcesses().Count > 0) return;
        try {
            ProcessStartInfo psi = new ProcessStartInfo(ToolbarPath, "/file-my-life") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(psi)) {
                // Only the first output line is kept; it is read while the wait runs, capped at 30
                // seconds.
                var first = p.StandardOutput.ReadLineAsync();
                p.WaitForExit(30000);
                string said = first.Wait(1000) ? first.Result : null;
                Sys.Note("  My Life chats: " + (said ?? "(nothing printed)"));
            }
        } catch (Exception e) { Sys.Note("  My Life filing didn't run: " + e.Message); }
    }

    /// Once Claude's window is up (or after thirty seconds), opens Claude on
    /// its Code tab.
    static void OpenClaudeInCode() {
        DateTime wait = DateTime.Now.AddSeconds(30);
        while (DateTime.Now < wait) {
            bool up = false;
            foreach (Process p in ClaudeProcesses())
                try { if (p.MainWindowHandle != IntPtr.Zero) up = true; } catch { }
            if (up) break;
            Thread.Sleep(500);
        }
        Thread.Sleep(2000); // let its window settle before the request arrives
        try { Process.Start(new ProcessStartInfo("claude://code/new") { UseShellExecute = true }); Sys.Note("  opened Claude in Code"); }
        catch (Exception e) { Sys.Note("  couldn't open Claude in Code: " + e.Message); }
    }

    /// Claude's settings are read when it starts: offer to close it and open it
    /// again. With "Not now", zalriVia's part is left to Claude's next restart.
    bool QuitClaude() {
        Sys.Note("  Claude is running, so they're asked before it restarts");
        if (!ui.Ask("zalriVia needs to restart Claude.", "GO! closes Claude and opens it again, so it picks up zalriVia's settings. If Claude is in the middle of something, let it finish first.")) return LeftRunning();
        ui.State("start", RowState.Working, "Restarting Claude.");
        Sys.Note("  asked Claude to close (" + AskClaudeToClose() + " windows)");
        DateTime wait = DateTime.Now.AddSeconds(30);
        while (ClaudeProcesses().Count > 0 && DateTime.Now < wait) Thread.Sleep(250);
        if (ClaudeProcesses().Count > 0) {
            Sys.Note("  Claude is still running after 30 seconds, so they're asked to close it");
            bool closed = ui.WaitUntil("Close Claude.", "Right-click Claude's icon by the clock (it may be under the ^ arrow) and choose Exit. zalriVia opens Claude again by itself, so it picks up its new settings.",
                delegate() { return ClaudeProcesses().Count == 0; });
            if (!closed) return LeftRunning();
        }
        // Let its files release before the next access.
        Sys.Note("  Claude quit");
        Thread.Sleep(1000);
        return true;
    }

    bool LeftRunning() {
        Sys.Note("  they skipped quitting Claude, so it was left running");
        NeedsYou("start", "Claude is still running with its old settings. Choose Exit from its icon by the clock and open it again, so zalriVia's settings take effect.", null);
        return false;
    }

    /// Asks each of Claude's top windows to end its session, as Windows does
    /// at sign-out; returns how many were asked.
    static int AskClaudeToClose() {
        HashSet<uint> pids = new HashSet<uint>();
        foreach (Process p in ClaudeProcesses()) pids.Add((uint)p.Id);
        List<IntPtr> windows = new List<IntPtr>();
        EnumWindows(delegate(IntPtr h, IntPtr l) {
            uint pid; GetWindowThreadProcessId(h, out pid);
            StringBuilder cls = new StringBuilder(64); GetClassName(h, cls, cls.Capacity);
            // Only top windows of Claude's processes with this class are asked to close.
            if (pids.Contains(pid) && cls.ToString() == "Chrome_WidgetWin_1") windows.Add(h);
            return true;
        }, IntPtr.Zero);
        IntPtr ignored;
        // An lParam of 1 marks the end-session messages as a logoff.
        IntPtr logoff = new IntPtr(1);
        foreach (IntPtr w in windows) {
            SendMessageTimeout(w, 0x11, IntPtr.Zero, logoff, 2, 5000, out ignored);      // WM_QUERYENDSESSION, SMTO_ABORTIFHUNG
            SendMessageTimeout(w, 0x16, new IntPtr(1), logoff, 2, 5000, out ignored);    // WM_ENDSESSION
        }
        return windows.Count;
    }

    void DoNotDisturb() {
        int profile = Wnf.QuietHoursProfile();
        // Any profile above 0 counts as on. A negative value means the state is unknown, and the
        // row is then left without a message.
        if (profile > 0) { NeedsYou("dnd", "Do not disturb is on, so notices from zalriVia and Claude stay hidden. GO! opens the page if you'd like to turn it off.", "ms-settings:notifications"); return; }
        ui.State("dnd", RowState.Done, profile == 0 ? "It's off, so you'll see notices." : null);
    }

    // --- helpers ---

    void NeedsYou(string id, string text, string uri) {
        Fix(id, text, uri);
        ui.State(id, RowState.NeedsYou);
    }

    void Fix(string id, string text, string uri) {
        Sys.Note("  needs you (" + id + "): " + text + (uri != null ? " [" + uri + "]" : ""));
        ui.Fix(id, text, uri);
    }

    /// Downloads to the Downloads folder. Null when the file can't be fetched
    /// or isn't signed by whoever makes it; an unsigned download is deleted.
    public static string Download(string url, string name, string signer) {
        try {
            // 12288 is TLS 1.3, which .NET 4.5 has no named value for.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | (SecurityProtocolType)12288; // and TLS 1.3
            Directory.CreateDirectory(Sys.Downloads);
            string path = Path.Combine(Sys.Downloads, name);
            // Claude's address is turned into its redirect target first; no download happens when
            // the target is not on the trusted host.
            if (url.StartsWith("https://claude.ai/")) { url = ResolveWithCurl(url); if (url == null) return null; }
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) zalriVia-Setup/" + Program.Version;
            req.AllowAutoRedirect = true; req.Timeout = 60000;
            using (WebResponse resp = req.GetResponse())
            using (Stream src = resp.GetResponseStream())
            using (FileStream dst = File.Create(path)) src.CopyTo(dst);
            // A file not signed by the expected publisher is deleted and never run.
            if (!Trust.SignedBy(path, signer)) {
                Sys.Note("  " + name + " isn't signed by " + signer + "; not run");
                File.Delete(path);
                return null;
            }
            Sys.Note("  downloaded " + name + " (" + new FileInfo(path).Length + " bytes, signed by " + signer + ")");
            return path;
        } catch (Exception e) { Sys.Note("  download failed " + url + ": " + e.Message); return null; }
    }

    /// The redirect Claude's download address gives, read with curl.exe (built
    /// into Windows 10 and later); only a redirect to Claude's download host is
    /// trusted.
    static string ResolveWithCurl(string url) {
        string curl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"curl.exe");
        if (!File.Exists(curl)) { Sys.Note("  no curl.exe to resolve " + url); return null; }
        ProcessStartInfo psi = new ProcessStartInfo(curl, "-s -m 30 -o NUL -w \"%{redirect_url}\" -A \"Mozilla/5.0 (Windows NT 10.0; Win64; x64)\" \"" + url + "\"")
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        Process p = Process.Start(psi);
        string outText = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit(35000);
        Sys.Note("  " + url + " -> " + (outText.Length > 0 ? outText : "(no answer)"));
        // Any redirect other than one to downloads.claude.ai gives null.
        return outText.StartsWith("https://downloads.claude.ai/") ? outText : null;
    }

    /// Runs the file and waits, capped at a number of minutes; -2 on that timeout.
    internal static int RunAndWait(string exe, string args, int minutes) {
        using (Process p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true })) {
            // After a timeout the installer is left running, and -2 is returned.
            if (!p.WaitForExit(minutes * 60000)) return -2;
            return p.ExitCode;
        }
    }

    // WM_SETTINGCHANGE to every top window (HWND_BROADCAST), SMTO_ABORTIFHUNG.
    static void BroadcastEnvironmentChange() { IntPtr r; SendMessageTimeout(new IntPtr(0xFFFF), 0x1A, IntPtr.Zero, "Environment", 2, 3000, out r); }

    delegate bool EnumWindowsProc(IntPtr h, IntPtr l);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc f, IntPtr l);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW")] static extern IntPtr SendMessageTimeout(IntPtr h, int msg, IntPtr wParam, IntPtr lParam, int flags, int timeout, out IntPtr result);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr SendMessageTimeout(IntPtr hWnd, int msg, IntPtr wParam, string lParam, int flags, int timeout, out IntPtr result);
}
