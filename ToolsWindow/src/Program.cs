using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal static class Program
{
    /// <summary>
    /// Only the two exact, case-sensitive titles checked in Main can replace this default; any
    /// other --title value is ignored.
    /// </summary>
    public static string WindowTitle = "zalriVia Tools";
    /// <summary>
    /// Printed by Main after the message loop ends; ToolsForm replaces it with an error text when
    /// WebView2 setup fails.
    /// </summary>
    public static string Result = "closed";
    /// <summary>
    /// Exit code: 0 by default, 2 when the WebView2 runtime is missing, 4 for other setup errors.
    /// Main also returns 4 directly, before any window exists, when the URL is rejected.
    /// </summary>
    public static int Code = 0;

    [STAThread]
    static int Main(string[] args)
    {
        // Runs before any window exists, so bounds read from other windows and bounds set on this
        // form use the same pixel units.
        Native.MakeDpiAware();

        string url = Arg(args, "--url");
        string title = Arg(args, "--title");
        if (title == "zalriVia My Agents setup" || title == "zalriVia My Life") WindowTitle = title;
        Uri uri;
        // A missing, relative or non-loopback URL ends the process with code 4 and no window is
        // shown.
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Host != "127.0.0.1" && uri.Host != "localhost"))
        {
            Say("error: no page to show");
            return 4;
        }

        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

        // Must be set before FindClaudeWindow, because Host.Pids reads Host.Codex to pick which
        // process name to search for.
        Host.Codex = string.Equals(Arg(args, "--host"), "codex", StringComparison.OrdinalIgnoreCase) || Host.FileSaysCodex();
        // Bounds passed by the launcher pick the matching Claude window and
        // serve as the start position when no window is found.
        Native.RECT hint;
        bool hasHint = ParseBounds(Arg(args, "--claude-bounds"), out hint);
        // With a hint, only a window within 2 px of it is accepted. A hint that matches nothing
        // gives IntPtr.Zero, so the form tracks nothing and simply sits at the hint.
        IntPtr claude = Native.FindClaudeWindow(hasHint ? (Native.RECT?)hint : null);
        Native.RECT start;
        if (claude != IntPtr.Zero) start = Native.VisibleBounds(claude);
        else if (hasHint) start = hint;
        else start = CenteredOnScreen();

        // Blocks until the form closes for good; hiding a parked form does not end the loop.
        System.Windows.Forms.Application.Run(new ToolsForm(uri, claude, start));
        Say(Result);
        return Code;
    }

    public static void Say(string line)
    {
        // Write failures, such as a closed standard output, are swallowed so reporting never
        // throws.
        try { Console.Out.WriteLine(line); Console.Out.Flush(); } catch { }
    }

    /// <summary>
    /// Accepts "--name value" or "--name=value", case-insensitively, and searches the separate form
    /// first. The loop stops one short of the end, so a trailing flag with no value falls through
    /// to the "=" search and then to null.
    /// </summary>
    static string Arg(string[] args, string name)
    {
        for (int i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        foreach (string a in args)
            if (a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) return a.Substring(name.Length + 1);
        return null;
    }

    static bool ParseBounds(string s, out Native.RECT r)
    {
        r = new Native.RECT();
        if (string.IsNullOrEmpty(s)) return false;
        string[] p = s.Split(',');
        int left, top, right, bottom;
        // Expects "left,top,right,bottom". For example, "100,50,1300,900" is 1200x850 and
        // accepted, but "0,0,150,900" fails the 200 px minimum width. On failure r stays all zero.
        if (p.Length != 4 || !int.TryParse(p[0].Trim(), out left) || !int.TryParse(p[1].Trim(), out top) ||
            !int.TryParse(p[2].Trim(), out right) || !int.TryParse(p[3].Trim(), out bottom) || right - left < 200 || bottom - top < 200) return false;
        r.Left = left; r.Top = top; r.Right = right; r.Bottom = bottom;
        return true;
    }

    static Native.RECT CenteredOnScreen()
    {
        System.Drawing.Rectangle wa = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
        // Caps the size at 1280x860. On a 1920x1040 work area at 0,0, the window spans 320,90 to
        // 1600,950.
        int w = Math.Min(1280, wa.Width), h = Math.Min(860, wa.Height);
        Native.RECT r = new Native.RECT();
        r.Left = wa.Left + (wa.Width - w) / 2;
        r.Top = wa.Top + (wa.Height - h) / 2;
        r.Right = r.Left + w; r.Bottom = r.Top + h;
        return r;
    }
}

