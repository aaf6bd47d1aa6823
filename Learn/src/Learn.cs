using System;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

/// <summary>
/// The in-app User's Guide. It is a borderless window owned by Claude's window, so it occupies
/// the same space, minimizes with Claude and closes when Claude closes. Only one is open at a
/// time, and a second launch asks the open one to show its video.
///
/// The page and its videos come from a local folder that WebView2 serves under its own host name.
/// </summary>
static class Program
{
    public const string WindowTitle = "zalriVia Learning";

    [STAThread]
    static int Main(string[] args)
    {
        Native.MakeDpiAware();

        // An empty video means the page opens with no fragment.
        var video = Arg(args, "--video") ?? "";

        // The folder named on the command line wins; otherwise the one beside this executable.
        var appDir = Arg(args, "--app-dir");
        var exeDir = Path.GetDirectoryName(Application.ExecutablePath);
        // An empty --app-dir counts as none given.
        if (string.IsNullOrEmpty(appDir)) appDir = Path.Combine(exeDir, "app");

        // One Learn at a time. A second launch hands its video to the window that is open.
        bool first;
        // first is true only when this process created the mutex and so owns it.
        using (var one = new Mutex(true, @"zalriVia.Learn.Window", out first)) {
            // The mutex is held for the whole life of the window, so a second launch sees it taken
            // until the first has closed.
            if (!first) return HandToOpenWindow(video);

            var index = Path.Combine(appDir, "index.html");
            if (!File.Exists(index)) return Fail(3, "the Learn page is missing");

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Native.RECT start;
            var claude = PickWindow(Arg(args, "--claude-bounds"), out start);

            var form = new LearnForm(appDir, video, claude, start);

            // Application.Run has no way of reporting the outcome, so it is written to standard
            // output once the window has closed.
            Application.Run(form);
            // Result and Code keep their defaults, "closed" and 0, unless the form changed them.
            Say(Result);
            return Code;
        }
    }

    /// <summary>The window is already open. Ask it to come forward and play the right clip.</summary>
    static int HandToOpenWindow(string video)
    {
        // The open Learn may still be building its window. Waiting rides out the few seconds
        // it takes WebView2 to start.
        IntPtr win = IntPtr.Zero;
        for (var wait = 0; wait < 40 && win == IntPtr.Zero; wait++) {
            win = Native.FindWindow(null, WindowTitle);
            // Up to 40 polls 100 ms apart, about four seconds, before giving up.
            if (win == IntPtr.Zero) Thread.Sleep(100);
        }
        if (win == IntPtr.Zero) { Say("error: Learn is already starting"); return 4; }

        // Sent before the window is brought forward; SendMessage waits until the open window has
        // handled it.
        Native.SendText(win, "video " + video);
        Native.SetForegroundWindow(win);

        Say("already open");
        return 0;
    }

    /// <summary>Writes one line to standard output.</summary>
    public static void Say(string line) {
        // Standard output may be closed or redirected away; failing to write must not stop the
        // program.
        try { Console.Out.WriteLine(line); Console.Out.Flush(); }
        catch { }
    }

