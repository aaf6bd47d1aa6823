/*
 * Tests the installer's --update path against updates.py, started under python3 for each test and
 * serving the served folder; its first output line is the base URL. Offer writes update.json there
 * with a version and a download URL, and the installer compares that version with Program.Version
 * and refuses a download outside the update URL's server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

public class UpdateTests : IDisposable
{
  static readonly string Exe = Path.Combine(TestKit.Out, "zalriVia-Setup.exe");
  readonly string home = TestKit.Home(), served = TestKit.Scratch(), sandbox = TestKit.Scratch();
  readonly Process server;
  readonly string url;

  public UpdateTests()
  {
    server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(TestKit.Repo, "stubs", "servers", "updates.py") + "\" --dir \"" + served + "\"")
      { UseShellExecute = false, RedirectStandardOutput = true });
    url = server.StandardOutput.ReadLine();
  }

  public void Dispose() { try { server.Kill(); } catch { } }

  static int Run(string args, out string output) { return TestKit.Start(Exe, args, out output, 120); }

  void Offer(string version, string download) { File.WriteAllText(Path.Combine(served, "update.json"), "{\"version\": \"" + version + "\", \"url\": \"" + download + "\"}"); }

  [Fact]
  public void ANewerVersionFromTheUpdateServerInstallsOverTheOldOne()
  {
    string output, install = Path.Combine(sandbox, "LocalAppData", "Programs", "zalriVia");
    // 0.0.1 is not newer than this build, so the reply is up to date and names Program.Version.
    Offer("0.0.1", url + "zalriVia-Setup.exe");
    Assert.Equal(0, Run("--update --update-url " + url + "update.json", out output));
    Assert.Equal("up to date: " + Program.Version, output.Trim());
    File.Copy(Exe, Path.Combine(served, "zalriVia-Setup.exe"));
    Offer("9.0.0", url + "zalriVia-Setup.exe");
    // 9.0.0 is newer, so the run prints updating and exits 0 while the install goes on after it;
    // the loop waits up to 300 × 100 ms, 30 s, for zalriVia.exe.
    Assert.Equal(0, Run("--sandbox \"" + sandbox + "\" --update --update-url " + url + "update.json", out output));
    Assert.Equal("updating to 9.0.0", output.Trim());
    for (int i = 0; i < 300 && !File.Exists(Path.Combine(install, "zalriVia.exe")); i++) Thread.Sleep(100);
    Assert.True(File.Exists(Path.Combine(install, "zalriVia.exe")));
  }

  [Fact]
  public void AnUpdateFromElsewhereIsRefusedAndABadStartPutsTheOldFilesBack()
  {
    string output, install = Path.Combine(sandbox, "LocalAppData", "Programs", "zalriVia");
    Offer("9.0.0", "http://127.0.0.1:1/elsewhere/zalriVia-Setup.exe");
    Assert.Equal(1, Run("--update --update-url " + url + "update.json", out output));
    Assert.Equal("update refused: its download is outside " + url, output.Trim());
    Directory.CreateDirectory(install);
    File.WriteAllText(Path.Combine(install, "old.txt"), "the version before");
    // A pretended bad start after an update exits 3 and puts the earlier files back: old.txt
    // returns and no zalriVia.exe is left.
    Assert.Equal(3, Run("--sandbox \"" + sandbox + "\" --quiet-update --after 0 --pretend-bad-start", out output));
    Assert.True(File.Exists(Path.Combine(install, "old.txt")));
    Assert.False(File.Exists(Path.Combine(install, "zalriVia.exe")));
  }
}
