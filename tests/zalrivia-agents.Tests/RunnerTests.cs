using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

public class RunnerTests
{
  [Fact]
  public void VerbsChangeTheAgentAndPrintOneJsonLine()
  {
    var r = new Runner();
    // Times are kept in one form whatever the culture: the Thai calendar's year would put the run
    // centuries off.
    Environment.SetEnvironmentVariable("LC_ALL", "th_TH.UTF-8");
    string id;
    // LC_ALL is set only around the add that first computes nextRunAt; the check below parses that
    // time in this process's own culture.
    try { id = r.Add("Jo's files", "--frequency Daily"); } finally { Environment.SetEnvironmentVariable("LC_ALL", null); }
    Assert.Equal("Daily", r.Agent(id)["frequency"]);
    // A Daily agent's next run falls within a day from now, so a year off by centuries fails this
    // range.
    Assert.InRange(DateTime.Parse((string)r.Agent(id)["nextRunAt"]), DateTime.Now, DateTime.Now.AddDays(1));
    Assert.Equal(true, r.Do("edit " + id + " --name Tidy --go-ahead")["ok"]);
    Assert.Equal("Tidy", r.Agent(id)["name"]);
    Assert.Equal(true, r.Agent(id)["goAhead"]);
    r.Do("pause " + id);
    Assert.Equal(true, r.Agent(id)["paused"]);
    r.Do("resume " + id);
    Assert.Equal(false, r.Agent(id)["paused"]);
    r.Do("pin " + id + " off");
    Assert.Equal(false, r.Agent(id)["pinned"]);
    r.Do("go-ahead " + id + " off");
    Assert.Equal(false, r.Agent(id)["goAhead"]);
    r.Do("due " + id);
    // due moves nextRunAt to now or earlier; the scheduler test below uses it to make an agent due
    // at once.
    Assert.True(DateTime.Parse((string)r.Agent(id)["nextRunAt"]) <= DateTime.Now);
    // A bare word is refused as an address, with ok false.
    Assert.Equal(false, r.Do("set-email nobody")["ok"]);
    r.Do("set-email me@example.com");
    Assert.Equal("me@example.com", File.ReadAllText(Path.Combine(r.Root, "me.txt")));
    var list = r.Do("list");
    // list returns the agents as an array; with one agent added, its first entry is the renamed
    // one.
    Assert.Equal("Tidy", ((Dictionary<string, object>)((object[])list["agents"])[0])["name"]);
    Assert.Equal(true, r.Do("delete " + id)["ok"]);
    Assert.Equal("No such agent.", r.Do("seen " + id)["error"]);
  }

  [Fact]
  public void FrequencyKeepsTheDayAndHourItNames()
  {
    var r = new Runner();
    string id = r.Add("Weekly one", "--frequency Weekly");
    // Monday evening gives runHour 18 and an anchor on a Monday, and nextRunAt lands on a Monday
    // too.
    r.Do("frequency " + id + " Weekly every Monday evening");
    var a = r.Agent(id);
    Assert.Equal("Weekly", a["frequency"]);
    Assert.Equal(18, a["runHour"]);
    Assert.Equal(DayOfWeek.Monday, DateTime.Parse((string)a["anchorAt"]).DayOfWeek);
    Assert.Equal(DayOfWeek.Monday, DateTime.Parse((string)a["nextRunAt"]).DayOfWeek);
    // Text no rule understands gives an error rather than a guessed frequency.
    Assert.Equal("Unknown frequency.", r.Do("frequency " + id + " whenever the moon is blue")["error"]);
    // A plain word, as the toolbar's menu sends, keeps the day and hour.
    r.Do("frequency " + id + " Weekly");
    Assert.Equal(18, r.Agent(id)["runHour"]);
    Assert.Equal(DayOfWeek.Monday, DateTime.Parse((string)r.Agent(id)["anchorAt"]).DayOfWeek);
    // A fortnight is two weeks, and names no evening.
    r.Do("frequency " + id + " every fortnight");
    Assert.Equal("Every 2 weeks", r.Agent(id)["frequency"]);
    // With no time named, runHour becomes 7 instead of keeping 18.
    Assert.Equal(7, r.Agent(id)["runHour"]);
  }

