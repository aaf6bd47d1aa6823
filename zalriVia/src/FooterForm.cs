/*
 * Draws a borderless footer strip that never takes focus and sits along the bottom of a host
 * window. It shows a row of clickable items: setup, screenshot, zoom lens, guide, settings, a
 * rotating earnings headline, an optional search field and an account button. Follow places it
 * with each host move, either just under the window or, when maximised, in an app-bar band
 * reserved at the bottom of the monitor. LayoutItems turns the current size, fonts, earn lines and
 * the probed screen positions of the host's own Add and account controls into item rectangles, and
 * OnPaint and the mouse handlers read those rectangles. A background UI Automation probe runs one
 * at a time and posts what it finds back to the UI thread. The mouse handlers route either to the
 * EdgeSizer for resizing or to item hover, press and click, and clicks call the public delegates.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Automation;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

internal class FooterForm : Form
{
	/// <summary>
	/// Unscaled height; Px(HEIGHT) gives device pixels, e.g. 30 at scale 1.5 is 45.
	/// </summary>
	public const int HEIGHT = 30;
	private const uint ABE_BOTTOM = 3;
	/// <summary>
	/// Unscaled width of the search field, which LayoutItems places only when SearchOn is set and
	/// there is room left of Balance.
	/// </summary>
	private const int SEARCH_WIDTH = 200;

	private float scale;
	private Font font;
	public readonly FooterItem MoreSetup, ScreenCapture, Inspect, Learning, Settings, Balance, EarnBox, Search;
	public bool SearchOn = false;
	private SearchEntry entry;

	/// <summary>
	/// Index into earnLines of the headline on show; LayoutItems keeps it among the indices in
	/// earnFit.
	/// </summary>
	private int earnIndex = 0;
	private long setupEarn = 0;
	private List<string> earnLines = new List<string>();
	private List<string> earnSteps = new List<string>();
	/// <summary>
	/// Indices of the earn lines that fit the room left in the last layout; the timer cycles only
	/// through these.
	/// </summary>
	private readonly List<int> earnFit = new List<int>();
	private Font earnFont, hintFont;
	/// <summary>
	/// The public delegates default to empty bodies, so they can be called without null checks
	/// before a caller sets them.
	/// </summary>
	public Action<string> RunSearch = delegate { };
	public Action<string> OpenSetupStep = delegate { };
	private readonly Timer earnTimer = new Timer() { Interval = 6000 };
	private readonly List<FooterItem> items;
	private readonly ToolTip tip = new ToolTip() { InitialDelay = 500, ShowAlways = true };
	/// <summary>
	/// The item under the mouse and the item pressed; a click fires only when the release lands on
	/// the same item that was pressed.
	/// </summary>
	private FooterItem hover = null, down = null;
	public string BalanceText = null;
	/// <summary>
	/// While set, every item except Balance is drawn grey, every click goes to OpenAccount, and the
	/// earn box is not laid out.
	/// </summary>
	public bool Locked = false;
	public Func<Color> MoreSetupDot = delegate { return Color.Empty; };
	public Action OpenAccount = delegate { };
	// Where the chat's own Account selector and Add button stand, in screen space. -1 when absent.
	private int accountX = -1, addX = -1;
	private LensForm lens;
	/// <summary>
	/// Handle of the followed window; it stays zero until the first Follow, and Probe does nothing
	/// while it is zero.
	/// </summary>
	private IntPtr claude = IntPtr.Zero;
	/// <summary>
	/// Last placed bounds, which let Follow skip repositioning; it is reset to Empty on hide so the
	/// next Follow always moves the form.
	/// </summary>
	private Rectangle lastBounds = Rectangle.Empty;
	private DateTime lastProbe = DateTime.MinValue;
	private bool probing = false;
	private readonly Timer probeTimer;
	/// <summary>
	/// Size and radius of the current rounded region, or empty when there is none; OnPaint draws
	/// the rim only when it is non-empty.
	/// </summary>
	private string shapeKey = "";
	private EdgeSizer sizer;
	private bool appBarOn = false;
	private int appBarHeight = 0;
	private Native.RECT appBarRect;

	public FooterForm(float scale)
	{
		this.scale = scale;
		FormBorderStyle = FormBorderStyle.None;
		ShowInTaskbar = false;
		StartPosition = FormStartPosition.Manual;
		BackColor = Color.FromArgb(242, 242, 243);
		DoubleBuffered = true;
		Text = "zalriVia Footer";
		MakeFont();
		MakeSizer();

		MoreSetup = new FooterItem("Continue Setup", "setup", "Pick up where you left off with setup.");
		ScreenCapture = new FooterItem("Add Screenshot", "camera", "Capture your screen and add it to this chat.");
		Inspect = new FooterItem("Zoom", "zoom", "See anything on your screen up close. Click again to turn it off.");
		Learning = new FooterItem("User's Guide", "learning", "Learn how to use zalriVia.");
		Settings = new FooterItem("Settings", "settings", "Manage your preferences and connections.");
		Balance = new FooterItem("Sign in", "account", "Click to sign in to zalriVia.");
		Inspect.Click = ToggleLens;
		Search = new FooterItem("Search all your chats", "zoom", "Search all your chats for a word or phrase.");
		Search.Click = OpenSearchEntry;
		EarnBox = new FooterItem("", "", "");
		EarnBox.Click = delegate {
			// Open the step the current headline offers; without one, the account page.
			string step = earnIndex < earnSteps.Count ? earnSteps[earnIndex] : null;
			if (step != null) { OpenSetupStep(step); return; }
			OpenAccount();
		};
		// Steps to the next fitting index and wraps, e.g. earnFit {0,2,3} with earnIndex 3 gives
		// position 2, then (2+1)%3=0, so index 0; with fewer than two fits nothing rotates.
		earnTimer.Tick += delegate {
			if (earnFit.Count < 2) return;
			earnIndex = earnFit[(earnFit.IndexOf(earnIndex) + 1) % earnFit.Count];
			Invalidate(EarnBox.Rect);
		};
		// The order matters: OnPaint draws in this order and ItemAt returns the first item whose
		// rectangle holds the point.
		items = new List<FooterItem> { MoreSetup, ScreenCapture, Inspect, Learning, Settings, EarnBox, Search, Balance };
		// The removed items are neither painted nor hit-tested, though LayoutItems still gives
		// them rectangles.
		if (Host.Codex) { items.Remove(MoreSetup); items.Remove(Settings); }

		// Polls every three seconds as well as after each move, since the host's controls can
		// shift without the window moving.
		probeTimer = new Timer() { Interval = 3000 };
		probeTimer.Tick += delegate { Probe(); };
		probeTimer.Start();
	}

	/// <summary>
	/// Rounds to nearest even on a tie, e.g. 10 at scale 1.25 is 12.5, which gives 12.
	/// </summary>
	private int Px(float v) { return (int)Math.Round(v * scale); }

	/// <summary>
	/// Called at start and whenever Follow sees a new scale; each font is disposed before it is
	/// replaced, and sizes are in pixels so they follow the scale.
	/// </summary>
	private void MakeFont()
	{
		if (font != null) font.Dispose();
		font = new Font("Segoe UI Semibold", 12f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
		if (earnFont != null) earnFont.Dispose();
		earnFont = new Font("Segoe UI", 12f * scale, FontStyle.Bold, GraphicsUnit.Pixel);
		if (hintFont != null) hintFont.Dispose();
		hintFont = new Font("Segoe UI", 12f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
	}

	// The month's setups each back something; the headline changes as they go.
	public void SetEarn(long setup, List<string> lines, List<string> steps, bool paidTools)
	{
		// A positive amount both relabels Continue Setup and adds a token pill to it, which
		// ItemWidth and OnPaint pick up.
		setupEarn = setup;
		MoreSetup.Label = setup > 0 ? "Continue Setup and Earn Tokens" : "Continue Setup";
		earnLines = lines ?? new List<string>();
		earnSteps = steps ?? new List<string>();
		// The list can shrink, so an index past its end falls back to the first headline.
		if (earnIndex >= earnLines.Count) earnIndex = 0;
		EarnBox.Tip = earnLines.Count == 0 ? "" : string.Join("\n", earnLines.ToArray()) +
			(paidTools ? "\nPaid tools still use tokens for the job itself." : "") +
			"\nClick to see them on your account page.";
		// The timer runs only with two or more lines; the tick still does nothing unless two of
		// them fit.
		if (earnLines.Count > 1) earnTimer.Start(); else earnTimer.Stop();
		// A new label or new lines change the widths, so layout is redone before the repaint.
		LayoutItems();
		Invalidate();
	}

	/// <summary>
	/// Formats with invariant grouping, e.g. 12500 gives "+12,500".
	/// </summary>
	private string EarnTag(long n) { return "+" + n.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture); }

	protected override CreateParams CreateParams { get {
		CreateParams cp = base.CreateParams;
		// These extended styles keep the footer from taking activation and out of the taskbar and
		// Alt+Tab.
		cp.ExStyle |= 0x08000000 | 0x80;  // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
		return cp;
	} }
	protected override void WndProc(ref Message m)
	{
		// 0x21 is WM_MOUSEACTIVATE; answering it this way lets clicks reach the footer without
		// activating it.
		if (m.Msg == 0x21)
		{
			m.Result = (IntPtr)3;  // MA_NOACTIVATE
			return;
		}
		base.WndProc(ref m);
	}

	/// <summary>
	/// Called with the host's bounds on each move. Setting the host as owner keeps the footer above
	/// it in z-order, and it is redone only when the handle changes.
	/// </summary>
	public void Follow(IntPtr claudeHwnd, Native.RECT b, bool maximized, float newScale)
	{
		if (claudeHwnd != claude) {
			claude = claudeHwnd;
			Native.SetOwner(Handle, claude);
		}
		// Changes under 0.01 are ignored, so rounding noise does not rebuild the fonts.
		if (Math.Abs(newScale - scale) > 0.01f) { scale = newScale; MakeFont(); }
		int h = Px(HEIGHT);
		int top;
		if (maximized) {
			EnsureAppBar(h);
			// A maximised window fills the work area, so the footer takes the band
			// reserved for it at the bottom of the monitor.
			top = appBarRect.Top;
		} else {
			RemoveAppBar();
			Native.RECT wa = WorkArea(claude);
			top = b.Bottom;
			// Clamped to the work area, e.g. work bottom 1040, host bottom 1030 and height 30 give
			// 1060 > 1040, so top becomes 1010 and overlaps the host's bottom edge.
			if (top + h > wa.Bottom) top = wa.Bottom - h;
		}
		Rectangle bounds = new Rectangle(b.Left, top, b.Right - b.Left, h);
		// Only a real change repositions, closes the search field, lays out and probes again,
		// because the host's controls move relative to the footer.
		if (bounds != lastBounds)
		{
			Native.SetWindowPos(Handle, IntPtr.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height, Native.SWP_NOZORDER | Native.SWP_NOACTIVATE | Native.SWP_NOOWNERZORDER);
			// Where SetWindowPos moved nothing (Mono's own windows), the form is placed as a form.
			if (Bounds != bounds) Bounds = bounds;
			lastBounds = bounds;
			// The search field moves with the footer, so an open search entry would be left behind.
			CloseSearchEntry();
			LayoutItems();
			Invalidate();
			Probe();
		}
		// Runs on every call, but ApplyShape returns early unless size, radius or maximised state
		// changed.
		ApplyShape(maximized);
		if (!Visible) Show();
	}

	private float CornerRadius() { return Px(8f); }
	private void ApplyShape(bool maximized)
	{
		// The region is rebuilt only when its key changes. The shape rectangle starts two pixels
		// above the client top and is two taller.
		bool on = EdgeSizer.RoundCorners && !maximized && ClientSize.Width > 0;
		string key = on ? ClientSize.Width + "x" + ClientSize.Height + "/" + CornerRadius() : "";
		if (key == shapeKey) return;
		shapeKey = key;
		if (on) {
			using (GraphicsPath p = EdgeSizer.Shape(new RectangleF(0f, -2f, ClientSize.Width, ClientSize.Height + 2f), CornerRadius(), false))
				Region = new Region(p);
		} else Region = null;
		Invalidate();
	}

	private void MakeSizer()
	{
		// The delegates read the fields when called, so the sizer always sees the current handle
		// and scale.
		sizer = new EdgeSizer(this, false);
		sizer.Claude = delegate { return claude; };
		sizer.Scale = delegate { return scale; };
		// Only as tall as this monitor leaves the panel above a useful band of its own.
		sizer.Limit = delegate { Native.RECT cb; Native.GetWindowRect(claude, out cb);
			return WorkArea(claude).Bottom - Px(HEIGHT) + (cb.Bottom - ToolbarForm.VisibleBounds(claude).Bottom); };
	}

	protected override bool ShowWithoutActivation { get { return true; } }

	/// <summary>
	/// Releasing the app bar lets maximised windows reclaim the band, and clearing lastBounds makes
	/// the next Follow place the form anew.
	/// </summary>
	public void HideWithClaude()
	{
		RemoveAppBar();
		CloseSearchEntry();
		if (Visible) Hide();
		lastBounds = Rectangle.Empty;
	}

	/// <summary>
	/// The work area of the monitor nearest the window, which leaves out the taskbar and any
	/// registered app bars.
	/// </summary>
	private static Native.RECT WorkArea(IntPtr hwnd)
	{
		Native.MONITORINFO mi = new Native.MONITORINFO();
		mi.cbSize = Marshal.SizeOf(typeof(Native.MONITORINFO));
		Native.GetMonitorInfo(Native.MonitorFromWindow(hwnd, Native.MONITOR_DEFAULTTONEAREST), ref mi);
		return mi.rcWork;
	}

	// Register the footer as an app bar on the bottom edge of the host's monitor, so a
	// maximised window leaves room for it. Re-positioned whenever its height changes.
	private void EnsureAppBar(int h)
	{
		// Nothing to do when already registered at this height.
		if (appBarOn && appBarHeight == h) return;
		Native.APPBARDATA d = NewAppBarData();
		if (!appBarOn) { Native.SHAppBarMessage(Native.ABM_NEW, ref d); appBarOn = true; }
		appBarHeight = h;
		Native.MONITORINFO mi = new Native.MONITORINFO();
		mi.cbSize = Marshal.SizeOf(typeof(Native.MONITORINFO));
		Native.GetMonitorInfo(Native.MonitorFromWindow(claude, Native.MONITOR_DEFAULTTONEAREST), ref mi);
		Native.RECT m = mi.rcMonitor;
		d = NewAppBarData();
		d.uEdge = ABE_BOTTOM;
		d.rc = new Native.RECT { Left = m.Left, Top = m.Bottom - h, Right = m.Right, Bottom = m.Bottom };
		// The shell may move the proposed rectangle, for instance above the taskbar, so its Top is
		// reset to keep the height h before SETPOS.
		Native.SHAppBarMessage(Native.ABM_QUERYPOS, ref d);
		d.rc.Top = d.rc.Bottom - h;
		Native.SHAppBarMessage(Native.ABM_SETPOS, ref d);
		// Follow puts a maximised footer at this rectangle's Top.
		appBarRect = d.rc;
	}

	private void RemoveAppBar()
	{
		// A no-op when no app bar is registered, so it can be called on every non-maximised
		// Follow.
		if (!appBarOn) return;
		Native.APPBARDATA d = NewAppBarData();
		Native.SHAppBarMessage(Native.ABM_REMOVE, ref d);
		appBarOn = false;
	}

	private Native.APPBARDATA NewAppBarData()
	{
		// SHAppBarMessage needs cbSize set, and the form's handle identifies this app bar.
		return new Native.APPBARDATA { cbSize = Marshal.SizeOf(typeof(Native.APPBARDATA)), hWnd = Handle };
	}

	/// <summary>
	/// Releases the screen band, the lens and the search field together with the form.
	/// </summary>
	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		RemoveAppBar();
		if (lens != null && !lens.IsDisposed) lens.Close();
		CloseSearchEntry();
		base.OnFormClosed(e);
	}

	// Claude's own buttons, off its accessibility tree: the Add button sits on the left of
	// the footer (ours follows it), and the account page has no Add button but a Send
	// feedback one below which ours goes.
	private void Probe()
	{
		// Codex already owns its own session button. Our duplicate is not a member of
		// Codex's accessibility tree and can cover its scoped Composer Stop control.
		if (Host.Codex || probing || claude == IntPtr.Zero || !Native.IsWindowVisible(Handle)) return;
		// Drops probes less than 400 ms after the last one, e.g. a move at 0.3 s after a probe is
		// skipped and the next timer tick retries.
		if ((DateTime.Now - lastProbe).TotalMilliseconds < 400) return;
		probing = true;
		lastProbe = DateTime.Now;
		// The handle is copied so the worker thread never reads the field.
		IntPtr hwnd = claude;
		new Thread(delegate() {
			int acc = -1, add = -1;
			try {
				AutomationElement root = AutomationElement.FromHandle(hwnd);
				System.Windows.Rect w = root.Current.BoundingRectangle;
				Condition button = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Button);
				Condition near = new AndCondition(button, new PropertyCondition(AutomationElement.NameProperty, "Add"));
				foreach (AutomationElement e in root.FindAll(TreeScope.Descendants, near)) {
					System.Windows.Rect r = e.Current.BoundingRectangle;
					// Takes the first Add button whose bottom lies within the bottom 400 pixels of
					// the window; its left edge is in screen coordinates.
					if (!r.IsEmpty && r.Bottom <= w.Bottom && r.Bottom > w.Bottom - 400) { add = (int)r.Left; break; }
				}
				Condition feedback = new AndCondition(button, new PropertyCondition(AutomationElement.NameProperty, "Send feedback"));
				AutomationElement feedbackButton = root.FindFirst(TreeScope.Descendants, feedback);
				if (feedbackButton != null) {
					// The account slot is the control just before Send feedback in the control
					// view, accepted only within the bottom 200 pixels, with one pixel of slack.
					AutomationElement prev = TreeWalker.ControlViewWalker.GetPreviousSibling(feedbackButton);
					System.Windows.Rect r = prev != null ? prev.Current.BoundingRectangle : System.Windows.Rect.Empty;
					// The toggle's whole slot, not its menu: the menu opens upward from it and is not in the tree while closed.
					if (!r.IsEmpty && r.Bottom <= w.Bottom + 1 && r.Bottom > w.Bottom - 200) acc = (int)r.Left;
				}
			} catch { }
			try {
				if (!IsDisposed) {
					// Results are applied on the UI thread, and probing is cleared there, so no
					// new probe starts before they land; layout reruns only when a position
					// changed.
					BeginInvoke((MethodInvoker) delegate() {
						probing = false;
						if (acc != accountX || add != addX) { accountX = acc; addX = add; LayoutItems(); Invalidate(); }
					});
				} else probing = false;
			} catch { probing = false; }
		}) { IsBackground = true }.Start();
	}

	/// <summary>
	/// Left padding 10, icon 16, gap 6, label and right padding 10, all scaled, e.g. an 80-pixel
	/// label at scale 1 gives 122.
	/// </summary>
	private int ItemWidth(FooterItem it)
	{
		int w = Px(10) + Px(16) + Px(6) + TextRenderer.MeasureText(it.Label, font, Size.Empty, TextFormatFlags.NoPadding).Width + Px(10);
		if (it == MoreSetup && setupEarn > 0) w += EarnTagWidth(setupEarn) + Px(6);
		return w;
	}

	private int EarnTagWidth(long n)
	{
		// Pill width is the tag text plus 10 scaled pixels.
		return TextRenderer.MeasureText(EarnTag(n), earnFont, Size.Empty, TextFormatFlags.NoPadding).Width + Px(10);
	}

	/// <summary>
	/// Places items left to right from Continue Setup, then Balance from the right, then Search and
	/// the earn box in the room between them.
	/// </summary>
	private void LayoutItems()
	{
		int height = ClientSize.Height, pad = Px(3), gap = Px(8);
		// Each box is 3 scaled pixels in from the top and bottom.
		int boxH = height - Px(6);
		int offset = lastBounds.X, x = Px(12);
		Balance.Label = BalanceText != null ? "Account" : "Sign in";
		Balance.Tip = BalanceText != null ? BalanceText + ". Click to add tokens or see your history." : "Click to sign in to zalriVia.";
		// Where the chat's Account selector stands, Continue Setup goes under it;
		// the rest follow the chat's Add button, but never overlap Continue Setup.
		int left = accountX >= 0 ? accountX - offset : x;
		MoreSetup.Rect = new Rectangle(Math.Max(Px(4), left), pad, ItemWidth(MoreSetup), boxH);
		int xl = Host.Codex ? Px(12) : addX >= 0 ? addX - offset : MoreSetup.Rect.Right + gap;
		if (!Host.Codex && xl < MoreSetup.Rect.Right + gap) xl = MoreSetup.Rect.Right + gap;
		ScreenCapture.Rect = new Rectangle(xl, pad, ItemWidth(ScreenCapture), boxH);
		x = ScreenCapture.Rect.Right + gap;
		foreach (FooterItem it in new FooterItem[] { Inspect, Learning, Settings })
		{
			it.Rect = new Rectangle(x, pad, ItemWidth(it), boxH);
			x = it.Rect.Right + gap;
		}
		int w = ItemWidth(Balance);
		// Right-aligned 12 in from the edge, but never left of the last tool, so on a narrow
		// footer it can run past the right edge.
		int bx = Math.Max(x, ClientSize.Width - Px(12) - w);
		Balance.Rect = new Rectangle(bx, pad, w, boxH);
		Search.Rect = Rectangle.Empty;
		int sw = Px(SEARCH_WIDTH);
		// The search field takes its width from the left of Balance, and later steps use its left
		// edge as their limit.
		if (SearchOn && bx - gap - sw >= x) {
			Search.Rect = new Rectangle(bx - gap - sw, pad, sw, boxH);
			bx = Search.Rect.X;
		}
		EarnBox.Rect = Rectangle.Empty;
		earnFit.Clear();
		if (earnLines.Count > 0 && !Locked)
		{
			// Every offer that fits takes its turn, six seconds each; the box is as wide as the widest.
			int room = bx - gap - x, boxW = 0;
			for (int i = 0; i < earnLines.Count; i++) {
				// Each line is measured with 12 pixels of padding on each side.
				int lineW = TextRenderer.MeasureText(earnLines[i], earnFont, Size.Empty, TextFormatFlags.NoPadding).Width + Px(24);
				if (lineW <= room) { earnFit.Add(i); boxW = Math.Max(boxW, lineW); }
			}
			if (earnFit.Count > 0) EarnBox.Rect = new Rectangle(x, pad, boxW, boxH);
			// If the shown headline no longer fits, the first fitting one takes over.
			if (earnFit.IndexOf(earnIndex) < 0) earnIndex = earnFit.Count > 0 ? earnFit[0] : 0;
		}
	}

	protected override void OnResize(EventArgs e)
	{
		base.OnResize(e);
		LayoutItems();
		Invalidate();
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		Graphics g = e.Graphics;
		// Clears to the background and draws a one-pixel rule along the top edge.
		g.Clear(BackColor);
		using (Pen pen = new Pen(Color.FromArgb(222, 222, 226))) g.DrawLine(pen, 0, 0, ClientSize.Width, 0);
		if (!string.IsNullOrEmpty(shapeKey))
		{
			using (Pen pen = new Pen(Color.FromArgb(214, 214, 218)))
			using (GraphicsPath p = EdgeSizer.Rim(new RectangleF(0.5f, -1f, ClientSize.Width - 1, ClientSize.Height + 0.5f), CornerRadius(), false)) {
				g.SmoothingMode = SmoothingMode.AntiAlias; g.DrawPath(pen, p); g.SmoothingMode = SmoothingMode.Default;
			}
		}
		foreach (FooterItem it in items)
		{
			Rectangle r = it.Rect;
			if (it == EarnBox) { PaintEarnBox(g); continue; }
			if (it == Search) { PaintSearchBox(g); continue; }
			// Balance stays live while locked so the user can still sign in.
			bool locked = Locked && it != Balance;
			bool hot = hover == it && !locked, pressed = down == it && hot;
			if (it.On || hot)
			{
				// Priority is On, then pressed, then hover.
				Color fill = it.On ? Color.FromArgb(222, 232, 246) : pressed ? Color.FromArgb(222, 222, 226) : Color.FromArgb(232, 232, 236);
				using (GraphicsPath p = Round(r, Px(6)))
				using (SolidBrush b = new SolidBrush(fill))
				{
					g.SmoothingMode = SmoothingMode.AntiAlias;
					g.FillPath(b, p);
					g.SmoothingMode = SmoothingMode.Default;
				}
			}
			Color ink = locked ? Color.FromArgb(160, 160, 166) : Color.FromArgb(44, 44, 50);
			Rectangle iconR = new Rectangle(r.X + Px(10), r.Y + (r.Height - Px(16)) / 2, Px(16), Px(16));
			// The glyph's gaps show the fill behind it, so it must be the one it was drawn on.
			Color behind = it.On ? Color.FromArgb(222, 232, 246) : hot ? Color.FromArgb(232, 232, 236) : BackColor;
			OutlineIcons.Draw(g, it.IconId, iconR, ink, behind, 1.9f);
			TextRenderer.DrawText(g, it.Label, font,
				new Rectangle(iconR.Right + Px(6), r.Y, r.Right - iconR.Right - Px(6), r.Height),
				ink, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
			if (it == MoreSetup && !Locked && setupEarn > 0)
			{
				// The tokens the setup earns, as a pill at the button's right end.
				int w = EarnTagWidth(setupEarn), h = Px(16);
				PaintTag(g, new Rectangle(r.Right - Px(10) - w, r.Y + (r.Height - h) / 2, w, h), EarnTag(setupEarn));
			}
			if (it == MoreSetup && !Locked)
			{
				// A status dot on the icon, in whatever colour the setup's state asks for.
				Color c = MoreSetupDot();
				// Color.Empty means no dot.
				if (c != Color.Empty) {
					int d = Px(7);
					Rectangle dr = new Rectangle(iconR.Right - d + Px(2), iconR.Y - Px(2), d, d);
					g.SmoothingMode = SmoothingMode.AntiAlias;
					// Ringed by the footer's background, so it reads as a badge on the icon.
					using (SolidBrush bg = new SolidBrush(BackColor))
						g.FillEllipse(bg, dr.X - Px(1.5f), dr.Y - Px(1.5f), d + Px(3), d + Px(3));
					using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, dr);
					g.SmoothingMode = SmoothingMode.Default;
				}
			}
		}
	}

	private void PaintSearchBox(Graphics g)
	{
		Rectangle r = Search.Rect;
		if (r.IsEmpty) return;
		// Hover darkens the border; locked greys the hint text.
		bool locked = Locked, hot = hover == Search && !locked;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		using (GraphicsPath path = Round(r, Px(6)))
		{
			using (SolidBrush b = new SolidBrush(Color.White)) g.FillPath(b, path);
			using (Pen border = new Pen(hot ? Color.FromArgb(150, 150, 158) : Color.FromArgb(200, 200, 206), Math.Max(1, scale))) g.DrawPath(border, path);
		}
		g.SmoothingMode = SmoothingMode.Default;
		Color ink = locked ? Color.FromArgb(170, 170, 176) : Color.FromArgb(120, 120, 128);
		Rectangle iconR = new Rectangle(r.X + Px(9), r.Y + (r.Height - Px(14)) / 2, Px(14), Px(14));
		OutlineIcons.Draw(g, "zoom", iconR, ink, Color.White, 1.9f);
		TextRenderer.DrawText(g, Search.Label + ".", hintFont,
			new Rectangle(iconR.Right + Px(7), r.Y, r.Right - iconR.Right - Px(12), r.Height),
			ink, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
			| TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
	}

	private void OpenSearchEntry()
	{
		CloseSearchEntry();
		// Nothing opens when the field was not laid out for lack of room.
		if (Search.Rect.IsEmpty) return;
		Rectangle screen = RectangleToScreen(Search.Rect);
		entry = new SearchEntry(scale, screen, Search.Label + ".");
		entry.Done = delegate(string q) { RunSearch(q); };
		SearchEntry mine = entry;
		// Clears the field only if it still holds this entry, so an older entry closing late
		// cannot drop a newer one.
		entry.FormClosed += delegate { if (entry == mine) entry = null; };
		entry.Show(this);
		entry.TakeKeyboard();
	}

	private void CloseSearchEntry()
	{
		// The field is cleared before Close, so the FormClosed handler above finds a different
		// entry and does nothing.
		SearchEntry e = entry;
		entry = null;
		if (e != null && !e.IsDisposed) e.Close();
	}

	private void PaintEarnBox(Graphics g)
	{
		Rectangle r = EarnBox.Rect;
		if (r.IsEmpty || earnLines.Count == 0) return;
		bool hot = hover == EarnBox;
		g.SmoothingMode = SmoothingMode.AntiAlias;
		using (GraphicsPath path = Round(r, Px(6)))
		{
			using (SolidBrush b = new SolidBrush(hot ? Color.FromArgb(0xFF, 0xE2, 0x50) : ToolbarForm.EarnYellow)) g.FillPath(b, path);
			using (Pen border = new Pen(ToolbarForm.EarnEdge, Math.Max(1, scale))) g.DrawPath(border, path);
		}
		g.SmoothingMode = SmoothingMode.Default;
		// Math.Min keeps the index inside the list even if it shrank before the next layout.
		TextRenderer.DrawText(g, earnLines[Math.Min(earnIndex, earnLines.Count - 1)], earnFont,
			Rectangle.Inflate(r, -Px(10), 0), ToolbarForm.EarnInk,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine
			| TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
	}

	// A yellow token pill on the footer's grey.
	private void PaintTag(Graphics g, Rectangle r, string text)
	{
		g.SmoothingMode = SmoothingMode.AntiAlias;
		// A radius of half the height gives fully round ends.
		using (GraphicsPath path = Round(r, r.Height / 2f))
		{
			using (SolidBrush b = new SolidBrush(ToolbarForm.EarnYellow)) g.FillPath(b, path);
			using (Pen border = new Pen(ToolbarForm.EarnEdge, Math.Max(1, scale))) g.DrawPath(border, path);
		}
		g.SmoothingMode = SmoothingMode.Default;
		TextRenderer.DrawText(g, text, earnFont, r, ToolbarForm.EarnInk,
			TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
	}

	public void SetBalance(string text)
	{
		// The same text changes nothing; new text changes Balance's label and width, so layout
		// reruns and an open tooltip is refreshed at once.
		if (text == BalanceText) return;
		BalanceText = text;
		LayoutItems();
		if (hover != null) tip.SetToolTip(this, Locked && hover != Balance ? "Sign in to zalriVia to use this." : hover.Tip);
		Invalidate();
	}

	/// <summary>
	/// Arcs of diameter 2*rad at each corner, e.g. a 100×24 box with rad 6 puts the top-right arc
	/// at x 87; the -1 keeps the outline inside the box's pixels.
	/// </summary>
	private static GraphicsPath Round(Rectangle r, float rad)
	{
		GraphicsPath p = new GraphicsPath();
		float d = rad * 2;
		p.AddArc(r.X, r.Y, d, d, 180, 90);
		p.AddArc(r.Right - 1 - d, r.Y, d, d, 270, 90);
		p.AddArc(r.Right - 1 - d, r.Bottom - 1 - d, d, d, 0, 90);
		p.AddArc(r.X, r.Bottom - 1 - d, d, d, 90, 90);
		p.CloseFigure();
		return p;
	}

	/// <summary>
	/// Items with empty rectangles, such as an unplaced Search or earn box, never match.
	/// </summary>
	private FooterItem ItemAt(Point p) { foreach (FooterItem it in items) if (it.Rect.Contains(p)) return it; return null; }

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		// During a resize every move goes to the sizer; over a resize edge no item is hovered and
		// the sizer's cursor wins.
		if (sizer.Sizing) { sizer.Move(); return; }
		int edge = sizer.At(e.Location);
		FooterItem over = edge != 0 ? null : ItemAt(e.Location);
		Cursor = EdgeSizer.CursorFor(edge) ?? (over != null ? Cursors.Hand : Cursors.Default);
		if (over != hover)
		{
			hover = over;
			tip.SetToolTip(this, over == null ? "" : Locked && over != Balance ? "Sign in to zalriVia to use this." : over.Tip);
			Invalidate();
		}
	}

	protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = null; Invalidate(); }

	protected override void OnMouseDown(MouseEventArgs e)
	{
		base.OnMouseDown(e);
		if (e.Button != MouseButtons.Left) return;
		// Starting a resize brings the host to the foreground, since the footer itself never
		// activates.
		if (sizer.Begin(e.Location)) { Native.SetForegroundWindow(claude); return; }
		down = ItemAt(e.Location);
		Invalidate();
	}

	// A resize drags the window with the mouse, so it has to stop where the grip let go.
	protected override void OnMouseCaptureChanged(EventArgs e)
	{
		base.OnMouseCaptureChanged(e);
		if (sizer.Sizing && !Capture) sizer.End();
	}

	protected override void OnMouseUp(MouseEventArgs e)
	{
		base.OnMouseUp(e);
		if (sizer.Sizing) { sizer.End(); return; }
		FooterItem over = ItemAt(e.Location), was = down;
		down = null;
		Invalidate();
		// Needs a left release over the same item that was pressed.
		if (e.Button != MouseButtons.Left || over == null || over != was) return;
		// Locked turns every click into the account page, and Balance always opens it.
		if (Locked || over == Balance) { OpenAccount(); return; }
		if (over.Click != null) over.Click();
	}

	// Only one Zoom: clicking it again turns it off.
	private void ToggleLens()
	{
		// Closing the lens also runs the FormClosed handler below, which clears the same state.
		if (lens != null && !lens.IsDisposed) { lens.Close(); lens = null; Inspect.On = false; }
		else
		{
			lens = new LensForm(scale);
			lens.FormClosed += delegate { Inspect.On = false; lens = null; Invalidate(); };
			lens.Show();
			Inspect.On = lens.Working;
			// A lens that reports it is not working is closed at once, and the button stays off.
			if (!lens.Working) { lens.Close(); lens = null; }
		}
		Invalidate();
	}

	public void TurnOffLens()
	{
		// The lens's FormClosed handler resets Inspect and the field.
		if (lens != null && !lens.IsDisposed) lens.Close();
	}

	// While locked, goes to sign-in instead.
	public void ToggleZoom()
	{
		if (Locked) { OpenAccount(); return; }
		ToggleLens();
	}
}
