/*
 * Runs the account window's Main through TestKit and checks that it exits 4 without a web page. It
 * also walks the browser-link flow against a local PageServer: a posted "browser" message leads to
 * a waiting page, writing account.json leads to the signed-in page, and a "close" message ends the
 * run with 0.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class AccountWindowTests
{
  [Fact]
  public void RefusesWithoutAWebPage()
  {
    string output;
    // Both running with no arguments and a file: address must give exit code 4.
    Assert.Equal(4, TestKit.RunMain(typeof(Program), new string[0], null, out output));
    Assert.Equal(4, TestKit.RunMain(typeof(Program), new[] { "--url", "file:///etc/passwd" }, null, out output));
  }

  [Fact]
  public void LinkingInTheBrowserWaitsForAccountJsonThenSaysSignedIn()
  {
    string home = TestKit.Home();
    using (var server = new PageServer(path => "<html><div class='card'>sign in</div></html>"))
    {
      string link = server.Url + "link/abc123";
      int stage = 0;
      string waiting = null, done = null;
      string output;
      int code = TestKit.RunMain(typeof(Program), new[] { "--url", link, "--data-dir", TestKit.Scratch() }, f =>
      {
        var core = TestKit.All<WebView2>(f).Single().CoreWebView2;
        if (core == null || core.Document == null) return;
        // stage advances at most one step per call, and nothing happens until the WebView2 has a
        // document.
        if (stage == 0) { stage = 1; core.PagePostsMessage("browser"); return; }
        if (stage == 1 && core.Document.Contains("Finish signing in"))
        {
          stage = 2;
          waiting = core.Document;
          // Writing account.json under the test home is what moves the window on to the signed-in
          // page.
          File.WriteAllText(Path.Combine(home, ".config", "zalriVia", "account.json"), "{\"token\":\"t\"}");
          return;
        }
        if (stage == 2 && core.Document.Contains("You're signed in")) { done = core.Document; core.PagePostsMessage("close"); }
      }, out output);
      Assert.Equal(0, code);
      Assert.NotNull(waiting);
      Assert.NotNull(done);
      // opened.log must hold exactly the link the window handed to the browser.
      Assert.Equal(link, File.ReadAllText(Path.Combine(home, "opened.log")).Trim());
      string log = File.ReadAllText(Path.Combine(home, ".local", "share", "hitGO", "logs", "account-window.log"));
      Assert.Contains("message browser", log);
      Assert.Contains("linked in the browser", log);
    }
  }
}
