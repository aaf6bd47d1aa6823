/*
 * Runs the Wordsmith program's Main in-process through TestKit.RunMain and checks its exit code,
 * its window placement and its WebView2 page handling. The callback handed to RunMain is written
 * to run more than once: it records the window's first state, then returns early until the page
 * has loaded and the cover Panel is hidden, and only then drives the page.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class WordsmithTests
{
  [Fact]
  public void RefusesAPageThatIsNotOnThisMachine()
  {
    string output;
    // Exit code 4 is expected both for a page on another host and for no --url at all.
    Assert.Equal(4, TestKit.RunMain(typeof(Program), new[] { "--url", "http://example.com/write" }, null, out output));
    Assert.Equal(4, TestKit.RunMain(typeof(Program), new string[0], null, out output));
  }

  [Fact]
  public void OpensAtTheHintCoversUntilLoadedStaysOnItsOriginAndClosesWhenThePageSays()
  {
    TestKit.Home();
    // A page that takes its time, so the window is seen covered before it loads.
    using (var server = new PageServer(path => { System.Threading.Thread.Sleep(800); return "<html><body>Wordsmith</body></html>"; }))
    {
      Rectangle bounds = Rectangle.Empty;
      // strayed starts true, so the test fails unless the origin check below actually runs.
      bool coveredAtFirst = false, loaded = false, strayed = true;
      string output;
      int code = TestKit.RunMain(typeof(Program),
        new[] { "--url", server.Url + "write", "--claude-bounds", "100,80,900,700" }, f =>
        {
          var web = TestKit.All<WebView2>(f).Single();
          Panel cover = TestKit.All<Panel>(f).Single();
          if (bounds.IsEmpty) { bounds = f.Bounds; coveredAtFirst = cover.Visible; }
          if (web.CoreWebView2 == null || web.CoreWebView2.Document == null || cover.Visible) return;
          loaded = true;
          web.CoreWebView2.Navigate("http://127.0.0.1:1/elsewhere");
          strayed = !web.CoreWebView2.Source.StartsWith(server.Url);
          web.CoreWebView2.PagePostsMessage("close");
        }, out output);
      Assert.Equal(0, code);
      // The four --claude-bounds numbers read as left, top, right, bottom: 900 - 100 gives width
      // 800 and 700 - 80 gives height 620.
      Assert.Equal(new Rectangle(100, 80, 800, 620), bounds);
      Assert.True(coveredAtFirst);
      Assert.True(loaded);
      Assert.False(strayed);
    }
  }

  [Fact]
  public void ClosesWhenThePageAsksToClose()
  {
    TestKit.Home();
    using (var server = new PageServer(path => "<html></html>"))
    {
      string output;
      int code = TestKit.RunMain(typeof(Program), new[] { "--url", server.Url }, f =>
      {
        var web = TestKit.All<WebView2>(f).Single();
        if (web.CoreWebView2 != null) web.CoreWebView2.PageClosesWindow();
      }, out output);
      Assert.Equal(0, code);
    }
  }
}