  [Fact]
  public void RunnersChangingTheListAtOnceKeepEveryChange()
  {
    var r = new Runner();
    // The adds run one after another, so all six agents exist before the concurrent edits start.
    string[] ids = Enumerable.Range(0, 6).Select(i => r.Add("Agent " + i)).ToArray();
    var psis = ids.Select(id => new System.Diagnostics.ProcessStartInfo("mono", "\"" + r.Exe + "\" edit " + id + " --name Renamed" + id) { UseShellExecute = false, RedirectStandardOutput = true });
    // All six edits are started before any is awaited, so they overlap; every rename survives only
    // if no writer overwrites another's change to agents.json.
    foreach (var p in psis.Select(System.Diagnostics.Process.Start).ToList()) { p.StandardOutput.ReadToEnd(); p.WaitForExit(); }
    foreach (string id in ids) Assert.Equal("Renamed" + id, r.Agent(id)["name"]);
  }

  [Fact]
  public void AddFollowsTheCatalogQuestionsAndMergedIds()
  {
    var r = new Runner();
    // The request carries the catalog's questions already answered, each after its question mark.
    string request = "Sort my inbox.\nHow often should I check? Daily\nShould I ask first, or go ahead on my own? Go ahead on my own";
    string file = Path.Combine(r.Root, "request.txt");
    File.WriteAllText(file, request);
    string id = (string)r.Do("add --name Inbox --request-file \"" + file + "\" --catalog-id email-sorter --frequency Monthly --no-run")["id"];
    var a = r.Agent(id);
    // The answers in the request win over --frequency Monthly and over the absent --go-ahead.
    Assert.Equal("Daily", a["frequency"]);
    Assert.Equal(true, a["goAhead"]);
    Assert.Equal("--name is required.", r.Do("add --request x")["error"]);
  }

  [Fact]
  public void WorkerRunsTheAgentThroughClaudeAndKeepsTheRun()
  {
    var r = new Runner();
    // Without --no-run, add starts a worker at once, and Finished waits for it.
    string id = (string)r.Do("add --name Sorter --request \"sort my downloads\" --frequency Weekly")["id"];
    var a = r.Finished(id);
    Assert.Equal("I looked into sort my downloads.", a["result"]);
    Assert.Null(a["needsYou"]);
    string run = (string)a["lastRunFolder"];
    // Each run keeps its inputs and outputs in its own folder, named by lastRunFolder.
    foreach (string f in new[] { "prompt.txt", "rules.txt", "mcp.json", "settings.json", "output.json", "report.md" })
      Assert.True(File.Exists(Path.Combine(run, f)), f);
    Assert.StartsWith("RESULT: I looked into sort my downloads.", File.ReadAllText(Path.Combine(run, "report.md")));
    Assert.Contains("gate-mcp", File.ReadAllText(Path.Combine(run, "mcp.json")));
    // Claude asked the gate before it saved, and the gate let it write in the files folder.
    Assert.Contains("ALLOW Write", File.ReadAllText(Path.Combine(run, "gate.log")));
    Assert.Contains("I saved this in", File.ReadAllText(Path.Combine(run, "report.md")));
    Assert.Equal(true, r.Do("find-claude")["ok"]);
  }

