using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

public class ReportsTests : IDisposable
{
  static readonly string Exe = Path.Combine(TestKit.Out, "zalriVia-Setup.exe");
  readonly string home = TestKit.Home(), received = TestKit.Scratch();
  Process server;

  /// <summary>Starts the stand-in reports server on a port of its own (or the one given) and points the installer at it.</summary>
  string StartServer(int port = 0)
  {
    server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(TestKit.Repo, "stubs", "servers", "reports.py") + "\" --port " + port + " --dir \"" + received + "\"")
      { UseShellExecute = false, RedirectStandardOutput = true });
    string url = server.StandardOutput.ReadLine();
    Environment.SetEnvironmentVariable("ZALRIVIA_REPORTS_URL", url + "reports");
    Environment.SetEnvironmentVariable("ZALRIVIA_INSTALL_CHECK_URL", url + "install-check");
    return url;
  }

  public void Dispose()
  {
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
    int port = PageServer.FreePort();
    Environment.SetEnvironmentVariable("ZALRIVIA_REPORTS_URL", "http://127.0.0.1:" + port + "/reports");
    string output;
    Assert.Equal(0, Run("--make-report crash --summary \"Crashed\"", out output));
    Assert.Equal("sent 0, waiting 1", output.Trim());
    StartServer(port);
    Assert.Equal(0, Run("--send-reports", out output));
    Assert.Equal("sent 1, waiting 0", output.Trim());
    Assert.Equal(1, Run("--make-report manual --summary \"\"", out output));
    Assert.Contains("the server refused it", output);
    Assert.Equal(0, Run("--send-reports", out output));
    Assert.Equal("sent 0, waiting 0", output.Trim());
  }

  [Fact]
  public void PreviewShowsWhatWouldGoAndSendsNothing()
  {
    StartServer();
    string output;
    Assert.Equal(0, Run("--make-report manual --summary \"Look first\" --preview", out output));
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
}