    /// <summary>Reports the failure on standard output and to the person at the screen.</summary>
    public static int Fail(int code, string why) {
        Say("error: " + why);
        MessageBox.Show("The User's Guide could not open, because " + why + ".\n\nPlease try again. If it keeps happening, contact zalriVia support.",
            "zalriVia User's Guide", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return code;
    }

    /// <summary>The value that follows a switch on the command line, or null.</summary>
    static string Arg(string[] args, string name)
    {
        // Stopping one short of the end means a switch given last with no value is treated as
        // absent.
        for (var i = 0; i < args.Length - 1; i++) {
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
        }
        return null;
    }

    /// <summary>
    /// The window Learn docks into, and where it first lands. Given bounds pick out the window
    /// standing there. With no window found, Learn takes the given bounds, or the middle of the screen.
    /// </summary>
    public static IntPtr PickWindow(string bounds, out Native.RECT start)
    {
        Native.RECT given;
        var have = ParseBounds(bounds, out given);
        var hint = have ? (Native.RECT?)given : null;
        var win = Native.FindClaudeWindow(hint);
        if (win != IntPtr.Zero) {
            start = Native.VisibleBounds(win);
        } else if (have) {
            start = given;
        } else {
            start = CenteredOnScreen();
        }
        return win;
    }

    /// <summary>Four numbers: left, top, right, bottom. Anything smaller than 200 on a side is refused.</summary>
    static bool ParseBounds(string s, out Native.RECT r)
    {
        r = new Native.RECT();
        if (string.IsNullOrEmpty(s)) return false;
        var parts = s.Split(',');
        int left, top, right, bottom;
        if (parts.Length != 4 ||
            !int.TryParse(parts[0].Trim(), out left) ||
            !int.TryParse(parts[1].Trim(), out top) ||
            !int.TryParse(parts[2].Trim(), out right) ||
            !int.TryParse(parts[3].Trim(), out bottom)) return false;
        // Both width and height must reach 200; a reversed rectangle gives a negative size and is
        // refused too.
        if (right - left < 200 || bottom - top < 200) return false;
        r.Left = left; r.Top = top; r.Right = right; r.Bottom = bottom;
        return true;
    }

    /// <summary>There is nothing to dock into, so put the window somewhere sensible.</summary>
    static Native.RECT CenteredOnScreen()
    {
        var area = Screen.PrimaryScreen.WorkingArea;
        // Capped at 1280×860 and shrunk to the working area; on a 1920×1040 area that gives left
        // 320 and top 90.
        var width = Math.Min(1280, area.Width);
        var height = Math.Min(860, area.Height);
        var r = new Native.RECT();
        r.Left = area.Left + (area.Width - width) / 2;
        r.Top = area.Top + (area.Height - height) / 2;
        r.Right = r.Left + width;
        r.Bottom = r.Top + height;
        return r;
    }

    /// <summary>What Learn writes to standard output, and the exit code, when it closes.</summary>
    public static string Result = "closed";
    public static int Code;
}

/// <summary>The Learn window: a borderless WebView2, owned by and docked to Claude's window.</summary>
class LearnForm : Form
{
    static readonly Color Bg = Color.FromArgb(248, 248, 249);

    readonly WebView2 web = new WebView2();
    readonly string appDir;
    // A video handed over before the web view is ready replaces this one.
    string startVideo;
    readonly System.Windows.Forms.Timer follow = new System.Windows.Forms.Timer();

    // The window we dock into, and its bounds as we last saw them.
    IntPtr claude;
    Native.RECT last;

    public LearnForm(string appDir, string video, IntPtr claude, Native.RECT start)
    {
        this.appDir = appDir;
        startVideo = video;
        this.claude = claude;
        last = start;

        Text = Program.WindowTitle;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        // Borderless, because the window stands where the Claude one is.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Bg;
        Bounds = new Rectangle(start.Left, start.Top, start.Right - start.Left, start.Bottom - start.Top);

        web.Dock = DockStyle.Fill;
        web.DefaultBackgroundColor = Bg;
        Controls.Add(web);

        // 60 ms ticks keep the guide close behind Claude while it is dragged.
        follow.Interval = 60;
        follow.Tick += (sender, e) => Follow();
    }

