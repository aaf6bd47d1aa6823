/*
 * Tests the toolbar two ways. One is the built exe under mono with a private TMPDIR and agents
 * root, where its log file is the evidence. The other is in-process through TestKit.RunForm with a
 * ToolbarForm, where screens and private fields are inspected directly. SignIn and SignOut, shared
 * with other test classes, write or remove account.json in this process's application data, so
 * tests pair them and sign out after the form closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ToolbarTests
{
  static readonly string Exe = Path.Combine(TestKit.Out, "zalriVia.exe");

  /// <summary>Starts the built toolbar with its own TEMP (where its log goes) and waits for its first log line.</summary>
  static Process StartToolbar(string temp, string root = null)
  {
    var psi = new ProcessStartInfo("mono", "\"" + Exe + "\"") { UseShellExecute = false };
    psi.EnvironmentVariables["TMPDIR"] = temp;
    psi.EnvironmentVariables["ZALRIVIA_AGENTS_ROOT"] = root ?? TestKit.Scratch();
    Process p = Process.Start(psi);
    string log = Path.Combine(temp, "ClaudeToolbar.log");
    // Polls up to 10 s for the log to exist and hold a "reports: " line, taken as the sign the
    // toolbar is up. It returns the process even if that line never comes.
    for (int i = 0; i < 100 && !(File.Exists(log) && File.ReadAllText(log).Contains("reports: ")); i++) Thread.Sleep(100);
    return p;
  }

  [Fact]
  public void ExitAsksTheRunningToolbarToQuitAcrossProcesses()
  {
    TestKit.Home();
    string temp = TestKit.Scratch();
    // The process-wide TMPDIR makes the /exit starts share the toolbar's temp folder, and it is
    // cleared in finally.
    Environment.SetEnvironmentVariable("TMPDIR", temp);
    try
    {
      string output;
      // With no toolbar running, /exit returns 1; with one running, it returns 0 and the running
      // toolbar exits within 10 s.
      Assert.Equal(1, TestKit.Start(Exe, "/exit", out output, 30));
      using (Process bar = StartToolbar(temp))
      {
        Assert.Equal(0, TestKit.Start(Exe, "/exit", out output, 30));
        Assert.True(bar.WaitForExit(10000));
      }
      Assert.Contains("exit: asked by another start", File.ReadAllText(Path.Combine(temp, "ClaudeToolbar.log")));
    }
    finally { Environment.SetEnvironmentVariable("TMPDIR", null); }
  }

  [Fact]
  public void StartsTheSchedulerWhenAnAgentIsScheduled()
  {
    TestKit.Home();
    string temp = TestKit.Scratch(), root = TestKit.Scratch();
    File.WriteAllText(Path.Combine(root, "agents.json"), "{\"agents\":[{\"id\":\"a1\",\"name\":\"Daily\",\"frequency\":\"Daily\",\"status\":\"active\"}]}");
    using (Process bar = StartToolbar(temp, root))
    {
      string log = Path.Combine(temp, "ClaudeToolbar.log");
      // Polls up to 5 s for the launch line.
      for (int i = 0; i < 50 && !File.ReadAllText(log).Contains("launched zalrivia-agents.exe: scheduler"); i++) Thread.Sleep(100);
      bar.Kill();
      // The scheduler the toolbar started runs on its own: end it too, by the agents root it was given.
      TestKit.KillByEnvironment(root);
      Assert.Contains("launched zalrivia-agents.exe: scheduler", File.ReadAllText(log));
    }
  }

  [Fact]
  public void FileMyLifePrintsWhatItDid()
  {
    TestKit.Home();
    string output;
    Assert.Equal(0, TestKit.Start(Exe, "/file-my-life", out output, 30));
    Assert.Equal("my life sidebar: no Claude settings file", output.Trim());
  }

  /// <summary>Signs this computer in through the account stand-in, as a try does, into this process's own app data.</summary>
  internal static void SignIn()
  {
    var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(TestKit.Out, "account", "zalrivia_account.py") + "\" sign-in me@example.com") { UseShellExecute = false };
    // The sign-in writes into the same application data folder this process reads, so forms made
    // in-process see it.
    psi.EnvironmentVariables["APPDATA"] = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    Process.Start(psi).WaitForExit();
  }

  internal static void SignOut()
  {
    File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zalriVia", "account.json"));
  }

  [Fact]
  public void TheButtonsLeadToSignInUntilThisComputerIsSignedIn()
  {
    TestKit.Home();
    SignOut();
    // locked starts as "unset" so the guard can tell the first callback from later ones; OpenGo is
    // expected to return null while signed out.
    object locked = "unset", unlocked = null;
    TestKit.RunForm(() => new ToolbarForm(), f =>
    {
      var bar = (ToolbarForm)f;
      if (!"unset".Equals(locked)) return;
      locked = bar.OpenGo();
      SignIn();
      Program.ShowTokens(bar.Footer);
      unlocked = bar.OpenGo();
      bar.Close();
    });
    SignOut();
    Assert.Null(locked);
    Assert.IsType<GoScreen>(unlocked);
  }

  /// <summary>
  /// Reads a private instance field by name; a wrong name ends in an exception, because GetField
  /// then returns null.
  /// </summary>
  static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

  [Fact]
  public void GoHandsTheTaskToClaudeAndIgnoresAnEmptyOne()
  {
    string home = TestKit.Home();
    string status = null, errorShown = null;
    SignIn();
    TestKit.RunForm(() => new ToolbarForm(), f =>
    {
      var bar = f as ToolbarForm;
      if (bar == null || status != null) return;
      GoScreen go = bar.OpenGo();
      MethodInfo submit = typeof(GoScreen).GetMethod("Go", BindingFlags.NonPublic | BindingFlags.Instance);
      // Go is private and run by reflection. With the box empty it sets error and opens nothing.
      submit.Invoke(go, null);
      errorShown = Field<string>(go, "error");
      // A two-line task: the status keeps only the first line, while the opened link carries both
      // lines, with the spaces as %20 and the newline as %0A.
      Field<TextBox>(go, "box").Text = "Sort my photos by year\nand more";
      submit.Invoke(go, null);
      status = Field<string>(go, "status");
      // A second Enter before the screen closes starts nothing more.
      submit.Invoke(go, null);
      bar.Close();
    });
    SignOut();
    Assert.Equal("Type or dictate what you'd like done first.", errorShown);
    Assert.Equal("Getting started on: Sort my photos by year", status);
    Assert.Equal("claude://claude.ai/new?q=Sort%20my%20photos%20by%20year%0Aand%20more", File.ReadAllText(Path.Combine(home, "opened.log")).Trim());
  }

  [Fact]
  public void OpensEachScreenOverTheFallbackBounds()
  {
    TestKit.Home();
    SignIn();
    Type[] shown = new Type[3];
    System.Drawing.Rectangle fallback = System.Drawing.Rectangle.Empty, covered = System.Drawing.Rectangle.Empty;
    TestKit.RunForm(() => new ToolbarForm(), f =>
    {
      var bar = f as ToolbarForm;
      if (bar == null || shown[0] != null) return;
      shown[0] = bar.OpenGo().GetType();
      shown[1] = bar.OpenAgents().GetType();
      shown[2] = bar.OpenFiles().GetType();
      fallback = bar.ClaudeRect;
      // Showing is the screen opened last, and its bounds are expected to equal ClaudeRect.
      covered = bar.Showing.Bounds;
      bar.Close();
    });
    SignOut();
    Assert.Equal(new[] { typeof(GoScreen), typeof(AgentsScreen), typeof(FilesScreen) }, shown);
    Assert.Equal(fallback, covered);
    var wa = Screen.PrimaryScreen.WorkingArea;
    // The fallback is centred horizontally on the primary working area: its left is the working
    // area's left plus (working width - fallback width) / 2.
    Assert.Equal(wa.Left + (wa.Width - fallback.Width) / 2, fallback.Left);
  }
}

public class CatalogTests
{
  [Fact]
  public void LoadsTheShippedCatalogFollowsMergedIdsAndOffersNothingWithoutAFile()
  {
    var list = Catalog.Load(Path.Combine(TestKit.Out, "catalog.json"));
    var inbox = list.Single(s => s.Id == "inbox-helper");
    Assert.Equal(1, inbox.Questions.Last().Default);
    // The screens take a repeating agent's schedule from its last answer.
    Assert.All(list.Where(s => s.Repeats), s => Assert.Equal("frequency", s.Questions.Last().Kind));
    // Resolve maps a merged id to the id that replaced it and returns a current id unchanged.
    Assert.Equal("inbox-helper", Catalog.Resolve("email-sorter"));
    Assert.Equal("downloads-tidy", Catalog.Resolve("downloads-tidy"));
    // A catalog path with no file behind it gives an empty list rather than an exception.
    Assert.Empty(Catalog.Load(Path.Combine(TestKit.Scratch(), "catalog.json")));
  }

  [Fact]
  public void SessionTitleIsTheFirstLineCutAtAWord()
  {
    // Leading spaces and the full stop are dropped, and only the first line is kept.
    Assert.Equal("Sort my inbox", SessionTitle.From("  Sort my inbox.\nthen more"));
    string longer = SessionTitle.From("Find every receipt from last year in my email and put the totals in a sheet for taxes please");
    Assert.EndsWith("…", longer);
    // The cut text plus its one ellipsis character is at most Max + 1 long, and no double space is
    // left where words meet.
    Assert.True(longer.Length <= SessionTitle.Max + 1);
    Assert.DoesNotContain("  ", longer);
  }
}
