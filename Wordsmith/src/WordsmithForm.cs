/*
 * Hosts a WebView2 page in a borderless window that the host app's window owns. It keeps the
 * window covering the host window and directly above it in the z-order. A location-change hook on
 * the host process, a system-wide foreground hook and a 250 ms timer all resync bounds, visibility
 * and stacking. A painted cover hides the web view until the first navigation completes.
 * Navigation stays on the page's origin. The form closes when the page asks, when the host window
 * is destroyed, or when WebView2 setup fails; the hooks are released on close.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// Chromeless host for the Wordsmith WebView2.
//
// The form covers the Claude window and sits just above it in the z-order,
// following its bounds and visibility. It closes when its web view asks to
// close.
internal class WordsmithForm : Form
{
  /// <summary>
  /// WM_APP plus one; handled in WndProc to bring an existing window back.
  /// </summary>
  public const int WM_APP_SHOW = 0x8001; // to an already-created window

  private readonly Uri page;
  private readonly string origin;
  private readonly IntPtr claude;
  /// <summary>
  /// Held in fields so the delegates outlive the native hooks that call them.
  /// </summary>
  private readonly Native.WinEventProc onMove, onForeground;
  private IntPtr moveHook, fgHook;
  /// <summary>
  /// onScreen stays false until Appear runs, so Follow does nothing before the first show.
  /// hiddenByUs is set only when Follow hides the form.
  /// </summary>
  private bool hiddenByUs, onScreen;      // whether we hid the host, or the user did

  private readonly Native.RECT start;     // claude bounds at launch (no hook yet)
  private readonly WebView2 web = new WebView2();
  private readonly Panel cover = new Panel();

  public WordsmithForm(Uri page, IntPtr claude, Native.RECT start)
  {
    this.page = page;
    this.claude = claude;
    this.start = start;
    origin = page.GetLeftPart(UriPartial.Authority) + "/";
    onMove = OnClaudeMoved;
    // Any foreground change may put another window between Claude and us.
    onForeground = (IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time) =>
    {
      KeepJustAboveClaude();
    };

    Text = Program.WindowTitle;
    FormBorderStyle = FormBorderStyle.None;
    StartPosition = FormStartPosition.Manual;
    // Bounds come in physical pixels from the host window, so WinForms must not rescale them.
    AutoScaleMode = AutoScaleMode.None;
    BackColor = Bg;
    Bounds = new Rectangle(start.Left, start.Top,
                           start.Right - start.Left, start.Bottom - start.Top);

    web.Dock = DockStyle.Fill;
    web.DefaultBackgroundColor = Bg;
    Controls.Add(web);

    // Above the web view while it loads.
    cover.Dock = DockStyle.Fill;
    cover.BackColor = Bg;
    cover.Paint += PaintCover;
    Controls.Add(cover);
    // Added after the web view and raised to the front, so it hides the page until Loaded runs.
    cover.BringToFront();

    // Calls Follow four times a second to catch bounds or visibility changes the hooks miss.
    safety.Interval = 250;
    safety.Tick += delegate { Follow(); };
  }

  private readonly Timer safety = new Timer();

  // Tool window: no taskbar button.
  protected override CreateParams CreateParams
  {
    get
    {
      CreateParams cp = base.CreateParams;
      cp.ExStyle |= Native.WS_EX_TOOLWINDOW;
      return cp;
    }
  }

  protected override void OnHandleCreated(EventArgs e)
  {
    base.OnHandleCreated(e);
    // Runs here as well as later, so a recreated handle gets its owner again.
    Own();
  }

  private void Appear()
  {
    onScreen = true;
    // Without a host window, the form is placed at the start rect once and never followed.
    if (claude != IntPtr.Zero) Follow(); else Native.Place(Handle, start);
    KeepJustAboveClaude();
    Activate();
  }

  private void Loaded()
  {
    // Only the first completed navigation hides the cover; later ones return here.
    if (!cover.Visible) return;
    cover.Visible = false;
    web.Focus();
  }

  private static readonly Color Bg = Color.FromArgb(248, 248, 249);
  private static readonly Color Ink3 = Color.FromArgb(130, 130, 136);

  private void PaintCover(object o, PaintEventArgs e)
  {
    // Scales the text with DPI; at 144 DPI the 16-pixel font becomes 24 pixels.
    float s = Native.DpiOf(Handle) / 96f;
    using (Font f = new Font("Segoe UI", 16 * s, GraphicsUnit.Pixel))
      TextRenderer.DrawText(e.Graphics, "Opening Wordsmith.", f, cover.ClientRectangle,
                            Ink3, TextFormatFlags.HorizontalCenter |
                                  TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
  }

  // Sent to bring an existing window back.
  protected override void WndProc(ref Message m)
  {
    if (m.Msg == WM_APP_SHOW)
    {
      // Re-shows, re-owns, resyncs bounds and activates, then returns without default processing
      // of this message.
      if (!Visible) Show();
      hiddenByUs = false;
      Own();
      Follow();
      Activate();
      return;
    }
    base.WndProc(ref m);
  }

  protected override async void OnShown(EventArgs e)
  {
    base.OnShown(e);
    Own();
    Appear();
    if (claude != IntPtr.Zero)
    {
      uint pid;
      Native.GetWindowThreadProcessId(claude, out pid);
      // Limited to the host's process and delivered out of context through this thread's message
      // loop. OnClaudeMoved then narrows it to the host window itself.
      moveHook = Native.SetWinEventHook(Native.EVENT_OBJECT_LOCATIONCHANGE, Native.EVENT_OBJECT_LOCATIONCHANGE,
                                        IntPtr.Zero, onMove, pid, 0, Native.WINEVENT_OUTOFCONTEXT);
      // Process and thread 0 make this hook system-wide, so every foreground change restacks the
      // form.
      fgHook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
                                      IntPtr.Zero, onForeground, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
    }
    safety.Start();

    // Per-user WebView2 data folder.
    string data = System.IO.Path.Combine(
      Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "zalriVia", "wordsmith", "WebView2");
    try
    {
      // A missing runtime sets exit code 2 and any other failure sets 4. Closing ends
      // Application.Run, and Main then returns that code.
      var env = await CoreWebView2Environment.CreateAsync(null, data, new CoreWebView2EnvironmentOptions());
      await web.EnsureCoreWebView2Async(env);
    }
    catch (WebView2RuntimeNotFoundException)
    {
      Program.Code = 2;
      Close();
      return;
    }
    catch (Exception)
    {
      Program.Code = 4;
      Close();
      return;
    }

    CoreWebView2Settings s = web.CoreWebView2.Settings;
    s.AreDevToolsEnabled = false;
    s.AreDefaultContextMenusEnabled = false;
    s.IsStatusBarEnabled = false;
    s.IsZoomControlEnabled = false;
    s.AreBrowserAcceleratorKeysEnabled = false;
    s.IsPasswordAutosaveEnabled = false;
    s.IsGeneralAutofillEnabled = false;

    // Stay on the page's own origin.
    web.CoreWebView2.NavigationStarting += delegate (object o, CoreWebView2NavigationStartingEventArgs a)
    {
      // Cancels any URL outside the origin, so only the page's own server can be loaded.
      if (!a.Uri.StartsWith(origin, StringComparison.OrdinalIgnoreCase)) a.Cancel = true;
    };
    web.CoreWebView2.NewWindowRequested += delegate (object o, CoreWebView2NewWindowRequestedEventArgs a)
    {
      // Marking it handled without supplying a window suppresses popups entirely.
      a.Handled = true;
    };
    web.CoreWebView2.WindowCloseRequested += delegate
    {
      Close();
    };
    web.CoreWebView2.WebMessageReceived += delegate (object o, CoreWebView2WebMessageReceivedEventArgs a)
    {
      if ((a.TryGetWebMessageAsString() ?? "") == "close") Close();
    };
    web.CoreWebView2.NavigationCompleted += delegate
    {
      Loaded();
    };
    // Navigation starts only after all handlers are attached, so the first NavigationCompleted
    // reaches Loaded.
    web.CoreWebView2.Navigate(page.ToString());
  }

  private void OnClaudeMoved(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
  {
    // Location-change events also fire for child objects such as carets; only the host's own
    // window counts.
    if (hwnd == claude && idObject == Native.OBJID_WINDOW) Follow();
  }

  // Claude owns this window, so the two stay ranked together.
  private void Own()
  {
    // Writes the owner only when it differs, to avoid redundant calls.
    if (claude != IntPtr.Zero && Native.GetWindowLongPtr(Handle, Native.GWLP_HWNDPARENT) != claude)
      Native.SetWindowLongPtr(Handle, Native.GWLP_HWNDPARENT, claude);
  }

  // Matches Claude's visible bounds; hides while Claude is hidden.
  private void Follow()
  {
    if (claude == IntPtr.Zero || !onScreen) return;
    if (!Native.IsWindow(claude)) { Close(); return; }    // the process exited
    if (Native.IsIconic(claude)) return;                  // SW_MINIMIZE is not invisibility
    if (!Native.IsWindowVisible(claude))
    {
      // Hides only a visible form. The flag records that this code hid it, so only this code
      // re-shows it.
      if (Visible) { hiddenByUs = true; Hide(); }
      return;
    }
    // On reappearance, the form is shown again and restacked, since hiding lost its place.
    if (hiddenByUs) { hiddenByUs = false; Show(); KeepJustAboveClaude(); }
    Native.RECT cb = Native.VisibleBounds(claude);
    Native.RECT mine;
    Native.GetWindowRect(Handle, out mine);
    // Moves only when the bounds differ, avoiding a SetWindowPos for every event.
    if (!Native.Same(cb, mine)) Native.Place(Handle, cb);
  }

  // Puts this window right below the nearest visible window above Claude that
  // belongs neither to us nor to the toolbar, i.e. directly above Claude.
  private void KeepJustAboveClaude()
  {
    if (claude == IntPtr.Zero || !Visible || !Native.IsWindow(claude)) return;
    uint mePid = (uint)Process.GetCurrentProcess().Id;
    // Walks up the z-order from the host window, skipping this process's windows, hidden windows
    // and toolbar windows.
    IntPtr above = Native.GetWindow(claude, Native.GW_HWNDPREV);
    while (above != IntPtr.Zero)
    {
      uint pid;
      Native.GetWindowThreadProcessId(above, out pid);
      if (pid != mePid && Native.IsWindowVisible(above) && !Native.IsToolbar(above)) break;
      above = Native.GetWindow(above, Native.GW_HWNDPREV);
    }
    // Leaves stacking alone when nothing qualifies above the host window or the window found is
    // topmost.
    if (above == IntPtr.Zero ||
        (Native.GetWindowLongPtr(above, Native.GWL_EXSTYLE).ToInt64() & Native.WS_EX_TOPMOST) != 0) return;
    // Inserting after that window puts this form directly below it, which is just above the host
    // window.
    Native.SetWindowPos(Handle, above, 0, 0, 0, 0,
                        Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
  }

  protected override void OnFormClosed(FormClosedEventArgs e)
  {
    // Stops the timer and releases both hooks before base close, so no callback runs against a
    // closing form.
    safety.Stop();
    if (moveHook != IntPtr.Zero) Native.UnhookWinEvent(moveHook);
    if (fgHook != IntPtr.Zero) Native.UnhookWinEvent(fgHook);
    base.OnFormClosed(e);
  }
}
