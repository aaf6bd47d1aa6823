/*
 * Runs the tools window's Main against a local PageServer. An address that is not loopback is
 * refused with exit 4 and one line. Once the window is fully opaque, it denies a microphone
 * request and prints closed once on a close message. A close while /api/busy reports true hides
 * the window without disposing it until the endpoint reports idle.
 */
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class ToolsWindowTests
{
  [Fact]
  public void RefusesWithOneLineWhenThereIsNoLoopbackPage()
  {
    string output;
    Assert.Equal(4, TestKit.RunMain(typeof(Program), new[] { "--url", "https://example.com/" }, null, out output));
    Assert.Equal("error: no page to show\n", output);
  }

  [Fact]
  public void RevealsOnLoadDeniesPermissionsAndPrintsClosedOnce()
  {
    TestKit.Home();
    using (var server = new PageServer(path => path == "/api/busy" ? "{\"busy\": false}" : "<html>tools</html>"))
    {
      string title = null;
      CoreWebView2PermissionState answer = CoreWebView2PermissionState.Default;
      string output;
      int code = TestKit.RunMain(typeof(Program), new[] { "--url", server.Url + "tool", "--title", "zalriVia My Life" }, f =>
      {
        title = f.Text;
        var core = TestKit.All<WebView2>(f).Single().CoreWebView2;
        // An opacity below 1 means the page has not yet been revealed, so the test waits for a
        // later call.
        if (core == null || f.Opacity < 1) return;
        answer = core.PageRequestsPermission(CoreWebView2PermissionKind.Microphone);
        core.PagePostsMessage("close");
      }, out output);
      Assert.Equal(0, code);
      Assert.Equal("zalriVia My Life", title);
      Assert.Equal(CoreWebView2PermissionState.Deny, answer);
      Assert.Equal("closed\n", output);
    }
  }

  [Fact]
  public void ClosingWhileTheServerIsBusyParksUntilItIsIdle()
  {
    TestKit.Home();
    bool busy = true;
    using (var server = new PageServer(path => path == "/api/busy" ? "{\"busy\": " + (busy ? "true" : "false") + "}" : "<html>tools</html>"))
    {
      bool asked = false, parked = false;
      string output;
      int code = TestKit.RunMain(typeof(Program), new[] { "--url", server.Url }, f =>
      {
        if (f.Opacity < 1) return;
        // busy is cleared only after parked is read, so the window's next poll of /api/busy lets
        // the parked close finish.
        if (!asked) { asked = true; f.Close(); parked = !f.IsDisposed && !f.Visible; busy = false; }
      }, out output);
      Assert.Equal(0, code);
      Assert.True(parked);
      // The window must have asked the busy endpoint before it closed.
      Assert.Contains("/api/busy", server.Asked);
      Assert.Equal("closed\n", output);
    }
  }
}