// Borderless WebView2 panel that follows the host desktop app's window.
internal class ToolsForm : System.Windows.Forms.Form
{
    /// <summary>
    /// WM_APP is 0x8000, so this is WM_APP+1; WndProc treats it as a request to bring the window
    /// back even after parking.
    /// </summary>
    public const int WM_APP_SHOW = 0x8001;

    readonly WebView2 web = new WebView2();
    readonly Uri page;
    /// <summary>
    /// Scheme, host and port followed by "/". It serves as the allowed navigation prefix and as the
    /// base for the api/busy query.
    /// </summary>
    readonly string origin;
    readonly IntPtr claude;
    readonly System.Windows.Forms.Timer safety = new System.Windows.Forms.Timer();
    readonly System.Windows.Forms.Timer idle = new System.Windows.Forms.Timer();
    readonly System.Windows.Forms.Timer reveal = new System.Windows.Forms.Timer();
    // Light gray base so the window shows no blank white while the page loads.
    static readonly System.Drawing.Color Bg = System.Drawing.Color.FromArgb(243, 243, 243);
    /// <summary>
    /// Kept in fields so the delegates passed to SetWinEventHook stay reachable for as long as the
    /// native hooks can call them.
    /// </summary>
    readonly Native.WinEventProc onMove;
    readonly Native.WinEventProc onForeground;
    IntPtr moveHook, fgHook;
    /// <summary>
    /// Set when Follow hides the form because the tracked window went hidden, so Follow can show it
    /// again when that window returns.
    /// </summary>
    bool hiddenWithClaude;
    bool parked;       // user closed the window while its job still runs
    bool reallyClose;  // closing for good, no parking

    public ToolsForm(Uri page, IntPtr claude, Native.RECT start)
    {
        this.page = page;
        this.claude = claude;
        origin = page.GetLeftPart(UriPartial.Authority) + "/";

        Text = Program.WindowTitle;
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
        StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.None; // bounds stay in desktop pixels
        BackColor = Bg;
        // Stays invisible until Reveal raises it to 1, after the first navigation completes or the
        // 8 s reveal timer fires.
        Opacity = 0;
        Bounds = new System.Drawing.Rectangle(start.Left, start.Top, start.Right - start.Left, start.Bottom - start.Top);

        web.Dock = System.Windows.Forms.DockStyle.Fill;
        web.DefaultBackgroundColor = Bg; // seeding for any blank instant
        Controls.Add(web);

        onMove = OnClaudeMoved;
        // Ignores its arguments, so any foreground change on the desktop re-stacks the form.
        onForeground = delegate { KeepJustAboveClaude(); };   // tracks clicking around Claude's own windows

        // Polls Follow in addition to the location hook; this polling is what notices the tracked
        // window being hidden, shown again, or destroyed.
        safety.Interval = 250;
        safety.Tick += delegate { Follow(); };

        // If the first page does not finish loading soon, show the window anyway.
        reveal.Interval = 8000;
        reveal.Tick += delegate { Reveal(); };

        idle.Interval = 2000;
        // Runs only while parked. Every 2 s it asks the server, and it closes for real once no job
        // is reported; an unreachable server also counts as idle.
        idle.Tick += delegate { if (!Busy()) { idle.Stop(); reallyClose = true; Close(); } };
    }

    protected override System.Windows.Forms.CreateParams CreateParams
    {
        // The tool-window style keeps the form off the taskbar and out of Alt+Tab.
        get { System.Windows.Forms.CreateParams cp = base.CreateParams; cp.ExStyle |= Native.WS_EX_TOOLWINDOW; return cp; }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Own();
        // Snaps to the tracked window's bounds as soon as the handle exists, before the form is
        // first shown.
        if (claude != IntPtr.Zero) Native.Place(Handle, Native.VisibleBounds(claude));
    }

    // True while the local tools server reports a job still running.
    bool Busy()
    {
        try
        {
            // Runs synchronously on the UI thread and can block it for up to the 1500 ms timeout.
            // Any failure counts as not busy. The text test drops spaces, so both "busy": true and
            // "busy":true match.
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(origin + "api/busy");
            q.Proxy = null; q.Timeout = 1500;
            using (WebResponse r = q.GetResponse())
            using (StreamReader sr = new StreamReader(r.GetResponseStream()))
                return sr.ReadToEnd().Replace(" ", "").Contains("\"busy\":true");
        }
        catch { return false; }
    }

    protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
    {
        // Any close while a job runs parks the window instead: the close is cancelled, the form is
        // hidden, and the process keeps running while idle polls. This covers the close message
        // from the page, WindowCloseRequested, and Follow losing the tracked window. A Windows
        // shutdown is never held back, and reallyClose skips the check.
        if (!reallyClose && e.CloseReason != System.Windows.Forms.CloseReason.WindowsShutDown && Busy())
        {
            e.Cancel = true;
            parked = true;
            Hide();
            idle.Start();
            return;
        }
        base.OnFormClosing(e);
    }

