/*
 * Drives the toolbar form in-process with a seeded token file and a fresh sign-in, then reads the
 * footer's balance text, its zoom toggle and its offer rotation. The seeded earn list holds three
 * offers, and the middle one has a 400-character label, so the rotation index read through
 * reflection shows which offers get skipped. Values are captured inside the form callback and
 * asserted only after the form closes. The finally block signs out and deletes the token file
 * whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class FooterTests
{
  static string State { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zalriVia"); } }

  static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

  [Fact]
  public void SignedInTheFooterShowsTheBalanceZoomsAndRotatesOnlyTheOffersThatFit()
  {
    TestKit.Home();
    Directory.CreateDirectory(State);
    File.WriteAllText(Path.Combine(State, "tokens.json"), "{\"tokens\": 120, \"used_at_sync\": 0, \"earn\": [" +
      "{\"step\": \"files-folder\", \"tokens\": 50, \"label\": \"Make your files folder\", \"kind\": \"setup\"}," +
      "{\"step\": \"long\", \"tokens\": 5, \"label\": \"" + new string('W', 400) + "\", \"kind\": \"tool\"}," +
      "{\"step\": \"connect-email\", \"tokens\": 20, \"label\": \"Connect your email\", \"kind\": \"setup\"}]}");
    string lockedBalance = "unset", balance = null, shot = null;
    bool zoomed = false, unzoomed = true;
    var shown = new List<int>();
    try
    {
      TestKit.RunForm(() => new ToolbarForm(), f =>
      {
        var bar = (ToolbarForm)f;
        // Once balance is set, the checks have already run, so the body runs only on the first
        // entry into the callback.
        if (balance != null) return;
        FooterForm footer = bar.Footer;
        // This is read before sign-in and is expected to be null, so the "unset" starting value
        // tells a callback that never ran apart from a null balance.
        lockedBalance = footer.BalanceText;
        ToolbarTests.SignIn();
        Program.ShowTokens(footer);
        balance = footer.BalanceText;
        footer.ToggleZoom();
        zoomed = footer.Inspect.On;
        footer.ToggleZoom();
        unzoomed = footer.Inspect.On;
        // Three ticks of the rotation: the offer too wide for the footer is never shown.
        var tick = typeof(Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance);
        // Each pass records the current index and then invokes the timer's protected OnTick
        // directly, so the rotation advances without waiting on real time. The expected 0,2,0
        // shows index 1, the offer with 400 Ws, skipped going forward and on wrapping back.
        for (int i = 0; i < 3; i++) { shown.Add(Field<int>(footer, "earnIndex")); tick.Invoke(Field<Timer>(footer, "earnTimer"), new object[] { EventArgs.Empty }); }
        shot = Program.Screenshot(bar.ClaudeRect);
        bar.Close();
      });
    }
    finally { ToolbarTests.SignOut(); File.Delete(Path.Combine(State, "tokens.json")); }
    Assert.Null(lockedBalance);
    Assert.Equal("Account: 120 tokens", balance);
    Assert.True(zoomed);
    Assert.False(unzoomed);
    Assert.Equal(new[] { 0, 2, 0 }, shown.ToArray());
    Assert.True(File.Exists(shot));
  }
}
