/*
 * Checks the agent report window and the runner's context and talk commands against an agent that
 * has run once. RanInboxAgent writes a two-line request, adds an inbox-helper agent through
 * Runner.Do and marks it finished, so later steps have a last run to use. Add alone gives an agent
 * that never ran, which is used for the error cases.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class ReportTests
{
  static string RanInboxAgent(Runner r)
  {
    string request = Path.Combine(r.Root, "request.txt");
    File.WriteAllText(request, "Sort my inbox.\nHow often should I check? Daily");
    string id = (string)r.Do("add --name Inbox --request-file \"" + request + "\" --catalog-id inbox-helper")["id"];
    r.Finished(id);
    return id;
  }

  [Fact]
  public void ShowOpensNothingWhenClosedAndHandsOnToAToolButton()
  {
    var r = new Runner();
    string id = RanInboxAgent(r);
    // A pyw.exe that notes how it was started, in place of the tool script's launcher.
    string bin = TestKit.Scratch(), started = Path.Combine(bin, "started.txt");
    // A shell script named pyw.exe writes its arguments to started.txt. Its folder goes first on
    // PATH, and PATH is restored in finally.
    File.WriteAllText(Path.Combine(bin, "pyw.exe"), "#!/bin/sh\necho \"$@\" > \"" + started + "\"\n");
    System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "pyw.exe")).WaitForExit();
    string path = Environment.GetEnvironmentVariable("PATH");
    Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
    try
    {
      // With empty bounds, the window reports that it never opened.
      var closed = TestKit.RunForm(() => new ReportWindow(id, Rectangle.Empty, 1f), f => f.Close());
      Assert.False(closed.Opened);
      var tool = TestKit.RunForm(() => new ReportWindow(id, new Rectangle(10, 10, 900, 700), 1f),
        f => TestKit.All<Button>(f).Single(b => b.Text == "Make a to-do list").PerformClick());
      Assert.True(tool.Opened);
      // Polls up to 5 s, since the script runs as a separate process.
      for (int i = 0; i < 50 && !File.Exists(started); i++) System.Threading.Thread.Sleep(100);
      string how = File.ReadAllText(started);
      Assert.Contains("--tool todo", how);
      // Bounds of 10,10,900,700 as x, y, width and height are passed on as left, top, right and
      // bottom: 10,10,910,710.
      Assert.Contains("--claude-bounds 10,10,910,710", how);
      Assert.Contains("context-todo.json", how);
    }
    finally { Environment.SetEnvironmentVariable("PATH", path); }
  }

  [Fact]
  public void ContextWritesTheToolsOwnFindings()
  {
    var r = new Runner();
    string never = r.Add("Never ran");
    // A never-run agent has nothing to write, so the context command returns this error.
    Assert.Equal("Couldn't write the context.", r.Do("context " + never + " todo")["error"]);
    string id = RanInboxAgent(r);
    string file = (string)r.Do("context " + id + " todo")["path"];
    string context = File.ReadAllText(file);
    Assert.Contains("\"tool\":\"todo\"", context);
    Assert.Contains("\"items\":[{\"label\":\"Sort my inbox\"", context);
  }

  [Fact]
  public void TalkOpensTheLastChatAndChargesForIt()
  {
    var r = new Runner();
    Assert.Equal("This agent hasn't run yet.", r.Do("talk " + r.Add("Never ran"))["error"]);
    string id = RanInboxAgent(r);
    Assert.Equal(true, r.Do("talk " + id)["ok"]);
    // The resume link carries the session id saved as lastSessionId, and usage.log records an
    // agents.discuss entry.
    Assert.StartsWith("claude://code/resume/" + r.Agent(id)["lastSessionId"], File.ReadAllText(Path.Combine(r.Home, "opened.log")));
    Assert.Contains("\"a\":\"agents.discuss\"", File.ReadAllText(Path.Combine(r.Usage, "usage.log")));
  }
}
