/*
 * Runs the installer zalriVia-Setup.exe as its own process, mostly in --sandbox mode, where it
 * must write only inside a scratch folder: home, LocalAppData, AppData, registry.json and its
 * install report. Each test starts from a fresh home from TestKit.Home. A few tests call the
 * installer's classes in-process instead: Audio.Listener for the microphone meter and, in
 * EulaTests, SetupForm, driven through its non-public OnGo by reflection. Exit codes carry the
 * result: 0 done, 1 a refused or failed check, 2 a bad argument.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Xunit;

public class InstallerTests
{
  static readonly string Exe = Path.Combine(TestKit.Out, "zalriVia-Setup.exe");
  readonly string home = TestKit.Home();

  static int Run(string args, out string output) { return TestKit.Start(Exe, args, out output, 180); }

  [Fact]
  public void TheLicenceMustBeAgreedAndTheCliIsOnlyForASandbox()
  {
    string output;
    Assert.Equal(0, Run("--eula-status", out output));
    // On a fresh home nothing has been agreed, so agreed is empty and needsAgreement is true.
    Assert.Contains("\"shipped\":\"" + Eula.Version + "\",\"agreed\":\"\",\"needsAgreement\":true", output);
    // --cli without --sandbox is refused with exit 2.
    Assert.Equal(2, Run("--cli", out output));
    Assert.Contains("--cli is for sandbox tests", output);
  }

  [Fact]
  public void ASandboxInstallWritesEverythingInsideItAndUninstallUndoesIt()
  {
    string sandbox = TestKit.Scratch(), output;
    string claudeMd = Path.Combine(sandbox, "home", ".claude", "CLAUDE.md");
    Directory.CreateDirectory(Path.GetDirectoryName(claudeMd));
    // The user's own text, which must stay first after two installs and come back exactly,
    // trailing newline included, after uninstall.
    File.WriteAllText(claudeMd, "My notes.\n");
    // This computer's own update task, which a sandbox leaves alone.
    string task = Path.Combine(home, ".schtasks", "zalriVia Update");
    Directory.CreateDirectory(Path.GetDirectoryName(task));
    // The real home's task, checked at the end to still read real.
    File.WriteAllText(task, "real");
    // --mode default is what the install report's line checked below records.
    Assert.Equal(0, Run("--sandbox \"" + sandbox + "\" --cli --no-chrome --mode default", out output));
    Assert.Contains("[tools] Done", output);
    string install = Path.Combine(sandbox, "LocalAppData", "Programs", "zalriVia");
    Assert.True(File.Exists(Path.Combine(install, "zalriVia.exe")));
    Assert.True(File.Exists(Path.Combine(install, "setup", "ZalriviaSetup.exe")));
    // This edition writes no host.txt; the codex edition's installer writes one reading codex.
    Assert.False(File.Exists(Path.Combine(install, "host.txt")));
    // The installed copy runs its own modes.
    Assert.Equal(0, TestKit.Start(Path.Combine(install, "zalriVia-Setup.exe"), "--eula-status", out output, 60));
    Assert.Contains("zalriVia", File.ReadAllText(Path.Combine(sandbox, "registry.json")));
    Assert.Contains("Claude asks default;", File.ReadAllText(Directory.GetFiles(sandbox, "*install report*.md").Single()));
    // A second install replaces its CLAUDE.md block rather than adding another.
    Assert.Equal(0, Run("--sandbox \"" + sandbox + "\" --cli --no-chrome", out output));
    string md = File.ReadAllText(claudeMd);
    // Splitting on the start marker gives one more piece than there are markers, so a single block
    // gives 2 pieces and a count of 1.
    Assert.Equal(1, md.Split(new[] { Config.ClaudeMdStart }, StringSplitOptions.None).Length - 1);
    Assert.StartsWith("My notes.", md);
    // Nothing reached the real home.
    Assert.False(Directory.Exists(Path.Combine(home, ".claude")));

    Assert.Equal(0, Run("--sandbox \"" + sandbox + "\" --uninstall --quiet", out output));
    Assert.False(Directory.Exists(install));
    Assert.Equal("My notes.\n", File.ReadAllText(claudeMd));
    // Matching the name with a closing quote after it looks for it as a whole JSON string, which
    // uninstall must have removed.
    Assert.DoesNotContain("zalriVia\"", File.ReadAllText(Path.Combine(sandbox, "registry.json")));
    Assert.Equal("real", File.ReadAllText(task));
  }

  [Fact]
  public void TheCodexEditionInstallsOnlyOnceChatGptIsThereAndSignedIn()
  {
    string codex = Path.Combine(TestKit.Out, "codex", "zalriVia-Setup.exe"), sandbox = TestKit.Scratch(), output;
    string args = "--sandbox \"" + sandbox + "\" --cli --no-chrome";
    // Each of the three runs exits 0 even when the step cannot finish; the output moves from a
    // fix, to not signed in, to done as the package folder, the codex.exe copy and then auth.json
    // are added.
    Assert.Equal(0, TestKit.Start(codex, args, out output, 180));
    Assert.Contains("[codex] fix: This needs the new ChatGPT app", output);
    Assert.Contains("[tools] Skipped: This waits for ChatGPT.", output);
    // The package, and the copy of Codex that ChatGPT keeps in the user's folder.
    Directory.CreateDirectory(Path.Combine(home, "WindowsApps", "OpenAI.Codex_26.1.0.0_x64__2p2nqsd0c76g0"));
    string bin = Path.Combine(home, ".local", "share", "OpenAI", "Codex", "bin", "26.1");
    Directory.CreateDirectory(bin);
    // The repo's stubs/bin/codex becomes codex.exe in a versioned bin folder under the home's
    // .local/share.
    File.Copy(Path.Combine(TestKit.Repo, "stubs", "bin", "codex"), Path.Combine(bin, "codex.exe"));
    Assert.Equal(0, TestKit.Start(codex, args, out output, 180));
    Assert.Contains("[codex] fix: ChatGPT isn't signed in.", output);
    Directory.CreateDirectory(Path.Combine(home, ".codex"));
    // An auth.json holding an empty object is enough to count as signed in.
    File.WriteAllText(Path.Combine(home, ".codex", "auth.json"), "{}");
    Assert.Equal(0, TestKit.Start(codex, args, out output, 180));
    Assert.Contains("[codex] Done: ChatGPT is here and you're signed in. Its Codex is 0.0.0 (stand-in)", output);
    Assert.Contains("[tools] Done", output);
    Assert.Equal("codex", File.ReadAllText(Path.Combine(sandbox, "LocalAppData", "Programs", "zalriVia", "host.txt")).Trim());
  }

  [Fact]
  public void ThePlanCheckAsksClaudeCodeThroughTheRunner()
  {
    string output;
    // Points the installer at the built runner; the finally clears it so other tests in this
    // process don't inherit it.
    Environment.SetEnvironmentVariable("ZALRIVIA_AGENTS_EXE", Path.Combine(TestKit.Out, "zalrivia-agents.exe"));
    try { Assert.Equal(0, Run("--plan-check", out output)); }
    finally { Environment.SetEnvironmentVariable("ZALRIVIA_AGENTS_EXE", null); }
    Assert.Equal("plan check: ok", output.Trim());
  }

  [Fact]
  public void SeedCopiesThisHomesClaudeSettingsIntoTheSandbox()
  {
    string sandbox = TestKit.Scratch(), output;
    Directory.CreateDirectory(Path.Combine(home, ".claude"));
    File.WriteAllText(Path.Combine(home, ".claude", "CLAUDE.md"), "Mine.");
    // --seed copies this home's .claude into the sandbox home even when the run itself only prints
    // --eula-status.
    Assert.Equal(0, Run("--sandbox \"" + sandbox + "\" --seed --eula-status", out output));
    Assert.Equal("Mine.", File.ReadAllText(Path.Combine(sandbox, "home", ".claude", "CLAUDE.md")));
  }

  [Fact]
  public void TheWindowsPagesArePictured()
  {
    string sandbox = TestKit.Scratch(), shots = TestKit.Scratch(), output;
    Assert.Equal(0, Run("--sandbox \"" + sandbox + "\" --shots \"" + shots + "\"", out output));
    foreach (string page in new[] { "0-license", "1-permission", "3-finished" })
      using (var picture = new System.Drawing.Bitmap(Path.Combine(shots, page + ".png")))
        Assert.True(picture.Width > 300 && picture.Height > 300, page);
    // The progress rows are drawn: dark text inside the rows card, in the top half of the page.
    using (var picture = new System.Drawing.Bitmap(Path.Combine(shots, "2-progress-microphone.png")))
    {
      int dark = 0;
      // Samples every second pixel in both directions across x from 10% to 80% and y from an
      // eighth to half of the height, counting pixels whose R+G+B is under 300; a 900x700 picture
      // gives 315 by 132, about 41,580 samples, of which more than 500 must be dark.
      for (int x = picture.Width / 10; x < picture.Width * 8 / 10; x += 2)
        for (int y = picture.Height / 8; y < picture.Height / 2; y += 2)
        { var c = picture.GetPixel(x, y); if (c.R + c.G + c.B < 300) dark++; }
      Assert.True(dark > 500, "the rows card is blank");
    }
  }

  [Fact]
  public void TheMicrophoneMeterMovesForALoudVoiceAndNotForSilence()
  {
    var tone = new byte[32000];
    // 16,000 sixteen-bit samples written low byte first; 20000 is about 0.61 of the 16-bit maximum
    // 32767, so the loud case can clear 0.5, while all zeros must read exactly 0.
    for (int i = 0; i < tone.Length / 2; i++) { short v = (short)(20000 * Math.Sin(i * 0.1)); tone[2 * i] = (byte)v; tone[2 * i + 1] = (byte)(v >> 8); }
    Assert.True(Level(tone) > 0.5f);
    Assert.Equal(0f, Level(new byte[32000]));
  }

  /// <summary>The loudest the meter's listener hears in half a second, from a microphone that hears this sound.</summary>
  static float Level(byte[] sound)
  {
    string file = Path.Combine(TestKit.Scratch(), "mic.pcm");
    File.WriteAllBytes(file, sound);
    Environment.SetEnvironmentVariable("MICROPHONE_PCM", file);
    try
    {
      float peak = 0;
      // Audio.List() must return exactly one device, the one MICROPHONE_PCM feeds; ten samples 50
      // ms apart cover about half a second, and the highest Peak() is kept.
      using (var listener = new Audio.Listener(Audio.List().Single().Id))
        for (int i = 0; i < 10; i++) { System.Threading.Thread.Sleep(50); peak = Math.Max(peak, listener.Peak()); }
      return peak;
    }
    finally { Environment.SetEnvironmentVariable("MICROPHONE_PCM", null); }
  }

  [Fact]
  public void MachineMicTurnsOnTheMainMicrophoneSwitch()
  {
    // Mono keeps the machine's registry where MONO_REGISTRY_PATH says: a scratch folder here.
    string registry = TestKit.Scratch(), output;
    Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
    try { Assert.Equal(0, Run("--machine-mic", out output)); }
    finally { Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", null); }
    // Exactly one values.xml under a path containing microphone must exist in the scratch
    // registry, and it must contain Allow.
    string values = Directory.GetFiles(registry, "values.xml", SearchOption.AllDirectories).Single(f => f.Contains("microphone"));
    Assert.Contains("Allow", File.ReadAllText(values));
  }

  [Fact]
  public void ScanAndVerifyAnswerFromThisComputer()
  {
    string output;
    Assert.Equal(0, Run("--scan", out output));
    Assert.Contains("[look] Done", output);
    // --verify exits 1 and says NOT signed when the file isn't signed by the named signer, which
    // the installer under test is expected not to be here.
    Assert.Equal(1, Run("--verify \"" + Exe + "\" Anthropic", out output));
    Assert.Contains("NOT signed by Anthropic", output);
  }
}

/// <summary>
/// Drives SetupForm in-process with the static Sys.Sandbox on, so the agreement file lands under
/// Sys.SandboxRoot.
/// </summary>
public class EulaTests
{
  [Fact]
  public void GoStaysOffUntilTheAgreementIsTickedAndAgreeingSavesItsVersion()
  {
    TestKit.Home();
    Sys.Sandbox = true;
    Sys.SandboxRoot = TestKit.Scratch();
    bool offBefore = false, onAfter = false;
    var form = TestKit.RunForm(() => new SetupForm(true), f =>
    {
      var go = TestKit.All<GoButton>(f).Single();
      var agree = TestKit.All<System.Windows.Forms.CheckBox>(f).Single();
      offBefore = !go.Enabled;
      agree.Checked = true;
      onAfter = go.Enabled;
      // OnGo is non-public, so it is called by reflection after the box is ticked.
      typeof(SetupForm).GetMethod("OnGo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(f, null);
    });
    Assert.True(offBefore);
    Assert.True(onAfter);
    Assert.True(form.Agreed);
    Assert.False(EulaAgreement.NeedsAgreement());
    Assert.Equal(Eula.Version, File.ReadAllText(Path.Combine(Sys.SandboxRoot, "AppData", "zalriVia", "eula.txt")));
  }

  [Fact]
  public void ARunThatFailsBeforeItsStepsEndsOnTheNotSetUpPage()
  {
    TestKit.Home();
    string sandbox = TestKit.Scratch(), output, heading = null;
    // The agreement can't be kept: a folder stands where its file goes.
    Directory.CreateDirectory(Path.Combine(sandbox, "AppData", "zalriVia", "eula.txt"));
    var go = typeof(SetupForm).GetMethod("OnGo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    int page = 0;
    TestKit.RunMain(typeof(Program), new[] { "--sandbox", sandbox }, f =>
    {
      // The first two calls tick the agreement on page 0 and press Go on the licence and
      // permission pages; later calls wait for one of the two end headings and close the form.
      if (page < 2) { if (page == 0) TestKit.All<System.Windows.Forms.CheckBox>(f).Single().Checked = true; page++; go.Invoke(f, null); return; }
      heading = heading ?? TestKit.All<System.Windows.Forms.Label>(f).Select(l => l.Text).FirstOrDefault(t => t == "zalriVia is ready." || t == "zalriVia isn't set up yet.");
      if (heading != null) f.Close();
    }, out output, 60);
    Assert.Equal("zalriVia isn't set up yet.", heading);
  }

  [Fact]
  public void TheUpdateTaskIsMadeThroughSchtasks()
  {
    string home = TestKit.Home(), output;
    Assert.Equal(0, TestKit.Start(Path.Combine(TestKit.Out, "zalriVia-Setup.exe"), "--test-task", out output, 60));
    // The task made through schtasks appears as a file named after it under home's .schtasks
    // folder.
    Assert.True(File.Exists(Path.Combine(home, ".schtasks", "hitGO Update TEST")));
  }
}
