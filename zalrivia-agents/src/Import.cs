using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Finds the customer's own scheduled tasks - the ones Claude's "Scheduled" panel runs on this computer - and
// brings them into this list, already switched off, so the same work is never done twice. Claude's files are
// only read here, never written.
internal static class Import
{
    private static readonly string[] Days = { "Sunday", "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday" };
    private static readonly string[] Months = { "January", "February", "March", "April", "May", "June", "July", "August", "September",
                                                "October", "November", "December" };

    private static string SeenFile { get { return Path.Combine(Store.Root, "imported-claude-tasks.txt"); } }
    // What the row says while Claude still runs the job.
    private const string Active = "Currently active in Claude. Click GO! to move it here.";
    // What it says while Claude has the job switched off and this list does not run it yet.
    private const string Off = "Switched off in Claude. Click GO! to run it here.";
    // What it says while we wait for Claude to switch the job off.
    private const string Waiting = "Waiting for Claude to turn this off. Click GO! to try again.";
    private const string Moved = "This runs here now. Claude no longer runs it.";
    // After this long we stop waiting for Claude to let go.
    private const int MoveLapseHours = 24;

    private class Found
    {
        public string id, name, request, frequency, schedule; public int hour; public DateTime anchor;
    }

    public static int Run(bool dryRun)
    {
        if (Host.Codex)
        {
            // Under this host nothing is imported; the reply keeps the usual shape with an empty
            // list.
            Console.Out.WriteLine(Store.Json().Serialize(new Dictionary<string, object> { { "ok", true }, { "imported", new object[0] }, { "skipped", 0 } }));
            return 0;
        }
        // A lock left by a process that died is free again, so the import goes on rather than
        // failing.
        using (FileStream held = Store.Hold("import.lock", 15000))
        {
            if (held == null) throw new IOException("The agents list is busy.");
            return RunAlone(dryRun);
        }
    }

    // The GO! button. When Claude has already switched the job off, it runs here from now on; otherwise the row
    // waits, and a prompt asking Claude to switch the job off is printed.
    public static int Move(string id)
    {
        Agent agent = Store.Find(Store.Read(), id ?? "");
        if (agent == null) return Reply(false, "No such agent.");
        if (agent.importedFrom == null) return Reply(false, "This agent didn't come from Claude.");
        if (agent.resumedHere && !agent.paused) return Reply(true, null);
        // The listing is read outside Update, so the file lock is not held while Claude's files
        // are scanned.
        bool complete; Dictionary<string, Dictionary<string, object>> rows = Rows(Tasks(out complete));
        // Claude's own job row is the only place that says whether Claude still switches the job on. When it no
        // longer lists the job, the only room left for a mistake is that the listing was unreadable; then nothing
        // is switched off, exactly as for a job that keeps running.
        bool off = IsOff(agent, rows, complete);
        // The agent is looked up again in the freshly read file; if it was removed meanwhile,
        // nothing is written.
        Store.Update<int>(delegate(AgentFile file) {
            Agent a = Store.Find(file, id); if (a == null) return 0;
            if (off) TurnOn(a); else { a.moveStartedAt = Store.Now(); a.result = Waiting; }
            return 0; });
        if (off) return Reply(true, null);
        string prompt = "Please turn off my scheduled task \"" + agent.name + "\" (its task ID is " + agent.importedFrom
            + ") by setting enabled to false with your scheduled tasks tool. Please don't delete it or change anything else."
            + " zalriVia runs this job from now on.";
        Console.Out.WriteLine(Store.Json().Serialize(new Dictionary<string, object> { { "ok", true }, { "moved", false }, { "prompt", prompt }, { "task", agent.name } }));
        return 0;
    }

    // Prints the outcome as JSON; a failure ends with a non-zero exit code.
    private static int Reply(bool moved, string error)
    {
        var message = new Dictionary<string, object> { { "ok", error == null } };
        if (error == null) message["moved"] = moved; else message["error"] = error;
        Console.Out.WriteLine(Store.Json().Serialize(message));
        return error == null ? 0 : 1;
    }

