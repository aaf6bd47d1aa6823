using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>What a Codex run gave back: its report text, or why there is none.</summary>
internal class CodexResult
{
  public string Text, Outcome, Needs, Detail;
}

/// <summary>The Codex CLI, run once without anyone at the keyboard, for the Codex edition.</summary>
internal static class CodexRun
{
  /// <summary>codex.exe on PATH, or the one under the user's npm folder; null when there is none.</summary>
  public static string FindExe()
  {
    string onPath = ClaudeApp.OnPath("codex.exe", "codex.cmd", "codex");
    if (onPath != null) return onPath;
    string npm = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "npm", "codex.cmd");
    return File.Exists(npm) ? npm : null;
  }

  /// <summary>
  /// Runs codex exec read-only in cwd, the rules ahead of the prompt on standard input, and takes
  /// its last message as the report. Output and errors are kept in the run folder.
  /// </summary>
  public static CodexResult Run(string exe, string prompt, string rules, string cwd, string runDir, int minutes)
  {
    string last = Path.Combine(runDir, "last-message.txt");
    var psi = new ProcessStartInfo(exe, ClaudeApp.Join(new[] {
        "exec", "--skip-git-repo-check", "--sandbox", "read-only", "--cd", cwd, "--output-last-message", last, "-" })) {
      UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = cwd,
      RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
      StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
    var so = new StringBuilder();
    var se = new StringBuilder();
    bool timedOut;
    int code;
    try
    {
      using (Process p = new Process { StartInfo = psi })
      {
        p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (so) so.Append(e.Data).Append('\n'); };
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (se) se.Append(e.Data).Append('\n'); };
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        var w = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false));
        w.Write(rules + "\n\n" + prompt); w.Flush(); w.Close();
        timedOut = !p.WaitForExit(minutes * 60000);
        if (timedOut) Worker.KillTree(p.Id);
        if (p.WaitForExit(10000)) p.WaitForExit();
        code = p.HasExited ? p.ExitCode : -1;
      }
    }
    catch (Exception e) { return new CodexResult { Outcome = "Something went wrong, so I stopped.", Detail = e.Message }; }
    string stdout, stderr;
    lock (so) stdout = so.ToString();
    lock (se) stderr = se.ToString();
    File.WriteAllText(Path.Combine(runDir, "output.txt"), stdout, new UTF8Encoding(false));
    if (stderr.Length > 0) File.WriteAllText(Path.Combine(runDir, "stderr.txt"), stderr, new UTF8Encoding(false));

    string text = File.Exists(last) ? File.ReadAllText(last, Encoding.UTF8).Trim() : "";
    string hay = (stdout + " " + stderr).ToLowerInvariant();
    if (timedOut) return new CodexResult { Outcome = "I ran out of time before I finished.", Detail = "timed out after " + minutes + " min" };
    if (code == 0 && text.Length > 0) return new CodexResult { Text = text };
    if (Regex.IsMatch(hay, @"not logged in|codex login|unauthorized|401"))
      return new CodexResult { Outcome = "ChatGPT needs you to sign in before I can work.", Needs = "Open ChatGPT and sign in, then press GO! again.", Detail = Short(hay) };
    if (Regex.IsMatch(hay, @"usage limit|rate limit|limit reached|quota"))
      return new CodexResult { Outcome = "Your ChatGPT plan reached its usage limit, so I stopped.", Detail = Short(hay) };
    return new CodexResult { Outcome = "Something went wrong, so I stopped.", Detail = "exit " + code + ": " + Short(hay) };
  }

  static string Short(string s)
  {
    s = Regex.Replace(s ?? "", @"\s+", " ").Trim();
    return s.Length <= 600 ? s : s.Substring(0, 600);
  }
}
