using System;
using System.IO;
using System.Text.RegularExpressions;

/// <summary>The licence agreement this installer ships, and its version.</summary>
internal static class Eula
{
    public const string Version = "2026-01";

    public const string Text =
@"zalriVia License Agreement (version 2026-01)

Please read this agreement before you install zalriVia. By choosing ""I agree"" you accept it.

1. What you may do. You may install zalriVia on computers you use and use it for your own work.

2. What zalriVia does. zalriVia adds a toolbar and tools to the Claude or ChatGPT app on this computer, changes their settings where setup says so, and keeps its own files in your user folders. Uninstalling puts back what setup changed.

3. Your data. zalriVia sends reports only when you choose to, and never your files, chats or passwords.

4. No warranty. zalriVia is provided as it is, without warranty of any kind, to the extent the law allows.

5. Limits. zalriVia's makers are not liable for indirect or consequential losses, to the extent the law allows.

6. Changes. A new version of this agreement is shown to you before it applies.";
}

/// <summary>Which version of the agreement the person agreed to on this computer.</summary>
internal static class EulaAgreement
{
    static string FilePath { get { return Path.Combine(Sys.StateDir, "eula.txt"); } }

    public static string AgreedVersion()
    {
        try { return File.Exists(FilePath) ? File.ReadAllText(FilePath).Trim() : ""; } catch { return ""; }
    }

    public static bool NeedsAgreement() { return AgreedVersion() != Eula.Version; }

    public static void Save(string version) { Files.WriteAtomic(FilePath, version); }
}

/// <summary>A rule the person's own CLAUDE.md already has about where to save the files Claude makes.</summary>
internal class FilesRule
{
    /// <summary>The whole line, the folder it names (null when it names none), and that folder's name.</summary>
    public string Line, Folder, Name;

    static readonly Regex Rule = new Regex(@"^.*\b(save|put|keep|store)\b.*\bfiles?\b.*$|^.*\bfiles?\b.*\b(save|put|keep|store)d?\b.*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    static readonly Regex FolderIn = new Regex(@"`([^`]+)`|""([^""]+[\\/][^""]*)""|([A-Za-z]:\\[^\s`""]+|~?/[^\s`""]+)");

    /// <summary>The first such line outside zalriVia's own block, or null.</summary>
    public static FilesRule Find(string claudeMd)
    {
        string text = claudeMd ?? "";
        int start = text.IndexOf(Config.ClaudeMdStart, StringComparison.Ordinal), end = text.IndexOf(Config.ClaudeMdEnd, StringComparison.Ordinal);
        if (start >= 0 && end > start) text = text.Substring(0, start) + text.Substring(end + Config.ClaudeMdEnd.Length);
        Match m = Rule.Match(text);
        if (!m.Success) return null;
        var rule = new FilesRule { Line = m.Value.Trim() };
        Match f = FolderIn.Match(rule.Line);
        if (f.Success)
        {
            rule.Folder = (f.Groups[1].Success ? f.Groups[1].Value : f.Groups[2].Success ? f.Groups[2].Value : f.Groups[3].Value).TrimEnd('.', ',', ';');
            rule.Name = Path.GetFileName(rule.Folder.TrimEnd('\\', '/'));
        }
        return rule;
    }
}
