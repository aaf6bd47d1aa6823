/*
 * Tests how the installer sends crash, manual and setup reports, and its install check. Each test
 * may start reports.py under python3, which prints its base URL and saves what it receives under
 * received/reports and received/install-checks; StartServer points the installer at it through
 * ZALRIVIA_REPORTS_URL and ZALRIVIA_INSTALL_CHECK_URL, and Dispose kills the server and clears
 * both. The installer's replies end in counts such as "sent 1, waiting 0": the reports sent this
 * run, and those still queued for the next --send-reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ReportsTests : IDisposable
{
  static readonly string Exe = Path.Combine(TestKit.Out, "zalriVia-Setup.exe");
  readonly string home = TestKit.Home(), received = TestKit.Scratch();
  /// <summary>
  /// Null until StartServer runs; Dispose checks for that.
  /// </summary>
  Process server;

  /// <summary>Starts the stand-in reports server on a port of its own (or the one given) and points the installer at it.</summary>
  string StartServer(int port = 0)
  {
    // Port 0 leaves the choice to the server. Standard output must be redirected so its first
    // line, the base URL ending in a slash, can be read; ReadLine blocks until the server prints
    // it.
    server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(TestKit.Repo, "stubs", "servers", "reports.py") + "\" --port " + port + " --dir \"" + received + "\"")
      { UseShellExecute = false, RedirectStandardOutput = true });
    string url = server.StandardOutput.ReadLine();
    Environment.SetEnvironmentVariable("ZALRIVIA_REPORTS_URL", url + "reports");
    Environment.SetEnvironmentVariable("ZALRIVIA_INSTALL_CHECK_URL", url + "install-check");
    return url;
  }

  public void Dispose()
  {
    // Kill can throw once the process has already exited, which is ignored.
    if (server != null) { try { server.Kill(); } catch { } }
    Environment.SetEnvironmentVariable("ZALRIVIA_REPORTS_URL", null);
    Environment.SetEnvironmentVariable("ZALRIVIA_INSTALL_CHECK_URL", null);
  }

  static int Run(string args, out string output) { return TestKit.Start(Exe, args, out output, 60); }

  [Fact]
  public void AManualReportCarriesItsFilesToTheServer()
  {
    StartServer();
    string log = Path.Combine(home, "toolbar.log"), output;
    File.WriteAllText(log, "12:00:00.000 launched zalriVia.exe");
    // --file takes name=path; the file's text travels inside the report under that name.
    Assert.Equal(0, Run("--make-report manual --summary \"It froze\" --file \"zalrivia-toolbar.log=" + log + "\"", out output));
    Assert.Equal("sent 1, waiting 0", output.Trim());
    string sent = File.ReadAllText(Directory.GetFiles(Path.Combine(received, "reports")).Single());
    Assert.Contains("It froze", sent);
    Assert.Contains("launched zalriVia.exe", sent);
    Assert.Equal(0, Run("--send-reports", out output));
    Assert.Equal("sent 0, waiting 0", output.Trim());
  }

  [Fact]
  public void AFailedSendWaitsForTheNextFlushAndARefusedOneIsDropped()
  {
    // A free port with nothing listening makes the send fail, so the report is kept (waiting 1);
    // the server started later on that same port receives it at the next flush.
    int port = PageServer.FreePort();
    Environment.SetEnvironmentVariable("ZALRIVIA_REPORTS_URL", "http://127.0.0.1:" + port + "/reports");
    string output;
    Assert.Equal(0, Run("--make-report crash --summary \"Crashed\"", out output));
    Assert.Equal("sent 0, waiting 1", output.Trim());
    StartServer(port);
    Assert.Equal(0, Run("--send-reports", out output));
    Assert.Equal("sent 1, waiting 0", output.Trim());
    // An empty summary is refused by the server: exit 1, and the report is dropped rather than
    // kept, so the next flush finds nothing.
    Assert.Equal(1, Run("--make-report manual --summary \"\"", out output));
    Assert.Contains("the server refused it", output);
    Assert.Equal(0, Run("--send-reports", out output));
    Assert.Equal("sent 0, waiting 0", output.Trim());
  }

  [Fact]
  public void ABuildWithNoReportsServerSaysReportsAreOff()
  {
    // Run through mono directly so ZALRIVIA_REPORTS_URL can be set to empty for this one process,
    // which gives the off message and exit 2.
    var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" --send-reports") { UseShellExecute = false, RedirectStandardOutput = true };
    psi.EnvironmentVariables["ZALRIVIA_REPORTS_URL"] = "";
    using (Process p = Process.Start(psi))
    {
      Assert.Equal("reports are off in this build", p.StandardOutput.ReadToEnd().Trim());
      p.WaitForExit();
      Assert.Equal(2, p.ExitCode);
    }
  }

  [Fact]
  public void PreviewShowsWhatWouldGoAndSendsNothing()
  {
    StartServer();
    string output;
    Assert.Equal(0, Run("--make-report manual --summary \"Look first\" --preview", out output));
    // --preview prints the path of the file that would be sent, and neither sends nor queues it.
    Assert.Contains("\"summary\":\"Look first\"", File.ReadAllText(output.Trim()));
    Assert.False(Directory.Exists(Path.Combine(received, "reports")));
    Assert.Equal(0, Run("--send-reports", out output));
    Assert.Equal("sent 0, waiting 0", output.Trim());
  }

  [Fact]
  public void TheFirstStartCheckReachesTheServer()
  {
    StartServer();
    string output;
    Assert.Equal(0, Run("--first-start --after update", out output));
    Assert.Equal("install check sent", output.Trim());
    Assert.Contains("\"after\": \"update\"", File.ReadAllText(Directory.GetFiles(Path.Combine(received, "install-checks")).Single()));
  }

  [Fact]
  public void TheSetupWindowOffersAReportOfAFailedStepAndAlwaysIsKeptOnlyWhenSent()
  {
    StartServer();
    string sandbox = TestKit.Scratch(), output, status = null;
    string settings = Path.Combine(sandbox, "home", ".claude", "settings.json");
    Directory.CreateDirectory(Path.GetDirectoryName(settings));
    // Unparsable settings make a setup step fail, which brings up the report offer.
    File.WriteAllText(settings, "{ not json");
    // Clicks are made by calling Control's non-public OnClick through reflection on the labels and
    // buttons found.
    MethodInfo click = typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance);
    MethodInfo go = typeof(SetupForm).GetMethod("OnGo", BindingFlags.NonPublic | BindingFlags.Instance);
    int page = 0;
    TestKit.RunMain(typeof(Program), new[] { "--sandbox", sandbox }, f =>
    {
      var labels = TestKit.All<Label>(f).Where(l => l.Visible).ToList();
      // page counts the forced steps: 0 ticks the agreement then presses Go, 1 presses Go on the
      // permission page, and from 2 on the callback reacts to what is shown.
      if (page < 2) { if (page == 0) TestKit.All<CheckBox>(f).Single().Checked = true; page++; go.Invoke(f, null); return; }
      var skip = labels.FirstOrDefault(l => l.Text == "Skip for now");
      // Skip for now is clicked whenever it shows, so steps that wait move on.
      if (skip != null) { click.Invoke(skip, new object[] { EventArgs.Empty }); return; }
      var ask = labels.FirstOrDefault(l => l.Text == "Send zalriVia a report?");
      if (page == 2 && ask != null)
      {
        // Ticking the report box must not yet set Reports.Always; the assert at the end shows it
        // is set only once the report has gone.
        Assert.False(Reports.Always);
        TestKit.All<CheckBox>(ask.Parent).Single().Checked = true;
        Assert.False(Reports.Always);
        click.Invoke(TestKit.All<LinkButton>(ask.Parent).Single(l => l.Text == "What's in it"), new object[] { EventArgs.Empty });
        // page moves to 3 before Go is clicked, so this block runs only once.
        page++;
        click.Invoke(TestKit.All<GoButton>(ask.Parent).Single(), new object[] { EventArgs.Empty });
        return;
      }
      status = labels.Select(l => l.Text).FirstOrDefault(t => t.StartsWith("Sent.") || t.StartsWith("zalriVia couldn't"));
      if (status != null) f.Close();
    }, out output, 120);
    Assert.Equal("Sent. Thank you, it helps us fix it.", status);
    string sent = File.ReadAllText(Directory.GetFiles(Path.Combine(received, "reports")).Single());
    // The summary's inner quotes appear JSON-escaped in the saved report.
    Assert.Contains("Setup: \\\"Claude's settings and your files folder\\\" failed", sent);
    Assert.Contains("\"consent\": \"always\"", sent);
    Assert.True(Reports.Always);
    // "What's in it" opened the report's preview in its default program.
    Assert.Contains("preview-", File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "opened.log")));
    // The install check after the run says how it ended.
    Assert.Contains("\"outcome\": \"finished with problems\"", File.ReadAllText(Directory.GetFiles(Path.Combine(received, "install-checks")).Single()));
  }

  [Fact]
  public void StoppingSetupPartWaySendsTheCheckAndForSomeoneWhoAlwaysSendsAReport()
  {
    StartServer();
    string sandbox = TestKit.Scratch();
    Directory.CreateDirectory(Path.Combine(sandbox, "AppData", "zalriVia", "reports"));
    // Consent to always send is already saved, so the report box on the stop question stands
    // ticked.
    File.WriteAllText(Path.Combine(sandbox, "AppData", "zalriVia", "reports", "settings.json"), "{\"always\": true}");
    // XScreen gives a real X display; keys, clicks and window searches go through xdo by window
    // title.
    using (var screen = new XScreen())
    {
      var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" --sandbox \"" + sandbox + "\"") { UseShellExecute = false };
      psi.EnvironmentVariables["DISPLAY"] = screen.Display;
      using (Process setup = Process.Start(psi))
      {
        string window = screen.Window("^zalriVia Setup$");
        screen.Xdo("windowfocus " + window);
        screen.Xdo("key space");                 // I agree
        // The same window position holds GO! on both pages.
        screen.Click(window, 632, 862);           // GO! on the licence
        screen.Click(window, 632, 862);           // GO! on the permission page
        string log = Path.Combine(sandbox, "AppData", "zalriVia", "setup-log.txt");
        // Polls the setup log for up to 30 s until the install has reached the download, so
        // closing lands while a step is still running.
        for (DateTime end = DateTime.Now.AddSeconds(30); !File.ReadAllText(log).Contains("sandbox: would download") && DateTime.Now < end; ) Thread.Sleep(200);
        screen.Close(window);                     // the close box, while Claude's step waits for sign-in
        string ask = null;
        // Waits up to 20 s for a second window with the same title, the stop question.
        for (DateTime end = DateTime.Now.AddSeconds(20); ask == null && DateTime.Now < end; Thread.Sleep(200))
          ask = screen.Xdo("search --name \"^zalriVia Setup$\"").Split('\n').FirstOrDefault(w => w != window);
        screen.Xdo("windowfocus " + ask);
        screen.Xdo("key Tab space");              // the report box stands ticked; Stop now
        Assert.True(setup.WaitForExit(30000));
        // Stopping part way ends with exit code 1.
        Assert.Equal(1, setup.ExitCode);
      }
    }
    string sent = File.ReadAllText(Directory.GetFiles(Path.Combine(received, "reports")).Single());
    Assert.Contains("\"summary\": \"Setup stopped during \\\"Claude\\\"\"", sent);
    Assert.Contains("closed part way", File.ReadAllText(Directory.GetFiles(Path.Combine(received, "install-checks")).Single()));
  }
}
