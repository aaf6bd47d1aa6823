/*
 * Shows a full-window agents screen: a tabbed list of agents read from a JSON file, a strip of
 * suggestion cards from a catalog, a gallery of every catalog entry, and a setup panel that asks a
 * suggestion's questions before the agent is added or edited. ReloadAgents turns the file into the
 * static Agents list, BuildHits turns the current layout into Hit rectangles, the Paint methods
 * draw from those hits, and mouse events resolve a Hit through HitAt and run it through Act. Every
 * change to the agents goes to the agents executable through AgentsAsk on a background thread, and
 * each call ends with a forced reload, so the list is redrawn from what the executable wrote.
 * LayoutContent must run before BuildHits, because hit rectangles are cut from listRect, stripRect
 * and galleryRect. Any step that changes what is shown rebuilds hits and invalidates.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Globalization;
using System.Threading;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

/// <summary>
/// Shows your agents: the ones on a schedule and the ones you run now and
/// then, with suggested agents to add and a gallery of ready-made ones.
/// </summary>
internal class AgentsScreen : ClaudeOverlay
{

    /// <summary>
    /// Static, so every AgentsScreen instance reads and replaces the same list. ReloadAgents clears
    /// it and refills it from the file, and the confirm-delete action removes a row locally before
    /// the delete command runs.
    /// </summary>
    private static readonly List<AgentInfo> Agents = new List<AgentInfo>();

    /// <summary>
    /// Loaded once per process from catalog.json beside the executable. The Added and Dismissed
    /// flags live on these Suggestion objects, so they carry over to any later screen and to the
    /// static GO-screen helpers.
    /// </summary>
    static readonly List<Suggestion> Suggestions = Catalog.Load(SettingFile("catalog.json"));

    static readonly Color Green = Color.FromArgb(16, 124, 16);
    /// <summary>
    /// The index here is the tab number OnTab tests: 0 all, 1 scheduled and not paused, 2 as needed
    /// and not paused, 3 paused. Reordering this array also requires changing OnTab.
    /// </summary>
    static readonly string[] Tabs = new string[] { "All", "Scheduled", "As needed", "Paused" };

    // The suggestion card look, 1 to 5, picked in agents-style.txt.
    public static int CardStyle = ReadCardStyle();

    // The agent figure's colours; dusty when icon-style.txt says so.
    static readonly IconPalette ToolbarAgent = ReadToolbarAgent();

    // Ideas never offered on the GO screen.
    static readonly string[] NotOnGo = new string[] { "Fridge Chef", "Watch Tonight", "Next Book" };

    // The choices in an agent's frequency menu.
    static readonly string[] FrequencyChoices = new string[] { "Daily", "Weekdays", "Weekly", "Every 2 weeks", "Monthly", "Every 3 months", "As needed" };

    // Asked before an agent is set up here; true means it was handled elsewhere.
    internal static Func<string, string, bool> ExternalSetup;
    // Opens the page where a service is connected.
    internal static Action OpenConnect;

    /// <summary>
    /// Read again on every access, so the environment variable and profile folder are looked up
    /// each time the file is polled.
    /// </summary>
    static string AgentsFile
    {
        // ZALRIVIA_AGENTS_ROOT, when set, replaces the whole folder; otherwise the file sits in
        // .zalrivia/agents under the user profile.
        get { return Path.Combine(Environment.GetEnvironmentVariable("ZALRIVIA_AGENTS_ROOT") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".zalrivia", "agents"), "agents.json"); }
    }
    /// <summary>
    /// Sits in the same folder as the running executable, like the other setting files.
    /// </summary>
    static string AgentsExe { get { return SettingFile("zalrivia-agents.exe"); } }

    /// <summary>
    /// One clickable rectangle. Kind chooses what Act does and how it is painted; the other fields
    /// matter only for some kinds: Agent for row buttons, Tab for tabs, Sugg and Slot for strip
    /// cards, Label for gallery categories, the back button and setup choices, Q and C for a setup
    /// choice's question and choice index.
    /// </summary>
    class Hit { public Rectangle R; public string Kind; public AgentInfo Agent; public int Tab; public Suggestion Sugg; public int Slot; public string Label; public int Q, C; }
    /// <summary>
    /// Rebuilt from scratch by BuildHits and BuildGalleryHits; HitAt returns the first match, so a
    /// small hit added before a larger one that covers it wins.
    /// </summary>
    private readonly List<Hit> hits = new List<Hit>();
    /// <summary>
    /// hot is the Hit under the mouse and down the one where the left button went down. A click
    /// acts only when the release lands on that same object, so a BuildHits rebuild between press
    /// and release makes new objects and the click does nothing.
    /// </summary>
    private Hit hot, down;
    /// <summary>
    /// The row under the mouse, tinted light grey when painted unless it is newly added.
    /// </summary>
    private AgentInfo hoverRow;
    private Rectangle listRect, stripRect, galleryRect;
    private int tabsY;
    /// <summary>
    /// Header height plus one row height per listed agent; it bounds the wheel scroll and sizes the
    /// scrollbar thumb.
    /// </summary>
    private int contentHeight;
    /// <summary>
    /// Decides whether the suggestion strip sits above the agent list; toggled by the move-up link
    /// and saved to agents-order.txt.
    /// </summary>
    private bool suggestionsFirst = ReadSuggestionsFirst();
    /// <summary>
    /// Y of the two section headings, set by LayoutContent and used for the heading links' hits.
    /// </summary>
    private int suggHeadY, activeHeadY;
    private int tab;
    /// <summary>
    /// Pixels the agent list is scrolled down; BuildHits, PaintMain and RowAt all subtract it from
    /// row positions.
    /// </summary>
    private int scrollY;
    /// <summary>
    /// Written by Columns as a side effect and read by BuildHits and PaintMain to size the
    /// frequency cell and its dropdown.
    /// </summary>
    private int freqWidth;
    /// <summary>
    /// Set while a move command is in flight so a second click on the same or another move button
    /// is ignored until the reply comes back.
    /// </summary>
    private bool moving;

    private readonly Font titleFont, subFont, tabFont, headFont, nameFont, resultFont, cellFont, pillFont,
        actionFont, noteFont, cardFont, quoteFont, galTitleFont, galDescFont, tipFont;

    // The gallery: every ready-made agent, in categories.
    private bool gallery;
    /// <summary>
    /// Null shows the category tiles; otherwise the gallery shows the cards of that one category.
    /// </summary>
    private string openCategory;
    /// <summary>
    /// galleryHeight is the full content height measured in BuildGalleryHits, used to clamp
    /// galleryScroll and size the gallery scrollbar.
    /// </summary>
    private int galleryScroll, galleryHeight;
    /// <summary>
    /// Widest category name and widest count among all tiles, so every tile lines up its name and
    /// number columns.
    /// </summary>
    private int tileNameW, tileNumW;

    // hitGO asking for what an agent needs before it's added. setupQuestionRects
    // sits 1:1 with setup.Questions: the question's own heading.
    private Suggestion setup;
    /// <summary>
    /// setupHeadRect holds the title and description beside the icon; setupCostRect is
    /// Rectangle.Empty when the suggestion has no cost line.
    /// </summary>
    private Rectangle setupRect, setupHeadRect, setupCostRect;
    private Font setupHeadFont, setupQFont, choiceFont, cardNameFont;
    /// <summary>
    /// setupPick and setupBoxes are indexed like setup.Questions: a choice question has its picked
    /// index (-1 for none) and a null box, a free-text question has a TextBox child control.
    /// </summary>
    private readonly List<int> setupPick = new List<int>();
    private readonly List<TextBox> setupBoxes = new List<TextBox>();
    /// <summary>
    /// While setup is open HitAt looks only at these, so nothing behind the panel can be clicked.
    /// </summary>
    private readonly List<Hit> setupHits = new List<Hit>();
    private readonly List<Rectangle> setupQuestionRects = new List<Rectangle>();

    // Set when the setup edits an agent already added.
    private AgentInfo editing;

    // The agents file is checked every two seconds and reread only when its
    // time changes.
    private readonly Timer agentsTimer;
    /// <summary>
    /// Starts at MinValue so the first unforced check always reads the file.
    /// </summary>
    private DateTime agentsFileTime = DateTime.MinValue;

    // The list empties only when the file is missing twice in a row.
    private int agentsMissing;
    /// <summary>
    /// The id returned by an add reply. When a later reload finds it, that row gets AddedAt set to
    /// now for its green flash, the All tab is selected and the list is scrolled to the top, and
    /// the field is cleared.
    /// </summary>
    private string freshAgentId;

    /// <summary>
    /// Where RotateOne starts looking for a card to replace, so rotation walks across the strip
    /// instead of always replacing the first card.
    /// </summary>
    private int rotateSlot;
    /// <summary>
    /// shown and shownSince are parallel: every insert, removal or replacement has to touch both at
    /// the same index. The reusable suggestion, when there is one, is kept in the last slot.
    /// </summary>
    private readonly List<Suggestion> shown = new List<Suggestion>();
    // When each shown card came in, for its fade.
    private readonly List<DateTime> shownSince = new List<DateTime>();
    private readonly Timer rotateTimer;
    private readonly Timer fadeTimer;
    /// <summary>
    /// One card is replaced every 8 seconds by RotateOne.
    /// </summary>
    private const int RotateMs = 8000;
    /// <summary>
    /// A new card fades in over this many milliseconds; shownSince of DateTime.MinValue makes the
    /// age huge, so that card shows at once.
    /// </summary>
    private const int FadeMs = 450;
    private const string MoveUp = "Move this section to the top of the page.";
    private const string MoreLink = "More agents  →";
    /// <summary>
    /// Used both to measure and to draw a wrapped connect link, so the drawn text fits the measured
    /// rectangle.
    /// </summary>
    private const TextFormatFlags LinkWrap = TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;

    private readonly Timer pulseTimer;
    /// <summary>
    /// Period of one running pulse cycle in PaintStatusFigure.
    /// </summary>
    private const double PulseMs = 1400;
    /// <summary>
    /// Connectors.Changed can fire from any thread; the handler hands its work to the UI thread.
    /// </summary>
    private void OnConnectorsChanged()
    {
        // A finished connection changes what the cards offer; redraw on the UI thread.
        try
        {
            // The catch covers BeginInvoke throwing when the window handle isn't there, such as
            // before the form is shown or after it closes.
            BeginInvoke((MethodInvoker)delegate
            {
                if (IsDisposed) return;
                // LayoutContent recomputes the strip height and all hits, and BuildSetup relays
                // out an open setup panel, since both measure the text of the suggestions.
                LayoutContent();
                if (setup != null) BuildSetup();
                Invalidate();
            });
        }
        catch { }
    }

    /// <summary>
    /// Construction order: dismissed suggestions are marked first, then the agents are loaded so
    /// catalog entries already added are marked, so the strip filled by the first LayoutContent
    /// skips both.
    /// </summary>
    public AgentsScreen(float scale) : base(scale)
    {
        Text = "My Agents";
        LoadDismissed();
        // Forced, so the file is parsed even if its write time matched a previous read.
        ReloadAgents(true);
        // Polls the agents file every two seconds; the unforced reload reparses only when the
        // file's write time has changed.
        agentsTimer = new Timer { Interval = 2000 };
        agentsTimer.Tick += delegate { ReloadAgents(false); };
        agentsTimer.Start();
        // Unsubscribed in OnFormClosed; the import command is sent once per screen opening.
        Connectors.Changed += OnConnectorsChanged;
        Connectors.CheckIfOld();
        ImportClaudeTasks();

        // Every font is sized in pixels times scale and disposed in OnFormClosed; a new font field
        // has to be added to that disposal list too.
        titleFont = new Font("Segoe UI Semibold", 22 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        subFont = new Font("Segoe UI", 15 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        tabFont = new Font("Segoe UI Semibold", 14 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        headFont = new Font("Segoe UI Semibold", 12 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        nameFont = new Font("Segoe UI Semibold", 14 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        resultFont = new Font("Segoe UI", 13 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        cellFont = new Font("Segoe UI", 14 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        pillFont = new Font("Segoe UI Semibold", 12.5f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        actionFont = new Font("Segoe UI Semibold", 13 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        noteFont = new Font("Segoe UI", 13 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        cardFont = new Font("Segoe UI Semibold", 14 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        quoteFont = new Font(cardFont, FontStyle.Italic);
        galTitleFont = new Font("Segoe UI Semibold", 15.5f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        galDescFont = new Font("Segoe UI", 13 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        tipFont = new Font("Segoe UI", 13 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        setupHeadFont = new Font("Segoe UI Semibold", 19 * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        cardNameFont = new Font("Segoe UI", 15 * scale, FontStyle.Bold, GraphicsUnit.Pixel);
        setupQFont = new Font("Segoe UI", 15.5f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
        choiceFont = new Font("Segoe UI", 14.5f * scale, FontStyle.Regular, GraphicsUnit.Pixel);

        // Redraws the list while an agent runs, for its pulse.
        pulseTimer = new Timer { Interval = 40 };
        // Every 40 ms, but it repaints only listRect and only while at least one agent shows
        // "Running…", so an idle screen doesn't redraw.
        pulseTimer.Tick += delegate
        {
            if (gallery) return;
            foreach (AgentInfo a in Agents)
                if (a.Status == "Running…") { Invalidate(listRect); break; }
        };
        pulseTimer.Start();

        // Each tick replaces one non-starter card unless RotateOne finds a reason to skip.
        rotateTimer = new Timer { Interval = RotateMs };
        rotateTimer.Tick += delegate { RotateOne(); };
        rotateTimer.Start();
        // Started by ReplaceSlot when a card comes in; it repaints every 30 ms while any card is
        // younger than FadeMs, then stops itself after one last full repaint that draws the cards
        // without a veil.
        fadeTimer = new Timer { Interval = 30 };
        fadeTimer.Tick += delegate
        {
            bool any = false;
            foreach (DateTime s in shownSince)
                if ((DateTime.Now - s).TotalMilliseconds < FadeMs) any = true;
            if (!any) fadeTimer.Stop();
            Invalidate();
        };
    }

    /// <summary>
    /// Reads the file straight from disk, so it needs no screen instance and doesn't touch Agents.
    /// True as soon as one agent has a frequency other than "As needed" and a status other than
    /// "paused"; a missing frequency counts as "As needed". A missing file, unreadable JSON or a
    /// missing "agents" key falls into the catch and gives false.
    /// </summary>
    internal static bool AnyScheduled()
    {
        try
        {
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> root = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(AgentsFile));
            foreach (object item in (object[])root["agents"])
            {
                Dictionary<string, object> o = (Dictionary<string, object>)item;
                if ((Str(o, "frequency") ?? "As needed") != "As needed" && Str(o, "status") != "paused")
                    return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// The static Connectors.Changed event would otherwise keep calling this closed form. Timers
    /// are stopped before disposal so no tick runs on a closed form; Agents and Suggestions stay in
    /// memory because they are static.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        Connectors.Changed -= OnConnectorsChanged;
        rotateTimer.Stop(); rotateTimer.Dispose();
        fadeTimer.Stop(); fadeTimer.Dispose();
        pulseTimer.Stop(); pulseTimer.Dispose();
        agentsTimer.Stop(); agentsTimer.Dispose();
        foreach (Font f in new[] { titleFont, subFont, tabFont, headFont, nameFont, resultFont, cellFont, pillFont, actionFont, noteFont, cardFont, quoteFont,
                                   galTitleFont, galDescFont, tipFont, setupHeadFont, cardNameFont, setupQFont, choiceFont }) f.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Esc closes the setup first, then the open category, then the gallery.
        if (setup != null && e.KeyCode == Keys.Escape)
        {
            e.Handled = true;
            CloseSetup();
            Invalidate();
            return;
        }
        if (gallery && openCategory != null && e.KeyCode == Keys.Escape)
        {
            e.Handled = true;
            openCategory = null;
            galleryScroll = 0;
            BuildHits();
            Invalidate();
            return;
        }
        // Reached only when no setup is open and no category is open, so the third Esc leaves the
        // gallery.
        if (gallery && e.KeyCode == Keys.Escape)
        {
            e.Handled = true;
            ShowGallery(false);
            return;
        }
        // Keys other than these Esc cases go to the base overlay.
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Keeps Agents order, which ReloadAgents sorted newest first. A fresh list is built on each
    /// call; Columns, BuildHits, PaintMain and RowAt each call it, so their row indices agree only
    /// while Agents and tab stay the same between those calls.
    /// </summary>
    private List<AgentInfo> ListedAgents()
    {
        List<AgentInfo> list = new List<AgentInfo>();
        foreach (AgentInfo a in Agents)
            if (OnTab(a, tab)) list.Add(a);
        return list;
    }

    /// <summary>
    /// Drives the number shown on each tab label, such as "Paused  2".
    /// </summary>
    private int Count(int t)
    {
        int n = 0;
        foreach (AgentInfo a in Agents)
            if (OnTab(a, t)) n++;
        return n;
    }

    /// <summary>
    /// Paused is judged by the shown Status only, so an agent held for tokens keeps its tab even
    /// though its icon and tooltip show it as paused. A scheduled, active agent appears on tabs 0
    /// and 1; any t other than 0 to 3 matches nothing except through t == 0.
    /// </summary>
    private static bool OnTab(AgentInfo a, int t)
    {
        bool paused = a.Status == "Paused";
        if (t == 0) return true;
        if (t == 1) return a.Scheduled && !paused;
        if (t == 2) return !a.Scheduled && !paused;
        return t == 3 && paused;
    }

    /// <summary>
    /// How many cards fit across the strip: each card needs 190 px in style 5, 150 in style 4 and
    /// 200 otherwise, plus a 12 px gap. With Px returning its argument and a strip 1000 wide in
    /// style 5: (1000 + 12) / 202 = 5 slots. The result is clamped to at least 2 and at most 6, or
    /// 8 in style 4.
    /// </summary>
    private int StripSlots()
    {
        int gap = Px(12);
        int fit = (stripRect.Width + gap) / ((CardStyle == 5 ? Px(190) : Comic ? Px(150) : Px(200)) + gap);
        return Math.Max(2, Math.Min(CardStyle == 5 ? 6 : Comic ? 8 : 6, fit));
    }

    /// <summary>
    /// First catalog entry, in catalog order, that is not dismissed, added, reusable or already on
    /// the strip; null when none is left.
    /// </summary>
    private Suggestion NextSuggestion()
    {
        foreach (Suggestion s in Suggestions)
            if (!s.Dismissed && !s.Added && !s.Reusable && !shown.Contains(s))
                return s;
        return null;
    }

    /// <summary>
    /// Brings the strip to the slot count: the reusable card is taken out, the rest are trimmed
    /// from the end or topped up with NextSuggestion, and the reusable card is put back last. With
    /// 5 slots and a reusable entry, that is 4 regular cards plus the reusable one.
    /// </summary>
    private void FillStrip()
    {
        int slots = StripSlots();
        // Find returns only the first reusable entry, so at most one reusable card is ever on the
        // strip.
        Suggestion reusable = Suggestions.Find(x => x.Reusable);
        int at = shown.IndexOf(reusable);
        if (at >= 0)
        {
            shown.RemoveAt(at);
            shownSince.RemoveAt(at);
        }
        // If NextSuggestion runs out, the strip stays shorter than room.
        int room = reusable != null ? slots - 1 : slots;
        while (shown.Count > room)
        {
            // Trimming from the end keeps the cards on the left in place when the window narrows.
            shown.RemoveAt(shown.Count - 1);
            shownSince.RemoveAt(shownSince.Count - 1);
        }
        while (shown.Count < room)
        {
            Suggestion next = NextSuggestion();
            if (next == null) break;
            shown.Add(next);
            // MinValue means a card filled in this way shows at once, with no fade.
            shownSince.Add(DateTime.MinValue);
        }
        if (reusable != null)
        {
            shown.Add(reusable);
            shownSince.Add(DateTime.MinValue);
        }
    }

    /// <summary>
    /// After a reload, keeps the strip showing the first eligible suggestions in catalog order
    /// while never growing it: room is the current number of regular cards. Walking from the end
    /// lets RemoveAt run without shifting unvisited indices. A card no longer wanted, for example
    /// one just marked Added, is swapped for the first wanted entry not yet shown, or removed when
    /// none is left. Example: room 3, wanted A, B, C, shown A, X, C, so X becomes B.
    /// </summary>
    private void SettleStrip()
    {
        if (shown.Count == 0) return;
        List<Suggestion> wanted = new List<Suggestion>();
        // The reusable card is not counted and is never replaced or removed here.
        int room = shown.Count - shown.FindAll(x => x.Reusable).Count;
        foreach (Suggestion s in Suggestions)
        {
            if (wanted.Count >= room) break;
            if (!s.Dismissed && !s.Added && !s.Reusable) wanted.Add(s);
        }
        for (int i = shown.Count - 1; i >= 0; i--)
        {
            if (shown[i].Reusable || wanted.Contains(shown[i])) continue;
            Suggestion fill = null;
            foreach (Suggestion w in wanted)
                if (!shown.Contains(w)) { fill = w; break; }
            // No fill left means the strip loses one card, so its length only stays the same or
            // shrinks.
            if (fill == null)
            {
                shown.RemoveAt(i);
                shownSince.RemoveAt(i);
            }
            else
            {
                shown[i] = fill;
                shownSince[i] = DateTime.MinValue;
            }
        }
    }

    /// <summary>
    /// Out-of-range slots are ignored. The new card fades in from now; with nothing left to offer,
    /// the slot is removed and later cards shift left.
    /// </summary>
    private void ReplaceSlot(int i)
    {
        if (i < 0 || i >= shown.Count) return;
        Suggestion next = NextSuggestion();
        if (next == null)
        {
            shown.RemoveAt(i);
            shownSince.RemoveAt(i);
        }
        else
        {
            shown[i] = next;
            // Restarting the fade timer is needed because it stops itself once no card is fading.
            shownSince[i] = DateTime.Now;
            fadeTimer.Start();
        }
        // Only style 5 strip height depends on the cards' text, so a full relayout happens only
        // when the height actually changed.
        if (StripHeight() != stripRect.Height) LayoutContent();
        BuildHits();
        Invalidate();
    }

    /// <summary>
    /// Runs on the rotate timer. Starter cards are never replaced; the search starts at rotateSlot
    /// and wraps. With 4 cards and rotateSlot 5, the first slot tried is 5 % 4 = 1.
    /// </summary>
    private void RotateOne()
    {
        if (gallery || shown.Count == 0 || !Visible) return;
        Point mouse = PointToClient(Cursor.Position);
        // The strip plus a 30 px band above it, which covers the heading and its links, so cards
        // don't change under the pointer.
        if (new Rectangle(stripRect.X, stripRect.Y - Px(30), stripRect.Width, stripRect.Height + Px(30)).Contains(mouse)) return;
        // The strip behind an open setup panel is left alone.
        if (setup != null) return;
        for (int i = 0; i < shown.Count; i++)
        {
            // rotateSlot can grow past the card count; the modulo brings it back into range.
            int slot = (rotateSlot + i) % shown.Count;
            if (!shown[slot].Starter)
            {
                ReplaceSlot(slot);
                rotateSlot = slot + 1;
                break;
            }
        }
        // Cards changed under the mouse, so the hovered hit is recomputed from the new hits.
        hot = HitAt(mouse);
    }

    /// <summary>
    /// A regular suggestion is marked Added at once so it leaves the strip, and its slot is
    /// replaced before the reply comes back. Only an explicit ok:false in the reply resets Added;
    /// AgentsRefused then shows the error and forces a reload. A reusable suggestion is never
    /// marked and can be added any number of times.
    /// </summary>
    private void AddAgent(Suggestion s, List<string> answers)
    {
        if (s.Added) return;
        // Repeating suggestions take their frequency from the last answer, so the frequency
        // question has to be the last question of such a suggestion.
        if (!s.Reusable) s.Added = true;
        string frequency = "As needed";
        // Request text and answers go to the executable as paths to temporary files, not as
        // command-line text.
        if (s.Repeats && answers.Count > 0) frequency = SimpleFrequency(answers[answers.Count - 1]);
        List<string> args = new List<string> { "add", "--name", s.Title, "--frequency", frequency, "--catalog-id", s.Id, "--request-file", TempFile(RequestFor(s, answers)), "--answers-file", AnswersFile(answers), "--files-dir", ToolbarForm.FilesFolder() };
        AddAskFirstFlag(args, s, answers);
        AgentsAsk(delegate (Dictionary<string, object> reply)
        {
            if (reply != null && reply.ContainsKey("id")) freshAgentId = reply["id"] as string;
            // The id is stored so the next reload can flash and show the new row.
            if (reply != null && reply.ContainsKey("ok") && !Flag(reply, "ok")) s.Added = false;
            AgentsRefused(reply);
        }, args.ToArray());
        // Only a card still on the strip is replaced; an add from the gallery finds no slot and
        // changes nothing on the strip.
        int slot = shown.IndexOf(s);
        if (slot >= 0 && !s.Reusable) ReplaceSlot(slot);
    }

    /// <summary>
    /// Local fields are updated before the command runs so the row shows the new frequency at once;
    /// Status is left as it is until the forced reload that follows the command.
    /// </summary>
    private void EditAgent(AgentInfo a, Suggestion s, List<string> answers)
    {
        List<string> args = new List<string> { "edit", a.Id, "--request-file", TempFile(RequestFor(s, answers)), "--answers-file", AnswersFile(answers) };
        if (s.Repeats && answers.Count > 0)
        {
            string frequency = SimpleFrequency(answers[answers.Count - 1]);
            args.Add("--frequency");
            args.Add(frequency);
            // Scheduled follows the same rule as in ReloadAgents: anything but "As needed" is
            // scheduled.
            a.Frequency = frequency;
            a.Scheduled = frequency != "As needed";
        }
        AddAskFirstFlag(args, s, answers);
        a.Answers = answers;
        AgentsCommand(null, args.ToArray());
    }

    /// <summary>
    /// Adds one flag for each answered "askFirst" question: the answer equal to the question's
    /// second choice gives --go-ahead, any other answer, or a question with a single choice, gives
    /// --ask-first.
    /// </summary>
    private static void AddAskFirstFlag(List<string> args, Suggestion s, List<string> answers)
    {
        for (int i = 0; i < s.Questions.Count && i < answers.Count; i++)
        {
            if (s.Questions[i].Kind == "askFirst")
                args.Add(s.Questions[i].Choices.Count > 1 && answers[i] == s.Questions[i].Choices[1] ? "--go-ahead" : "--ask-first");
        }
    }

    /// <summary>
    /// Each call makes a new file with a GUID name in the temp folder, written as UTF-8 without a
    /// byte order mark. A failed write is swallowed and the path is still returned, and this method
    /// never deletes the file.
    /// </summary>
    private static string TempFile(string text)
    {
        string path = Path.Combine(Path.GetTempPath(), "hitgo-agent-" + Guid.NewGuid().ToString("N") + ".txt");
        // A write failure leaves the path naming a file that may not exist.
        try { File.WriteAllText(path, text, new UTF8Encoding(false)); }
        catch { }
        return path;
    }

    /// <summary>
    /// The answers become a JSON array of strings in the temp file.
    /// </summary>
    private static string AnswersFile(List<string> answers)
    {
        return TempFile(new JavaScriptSerializer().Serialize(answers));
    }

    /// <summary>
    /// Quotes one argument the way the Windows command-line parser splits them: backslashes are
    /// doubled only when they come before a quote or the closing quote. For example, a b\ becomes
    /// "a b\\", and x"y becomes "x\"y".
    /// </summary>
    private static string Quote(string arg)
    {
        // An argument without spaces, quotes or tabs is passed as is; an empty one falls through
        // and becomes "" so it still counts as an argument.
        if (arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '"', '\t' }) < 0) return arg;
        StringBuilder quoted = new StringBuilder("\"");
        int slashes = 0;
        foreach (char ch in arg)
        {
            if (ch == '\\') { slashes++; continue; }
            if (ch == '"') quoted.Append('\\', slashes * 2 + 1).Append('"');
            else quoted.Append('\\', slashes).Append(ch);
            slashes = 0;
        }
        // Trailing backslashes are doubled so the closing quote is not escaped.
        quoted.Append('\\', slashes * 2).Append('"');
        return quoted.ToString();
    }

    /// <summary>
    /// Reduces a reply to its id: done is called only when the reply has a string "id"; a null done
    /// ignores the reply, though AgentsAsk still forces a reload.
    /// </summary>
    private void AgentsCommand(Action<string> done, params string[] args)
    {
        AgentsAsk(delegate (Dictionary<string, object> reply)
        {
            if (done != null && reply != null && reply.ContainsKey("id") && reply["id"] is string)
                done((string)reply["id"]);
        }, args);
    }

    /// <summary>
    /// Acts only on an explicit "ok": false. A null reply or one without "ok" is silent. The forced
    /// reload undoes optimistic local changes, such as a row shown as running, before the message
    /// box appears.
    /// </summary>
    private void AgentsRefused(Dictionary<string, object> reply)
    {
        if (reply == null || !reply.ContainsKey("ok") || Flag(reply, "ok")) return;
        ReloadAgents(true);
        MessageBox.Show(this, Str(reply, "error") ?? "hitGO couldn't do that. Please try again.", "hitGO");
    }

    /// <summary>
    /// Runs zalrivia-agents.exe with the given arguments on a background thread, then hands the parsed
    /// JSON reply to done on the UI thread. The reply is null when the process fails to start, or
    /// when its output is not a JSON object. Every call finishes with a forced reload of the agents
    /// file, so the list always reflects what the runner wrote.
    /// </summary>
    private void AgentsAsk(Action<Dictionary<string, object>> done, params string[] args)
    {
        // The command name decides below whether a runner-update refusal also shows a message box.
        string command = args.Length > 0 ? args[0] : "";
        StringBuilder line = new StringBuilder();
        // Every argument is quoted and joined into one command line; a null argument becomes an
        // empty quoted argument.
        foreach (string arg in args)
            line.Append(line.Length > 0 ? " " : "").Append(Quote(arg ?? ""));
        string commandLine = line.ToString();
        new Thread(() =>
        {
            Dictionary<string, object> reply = null;
            // When RunnerCheck says the runner can't be used, no process starts and a refusal
            // reply carrying RunnerCheck.Updating goes to done instead.
            if (!RunnerCheck.Ok())
            {
                reply = new Dictionary<string, object> { { "ok", false }, { "error", RunnerCheck.Updating } };
                if (IsDisposed) return;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        done(reply);
                        // Add and run show the message through AgentsRefused and move through its
                        // own error box, and the import stays silent, so only the other commands,
                        // whose callbacks ignore errors, get a box here.
                        if (command != "add" && command != "run" && command != "move" && command != "import-claude-tasks" && !IsDisposed)
                            MessageBox.Show(this, RunnerCheck.Updating, "hitGO");
                        if (!IsDisposed) ReloadAgents(true);
                    });
                }
                catch { }
                return;
            }
            try
            {
                // No shell and no window; only standard output is read.
                ProcessStartInfo info = new ProcessStartInfo(AgentsExe, commandLine) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                using (Process process = Process.Start(info))
                {
                    // ReadToEnd returns when the process closes its output, then WaitForExit
                    // allows up to 10 seconds more.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(10000);
                    // Anything that is not a JSON object gives null: a JSON array gives an
                    // object[], which the cast turns to null, and invalid text throws into the
                    // catch.
                    reply = new JavaScriptSerializer().DeserializeObject(output.Trim()) as Dictionary<string, object>;
                }
            }
            catch { }
            // The catch around BeginInvoke covers a handle destroyed between this check and the
            // call; done always runs before the forced reload.
            if (IsDisposed) return;
            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    done(reply);
                    if (!IsDisposed) ReloadAgents(true);
                });
            }
            catch { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Formats a timestamp for the run columns, or gives null so callers can supply text such as
    /// "Never" or "Soon". A value that is not a string, or that can't be parsed, gives null.
    /// Same-day, next-day and previous-day times read as "Today", "Tomorrow" or "Yesterday" with
    /// the hour; other dates show a short day name, month and day.
    /// </summary>
    private static string When(object iso)
    {
        DateTime t;
        // With DateTimeStyles.None, a string that carries a zone or offset is converted to local
        // time, so the day comparisons below use the local calendar.
        if (!(iso is string) || !DateTime.TryParse((string)iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return null;
        // h:mm tt takes its AM/PM designator from the current culture.
        if (t.Date == DateTime.Today) return "Today " + t.ToString("h:mm tt");
        if (t.Date == DateTime.Today.AddDays(1)) return "Tomorrow " + t.ToString("h:mm tt");
        if (t.Date == DateTime.Today.AddDays(-1)) return "Yesterday " + t.ToString("h:mm tt");
        return t.ToString("ddd, MMM d");
    }

    /// <summary>
    /// Null both for a missing key and for a value that isn't a string, such as a number.
    /// </summary>
    private static string Str(Dictionary<string, object> o, string key)
    {
        object v;
        if (!o.TryGetValue(key, out v)) return null;
        return v as string;
    }

    /// <summary>
    /// True only for a real JSON true; "true" as a string or 1 gives false.
    /// </summary>
    private static bool Flag(Dictionary<string, object> o, string key)
    {
        object v;
        return o.TryGetValue(key, out v) && v is bool && (bool)v;
    }

    /// <summary>
    /// Rebuilds Agents from the agents file. An unforced call is skipped when the file's write time
    /// hasn't changed. A forced call also counts toward the missing-file rule. Any parse error
    /// falls into the outer catch and leaves the current list unchanged.
    /// </summary>
    private void ReloadAgents(bool force)
    {
        try
        {
            FileInfo file = new FileInfo(AgentsFile);
            if (!file.Exists)
            {
                // A missing file empties the list only on the second miss in a row and only if the
                // list has rows; the counter goes back to zero once the file is back.
                if (++agentsMissing >= 2 && Agents.Count > 0)
                {
                    Agents.Clear();
                    BuildHits();
                    Invalidate();
                }
                return;
            }
            agentsMissing = 0;
            // Forced calls come from AgentsAsk and from AgentsRefused and always reparse.
            if (!force && file.LastWriteTimeUtc == agentsFileTime) return;
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            string text;
            // A file still being written can throw IOException; returning without recording the
            // time makes the next tick try again.
            try { text = File.ReadAllText(AgentsFile); }
            catch (IOException) { return; }
            Dictionary<string, object> root = (Dictionary<string, object>)json.DeserializeObject(text);
            // The time is recorded only after the JSON parsed, so invalid content is read again on
            // the next tick.
            agentsFileTime = file.LastWriteTimeUtc;

            // ConfirmDelete and AddedAt exist only on the screen, not in the file, and every
            // AgentInfo is recreated on each reload, so they are carried over by id. Agents
            // without an id lose them.
            HashSet<string> confirming = new HashSet<string>();
            Dictionary<string, DateTime> addedAt = new Dictionary<string, DateTime>();
            foreach (AgentInfo old in Agents)
            {
                if (old.ConfirmDelete) confirming.Add(old.Id);
                if (old.AddedAt != DateTime.MinValue) addedAt[old.Id] = old.AddedAt;
            }

            List<AgentInfo> loaded = new List<AgentInfo>();
            foreach (object item in (object[])root["agents"])
            {
                Dictionary<string, object> o = (Dictionary<string, object>)item;
                string status = Str(o, "status") ?? "ready";
                string frequency = Str(o, "frequency") ?? "As needed";
                // running and queued both show "Running…"; paused, active map to their words;
                // anything else, including a missing status, shows "Ready".
                string shownStatus = status == "running" || status == "queued" ? "Running…" : status == "paused" ? "Paused" : status == "active" ? "Active" : "Ready";
                bool scheduled = frequency != "As needed";
                // Paused agents show "Paused"; scheduled ones show nextRunAt or "Soon"; as-needed
                // ones show "When you run it".
                string next = shownStatus == "Paused" ? "Paused" : scheduled ? (When(o.ContainsKey("nextRunAt") ? o["nextRunAt"] : null) ?? "Soon") : "When you run it";
                string last = When(o.ContainsKey("lastRunAt") ? o["lastRunAt"] : null) ?? "Never";
                AgentInfo agent = new AgentInfo(Str(o, "name") ?? "Agent", Str(o, "result") ?? "It hasn't run yet.", scheduled, frequency, next, last, shownStatus);
                agent.Id = Str(o, "id");
                agent.Unread = Flag(o, "unread");
                agent.NeedsYou = Str(o, "needsYou");
                agent.CatalogId = Str(o, "catalogId");
                agent.Request = Str(o, "request");
                agent.Queued = status == "queued";
                agent.AddedRaw = Str(o, "addedAt");
                agent.ImportedFrom = Str(o, "importedFrom");
                agent.RealSchedule = Str(o, "realSchedule");
                agent.ClaudeActive = Flag(o, "claudeActive");
                agent.ResumedHere = Flag(o, "resumedHere");
                agent.Held = Flag(o, "heldForTokens");
                // Held changes only the next-run text; Status stays, so the agent stays on its
                // tab.
                if (agent.Held) agent.Next = "Paused: out of tokens";
                // Where MovesHere is true, the last and next run come from the claudeLastRunAt and
                // claudeNextRunAt fields; the next run is replaced only while ClaudeActive is set,
                // with "In Claude" as fallback.
                if (agent.MovesHere)
                {
                    agent.Last = When(o.ContainsKey("claudeLastRunAt") ? o["claudeLastRunAt"] : null) ?? "Never";
                    if (agent.ClaudeActive)
                        agent.Next = When(o.ContainsKey("claudeNextRunAt") ? o["claudeNextRunAt"] : null) ?? "In Claude";
                }
                object answers;
                // Each answer becomes a string; a JSON null becomes an empty string so the list
                // keeps one entry per question.
                if (o.TryGetValue("answers", out answers) && answers is object[])
                {
                    agent.Answers = new List<string>();
                    foreach (object answer in (object[])answers)
                        agent.Answers.Add(answer == null ? "" : answer.ToString());
                }
                // The delete confirmation survives a reload only for an agent that still has the
                // same id.
                agent.ConfirmDelete = agent.Id != null && confirming.Contains(agent.Id);
                DateTime when;
                if (agent.Id != null && addedAt.TryGetValue(agent.Id, out when)) agent.AddedAt = when;
                // The new agent's row is matched once, then freshAgentId is cleared so later
                // reloads don't reset the tab again.
                if (agent.Id != null && agent.Id == freshAgentId)
                {
                    agent.AddedAt = DateTime.Now;
                    freshAgentId = null;
                    tab = 0;
                    scrollY = 0;
                }
                loaded.Add(agent);
            }
            // Descending ordinal order of the raw addedAt text; agents without addedAt compare as
            // empty and go to the end.
            loaded.Sort((x, y) => string.CompareOrdinal(y.AddedRaw ?? "", x.AddedRaw ?? ""));
            Agents.Clear();
            Agents.AddRange(loaded);
            // Marks the catalog entries of every loaded agent as Added; nothing here clears Added,
            // which only a failed add or a confirmed delete does.
            foreach (AgentInfo agent in loaded) MarkAdded(agent.CatalogId);
            SettleStrip();
            // Before the handle exists, ClientSize isn't final, so relayout waits for the base
            // form; otherwise it runs only when the strip height changed.
            if (IsHandleCreated && StripHeight() != stripRect.Height) LayoutContent();
            BuildHits();
            Invalidate();
        }
        catch { }
    }

    private void ShowGallery(bool on)
    {
        // Both directions reset the gallery scroll and close any open category.
        gallery = on;
        galleryScroll = 0;
        openCategory = null;
        if (!on)
        {
            tab = 0;
            scrollY = 0;
            FillStrip();
        }
        BuildHits();
        // The hits just changed under the mouse, so the hovered one is found again from the
        // cursor.
        hot = HitAt(PointToClient(Cursor.Position));
        Invalidate();
    }

    /// <summary>
    /// Places the list columns from the right: the action buttons take the last 190 px, NEXT RUN
    /// and LAST RUN share 300 px before them, and HOW OFTEN fits the widest frequency text plus 28,
    /// at least 170. With Px returning its argument and a list at X 40, width 1000: actions at 850,
    /// runs at 550, freq at 380, name at 102. A column that is dropped comes back as -1.
    /// </summary>
    private void Columns(out int icon, out int name, out int freq, out int runs, out int actions, out int right)
    {
        right = listRect.Right;
        int act = right - Px(190);
        icon = listRect.X + Px(18);
        int nm = icon + Px(44);
        actions = act;
        name = nm;
        int wRuns = Px(300);
        int wFreq = Px(170);
        foreach (AgentInfo a in ListedAgents())
            wFreq = Math.Max(wFreq, TextRenderer.MeasureText(a.ShownFrequency, cellFont, Size.Empty, TextFormatFlags.NoPadding).Width + Px(28));
        // Frequency width is capped at two fifths of what's left after the runs column, but never
        // below 170.
        wFreq = Math.Min(wFreq, Math.Max(Px(170), (act - nm - wRuns - Px(12)) * 2 / 5));
        freqWidth = wFreq;
        bool showRuns = true;
        bool showFreq = true;
        // Room for the name after the shown columns; the runs column is dropped first and the
        // frequency column second whenever the name would get less than 240 px.
        Func<int> nameRoom = () => act - nm - (showRuns ? wRuns : 0) - (showFreq ? wFreq : 0) - Px(12);
        if (nameRoom() < Px(240)) showRuns = false;
        if (nameRoom() < Px(240)) showFreq = false;
        // Columns are placed right to left starting at the action buttons.
        int x = act;
        if (showRuns) { x -= wRuns; runs = x; } else runs = -1;
        if (showFreq) { x -= wFreq; freq = x; } else freq = -1;
    }

    /// <summary>
    /// The name cell ends 16 px before the first column shown to its right; dropped columns are -1
    /// and fail the &gt; 0 test.
    /// </summary>
    private int NameEnd(int freq, int runs, int actions)
    {
        int end = freq > 0 ? freq : runs > 0 ? runs : actions;
        return end - Px(16);
    }

    private int RowH { get { return Px(30); } }
    private int HeadH { get { return Px(30); } }

    /// <summary>
    /// A 22 px icon centred vertically in the 30 px row.
    /// </summary>
    private Rectangle StatusIconRect(int icon, int rowY)
    {
        int size = Px(22);
        return new Rectangle(icon, rowY + (RowH - size) / 2, size, size);
    }

    /// <summary>
    /// Two arrangements: with suggestions first, heading, strip, agents heading, tabs and list are
    /// stacked down from 100 px and the list takes what is left above a 64 px bottom margin, at
    /// least 120 tall. Otherwise the list is on top and the strip is pinned to the bottom margin.
    /// FillStrip runs after the strip rectangle is set because the slot count depends on its width.
    /// </summary>
    protected override void LayoutContent()
    {
        int width = ClientSize.Width;
        int height = ClientSize.Height;
        int top = Px(100);
        int bottom = Px(64);
        int stripH = StripHeight();
        // Top to bottom: 32 px from strip heading to strip, 28 from strip to agents heading, 34 to
        // the tabs, 56 to the list.
        if (suggestionsFirst)
        {
            suggHeadY = top;
            stripRect = new Rectangle(Px(40), top + Px(32), width - Px(80), stripH);
            activeHeadY = stripRect.Bottom + Px(28);
            tabsY = activeHeadY + Px(34);
            int listY = tabsY + Px(56);
            listRect = new Rectangle(Px(40), listY, width - Px(80), Math.Max(Px(120), height - listY - bottom));
        }
        else
        {
            activeHeadY = top;
            tabsY = top + Px(34);
            int listY = tabsY + Px(56);
            // The strip is pushed down so the list keeps at least 120 px. Example with Px
            // returning its argument, height 800 and strip height 200: listY 190, stripY = max(190
            // + 180, 800 - 64 - 200) = 536, strip heading at 504, list height 504 - 28 - 190 =
            // 286.
            int stripY = Math.Max(listY + Px(120) + Px(28) + Px(32), height - bottom - stripH);
            stripRect = new Rectangle(Px(40), stripY, width - Px(80), stripH);
            suggHeadY = stripY - Px(32);
            listRect = new Rectangle(Px(40), listY, width - Px(80), suggHeadY - Px(28) - listY);
        }
        // The gallery area doesn't depend on the strip or list and fills the window below the
        // title, with a 24 px bottom margin.
        galleryRect = new Rectangle(Px(40), Px(106), width - Px(80), Math.Max(Px(120), height - Px(106) - Px(24)));
        // FillStrip needs the new stripRect width, and BuildHits needs both the new rectangles and
        // the filled strip.
        FillStrip();
        BuildHits();
    }

    /// <summary>
    /// Rebuilds every hit of the current view. In the main view: the heading links, one card hit
    /// per shown card with its close and connect hits added first so they win in HitAt, one tab hit
    /// per tab, and the row buttons of every listed agent. Rows scrolled outside the list still get
    /// hits; HitAt filters them by listRect. It ends with BuildSetup so an open panel is laid out
    /// again too.
    /// </summary>
    private void BuildHits()
    {
        hits.Clear();
        if (gallery)
        {
            BuildGalleryHits();
            return;
        }
        // The "more agents" link is right-aligned at the strip heading; the move-up link sits at
        // the right of the agents heading when suggestions are first, or 28 px left of the more
        // link otherwise.
        int moreW = TextRenderer.MeasureText(MoreLink, actionFont, Size.Empty, TextFormatFlags.NoPadding).Width + Px(12);
        hits.Add(new Hit { R = new Rectangle(stripRect.Right - moreW, suggHeadY, moreW, Px(26)), Kind = "seemore" });
        int moveW = TextRenderer.MeasureText(MoveUp, actionFont, Size.Empty, TextFormatFlags.NoPadding).Width + Px(12);
        if (suggestionsFirst)
            hits.Add(new Hit { R = new Rectangle(listRect.Right - moveW, activeHeadY, moveW, Px(26)), Kind = "moveup" });
        else
            hits.Add(new Hit { R = new Rectangle(stripRect.Right - moreW - Px(28) - moveW, suggHeadY, moveW, Px(26)), Kind = "moveup" });

        int gap = Px(12);
        int count = shown.Count;
        if (count > 0)
        {
            // Card width divides the strip by the slot count even when fewer cards are shown, so a
            // short strip keeps the same card width and stays left-aligned. Example: strip 1000, 5
            // slots, gap 12: (1000 - 48) / 5 = 190.
            int cardW = (stripRect.Width - gap * (StripSlots() - 1)) / StripSlots();
            for (int i = 0; i < count; i++)
            {
                Rectangle card = new Rectangle(stripRect.X + i * (cardW + gap), stripRect.Y, cardW, stripRect.Height);
                // The reusable card gets no close button and can't be dismissed.
                if (!shown[i].Reusable)
                    hits.Add(new Hit { R = new Rectangle(card.Right - Px(28), card.Y + Px(6), Px(22), Px(22)), Kind = "suggx", Sugg = shown[i], Slot = i });
                // Only style 5 draws the connect link, so only style 5 gets its hit.
                if (CardStyle == 5 && shown[i].NeedsSay != null)
                    hits.Add(new Hit { R = NeedsLinkRect(card, shown[i]), Kind = "connect", Sugg = shown[i], Slot = i });
                hits.Add(new Hit { R = card, Kind = "sugg", Sugg = shown[i], Slot = i });
            }
        }

        int x = Px(40);
        for (int t = 0; t < Tabs.Length; t++)
        {
            string label = Tabs[t] + "  " + Count(t);
            int tabW = TextRenderer.MeasureText(label, tabFont, Size.Empty, TextFormatFlags.NoPadding).Width + Px(24);
            hits.Add(new Hit { R = new Rectangle(x, tabsY, tabW, Px(36)), Kind = "tab", Tab = t });
            x += tabW + Px(6);
        }

        int icon, name, freq, runs, actions, right;
        Columns(out icon, out name, out freq, out runs, out actions, out right);
        int rowH = RowH;
        // Rows start under the header and move up with scrollY.
        int y = listRect.Y + HeadH - scrollY;
        List<AgentInfo> listed = ListedAgents();
        foreach (AgentInfo a in listed)
        {
            hits.Add(new Hit { R = StatusIconRect(icon, y), Kind = "status", Agent = a });
            int buttonH = Px(24);
            int buttonY = y + (rowH - buttonH) / 2;
            int buttonX = actions;
            // While a row confirms a delete, its Delete and Cancel buttons replace all its other
            // buttons.
            if (a.ConfirmDelete)
            {
                hits.Add(new Hit { R = new Rectangle(right - Px(16) - Px(70), buttonY, Px(70), buttonH), Kind = "cancel", Agent = a });
                hits.Add(new Hit { R = new Rectangle(right - Px(16) - Px(70) - Px(6) - Px(70), buttonY, Px(70), buttonH), Kind = "confirm", Agent = a });
            }
            else
            {
                // Agents where MovesHere is true get a move button in the run position instead of
                // run, and no pause button.
                hits.Add(new Hit { R = new Rectangle(buttonX, buttonY, Px(38), buttonH), Kind = a.MovesHere ? "move" : "run", Agent = a });
                buttonX += Px(38) + Px(8);
                // The pause button sits 8 px to the right of the 38 px go button.
                if (a.Scheduled && !a.MovesHere)
                    hits.Add(new Hit { R = new Rectangle(buttonX, buttonY, Px(66), buttonH), Kind = "pause", Agent = a });
                hits.Add(new Hit { R = new Rectangle(right - Px(14) - Px(26), buttonY - Px(1), Px(26), Px(26)), Kind = "delete", Agent = a });
                // The pen button appears only when the agent's catalog entry can still be found,
                // since editing reopens that entry's questions.
                if (CatalogAgent(a) != null)
                    hits.Add(new Hit { R = new Rectangle(right - Px(14) - Px(26) - Px(6) - Px(26), buttonY - Px(1), Px(26), Px(26)), Kind = "edit", Agent = a });
                if (freq > 0)
                {
                    // The dropdown hit covers the frequency text, capped at the column width less
                    // 20, plus the arrow and 8 px.
                    int freqW = Math.Min(freqWidth - Px(20), TextRenderer.MeasureText(a.ShownFrequency, cellFont, Size.Empty, TextFormatFlags.NoPadding).Width)
                        + TextRenderer.MeasureText("  ▾", cellFont, Size.Empty, TextFormatFlags.NoPadding).Width + Px(8);
                    hits.Add(new Hit { R = new Rectangle(freq - Px(4), y + (rowH - Px(24)) / 2, freqW, Px(24)), Kind = "freq", Agent = a });
                }
            }
            y += rowH;
        }
        // Used by scrolling and the scrollbar, so it must be set before the list is scrolled or
        // painted.
        contentHeight = HeadH + listed.Count * rowH;
        // Keeps the setup panel laid out against the same window size as the hits.
        BuildSetup();
    }

    /// <summary>
    /// Distinct categories, in Catalog.CategoryOrder order; a category missing from that order gets
    /// 999 and goes after all listed ones.
    /// </summary>
    private List<string> Categories()
    {
        List<string> categories = new List<string>();
        foreach (Suggestion s in Suggestions)
            if (!categories.Contains(s.Category)) categories.Add(s.Category);
        // List.Sort is not stable, so categories that share a rank, such as several unlisted ones,
        // have no fixed order among themselves.
        categories.Sort((a, b) =>
        {
            int ia, ib;
            if (!Catalog.CategoryOrder.TryGetValue(a, out ia)) ia = 999;
            if (!Catalog.CategoryOrder.TryGetValue(b, out ib)) ib = 999;
            return ia.CompareTo(ib);
        });
        return categories;
    }

    private int CountIn(string category)
    {
        int n = 0;
        foreach (Suggestion s in Suggestions)
            if (s.Category == category) n++;
        return n;
    }

    /// <summary>
    /// Adds the gallery's hits: a back button left of the close button, then either one tile per
    /// category or one card per catalog entry of the open category. Everything below the back
    /// button is shifted up by galleryScroll, and galleryHeight is measured without that shift.
    /// </summary>
    private void BuildGalleryHits()
    {
        string back = openCategory != null ? "←  More Agents" : "←  My Agents";
        int backW = TextRenderer.MeasureText(back, closeFont, Size.Empty, TextFormatFlags.NoPadding).Width + Px(44);
        // The label is kept on the hit because painting reads it from there.
        hits.Add(new Hit { R = new Rectangle(closeRect.X - Px(12) - backW, closeRect.Y, backW, closeRect.Height), Kind = "back", Label = back });
        int gap = Px(14);
        int y = galleryRect.Y - galleryScroll;
        if (openCategory == null)
        {
            List<string> categories = Categories();
            TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
            tileNameW = 0;
            tileNumW = 0;
            foreach (string c in categories)
            {
                tileNameW = Math.Max(tileNameW, TextRenderer.MeasureText(c, galTitleFont, Size.Empty, flags).Width);
                tileNumW = Math.Max(tileNumW, TextRenderer.MeasureText(CountIn(c).ToString(), resultFont, Size.Empty, flags).Width);
            }
            // Tile width is the same for every tile: 16 + 28 box + 16 + name + 24 + number + "
            // agents" + 22, matching PaintCategoryBar's positions.
            int tileW = Px(16) + Px(28) + Px(16) + tileNameW + Px(24) + tileNumW + TextRenderer.MeasureText(" agents", resultFont, Size.Empty, flags).Width + Px(22);
            tileW = Math.Min(tileW, galleryRect.Width);
            int tileH = Px(60);
            int tileGap = Px(12);
            // Tiles per row, at least one. Example: gallery width 1000, tile width 300, gap 12:
            // (1000 + 12) / 312 = 3 per row.
            int perRow = Math.Max(1, (galleryRect.Width + tileGap) / (tileW + tileGap));
            for (int i = 0; i < categories.Count; i++)
                hits.Add(new Hit { R = new Rectangle(galleryRect.X + i % perRow * (tileW + tileGap), y + i / perRow * (tileH + tileGap), tileW, tileH), Kind = "gcat", Label = categories[i] });
            // Rounds up to whole rows: 7 tiles at 3 per row take 3 rows.
            y += (categories.Count + perRow - 1) / perRow * (tileH + tileGap);
        }
        else
        {
            // Cards per row need 200 px each plus the gap, with at most 8 and at least 1 per row.
            int perRow = Math.Max(1, Math.Min(8, (galleryRect.Width + gap) / (Px(200) + gap)));
            int cardW = (galleryRect.Width - gap * (perRow - 1)) / perRow;
            List<Suggestion> inCategory = new List<Suggestion>();
            foreach (Suggestion s in Suggestions)
                if (s.Category == openCategory) inCategory.Add(s);
            // Each row is as tall as its tallest card, so all cards in a row line up.
            for (int row = 0; row * perRow < inCategory.Count; row++)
            {
                int rowH = 0;
                for (int i = row * perRow; i < Math.Min(inCategory.Count, (row + 1) * perRow); i++)
                    rowH = Math.Max(rowH, CardHeightFor(inCategory[i], cardW));
                for (int i = row * perRow; i < Math.Min(inCategory.Count, (row + 1) * perRow); i++)
                {
                    Rectangle card = new Rectangle(galleryRect.X + i % perRow * (cardW + gap), y, cardW, rowH);
                    if (CardStyle == 5 && inCategory[i].NeedsSay != null)
                        hits.Add(new Hit { R = NeedsLinkRect(card, inCategory[i]), Kind = "gconnect", Sugg = inCategory[i] });
                    hits.Add(new Hit { R = card, Kind = "gadd", Sugg = inCategory[i] });
                }
                y += rowH + gap;
            }
        }
        // Total content height, used to clamp the scroll and size the scrollbar.
        galleryHeight = y + galleryScroll - galleryRect.Y;
        BuildSetup();
    }

    /// <summary>
    /// The setup panel is painted last, over either view.
    /// </summary>
    protected override void PaintContent(Graphics g)
    {
        if (gallery) PaintGallery(g);
        else PaintMain(g);
        // PaintSetup dims whatever was drawn before it.
        if (setup != null) PaintSetup(g);
    }

    /// <summary>
    /// Paints the main view from the current hits; hits must have been rebuilt for the same layout,
    /// scroll and tab.
    /// </summary>
    private void PaintMain(Graphics g)
    {
        int width = ClientSize.Width;
        Ui.Text(g, "My Agents", titleFont, new Rectangle(Px(40), Px(26), width - Px(200), Px(44)), Ink, TextFormatFlags.Default);
        Ui.Text(g, "Tasks your AI runs for you on a schedule, plus ones you can run again anytime.", subFont, new Rectangle(Px(40), Px(62), width - Px(200), Px(24)), Ink2, TextFormatFlags.EndEllipsis);
        PaintStrip(g);
        Ui.Text(g, "ACTIVE AGENTS", headFont, new Rectangle(Px(40), activeHeadY, Px(300), Px(26)), Ink2, TextFormatFlags.VerticalCenter);
        foreach (Hit h in hits)
            if (h.Kind == "moveup")
                Ui.Text(g, MoveUp, actionFont, h.R, hot == h ? Color.FromArgb(0, 70, 140) : Accent, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        foreach (Hit h in hits)
        {
            if (h.Kind != "tab") continue;
            bool current = h.Tab == tab;
            bool over = hot == h;
            if (current || over)
                Ui.Button(g, h.R, Px(18), current ? Color.FromArgb(226, 236, 248) : Color.FromArgb(236, 236, 239), Color.Empty);
            Ui.Text(g, Tabs[h.Tab] + "  " + Count(h.Tab), tabFont, h.R, current ? Accent : Ink2, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        Ui.Button(g, listRect, Px(12), Color.White, Line);
        Region oldClip = g.Clip;
        // First clip: the list's interior, inside its 1 px border.
        g.SetClip(new Rectangle(listRect.X + 1, listRect.Y + 1, listRect.Width - 2, listRect.Height - 2));
        int icon, name, freq, runs, actions, right;
        Columns(out icon, out name, out freq, out runs, out actions, out right);
        int nameEnd = NameEnd(freq, runs, actions);
        int rowH = RowH;
        int headH = HeadH;
        int y = listRect.Y + headH - scrollY;
        // Rows are clipped to below the header, so a row scrolled up doesn't draw over the column
        // titles.
        g.SetClip(new Rectangle(listRect.X + 1, listRect.Y + headH + 1, listRect.Width - 2, listRect.Height - headH - 2));
        List<AgentInfo> listed = ListedAgents();
        if (listed.Count == 0)
            Ui.Text(g, tab == 3 ? "Nothing is paused." : "No agents here yet.", cellFont, new Rectangle(listRect.X, y + Px(30), listRect.Width, Px(30)), Ink2, TextFormatFlags.HorizontalCenter);
        foreach (AgentInfo a in listed)
        {
            Rectangle row = new Rectangle(listRect.X, y, listRect.Width, rowH);
            // A newly added row is tinted green for 2.5 seconds after its AddedAt.
            bool fresh = (DateTime.Now - a.AddedAt).TotalMilliseconds < 2500;
            if (fresh)
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(232, 246, 236))) g.FillRectangle(b, row);
            }
            else if (a == hoverRow)
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(246, 247, 249))) g.FillRectangle(b, row);
            }
            PaintStatusFigure(g, StatusIconRect(icon, y), a);
            TextFormatFlags cell = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
            // The name cell is only as wide as the name, up to the name column; the result text
            // follows it when at least 40 px remain.
            int nameW = Math.Min(nameEnd - name, TextRenderer.MeasureText(a.Name, nameFont, Size.Empty, TextFormatFlags.NoPadding).Width + Px(2));
            Ui.Text(g, a.Name, nameFont, new Rectangle(name, y, nameW, rowH), Ink, cell);
            int resultX = name + nameW + Px(14);
            if (nameEnd - resultX > Px(40))
                Ui.Text(g, a.Result, cellFont, new Rectangle(resultX, y, nameEnd - resultX, rowH), Ink2, cell);
            if (runs > 0)
            {
                Ui.Text(g, a.Next, cellFont, new Rectangle(runs, y, Px(146), rowH), Ink, cell);
                if (!a.ConfirmDelete)
                    Ui.Text(g, a.Last, cellFont, new Rectangle(runs + Px(150), y, Px(146), rowH), Ink2, cell);
            }
            // A confirming row has no dropdown hit, so its frequency is drawn as plain text here.
            if (freq > 0 && a.ConfirmDelete)
                Ui.Text(g, a.ShownFrequency, cellFont, new Rectangle(freq, y, freqWidth - Px(10), rowH), Ink, cell);
            // The question sits left of the two 70 px buttons, right-aligned in a 150 px box.
            if (a.ConfirmDelete)
                Ui.Text(g, "Delete this agent?", actionFont, new Rectangle(right - Px(16) - Px(146) - Px(10) - Px(150), y, Px(150), rowH), Color.FromArgb(196, 43, 28), cell | TextFormatFlags.Right);
            using (Pen p = new Pen(Color.FromArgb(238, 238, 241)))
                g.DrawLine(p, listRect.X + Px(16), y + rowH - 1, listRect.Right - Px(16), y + rowH - 1);
            y += rowH;
        }

        foreach (Hit h in hits)
        {
            // Only row button kinds are drawn in this loop; tabs, cards and status icons are drawn
            // elsewhere.
            if (h.Kind != "run" && h.Kind != "move" && h.Kind != "pause" && h.Kind != "delete" && h.Kind != "confirm" && h.Kind != "cancel" && h.Kind != "edit" && h.Kind != "freq") continue;
            bool over = hot == h;
            bool pressing = down == h && over;
            if (h.Kind == "freq")
            {
                if (over) Ui.Button(g, h.R, Px(5), Color.FromArgb(240, 241, 244), Color.Empty);
                int textW = Math.Min(freqWidth - Px(20), TextRenderer.MeasureText(h.Agent.ShownFrequency, cellFont, Size.Empty, TextFormatFlags.NoPadding).Width);
                Ui.Text(g, h.Agent.ShownFrequency, cellFont, new Rectangle(h.R.X + Px(4), h.R.Y, textW + Px(2), h.R.Height), Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                Ui.Text(g, "▾", cellFont, new Rectangle(h.R.X + Px(4) + textW + Px(6), h.R.Y, Px(14), h.R.Height), over ? Ink : Color.FromArgb(160, 160, 166), TextFormatFlags.VerticalCenter);
            }
            else if (h.Kind == "edit")
            {
                if (over) Ui.Button(g, h.R, h.R.Width / 2f, pressing ? Color.FromArgb(226, 226, 230) : Color.FromArgb(238, 238, 241), Color.Empty);
                DrawPen(g, h.R, over ? Ink : Ink2);
            }
            else if (h.Kind == "delete")
            {
                if (over) Ui.Button(g, h.R, h.R.Width / 2f, pressing ? Color.FromArgb(250, 220, 216) : Color.FromArgb(253, 236, 234), Color.Empty);
                DrawTrash(g, h.R, over ? Color.FromArgb(196, 43, 28) : Ink2);
            }
            else if (h.Kind == "run" || h.Kind == "move")
            {
                PaintGoButton(g, h.R, over, pressing, h.Agent.Status == "Running…");
            }
            else
            {
                string label = h.Kind == "pause" ? (h.Agent.Status == "Paused" ? "Resume" : "Pause") : h.Kind == "confirm" ? "Delete" : "Cancel";
                Color fill, edge, ink;
                if (h.Kind == "confirm")
                {
                    fill = pressing ? Color.FromArgb(160, 30, 20) : over ? Color.FromArgb(214, 52, 36) : Color.FromArgb(196, 43, 28);
                    edge = Color.Empty;
                    ink = Color.White;
                }
                else
                {
                    fill = pressing ? Color.FromArgb(226, 226, 228) : over ? Color.FromArgb(243, 243, 245) : Color.White;
                    edge = Color.FromArgb(205, 205, 210);
                    ink = Ink;
                }
                Ui.Button(g, h.R, Px(5), fill, edge);
                Ui.Text(g, label, actionFont, h.R, ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        // Example: list height 300, content 600: track 284, thumb max(30, 142) = 142, range 600 -
        // 300 + 8 = 308; at scrollY 154 the thumb top is 8 + 142 * 154 / 308 = 79 px below the
        // list top.
        if (contentHeight > listRect.Height)
        {
            int track = listRect.Height - Px(16);
            int thumb = Math.Max(Px(30), track * listRect.Height / contentHeight);
            int range = Math.Max(1, contentHeight - listRect.Height + Px(8));
            int thumbY = listRect.Y + Px(8) + (track - thumb) * scrollY / range;
            Ui.Button(g, new Rectangle(listRect.Right - Px(10), thumbY, Px(5), thumb), Px(2.5f), Color.FromArgb(196, 196, 202), Color.Empty);
        }
        // Back to the list interior so the header can be drawn over the top band.
        g.SetClip(new Rectangle(listRect.X + 1, listRect.Y + 1, listRect.Width - 2, listRect.Height - 2));
        int headY = listRect.Y;
        TextFormatFlags head = TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter;
        Ui.Text(g, "AGENT", headFont, new Rectangle(name, headY, nameEnd - name, headH), Ink2, head);
        if (freq > 0)
            Ui.Text(g, "HOW OFTEN", headFont, new Rectangle(freq, headY, freqWidth - Px(10), headH), Ink2, head);
        if (runs > 0)
        {
            Ui.Text(g, "NEXT RUN", headFont, new Rectangle(runs, headY, Px(146), headH), Ink2, head);
            Ui.Text(g, "LAST RUN", headFont, new Rectangle(runs + Px(150), headY, Px(146), headH), Ink2, head);
        }
        using (Pen p = new Pen(Color.FromArgb(232, 232, 236)))
            g.DrawLine(p, listRect.X, headY + headH, listRect.Right, headY + headH);
        // The graphics clip is restored before the footer and tooltip, which lie outside the list.
        g.Clip = oldClip;
        Ui.Text(g, Agents.Count == 0 ? "Pick a suggested agent and press GO! to put it to work." : "Click an agent to see what it found.", noteFont, new Rectangle(Px(40), ClientSize.Height - Px(46), width - Px(80), Px(24)), Ink2, TextFormatFlags.EndEllipsis);
        // The status tooltip is drawn last so it lies over the rows and buttons.
        if (hot != null && hot.Kind == "status")
            PaintTip(g, hot.R, StatusTip(hot.Agent));
    }

    /// <summary>
    /// Paints the strip heading, the more link and each card with its close button and fade veil.
    /// </summary>
    private void PaintStrip(Graphics g)
    {
        Ui.Text(g, "SUGGESTED AGENTS", headFont, new Rectangle(stripRect.X, suggHeadY, Px(300), Px(26)), Ink2, TextFormatFlags.VerticalCenter);
        foreach (Hit h in hits)
        {
            if (h.Kind == "seemore")
            {
                bool over = hot == h;
                Ui.Text(g, MoreLink, actionFont, h.R, over ? Color.FromArgb(0, 70, 140) : Accent, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            }
            else if (h.Kind == "sugg")
            {
                Rectangle card = h.R;
                // Hovering a card's close button also draws the card as hovered.
                bool overX = hot != null && hot.Kind == "suggx" && hot.Slot == h.Slot;
                bool over = hot == h || overX;
                bool pressing = down == h && hot == h;
                PaintSuggestionCard(g, card, h.Sugg, over, pressing);
                foreach (Hit x in hits)
                {
                    if (x.Kind != "suggx" || x.Slot != h.Slot) continue;
                    if (overX) Ui.Button(g, x.R, x.R.Width / 2f, Color.FromArgb(253, 236, 234), Color.Empty);
                    float cx = x.R.X + x.R.Width / 2f;
                    float cy = x.R.Y + x.R.Height / 2f;
                    float arm = Px(4.5f);
                    using (Pen p = new Pen(overX ? Color.FromArgb(176, 30, 20) : Color.FromArgb(214, 64, 50), Math.Max(1.4f, 1.9f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        g.DrawLine(p, cx - arm, cy - arm, cx + arm, cy + arm);
                        g.DrawLine(p, cx - arm, cy + arm, cx + arm, cy - arm);
                    }
                }
                // A MinValue time gives a huge age and no veil; a just-replaced card gets one.
                double age = (DateTime.Now - shownSince[h.Slot]).TotalMilliseconds;
                if (age >= 0 && age < FadeMs)
                {
                    // The veil is the page background, fading from opaque to clear. Example: at
                    // 225 ms of 450 the alpha is 255 * 0.5 = 127.
                    using (SolidBrush veil = new SolidBrush(Color.FromArgb((int)(255 * (1 - age / FadeMs)), Bg)))
                        g.FillRectangle(veil, new Rectangle(card.X - 1, card.Y - 1, card.Width + 2, card.Height + 2));
                }
            }
        }
    }

    /// <summary>
    /// Styles 4 and 5 use the tall bubble cards with a figure below.
    /// </summary>
    private static bool Comic { get { return CardStyle >= 4; } }

    /// <summary>
    /// Style 4 has a fixed 164 px strip and styles 1 to 3 a fixed 86 px. Style 5 takes the tallest
    /// card at the current card width, at least 150 px, using the same width and slot formula as
    /// stripRect and StripSlots. When nothing is shown yet it measures the first eligible catalog
    /// entries instead.
    /// </summary>
    private int StripHeight()
    {
        // These heights don't depend on the text, so the strip's size is fixed in these styles.
        if (CardStyle != 5) return CardStyle == 4 ? Px(164) : Px(86);
        int gap = Px(12);
        int width = ClientSize.Width - Px(80);
        // Same count as StripSlots gives for style 5, worked out from the client width because
        // stripRect may not be set yet.
        int slots = Math.Max(2, Math.Min(6, (width + gap) / (Px(190) + gap)));
        int cardW = (width - gap * (slots - 1)) / slots;
        int height = Px(150);
        List<Suggestion> cards = new List<Suggestion>(shown);
        // The reusable entry is not excluded here, unlike NextSuggestion.
        if (cards.Count == 0)
        {
            foreach (Suggestion s in Suggestions)
            {
                if (cards.Count >= slots) break;
                if (!s.Dismissed && !s.Added) cards.Add(s);
            }
        }
        foreach (Suggestion s in cards)
            height = Math.Max(height, CardHeightFor(s, cardW));
        return height;
    }

    /// <summary>
    /// Gives other code the same palette the screen uses for the agent figure.
    /// </summary>
    internal static IconPalette ToolbarAgentPalette { get { return ToolbarAgent; } }

    /// <summary>
    /// The file has to contain exactly "dusty" after trimming; a missing or unreadable file gives
    /// the normal palette.
    /// </summary>
    private static IconPalette ReadToolbarAgent()
    {
        try
        {
            if (File.ReadAllText(SettingFile("icon-style.txt")).Trim() == "dusty")
                return Icons.Dusty("spy", IconPalette.Normal);
        }
        catch { }
        return IconPalette.Normal;
    }

    /// <summary>
    /// All setting files sit beside the running executable.
    /// </summary>
    private static string SettingFile(string name)
    {
        return Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), name);
    }

    /// <summary>
    /// Any content other than "agents" means suggestions first, and so does a missing file.
    /// </summary>
    private static bool ReadSuggestionsFirst()
    {
        try { return File.ReadAllText(SettingFile("agents-order.txt")).Trim() != "agents"; }
        catch { return true; }
    }

    private static void SaveSuggestionsFirst(bool first)
    {
        try { File.WriteAllText(SettingFile("agents-order.txt"), first ? "suggestions" : "agents"); }
        catch { }
    }

    /// <summary>
    /// Each line is matched as written and after Catalog.Resolve, against a suggestion's id, title
    /// and long title. It only ever sets Dismissed; a missing file changes nothing.
    /// </summary>
    private static void LoadDismissed()
    {
        try
        {
            HashSet<string> dismissed = new HashSet<string>();
            foreach (string line in File.ReadAllLines(SettingFile("dismissed-suggestions.txt")))
            {
                // Both forms are kept so either can match.
                dismissed.Add(line);
                dismissed.Add(Catalog.Resolve(line));
            }
            foreach (Suggestion s in Suggestions)
                if (dismissed.Contains(s.Id) || dismissed.Contains(s.Title) || dismissed.Contains(s.LongTitle))
                    s.Dismissed = true;
        }
        catch { }
    }

    /// <summary>
    /// Rewrites the whole file with ids only, one per line.
    /// </summary>
    private static void SaveDismissed()
    {
        List<string> ids = new List<string>();
        foreach (Suggestion s in Suggestions)
            if (s.Dismissed) ids.Add(s.Id);
        try { File.WriteAllLines(SettingFile("dismissed-suggestions.txt"), ids.ToArray()); }
        catch { }
    }

    /// <summary>
    /// Only a whole number from 1 to 5 counts; anything else, or no file, gives style 5.
    /// </summary>
    private static int ReadCardStyle()
    {
        try
        {
            string path = SettingFile("agents-style.txt");
            int style;
            if (File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out style) && style >= 1 && style <= 5)
                return style;
        }
        catch { }
        return 5;
    }

    /// <summary>
    /// Each style draws its own frame and sets textRect, ink, font and topAligned; the shared code
    /// after the branches then draws the text. Reusable cards get italic, centred text. The text is
    /// measured at the text box width, capped at the box height, and centred vertically unless the
    /// style asks for top alignment.
    /// </summary>
    private void PaintSuggestionCard(Graphics g, Rectangle r, Suggestion sg, bool over, bool pressing)
    {
        string text = sg.Say;
        bool topAligned = false;
        TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        Color border = over ? Color.FromArgb(150, 200, 165) : Line;
        Color fill = pressing ? Color.FromArgb(232, 242, 234) : over ? Color.FromArgb(246, 250, 247) : Color.White;
        Rectangle textRect;
        Color ink = Ink;
        Font font = cardFont;
        // Style 1: a plain card with the add figure and a quote mark, with the closing quote added
        // to the text.
        if (CardStyle == 1)
        {
            Ui.Button(g, r, Px(10), fill, border);
            PaintAddAgent(g, new Rectangle(r.X + Px(10), r.Y + (r.Height - Px(48)) / 2, Px(40), Px(48)), over);
            int left = r.X + Px(58);
            using (Font mark = new Font("Georgia", 34 * scale, FontStyle.Bold, GraphicsUnit.Pixel))
                Ui.Text(g, "“", mark, new Rectangle(left - Px(2), r.Y + Px(2), Px(24), Px(40)), Green, TextFormatFlags.Default);
            textRect = new Rectangle(left + Px(20), r.Y + Px(8), r.Right - Px(30) - left - Px(20), r.Height - Px(16));
            text += "”";
            font = quoteFont;
        }
        else if (CardStyle == 2)
        {
            // Style 2: the figure on the left and a speech bubble whose point reaches toward it.
            Rectangle figure = new Rectangle(r.X + Px(2), r.Y + (r.Height - Px(48)) / 2, Px(40), Px(48));
            PaintAddAgent(g, figure, over);
            RectangleF bubble = new RectangleF(r.X + Px(54), r.Y + Px(3), r.Width - Px(55), r.Height - Px(7));
            float rad = Px(16);
            float tipY = figure.Y + Px(14);
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddArc(bubble.X, bubble.Y, rad * 2, rad * 2, 180, 90);
                path.AddArc(bubble.Right - rad * 2, bubble.Y, rad * 2, rad * 2, 270, 90);
                path.AddArc(bubble.Right - rad * 2, bubble.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
                path.AddArc(bubble.X, bubble.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
                path.AddLine(bubble.X, bubble.Bottom - rad, bubble.X, tipY + Px(9));
                path.AddLine(bubble.X, tipY + Px(9), figure.Right + Px(3), tipY);
                path.AddLine(figure.Right + Px(3), tipY, bubble.X, tipY - Px(5));
                path.CloseFigure();
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                using (Pen p = new Pen(border, Math.Max(1f, 1.2f * scale))) g.DrawPath(p, path);
            }
            textRect = new Rectangle((int)bubble.X + Px(14), (int)bubble.Y + Px(4), (int)bubble.Width - Px(14) - Px(30), (int)bubble.Height - Px(8));
        }
        else if (CardStyle == 3)
        {
            // Style 3: a round icon at the lower left with a plus badge and a tinted, borderless
            // bubble.
            int size = Px(38);
            Rectangle circle = new Rectangle(r.X + Px(2), r.Bottom - size - Px(4), size, size);
            Ui.Button(g, circle, size / 2f, over ? Color.FromArgb(205, 234, 212) : Color.FromArgb(225, 243, 230), Color.Empty);
            IconPalette palette = new IconPalette(Color.FromArgb(30, 128, 60), Color.FromArgb(96, 170, 116), Color.FromArgb(205, 235, 213), Color.White, Color.FromArgb(18, 96, 42));
            Icons.Draw(g, "spy", new RectangleF(circle.X, circle.Y + Px(1), circle.Width, circle.Height), 1.15f * scale, palette);
            int plusSize = Px(16);
            Rectangle plus = new Rectangle(circle.Right - plusSize + Px(3), circle.Bottom - plusSize + Px(2), plusSize, plusSize);
            Ui.Button(g, new Rectangle(plus.X - Px(2), plus.Y - Px(2), plusSize + Px(4), plusSize + Px(4)), (plusSize + Px(4)) / 2f, Bg, Color.Empty);
            PaintPlus(g, plus, over);
            RectangleF bubble = new RectangleF(circle.Right + Px(10), r.Y + Px(3), r.Right - circle.Right - Px(10), r.Height - Px(7));
            float rad = Px(18);
            float small = Px(4);
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddArc(bubble.X, bubble.Y, rad * 2, rad * 2, 180, 90);
                path.AddArc(bubble.Right - rad * 2, bubble.Y, rad * 2, rad * 2, 270, 90);
                path.AddArc(bubble.Right - rad * 2, bubble.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
                path.AddArc(bubble.X, bubble.Bottom - small * 2, small * 2, small * 2, 90, 90);
                path.CloseFigure();
                Color tint = pressing ? Color.FromArgb(196, 228, 204) : over ? Color.FromArgb(208, 236, 215) : Color.FromArgb(225, 243, 230);
                using (SolidBrush b = new SolidBrush(tint)) g.FillPath(b, path);
            }
            textRect = new Rectangle((int)bubble.X + Px(14), (int)bubble.Y + Px(4), (int)bubble.Width - Px(14) - Px(30), (int)bubble.Height - Px(8));
            ink = Color.FromArgb(20, 82, 36);
        }
        else if (CardStyle == 5)
        {
            // Style 5: a bubble with a tail down to the figure, the title on top, the text below,
            // and GO or "✓ Added" beside the figure. Its geometry has to match CardHeightFor and
            // NeedsLinkRect.
            int figureSize = Px(44);
            int goSize = Px(38);
            RectangleF bubble = new RectangleF(r.X + Px(1), r.Y + Px(1), r.Width - Px(2), r.Height - figureSize - Px(15));
            Rectangle figure = new Rectangle(r.X + Px(4), (int)bubble.Bottom + Px(12), figureSize, figureSize);
            float rad = Px(14);
            float tailX = figure.X + figureSize / 2f;
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddArc(bubble.X, bubble.Y, rad * 2, rad * 2, 180, 90);
                path.AddArc(bubble.Right - rad * 2, bubble.Y, rad * 2, rad * 2, 270, 90);
                path.AddArc(bubble.Right - rad * 2, bubble.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
                path.AddLine(bubble.Right - rad, bubble.Bottom, tailX + Px(10), bubble.Bottom);
                path.AddLine(tailX + Px(10), bubble.Bottom, tailX - Px(3), bubble.Bottom + Px(11));
                path.AddLine(tailX - Px(3), bubble.Bottom + Px(11), tailX - Px(2), bubble.Bottom);
                path.AddArc(bubble.X, bubble.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
                path.CloseFigure();
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                using (Pen p = new Pen(border, Math.Max(1f, 1.2f * scale))) g.DrawPath(p, path);
            }
            Icons.DrawFit(g, "spy", figure, 2.4f * scale, ToolbarAgent);
            if (sg.Added)
                Ui.Text(g, "✓ Added", actionFont, new Rectangle(figure.Right + Px(10), figure.Y, Px(120), figureSize), Green, TextFormatFlags.VerticalCenter);
            else
                PaintGoButton(g, new Rectangle(figure.Right + Px(10), figure.Y + (figureSize - goSize) / 2, goSize, goSize), over, pressing);
            Ui.Text(g, sg.Title, cardNameFont, new Rectangle((int)bubble.X + Px(12), (int)bubble.Y + Px(8), (int)bubble.Width - Px(12) - Px(30), Px(24)), Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            textRect = new Rectangle((int)bubble.X + Px(12), (int)bubble.Y + Px(8) + CardNameH, (int)bubble.Width - Px(12) - Px(12), (int)bubble.Height - Px(16) - CardNameH);
            topAligned = true;
            // The connect link sits at the bottom of the bubble, so the text area is cut off 4 px
            // above it.
            if (sg.NeedsSay != null)
            {
                Rectangle link = NeedsLinkRect(r, sg);
                // Max keeps the height from going negative when the link fills the bubble.
                textRect.Height = Math.Max(0, link.Y - Px(4) - textRect.Y);
                bool linkHot = hot != null && (hot.Kind == "connect" || hot.Kind == "gconnect") && hot.Sugg == sg;
                using (Font underline = new Font(actionFont, FontStyle.Underline))
                    Ui.Text(g, sg.NeedsSay, underline, link, linkHot ? Color.FromArgb(0, 70, 140) : Accent,
                        link.Height > NeedsLinkH ? LinkWrap : TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
        else
        {
            // Style 4: the same tailed bubble with the GO button on the right under the bubble.
            int figureSize = Px(44);
            RectangleF bubble = new RectangleF(r.X + Px(1), r.Y + Px(1), r.Width - Px(2), r.Height - figureSize - Px(15));
            Rectangle figure = new Rectangle(r.X + Px(4), (int)bubble.Bottom + Px(12), figureSize, figureSize);
            float rad = Px(16);
            float tailX = figure.X + figureSize / 2f;
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddArc(bubble.X, bubble.Y, rad * 2, rad * 2, 180, 90);
                path.AddArc(bubble.Right - rad * 2, bubble.Y, rad * 2, rad * 2, 270, 90);
                path.AddArc(bubble.Right - rad * 2, bubble.Bottom - rad * 2, rad * 2, rad * 2, 0, 90);
                path.AddLine(bubble.Right - rad, bubble.Bottom, tailX + Px(11), bubble.Bottom);
                path.AddLine(tailX + Px(11), bubble.Bottom, tailX - Px(3), bubble.Bottom + Px(11));
                path.AddLine(tailX - Px(3), bubble.Bottom + Px(11), tailX - Px(1), bubble.Bottom);
                path.AddArc(bubble.X, bubble.Bottom - rad * 2, rad * 2, rad * 2, 90, 90);
                path.CloseFigure();
                using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, path);
                using (Pen p = new Pen(border, Math.Max(1f, 1.2f * scale))) g.DrawPath(p, path);
            }
            IconPalette palette = new IconPalette(Color.FromArgb(30, 128, 60), Color.FromArgb(96, 170, 116), Color.FromArgb(205, 235, 213), Color.White, Color.FromArgb(18, 96, 42));
            Icons.DrawFit(g, "spy", figure, 2.4f * scale, palette);
            PaintGoButton(g, new Rectangle(r.Right - Px(4) - figureSize, figure.Y, figureSize, figureSize), over, pressing);
            textRect = new Rectangle((int)bubble.X + Px(12), (int)bubble.Y + Px(6), (int)bubble.Width - Px(12) - Px(28), (int)bubble.Height - Px(12));
        }

        // A new italic font is made on each paint and disposed at the end.
        Font italic = sg.Reusable ? new Font(font, font.Style | FontStyle.Italic) : null;
        if (italic != null)
        {
            font = italic;
            flags |= TextFormatFlags.HorizontalCenter;
        }
        // The text is measured with NoPrefix, but drawn with flags that don't include it, so the
        // two can differ for text containing &.
        int textH = Math.Min(textRect.Height, TextRenderer.MeasureText(g, text, font, new Size(textRect.Width, int.MaxValue), flags | TextFormatFlags.NoPrefix).Height);
        Ui.Text(g, text, font, new Rectangle(textRect.X, textRect.Y + (topAligned ? 0 : (textRect.Height - textH) / 2), textRect.Width, textH), ink, flags);
        if (italic != null) italic.Dispose();
    }

    /// <summary>
    /// These two heights are shared by layout, measuring and painting, so a change has to hold in
    /// all of them.
    /// </summary>
    private int CardNameH { get { return Px(26); } }
    private int NeedsLinkH { get { return Px(22); } }

    /// <summary>
    /// Height of a style 5 card for a given width: 1 top inset, 8 padding, the title row, the
    /// wrapped text, the link with 4 px above it if there is one, 10 padding, 15 for the tail and
    /// 44 for the figure. Example: two lines of 38 px and no link give 1 + 8 + 26 + 38 + 10 + 15 +
    /// 44 = 142, which StripHeight raises to 150.
    /// </summary>
    private int CardHeightFor(Suggestion s, int width)
    {
        TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        int textW = width - Px(2) - Px(12) - Px(12);
        int textH;
        if (s.Reusable)
        {
            using (Font italic = new Font(cardFont, FontStyle.Italic))
                textH = TextRenderer.MeasureText(s.Say, italic, new Size(textW, int.MaxValue), flags).Height;
        }
        else
        {
            textH = TextRenderer.MeasureText(s.Say, cardFont, new Size(textW, int.MaxValue), flags).Height;
        }
        // The text width subtracts 2 + 12 + 12, matching the style 5 text box inside the bubble.
        return Px(1) + Px(8) + CardNameH + textH + (s.NeedsSay != null ? Px(4) + NeedsLinkSize(s, width).Height : 0) + Px(10) + Px(15) + Px(44);
    }

    /// <summary>
    /// The link wraps within the card width less 26; its width gets 4 px more, capped at that
    /// maximum, and its height is at least one link line.
    /// </summary>
    private Size NeedsLinkSize(Suggestion s, int cardWidth)
    {
        int maxW = cardWidth - Px(26);
        Size size = TextRenderer.MeasureText(s.NeedsSay ?? "", actionFont, new Size(maxW, int.MaxValue), LinkWrap);
        return new Size(Math.Min(size.Width + Px(4), maxW), Math.Max(size.Height, NeedsLinkH));
    }

    /// <summary>
    /// The bubble bottom is worked out with the same formula as the style 5 painting, so the link
    /// hit and the drawn link match. The link sits 13 px in and ends 8 px above the bubble bottom.
    /// </summary>
    private Rectangle NeedsLinkRect(Rectangle card, Suggestion s)
    {
        // card.Y + 1 plus the card height less the figure and tail.
        int bubbleBottom = card.Y + Px(1) + (card.Height - Px(44) - Px(15));
        Size size = NeedsLinkSize(s, card.Width);
        return new Rectangle(card.X + Px(13), bubbleBottom - Px(8) - size.Height, size.Width, size.Height);
    }

    private void PaintGoButton(Graphics g, Rectangle r, bool over, bool pressing)
    {
        PaintGoButton(g, r, over, pressing, false);
    }

    /// <summary>
    /// A dim button ignores hover and press, which is how the setup panel shows GO as not ready and
    /// a row shows its agent as running.
    /// </summary>
    private void PaintGoButton(Graphics g, Rectangle r, bool over, bool pressing, bool dim)
    {
        if (dim)
        {
            over = false;
            pressing = false;
        }
        Ui.Button(g, r, Px(6), dim ? Color.FromArgb(178, 196, 178) : pressing ? Color.FromArgb(12, 98, 12) : over ? Color.FromArgb(22, 140, 22) : Green,
            dim ? Color.FromArgb(160, 180, 160) : Color.FromArgb(10, 88, 10));
        // A raised button gets a dark line along its bottom edge; a pressed one doesn't, and its
        // word drops by one pixel.
        if (!pressing && !dim)
        {
            using (Pen shade = new Pen(Color.FromArgb(8, 72, 8), Math.Max(1f, 1.5f * scale)))
                g.DrawLine(shade, r.Left + Px(6), r.Bottom - 1, r.Right - 1 - Px(6), r.Bottom - 1);
        }
        int sink = pressing ? Math.Max(1, Px(1)) : 0;
        // The word is 15.5 px times scale, but never more than half the button height.
        float size = Math.Min(15.5f * scale, r.Height * 0.5f);
        PointF at;
        using (GraphicsPath word = ToolbarForm.GoTextPath(new Rectangle(r.X, r.Y + sink, r.Width, r.Height), size, out at))
        {
            // Anti-aliasing is switched on only for the word and put back afterwards.
            SmoothingMode was = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillPath(Brushes.White, word);
            g.SmoothingMode = was;
        }
    }

    /// <summary>
    /// A green circle with a white plus whose arms are 27% of its width.
    /// </summary>
    private void PaintPlus(Graphics g, Rectangle c, bool over)
    {
        Ui.Button(g, c, c.Width / 2f, over ? Color.FromArgb(22, 140, 22) : Green, Color.Empty);
        float cx = c.X + c.Width / 2f;
        float cy = c.Y + c.Height / 2f;
        float arm = c.Width * 0.27f;
        using (Pen p = new Pen(Color.White, Math.Max(1.4f, 1.8f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(p, cx - arm, cy, cx + arm, cy);
            g.DrawLine(p, cx, cy - arm, cx, cy + arm);
        }
    }

    /// <summary>
    /// The agent figure fills the top 30 px, with a 17 px green plus circle under it.
    /// </summary>
    private void PaintAddAgent(Graphics g, Rectangle r, bool over)
    {
        IconPalette palette = new IconPalette(Color.FromArgb(30, 128, 60), Color.FromArgb(96, 170, 116), Color.FromArgb(205, 235, 213), Color.White, Color.FromArgb(18, 96, 42));
        Icons.Draw(g, "spy", new RectangleF(r.X, r.Y, r.Width, Px(30)), 1.3f * scale, palette);
        int size = Px(17);
        Rectangle c = new Rectangle(r.X + (r.Width - size) / 2, r.Y + Px(30), size, size);
        Ui.Button(g, c, size / 2f, over ? Color.FromArgb(22, 140, 22) : Green, Color.Empty);
        float cx = c.X + size / 2f;
        float cy = c.Y + size / 2f;
        float arm = Px(4.5f);
        using (Pen p = new Pen(Color.White, Math.Max(1.4f, 1.8f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(p, cx - arm, cy, cx + arm, cy);
            g.DrawLine(p, cx, cy - arm, cx, cy + arm);
        }
    }

    /// <summary>
    /// Chooses the round icon's colours from the status, with a held agent drawn as paused. A
    /// running agent gets a ring that grows and fades each cycle and a background that brightens
    /// and dims. A dot at the upper right marks an agent that needs the user or has unread results.
    /// </summary>
    private void PaintStatusFigure(Graphics g, Rectangle r, AgentInfo a)
    {
        // Held wins over the real status only in the drawing; tabs still use Status.
        string status = a.Held ? "Paused" : a.Status;
        Color back;
        IconPalette palette;
        if (status == "Active")
        {
            back = Color.FromArgb(225, 243, 230);
            palette = new IconPalette(Color.FromArgb(30, 128, 60), Color.FromArgb(96, 170, 116), Color.FromArgb(205, 235, 213), Color.White, Color.FromArgb(18, 96, 42));
        }
        else if (status == "Running…")
        {
            back = Color.FromArgb(222, 236, 252);
            palette = new IconPalette(Color.FromArgb(0, 95, 184), Color.FromArgb(96, 150, 210), Color.FromArgb(205, 224, 246), Color.White, Color.FromArgb(0, 66, 130));
        }
        else if (status == "Paused")
        {
            back = Color.FromArgb(238, 238, 240);
            palette = new IconPalette(Color.FromArgb(158, 158, 164), Color.FromArgb(190, 190, 196), Color.FromArgb(228, 228, 232), Color.White, Color.FromArgb(136, 136, 142));
        }
        else
        {
            back = Color.FromArgb(241, 238, 250);
            palette = new IconPalette(Color.FromArgb(98, 76, 170), Color.FromArgb(150, 132, 206), Color.FromArgb(226, 220, 246), Color.White, Color.FromArgb(70, 52, 140));
        }
        // phase runs from 0 to 1 over each 1400 ms. At phase 0.5 the ring has grown by 11% of the
        // width at alpha 75, and glow is 0.5, giving a background of 211, 229, 252.
        if (status == "Running…")
        {
            // Ticks / 10000 is the clock in milliseconds, so all running icons pulse together.
            double phase = DateTime.Now.Ticks / 10000d % PulseMs / PulseMs;
            float grow = (float)phase * r.Width * 0.22f;
            int alpha = (int)(150 * (1 - phase));
            using (Pen ring = new Pen(Color.FromArgb(alpha, 60, 140, 230), Math.Max(1.5f, 2.5f * scale)))
                g.DrawEllipse(ring, r.X - grow, r.Y - grow, r.Width + grow * 2, r.Height + grow * 2);
            // The background follows a sine over the same cycle, between 222, 236, 252 and 200,
            // 222, 252.
            float glow = (float)(0.5 + 0.5 * Math.Sin(phase * Math.PI * 2));
            back = Color.FromArgb((int)(222 - 22 * glow), (int)(236 - 14 * glow), 252);
        }
        Ui.Button(g, r, r.Width / 2f, back, Color.Empty);
        Icons.Draw(g, "spy", new RectangleF(r.X, r.Y + Px(1), r.Width, r.Height), 1.25f * scale * r.Width / Px(42), palette);
        // Needs-you takes precedence over unread; with neither, no dot is drawn.
        Color dot = a.NeedsYou != null ? Color.FromArgb(217, 119, 87) : a.Unread ? Color.FromArgb(37, 99, 235) : Color.Empty;
        if (dot != Color.Empty)
        {
            // The dot is a third of the icon, at least 7 px, drawn on a white ring 2 px larger.
            int size = Math.Max(Px(7), r.Width / 3);
            Rectangle d = new Rectangle(r.Right - size + Px(2), r.Y - Px(2), size, size);
            Ui.Button(g, new Rectangle(d.X - Px(2), d.Y - Px(2), size + Px(4), size + Px(4)), (size + Px(4)) / 2f, Color.White, Color.Empty);
            Ui.Button(g, d, size / 2f, dot, Color.Empty);
        }
    }

    /// <summary>
    /// First match wins: held, active, running, MovesHere, paused, then ready. A needs-you message
    /// goes before the tip; the unread line is added only when nothing needs the user.
    /// </summary>
    private string StatusTip(AgentInfo a)
    {
        string tip;
        if (a.Held)
            tip = "Paused: out of tokens";
        else if (a.Status == "Active")
        {
            // Lowercases the frequency's first letter for the sentence, so "Weekly" reads "runs
            // weekly".
            string often = a.ShownFrequency.Length > 0 ? char.ToLower(a.ShownFrequency[0]) + a.ShownFrequency.Substring(1) : a.ShownFrequency;
            tip = "Active: runs " + often + ".\nNext run: " + a.Next + ".";
        }
        else if (a.Status == "Running…")
            tip = a.Queued ? "Waiting for another agent to finish." : "Working on it right now.";
        else if (a.MovesHere)
            tip = a.ClaudeActive ? "In Claude: it runs there for now.\nClick GO! to move it here." : "Paused: Claude isn't running it.\nClick GO! to run it here.";
        else if (a.Status == "Paused")
            tip = "Paused: it won't run again until you click Resume.";
        else
            tip = "Ready: it runs whenever you click GO!.\nLast run: " + a.Last + ".";
        // The needs-you text appears in front so it is read first.
        if (a.NeedsYou != null)
            tip = "Needs you: " + a.NeedsYou + ".\n" + tip;
        else if (a.Unread)
            tip += "\nNew results you haven't looked at yet.";
        return tip;
    }

    /// <summary>
    /// Wraps the text at 300 px and places the box 10 px right of the icon, centred on it.
    /// </summary>
    private void PaintTip(Graphics g, Rectangle r, string text)
    {
        TextFormatFlags flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        Size size = TextRenderer.MeasureText(text, tipFont, new Size(Px(300), int.MaxValue), flags);
        int pad = Px(10);
        Rectangle box = new Rectangle(r.Right + Px(10), r.Y + r.Height / 2 - (size.Height + pad * 2) / 2, size.Width + pad * 2, size.Height + pad * 2);
        // When the box would cross the right edge less 8 px, it moves to the left of the icon.
        if (box.Right > ClientSize.Width - Px(8)) box.X = r.X - Px(10) - box.Width;
        Ui.Button(g, box, Px(6), Color.FromArgb(44, 44, 48), Color.Empty);
        Ui.Text(g, text, tipFont, new Rectangle(box.X + pad, box.Y + pad, size.Width + Px(2), size.Height), Color.White, flags);
    }

    /// <summary>
    /// Draws the gallery title and tiles or cards clipped to galleryRect, its scrollbar outside the
    /// clip, and the back button.
    /// </summary>
    private void PaintGallery(Graphics g)
    {
        int width = ClientSize.Width;
        string title = openCategory ?? "More Agents";
        string sub = openCategory == null
            ? "Ready-made agents your AI can run for you. Pick a topic to see them."
            : CountIn(openCategory) + " ready-made agents. Click GO! on one, answer a few quick questions, and it joins My Agents.";
        Ui.Text(g, title, titleFont, new Rectangle(Px(40), Px(26), width - Px(320), Px(44)), Ink, TextFormatFlags.EndEllipsis);
        Ui.Text(g, sub, subFont, new Rectangle(Px(40), Px(62), width - Px(80), Px(24)), Ink2, TextFormatFlags.EndEllipsis);
        Region oldClip = g.Clip;
        g.SetClip(galleryRect);
        foreach (Hit h in hits)
        {
            // Added cards don't show hover, matching the default cursor OnMouseMove gives them.
            if (h.Kind == "gcat")
                PaintCategoryBar(g, h, hot == h);
            else if (h.Kind == "gadd")
                PaintSuggestionCard(g, h.R, h.Sugg, hot == h && !h.Sugg.Added, down == h && hot == h);
        }
        if (galleryHeight > galleryRect.Height)
        {
            int track = galleryRect.Height - Px(16);
            int thumb = Math.Max(Px(30), track * galleryRect.Height / galleryHeight);
            int range = Math.Max(1, galleryHeight - galleryRect.Height);
            int thumbY = galleryRect.Y + Px(8) + (track - thumb) * galleryScroll / range;
            // The scrollbar lies 14 px right of galleryRect, so the clip is dropped before it is
            // drawn.
            g.Clip = oldClip;
            Ui.Button(g, new Rectangle(galleryRect.Right + Px(14), thumbY, Px(5), thumb), Px(2.5f), Color.FromArgb(196, 196, 202), Color.Empty);
        }
        g.Clip = oldClip;
        foreach (Hit h in hits)
        {
            if (h.Kind != "back") continue;
            bool over = hot == h;
            bool pressing = down == h && over;
            Ui.Button(g, h.R, Px(6), pressing ? Color.FromArgb(226, 226, 228) : over ? Color.FromArgb(240, 240, 242) : Color.FromArgb(253, 253, 253), Color.FromArgb(205, 205, 210));
            Ui.Text(g, h.Label, closeFont, h.R, Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// Positions follow the tile width sum in BuildGalleryHits: box at 16, name after 16 more,
    /// number 24 after the widest name.
    /// </summary>
    private void PaintCategoryBar(Graphics g, Hit h, bool over)
    {
        Rectangle r = h.R;
        Ui.Button(g, r, Px(10), over ? Color.FromArgb(243, 244, 246) : Color.White, Line);
        // A white box with a plus in it.
        int size = Px(28);
        Rectangle box = new Rectangle(r.X + Px(16), r.Y + (r.Height - size) / 2, size, size);
        Ui.Button(g, box, Px(6), Color.White, Color.FromArgb(190, 190, 196));
        float cx = box.X + size / 2f;
        float cy = box.Y + size / 2f;
        float arm = Px(6.5f);
        using (Pen p = new Pen(Ink, Math.Max(1.4f, 2f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            g.DrawLine(p, cx - arm, cy, cx + arm, cy);
            g.DrawLine(p, cx, cy - arm, cx, cy + arm);
        }
        int count = CountIn(h.Label);
        int nameX = box.Right + Px(16);
        Ui.Text(g, h.Label, galTitleFont, new Rectangle(nameX, r.Y, tileNameW + Px(4), r.Height), Ink, TextFormatFlags.VerticalCenter);
        int numX = nameX + tileNameW + Px(24);
        // The count is right-aligned in the widest count's width so the numbers line up across
        // tiles; a count of 1 reads "agent".
        Ui.Text(g, count.ToString(), resultFont, new Rectangle(numX, r.Y, tileNumW, r.Height), Ink2, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        Ui.Text(g, count == 1 ? " agent" : " agents", resultFont, new Rectangle(numX + tileNumW, r.Y, Px(80), r.Height), Ink2, TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// A pen drawn around the rectangle's centre and turned 45 degrees.
    /// </summary>
    private void DrawPen(Graphics g, Rectangle r, Color ink)
    {
        // Save and Restore undo the transform and smoothing mode set here.
        GraphicsState state = g.Save();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TranslateTransform(r.X + r.Width / 2f, r.Y + r.Height / 2f);
        g.RotateTransform(45);
        float s = scale;
        float half = 2.6f * s;
        using (Pen p = new Pen(ink, Math.Max(1.2f, 1.5f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
            g.DrawLines(p, new PointF[]
            {
                new PointF(-half, -8.5f * s), new PointF(half, -8.5f * s), new PointF(half, 3.5f * s),
                new PointF(0, 8.5f * s), new PointF(-half, 3.5f * s), new PointF(-half, -8.5f * s)
            });
            g.DrawLine(p, -half, -5.5f * s, half, -5.5f * s);
            g.DrawLine(p, -half, 3.5f * s, half, 3.5f * s);
        }
        g.Restore(state);
    }

    /// <summary>
    /// A lid, a handle, a tapered can and two inner lines, scaled around the rectangle's centre.
    /// </summary>
    private void DrawTrash(Graphics g, Rectangle r, Color ink)
    {
        float cx = r.X + r.Width / 2f;
        float cy = r.Y + r.Height / 2f;
        float s = scale;
        using (Pen p = new Pen(ink, Math.Max(1.2f, 1.5f * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
        {
            g.DrawLine(p, cx - 7 * s, cy - 5 * s, cx + 7 * s, cy - 5 * s);
            g.DrawLine(p, cx - 2.5f * s, cy - 7.5f * s, cx + 2.5f * s, cy - 7.5f * s);
            g.DrawLines(p, new PointF[]
            {
                new PointF(cx - 5.5f * s, cy - 5 * s), new PointF(cx - 4.5f * s, cy + 8 * s),
                new PointF(cx + 4.5f * s, cy + 8 * s), new PointF(cx + 5.5f * s, cy - 5 * s)
            });
            g.DrawLine(p, cx - 1.8f * s, cy - 1.5f * s, cx - 1.6f * s, cy + 5 * s);
            g.DrawLine(p, cx + 1.8f * s, cy - 1.5f * s, cx + 1.6f * s, cy + 5 * s);
        }
    }

    private void OpenSetup(Suggestion s)
    {
        OpenSetup(s, null);
    }

    /// <summary>
    /// Order: a new agent is refused when Tokens.Gate gives "stop"; then ExternalSetup may take the
    /// setup over; only then is any open panel closed and a new one built. With no questions, a new
    /// agent is added at once and an edit does nothing.
    /// </summary>
    private void OpenSetup(Suggestion s, AgentInfo edit)
    {
        // The token check applies only to new agents, not to edits.
        if (edit == null && Tokens.Gate("agents.create") == "stop")
        {
            MessageBox.Show(this, "You're out of tokens. Get more on your account page to create an agent.", "hitGO");
            return;
        }
        // Returning true from ExternalSetup ends here; the panel is never built.
        if (ExternalSetup != null && ExternalSetup(s.Id, edit != null ? edit.Id : null)) return;
        // Clears any earlier panel's boxes and lists before this one's are filled.
        CloseSetup();
        // No questions means nothing to ask; AddAgent then gets an empty answer list.
        if (s.Questions.Count == 0)
        {
            if (edit == null) AddAgent(s, new List<string>());
            return;
        }
        setup = s;
        editing = edit;
        List<string> saved = edit != null ? SavedAnswers(edit, s) : null;
        for (int i = 0; i < s.Questions.Count; i++)
        {
            SetupQuestion q = s.Questions[i];
            string answer = saved != null && i < saved.Count ? saved[i] : null;
            // The default is used only when it is a valid choice index; otherwise the question
            // starts unanswered.
            int pick = q.Default >= 0 && q.Default < q.Choices.Count ? q.Default : -1;
            // A saved answer that matches one of the choices replaces the default.
            if (answer != null && q.Choices.IndexOf(answer) >= 0) pick = q.Choices.IndexOf(answer);
            setupPick.Add(pick);
            TextBox box = null;
            // A free-text question gets a real TextBox child control, filled with the saved
            // answer; BuildSetup gives it its bounds and each edit repaints so GO can light up.
            if (q.FreeText)
            {
                box = new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = choiceFont, Text = answer ?? "" };
                box.TextChanged += delegate { Invalidate(); };
                Controls.Add(box);
            }
            setupBoxes.Add(box);
        }
        BuildSetup();
        // Focus goes to the first text box after layout has placed it.
        foreach (TextBox box in setupBoxes)
        {
            if (box != null)
            {
                box.Focus();
                break;
            }
        }
        hot = HitAt(PointToClient(Cursor.Position));
        Invalidate();
    }

    /// <summary>
    /// Resolves the stored id through Catalog.Resolve before comparing; reusable entries are never
    /// marked.
    /// </summary>
    private static void MarkAdded(string catalogId)
    {
        if (catalogId == null) return;
        string id = Catalog.Resolve(catalogId);
        foreach (Suggestion s in Suggestions)
            if (s.Id == id && !s.Reusable) s.Added = true;
    }

    /// <summary>
    /// Static counterpart for callers without a screen; a missing or unreadable file changes
    /// nothing.
    /// </summary>
    private static void MarkAddedFromFile()
    {
        try
        {
            if (!File.Exists(AgentsFile)) return;
            JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            Dictionary<string, object> root = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(AgentsFile));
            foreach (object item in (object[])root["agents"])
                MarkAdded(Str((Dictionary<string, object>)item, "catalogId"));
        }
        catch { }
    }

    /// <summary>
    /// Null for agents without a catalog id or whose id resolves to no entry.
    /// </summary>
    private static Suggestion CatalogAgent(AgentInfo a)
    {
        if (a.CatalogId == null) return null;
        string id = Catalog.Resolve(a.CatalogId);
        return Suggestions.Find(x => x.Id == id);
    }

    /// <summary>
    /// Stored answers win. Otherwise each question's answer is read back from the request text
    /// written by RequestFor: the first line that starts with the question text and a space.
    /// Example: question "How often?" and line "How often? Weekly" give "Weekly". A question
    /// without a line gives null, so the list keeps one entry per question.
    /// </summary>
    private static List<string> SavedAnswers(AgentInfo a, Suggestion s)
    {
        if (a.Answers != null && a.Answers.Count > 0) return a.Answers;
        List<string> answers = new List<string>();
        // Carriage returns are dropped so both line endings split the same way.
        string[] lines = (a.Request ?? "").Replace("\r", "").Split('\n');
        foreach (SetupQuestion q in s.Questions)
        {
            string answer = null;
            foreach (string line in lines)
            {
                // The space after the question text is part of the match, as RequestFor puts it
                // there.
                if (line.StartsWith(q.Text + " "))
                {
                    answer = line.Substring(q.Text.Length + 1).Trim();
                    break;
                }
            }
            answers.Add(answer);
        }
        return answers;
    }

    /// <summary>
    /// Static, so it loads dismissed and added state from disk itself. Entries with a GoScreen
    /// number come first in that order, trimmed or topped up to room with NextIdea, and the
    /// reusable entry goes last. Asking for 4 with a reusable entry gives at most 3 ideas plus the
    /// reusable one.
    /// </summary>
    internal static List<Suggestion> GoScreenIdeas(int n)
    {
        // These only ever set flags, so calling them again adds nothing wrong.
        LoadDismissed();
        MarkAddedFromFile();
        Suggestion reusable = Suggestions.Find(x => x.Reusable);
        int room = reusable != null ? n - 1 : n;
        // GoScreen 0 or below means the entry is not pinned to the GO screen.
        List<Suggestion> ideas = Suggestions.FindAll(x => x.GoScreen > 0 && !x.Dismissed && !x.Added && !x.Reusable);
        ideas.Sort((a, b) => a.GoScreen.CompareTo(b.GoScreen));
        if (ideas.Count > room) ideas.RemoveRange(room, ideas.Count - room);
        while (ideas.Count < room)
        {
            Suggestion next = NextIdea(ideas);
            if (next == null) break;
            ideas.Add(next);
        }
        // The reusable entry is added even when there are fewer ideas than room.
        if (reusable != null) ideas.Add(reusable);
        return ideas;
    }

    /// <summary>
    /// The entry with the lowest Rank that is not dismissed, added, reusable, already showing, has
    /// no Needs and whose title is not in NotOnGo. On equal ranks the first in catalog order stays,
    /// because only a strictly lower rank replaces it.
    /// </summary>
    internal static Suggestion NextIdea(List<Suggestion> showing)
    {
        Suggestion best = null;
        foreach (Suggestion s in Suggestions)
        {
            if (!s.Dismissed && !s.Added && !s.Reusable && !showing.Contains(s) && s.Needs == null && Array.IndexOf(NotOnGo, s.Title) < 0)
                if (best == null || s.Rank < best.Rank) best = s;
        }
        return best;
    }

    /// <summary>
    /// Marks the entry and rewrites the whole dismissed file at once.
    /// </summary>
    internal static void Dismiss(Suggestion s)
    {
        s.Dismissed = true;
        SaveDismissed();
    }

    /// <summary>
    /// Entry point for other screens; an entry already added opens nothing.
    /// </summary>
    internal void StartSetup(Suggestion s)
    {
        if (!s.Added) OpenSetup(s);
    }

    /// <summary>
    /// Removes and disposes every text box, empties all four parallel lists and clears the setup
    /// and editing references; afterwards the panel is gone and HitAt looks at the main hits again.
    /// </summary>
    private void CloseSetup()
    {
        foreach (TextBox box in setupBoxes)
        {
            if (box != null)
            {
                Controls.Remove(box);
                box.Dispose();
            }
        }
        setupBoxes.Clear();
        setupPick.Clear();
        setupHits.Clear();
        setupQuestionRects.Clear();
        setup = null;
        editing = null;
        // Focus comes back to the form from the removed text boxes.
        Focus();
    }

    /// <summary>
    /// Every question needs an answer: a text box with non-blank text or a picked choice.
    /// </summary>
    private bool SetupReady()
    {
        if (setup == null) return false;
        for (int i = 0; i < setup.Questions.Count; i++)
        {
            if (setupBoxes[i] != null)
            {
                if (setupBoxes[i].Text.Trim().Length == 0) return false;
            }
            else if (setupPick[i] < 0) return false;
        }
        return true;
    }

    /// <summary>
    /// Answers are read before CloseSetup disposes the boxes, and editing is kept in a local
    /// because CloseSetup clears it.
    /// </summary>
    private void FinishSetup()
    {
        Suggestion s = setup;
        // Text answers are trimmed; a choice question gives the picked choice's text.
        List<string> answers = new List<string>();
        for (int i = 0; i < s.Questions.Count; i++)
            answers.Add(setupBoxes[i] != null ? setupBoxes[i].Text.Trim() : s.Questions[i].Choices[setupPick[i]]);
        // An edit changes the existing agent and leaves the tab as it is.
        AgentInfo agent = editing;
        CloseSetup();
        if (agent != null)
        {
            EditAgent(agent, s, answers);
            BuildHits();
            return;
        }
        if (gallery)
        {
            AddAgent(s, answers);
            return;
        }
        // From the main view, the All tab and top of list are selected so the new row will be
        // visible; from the gallery, nothing changes under it.
        tab = 0;
        scrollY = 0;
        AddAgent(s, answers);
    }

    /// <summary>
    /// Maps a free-form answer to a frequency name. The order of the checks matters: "as needed"
    /// comes first, "weekday" before "week", and two-week wording before "week". Numbered months
    /// come before "month", and "day" comes last, since "monday" and "weekday" both contain it.
    /// Example: "Every Monday morning" gives Weekly. An unmatched answer is returned in its
    /// original case.
    /// </summary>
    private static string SimpleFrequency(string answer)
    {
        string a = answer.ToLowerInvariant();
        // Anything starting with "only when" or mentioning asking counts as on demand.
        if (a.StartsWith("only when") || a.Contains("as needed") || a.Contains("when i ask")) return "As needed";
        // "weekdays" contains "week", so this test must come before the weekly one.
        if (a.Contains("weekday")) return "Weekdays";
        // Every-other-week wording must be caught before the plain "week" test.
        if (a.Contains("2 weeks") || a.Contains("two weeks") || a.Contains("other week") || a.Contains("fortnight")) return "Every 2 weeks";
        if (a.Contains("week") || a.Contains("monday") || a.Contains("friday") || a.Contains("sunday") || a.Contains("saturday")) return "Weekly";
        // For example, "every three months" gives "Every 3 months". A number over 6, such as "12
        // months", is passed through as digits.
        Match months = Regex.Match(a, "(\\d+|two|three|four|five|six)\\s+months");
        if (months.Success)
        {
            string n = months.Groups[1].Value;
            n = n == "two" ? "2" : n == "three" ? "3" : n == "four" ? "4" : n == "five" ? "5" : n == "six" ? "6" : n;
            return "Every " + n + " months";
        }
        if (a.Contains("month")) return "Monthly";
        if (a.Contains("year")) return "Yearly";
        // Checked last because many earlier words also contain "day".
        if (a.Contains("day") || a.Contains("morning") || a.Contains("evening") || a.Contains("night")) return "Daily";
        // The answer is returned untouched, and it becomes the frequency sent to the executable.
        return answer;
    }

    /// <summary>
    /// True at once for agents not imported or not active at their source. Otherwise the user is
    /// warned the agent would run twice and must press OK; Cancel is the default button.
    /// </summary>
    private bool RunsInClaudeToo(AgentInfo a)
    {
        if (a.ImportedFrom == null || !a.ClaudeActive) return true;
        return MessageBox.Show(this, "Turn this off in Claude first, or it will run twice.", "hitGO", MessageBoxButtons.OKCancel, MessageBoxIcon.None, MessageBoxDefaultButton.Button2) == DialogResult.OK;
    }

    /// <summary>
    /// Sends a move command. On the first call the user must agree through AskManageHere. If the
    /// reply has a prompt, ClaudeLauncher.Start runs it, then the user is asked to turn the task
    /// off there; pressing Done calls this again with afterDone true, which sends the move again
    /// without asking or launching. The recursion ends on "moved", an error or Cancel.
    /// </summary>
    private void MoveHere(AgentInfo a, bool afterDone)
    {
        // afterDone skips the consent question, since it was already given for this move.
        if (moving || !afterDone && !AskManageHere()) return;
        moving = true;
        AgentsAsk(delegate (Dictionary<string, object> reply)
        {
            // Cleared before any recursion so the next call isn't blocked by its own guard.
            moving = false;
            if (reply == null || !Flag(reply, "ok"))
            {
                MessageBox.Show(this, (reply == null ? null : Str(reply, "error")) ?? "hitGO couldn't move this. Please try again.", "hitGO");
                return;
            }
            // A moved agent needs nothing more here; the forced reload in AgentsAsk shows the
            // change.
            if (Flag(reply, "moved")) return;
            string prompt = Str(reply, "prompt");
            // started is empty, not null, when no launch was attempted, so the turn-off question
            // is still asked then.
            string started = afterDone || prompt == null ? "" : ClaudeLauncher.Start(prompt);
            // A null result from ClaudeLauncher.Start ends the flow without asking.
            if (started != null && AskTurnedOff(Str(reply, "task"))) MoveHere(a, true);
        }, "move", a.Id);
    }

    /// <summary>
    /// Asks once per user: the marker file under the roaming application data folder records
    /// consent. When it exists, no question is asked; if writing it fails, the question comes back
    /// next time.
    /// </summary>
    private bool AskManageHere()
    {
        string marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "hitGO", "manage-tasks-here.txt");
        try
        {
            if (File.Exists(marker)) return true;
        }
        catch { }
        // The token sentence is added only when Tokens.TermsLive says so.
        string detail = "hitGO will ask Claude to turn off each task you move and run it here instead. Each one will ask you before it changes anything"
            + (Tokens.TermsLive() ? ", and each run uses hitGO tokens. Agents can pause if you run out." : ".");
        if (MessageBox.Show(this, "Would you like to manage your scheduled tasks here instead of in Claude?\n\n" + detail, "hitGO", MessageBoxButtons.YesNo, MessageBoxIcon.None) != DialogResult.Yes)
            return false;
        // The marker holds the time of consent in sortable format; only its presence is checked.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(marker));
            File.WriteAllText(marker, DateTime.Now.ToString("s"));
        }
        catch { }
        return true;
    }

    /// <summary>
    /// A small modal dialog asking the user to turn the task off elsewhere; Done returns true,
    /// Cancel or closing returns false.
    /// </summary>
    private bool AskTurnedOff(string task)
    {
        using (Form ask = new Form { Text = "hitGO", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, ClientSize = new Size(Px(400), Px(116)) })
        {
            // UseMnemonic false makes an ampersand in the task name show as written.
            ask.Controls.Add(new Label { Text = "In Claude, open Scheduled, find " + task + " and turn it off. Then click Done.", UseMnemonic = false, AutoSize = false, Bounds = new Rectangle(Px(16), Px(14), Px(368), Px(52)) });
            Button done = new Button { Text = "Done", DialogResult = DialogResult.OK, Bounds = new Rectangle(Px(212), Px(74), Px(84), Px(28)) };
            Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(Px(304), Px(74), Px(84), Px(28)) };
            ask.Controls.Add(done);
            ask.Controls.Add(cancel);
            // Enter presses Done and Esc presses Cancel.
            ask.AcceptButton = done;
            ask.CancelButton = cancel;
            return ask.ShowDialog(this) == DialogResult.OK;
        }
    }

    /// <summary>
    /// The import command is skipped when Host.Codex is set; its reply is ignored, though AgentsAsk
    /// still forces a reload.
    /// </summary>
    private void ImportClaudeTasks()
    {
        if (!Host.Codex) AgentsCommand(null, "import-claude-tasks");
    }

    /// <summary>
    /// After the double-run check, the command is sent and the row is updated at once: switching to
    /// "As needed" turns Active into Ready and sets the on-demand next-run text, switching to a
    /// schedule turns Ready into Active. The real next run comes with the forced reload.
    /// </summary>
    private void SetFrequency(AgentInfo a, string freq)
    {
        if (!RunsInClaudeToo(a)) return;
        AgentsCommand(null, "frequency", a.Id, freq);
        a.Frequency = freq;
        a.Scheduled = freq != "As needed";
        // A paused agent keeps its Paused status and next-run text either way.
        if (!a.Scheduled)
        {
            if (a.Status == "Active") a.Status = "Ready";
            if (a.Status != "Paused") a.Next = "When you run it";
        }
        else
        {
            // "Tomorrow" stands in until the reload reads nextRunAt.
            if (a.Status == "Ready") a.Status = "Active";
            if (a.Next == "When you run it") a.Next = "Tomorrow";
        }
        BuildHits();
        Invalidate();
    }

    /// <summary>
    /// One checked item per frequency choice, the current one checked; an unknown frequency leaves
    /// none checked.
    /// </summary>
    private void ShowFrequencyMenu(Hit h)
    {
        ContextMenuStrip menu = new ContextMenuStrip { Font = cellFont, ShowImageMargin = false, ShowCheckMargin = true };
        foreach (string choice in FrequencyChoices)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(choice) { Checked = h.Agent.Frequency == choice };
            // Each item's handler keeps its own choice and agent.
            string pick = choice;
            AgentInfo agent = h.Agent;
            item.Click += delegate { SetFrequency(agent, pick); };
            menu.Items.Add(item);
        }
        // Disposal waits with BeginInvoke until the current event handling finishes, so the menu
        // isn't disposed inside its own event.
        menu.Closed += delegate { BeginInvoke((MethodInvoker)delegate { menu.Dispose(); }); };
        menu.Show(this, new Point(h.R.X, h.R.Bottom));
    }

    private static string RequestFor(Suggestion s, List<string> answers)
    {
        // Only these two exact openings are stripped; any other text is kept whole.
        string request = s.Say.StartsWith("I'll ") ? s.Say.Substring(5) : s.Say.StartsWith("I ") ? s.Say.Substring(2) : s.Say;
        if (request.Length > 0) request = char.ToUpper(request[0]) + request.Substring(1);
        StringBuilder text = new StringBuilder(request);
        // Stops at the shorter of questions and answers.
        for (int i = 0; i < s.Questions.Count && i < answers.Count; i++)
            text.Append("\n").Append(s.Questions[i].Text).Append(" ").Append(answers[i]);
        return text.ToString();
    }

    /// <summary>
    /// Two passes: the first measures the panel height with nothing applied, the second places
    /// everything at the centred position. The panel is at most 780 px wide and keeps 40 px from
    /// each window edge.
    /// </summary>
    private void BuildSetup()
    {
        setupHits.Clear();
        setupQuestionRects.Clear();
        if (setup == null) return;
        int width = ClientSize.Width;
        int height = ClientSize.Height;
        int panelW = Math.Min(Px(780), width - Px(80));
        int pad = Px(30);
        int inner = panelW - pad * 2;
        TextFormatFlags wrap = TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
        // Laid out at 0, 0 only to learn the height.
        int panelH = LayoutSetup(0, 0, panelW, pad, inner, wrap, false);
        // The panel is centred vertically but never closer than 24 px to the top.
        int top = Math.Max(Px(24), (height - panelH) / 2);
        int left = (width - panelW) / 2;
        setupRect = new Rectangle(left, top, panelW, panelH);
        LayoutSetup(left, top, panelW, pad, inner, wrap, true);
    }

    /// <summary>
    /// Walks the panel top to bottom and returns its height. Rectangles, hits and text box bounds
    /// are set only when apply is true, so the measuring pass changes nothing. Example of chip
    /// wrapping: inner 700 and chips 300, 300, 200 wide start at 0 and 308; the third would end at
    /// 816, so it starts a new line.
    /// </summary>
    private int LayoutSetup(int left, int top, int pw, int pad, int inner, TextFormatFlags wf, bool apply)
    {
        int x = left + pad;
        int y = top + pad;
        int icon = Px(46);
        int sayH = TextRenderer.MeasureText(setup.Say, setupQFont, new Size(inner - icon - Px(16), int.MaxValue), wf).Height;
        // Title row of 32 px, the wrapped description, and a link line with 6 px above it when the
        // suggestion needs a connection.
        int headH = Px(32) + sayH + (setup.NeedsSay != null ? Px(6) + NeedsLinkH : 0);
        if (apply)
            setupHeadRect = new Rectangle(x + icon + Px(16), y + Math.Max(0, (icon - headH) / 2), inner - icon - Px(16), headH);
        if (apply && setup.NeedsSay != null)
        {
            int linkW = TextRenderer.MeasureText(setup.NeedsSay, actionFont, Size.Empty, TextFormatFlags.NoPadding).Width + Px(4);
            setupHits.Add(new Hit { R = new Rectangle(setupHeadRect.X, setupHeadRect.Y + Px(32) + sayH + Px(6), Math.Min(linkW, setupHeadRect.Width), NeedsLinkH), Kind = "qconnect", Sugg = setup });
        }
        // The section below starts under the taller of the 46 px icon and the text, plus 26 px.
        y += Math.Max(icon, headH) + Px(26);
        for (int i = 0; i < setup.Questions.Count; i++)
        {
            SetupQuestion q = setup.Questions[i];
            int questionH = TextRenderer.MeasureText(q.Text, setupQFont, new Size(inner, int.MaxValue), wf).Height;
            if (apply) setupQuestionRects.Add(new Rectangle(x, y, inner, questionH));
            y += questionH + Px(10);
            if (q.FreeText)
            {
                if (apply && setupBoxes[i] != null) setupBoxes[i].Bounds = new Rectangle(x, y, inner, Px(34));
                y += Px(34);
            }
            else
            {
                int chipX = 0;
                int chipH = Px(36);
                for (int c = 0; c < q.Choices.Count; c++)
                {
                    int chipW = TextRenderer.MeasureText(q.Choices[c], choiceFont, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + Px(32);
                    // A chip moves to a new line only if it isn't the first on its line, so a chip
                    // wider than the panel still gets its own line.
                    if (chipX > 0 && chipX + chipW > inner)
                    {
                        chipX = 0;
                        y += chipH + Px(8);
                    }
                    if (apply)
                        setupHits.Add(new Hit { R = new Rectangle(x + chipX, y, chipW, chipH), Kind = "qchoice", Q = i, C = c, Label = q.Choices[c] });
                    chipX += chipW + Px(8);
                }
                y += chipH;
            }
            y += Px(24);
        }
        // The cost line is optional; without one the rectangle is emptied so PaintSetup skips it.
        if (setup.CostLine != null)
        {
            int costH = TextRenderer.MeasureText(setup.CostLine, setupQFont, new Size(inner, int.MaxValue), wf).Height;
            if (apply) setupCostRect = new Rectangle(x, y, inner, costH);
            y += costH + Px(16);
        }
        else if (apply)
        {
            setupCostRect = Rectangle.Empty;
        }
        int goH = Px(46);
        if (apply)
        {
            setupHits.Add(new Hit { R = new Rectangle(left + pw - pad - Px(64), y, Px(64), goH), Kind = "qgo" });
            setupHits.Add(new Hit { R = new Rectangle(left + pw - pad - Px(64) - Px(12) - Px(104), y + (goH - Px(38)) / 2, Px(104), Px(38)), Kind = "qcancel" });
        }
        // GO is right-aligned with Cancel to its left, centred on GO's height; the bottom padding
        // ends the panel.
        y += goH + pad;
        return y - top;
    }

    /// <summary>
    /// Dims the whole window, then draws the panel from the rectangles and hits set by BuildSetup.
    /// </summary>
    private void PaintSetup(Graphics g)
    {
        // A translucent dark layer over everything painted before.
        using (SolidBrush dim = new SolidBrush(Color.FromArgb(120, 24, 24, 28)))
            g.FillRectangle(dim, ClientRectangle);
        Ui.Button(g, setupRect, Px(14), Color.White, Line);
        TextFormatFlags wrap = TextFormatFlags.WordBreak;
        Icons.DrawFit(g, "spy", new Rectangle(setupRect.X + Px(30), setupHeadRect.Y + setupHeadRect.Height / 2 - Px(23), Px(46), Px(46)), 2.4f * scale, ToolbarAgent);
        Ui.Text(g, setup.Title, setupHeadFont, new Rectangle(setupHeadRect.X, setupHeadRect.Y, setupHeadRect.Width, Px(30)), Ink, TextFormatFlags.VerticalCenter);
        Ui.Text(g, setup.Say, setupQFont, new Rectangle(setupHeadRect.X, setupHeadRect.Y + Px(32), setupHeadRect.Width, setupHeadRect.Height - Px(32)), Ink2, wrap);
        for (int i = 0; i < setupQuestionRects.Count; i++)
            Ui.Text(g, setup.Questions[i].Text, setupQFont, setupQuestionRects[i], Ink, wrap);
        if (!setupCostRect.IsEmpty && setup.CostLine != null)
            Ui.Text(g, setup.CostLine, setupQFont, setupCostRect, Ink, wrap);
        foreach (Hit h in setupHits)
        {
            bool over = hot == h;
            bool pressing = down == h && over;
            if (h.Kind == "qchoice")
            {
                // A picked chip is filled grey with a dark inner outline and no light border.
                bool picked = setupPick[h.Q] == h.C;
                Color fill = picked ? Color.FromArgb(232, 232, 236) : pressing ? Color.FromArgb(226, 226, 228) : over ? Color.FromArgb(244, 244, 246) : Color.White;
                Ui.Button(g, h.R, h.R.Height / 2f, fill, picked ? Color.Empty : Color.FromArgb(200, 200, 206));
                if (picked)
                {
                    using (Pen p = new Pen(Ink, Math.Max(1.5f, 2f * scale)))
                    using (GraphicsPath outline = Ui.Round(new RectangleF(h.R.X + 1, h.R.Y + 1, h.R.Width - 3, h.R.Height - 3), (h.R.Height - 3) / 2f))
                        g.DrawPath(p, outline);
                }
                Ui.Text(g, h.Label, choiceFont, h.R, Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else if (h.Kind == "qconnect")
            {
                using (Font underline = new Font(actionFont, FontStyle.Underline))
                    Ui.Text(g, setup.NeedsSay, underline, h.R, over ? Color.FromArgb(0, 70, 140) : Accent, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            else if (h.Kind == "qcancel")
            {
                Ui.Button(g, h.R, Px(6), pressing ? Color.FromArgb(226, 226, 228) : over ? Color.FromArgb(240, 240, 242) : Color.FromArgb(253, 253, 253), Color.FromArgb(205, 205, 210));
                Ui.Text(g, "Cancel", closeFont, h.R, Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
            else if (h.Kind == "qgo")
            {
                // GO is drawn dim until every question is answered; Act also checks SetupReady
                // before finishing.
                PaintGoButton(g, h.R, over, pressing, !SetupReady());
            }
        }
    }

    /// <summary>
    /// While setup is open only its hits count, and a click outside them finds nothing. Otherwise
    /// the first matching hit in list order wins.
    /// </summary>
    private Hit HitAt(Point p)
    {
        // setupHits is tested first and exclusively.
        if (setup != null)
        {
            foreach (Hit h in setupHits)
                if (h.R.Contains(p)) return h;
            return null;
        }
        foreach (Hit h in hits)
        {
            bool inList = h.Kind == "run" || h.Kind == "move" || h.Kind == "pause" || h.Kind == "delete" || h.Kind == "confirm" || h.Kind == "cancel" || h.Kind == "status" || h.Kind == "edit" || h.Kind == "freq";
            // Row buttons count only inside the list below its header, so rows scrolled under the
            // header or past the edge can't be clicked.
            if (inList && !(listRect.Contains(p) && p.Y >= listRect.Y + HeadH)) continue;
            if ((h.Kind == "gadd" || h.Kind == "gcat" || h.Kind == "gconnect") && !galleryRect.Contains(p)) continue;
            if (h.R.Contains(p)) return h;
        }
        return null;
    }

    /// <summary>
    /// Returns the listed agent under a point, or null in the gallery, above the rows, or past the
    /// last row. Example: list top 200, header 30, scrollY 45, point at y 290: (290 - 185) / 30 =
    /// 3, the fourth row.
    /// </summary>
    private AgentInfo RowAt(Point p)
    {
        if (gallery || !listRect.Contains(p)) return null;
        // Rows start at the list top plus header, shifted up by scrollY, just as BuildHits places
        // them.
        int index = (p.Y - (listRect.Y + HeadH - scrollY)) / RowH;
        List<AgentInfo> listed = ListedAgents();
        if (p.Y < listRect.Y + HeadH || index < 0 || index >= listed.Count) return null;
        return listed[index];
    }

    /// <summary>
    /// Repaints only when the hovered hit or row changed.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Hit h = HitAt(e.Location);
        AgentInfo row = RowAt(e.Location);
        if (h != hot || row != hoverRow)
        {
            hot = h;
            hoverRow = row;
            // The hand cursor shows over anything clickable; status icons and added gallery cards
            // keep the arrow.
            Cursor = h != null && h.Kind != "status" && !(h.Kind == "gadd" && h.Sugg.Added) ? Cursors.Hand : Cursors.Default;
            Invalidate();
        }
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        hot = null;
        hoverRow = null;
        Invalidate();
    }

    /// <summary>
    /// The pressed hit is remembered so painting can show it pressed and OnMouseUp can check the
    /// click.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            down = HitAt(e.Location);
            Invalidate();
        }
    }

    /// <summary>
    /// A click acts only when release and press found the same hit; a release over no hit but on a
    /// row opens that agent.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button != MouseButtons.Left) return;
        Hit h = HitAt(e.Location);
        Hit pressed = down;
        down = null;
        // Releasing on another hit than the one pressed does nothing, which lets the user cancel a
        // press by dragging away.
        if (h != null && h == pressed)
        {
            Act(h);
        }
        else if (h == null)
        {
            // The row is marked read locally; the show command gets the window bounds and scale,
            // and the screen closes when the reply says the agent was opened.
            AgentInfo a = RowAt(e.Location);
            if (a != null && a.Id != null)
            {
                a.Unread = false;
                // Bounds are sent as left, top, right, bottom.
                Rectangle b = Bounds;
                string bounds = b.Left + "," + b.Top + "," + b.Right + "," + b.Bottom;
                AgentsAsk(delegate (Dictionary<string, object> reply)
                {
                    if (reply != null && Flag(reply, "opened")) Close();
                }, "show", a.Id, "--claude-bounds", bounds, "--scale", scale.ToString("0.###", CultureInfo.InvariantCulture));
            }
        }
        Invalidate();
    }

    /// <summary>
    /// Each 120-unit wheel notch scrolls 80 px in the gallery and 60 px in the list, clamped to the
    /// content. Example: one notch down gives delta -120 and scrolls the list 60 px further. The
    /// wheel does nothing while setup is open.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        base.OnMouseWheel(e);
        if (setup != null) return;
        if (gallery)
        {
            int max = Math.Max(0, galleryHeight - galleryRect.Height);
            // Clamped to 0 and to the content height less the visible height.
            galleryScroll = Math.Max(0, Math.Min(max, galleryScroll - e.Delta / 120 * Px(80)));
        }
        else
        {
            int max = Math.Max(0, contentHeight - listRect.Height + Px(8));
            scrollY = Math.Max(0, Math.Min(max, scrollY - e.Delta / 120 * Px(60)));
        }
        BuildHits();
        hot = HitAt(e.Location);
        Invalidate();
    }

    /// <summary>
    /// Runs a clicked hit. Cases that break fall through to rebuilding hits, finding the hovered
    /// hit and repainting; cases that return either did that themselves or only opened something
    /// else.
    /// </summary>
    private void Act(Hit h)
    {
        AgentInfo a = h.Agent;
        switch (h.Kind)
        {
            // Changing tab scrolls the list back to the top.
            case "tab":
                tab = h.Tab;
                scrollY = 0;
                break;
            case "seemore":
                ShowGallery(true);
                return;
            // In a category, back returns to the tiles; otherwise it leaves the gallery.
            case "back":
                if (openCategory != null)
                {
                    openCategory = null;
                    galleryScroll = 0;
                    break;
                }
                ShowGallery(false);
                return;
            // The dismissal is saved at once and the slot refilled or removed.
            case "suggx":
                h.Sugg.Dismissed = true;
                SaveDismissed();
                ReplaceSlot(h.Slot);
                break;
            // The layout is redone because the two sections swap places.
            case "moveup":
                suggestionsFirst = !suggestionsFirst;
                SaveSuggestionsFirst(suggestionsFirst);
                scrollY = 0;
                LayoutContent();
                break;
            case "gcat":
                openCategory = h.Label;
                galleryScroll = 0;
                break;
            case "connect":
            case "gconnect":
            case "qconnect":
                if (OpenConnect != null) OpenConnect();
                return;
            // A strip card opens its setup even if already added; a reusable card can be added
            // again.
            case "sugg":
                OpenSetup(h.Sugg);
                return;
            case "gadd":
                if (!h.Sugg.Added) OpenSetup(h.Sugg);
                return;
            case "qchoice":
                setupPick[h.Q] = h.C;
                break;
            case "qcancel":
                CloseSetup();
                break;
            case "qgo":
                if (SetupReady()) FinishSetup();
                break;
            case "status":
                return;
            // The row shows running at once; AgentsRefused forces a reload that undoes this when
            // the executable refuses.
            case "run":
                if (a.Status == "Running…") return;
                // A second click while running is ignored, and the go button is drawn dim.
                a.Status = "Running…";
                AgentsAsk(AgentsRefused, "run", a.Id);
                break;
            case "move":
                MoveHere(a, false);
                return;
            // Resuming asks about double runs first; pausing doesn't.
            case "pause":
                if (a.Status == "Paused" && !RunsInClaudeToo(a)) return;
                AgentsCommand(null, a.Status == "Paused" ? "resume" : "pause", a.Id);
                break;
            // Only one row confirms a delete at a time.
            case "delete":
                foreach (AgentInfo other in Agents) other.ConfirmDelete = false;
                a.ConfirmDelete = true;
                break;
            case "edit":
                Suggestion source = CatalogAgent(a);
                if (source != null) OpenSetup(source, a);
                return;
            case "freq":
                ShowFrequencyMenu(h);
                return;
            case "cancel":
                a.ConfirmDelete = false;
                break;
            // The row leaves the list before the command runs, and its catalog entry is no longer
            // Added so it can be offered again.
            case "confirm":
                Agents.Remove(a);
                AgentsCommand(null, "delete", a.Id);
                Suggestion from = CatalogAgent(a);
                if (from != null) from.Added = false;
                break;
        }
        // Any case that didn't return rebuilds hits and repaints here.
        BuildHits();
        hot = HitAt(PointToClient(Cursor.Position));
        Invalidate();
    }
}