    protected override void WndProc(ref System.Windows.Forms.Message m)
    {
        if (m.Msg == WM_APP_SHOW)
        {
            // Undoes parking and any hide that followed the tracked window, then re-owns,
            // re-bounds and re-stacks the form before activating it.
            idle.Stop();
            reallyClose = false;
            parked = false;
            hiddenWithClaude = false;
            if (!Visible) Show();
            Own();
            Follow();
            KeepJustAboveClaude();
            Activate();
            return;
        }
        base.WndProc(ref m);
    }

    /// <summary>
    /// async void: the awaits resume on the UI thread, and setup errors are caught below instead of
    /// escaping.
    /// </summary>
    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        Own();
        Activate();
        if (claude != IntPtr.Zero)
        {
            uint pid; Native.GetWindowThreadProcessId(claude, out pid);
            // The location hook only listens to the tracked window's process, and OnClaudeMoved
            // narrows it further. The foreground hook (pid 0) is global. Out-of-context callbacks
            // arrive through this thread's message loop.
            moveHook = Native.SetWinEventHook(Native.EVENT_OBJECT_LOCATIONCHANGE, Native.EVENT_OBJECT_LOCATIONCHANGE, IntPtr.Zero, onMove, pid, 0, Native.WINEVENT_OUTOFCONTEXT);
            fgHook = Native.SetWinEventHook(Native.EVENT_SYSTEM_FOREGROUND, Native.EVENT_SYSTEM_FOREGROUND, IntPtr.Zero, onForeground, 0, 0, Native.WINEVENT_OUTOFCONTEXT);
        }
        safety.Start();

