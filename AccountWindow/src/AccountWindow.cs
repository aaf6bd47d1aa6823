/*
 * Runs a borderless WebView2 window that shows one account page given by --url, placed over the
 * window held in claude and kept there. Main checks the arguments, picks a starting rectangle and
 * runs AccountForm. The exit code is Program.Code, which OnShown changes if WebView2 setup fails.
 * AccountForm starts cloaked, sets the claude window as its owner, then tracks that window through
 * WinEvent hooks and a 250 ms timer, and uncloaks on the first finished navigation or after ten
 * seconds. On link pages, a watched account.json file tells the form that sign-in finished in the
 * browser.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// Holds process-wide state shared with AccountForm: Test and DataDir are set by Main and read by
/// the form, and Code is set by the form and returned by Main.
/// </summary>
static class Program
{
    public const string WindowTitle = "hitGO Account";

    // --test shows the window without taking focus and opens nothing in the browser, only logs it.
    public static bool Test;
    /// <summary>
    /// Value of --data-dir, or null when absent, in which case OnShown uses a folder under
    /// LocalApplicationData for the WebView2 user data.
    /// </summary>
    public static string DataDir;

    // 0 shown, 2 needs the runtime, 4 anything else.
    public static int Code = 0;

    /// <summary>
    /// WinForms and the WebView2 control need a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Called before any form is created or Screen is read.
        Native.MakeDpiAware();

        // Arg accepts both "--url value" and "--url=value". The URL must be absolute http or
        // https, otherwise the process exits with 4 before any window exists; a value with an ftp
        // scheme, for example, fails the scheme test.
        string url = Arg(args, "--url");
        Uri page;
        if (string.IsNullOrEmpty(url) ||
            !Uri.TryCreate(url, UriKind.Absolute, out page) ||
            (page.Scheme != "https" && page.Scheme != "http"))
        {
            return 4;
        }
        // --test is a bare flag, so it is matched anywhere in args rather than through Arg, which
        // expects a value.
        foreach (string a in args)
        {
            if (a == "--test") Test = true;
        }
        DataDir = Arg(args, "--data-dir");

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // The bounds are only a hint: they steer FindClaudeWindow and become the start rectangle
        // if no window is found.
        bool hinted = ParseBounds(Arg(args, "--claude-bounds"), out var claudeBounds);
        // With --host codex (any case), or in test mode, the window search is skipped, claude
        // stays zero and the form never follows or sets an owner.
        bool codex = string.Equals(Arg(args, "--host"), "codex", StringComparison.OrdinalIgnoreCase);

        IntPtr claude = (Test || codex)
            ? IntPtr.Zero
            : Native.FindClaudeWindow(hinted ? (Native.RECT?)claudeBounds : null);

        // Why the account window sits where it does, so a field report shows what happened.
        Log(codex
            ? "host: codex, the toolbar holds this window"
            : claude != IntPtr.Zero
                ? "host: following Claude's window"
                : hinted
                    ? "host: no Claude window at the toolbar's bounds; staying on them"
                    : "host: no Claude window");

        // Where the account window goes when the host doesn't place it: over Claude's window when
        // there is one, else centred on the monitor. Following takes over as soon as Claude moves.
        Native.RECT start;
        // Order of preference: the found window's rectangle, then the hinted bounds, then a
        // centred default.
        if (claude != IntPtr.Zero) start = Native.VisibleBounds(claude);
        else if (hinted) start = claudeBounds;
        else start = CenteredOnScreen();

        // Run blocks until the form closes; Code may have been set to 2 or 4 by OnShown in the
        // meantime.
        Application.Run(new AccountForm(page, claude, start));
        return Code;
    }

    /// <summary>
    /// Appends one timestamped line to account-window.log under LOCALAPPDATA, or under the current
    /// directory if that variable is unset, creating the folder on every call. Any failure is
    /// swallowed so logging can never stop the window.
    /// </summary>
    public static void Log(string line)
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetEnvironmentVariable("LOCALAPPDATA") ?? ".", "hitGO", "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "account-window.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// Looks first for the name as its own argument followed by a value, then for name=value. The
    /// match ignores case and the first hit wins. The first loop stops one short of the end so
    /// args[i + 1] always exists, and a trailing "--url" with no value falls through to null.
    /// </summary>
    static string Arg(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        }
        foreach (string a in args)
        {
            if (a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                return a.Substring(name.Length + 1);
        }
        return null;
    }

    // "left,top,right,bottom". Refuses anything smaller than 200 by 200, so a bad argument is ignored.
    static bool ParseBounds(string s, out Native.RECT r)
    {
        // Spaces around the numbers are trimmed. "0,0,1280,860" gives a 1280 by 860 rectangle and
        // true; "0,0,150,900" fails the width test and returns false with r left at its default.
        r = default(Native.RECT);
        if (string.IsNullOrEmpty(s)) return false;
        string[] parts = s.Split(',');
        if (parts.Length != 4) return false;
        int left, top, right, bottom;
        if (!int.TryParse(parts[0].Trim(), out left) || !int.TryParse(parts[1].Trim(), out top) ||
            !int.TryParse(parts[2].Trim(), out right) || !int.TryParse(parts[3].Trim(), out bottom))
            return false;
        if (right - left < 200 || bottom - top < 200) return false;
        r.Left = left; r.Top = top; r.Right = right; r.Bottom = bottom;
        return true;
    }

    /// <summary>
    /// Uses the primary screen's working area and caps the size at 1280 by 860. On a 1920 by 1040
    /// working area at 0,0 that gives left 320, top 90, right 1600 and bottom 950.
    /// </summary>
    static Native.RECT CenteredOnScreen()
    {
        Rectangle work = Screen.PrimaryScreen.WorkingArea;
        int w = Math.Min(1280, work.Width), h = Math.Min(860, work.Height);
        Native.RECT r = new Native.RECT();
        r.Left = work.Left + (work.Width - w) / 2;
        r.Top = work.Top + (work.Height - h) / 2;
        r.Right = r.Left + w;
        r.Bottom = r.Top + h;
        return r;
    }
}

/// <summary>
/// The form's lifecycle runs from the constructor to OnHandleCreated (cloak and set the owner),
/// then OnShown (hooks, timers, WebView2 setup, first navigation). After that, events drive it
/// until OnFormClosed releases the hooks, timers and watcher.
/// </summary>
class AccountForm : Form
{
    /// <summary>
    /// WndProc handles this message by showing the window, refreshing its owner and position and,
    /// outside test mode, activating it.
    /// </summary>
    public const int WM_APP_SHOW = 0x8001;   // asks the window to show itself

    static readonly Color Bg = Color.FromArgb(0xF0, 0xF0, 0xF2);

    readonly Uri page;
    /// <summary>
    /// Scheme and authority of page followed by a slash. It is the prefix test in Allowed and the
    /// value put into BrowserOption.
    /// </summary>
    readonly string origin;
    readonly IntPtr claude;
    readonly WebView2 web = new WebView2();
    readonly Timer safety = new Timer();
    readonly Timer reveal = new Timer();
    /// <summary>
    /// The hook delegates are kept in fields so the garbage collector does not reclaim them while
    /// native code still holds the callbacks registered in OnShown.
    /// </summary>
    readonly Native.WinEventProc onMove;
    readonly Native.WinEventProc onForeground;
    /// <summary>
    /// True when the page path starts with /link/, compared case-sensitively. Only then are the
    /// browser sign-in option, the waiting page and the account.json watch used.
    /// </summary>
    readonly bool linking;
    FileSystemWatcher accountWatch;
    IntPtr moveHook, fgHook;
    /// <summary>
    /// hiddenByUs marks a Hide done by Follow, so that only that hide is undone later. cloaked
    /// tells Uncloak whether there is anything left to reveal. inBrowser is true while the waiting
    /// note stands in for a browser sign-in.
    /// </summary>
    bool hiddenByUs, cloaked, inBrowser;

    // A Close button fixed at the top right of every page, and Escape to close.
    const string Chrome =
@"(function () {
  if (window.top !== window || window.__hitgoClose) return; window.__hitgoClose = true;
  function close() { try { window.chrome.webview.postMessage('close'); } catch (e) {} }
  document.addEventListener('keydown', function (e) { if (e.key === 'Escape') { e.preventDefault(); close(); } }, true);
  function add() {
    if (document.getElementById('hitgo-close')) return;
    // Styled through element.style, not a <style> sheet: pages with a strict content policy (Stripe's
    // checkout) block added style sheets but allow this. The sheet is only for the portal's header room.
    try {
      var st = document.createElement('style');
      st.textContent = '@media (max-width:1180px){header nav{margin-right:128px}}';
      document.head.appendChild(st);
    } catch (e) {}
    var b = document.createElement('button');
    b.id = 'hitgo-close'; b.type = 'button'; b.setAttribute('aria-label', 'Close');
    var css = {position: 'fixed', top: '20px', right: '24px', 'z-index': '2147483647', width: '104px', height: '38px',
      display: 'flex', 'align-items': 'center', gap: '9px', padding: '0 0 0 18px', 'box-sizing': 'border-box',
      border: '1px solid #cdcdd2', 'border-radius': '6px', background: '#fdfdfd', color: '#1c1c1e',
      font: '600 14px ""Segoe UI Semibold"", ""Segoe UI"", sans-serif', cursor: 'pointer', 'box-shadow': 'none',
      margin: '0', 'line-height': '1', 'text-transform': 'none', 'letter-spacing': '0', left: 'auto', bottom: 'auto'};
    for (var k in css) b.style.setProperty(k, css[k], 'important');
    var NS = 'http://www.w3.org/2000/svg';
    var svg = document.createElementNS(NS, 'svg');
    svg.setAttribute('width', '12'); svg.setAttribute('height', '12'); svg.setAttribute('viewBox', '0 0 12 12');
    svg.style.setProperty('flex', 'none', 'important');
    var path = document.createElementNS(NS, 'path');
    path.setAttribute('d', 'M1 1L11 11M1 11L11 1'); path.setAttribute('stroke', '#1c1c1e');
    path.setAttribute('stroke-width', '1.6'); path.setAttribute('stroke-linecap', 'round');
    svg.appendChild(path);
    b.appendChild(svg);
    b.appendChild(document.createTextNode('Close'));
    function fill(c) { b.style.setProperty('background', c, 'important'); }
    b.addEventListener('mouseenter', function () { fill('#f0f0f2'); });
    b.addEventListener('mouseleave', function () { fill('#fdfdfd'); });
    b.addEventListener('mousedown', function () { fill('#e2e2e4'); });
    b.addEventListener('click', close);
    document.body.appendChild(b);
  }
  if (document.body) add(); else document.addEventListener('DOMContentLoaded', add);
})();";

    // Offered only where the hitGO password is asked for. The WebView2 here has autofill off and can't
    // reach this machine's saved logins, so the honest answer is the browser, which can.
    const string BrowserOption =
@"(function () {
  if (window.top !== window || location.origin + '/' !== ORIGIN || location.pathname !== '/login') return;
  function add() {
    if (document.getElementById('hitgo-browser')) return;
    var card = document.querySelector('.card'); if (!card) return;
    var p = document.createElement('p');
    p.id = 'hitgo-browser'; p.className = 'muted';
    p.appendChild(document.createTextNode('Use a password manager? '));
    var a = document.createElement('a');
    a.href = '#'; a.textContent = 'Sign in in your browser';
    a.addEventListener('click', function (e) { e.preventDefault(); try { window.chrome.webview.postMessage('browser'); } catch (x) {} });
    p.appendChild(a);
    p.appendChild(document.createTextNode(' and it can fill in your password.'));
    card.parentNode.insertBefore(p, card.nextSibling);
  }
  if (document.body) add(); else document.addEventListener('DOMContentLoaded', add);
})();";

    // Matches the toolbar's own styling, so a failure here looks like part of us, not a crash.
    const string Note =
@"<!doctype html><html><head><meta charset='utf-8'><style>
body{margin:0;background:#f0f0f2;color:#1c1c1e;font:16px 'Segoe UI',sans-serif}
main{max-width:560px;margin:120px auto 0;padding:0 24px}
h1{font:600 28px 'Segoe UI Semibold','Segoe UI',sans-serif;margin:0 0 16px}
p{line-height:1.5;margin:0 0 14px}.muted{color:#5f5f66;font-size:15px}a{color:#1a5fd0}
</style></head><body><main>BODY</main></body></html>";

    /// <summary>
    /// Put in place of BODY in Note. Its link posts 'here', and the message handler answers that by
    /// loading page inside the window again.
    /// </summary>
    const string Waiting =
@"<h1>Finish signing in in your browser</h1>
<p>We opened hitGO in your web browser, where your password manager can fill in your password. Sign in there, then press GO! on the page that follows.</p>
<p>Leave this window open. It will know when you're done.</p>
<p class='muted'><a href='#' onclick=""window.chrome.webview.postMessage('here');return false"">Sign in here instead</a></p>";

    /// <summary>
    /// Shown by LinkedInBrowser once account.json changes during a browser sign-in.
    /// </summary>
    const string Done =
@"<h1>You're signed in</h1>
<p>This computer is linked to your hitGO account.</p>";

    /// <summary>
    /// Only sets up state and handlers; nothing native happens until the handle exists.
    /// AutoScaleMode is off, so WinForms does not rescale the start rectangle.
    /// </summary>
    public AccountForm(Uri page, IntPtr claude, Native.RECT start)
    {
        this.page = page;
        this.claude = claude;
        origin = page.GetLeftPart(UriPartial.Authority) + "/";
        linking = page.AbsolutePath.StartsWith("/link/", StringComparison.Ordinal);

        Text = Program.WindowTitle;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Bg;
        KeyPreview = true;

        // RECT holds edges while Rectangle wants a size, so a start of 320,90,1600,950 becomes
        // position 320,90 with size 1280 by 860.
        Bounds = new Rectangle(start.Left, start.Top, start.Right - start.Left, start.Bottom - start.Top);

        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = Bg;
        Controls.Add(web);

        // Both hook callbacks are bound once here. The foreground callback ignores its arguments
        // and only restacks.
        onMove = OnClaudeMoved;
        onForeground = (h, e, hwnd, obj, child, thr, t) => KeepJustAboveClaude();
        safety.Interval = 250;                    // cross-process repaints are not always notified
        safety.Tick += (s, e) => Follow();
        reveal.Interval = 10000;                  // never leave a cloaked window behind
        reveal.Tick += (s, e) => Uncloak();
    }

    protected override bool ShowWithoutActivation { get { return Program.Test; } }

    protected override CreateParams CreateParams
    {
        get
        {
            CreateParams p = base.CreateParams;
            // WS_EX_TOOLWINDOW keeps the window off the taskbar and out of Alt+Tab.
            p.ExStyle |= Native.WS_EX_TOOLWINDOW;
            return p;
        }
    }

    /// <summary>
    /// Cloaks before the first show, so the blank WebView and the move into place are not seen. The
    /// result goes into cloaked, since Uncloak skips its work when cloaking did not take. The
    /// window then snaps to the claude window's current bounds, which may have changed since Main
    /// read them.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        cloaked = Native.Cloak(Handle, true);
        Own();
        if (claude != IntPtr.Zero) Native.Place(Handle, Native.VisibleBounds(claude));
    }

    /// <summary>
    /// Reached from the first NavigationCompleted or from the ten-second reveal timer, whichever
    /// comes first. Stopping the timer and clearing cloaked make any later call do nothing.
    /// </summary>
    void Uncloak()
    {
        reveal.Stop();
        if (!cloaked) return;
        cloaked = false;
        Native.Cloak(Handle, false);
        if (!Program.Test)
        {
            Activate();
            web.Focus();
        }
    }

    protected override void WndProc(ref Message m)
    {
        // Clears hiddenByUs because the window is now shown on request rather than restored by
        // Follow.
        if (m.Msg == WM_APP_SHOW)
        {
            if (!Visible) Show();
            hiddenByUs = false;
            Own();
            Follow();
            if (!Program.Test) { Activate(); web.Focus(); }
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// With KeyPreview on, this catches Escape when it reaches WinForms. Escape pressed inside a
    /// page is handled by the injected script instead.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); return; }
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Being async void, nothing above can catch its exceptions, so WebView2 setup failures are
    /// caught here. A missing runtime becomes exit code 2 and anything else becomes 4, and the
    /// window closes in both cases.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);

        Own();
        if (claude != IntPtr.Zero)
        {
            // The move hook is limited to the claude window's process and runs out of context, so
            // callbacks come through this thread's message loop. OnClaudeMoved then narrows them
            // to that exact window. The foreground hook covers every process, because any app
            // coming forward can change the stacking.
            uint claudePid;
            Native.GetWindowThreadProcessId(claude, out claudePid);
            moveHook = Native.SetWinEventHook(Native.EVENT_OBJECT_LOCATIONCHANGE, Native.EVENT_OBJECT_LOCATIONCHANGE,
                IntPtr.Zero, onMove, claudePid, 0, Native.WINEVENT_OUTOFCONTEXT);
            fgHook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND,
                IntPtr.Zero, onForeground, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
            safety.Start();
        }
        // Started in every case, including test and codex runs, so the window is revealed even if
        // navigation never completes.
        reveal.Start();

        try
        {
            // Each data folder is a separate WebView2 profile with its own cookies and sign-in
            // state.
            string dataDir = Program.DataDir ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "hitGO", "account", "WebView2");

            CoreWebView2Environment env = await CoreWebView2Environment
                .CreateAsync(null, dataDir, new CoreWebView2EnvironmentOptions());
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

        // Settings are applied before the first Navigate so the first page already runs with them.
        CoreWebView2Settings s = web.CoreWebView2.Settings;
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsPasswordAutosaveEnabled = false;     // this window never saves or suggests hitGO logins
        s.IsGeneralAutofillEnabled = false;      // nor any other form's entries
        // Appends a token to the normal user agent rather than replacing it.
        s.UserAgent = s.UserAgent + " hitGO-Toolbar/1";

        // Scripts added this way run in each later document before its own scripts, which is why
        // they are registered before Navigate.
        await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(Chrome);
        if (linking)
        {
            // ORIGIN is replaced with the quoted origin with apostrophes removed, so the value
            // cannot end the JavaScript string early. The script compares it with location.origin
            // plus a slash and acts only on /login.
            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                BrowserOption.Replace("ORIGIN", "'" + origin.Replace("'", "") + "'"));
            // Watch for the account being linked, whichever page or browser did it.
            WatchForLink();
        }

        // A navigation that Allowed rejects is cancelled and handed to the default browser.
        // Pop-ups never open a second WebView window and go out the same way.
        web.CoreWebView2.NavigationStarting += (o, a) =>
        {
            if (Allowed(a.Uri)) return;
            a.Cancel = true;
            OpenOutside(a.Uri);
        };
        web.CoreWebView2.NewWindowRequested += (o, a) =>
        {
            a.Handled = true;
            OpenOutside(a.Uri);
        };
        // Uncloak runs after a completed navigation whether it succeeded or not, so an error page
        // is still revealed. Failures are logged with the current source.
        web.CoreWebView2.NavigationCompleted += (o, a) =>
        {
            if (!a.IsSuccess) Program.Log("page failed: " + a.WebErrorStatus + " " + web.Source);
            Uncloak();
        };
        web.CoreWebView2.WindowCloseRequested += (o, a) => Close();
        // Messages come from the injected scripts: 'close' from the Close button or Escape,
        // 'browser' from the sign-in link, 'here' from the waiting page. 'browser' and 'here' are
        // ignored outside link pages. A non-string message makes TryGetWebMessageAsString throw,
        // which leaves message null, so the raw JSON is logged instead.
        web.CoreWebView2.WebMessageReceived += (o, a) =>
        {
            string message = null;
            try { message = a.TryGetWebMessageAsString(); } catch { }
            Program.Log("message " + (message ?? a.WebMessageAsJson));
            if (message == "close") { Close(); return; }
            if (message == "browser" && linking)
            {
                // Set before the waiting note is shown so that a later account.json change
                // switches to the done note. 'here' clears it, so a change while the page is back
                // in the window does nothing.
                inBrowser = true;
                OpenOutside(page.AbsoluteUri);
                web.CoreWebView2.NavigateToString(Note.Replace("BODY", Waiting));
                return;
            }
            if (message == "here" && linking)
            {
                inBrowser = false;
                web.CoreWebView2.Navigate(page.ToString());
            }
        };
        web.CoreWebView2.Navigate(page.ToString());
    }

    // The account correspondence file is the one signal that doesn't depend on this window or on the
    // browser agreeing to send anything back.
    void WatchForLink()
    {
        // Creates the folder first because FileSystemWatcher needs an existing directory. Created,
        // changed and renamed events all count, and each is moved to the UI thread with
        // BeginInvoke because watcher events arrive on another thread. If setup fails, the failure
        // is logged and the done note is never shown.
        try
        {
            string dir = Path.Combine(
                Environment.GetEnvironmentVariable("APPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "zalriVia");
            Directory.CreateDirectory(dir);
            accountWatch = new FileSystemWatcher(dir, "account.json");
            accountWatch.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
            FileSystemEventHandler ping = (o, a) => BeginInvoke(new Action(LinkedInBrowser));
            accountWatch.Created += ping;
            accountWatch.Changed += ping;
            accountWatch.Renamed += (o, a) => BeginInvoke(new Action(LinkedInBrowser));
            accountWatch.EnableRaisingEvents = true;
        }
        catch (Exception e) { Program.Log("can't watch account.json: " + e.Message); }
    }

    /// <summary>
    /// Acts only while the waiting note is up. Clearing inBrowser first means the several events
    /// one save can raise produce a single done page. The IsDisposed and null checks cover events
    /// that arrive after closing or before WebView2 is ready.
    /// </summary>
    void LinkedInBrowser()
    {
        if (!inBrowser || IsDisposed || web.CoreWebView2 == null) return;
        inBrowser = false;
        Program.Log("linked in the browser");
        web.CoreWebView2.NavigateToString(Note.Replace("BODY", Done));
    }

    // On hitGO, and on the hosts for their own sign-in and payment pages. Everything else goes out.
    bool Allowed(string url)
    {
        // Because origin ends in a slash, a host that only shares the same leading text does not
        // pass this prefix test. about: and data: URLs also stay inside.
        if (url.StartsWith(origin, StringComparison.OrdinalIgnoreCase)) return true;
        if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)) return true;

        Uri u;
        // Beyond those, only https URLs pass, and only on the listed payment host or its
        // subdomains.
        if (!Uri.TryCreate(url, UriKind.Absolute, out u) || u.Scheme != "https") return false;

        string host = u.Host.ToLowerInvariant();
        return host == "stripe.com" || host.EndsWith(".stripe.com") || host.EndsWith(".stripe.network");
    }

    /// <summary>
    /// Only http, https and mailto leave the window; any other scheme, or text that is not an
    /// absolute URI, is dropped without notice. Test mode logs instead of launching, and a failed
    /// launch is ignored.
    /// </summary>
    static void OpenOutside(string url)
    {
        Uri u;
        if (!Uri.TryCreate(url, UriKind.Absolute, out u) ||
            (u.Scheme != "https" && u.Scheme != "http" && u.Scheme != "mailto")) return;
        if (Program.Test) { Program.Log("test: would open in the browser " + u.AbsoluteUri); return; }
        try
        {
            // UseShellExecute hands the URL to the default handler for its scheme; Mono reaches that
            // handler only as xdg-open by name.
            Process.Start(Type.GetType("Mono.Runtime") != null ? new ProcessStartInfo("xdg-open", u.AbsoluteUri)
                                                               : new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Location changes fire for many objects in that process. Only a change to the claude window
    /// itself, as a whole window, leads to Follow.
    /// </summary>
    void OnClaudeMoved(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        if (hwnd == claude && idObject == Native.OBJID_WINDOW) Follow();
    }

    // Owned by Claude rather than parented, so it sits above Claude while never dragging with it.
    void Own()
    {
        // Reads the current owner first so it is rewritten only when it differs. Own runs from
        // OnHandleCreated, OnShown and WndProc.
        if (claude != IntPtr.Zero && Native.GetWindowLongPtr(Handle, Native.GWLP_HWNDPARENT) != claude)
            Native.SetWindowLongPtr(Handle, Native.GWLP_HWNDPARENT, claude);
    }

    /// <summary>
    /// Called by the move hook, the 250 ms timer and WndProc to mirror the claude window's state
    /// and bounds.
    /// </summary>
    void Follow()
    {
        if (claude == IntPtr.Zero) return;

        if (!Native.IsWindow(claude)) { Close(); return; }          // Claude went away: so do we

        if (Native.IsIconic(claude)) return;                        // minimized: our owner hides us

        if (!Native.IsWindowVisible(claude))
        {
            if (Visible) { hiddenByUs = true; Hide(); }
            return;
        }
        // Only a hide done here is undone here, so a window hidden for another reason stays
        // hidden.
        if (hiddenByUs)
        {
            hiddenByUs = false;
            Show();
            KeepJustAboveClaude();
        }

        // Place runs only when the rectangles differ, so the timer does no work while both windows
        // stand still.
        Native.RECT cr = Native.VisibleBounds(claude);
        Native.RECT mr;
        Native.GetWindowRect(Handle, out mr);
        if (!Native.Same(cr, mr)) Native.Place(Handle, cr);
    }

    // Slots in just below the first visible window of another process stacked above Claude, unless
    // that window is topmost. Read live on every call.
    void KeepJustAboveClaude()
    {
        // Walks up the z-order from the claude window, skipping this process's windows, invisible
        // ones and any that IsToolbar accepts. Inserting after the first window left puts this one
        // directly below it. This keeps it above the claude window and under whatever really
        // covers that window. The SWP flags leave position, size, activation and owner order
        // unchanged.
        if (claude == IntPtr.Zero || !Visible || !Native.IsWindow(claude)) return;

        uint ours = (uint)Process.GetCurrentProcess().Id;
        IntPtr above = Native.GetWindow(claude, Native.GW_HWNDPREV);
        while (above != IntPtr.Zero)
        {
            uint pid;
            Native.GetWindowThreadProcessId(above, out pid);
            if (pid != ours && Native.IsWindowVisible(above) && !Native.IsToolbar(above)) break;
            above = Native.GetWindow(above, Native.GW_HWNDPREV);
        }
        if (above == IntPtr.Zero) return;                            // Claude is not stacked yet; next time
        if ((Native.GetWindowLongPtr(above, Native.GWL_EXSTYLE).ToInt64() & Native.WS_EX_TOPMOST) != 0) return;

        Native.SetWindowPos(Handle, above, 0, 0, 0, 0,
            Native.SWP_NOMOVE | Native.SWP_NOSIZE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
    }

    /// <summary>
    /// Releases what OnShown and WatchForLink set up. The hooks are removed only when they were
    /// installed, since they are not set when claude is zero.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        safety.Stop();
        reveal.Stop();
        if (accountWatch != null) accountWatch.Dispose();
        if (moveHook != IntPtr.Zero) Native.UnhookWinEvent(moveHook);
        if (fgHook != IntPtr.Zero) Native.UnhookWinEvent(fgHook);
        base.OnFormClosed(e);
    }
}