    // Checks any in-flight Move against Claude's task files.
    public static void FinishMoves()
    {
        // Skips reading Claude's files at all when nothing is mid-move.
        if (!Store.Read().agents.Any(a => a.moveStartedAt != null)) return;
        bool complete; Dictionary<string, Dictionary<string, object>> rows = Rows(Tasks(out complete));
        Store.Update<int>(delegate(AgentFile file) {
            foreach (Agent a in file.agents.Where(a => a.moveStartedAt != null))
            {
                // A row someone resumed by hand meanwhile needs no move; only its pending mark is
                // cleared.
                if (!a.paused) { a.moveStartedAt = null; continue; }
                if (IsOff(a, rows, complete)) { TurnOn(a); continue; }
                // A missing or unparsable start time counts as long ago, so the wait lapses at
                // once. The row text goes back to Active only if it still shows Waiting, so a
                // result set by a run is kept.
                if ((DateTime.Now - (Store.Parse(a.moveStartedAt) ?? DateTime.MinValue)).TotalHours >= MoveLapseHours) { a.moveStartedAt = null; if (a.result == Waiting) a.result = Active; }
            }
            return 0; });
    }

    private static void TurnOn(Agent a)
    {
        // resumedHere is what stops Refresh from rewriting the schedule and wording from now on.
        a.paused = false; a.resumedHere = true; a.moveStartedAt = null;
        // What Claude last held for this job is no longer true; the next listing fills it in again.
        a.claudeActive = false; a.claudeNextRunAt = null;
        // Only a line this import wrote is replaced, so a run's own result survives.
        if (ImportLine(a.result)) a.result = Moved;
        Program.Reschedule(a);
    }

    private static bool IsOff(Agent a, Dictionary<string, Dictionary<string, object>> rows, bool complete)
    {
        Dictionary<string, object> now;
        // A job missing from the listing counts as off only when the listing was complete; an
        // unreadable file leaves it waiting.
        if (!rows.TryGetValue(a.importedFrom, out now)) return complete;
        return !IsOn(now);
    }

    private static bool IsOn(Dictionary<string, object> t)
    {
        return t.ContainsKey("enabled") && t["enabled"] is bool && (bool)t["enabled"];
    }

    private static Dictionary<string, Dictionary<string, object>> Rows(List<Dictionary<string, object>> tasks)
    {
        var rows = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        // Two files may hold the same id; a switched-on copy wins over any other, so one stray
        // enabled row keeps the job counted as running in Claude.
        foreach (var t in tasks) { string tid = Str(t, "id"); if (tid != null && (!rows.ContainsKey(tid) || IsOn(t))) rows[tid] = t; }
        return rows;
    }

    // Copies Claude's current view of a job onto the agent: whether Claude still runs it, when it last ran there
    // and when it runs there next. Returns whether anything on the agent changed.
    private static bool Refresh(Agent a, Dictionary<string, Dictionary<string, object>> rows, bool complete, List<Found> known)
    {
        if (a.importedFrom == null) return false;
        Dictionary<string, object> now; bool gone = !rows.TryGetValue(a.importedFrom, out now);
        // An unreadable listing tells nothing about a missing job, so what was last known is kept.
        if (gone && !complete) return false;
        bool on = !gone && IsOn(now);
        string cron = gone ? null : Str(now, "cronExpression");
        // When Claude drops the last-run time or it does not parse, the previous value stays
        // rather than being cleared.
        string last = gone ? a.claudeLastRunAt : Local(Str(now, "lastRunAt")) ?? a.claudeLastRunAt;
        DateTime? next = on && cron != null ? NextRun(cron, DateTime.Now) : null;
        string nextAt = next.HasValue ? next.Value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : null;
        bool changed = on != a.claudeActive || last != a.claudeLastRunAt || nextAt != a.claudeNextRunAt;
        a.claudeActive = on; a.claudeLastRunAt = last; a.claudeNextRunAt = nextAt;
        // Once the job runs here, its schedule and wording are left alone.
        if (a.resumedHere) return changed;
        if (cron != null && cron != a.cron) { a.cron = cron; changed = true; }
        var k = known.FirstOrDefault(x => string.Equals(x.id, a.importedFrom, StringComparison.OrdinalIgnoreCase));
        if (k != null && k.schedule != a.realSchedule) { a.realSchedule = k.schedule; changed = true; }
        string want = a.moveStartedAt != null ? Waiting : on ? Active : Off;
        // Only import-written wording is updated, and only while paused, so text from a real run
        // is never overwritten.
        if (a.paused && ImportLine(a.result) && a.result != want) { a.result = want; changed = true; }
        return changed;
    }

