/*
 * Runs the built toolbar under mono on a private X screen and drives it with xdotool, checking
 * window placement, the explainer card, the agents screens, the files button, report sending and
 * footer launches. xUnit makes a new instance per test, so the constructor starts a local reports
 * server and signs in the scratch home each time, and Dispose kills every process started. Most
 * checks poll files the toolbar writes, such as its log under the private TEMP, agents.json under
 * the agents root, and the opened and report folders, in short sleeps rather than waiting on
 * events. Click positions are window pixels tied to the current layouts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The toolbar as a person uses it: the built zalriVia.exe on an X screen of its own (1600x1000),
/// signed in through the account stand-in, clicked with xdotool. Positions are in the window's
/// pixels; screens cover the fallback bounds, 1280x860 centred.
/// </summary>
public class ScreenTests : IDisposable
{
  /// <summary>
  /// Each test gets its own home, agents root and TEMP. The toolbar's log lands in temp, and root
  /// is also the key used to kill processes the toolbar starts.
  /// </summary>
  readonly string home = TestKit.Home(), root = TestKit.Scratch(), temp = TestKit.Scratch();
  readonly XScreen screen = new XScreen();

  /// <summary>
  /// The reports server process; its first line of output is its base URL.
  /// </summary>
  readonly Process reports;
  readonly string received = TestKit.Scratch();
  /// <summary>
  /// Set by Start and by Desktop when given coordinates; a test may leave either unset.
  /// </summary>
  Process bar, desktop;

  public ScreenTests()
  {
    // The server is given the received folder to write into, and standard output is redirected so
    // the constructor can read the URL line it prints first.
    reports = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(TestKit.Repo, "stubs", "servers", "reports.py") + "\" --dir \"" + received + "\"")
      { UseShellExecute = false, RedirectStandardOutput = true });
    // ReadLine blocks until the server prints its address, so the toolbar started afterwards is
    // given a URL that is already up; appending "reports" gives the endpoint path.
    Environment.SetEnvironmentVariable("ZALRIVIA_REPORTS_URL", reports.StandardOutput.ReadLine() + "reports");
    var account = new ProcessStartInfo("python3", "\"" + Path.Combine(TestKit.Out, "account", "zalrivia_account.py") + "\" sign-in me@example.com") { UseShellExecute = false };
    // APPDATA points into the test home's .config, which is where the later tests look for the
    // zalriVia state folder.
    account.EnvironmentVariables["APPDATA"] = Path.Combine(home, ".config");
    Process.Start(account).WaitForExit();
  }

  /// <summary>Starts the built toolbar on this screen and waits for its window.</summary>
  string Start()
  {
    var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(TestKit.Out, "zalriVia.exe") + "\"") { UseShellExecute = false };
    psi.EnvironmentVariables["DISPLAY"] = screen.Display;
    // Pointing the agents root and TMPDIR at this instance's folders keeps agents.json and
    // ClaudeToolbar.log separate per test.
    psi.EnvironmentVariables["ZALRIVIA_AGENTS_ROOT"] = root;
    psi.EnvironmentVariables["TMPDIR"] = temp;
    bar = Process.Start(psi);
    return Window("^zalriVia$");
  }

  /// <summary>The Claude Desktop window stand-in: opened at L,T,R,B, or told to move, hide or close.</summary>
  void Desktop(string args)
  {
    var psi = new ProcessStartInfo(Path.Combine(TestKit.Repo, "stubs", "bin", "claude-desktop"), args) { UseShellExecute = false, RedirectStandardOutput = true };
    // Arguments starting with a digit open the window and keep the process, reading one output
    // line as the sign that it is up. Commands such as move, hide and close run to completion
    // instead.
    if (char.IsDigit(args[0])) { desktop = Process.Start(psi); desktop.StandardOutput.ReadLine(); }
    else Process.Start(psi).WaitForExit();
  }

  /// <summary>The window's left, top, right and bottom, once they are as wanted (or after 5 s).</summary>
  int[] Placed(string window, Func<int[], bool> want)
  {
    int[] at = null;
    // Makes up to 50 reads 100 ms apart, skipping the sleep before the first read. If the wanted
    // shape never comes, the last reading is returned so the caller's assertion shows it.
    for (int i = 0; i < 50 && (at == null || !want(at)); i++)
    {
      if (at != null) Thread.Sleep(100);
      // Each KEY=VALUE line of the shell output is split on "=" and parsed to an int, and X, Y,
      // WIDTH and HEIGHT become left, top, right and bottom.
      var g = Xdo("getwindowgeometry --shell " + window).Split('\n').Select(l => l.Split('=')).ToDictionary(l => l[0], l => int.Parse(l[1]));
      at = new[] { g["X"], g["Y"], g["X"] + g["WIDTH"], g["Y"] + g["HEIGHT"] };
    }
    return at;
  }

  [Fact]
  public void TheToolbarAndFooterFollowClaudesWindowAndHideWithIt()
  {
    Desktop("100,50,1100,750");
    string toolbar = Start(), footer = Window("^zalriVia Footer$");
    // The toolbar sits 200 px in from Claude's right edge and 8 below its top; the footer hangs below it.
    Assert.Equal(new[] { 900, 58 }, Placed(toolbar, a => a[2] == 900 && a[1] == 58).Skip(1).Take(2).Reverse());
    // The footer spans the window's width in a 30 px band starting at the window's bottom: 750 to
    // 780.
    Assert.Equal(new[] { 100, 750, 1100, 780 }, Placed(footer, a => a[1] == 750));
    Desktop("move 300,100,1300,800");
    // After the move to 300,100,1300,800, the same offsets give right 1300-200=1100 and top
    // 100+8=108.
    Assert.Equal(new[] { 1100, 108 }, Placed(toolbar, a => a[2] == 1100 && a[1] == 108).Skip(1).Take(2).Reverse());
    Assert.Equal(new[] { 300, 800, 1300, 830 }, Placed(footer, a => a[1] == 800));
    Desktop("hide");
    // Polls up to 3 s until the search for visible windows whose name starts with zalriVia prints
    // nothing.
    for (int i = 0; i < 30 && Xdo("search --onlyvisible --name \"^zalriVia\"") != ""; i++) Thread.Sleep(100);
    Assert.Equal("", Xdo("search --onlyvisible --name \"^zalriVia\""));
  }

  [Fact]
  public void TheExplainerCardWaitsOverClaudesWindowUntilPlayed()
  {
    Desktop("100,50,1100,750");
    Start();
    string card = Window("^hitGO Explainer Video$");
    // The three-second wait checks that the card stays visible by itself rather than closing.
    Thread.Sleep(3000);
    Assert.Equal(card, Xdo("search --onlyvisible --name \"^hitGO Explainer Video$\""));
    Click(card, 150, 118);                // the play capsule
    string log = Path.Combine(temp, "ClaudeToolbar.log");
    // Rereads the log for up to 3 s until the launch line appears; the bounds passed on are the
    // desktop window's own 100,50,1100,750.
    for (int i = 0; i < 30 && !File.ReadAllText(log).Contains("launched Learn.exe"); i++) Thread.Sleep(100);
    Assert.Contains("launched Learn.exe: --video \"explainer\" --claude-bounds 100,50,1100,750", File.ReadAllText(log));
    // Playing the video also leaves a seen marker in the state folder.
    Assert.True(File.Exists(Path.Combine(home, ".config", "zalriVia", "explainer-seen.txt")));
  }

  public void Dispose()
  {
    // Each kill is guarded, since a field may be null or its process may already have ended.
    try { bar.Kill(); } catch { }
    try { desktop.Kill(); } catch { }
    try { reports.Kill(); } catch { }
    Environment.SetEnvironmentVariable("ZALRIVIA_REPORTS_URL", null);
    // Processes the toolbar launched by itself, such as the scheduler, are found by the agents
    // root in their environment.
    TestKit.KillByEnvironment(root);
    screen.Dispose();
  }

  string Xdo(string args) { return screen.Xdo(args); }
  string Window(string title) { return screen.Window(title); }
  void Click(string window, int x, int y) { screen.Click(window, x, y); }

  object[] Agents()
  {
    string file = Path.Combine(root, "agents.json");
    // When agents.json does not exist yet, an empty list is returned, which the polling loops read
    // as nothing added.
    return File.Exists(file) ? (object[])((System.Collections.Generic.Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(file)))["agents"] : new object[0];
  }

  [Fact]
  public void MyAgentsSetsUpAnAgentByItsQuestionsAndItsButtonsReachTheRunner()
  {
    // The point 110,20 on the toolbar opens My Agents.
    Click(Start(), 110, 20);
    string agents = Window("^My Agents$");
    Click(agents, 318, 318);              // Downloads Tidy's GO!: its setup questions
    Xdo("type \"Big videos\"");
    Click(agents, 320, 474);              // How often should I look? Weekly
    Click(agents, 968, 574);              // GO!
    // Polls up to 10 s for the first agent to be written.
    for (int i = 0; i < 100 && Agents().Length == 0; i++) Thread.Sleep(100);
    var added = (System.Collections.Generic.Dictionary<string, object>)Agents().Single();
    Assert.Equal("downloads-tidy", added["catalogId"]);
    Assert.Equal("Weekly", added["frequency"]);
    Assert.Contains("Which files matter most to you? Big videos", (string)added["request"]);
    // Waits up to 20 s for a first run, reparsing the file each pass since Agents returns a fresh
    // dictionary.
    for (int i = 0; i < 100 && added["lastRunAt"] == null; i++) { Thread.Sleep(200); added = (System.Collections.Generic.Dictionary<string, object>)Agents().Single(); }
    Click(agents, 1181, 504);             // the pen: its questions again
    // Select-all before typing makes the new answer replace the earlier one rather than append to
    // it.
    Xdo("key ctrl+a");
    Xdo("type \"Old installers\"");
    Click(agents, 968, 574);              // GO!
    for (int i = 0; i < 50 && !((string)added["request"]).Contains("Old installers"); i++) { Thread.Sleep(100); added = (System.Collections.Generic.Dictionary<string, object>)Agents().Single(); }
    Assert.Contains("Which files matter most to you? Old installers", (string)added["request"]);
    // Editing the answers keeps the frequency chosen at setup.
    Assert.Equal("Weekly", added["frequency"]);
    Click(agents, 1127, 504);             // Pause
    Thread.Sleep(1500);
    Assert.Equal(true, ((System.Collections.Generic.Dictionary<string, object>)Agents().Single())["paused"]);
    Click(agents, 400, 504);              // the row: the agent's report window
    Assert.NotNull(Window(" - zalriVia$"));
  }

  [Fact]
  public void MyAgentsSwapsASuggestionCardWhileThePointerIsAway()
  {
    Click(Start(), 110, 20);              // the pointer stays on the toolbar, off the cards
    string agents = Window("^My Agents$");
    Thread.Sleep(2000);
    string before = screen.Picture(agents);
    Thread.Sleep(9000);                   // one 8 s turn, and the new card's fade
    Assert.NotEqual(before, screen.Picture(agents));
  }

  [Fact]
  public void TheCustomAgentTakesTheJobItIsGiven()
  {
    Click(Start(), 110, 20);
    string agents = Window("^My Agents$");
    Click(agents, 520, 318);              // Custom Agent's GO!
    Xdo("type \"Find cheap flights to Rome\"");
    Click(agents, 397, 474);              // How often should I do it? Weekly
    Click(agents, 968, 574);              // GO!
    for (int i = 0; i < 100 && Agents().Length == 0; i++) Thread.Sleep(100);
    var added = (System.Collections.Generic.Dictionary<string, object>)Agents().Single();
    Assert.Contains("What job should I do? Find cheap flights to Rome", (string)added["request"]);
    Assert.Equal("Weekly", added["frequency"]);
  }

  [Fact]
  public void AnIdeaOnGoOpensItsSetupAndMyFilesOpensTheFolderInExplorer()
  {
    string toolbar = Start();
    Click(toolbar, 30, 20);
    Click(Window("^Go$"), 448, 528);       // the first idea's GO!: My Agents, at its setup
    Assert.NotNull(Window("^My Agents$"));
    Click(toolbar, 200, 20);
    Click(Window("^My Files$"), 1050, 38); // Open in File Explorer
    string opened = Path.Combine(home, "opened.log");
    for (int i = 0; i < 30 && !File.Exists(opened); i++) Thread.Sleep(100);
    // The opener writes the folder path to opened.log in the home, and only the path's ending is
    // checked.
    Assert.EndsWith("Claude Files", File.ReadAllText(opened).Trim());
  }

  string Received()
  {
    string dir = Path.Combine(received, "reports");
    // Waits up to 20 s for the server to store a report; Single then requires exactly one file.
    for (int i = 0; i < 100 && !(Directory.Exists(dir) && Directory.GetFiles(dir).Length > 0); i++) Thread.Sleep(200);
    return File.ReadAllText(Directory.GetFiles(dir).Single());
  }

  [Fact]
  public void SendAReportFromTheToolbarReachesTheReportsServerThroughTheInstaller()
  {
    string toolbar = Start();
    // A right click (button 3) on the toolbar opens its menu, and the 700 ms wait gives the menu
    // time to appear before its item is clicked.
    Xdo("mousemove --window " + toolbar + " 30 20 click 3");
    Thread.Sleep(700);
    Xdo("mousemove --window " + toolbar + " 121 33 click 1");   // Send a report
    Thread.Sleep(1500);
    Xdo("type \"The toolbar froze\"");
    // These are screen coordinates rather than window ones, since the report dialog is never
    // looked up by title.
    Xdo("mousemove 965 589 click 1");     // Send Report
    string sent = Received();
    Assert.Contains("The toolbar froze", sent);
    // The sent report names the toolbar log file as well as carrying the typed text.
    Assert.Contains("zalrivia-toolbar.log", sent);
  }

  [Fact]
  public void ACrashOnOneStartIsOfferedForSendingOnTheNext()
  {
    string crashes = Path.Combine(home, ".config", "zalriVia", "reports");
    Directory.CreateDirectory(crashes);
    // A crash file left by an earlier start. On this start it is offered for sending, and after
    // sending it is gone.
    File.WriteAllText(Path.Combine(crashes, "toolbar-crash.txt"), "2026-12-14 10:00:00\nSystem.InvalidOperationException: boom\n   at Somewhere()");
    Start();
    Thread.Sleep(1500);
    Xdo("mousemove 965 485 click 1");     // Send Report on the offer
    Assert.Contains("InvalidOperationException: boom", Received());
    Assert.False(File.Exists(Path.Combine(crashes, "toolbar-crash.txt")));
  }

  [Fact]
  public void EachFooterItemOpensItsProgram()
  {
    Start();
    string footer = Window("^zalriVia Footer$"), log = Path.Combine(temp, "ClaudeToolbar.log");
    Click(footer, 1232, 15);              // Account
    Click(footer, 89, 15);                // Continue Setup
    Click(footer, 567, 15);               // Settings
    Click(footer, 454, 15);               // User's Guide
    Thread.Sleep(500);
    string said = File.ReadAllText(log);
    // The double space marks a launch with an empty first argument, which sets it apart from the
    // --settings launch.
    Assert.Contains("launched ZalriviaSetup.exe:  --claude-bounds", said);
    Assert.Contains("launched ZalriviaSetup.exe: --settings --claude-bounds", said);
    Assert.Contains("launched Learn.exe: --claude-bounds", said);
    // The log text is the failure message, so a miss shows what was launched.
    Assert.True(said.Contains("launched zalrivia_account.py: open"), said);
  }

  [Fact]
  public void AReportTheServerCantTakeNowWaitsInTheQueue()
  {
    // A free port with no server on it makes the send fail, so the report should land in the queue
    // folder instead.
    Environment.SetEnvironmentVariable("ZALRIVIA_REPORTS_URL", "http://127.0.0.1:" + PageServer.FreePort() + "/reports");
    string toolbar = Start();
    Xdo("mousemove --window " + toolbar + " 30 20 click 3");
    Thread.Sleep(700);
    Xdo("mousemove --window " + toolbar + " 121 33 click 1");   // Send a report
    Thread.Sleep(1500);
    Xdo("mousemove 965 589 click 1");     // Send Report
    string queue = Path.Combine(home, ".config", "zalriVia", "reports", "queue");
    for (int i = 0; i < 100 && !(Directory.Exists(queue) && Directory.GetFiles(queue).Length > 0); i++) Thread.Sleep(200);
    Assert.Single(Directory.GetFiles(queue));
  }

  [Fact]
  public void TheEarnBoxOpensItsStepAndTheTokenNotesAreTold()
  {
    string state = Path.Combine(home, ".config", "zalriVia");
    // out_since is now in UTC, and the just_earned entry is stamped one minute later, in the same
    // format.
    string now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
    File.WriteAllText(Path.Combine(state, "tokens.json"), "{\"tokens\": 0, \"used_at_sync\": 0, \"out_since\": \"" + now + "\"," +
      " \"earn\": [{\"step\": \"files-folder\", \"tokens\": 50, \"label\": \"Make your files folder\", \"kind\": \"setup\"}]," +
      " \"just_earned\": [{\"step\": \"claude-rules\", \"tokens\": 20, \"label\": \"Teach Claude\", \"at\": \"" + DateTime.UtcNow.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss") + "\"}]}");
    Start();
    string footer = Window("^zalriVia Footer$"), log = Path.Combine(temp, "ClaudeToolbar.log");
    Thread.Sleep(1000);
    Click(footer, 860, 15);               // the earn box, after Settings
    Thread.Sleep(500);
    string said = File.ReadAllText(log);
    Assert.Contains("launched ZalriviaSetup.exe: --go \"files-folder\"", said);
    Assert.Contains("tokens: check-in 2 note(s)", said);
    Assert.True(File.Exists(Path.Combine(state, "grace-shown.txt")));
  }
}
