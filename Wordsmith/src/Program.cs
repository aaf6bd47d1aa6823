/*
 * Validates the page URL, chooses the host app, finds the host window and the starting bounds,
 * then runs the Wordsmith form until it closes. The exit code is Program.Code, which the form may
 * change.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Borderless window hosting the Wordsmith WebView2 over the Claude window.
// It closes when its web view asks to close.

internal static class Program
{
  public const string WindowTitle = "zalriVia Wordsmith";
  /// <summary>
  /// Stays 0 unless the form sets 2 (WebView2 runtime missing) or 4 (other setup failure). Main
  /// also returns 4 directly for a bad URL.
  /// </summary>
  public static int Code = 0;     // main returns this

  [STAThread]
  private static int Main(string[] args)
  {
    // Must come before any window is created so all bounds are physical pixels.
    Native.MakeDpiAware();
    string page = Arg(args, "--url");
    Uri target;
    if (string.IsNullOrEmpty(page) || !Uri.TryCreate(page, UriKind.Absolute, out target) ||
        (target.Host != "127.0.0.1" && target.Host != "localhost")) return 4;
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
    // Must be set before FindClaudeWindow, because Host.Pids reads it to choose which processes to
    // search.
    Host.Codex = string.Equals(Arg(args, "--host"), "codex", StringComparison.OrdinalIgnoreCase);

    Native.RECT claudeBounds;
    bool hinted = ParseBounds(Arg(args, "--claude-bounds"), out claudeBounds);
    IntPtr claude = Native.FindClaudeWindow(hinted ? (Native.RECT?)claudeBounds : null);
    Native.RECT start;
    // Starting bounds come from the live window, else the hint, else a centered default.
    if (claude != IntPtr.Zero) start = Native.VisibleBounds(claude);
    else if (hinted) start = claudeBounds;
    else start = CenteredOnScreen();

    Application.Run(new WordsmithForm(target, claude, start));
    return Code;
  }

  /// <summary>
  /// Accepts "--name value" or "--name=value", case-insensitive, and checks the spaced form first.
  /// A name given as the last argument has no value. Returns null when the name is absent.
  /// </summary>
  private static string Arg(string[] args, string name)
  {
    for (int i = 0; i < args.Length - 1; i++)
      if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
    foreach (string a in args)
      if (a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) return a.Substring(name.Length + 1);
    return null;
  }

  /// <summary>
  /// Expects "left,top,right,bottom". For example, "10, 20, 1290, 880" succeeds. "0,0,150,900"
  /// fails because its width is under 200.
  /// </summary>
  private static bool ParseBounds(string s, out Native.RECT r)
  {
    r = new Native.RECT();
    if (string.IsNullOrEmpty(s)) return false;
    string[] p = s.Split(',');
    int left, top, right, bottom;
    if (p.Length != 4 || !int.TryParse(p[0].Trim(), out left) || !int.TryParse(p[1].Trim(), out top) ||
        !int.TryParse(p[2].Trim(), out right) || !int.TryParse(p[3].Trim(), out bottom) ||
        right - left < 200 || bottom - top < 200) return false;
    r.Left = left; r.Top = top; r.Right = right; r.Bottom = bottom;
    return true;
  }

  /// <summary>
  /// Uses 1280x860 clamped to the primary work area. On a 1920x1040 work area at the origin, this
  /// gives Left 320 and Top 90.
  /// </summary>
  private static Native.RECT CenteredOnScreen()
  {
    System.Drawing.Rectangle wa = Screen.PrimaryScreen.WorkingArea;
    int w = Math.Min(1280, wa.Width), h = Math.Min(860, wa.Height);
    Native.RECT r = new Native.RECT();
    r.Left = wa.Left + (wa.Width - w) / 2; r.Top = wa.Top + (wa.Height - h) / 2;
    r.Right = r.Left + w; r.Bottom = r.Top + h;
    return r;
  }
}
