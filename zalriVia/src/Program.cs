using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// zalriVia.exe, the toolbar. "/file-my-life" files the My Life chats and prints what it did;
/// "/exit" asks the running toolbar to quit; with no argument the toolbar runs.
/// </summary>
internal static class Program
{
    static string ExeDir { get { return Path.GetDirectoryName(Application.ExecutablePath); } }
    static string LogFile { get { return Path.Combine(Path.GetTempPath(), "ClaudeToolbar.log"); } }

    [STAThread]
    static int Main(string[] args)
    {
        if (Array.IndexOf(args, "/file-my-life") >= 0) { Console.WriteLine(LifeSidebar.Run()); return 0; }
        if (Array.IndexOf(args, "/exit") >= 0) return ToolbarForm.AskToExit() ? 0 : 1;

        Native.MakeDpiAware();
        Host.Codex = Host.FileSaysCodex(ExeDir);
        RunnerCheck.Log = Log;
        Log("host: " + (Host.Codex ? "codex" : "claude"));
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (o, e) => Crashed(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (o, e) => Crashed(e.ExceptionObject as Exception);
        Application.Run(new ToolbarForm());
        return 0;
    }

    static void Crashed(Exception ex)
    {
        if (ex == null) return;
        Log("Unhandled error: " + ex.GetType().FullName + ": " + ex.Message + Environment.NewLine + ex.StackTrace);
        Reports.RecordCrash(ex);
        Environment.Exit(1);
    }

    /// <summary>One line of the toolbar's log, "HH:mm:ss.fff message", the form Reports reads.</summary>
    public static void Log(string message)
    {
        try { lock (LogFile) File.AppendAllText(LogFile, DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + Environment.NewLine); }
        catch { }
    }

    static string StateDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zalriVia"); } }
    static bool SignedIn { get { return File.Exists(Path.Combine(StateDir, "account.json")); } }

    /// <summary>The footer's items, each to the program or page it opens.</summary>
    public static void JoinFooter(ToolbarForm bar, FooterForm footer)
    {
        footer.MoreSetup.Click = delegate { bar.StartSetup(""); };
        footer.Settings.Click = delegate { bar.StartSetup("--settings"); };
        footer.Learning.Click = delegate { bar.StartLearn(null); };
        footer.ScreenCapture.Click = delegate { Screenshot(bar.ClaudeRect); };
        footer.OpenSetupStep = delegate (string step) { bar.StartSetup("--go \"" + step + "\""); };
        footer.OpenAccount = OpenAccount;
        string search = Path.Combine(ExeDir, "search", "search.pyw");
        footer.SearchOn = File.Exists(search);
        footer.RunSearch = delegate (string words) { Python(search, "\"" + words.Replace("\"", "") + "\""); };
        ShowTokens(footer);
        string stamp = null;
        bool was = false;
        var watch = new System.Windows.Forms.Timer { Interval = 2000 };
        watch.Tick += delegate
        {
            string now = Tokens.StateStamp();
            if (now == stamp && SignedIn == was) return;
            stamp = now; was = SignedIn;
            ShowTokens(footer);
            Tell(bar);
        };
        watch.Start();
        footer.FormClosed += delegate { watch.Stop(); };
    }

    /// <summary>The balance, the lock while not signed in, and the rotating offers to earn tokens.</summary>
    public static void ShowTokens(FooterForm footer)
    {
        bool signedIn = SignedIn;
        footer.Locked = !signedIn;
        long? balance = Tokens.Balance();
        footer.SetBalance(!signedIn ? null : balance.HasValue ? "Account: " + Tokens.Say(balance.Value) : "Account");
        var lines = new List<string>();
        var steps = new List<string>();
        long setup = 0;
        bool paid = false;
        foreach (Tokens.Offer o in Tokens.Earn())
        {
            lines.Add((o.Label ?? o.Step) + "  +" + o.Amount.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture));
            steps.Add(o.Kind == "setup" ? o.Step : null);
            if (o.Kind == "setup") setup += o.Amount; else paid = true;
        }
        footer.SetEarn(setup, lines, steps, paid);
    }

    /// <summary>The grace reminder and the "you earned" note, where the toolbar tells the person.</summary>
    static void Tell(ToolbarForm bar)
    {
        string line; bool strong;
        var notes = new List<string>();
        if (Tokens.NextReminder(out line, out strong)) notes.Add(line);
        foreach (Tokens.Offer o in Tokens.NewlyEarned()) notes.Add("You earned " + Tokens.Say(o.Amount) + (o.Label != null ? " for " + o.Label : "") + ".");
        if (notes.Count == 0 || bar.IsDisposed) return;
        Log("tokens: check-in " + notes.Count + " note(s)");
        new ToolTip { IsBalloon = strong }.Show(string.Join("\n", notes.ToArray()), bar, 0, bar.Height, 8000);
    }

    /// <summary>Opens the account page the way the installer does: the account script, with Python.</summary>
    public static void OpenAccount()
    {
        Python(Path.Combine(ExeDir, "account", "zalrivia_account.py"), "open");
    }

    static void Python(string script, string args)
    {
        try
        {
            using (Process.Start(new ProcessStartInfo("pyw.exe", "-3 \"" + script + "\" " + args) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(script) })) { }
            Log("launched " + Path.GetFileName(script) + ": " + args);
        }
        catch (Exception ex) { Log("couldn't launch " + Path.GetFileName(script) + ": " + ex.Message); }
    }

    /// <summary>Captures the screen Claude is on into the files folder, and puts it on the clipboard for the chat.</summary>
    public static string Screenshot(Rectangle claudeRect)
    {
        Rectangle screen = Screen.FromRectangle(claudeRect).Bounds;
        string folder = ToolbarForm.FilesFolder();
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, "Screenshot " + DateTime.Now.ToString("yyyy-MM-dd HHmmss") + ".png");
        using (var bmp = new Bitmap(screen.Width, screen.Height))
        {
            using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
            bmp.Save(file, ImageFormat.Png);
            try { Clipboard.SetImage(bmp); } catch { }
        }
        Log("screenshot: saved");
        return file;
    }

    /// <summary>Once the toolbar is up: the report check, and a crash from last time offered for sending.</summary>
    public static void Started(ToolbarForm bar)
    {
        Reports.Start(delegate { }, Log);
        string crash = Reports.TakeCrash();
        if (crash != null) new ReportBox(crash, Native.DpiOf(bar.Handle) / 96f, bar.ClaudeRect).Show();
        Tell(bar);
    }
}
