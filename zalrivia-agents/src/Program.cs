using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// zalriVia agents. At most two agents run at the same time; any more wait
// their turn.
//
//   zalrivia-agents add --name "Inbox helper" --request "sort my inbox" --frequency Weekly
//   zalrivia-agents run a12
//   zalrivia-agents pause a12 | resume a12
//   zalrivia-agents frequency a12 Weekly [every Monday]
//   zalrivia-agents due a12
//   zalrivia-agents show a12 [--claude-bounds l,t,r,b]
//   zalrivia-agents talk a12            open it in Claude with the whole conversation
//   zalrivia-agents list
//   zalrivia-agents delete a12
static class Program
{
  [STAThread]
  static int Main(string[] argv)
  {
    // The gate-mcp mode keeps the default console writer; every other command swaps in a UTF-8
    // writer without a byte order mark, autoflushed, so each JSON reply reaches the reading app at
    // once and starts cleanly.
    if (argv.Length == 0 || argv[0] != "gate-mcp")
    {
      Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new System.Text.UTF8Encoding(false))
        { AutoFlush = true });
    }

    // host.txt beside the exe marks the Codex edition.
    Host.Codex = Host.FileSaysCodex(AppDomain.CurrentDomain.BaseDirectory);

    // Option removes each flag and its value from this copy, so reading --files-dir first leaves
    // the command name at args[0] and its target at args[1].
    var args = new List<string>(argv);
    string files = Option(args, "--files-dir");
    if (files != null) SaveFilesDir(files);

    // Commands match case-insensitively, and no arguments at all falls through to the usage text.
    string cmd = args.Count > 0 ? args[0].ToLowerInvariant() : "help";
    string arg1 = args.Count > 1 ? args[1] : null;

    try
    {
      switch (cmd)
      {
        case "gate-mcp":
          // Given the untouched argv, since args has already had --files-dir taken out of it.
          return Gate.Serve(argv);
        case "worker":
          return Worker.Run(arg1, FilesDir());
        case "scheduler":
          return Scheduler.Loop(args.Contains("--stop"));
        case "add":                return Add(args);
        case "run":                return RunNow(arg1);
        case "edit":               return Edit(arg1, args);
        case "pause":              return Change(arg1, a => { a.paused = true; a.queued = false; });
        // Resuming an agent that came from elsewhere marks it as now scheduled here, which lets a
        // later frequency change drop the imported cron.
        case "resume":             return Change(arg1, a => { a.paused = false; a.resumedHere = a.importedFrom != null; Reschedule(a); });
        case "frequency":
        {
          // Everything after the id is rejoined with spaces, so "Weekly every Monday" arrives as
          // one phrase.
          string said = args.Count > 2 ? string.Join(" ", args.GetRange(2, args.Count - 2).ToArray()) : null;
          string w = Schedule.Normalize(said);
          if (w == null) return Fail("Unknown frequency.");
          // A day other than today or an hour other than 7 in the phrase moves the anchor and run
          // hour; a plain frequency keeps them, as edit --frequency does.
          int at; DateTime when; Schedule.Details(said, DateTime.Now, out at, out when);
          // Once an imported agent is scheduled here, its cron is cleared so Reschedule goes by
          // the new frequency instead. A frequency with no schedule can never come around by
          // itself, so it is never left paused.
          return Change(arg1, a => { if (when.Date != DateTime.Now.Date || at != Schedule.RunHour) { a.anchorAt = when.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture); a.runHour = at; } else if (w != a.frequency) a.runHour = at; a.frequency = w; if (a.resumedHere) { a.cron = null; a.realSchedule = null; } if (!Schedule.IsScheduled(w)) a.paused = false; Reschedule(a); });
        }
        // Pinning is the default; only an explicit "off" unpins.
        case "pin":                { bool on = args.Count < 3 || args[2].ToLowerInvariant() != "off"; return Change(arg1, a => a.pinned = on); }
        case "seen":               return Change(arg1, a => a.unread = false);
        // Only an explicit "on" turns go-ahead on; anything else, including no value, turns it
        // off.
        case "go-ahead":           { bool on = args.Count > 2 && args[2].ToLowerInvariant() == "on"; return Change(arg1, a => a.goAhead = on); }
        case "set-email":
        {
          // The account page remembers it, because that's where the person
          // signed in. The agents only see files.
          string e = (arg1 ?? "").Trim();
          if (e.Length > 0 && !Regex.IsMatch(e, @"^[^@\s]+@[^@\s]+\.[^@\s]+$"))
            return Fail("That isn't an email address.");
          Directory.CreateDirectory(Store.Root);
          if (e.Length == 0) { if (File.Exists(SelfEmailNote)) File.Delete(SelfEmailNote); }
          else File.WriteAllText(SelfEmailNote, e);
          return Ok(null);
        }
        // Due unpauses the agent and sets its next run to now, so the next scheduler tick picks it
        // up.
        case "due":                return Change(arg1, a => { a.paused = false; a.nextRunAt = Store.Now(); });
        case "tick":               Scheduler.Tick(); return Ok(null);
        case "delete":             return Delete(arg1);
        case "import-claude-tasks":
          return Import.Run(args.Contains("--dry-run"));
        case "move":
          return Import.Move(arg1);
        case "gate":
          Console.Out.WriteLine(Store.Json().Serialize(new Dictionary<string, object> { {"ok", true}, {"gate", Tokens.Gate(arg1 ?? "")} }));
          return 0;
        case "list":               return List();
        case "show":
        {
          var f = Store.Read(); var a = Store.Find(f, arg1 ?? ""); if (a == null) return Fail("No such agent.");
          // Quiet, so marking it seen prints nothing before the window's own result line.
          Change(arg1, x => x.unread = false, true);
          Native.MakeDpiAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
          // A missing or unparsable --scale leaves s at 0, which the window takes as no scale
          // given.
          float s; float.TryParse(Option(args, "--scale") ?? "", System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out s);
          var w = new ReportWindow(arg1, ParseBounds(Option(args, "--claude-bounds")), s > 0f ? s : 0f) { SnapshotPath = Option(args, "--snapshot") };
          Application.Run(w);
          Console.Out.WriteLine(Store.Json().Serialize(new Dictionary<string, object> { {"ok", true}, {"opened", w.Opened} }));
          return 0;
        }
        case "talk":
        {
          var f = Store.Read(); var a = Store.Find(f, arg1 ?? "");
          if (a == null) return Fail("No such agent.");
          if (a.lastSessionId == null) return Fail("This agent hasn't run yet.");
          bool charged;
          string err = ClaudeApp.OpenConversation(a.lastSessionId, Store.AgentDir(a.id), out charged);
          if (err != null) return Fail(err);
          // Only charged when the opener reports it was, so an error or a free reopen costs
          // nothing.
          if (charged) Tokens.Charge("agents.discuss");
          Change(arg1, x => x.unread = false, true);
          return Ok(null);
        }
        case "find-claude":
        {
          // Tells the app whether the desktop's own Claude is installed,
          // so it can decide whether a group still needs its own one.
          string exe = ClaudeApp.FindExe();
          if (exe == null) return Fail("I couldn't find Claude on this computer.");
          Console.Out.WriteLine(Store.Json().Serialize(new Dictionary<string, object> { {"ok", true}, {"path", exe}, {"model", Worker.Model()} }));
          return 0;
        }
        case "context":
        {
          var f = Store.Read(); var a = Store.Find(f, arg1 ?? "");
          if (a == null) return Fail("No such agent.");
          string written = ReportWindow.ContextFile(a, a.lastRunFolder, args.Count > 2 ? args[2] : "");
          if (written == null) return Fail("Couldn't write the context.");
          Console.Out.WriteLine(Store.Json().Serialize(new Dictionary<string, object> { {"ok", true}, {"path", written} }));
          return 0;
        }
        default:
          Console.Out.WriteLine("zalrivia-agents.exe: add | edit | run | pause | resume | frequency | go-ahead | pin | seen | delete | show | talk | list | import-claude-tasks | move | set-email | find-claude | scheduler [--stop]");
          return 1;
      }
    }
    catch (Exception ex) { return Fail(ex.Message); }
  }

  static int Add(List<string> args)
  {
    string name = Option(args, "--name");
    string request = Option(args, "--request");
    string rf = Option(args, "--request-file");
    // A request file replaces any --request text, and is read as UTF-8.
    if (rf != null) request = File.ReadAllText(rf, System.Text.Encoding.UTF8);
    string freqArg = Option(args, "--frequency");
    string catalogId = Option(args, "--catalog-id");
    bool noRun = args.Contains("--no-run");

    if (string.IsNullOrEmpty(name)) return Fail("--name is required.");
    if (string.IsNullOrEmpty(request)) return Fail("--request or --request-file is required.");
    // An agent that will run every hour costs an hour of tokens until it
    // is gone, so making it is the part people should be stopped at.
    if (Tokens.Gate("agents.create") == "stop")
      return Fail(Tokens.NoCreateLine);

    // Where the agent asks how often, that answer decides, not what the
    // caller typed. The caller usually has no agent and "as needed" is
    // what the interface reads when it asks itself instead.
    string freq, said;
    if (!HowOften(catalogId, request, freqArg, out freq, out said))
      return Fail("Unknown frequency.");

    DateTime firstRun; int runAt;
    // said is the raw phrase, not the normalized frequency, so any day or hour it names can set
    // the first run and the run hour.
    Schedule.Details(said, DateTime.Now, out runAt, out firstRun);

    // Flags given on the command line win over whatever the request text implies.
    int ask = AskFirstAnswer(catalogId, request);   // -1 = no choice, 0 = ask first, 1 = go ahead
    if (args.Contains("--go-ahead")) ask = 1;
    else if (args.Contains("--ask-first")) ask = 0;

    string answersFile = Option(args, "--answers-file");
    var answers = ReadAnswers(answersFile);

    // The id is the local time to the second plus four hex digits of a GUID, so two agents added
    // in the same second still differ.
    var a = new Agent {
      id = "a" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4),
      catalogId = catalogId,
      name = name.Trim(),
      request = request.Trim(),
      frequency = freq,
      addedAt = Store.Now(),
      anchorAt = firstRun.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
      runHour = runAt,
      result = "Just added. I haven't run yet.",
    goAhead = ask == 1,
      askedChoice = ask >= 0,
      answers = answers
    };
    // Rescheduled before it is stored, so it never sits in the file without a next run time.
    Reschedule(a);
    Directory.CreateDirectory(Store.AgentDir(a.id));

    // Inserted at the front, so the newest agent lists first. Tokens are charged only after it is
    // saved.
    Store.Update<int>(f => { f.agents.Insert(0, a); return 0; });
    Tokens.Charge("agents.create");
    if (!noRun) StartRun(a.id);
    return Ok(a.id);
  }

  /// <summary>Change one or more things about an agent without inventing it.</summary>
  static int Edit(string id, List<string> args)
  {
    string name = Option(args, "--name");
    string req = Option(args, "--request");
    string rf = Option(args, "--request-file");
    if (rf != null) req = File.ReadAllText(rf, System.Text.Encoding.UTF8);
    string freqArg = Option(args, "--frequency");
    // An unknown frequency fails before the file is locked, so nothing is half-changed.
    if (freqArg != null && Schedule.Normalize(freqArg) == null) return Fail("Unknown frequency.");
    string answersFile = Option(args, "--answers-file");
    var answers = answersFile == null ? null : ReadAnswers(answersFile);   // read before locking the file
    bool goFlag = args.Contains("--go-ahead");
    bool askFlag = args.Contains("--ask-first");

    return Change(id, a =>
    {
      if (!string.IsNullOrEmpty(name)) a.name = name.Trim();
      if (!string.IsNullOrEmpty(req))
      {
        a.request = req.Trim();
        // A new way of working is the agent's call again, unless this is
        // one it picked out of the catalogue, which has no choice to ask.
        int ask = a.importedFrom != null ? -1 : AskFirstAnswer(a.catalogId, a.request);
        if (ask >= 0) { a.askedChoice = true; a.goAhead = ask == 1; }
      }
      // Explicit flags come after the request's own answer and override it.
      if (goFlag) { a.goAhead = true; a.askedChoice = true; }
      else if (askFlag) { a.goAhead = false; a.askedChoice = true; }
      if (answers != null) a.answers = answers;
      // A new request can change the catalogue's frequency answer, so it reschedules even without
      // --frequency.
      if (freqArg != null || !string.IsNullOrEmpty(req))
      {
        string f; string said;
        if (HowOften(a.catalogId, a.request, freqArg ?? a.frequency, out f, out said))
        {
          int at; DateTime when; Schedule.Details(said, DateTime.Now, out at, out when);
          // The anchor only moves when the phrase named a day other than today, or an hour other
          // than 7. A plain frequency keeps the old anchor, and only changes the hour when the
          // frequency itself changed.
          if (said != null && (when.Date != DateTime.Now.Date || at != Schedule.RunHour))
          {
            a.anchorAt = when.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            a.runHour = at;
          }
          else if (f != a.frequency) a.runHour = at;
          a.frequency = f;
          if (!Schedule.IsScheduled(f)) a.paused = false;
          Reschedule(a);
        }
      }
    });
  }

  /// <summary>The frequency decides when the agent comes around, so where
  /// the agent asks, that answer is what is used.</summary>
  static bool HowOften(string catalogId, string request, string passed, out string freq, out string said)
  {
    // A catalogue agent's own answer in the request beats what was passed. An answer that won't
    // normalize becomes Weekly and still counts as success.
    said = CatalogFrequency(catalogId, request);
    if (said != null) { freq = Schedule.Normalize(said) ?? "Weekly"; return true; }
    said = passed;
    freq = Schedule.Normalize(passed);
    return freq != null;
  }

  static List<string> ReadAnswers(string path)
  {
    var answers = new List<string>();
    if (path == null) return answers;
    // Anything but a JSON array gives an empty list. Null items become empty strings so positions
    // stay lined up.
    var parsed = Store.Json().DeserializeObject(File.ReadAllText(path, System.Text.Encoding.UTF8)) as object[];
    if (parsed != null) foreach (var x in parsed) answers.Add(x == null ? "" : Convert.ToString(x));
    return answers;
  }

  /// <summary>The agent's own question about a group by area. The interface
  /// reads it from there, so the agent's idea stays the agent's.
  /// Returns 1 for go ahead, 0 for ask first, -1 where the agent asks
  /// nothing.</summary>
  public static int AskFirstAnswer(string catalogId, string request)
  {
    var q = AskFirstQuestion(catalogId);
    if (q == null)
    {
      if (GoAheadAnswer(request)) return 1;
      // A request word for word as first written carries the answer too.
      return Regex.IsMatch(request ?? "", "go ahead on my own", RegexOptions.IgnoreCase) ? 0 : -1;
    }
    string question = (string)q["question"];
    var choices = (object[])q["choices"];
    foreach (var line in (request ?? "").Replace("\r", "").Split('\n'))
    {
      var t = line.Trim();
      if (t.StartsWith(question, StringComparison.OrdinalIgnoreCase))
        return choices.Length > 1 && t.Substring(question.Length).Trim().StartsWith((string)choices[1], StringComparison.OrdinalIgnoreCase) ? 1 : 0;
    }
    // A catalogue that asks, with no answering line in the request, defaults to ask first.
    return 0;
  }
  static Dictionary<string, object> AskFirstQuestion(string catalogId)
  {
    bool hasAgent;
    return CatalogQuestion(catalogId, "askFirst", out hasAgent);
  }

  /// What the agent's frequency question has for an id, or null.
  public static string CatalogFrequency(string catalogId, string request)
  {
    bool hasAgent;
    var q = CatalogQuestion(catalogId, "frequency", out hasAgent);
    if (!hasAgent) return null;
    // A catalogue agent that asks nothing about frequency runs as needed. No catalogue agent at
    // all gives null, so the caller's value is used.
    if (q == null) return "As needed";
    string question = (string)q["question"];
    foreach (var line in (request ?? "").Replace("\r", "").Split('\n'))
    {
      var t = line.Trim();
      if (t.StartsWith(question, StringComparison.OrdinalIgnoreCase))
        return t.Substring(question.Length).Trim();
    }
    return null;
  }

  static Dictionary<string, object> CatalogQuestion(string catalogId, string kind, out bool hasAgent)
  {
    var a = CatalogAgent(catalogId);
    hasAgent = a != null;
    if (a == null) return null;
    foreach (var q in (object[])a["questions"])
    {
      var qq = (Dictionary<string, object>)q;
      if (qq.ContainsKey("kind") && qq["kind"] as string == kind) return qq;
    }
    return null;
  }

  public static Dictionary<string, object> CatalogAgent(string catalogId)
  {
    if (string.IsNullOrEmpty(catalogId)) return null;
    // The copy beside the exe is tried first, then the sibling agent-catalog folder. A file that
    // is missing or malformed is skipped.
    foreach (var cat in new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.json"),
                                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "agent-catalog", "catalog.json") })
    {
      try
      {
        if (!File.Exists(cat)) continue;
        var root = (Dictionary<string, object>)Store.Json().DeserializeObject(File.ReadAllText(cat));
        // An id saved once may have been merged into another since. Retired
        // ids are remembered beside the agents, and followed here, so an
        // agent saved earlier never silently stops asking its questions.
        if (root.ContainsKey("merged") && root["merged"] is object[])
          foreach (var m in (object[])root["merged"])
          {
            var mm = m as Dictionary<string, object>;
            if (mm != null && (mm["id"] as string) == catalogId && mm["into"] is string)
            { catalogId = (string)mm["into"]; break; }
          }
        foreach (var x in (object[])root["agents"])
        {
          var item = (Dictionary<string, object>)x;
          if ((string)item["id"] == catalogId) return item;
        }
      }
      catch { }
    }
    return null;
  }

  /// <summary>The request ends with ? and then the answer. Picking
  /// "let it decide" records it there in plain text.</summary>
  public static bool GoAheadAnswer(string request)
  {
    foreach (var line in (request ?? "").Replace("\r", "").Split('\n'))
    {
      var m = Regex.Match(line, @"go ahead on my own.*?\?\s*(.*)$", RegexOptions.IgnoreCase);
      if (m.Success) return m.Groups[1].Value.Trim().StartsWith("Go ahead", StringComparison.OrdinalIgnoreCase);
    }
    return false;
  }

  static int RunNow(string id)
  {
    var f = Store.Read();
    var a = Store.Find(f, id ?? "");
    if (a == null) return Fail("No such agent.");
    // Running is what spends the tokens, running it again to look is not
    // charged again, and a group that runs its agents one after another
    // is counted once.
    bool charge = !a.running && !a.queued;
    if (charge && Tokens.Gate("agents.run") == "stop")
      return Fail(Tokens.NoRunLine);
    StartRun(id, charge ? "agents.run" : null);
    return Ok(id);
  }

  public static void StartRun(string id) { StartRun(id, null); }

  /// <summary>Starts the agent's worker, or waits its turn if two are
  /// running already. chargeKey is kept on the agent for as long as the
  /// run lasts, and released from there, so a run can be bought back if it
  /// stops under us.</summary>
  public static void StartRun(string id, string chargeKey)
  {
    bool go = Store.Update<bool>(f =>
    {
      ClearDead(f);
      var a = Store.Find(f, id);
      if (a == null || a.running) return false;
      // The charge key is kept even when the agent is queued, so a queued run still carries what
      // it owes.
      if (chargeKey != null) a.chargeKey = chargeKey;
      int running = 0;
      foreach (var x in f.agents) if (x.running) running++;
      // The third and later agents are queued, not started. A running agent is never started
      // twice.
      if (running >= Scheduler.MaxAtOnce) { a.queued = true; return false; }
      a.queued = false;
      a.running = true;
      // Pid 0 means not started yet; ClearDead gives it a minute before giving up.
      a.runningPid = 0;
      a.runStartedAt = Store.Now();
      return true;
    });
    // Spawned after the lock is released, so the worker can take the lock itself at once.
    if (go) Spawn("worker", id);
  }

  public static void Spawn(params string[] args)
  {
    // The worker is this same exe in another mode, so IsOurs can match it by process name.
    string exe = Self.Exe;
    var psi = new ProcessStartInfo(exe, ClaudeApp.Join(args)) {
      UseShellExecute = true,
      WindowStyle = ProcessWindowStyle.Hidden,
      WorkingDirectory = Path.GetDirectoryName(exe)
    };
    // Mono hands a child started through the shell this process's own output, so whoever reads
    // this verb's answer would wait for the worker too; it gets pipes of its own instead.
    if (Type.GetType("Mono.Runtime") != null) { psi.UseShellExecute = false; psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true; }
    var child = Process.Start(psi);
    if (child != null) child.Dispose();
  }

  static int Delete(string id)
  {
    int pid = 0;
    string chargeKey = null;
    bool ok = Store.Update<bool>(f =>
    {
      var a = Store.Find(f, id ?? "");
      if (a == null) return false;
      // The pid and charge key are read inside the lock, before the agent is gone from the file.
      if (a.running) { pid = a.runningPid; chargeKey = a.chargeKey; }
      f.agents.Remove(a);
      return true;
    });
    if (!ok) return Fail("No such agent.");
    // Deleting a running agent leaves a worker with nothing to come back
    // to. Stop it, but only if that pid is really ours: Windows reuses
    // process ids, and another program may have taken it by now.
    if (pid > 0 && IsOurs(pid))
    {
      Worker.KillTree(pid);
      // Charged only when a live worker was really stopped.
      if (chargeKey != null) Tokens.Charge(chargeKey);
    }
    // The agent's folder may be missing or in use; the delete already counts as done.
    try { Directory.Delete(Store.AgentDir(id), true); } catch { }
    return Ok(id);
  }

  static int Change(string id, Action<Agent> change) { return Change(id, change, false); }

  /// <summary>Every change to an agent goes through here, under the same
  /// lock the worker uses to write back what it found.</summary>
  static int Change(string id, Action<Agent> change, bool quiet)
  {
    bool ok = Store.Update<bool>(f =>
    {
      var a = Store.Find(f, id ?? "");
      if (a == null) return false;
      change(a);
      return true;
    });
    // Marking it seen is something the user did not ask for, so it should
    // never make the app think it lost track of a click.
    if (quiet) return ok ? 0 : 1;
    return ok ? Ok(id) : Fail("No such agent.");
  }

  public static void Reschedule(Agent a)
  {
    DateTime? next;
    if (a.cron == null)
    {
      // An anchor that is missing or unreadable counts from now.
      DateTime anchor = Store.Parse(a.anchorAt) ?? DateTime.Now;
      next = Schedule.Next(a.frequency, anchor, DateTime.Now, a.runHour);
    }
    else
      next = Import.NextRun(a.cron, DateTime.Now);
    // A paused agent, or one with no next time, keeps no next run.
    a.nextRunAt = next.HasValue && !a.paused ? next.Value.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) : null;
  }

  static int List()
  {
    var f = Store.Read();
    var now = DateTime.Now;
    var list = new List<object>();
    foreach (var a in f.agents)
      list.Add(new Dictionary<string, object> {
        {"id", a.id}, {"name", a.name}, {"frequency", a.frequency},
        {"status", Store.StatusOf(a)}, {"result", a.result},
        {"needsYou", a.needsYou}, {"unread", a.unread}, {"pinned", a.pinned},
        {"nextText", a.paused ? "Paused" : Schedule.IsScheduled(a.frequency) ? Schedule.Friendly(Store.Parse(a.nextRunAt), now) : "When you run it"},
        {"lastText", a.lastRunAt == null ? "Never" : Schedule.Friendly(Store.Parse(a.lastRunAt), now)},
        {"goAhead", a.goAhead}, {"catalogId", a.catalogId}, {"request", a.request}, {"answers", a.answers},
        {"importedFrom", a.importedFrom}, {"realSchedule", a.realSchedule},
        {"claudeActive", a.claudeActive}, {"claudeLastRunAt", a.claudeLastRunAt}, {"claudeNextRunAt", a.claudeNextRunAt},
        {"heldForTokens", a.heldForTokens}
      });
    Console.Out.WriteLine(Store.Json().Serialize(new Dictionary<string, object> { {"ok", true}, {"agents", list} }));
    return 0;
  }

  /// <summary>A worker that died mid-run leaves running set, and that has
  /// to come off before anything else is decided on this agent. A running
  /// agent is only given up on if its pid is not one of ours, or its window
  /// has run out. When there is no pid yet, the worker gets a minute to
  /// start, and 25 minutes is a run with something badly wrong in it.</summary>
  public static void ClearDead(AgentFile f)
  {
    foreach (var a in f.agents)
    {
      if (!a.running) continue;
      DateTime started = Store.Parse(a.runStartedAt) ?? DateTime.MinValue;
      // With a pid, alive means a process of ours still holds it. Without one, alive means started
      // under 60 seconds ago. Either way, 25 minutes ends it.
      bool alive = a.runningPid > 0 ? IsOurs(a.runningPid) : (DateTime.Now - started).TotalSeconds < 60;
      if (alive && (DateTime.Now - started).TotalMinutes < 25) continue;
      a.running = false;
      a.runningPid = 0;
      a.result = "I stopped before I finished.";
      a.lastError = "worker gone";
      a.unread = true;
      Reschedule(a);
    }
  }

  public static bool IsOurs(int pid)
  {
    if (pid <= 0) return false;
    try
    {
      var p = Process.GetProcessById(pid);
      // Matches on the exe's file name only, so any running copy of this exe counts as ours.
      bool ours = !p.HasExited && string.Equals(Path.GetFileName(Self.Image(pid)), Path.GetFileName(Self.Exe), StringComparison.OrdinalIgnoreCase);
      p.Dispose();
      return ours;
    }
    catch { return false; }
  }

  static string Option(List<string> args, string name)
  {
    int i = args.IndexOf(name);
    // A flag given last, with no value after it, is treated as absent and left in args.
    if (i < 0 || i + 1 >= args.Count) return null;
    string v = args[i + 1];
    args.RemoveRange(i, 2);
    return v;
  }

  static Rectangle ParseBounds(string s)
  {
    if (s == null) return Rectangle.Empty;
    var p = s.Split(',');
    int l, t, r, b;
    if (p.Length == 4 && int.TryParse(p[0], out l) && int.TryParse(p[1], out t)
        && int.TryParse(p[2], out r) && int.TryParse(p[3], out b) && r > l && b > t)
      return Rectangle.FromLTRB(l, t, r, b);
    return Rectangle.Empty;
  }

  static int Ok(string id)
  {
    var o = new Dictionary<string, object> { {"ok", true} };
    if (id != null) o["id"] = id;
    Console.Out.WriteLine(Store.Json().Serialize(o));
    return 0;
  }

  static int Fail(string error)
  {
    Console.Out.WriteLine(Store.Json().Serialize(new Dictionary<string, object> { {"ok", false}, {"error", error} }));
    return 1;
  }

  /// <summary>Where agents put the files they make. A remembered choice,
  /// so changing it takes hold of agents already set up as well.</summary>
  static string FilesDirNote { get { return Path.Combine(Store.Root, "files-dir.txt"); } }

  static void SaveFilesDir(string dir)
  {
    try { Directory.CreateDirectory(Store.Root); File.WriteAllText(FilesDirNote, dir.Trim()); } catch { }
  }

  public static string FilesDir()
  {
    try
    {
      if (File.Exists(FilesDirNote))
      {
        string d = File.ReadAllText(FilesDirNote).Trim();
        // Environment variables in the saved path are expanded on every read, so %USERPROFILE% and
        // the like follow the user.
        if (d.Length > 0) return Environment.ExpandEnvironmentVariables(d);
      }
    }
    catch { }
    return DefaultFilesDir();
  }

  public static string DefaultFilesDir()
  {
    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Claude Files");
  }

  /// <summary>Where an email-sending agent was asked to send it. Filled in
  /// by the zalriVia account page when the install sits under one, and read
  /// back out of the account file where it does.</summary>
  static string SelfEmailNote { get { return Path.Combine(Store.Root, "me.txt"); } }

  public static string SelfEmail()
  {
    try
    {
      if (File.Exists(SelfEmailNote))
      {
        string n = File.ReadAllText(SelfEmailNote).Trim();
        // A saved note without an @ falls through to the account file.
        if (n.Contains("@")) return n;
      }
      string acct = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zalriVia", "account.json");
      if (File.Exists(acct))
      {
        var obj = Store.Json().DeserializeObject(File.ReadAllText(acct)) as Dictionary<string, object>;
        object em;
        if (obj != null && obj.TryGetValue("email", out em) && em is string && ((string)em).Contains("@"))
          return ((string)em).Trim();
      }
    }
    catch { }
    return null;
  }

  /// <summary>The folder a named Windows folder is, reading the account page
  /// uses when an agent names one.</summary>
  public static string KnownFolder(string which)
  {
    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    switch (which)
    {
      case "Desktop":   return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
      case "Documents": return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
      case "Downloads": return Path.Combine(home, "Downloads");
      case "Pictures":  return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
      case "Videos":    return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
      case "Music":     return Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
    }
    return null;
  }
}