    // Turns a timestamp with an offset into the customer's own clock; null when the text does not parse.
    private static string Local(string utc)
    {
        DateTimeOffset at;
        if (!DateTimeOffset.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.None, out at)) return null;
        return at.LocalDateTime.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    }

    // The first moment strictly after `after` that a five-field cron expression fires on, looking up to nine
    // years ahead. When the day of the month and the weekday are both named, a day need only satisfy one of
    // them. Null when the expression does not parse or never fires.
    public static DateTime? NextRun(string cron, DateTime after)
    {
        string[] f = cron.Trim().Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 5) return null;
        List<int> min = Field(f[0], 0, 59), hour = Field(f[1], 0, 23), day = Field(f[2], 1, 31),
                  month = Field(f[3], 1, 12), wday = Field(f[4], 0, 7);
        if (min == null || hour == null || day == null || month == null || wday == null) return null;
        // Standard cron rule: with both day fields restricted, either one matching is enough; with
        // one left as "*" both must hold, and "*" matches every day anyway.
        bool any = f[2] != "*" && f[4] != "*";
        // Nine years covers any leap-day-only schedule such as "0 0 29 2 *", which can be up to
        // eight years away across a century year.
        for (DateTime d = after.Date; d < after.Date.AddYears(9); d = d.AddDays(1)) {
            // Cron allows both 0 and 7 for Sunday.
            bool theDay = day.Contains(d.Day), theWeekday = wday.Contains((int)d.DayOfWeek) || ((int)d.DayOfWeek == 0 && wday.Contains(7));
            if (!month.Contains(d.Month) || !(any ? theDay || theWeekday : theDay && theWeekday)) continue;
            // Hours and minutes come sorted from Field, so the first time past `after` is the
            // earliest on that day.
            foreach (int h in hour) foreach (int m in min) { DateTime at = d.AddHours(h).AddMinutes(m); if (at > after) return at; }
        }
        return null;
    }

    // Everything that changes the saved file happens inside Update, straight off the freshly read file, so a
    // row someone adds while this runs is kept rather than overwritten.
    private static int RunAlone(bool dryRun)
    {
        bool complete;
        // Pending moves are settled first, so rows that just went over are not later treated as
        // paused imports.
        if (!dryRun) FinishMoves();
        // Ids imported before stay in this file even after their row is deleted, which keeps a
        // deleted import from coming back.
        var seen = new HashSet<string>(File.Exists(SeenFile) ? File.ReadAllLines(SeenFile) : new string[0], StringComparer.OrdinalIgnoreCase);
        var haveStripped = new HashSet<string>();       // rows that used to be a job Claude runs, names only
        foreach (Agent a in Store.Read().agents) {
            if (a.importedFrom != null) seen.Add(a.importedFrom);
            else if (Stripped(a)) haveStripped.Add(a.name);
        }
        var fresh = new List<Found>(); var known = new List<Found>(); int skipped = 0;
        var tasks = Tasks(out complete);
        var ids = new HashSet<string>(tasks.Select(t => Str(t, "id")).Where(x => x != null), StringComparer.OrdinalIgnoreCase);
        foreach (var t in tasks) {
            // Only the first copy of an id among new jobs is imported.
            string id = Str(t, "id"); if (id == null || fresh.Any(x => x.id == id)) continue;
            string cron = Str(t, "cronExpression"); bool on = IsOn(t);
            string skill = Str(t, "filePath"); Found f = null;
            if (cron != null && skill != null && File.Exists(skill)) f = Describe(id, Str(t, "displayName"), cron, skill, Str(t, "cwd"));
            // One already in the list: refreshed below, and never imported again.
            if (seen.Contains(id) || (f != null && haveStripped.Contains(f.name))) { if (f != null) known.Add(f); continue; }
            // Jobs Claude no longer runs, or whose file or schedule cannot be read, are never
            // brought in.
            if (f == null || !on) { skipped++; continue; }
            fresh.Add(f);
        }
        var dropped = new List<object>();
        List<Agent> agents = Store.Read().agents;
        var goneDirs = new List<string>();
        // Nothing is dropped unless every task file was read; otherwise an unreadable file would
        // look like deleted jobs.
        Func<Agent, bool> gone = a => complete && Gone(a, ids, known);
        // Rows whose job has left Claude are reported as dropped.
        foreach (Agent a in agents.Where(gone)) dropped.Add(new Dictionary<string, object> { { "id", a.id }, { "task", a.importedFrom }, { "name", a.name } });
        Dictionary<string, Dictionary<string, object>> rows = Rows(tasks);
        // Rows needing askedChoice set or a relink also force a save, even when Refresh reports no
        // change.
        bool changed = dropped.Count > 0 || agents.Any(a => a.importedFrom != null && !a.goAhead && !a.askedChoice)
            || agents.Any(a => Stripped(a) && known.Any(k => k.name == a.name));
        foreach (Agent a in agents) if (Refresh(a, rows, complete, known)) changed = true;
        if (!dryRun)
        {
            if (changed) Store.Update<int>(delegate(AgentFile file) {
                foreach (Agent a in file.agents) {
                    // A row that lost its link to Claude's job is linked again by name when a matching job is
                    // found that no other row holds.
                    if (a.importedFrom == null && Stripped(a)) { Found f = known.FirstOrDefault(x => x.name == a.name && !file.agents.Any(b => b.importedFrom == x.id)); if (f != null) { a.importedFrom = f.id; a.realSchedule = f.schedule; if (!seen.Contains(f.id)) { File.AppendAllText(SeenFile, f.id + Environment.NewLine); seen.Add(f.id); } } }
                    if (a.importedFrom != null && !a.goAhead) a.askedChoice = true;
                    Refresh(a, rows, complete, known);
                }
                List<Agent> leaving = file.agents.Where(gone).ToList();
                foreach (Agent a in leaving) { file.agents.Remove(a); goneDirs.Add(a.id); }
                // Dropped ids leave the seen file, so a job that later reappears in Claude can be
                // imported again.
                if (leaving.Count > 0 && File.Exists(SeenFile)) File.WriteAllLines(SeenFile, File.ReadAllLines(SeenFile).Where(l => !leaving.Any(a => string.Equals(a.importedFrom, l, StringComparison.OrdinalIgnoreCase))));
                return 0; });
        }
        // Folders are removed only after the save, so a failed save leaves them in place; a folder
        // that cannot be deleted is left behind.
        foreach (string id in goneDirs) try { Directory.Delete(Store.AgentDir(id), true); } catch { }
        var imported = new List<object>();
        foreach (Found f in fresh)
        {
            string newId = null;
            if (!dryRun)
            {
                var a = new Agent {
                    id = "a" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4),
                    name = f.name, request = f.request, frequency = f.frequency, paused = true, askedChoice = true,
                    addedAt = Store.Now(), anchorAt = f.anchor.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), runHour = f.hour,
                    result = Active, importedFrom = f.id, realSchedule = f.schedule
                };
                // Fills in Claude's state before the row is saved, so it starts with the right
                // wording and next-run time.
                Refresh(a, rows, complete, known);
                Program.Reschedule(a);
                Directory.CreateDirectory(Store.AgentDir(a.id));
                // Each new row is added in its own Update, and its id is recorded as seen only
                // afterwards; a crash between them can import that job again.
                Store.Update<int>(delegate(AgentFile file) { file.agents.Add(a); return 0; });
                File.AppendAllText(SeenFile, f.id + Environment.NewLine);
                newId = a.id;
            }
            imported.Add(new Dictionary<string, object> { { "id", newId }, { "task", f.id }, { "name", f.name }, { "frequency", f.frequency }, { "schedule", f.schedule } });
        }
        Console.Out.WriteLine(Store.Json().Serialize(new Dictionary<string, object> { { "ok", true }, { "dryRun", dryRun }, { "imported", imported }, { "dropped", dropped }, { "skipped", skipped } }));
        return 0;
    }

    // Whether a row leaves the list because its job is no longer in Claude. Rows that already run here, or are
    // running or queued, always stay; an unlinked imported row goes only when no job of its name is left.
    private static bool Gone(Agent a, HashSet<string> ids, List<Found> known)
    {
        // A row that is running, queued, switched on or already moved here belongs to this list
        // now and stays.
        if (a.resumedHere || !a.paused || a.running || a.queued) return false;
        if (a.importedFrom == null) return Stripped(a) && !known.Any(k => k.name == a.name);
        return !ids.Contains(a.importedFrom);
    }

    // Reads every scheduled-tasks file Claude keeps. `complete` is false when no file is found or one of them
    // could not be read; a job that has vanished from a complete listing is one the customer removed in Claude.
    private static List<Dictionary<string, object>> Tasks(out bool complete)
    {
        var list = new List<Dictionary<string, object>>();
        complete = false;
        string envRoot = Environment.GetEnvironmentVariable("ZALRIVIA_CLAUDE_TASKS_ROOT");
        string root = envRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Claude", "claude-code-sessions");
        if (!Directory.Exists(root)) return list;
        // Any number of folders may each hold a task file; all are merged.
        string[] files = Directory.GetFiles(root, "scheduled-tasks.json", SearchOption.AllDirectories);
        // No file at all means an incomplete listing, so nothing counts as removed.
        complete = files.Length > 0;
        foreach (string file in files)
        {
            object[] items = null;
            try { var doc = Store.Json().DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>; if (doc != null && doc.ContainsKey("scheduledTasks")) items = doc["scheduledTasks"] as object[]; }
            catch { }
            // A file that is unreadable or lacks "scheduledTasks" marks the whole listing
            // incomplete.
            if (items == null) { complete = false; continue; }
            foreach (object o in items) { var d = o as Dictionary<string, object>; if (d != null) list.Add(d); }
        }
        return list;
    }

    // ============================================================================================== translation
    private static Found Describe(string id, string displayName, string cron, string skillPath, string cwd)
    {
        string[] f = cron.Trim().Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 5) return null;
        List<int> mins = Field(f[0], 0, 59), hours = Field(f[1], 0, 23), days = Field(f[2], 1, 31), months = Field(f[3], 1, 12), wday = Field(f[4], 0, 7);
        if (mins == null || hours == null || days == null || months == null || wday == null) return null;
        // Sunday written as 7 is folded to 0 so the weekday names and the Weekdays test see one
        // value.
        wday = wday.Select(d => d % 7).Distinct().OrderBy(d => d).ToList();
        bool anyDay = f[2] == "*", anyMonth = f[3] == "*", anyDow = f[4] == "*";
        string whole = File.ReadAllText(skillPath, Encoding.UTF8).Replace("\r", "");
        string body = whole, claimed = null;
        // Strips a leading front-matter block between "---" lines; its "name:" becomes the
        // fallback title.
        Match fm = Regex.Match(whole, @"^---\n(.*?)\n---\n?", RegexOptions.Singleline);
        if (fm.Success) { body = whole.Substring(fm.Length); Match n = Regex.Match(fm.Groups[1].Value, @"^name:\s*(.+)$", RegexOptions.Multiline); if (n.Success) claimed = n.Groups[1].Value.Trim().Trim('"', '\''); }
        string name = !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : Pretty(claimed ?? id);
        string request = "This job comes from a scheduled task the customer set up in Claude, called \"" + name + "\"."
            + (string.IsNullOrEmpty(cwd) ? "" : " It ran in the folder " + cwd + ".") + " Its instructions follow.\n\n" + body.Trim();
        List<int> hs = hours.OrderBy(h => h).ToList();
        int start = hs[0];
        // Finds where a run of hours begins, so a span across midnight reads in order: hours 22,
        // 23, 0, 1 give start 22 and the order 22, 23, 0, 1.
        foreach (int h in hs) if (!hs.Contains((h + 23) % 24)) { start = h; break; }
        hs = hs.OrderBy(h => (h - start + 24) % 24).ToList();

        // Assumes evenly spread minutes: "0,15,30,45" gives four, so "every 15 minutes".
        string every = mins.Count > 1 ? "every " + (60 / mins.Count) + " minutes" : "every hour";
        // A single minute needs at least four hours in a row to read as a range; fewer are listed,
        // such as "at 9:00 AM and 10:00 AM".
        string between = hs.Count == 24 ? every
            : Contiguous(hs) && (mins.Count > 1 ? hs.Count >= 2 : hs.Count >= 4) ? every + " from " + Clock(hs[0], -1) + " to " + Clock(hs[hs.Count - 1], -1)
            : mins.Count > 1 ? every + " during " + And(hs.Select(h => Clock(h, -1))) + " hours"
            : "at " + And(hs.Select(h => Clock(h, mins[0])));
        string freq, when;
        DateTime now = DateTime.Now, anchor = now;
        if (!anyMonth) { freq = "Yearly"; when = "every year " + (anyDay ? "in " : "on the " + And(days.Select(Ordinal)) + " of ") + And(months.Select(m => Months[m - 1]));
            // Days are capped at 28 so the anchor date exists in every month; a yearly date
            // already passed moves to next year.
            anchor = new DateTime(now.Year, months[0], anyDay ? 1 : Math.Min(days[0], 28)); if (anchor <= now) anchor = anchor.AddYears(1); }
        else if (!anyDay) { freq = "Monthly"; when = "on the " + And(days.Select(Ordinal)) + " of each month"; anchor = new DateTime(now.Year, now.Month, Math.Min(days[0], 28)); }
        else if (!anyDow && wday.SequenceEqual(new[] { 1, 2, 3, 4, 5 })) { freq = "Weekdays"; when = "on weekdays"; }
        else if (!anyDow && wday.Count < 7) { freq = "Weekly"; when = "every " + And(wday.Select(d => Days[d]));
            // The weekly anchor is the next date, today included, that falls on the first listed
            // weekday.
            anchor = now.Date; while ((int)anchor.DayOfWeek != wday[0]) anchor = anchor.AddDays(1); }
        else { freq = "Daily"; when = "every day"; }
        // "every day" is dropped before an "every ..." phrase: "every 30 minutes" rather than
        // "every day, every 30 minutes".
        string phrase = when == "every day" && between.StartsWith("every") ? between : when + (between.StartsWith("every") ? ", " : " ") + between;
        return new Found { id = id, name = name, request = request, frequency = freq, schedule = Upper(phrase), hour = hs[0], anchor = anchor };
    }

    private static List<int> Field(string f, int lo, int hi)
    {
        SortedSet<int> set = new SortedSet<int>();
        foreach (string part in f.Split(','))
        {
            // Accepts "*", "n", "n-m" and each with "/step"; names such as "MON" and anything else
            // make the whole field fail.
            Match m = Regex.Match(part, @"^(\*|(\d+)(?:-(\d+))?)(?:/(\d+))?$");
            if (!m.Success) return null;
            int from = m.Groups[1].Value == "*" ? lo : int.Parse(m.Groups[2].Value);
            // "n/step" runs from n to the top of the range, as in cron: "5/20" in minutes gives 5,
            // 25, 45.
            int to = m.Groups[1].Value == "*" ? hi : (m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : (m.Groups[4].Success ? hi : from));
            // A zero step is taken as 1 so the loop always ends.
            int step = m.Groups[4].Success ? Math.Max(1, int.Parse(m.Groups[4].Value)) : 1;
            if (from < lo || to > hi || from > to) return null;
            for (int v = from; v <= to; v += step) set.Add(v);
        }
        return set.Count == 0 ? null : set.ToList();
    }

    private static bool Contiguous(List<int> hs) { for (int i = 1; i < hs.Count; i++) if (hs[i] != (hs[i - 1] + 1) % 24) return false; return true; }
    private static string Clock(int h, int minute)
    {
        // With a negative minute only the hour is named: 0 is "midnight", 12 is "noon", 15 is "3
        // PM".
        if (minute < 0) return h == 12 ? "noon" : h == 0 ? "midnight" : ((h + 11) % 12 + 1) + (h < 12 ? " AM" : " PM");
        return new DateTime(2000, 1, 1, h, minute, 0).ToString("h:mm tt", CultureInfo.InvariantCulture);
    }
    private static string Ordinal(int n) { string x = (n % 100 >= 11 && n % 100 <= 13) ? "th" : (n % 10 == 1) ? "st" : (n % 10 == 2) ? "nd" : (n % 10 == 3) ? "rd" : "th"; return n + x; }
    private static string And(IEnumerable<string> items) { List<string> l = items.ToList(); return l.Count > 1 ? string.Join(", ", l.Take(l.Count - 1)) + " and " + l[l.Count - 1] : string.Join("", l); }

    /// <summary>
    /// These are the texts the import writes; any other result came from a run or a hand edit.
    /// </summary>
    private static bool ImportLine(string s) { return s == Active || s == Off || s == Waiting || (s != null && s.StartsWith("This already runs on its own")); }
    // An imported row that has lost its link but was never changed by hand, so it can still be put back
    // together with the job it came from.
    private static bool Stripped(Agent a) { return a.importedFrom == null && a.catalogId == null && ImportLine(a.result); }
    private static string Pretty(string slug) { return Upper(Regex.Replace(slug ?? "", "[-_]+", " ").Trim()); }
    private static string Upper(string s) { return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1); }
    private static string Str(Dictionary<string, object> d, string k) { return d.ContainsKey(k) ? d[k] as string : null; }
}