        try
        {
            // Keeps a separate WebView2 user data folder under LocalApplicationData.
            string dataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zalriVia", "tools", "WebView2");
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, dataRoot);
            await web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            Program.Result = "error: WebView2 is missing";
            Program.Code = 2;
            // reallyClose skips the Busy check, so a failed setup always closes instead of
            // parking.
            reallyClose = true;
            Close();
            return;
        }
        catch (Exception ex)
        {
            Program.Result = "error: " + ex.Message;
            Program.Code = 4;
            reallyClose = true;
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

        web.CoreWebView2.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs a)
        {
            // Cancels any navigation outside the page's origin. The trailing slash in origin keeps
            // a longer port number from passing as a prefix match.
            if (!a.Uri.StartsWith(origin, StringComparison.OrdinalIgnoreCase)) a.Cancel = true;
        };
        // Marks popups as handled without providing a window, so none opens.
        web.CoreWebView2.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs a) { a.Handled = true; };
        web.CoreWebView2.WindowCloseRequested += delegate { Close(); };
        // Every permission request, such as camera or location, is refused.
        web.CoreWebView2.PermissionRequested += delegate(object o, CoreWebView2PermissionRequestedEventArgs a) { a.State = CoreWebView2PermissionState.Deny; };
        web.CoreWebView2.WebMessageReceived += delegate(object o, CoreWebView2WebMessageReceivedEventArgs a)
        {
            string m = a.TryGetWebMessageAsString() ?? "";
            // The page can post the string "close"; this still goes through OnFormClosing, so a
            // busy job parks the window instead.
            if (m == "close") { Program.Result = "closed"; Close(); }
        };

        // Fires on every navigation, including failed ones, but Reveal only acts once because
        // Opacity is already 1 after that.
        web.CoreWebView2.NavigationCompleted += delegate { Reveal(); };
        reveal.Start();
        web.CoreWebView2.Navigate(page.ToString());
        web.Focus();
    }

    void Reveal()
    {
        reveal.Stop();
        // Follow runs first so the first visible frame already sits on the tracked window's
        // bounds.
        if (Opacity < 1) { Follow(); Opacity = 1; Activate(); }
    }

    void OnClaudeMoved(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time)
    {
        // The hook reports every object in that process; only the tracked top-level window itself
        // (OBJID_WINDOW) triggers Follow.
        if (hwnd == claude && idObject == Native.OBJID_WINDOW) Follow();
    }

    void Own()
    {
        // Setting GWLP_HWNDPARENT on a top-level window changes its owner. It is written only when
        // it differs from the tracked window.
        if (claude != IntPtr.Zero && Native.GetWindowLongPtr(Handle, Native.GWLP_HWNDPARENT) != claude)
            Native.SetWindowLongPtr(Handle, Native.GWLP_HWNDPARENT, claude);
    }

    // Match Claude's bounds; hide while Claude is hidden and come back
    // with it unless the user parked the window.
    void Follow()
    {
        if (claude == IntPtr.Zero) return;
        // The tracked window is gone, so the form closes, or parks if a job is still running.
        if (!Native.IsWindow(claude)) { Close(); return; }
        Own();
        // While the tracked window is minimized, the bounds are left alone and nothing moves.
        if (Native.IsIconic(claude)) return;
        if (!Native.IsWindowVisible(claude))
        {
            if (Visible) { hiddenWithClaude = true; Hide(); }
            return;
        }
        if (hiddenWithClaude && !parked)
        {
            hiddenWithClaude = false;
            Show();
            KeepJustAboveClaude();
        }
        Native.RECT b = Native.VisibleBounds(claude);
        Native.RECT mine; Native.GetWindowRect(Handle, out mine);
        // Moves the form only when the bounds differ, so the 250 ms poll usually ends up doing
        // nothing.
        if (!Native.Same(b, mine)) Native.Place(Handle, b);
    }

    // Keep the window directly above Claude in the z-order, skipping this
    // process's and the toolbar's windows. Z-order only: no activation,
    // size, or move.
    void KeepJustAboveClaude()
    {
        if (claude == IntPtr.Zero || !Visible || !Native.IsWindow(claude)) return;
        uint own = (uint)Process.GetCurrentProcess().Id;
        IntPtr top = Native.GetWindow(claude, Native.GW_HWNDPREV);
        uint pid;
        // Walks upward from the tracked window to the first visible window that is neither ours
        // nor a toolbar's. For example, with A, then toolbar T, then the tracked window below it,
        // T is skipped and the form goes directly below A.
        while (top != IntPtr.Zero)
        {
            Native.GetWindowThreadProcessId(top, out pid);
            if (pid != own && Native.IsWindowVisible(top) && !Native.IsToolbar(top)) break;
            top = Native.GetWindow(top, Native.GW_HWNDPREV);
        }
        // Nothing changes when the tracked window is already at the top or the window found is
        // topmost; ownership still keeps the form above its owner.
        if (top == IntPtr.Zero || ((long)Native.GetWindowLongPtr(top, Native.GWL_EXSTYLE) & Native.WS_EX_TOPMOST) != 0) return;
        Native.SetWindowPos(Handle, top, 0, 0, 0, 0, Native.SWP_NOSIZE | Native.SWP_NOMOVE | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
    }

    protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
    {
        safety.Stop();
        idle.Stop();
        reveal.Stop();
        if (moveHook != IntPtr.Zero) Native.UnhookWinEvent(moveHook);
        if (fgHook != IntPtr.Zero) Native.UnhookWinEvent(fgHook);
        base.OnFormClosed(e);
    }
}

internal static class Native
{
    public const int GWL_EXSTYLE = -20, GWLP_HWNDPARENT = -8,
        WS_EX_TOOLWINDOW = 0x00000080, WS_EX_TOPMOST = 0x00000008,
        DWMWA_EXTENDED_FRAME_BOUNDS = 9, OBJID_WINDOW = 0;
    public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_NOOWNERZORDER = 0x0200,
        GW_HWNDPREV = 3, GW_OWNER = 4,
        EVENT_SYSTEM_FOREGROUND = 0x0003, EVENT_OBJECT_LOCATIONCHANGE = 0x800B, WINEVENT_OUTOFCONTEXT = 0;

    public delegate bool EnumProc(IntPtr h, IntPtr l);
    public delegate void WinEventProc(IntPtr hook, uint ev, IntPtr hwnd, int idObject, int idChild, uint thread, uint time);

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextLength(IntPtr h);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    public static extern IntPtr GetWindowLongPtr(IntPtr h, int i);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    public static extern IntPtr SetWindowLongPtr(IntPtr h, int i, IntPtr v);

    [DllImport("user32.dll")]
    public static extern IntPtr SetWinEventHook(uint min, uint max, IntPtr mod, WinEventProc cb, uint pid, uint tid, uint flags);

    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(IntPtr hook);

