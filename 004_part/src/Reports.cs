using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Crash and manual reports for the whole suite, queued in the state folder. (Members only for
/// now: sending, the preview and the install check are the reports issue's work; this build has
/// reports off.)
/// </summary>
internal static class Reports
{
    public static bool On { get { return false; } }
    public static bool ForPictures;
    public static string Dir { get { return Path.Combine(Sys.StateDir, "reports"); } }
    public static readonly List<string> SentIds = new List<string>();

    public static bool Always
    {
        get { try { return File.ReadAllText(Path.Combine(Dir, "settings.json")).Replace(" ", "").Contains("\"always\":true"); } catch { return false; } }
        set { Files.WriteAtomic(Path.Combine(Dir, "settings.json"), "{\"always\": " + (value ? "true" : "false") + "}"); }
    }

    public static Dictionary<string, object> Make(string kind, string summary, bool always, List<KeyValuePair<string, string>> files)
    {
        return new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "kind", kind }, { "summary", summary }, { "always", always } };
    }

    public static List<KeyValuePair<string, string>> SetupFiles(string reportPath) { return new List<KeyValuePair<string, string>>(); }
    public static void Save(Dictionary<string, object> report) { }
    public static int Flush() { return 0; }
    public static int Waiting() { return 0; }
    public static bool IsWaiting(string id) { return false; }
    public static string WritePreview(Dictionary<string, object> report) { return null; }
    public static void ShowPreview(Dictionary<string, object> report) { }
}

/// <summary>The install check. (Members only for now: the reports issue's work; off in this build.)</summary>
internal static class InstallCheck
{
    public static bool Enabled { get { return false; } }
    public static void SendSetup(string outcome, object rows, string codexVersion, int waitSeconds) { }
    public static int FirstStart(List<string> argv) { return 0; }
}

/// <summary>Updates. (Members only for now: the reports issue's work.)</summary>
internal static class Updater
{
    public static int Check(string url, List<string> keep) { Console.WriteLine("updates are not in this build yet"); return 1; }
    public static int Apply(int afterPid, bool pretendBadStart) { return 1; }
}
