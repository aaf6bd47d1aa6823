using System;
using System.Collections.Generic;

/// <summary>What the installer tells the person as it goes, and what it asks them: the window, or the console.</summary>
internal interface IProgress
{
    void Row(string id, string title);
    void State(string id, RowState state, string detail = null);
    void Fix(string id, string text, string uri);
    string PickMic(List<Mic> mics);
    bool WaitForSignIn(Func<bool> signedIn);
    bool WaitUntil(string title, string text, Func<bool> done);
    bool Ask(string title, string text);
}

internal enum RowState { Waiting, Working, Done, NeedsYou, Skipped }

/// <summary>What the person chose before the install ran.</summary>
internal class Answers
{
    public string Mode = "auto";
    public string FilesDir;
    public bool InstallChrome = true;
    /// <summary>The licence version agreed to in the window; null when none was shown (a test).</summary>
    public string EulaVersion;
}

/// <summary>What the installer found on this computer before changing anything.</summary>
internal class Scan
{
    public bool ClaudeInstalled, ClaudeSignedIn, ClaudeRunning, PythonOk, WebView2Ok, MicPolicyLocked, Managed;
    public string ChromePath, MachineMic, CodexExe, CodexVersion;
    public int Dnd = -1;
    public List<Mic> Mics = new List<Mic>();
}

internal class Mic
{
    public string Id, Name;
    public bool IsDefault;
}

/// <summary>
/// The rows for --cli, --scan and --plan-check, printed as they change. Nobody answers here: a
/// question gets no, a wait gives up after ten seconds, and the default microphone is kept.
/// </summary>
internal class ConsoleProgress : IProgress
{
    readonly Dictionary<string, string> titles = new Dictionary<string, string>();

    public void Row(string id, string title) { titles[id] = title; Say("[" + id + "] " + title); }

    public void State(string id, RowState state, string detail = null)
    {
        Say("[" + id + "] " + state + (detail != null ? ": " + detail : ""));
    }

    public void Fix(string id, string text, string uri) { Say("[" + id + "] fix: " + text + (uri != null ? " (" + uri + ")" : "")); }

    public string PickMic(List<Mic> mics)
    {
        foreach (Mic m in mics) if (m.IsDefault) return m.Id;
        return mics.Count > 0 ? mics[0].Id : null;
    }

    public bool WaitForSignIn(Func<bool> signedIn) { return WaitUntil("sign-in", "Waiting for sign-in.", signedIn); }

    public bool WaitUntil(string title, string text, Func<bool> done)
    {
        Say(title + ": " + text);
        DateTime end = DateTime.Now.AddSeconds(10);
        while (DateTime.Now < end) { if (done()) return true; System.Threading.Thread.Sleep(1000); }
        return done();
    }

    public bool Ask(string title, string text) { Say(title + " " + text + " (no one to answer: no)"); return false; }

    static void Say(string line) { try { Console.WriteLine(line); } catch { } }
}
