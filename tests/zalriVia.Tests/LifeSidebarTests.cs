/*
 * Builds a scratch settings file, a sessions tree and a My Life folder whose trip profile points
 * at session cli-1. It then runs LifeSidebar.Run through its outcomes in order: refused while a
 * process named claude runs, filing the matching chat, nothing new on a repeat, and filing a later
 * session. The last check shows that the kept copy of the settings still holds the very first
 * contents after two writes.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

public class LifeSidebarTests
{
  [Fact]
  public void FilesMyLifeChatsOnceKeepsTheFirstOriginalAndWaitsWhileClaudeRuns()
  {
    string root = TestKit.Scratch();
    string config = Path.Combine(root, "claude_desktop_config.json"), sessions = Path.Combine(root, "sessions"), myLife = Path.Combine(root, "My Life");
    Directory.CreateDirectory(Path.Combine(myLife, "trip"));
    File.WriteAllText(Path.Combine(myLife, "trip", "profile.json"), "{\"session\": \"cli-1\"}");
    Directory.CreateDirectory(Path.Combine(sessions, "org1", "proj1"));
    File.WriteAllText(Path.Combine(sessions, "org1", "proj1", "local_1.json"), "{\"cliSessionId\": \"cli-1\", \"sessionId\": \"s-1\"}");
    string original = "{\"preferences\":{\"epitaxyPrefs\":{\"dframe-code-sections\":{\"org1/proj1\":{\"sections\":[{\"id\":\"sec-a\",\"kind\":\"manual\",\"order\":1}]}},\"dframe-group-scopes\":{}}}}";
    File.WriteAllText(config, original);

    // While a Claude runs, the settings are left alone.
    string bin = TestKit.Scratch();
    // A copy of sleep named claude gives a running process under that name for 30 seconds. The
    // finally block kills it and waits, so the runs that follow see no such process.
    File.Copy("/bin/sleep", Path.Combine(bin, "claude"));
    using (Process claude = Process.Start(Path.Combine(bin, "claude"), "30"))
    {
      try { Assert.Equal("my life sidebar: Claude is running, not now", LifeSidebar.Run(config, sessions, myLife, true)); }
      finally { claude.Kill(); claude.WaitForExit(); }
    }
    // The refused run leaves the settings byte for byte as written.
    Assert.Equal(original, File.ReadAllText(config));

    Assert.Equal("my life sidebar: filed 1 chat(s) under \"My Life\"", LifeSidebar.Run(config, sessions, myLife, false));
    Assert.Contains("code:s-1", File.ReadAllText(config));
    Assert.Contains("\"My Life\"", File.ReadAllText(config));
    Assert.Equal("my life sidebar: nothing new to file", LifeSidebar.Run(config, sessions, myLife, false));

    // A second session file linked to the same cli-1 profile gives one new chat to file, which
    // forces another write of the settings.
    File.WriteAllText(Path.Combine(sessions, "org1", "proj1", "local_2.json"), "{\"cliSessionId\": \"cli-1\", \"sessionId\": \"s-2\"}");
    Assert.StartsWith("my life sidebar: filed 1", LifeSidebar.Run(config, sessions, myLife, false));
    Assert.Equal(original, File.ReadAllText(config + ".hitgo-original"));
  }
}