    [DllImport("dwmapi.dll")]
    static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);

    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();
    public static void MakeDpiAware()
    {
        // -4 is the per-monitor v2 DPI awareness context. If it is refused, or the call does not
        // exist on that system, the code falls back to system DPI awareness.
        try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch { }
        try { SetProcessDPIAware(); } catch { }
    }

    public static void Place(IntPtr win, RECT r)
    {
        // Changes bounds only, leaving z-order and activation as they are.
        SetWindowPos(win, IntPtr.Zero, r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top,
            SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
    }

    public static bool Same(RECT a, RECT b) { return a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom; }

    public static RECT VisibleBounds(IntPtr hwnd)
    {
        RECT r;
        // DWM extended frame bounds leave out invisible resize borders; when that call fails, the
        // code uses GetWindowRect instead.
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(RECT))) != 0) GetWindowRect(hwnd, out r);
        return r;
    }

    // Windows of the toolbar processes are skipped when looking for the
    // window to sit below.
    static HashSet<uint> toolbarPids;
    /// <summary>
    /// The PID set is built on the first call and cached for the life of the process, so toolbar
    /// processes started later are not recognized.
    /// </summary>
    public static bool IsToolbar(IntPtr h)
    {
        if (toolbarPids == null)
        {
            toolbarPids = new HashSet<uint>();
            foreach (string n in new string[] { "zalriVia", "ClaudeToolbar" })
                foreach (Process p in Process.GetProcessesByName(n)) { toolbarPids.Add((uint)p.Id); p.Dispose(); }
        }
        uint pid; GetWindowThreadProcessId(h, out pid);
        return toolbarPids.Contains(pid);
    }

    /// <summary>
    /// Candidates are visible, unowned, titled, non-tool, non-minimized windows of the host
    /// processes. Without a hint, the largest by area wins. With a hint, the first window within 2
    /// px on every edge wins, or none at all. For example, hint 100,50,1300,900 matches a window at
    /// 101,49,1299,901.
    /// </summary>
    public static IntPtr FindClaudeWindow(RECT? hint)
    {
        var pids = new HashSet<uint>(Host.Pids());
        if (pids.Count == 0) return IntPtr.Zero;
        IntPtr best = IntPtr.Zero, match = IntPtr.Zero;
        long bestArea = 0;
        EnumWindows(delegate(IntPtr h, IntPtr l)
        {
            uint pid; GetWindowThreadProcessId(h, out pid);
            if (!pids.Contains(pid) || !IsWindowVisible(h)) return true;
            if (GetWindow(h, GW_OWNER) != IntPtr.Zero) return true;
            if (GetWindowTextLength(h) == 0) return true;
            if (((long)GetWindowLongPtr(h, GWL_EXSTYLE) & WS_EX_TOOLWINDOW) != 0) return true;
            if (IsIconic(h)) return true;
            if (hint != null)
            {
                RECT b = VisibleBounds(h);
                RECT hb = hint.Value;
                if (match == IntPtr.Zero && Math.Abs(b.Left - hb.Left) <= 2 && Math.Abs(b.Top - hb.Top) <= 2 && Math.Abs(b.Right - hb.Right) <= 2 && Math.Abs(b.Bottom - hb.Bottom) <= 2) match = h;
            }
            RECT r; GetWindowRect(h, out r);
            // Computed as long so a large width times height cannot overflow int.
            long area = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
            if (area > bestArea) { bestArea = area; best = h; }
            return true;
        }, IntPtr.Zero);
        return hint != null ? match : best;
    }
}

// Which desktop app the window follows: Claude, or the packaged ChatGPT
// app when the host is Codex.
internal static class Host
{
    public static bool Codex;

    // host.txt, two levels above the executable's folder, may name the host.
    public static bool FileSaysCodex()
    {
        try
        {
            // For an executable in X\app\bin, the parent is X\app and the file read is X\host.txt;
            // the text must be "codex" in any case after trimming.
            DirectoryInfo parent = Directory.GetParent(Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath));
            if (parent == null || parent.Parent == null) return false;
            string f = Path.Combine(parent.Parent.FullName, "host.txt");
            return File.Exists(f) && File.ReadAllText(f).Trim().Equals("codex", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { return false; }
    }

    // For Codex only processes running from the packaged app count.
    public static List<uint> Pids()
    {
        List<uint> pids = new List<uint>();
        // When Host.Codex is set, a process counts only if its main module path lies in the
        // package; with it clear, every process with the name counts.
        foreach (Process p in Process.GetProcessesByName(Codex ? "ChatGPT" : "claude"))
        {
            if (!Codex || InCodexPackage(p)) pids.Add((uint)p.Id);
            p.Dispose();
        }
        return pids;
    }

    static bool InCodexPackage(Process p)
    {
        // MainModule can throw for processes this one cannot inspect; such a process is treated as
        // outside the package.
        try { return p.MainModule.FileName.IndexOf("OpenAI.Codex_", StringComparison.OrdinalIgnoreCase) >= 0; }
        catch (Exception) { return false; }
    }
}