  [Fact]
  public void TheCodexEditionRunsThroughTheCodexCli()
  {
    var r = new Runner();
    string dir = TestKit.Scratch();
    // The edition is switched by a host.txt beside a copy of the program, so out/ is left as it is
    // for the other tests.
    foreach (string f in new[] { "zalrivia-agents.exe", "zalrivia-agents.exe.config", "libwin32.so", "catalog.json" })
      File.Copy(Path.Combine(TestKit.Out, f), Path.Combine(dir, f));
    File.WriteAllText(Path.Combine(dir, "host.txt"), "codex");
    r.Exe = Path.Combine(dir, "zalrivia-agents.exe");
    string id = (string)r.Do("add --name Looker --request \"list my big files\"")["id"];
    var a = r.Finished(id);
    Assert.Equal("I looked into list my big files.", a["result"]);
    // The Codex run leaves last-message.txt in its run folder.
    Assert.True(File.Exists(Path.Combine((string)a["lastRunFolder"], "last-message.txt")));
  }

  [Fact]
  public void AtMostTwoRunAtOnceAndTheQueuedOneStartsOnATick()
  {
    var r = new Runner();
    // A Claude that takes its time, so three runs overlap.
    string bin = TestKit.Scratch();
    // The wrapper sleeps 4 seconds and then hands its arguments to the real stub, so each run
    // lasts at least that long.
    File.WriteAllText(Path.Combine(bin, "claude"), "#!/bin/sh\nsleep 4\nexec \"" + Path.Combine(TestKit.Repo, "stubs", "bin", "claude") + "\" \"$@\"\n");
    System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "claude")).WaitForExit();
    string path = Environment.GetEnvironmentVariable("PATH");
    Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
    try
    {
      string[] ids = { r.Add("One"), r.Add("Two"), r.Add("Three") };
      foreach (string id in ids)
      {
        r.Do("run " + id);
        // Waits up to 5 seconds (50 × 100 ms) for a running agent to record its worker's pid
        // before the next run starts; a queued agent skips the wait because running is false.
        for (int i = 0; i < 50 && (bool)r.Agent(id)["running"] && Convert.ToInt32(r.Agent(id)["runningPid"]) == 0; i++) System.Threading.Thread.Sleep(100);
      }
      // Three started with two allowed at once leaves the third queued; agents.json is shown if
      // this fails.
      Assert.True(2 == ids.Count(id => (bool)r.Agent(id)["running"]), File.ReadAllText(Path.Combine(r.Root, "agents.json")));
      Assert.True((bool)r.Agent(ids[2])["queued"]);
      // Deleting a running agent stops its worker through taskkill.
      int pid = Convert.ToInt32(r.Agent(ids[1])["runningPid"]);
      r.Do("delete " + ids[1]);
      System.Threading.Thread.Sleep(500);
      string status = "/proc/" + pid + "/status";
      // A process that is gone has no /proc status, and a killed child not yet reaped shows state
      // Z.
      Assert.True(!File.Exists(status) || File.ReadAllText(status).Contains("State:\tZ"), "the worker still runs");
      r.Finished(ids[0]);
      // The first run ending does not start the queued one by itself; the tick below does.
      Assert.True((bool)r.Agent(ids[2])["queued"]);
      r.Do("tick");
      Assert.Equal("I looked into look at my files.", r.Finished(ids[2])["result"]);
    }
    finally { Environment.SetEnvironmentVariable("PATH", path); }
  }

  [Fact]
  public void TheSchedulerRunsWhatIsDue()
  {
    var r = new Runner();
    string id = r.Add("Daily one", "--frequency Daily");
    r.Do("due " + id);
    // The same psi serves both loops, so the second Start runs the same scheduler command.
    var psi = new System.Diagnostics.ProcessStartInfo("mono", "\"" + r.Exe + "\" scheduler") { UseShellExecute = false };
    using (var loop = System.Diagnostics.Process.Start(psi))
    {
      try
      {
        Assert.Equal("I looked into look at my files.", r.Finished(id)["result"]);
        // A second loop doesn't start while one runs, and --stop ends the one that runs.
        using (var second = System.Diagnostics.Process.Start(psi)) Assert.True(second.WaitForExit(15000), "a second loop runs");
        var stop = r.Do("scheduler --stop");
        Assert.Equal(true, stop["ok"]);
        Assert.Equal(true, stop["wasRunning"]);
        Assert.True(loop.WaitForExit(5000), "the loop goes on after --stop");
      }
      finally { if (!loop.HasExited) loop.Kill(); }
    }
    // Once the loop has ended, --stop reports that nothing was running.
    Assert.Equal(false, r.Do("scheduler --stop")["wasRunning"]);
  }

  [Fact]
  public void TheTokenGateStopsAddAndRunWhenTheBalanceIsSpent()
  {
    var r = new Runner();
    // A balance of 5 with agents.create priced at 5, so the first add spends it all.
    File.WriteAllText(Path.Combine(r.Usage, "tokens.json"),
      "{\"tokens\": 5, \"used_at_sync\": 0, \"prices\": {\"agents.create\": 5}, \"zero_rules\": {\"agents.create\": \"stop\", \"agents.run\": \"stop\", \"agents.discuss\": \"grace\"}, \"out_since\": \"" +
      DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "\"}");
    // Before the add the gate says go; after it create stops, while discuss, whose zero rule is
    // grace, only warns.
    Assert.Equal("go", r.Do("gate agents.create")["gate"]);
    string id = r.Add("Paid");
    Assert.Equal("stop", r.Do("gate agents.create")["gate"]);
    Assert.Equal("warn", r.Do("gate agents.discuss")["gate"]);
    Assert.Equal("You're out of tokens. Get more on your account page to create an agent.", r.Do("add --name Two --request x --no-run")["error"]);
    Assert.Equal("This agent is paused because you're out of tokens. Get more on your account page and it will start again.", r.Do("run " + id)["error"]);
  }

  [Fact]
  public void ImportsClaudeScheduledTasksAndMovesThemHereOnceClaudeLetsGo()
  {
    var r = new Runner();
    string tasks = TestKit.Scratch(), skill = Path.Combine(tasks, "SKILL.md"), list = Path.Combine(tasks, "scheduled-tasks.json");
    // Claude's scheduled tasks are read from this scratch folder.
    Environment.SetEnvironmentVariable("ZALRIVIA_CLAUDE_TASKS_ROOT", tasks);
    File.WriteAllText(skill, "---\nname: morning-news\n---\nRead me the news.\n");
    // The cron expression 0 8 * * 1 fires once a week, on Mondays at 08:00, which the import maps
    // to Weekly; ENABLED is swapped in below.
    string task = "{\"scheduledTasks\": [{\"id\": \"t1\", \"displayName\": \"Morning news\", \"cronExpression\": \"0 8 * * 1\", \"enabled\": ENABLED, \"filePath\": \"" + skill + "\"}]}";
    File.WriteAllText(list, task.Replace("ENABLED", "true"));
    try
    {
      var dry = (Dictionary<string, object>)((object[])r.Do("import-claude-tasks --dry-run")["imported"])[0];
      // A dry run reports the task without an id and writes no agents.json.
      Assert.Null(dry["id"]);
      Assert.False(File.Exists(Path.Combine(r.Root, "agents.json")));
      var done = (Dictionary<string, object>)((object[])r.Do("import-claude-tasks")["imported"])[0];
      string id = (string)done["id"];
      Assert.Equal("Weekly", done["frequency"]);
      // The imported agent starts paused while Claude's own task is still enabled.
      Assert.Equal(true, r.Agent(id)["paused"]);
      // move refuses while Claude's task is enabled; once it is disabled the move goes through and
      // the agent is unpaused.
      Assert.Equal(false, r.Do("move " + id)["moved"]);
      File.WriteAllText(list, task.Replace("ENABLED", "false"));
      Assert.Equal(true, r.Do("move " + id)["moved"]);
      Assert.Equal(false, r.Agent(id)["paused"]);
    }
    finally { Environment.SetEnvironmentVariable("ZALRIVIA_CLAUDE_TASKS_ROOT", null); }
  }
}
