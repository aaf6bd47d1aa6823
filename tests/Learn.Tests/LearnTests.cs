/*
 * Checks the Learn window two ways. With an empty app folder, it reports that the page is missing
 * and exits 3. With the shipped app folder, it loads index.html from the learn host with the video
 * name as an escaped fragment, prints what the page posts, and exits 0.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class LearnTests
{
  [Fact]
  public void SaysThePageIsMissingAndExits3()
  {
    TestKit.Home();
    string output;
    int code = TestKit.RunMain(typeof(Program), new[] { "--app-dir", TestKit.Scratch() },
                               f => { if (f.Text == "zalriVia User's Guide") f.Close(); }, out output);
    Assert.Equal(3, code);
    Assert.StartsWith("error: the Learn page is missing", output);
  }

  [Fact]
  public void ShowsTheShippedPageWithTheVideoAndHandsBackTheChoice()
  {
    TestKit.Home();
    string source = null, page = null;
    string output;
    int code = TestKit.RunMain(typeof(Program), new[] { "--video", "first steps", "--app-dir", Path.Combine(TestKit.Out, "learn", "app") }, f =>
    {
      var core = TestKit.All<WebView2>(f).Single().CoreWebView2;
      if (core == null || core.Document == null) return;
      source = core.Source;
      page = core.Document;
      core.PagePostsMessage("open agents");
    }, out output);
    Assert.True(code == 0, output);
    // The space in "first steps" appears as %20 in the fragment.
    Assert.Equal("https://learn.zalrivia.local/index.html#first%20steps", source);
    Assert.Contains("window.learnShow", page);
    Assert.Equal("open agents\n", output);
  }
}
