/*
 * Exercises the setup helper in two ways: as ZalriviaSetup.exe run in its own process from a
 * scratch copy of the install, and in-process through Program, SetupScreen and Security. xUnit
 * builds a new SetupTests for each test, so each test gets its own home, with USERPROFILE pointed
 * at it, and its own install copy. Done() turns the JSON on the last line of --status output into
 * a map from step id to done, which the tests read before and after changing files, marks or
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

public class SetupTests
{
  /// <summary>
  /// Field initializers run before the constructor body, so home already exists when USERPROFILE is
  /// set to it.
  /// </summary>
  readonly string home = TestKit.Home();
  readonly string exe;

  public SetupTests()
  {
    Environment.SetEnvironmentVariable("USERPROFILE", home);
    // A copy of the install: setup\ below it, the account scripts beside it.
    string install = TestKit.Scratch();
    Directory.CreateDirectory(Path.Combine(install, "setup"));
    foreach (string f in Directory.GetFiles(Path.Combine(TestKit.Out, "setup"))) File.Copy(f, Path.Combine(install, "setup", Path.GetFileName(f)));
    Directory.CreateDirectory(Path.Combine(install, "account"));
    File.Copy(Path.Combine(TestKit.Out, "account", "zalrivia_tokens.py"), Path.Combine(install, "account", "zalrivia_tokens.py"));
    exe = Path.Combine(install, "setup", "ZalriviaSetup.exe");
  }

  int Run(string args, out string output) { return TestKit.Start(exe, args, out output, 60); }

  Dictionary<string, bool> Done()
  {
    string output;
    Assert.Equal(0, Run("--status", out output));
    // Only the last line is parsed; it must hold a steps array of objects with id and done, and a
    // repeated id would make ToDictionary throw.
    var status = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(output.Trim().Split('\n').Last());
    return ((object[])status["steps"]).Cast<Dictionary<string, object>>().ToDictionary(s => (string)s["id"], s => (bool)s["done"]);
  }

  [Fact]
  public void AStepIsDoneByItsChecksOrByMarkDoneAndUnknownIdsExit2()
  {
    string output;
    Assert.False(Done()["files-folder"]);
    Directory.CreateDirectory(Path.Combine(home, "Documents", "Claude Files"));
    // connectors.json goes at the install root, two GetDirectoryName steps up from the exe, and
    // listing email there is what marks connect-email done.
    File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(exe)), "connectors.json"), "{\"connected\": [\"email\"]}");
    var done = Done();
    Assert.True(done["files-folder"]);
    Assert.True(done["connect-email"]);
    Assert.False(done["claude-rules"]);
    Assert.False(done.ContainsKey("phone-app"));   // a step for another platform is left out
    Assert.False(done["chrome-extension"]);
    // A versioned folder under that extension id in the Default profile's Extensions folder is all
    // the chrome-extension check needs.
    Directory.CreateDirectory(Path.Combine(home, ".local", "share", "Google", "Chrome", "User Data", "Default", "Extensions", "fcoeoabgfenejglbffodgkkbkcdhcgfn", "1.0"));
    Assert.True(Done()["chrome-extension"]);
    Assert.Equal(0, Run("--mark-done claude-rules", out output));
    Assert.True(Done()["claude-rules"]);
    // --reset clears what --mark-done set.
    Assert.Equal(0, Run("--reset", out output));
    Assert.False(Done()["claude-rules"]);
    Assert.Equal(2, Run("--mark-done nope", out output));
    Assert.Equal(2, Run("--go nope", out output));
  }

  [Fact]
  public void TheCodexEditionsSecurityPageShowsCodexsSettings()
  {
    // host.txt at the install root, one folder above the program: here, above the test's own folder.
    string hostTxt = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "host.txt"), page = null, output;
    // host.txt is read relative to the test's own folder because Program runs in-process here; the
    // finally deletes it and sets the static Host.Codex back, so later tests in this process start
    // with it false.
    File.WriteAllText(hostTxt, "codex");
    try
    {
      TestKit.RunMain(typeof(Program), new[] { "--security" }, f =>
      {
        var web = f.Controls.OfType<Microsoft.Web.WebView2.WinForms.WebView2>().FirstOrDefault();
        // The page text is taken once the document exists, and closing the form ends RunMain; page
        // stays null if that never happens, and the asserts below then fail.
        if (web != null && web.CoreWebView2 != null && web.CoreWebView2.Document != null) { page = web.CoreWebView2.Document; f.Close(); }
      }, out output);
    }
    finally { File.Delete(hostTxt); Host.Codex = false; }
    Assert.Contains("What Codex may do on this computer", page);
    Assert.Contains("networkAccess", page);
  }

  [Fact]
  public void GoOpensAStepsTargetOrSaysItCouldNot()
  {
    string output;
    Assert.Equal(0, Run("--go files-folder", out output));
    Assert.True(Directory.Exists(Path.Combine(home, "Documents", "Claude Files")));
    Assert.Equal(0, Run("--go connect-email", out output));
    // No Chrome on this computer: its download page opens instead, and the step didn't.
    Assert.Equal(4, Run("--go chrome-extension", out output));
    // opened.log holds one target per line in the order --go opened them, including the download
    // page opened for the step that failed with exit 4.
    string[] opened = File.ReadAllLines(Path.Combine(home, "opened.log"));
    Assert.EndsWith("Claude Files", opened[0].Replace('\\', '/'));
    Assert.Equal("claude://claude.ai/settings/connectors", opened[1]);
    Assert.Equal("https://www.google.com/chrome/", opened[2]);
  }

  [Fact]
  public void PaysOnlyListedStepsTheirChecksPassedAndNeverTwice()
  {
    string output;
    string state = Path.Combine(home, ".config", "zalriVia");
    Directory.CreateDirectory(state);
    File.WriteAllText(Path.Combine(state, "tokens.json"), "{\"setup_rewards\": {\"files-folder\": 50, \"claude-rules\": 20}}");
    Directory.CreateDirectory(Path.Combine(home, "Documents", "Claude Files"));
    // claude-rules is listed in setup_rewards but only marked done, so --pay leaves it out; the
    // second --pay adds nothing, leaving files-folder's 50 once.
    Run("--mark-done claude-rules", out output);
    Assert.Equal(0, Run("--pay", out output));
    Assert.Equal(0, Run("--pay", out output));
    Assert.Equal("{\"files-folder\":50}", File.ReadAllText(Path.Combine(state, "setup", "earned.json")));
    Assert.Equal(0, Run("--test-rewards \"" + Path.Combine(home, "rewards.txt") + "\"", out output));
    Assert.Equal("earned: files-folder 50", File.ReadAllText(Path.Combine(home, "rewards.txt")));
  }

  [Fact]
  public void PreviewRendersTheWindowWithItsMoreSteps()
  {
    string output, picture = Path.Combine(home, "setup.png");
    // --size 900x700 fixes the picture's pixel size.
    Assert.Equal(0, Run("--preview \"" + picture + "\" --size 900x700 --more --settings", out output));
    using (var bmp = new System.Drawing.Bitmap(picture)) Assert.Equal(new System.Drawing.Size(900, 700), bmp.Size);
    // ClaudeState.Read() on this fresh home gives a page whose defaultMode row reads unknown.
    Assert.Contains("<td>defaultMode</td><td>unknown</td>", Security.Page(ClaudeState.Read()));
  }

  [Fact]
  public void TheWindowShowsTheStepsAndItsGoOpensOne()
  {
    var setup = new Setup();
    var folder = new Step { Id = "files", Name = "Make your files folder", Why = "Files land here.", OpenType = "folder", OpenTarget = Path.Combine(home, "Made") };
    folder.Checks.Add(new Check { Type = "path-exists", Path = Path.Combine(home, "Made") });
    setup.Steps.Add(folder);
    setup.Steps.Add(new Step { Id = "extra", Name = "Extra", Why = "Later.", More = true });
    string caption = null;
    bool doneAfter = false;
    // The form gets a 900x700 bounds rectangle and a scale of 1f; the callback presses buttons by
    // name rather than clicking them.
    TestKit.RunForm(() => new SetupScreen(setup, new System.Drawing.Rectangle(0, 0, 900, 700), 1f, false), f =>
    {
      var screen = (SetupScreen)f;
      caption = screen.Text;
      // "go:" plus a step id runs that step's open; for this folder step that creates OpenTarget,
      // so Refresh then finds its path-exists check passing.
      screen.Press("go:files");
      doneAfter = setup.Refresh() && folder.Done;
      screen.Press("close");
    });
    Assert.Equal(Program.SetupTitle, caption);
    Assert.True(doneAfter);
    // The Explorer stand-in runs on its own, so its log is waited for.
    for (int i = 0; i < 30 && !File.Exists(Path.Combine(home, "opened.log")); i++) System.Threading.Thread.Sleep(100);
    Assert.True(File.Exists(Path.Combine(home, "opened.log")));
    string output;
    Assert.Equal(0, Run("--test-video \"" + Path.Combine(home, "video.txt") + "\"", out output));
    Assert.Equal("video: none", File.ReadAllText(Path.Combine(home, "video.txt")));
  }
}