    // Taskbar and Alt+Tab stay clean; the owner keeps the window above Claude.
    protected override CreateParams CreateParams {
        get {
            var p = base.CreateParams;
            // A tool window has no taskbar button and is left out of Alt+Tab.
            p.ExStyle |= Native.WS_EX_TOOLWINDOW;
            return p;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        OwnByClaude();
        // Placement is done on the handle so it uses real pixels after the DPI change in Main, not
        // scaled form units.
        Native.Place(Handle, last);
    }

    /// <summary>Makes Claude's window the owner of this one, so it stays above it and minimizes with it.</summary>
    void OwnByClaude()
    {
        if (claude != IntPtr.Zero && Native.GetWindowLongPtr(Handle, Native.GWLP_HWNDPARENT) != claude)
            Native.SetWindowLongPtr(Handle, Native.GWLP_HWNDPARENT, claude);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        OwnByClaude();
        Activate();

        try {
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "zalriVia", "Learn", "WebView2");
            // Videos must start playing without a click, because they are opened by command rather
            // than by the person.
            var options = new CoreWebView2EnvironmentOptions("--autoplay-policy=no-user-gesture-required");
            var env = await CoreWebView2Environment.CreateAsync(null, data, options);
            await web.EnsureCoreWebView2Async(env);
        } catch (WebView2RuntimeNotFoundException) {
            Program.Result = "error: WebView2 is missing";
            Program.Code = 2;
            // The window is hidden first so the message box does not sit over an empty borderless
            // frame.
            Hide();
            MessageBox.Show("The User's Guide needs Microsoft Edge WebView2, which normally comes with Windows. Please run Windows Update, then try again.",
                "zalriVia User's Guide", MessageBoxButtons.OK, MessageBoxIcon.Information);
            Close();
            return;
        } catch (Exception ex) {
            // Any other startup failure closes silently with code 4; the reason is only reported
            // on standard output.
            Program.Result = "error: " + ex.Message;
            Program.Code = 4;
            Close();
            return;
        }

        // A real window, with no browser chrome.
        var s = web.CoreWebView2.Settings;
        s.AreDevToolsEnabled = false;
        s.AreDefaultContextMenusEnabled = false;
        s.IsStatusBarEnabled = false;
        s.IsZoomControlEnabled = false;
        s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;

        // The page and its videos are served from the one folder.
        web.CoreWebView2.SetVirtualHostNameToFolderMapping(
            "learn.zalrivia.local", appDir, CoreWebView2HostResourceAccessKind.Allow);

        web.CoreWebView2.NavigationStarting += delegate(object o, CoreWebView2NavigationStartingEventArgs args) {
            const string prefix = "https://learn.zalrivia.local/";
            // Anything outside the mapped local host is cancelled, so the guide only ever shows
            // pages from appDir.
            if (!args.Uri.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) args.Cancel = true;
        };
        web.CoreWebView2.NewWindowRequested += delegate(object o, CoreWebView2NewWindowRequestedEventArgs args) {
            // Marking the request handled with no new window set suppresses popups entirely.
            args.Handled = true;
        };
        web.CoreWebView2.WindowCloseRequested += delegate(object sender, object args) { Close(); };

        // "close" closes the guide; "open <choice>" closes it and hands the choice back as the result.
        web.CoreWebView2.WebMessageReceived += delegate(object o, CoreWebView2WebMessageReceivedEventArgs args) {
            var msg = args.TryGetWebMessageAsString() ?? "";
            if (msg == "close") { Program.Result = "closed"; Close(); return; }
            // The whole message, "open " prefix included, becomes the line written to standard
            // output.
            if (msg.StartsWith("open ")) { Program.Result = msg; Close(); }
        };

        var url = "https://learn.zalrivia.local/index.html";
        // The video name goes in the fragment, escaped, so any characters in it cannot change the
        // path or query.
        if (startVideo.Length > 0) url += "#" + Uri.EscapeDataString(startVideo);
        web.CoreWebView2.Navigate(url);
        web.Focus();

        follow.Start();
    }

    /// <summary>Move with Claude, and close when it is gone.</summary>
    void Follow()
    {
        // With no window to dock into, the guide stays where it started and never closes by
        // itself.
        if (claude == IntPtr.Zero) return;
        if (!Native.IsWindow(claude)) { Close(); return; }   // Claude exited; take the guide down too.
        // Re-applied on every tick in case the owner link is lost; OwnByClaude only writes it when
        // it differs, so a steady state costs one read.
        OwnByClaude();
        // While Claude is minimized its bounds are not where it will come back, so the last
        // placement is kept until it is restored.
        if (Native.IsIconic(claude)) return;

        var now = Native.VisibleBounds(claude);
        Native.RECT mine;
        Native.GetWindowRect(Handle, out mine);

        // Placing again when either Claude moved or this window drifted from it; comparing only
        // with last would miss a move made to this window by someone else.
        if (!Native.Same(now, last) || !Native.Same(mine, now)) {
            Native.Place(Handle, now);
            last = now;
        }
    }

    /// <summary>
    /// A second launch sends its video here as WM_COPYDATA. The page is asked to show it, and the
    /// window comes forward.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        if (m.Msg == Native.WM_COPYDATA) {
            var text = Native.ReadCopyData(m.LParam);
            if (text != null && text.StartsWith("video ")) {
                var name = text.Substring(6).Trim();
                if (name.Length > 0 && web.CoreWebView2 == null) startVideo = name;
                else if (name.Length > 0)
                    web.CoreWebView2.ExecuteScriptAsync("window.learnShow && window.learnShow(" + Json(name) + ")");
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
            }
            // Returning 1 tells the sender the message was handled.
            m.Result = new IntPtr(1);
            return;
        }
        base.WndProc(ref m);
    }

    static string Json(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in s) {
            if (c == '"' || c == '\\') sb.Append('\\');
            // Control characters below 32 are dropped rather than escaped, so the quoted result
            // stays a valid one-line script literal.
            if (c >= 32) sb.Append(c);
        }
        return sb.Append('"').ToString();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        follow.Stop();
        base.OnFormClosed(e);
    }
}

/// <summary>Win32, nothing more.</summary>
static class Native
{
    public const int GWL_EXSTYLE = -20;
    public const int GWLP_HWNDPARENT = -8;
    public const int WM_COPYDATA = 0x004A;
    public const int WS_EX_TOOLWINDOW = 0x00000080;
    public const uint SWP_NOZORDER = 0x0004, SWP_NOACTIVATE = 0x0010, SWP_NOOWNERZORDER = 0x0200;
    public const uint GW_OWNER = 4;
    public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    public delegate bool EnumProc(IntPtr h, IntPtr l);
    [DllImport("user32.dll")] public static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string cls, string title);
    [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr h, uint cmd);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint flags);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(IntPtr h);
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, ref COPYDATASTRUCT l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextLength(IntPtr h);
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern IntPtr GetWindowLongPtr(IntPtr h, int i);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] public static extern IntPtr SetWindowLongPtr(IntPtr h, int i, IntPtr v);
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT r, int size);

    [DllImport("user32.dll")] static extern bool SetProcessDpiAwarenessContext(IntPtr ctx);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    /// <summary>
    /// Work in real pixels, so the bounds read from other windows and the bounds given to this
    /// one agree on scaled screens. Per-monitor awareness where Windows has it, system awareness
    /// otherwise.
    /// </summary>
    public static void MakeDpiAware()
    {
        // -4 is the per-monitor-aware-v2 context. The call is absent on older Windows, so the
        // exception is swallowed and system awareness is tried next.
        try { if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return; } catch { }
        try { SetProcessDPIAware(); } catch { }
    }

    /// <summary>One call moves and resizes, for when Claude crosses a screen boundary.</summary>
    public static void Place(IntPtr win, RECT r)
    {
        // SWP_NOZORDER and SWP_NOOWNERZORDER leave stacking to the owner relationship, and
        // SWP_NOACTIVATE keeps each move from stealing focus.
        SetWindowPos(win, IntPtr.Zero, r.Left, r.Top,
            r.Right - r.Left, r.Bottom - r.Top, SWP_NOZORDER | SWP_NOACTIVATE | SWP_NOOWNERZORDER);
    }

    public static bool Same(RECT a, RECT b)
    {
        return a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
    }

    /// <summary>
    /// The rectangle Windows actually shows, without the invisible resize border that
    /// GetWindowRect includes. GetWindowRect is the fallback when DWM cannot answer.
    /// </summary>
    public static RECT VisibleBounds(IntPtr hwnd)
    {
        RECT r;
        // A non-zero HRESULT means DWM gave no answer, and GetWindowRect fills r instead.
        if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(RECT))) != 0)
            GetWindowRect(hwnd, out r);
        return r;
    }

    /// <summary>
    /// The main window of the host app: a visible, titled, unowned, not minimized window that is
    /// not a tool window.
    ///
    /// With a hint it is the window standing at those bounds, within two pixels, or none.
    /// Without one it is the window with the largest area.
    /// </summary>
    public static IntPtr FindClaudeWindow(RECT? hint)
    {
        var pids = new HashSet<uint>(Host.Pids());
        // No host process running means nothing can match, so enumeration is skipped.
        if (pids.Count == 0) return IntPtr.Zero;

        IntPtr best = IntPtr.Zero, match = IntPtr.Zero;
        long bestArea = 0;
        EnumWindows(delegate(IntPtr h, IntPtr l) {
            uint pid;
            GetWindowThreadProcessId(h, out pid);
            // Returning true keeps EnumWindows going; each filter below only skips the current
            // window.
            if (!pids.Contains(pid) || !IsWindowVisible(h)) return true;
            if (GetWindow(h, GW_OWNER) != IntPtr.Zero) return true;
            if (GetWindowTextLength(h) == 0) return true;
            if ((GetWindowLongPtr(h, GWL_EXSTYLE).ToInt64() & WS_EX_TOOLWINDOW) != 0) return true;
            if (IsIconic(h)) return true;

            var vis = VisibleBounds(h);
            // Only the first window within two pixels on every side is kept; later matches in the
            // enumeration are ignored.
            if (hint != null && match == IntPtr.Zero &&
                Math.Abs(vis.Left - hint.Value.Left) <= 2 && Math.Abs(vis.Top - hint.Value.Top) <= 2 &&
                Math.Abs(vis.Right - hint.Value.Right) <= 2 && Math.Abs(vis.Bottom - hint.Value.Bottom) <= 2)
                match = h;
            RECT r;
            GetWindowRect(h, out r);
            // Area uses the full window rectangle and is widened to long before multiplying, so
            // large sizes do not overflow int.
            long area = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
            if (area > bestArea) { bestArea = area; best = h; }
            return true;
        }, IntPtr.Zero);

        // A hint that matches nothing yields no window rather than the largest one, so Learn falls
        // back to the given bounds instead of docking somewhere unexpected.
        return hint == null ? best : match;
    }

    /// <summary>Hands text to another window as WM_COPYDATA, tagged as ours.</summary>
    public static void SendText(IntPtr to, string text)
    {
        var ptr = Marshal.StringToHGlobalUni(text);
        try {
            // cbData counts UTF-16 bytes including the terminating null: a 10-character text sends
            // 22 bytes, so the receiver's null-terminated read finds the end.
            var cd = new COPYDATASTRUCT { dwData = new IntPtr(5001806), cbData = (text.Length + 1) * 2, lpData = ptr };
            SendMessage(to, WM_COPYDATA, IntPtr.Zero, ref cd);
        } finally {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>Only data carrying our own tag is read.</summary>
    public static string ReadCopyData(IntPtr lParam)
    {
        var cd = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
        // The tag must match the one SendText writes; WM_COPYDATA from any other sender returns
        // null and is still answered with 1 below.
        if (cd.dwData != new IntPtr(5001806) || cd.lpData == IntPtr.Zero) return null;
        return Marshal.PtrToStringUni(cd.lpData);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }
}

/// <summary>
/// Which app Learn docks into. host.txt, one folder above this executable, says "codex" for
/// Codex; anything else, or no file, means Claude.
/// </summary>
static class Host
{
    static bool ReadCodex()
    {
        try {
            var file = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Application.ExecutablePath)), "host.txt");
            // Any error reading the file falls back to Claude.
            return File.Exists(file) && File.ReadAllText(file).Trim().Equals("codex", StringComparison.OrdinalIgnoreCase);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Every process the window we dock into could belong to. For Codex, only ChatGPT processes
    /// whose executable lies in the Codex package count.
    /// </summary>
    public static List<uint> Pids()
    {
        var pids = new List<uint>();
        // The process name depends on the host: ChatGPT for Codex, claude otherwise.
        foreach (var p in Process.GetProcessesByName(Codex ? "ChatGPT" : "claude")) {
            if (!Codex || InCodexPackage(p)) pids.Add((uint)p.Id);
            // Each Process is disposed once its id is taken, whether or not it was kept.
            p.Dispose();
        }
        return pids;
    }

    static bool InCodexPackage(Process p)
    {
        try {
            // Reading MainModule can throw for processes this one cannot inspect; those are
            // treated as outside the package.
            return p.MainModule.FileName.IndexOf("OpenAI.Codex_", StringComparison.OrdinalIgnoreCase) >= 0;
        } catch {
            return false;
        }
    }

    public static bool Codex = ReadCodex();
}
