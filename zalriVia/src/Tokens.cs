using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal static class Tokens
{
    private static string Folder
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zalriVia"); }
    }
    private static string StateFile
    {
        get { return Path.Combine(Folder, "tokens.json"); }
    }
    private static string UsageFile
    {
        get { return Path.Combine(Folder, "usage.log"); }
    }

    private static Dictionary<string, object> ReadState()
    {
        try
        {
            if (!File.Exists(StateFile)) return null;
            string json;
            // The read allows others to keep writing or deleting, so a sync running at the same
            // time isn't blocked.
            using (var fs = new FileStream(StateFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs, Encoding.UTF8)) json = sr.ReadToEnd();
            return new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
        }
        catch { return null; }
    }

    private static long Whole(object v)
    {
        // Values are floored, so 2.9 gives 2 and -0.5 gives -1. Anything that won't convert counts
        // as 0.
        try { return v == null ? 0 : (long)Math.Floor(Convert.ToDouble(v, CultureInfo.InvariantCulture)); }
        catch { return 0; }
    }

    // The server decides every price and writes it down; we only look it up. An action
    // with no price (not listed) is free.
    private static long Price(Dictionary<string, object> state, string key)
    {
        object raw;
        if (state == null || !state.TryGetValue("prices", out raw)) return 0;
        var prices = raw as Dictionary<string, object>;
        object v;
        if (prices == null || !prices.TryGetValue(key, out v)) return 0;
        return Whole(v);
    }

    // Record a pre-paid action the instant it is allowed — the caller makes the
    // decision.
    public static void Charge(string key)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            // The price is read when the charge is made, so a later price change doesn't alter
            // earlier records.
            long t = Price(ReadState(), key);
            string record = "{\"a\":\"" + key + "\",\"t\":" + t + "}\n";
            byte[] data = new UTF8Encoding(false).GetBytes(record);
            // One small append per action, no read-back.
            using (var fs = new FileStream(UsageFile, FileMode.Append, System.Security.AccessControl.FileSystemRights.AppendData,
                                           FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.None))
                fs.Write(data, 0, data.Length);
        }
        catch {}
    }

    // Sum of every whole-token charge ever made locally. A torn half-written line
    // (we may be mid-append) simply fails to parse and is left out until the next count.
    private static long Used()
    {
        if (!File.Exists(UsageFile)) return 0;
        string text;
        using (var fs = new FileStream(UsageFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var sr = new StreamReader(fs, Encoding.UTF8)) text = sr.ReadToEnd();
        // The text after the last newline may still be mid-append. A file with no newline yet
        // counts as zero.
        int cut = text.LastIndexOf('\n');   // chop a half-written tail before counting
        if (cut < 0) return 0;
        var js = new JavaScriptSerializer();
        long sum = 0;
        // Lines that fail to parse or lack "a" or "t" are skipped one by one, so a single bad line
        // never voids the total.
        foreach (string line in text.Substring(0, cut).Split('\n'))
        {
            try
            {
                var row = js.DeserializeObject(line) as Dictionary<string, object>;
                if (row != null && row.ContainsKey("a") && row.ContainsKey("t")) sum += Whole(row["t"]);
            }
            catch {}
        }
        return sum;
    }

    // The published total (as of the last sync), less what has been used since.
    // null → show nothing, never a wrong figure. The result is kept between calls,
    // keyed to the two files' timestamps and sizes.
    private static string lastStamp;
    private static long? lastBalance;

    public static long? Balance()
    {
        try {
        var sf = new FileInfo(StateFile); var uf = new FileInfo(UsageFile);
        // The cache key covers both files, so a new sync or a new charge forces a recount. A
        // missing file shows as "-".
        string stamp = (sf.Exists ? sf.LastWriteTimeUtc.Ticks + ":" + sf.Length : "-") +
                       "|" + (uf.Exists ? uf.LastWriteTimeUtc.Ticks + ":" + uf.Length : "-");
        // A null result is cached as well, so an unreadable state stays null until one of the
        // files changes.
        if (stamp == lastStamp) return lastBalance;

        var state = ReadState();
        long? result = null;
        object raw;
        if (state != null && state.TryGetValue("tokens", out raw))
        {
            long at = state.ContainsKey("used_at_sync") ? Whole(state["used_at_sync"]) : 0;
            // Uses already counted by the server at the last sync are subtracted from the local
            // total first, so each is only charged once. With tokens 100, used_at_sync 200 and
            // Used() 250, the balance is 100 - 50 = 50. Both Max calls keep the result at zero or
            // above.
            result = Math.Max(0, Whole(raw) - Math.Max(0, Used() - at));
        }
        lastStamp = stamp; lastBalance = result;
        return result;
        }
        catch { return null; }
    }

    public static string Gate(string key)
    {
        var state = ReadState();
        var bal = Balance();
        // When the state or balance can't be read, nothing is blocked.
        if (state == null || bal == null) return "go";
        object raw;
        if (bal.Value > 0) return "go";
        object rules;
        var zr = state.TryGetValue("zero_rules", out rules) ? rules as Dictionary<string, object> : null;
        string rule = (zr != null && zr.TryGetValue(key, out raw)) ? raw as string : null;
        if (rule == "stop") return "stop";
        // Any rule other than "stop" or "grace", including none, lets the action run.
        if (rule != "grace") return "go";
        int d = GraceDay();
        // A zero balance with no readable out_since gives day 0, which only warns. With grace_days
        // 7, days 1 to 7 warn and day 8 stops.
        if (d == 0 || d <= GraceDays(state)) return "warn";
        return "stop";
    }

    // How many days a `grace` rule may last. A missing or non-positive `grace_days`
    // means seven.
    private static int GraceDays(Dictionary<string, object> state)
    {
        object v;
        long n = state.TryGetValue("grace_days", out v) ? Whole(v) : 0;
        return n > 0 ? (int)n : 7;
    }

    // 0 → not out of tokens; otherwise the day of being out, counting the first as 1.
    public static int GraceDay()
    {
        var state = ReadState();
        var bal = Balance();
        if (state == null || bal == null) return 0;
        object since;
        if (!(bal.Value <= 0 && state.TryGetValue("out_since", out since)))
            return 0;
        DateTime t;
        if (!DateTime.TryParseExact(since as string, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t))
            return 0;
        // Partial days count as a full day, so 36 hours after out_since gives 1 + 1 = 2.
        return (int)(DateTime.UtcNow - t).TotalDays + 1;   // being out from the first day
    }

    // Each reminder step is shown once per out_since; the last step shown is kept
    // in grace-shown.txt.
    public static bool NextReminder(out string line, out bool strong)
    {
        line = null;
        strong = false;
        int d = GraceDay();
        if (d == 0) return false;
        var state = ReadState();
        // Steps go 1, 4, 6, 7 by day, and 8 once past the grace length. With grace_days 5, day 6
        // is already step 8.
        int step = d > GraceDays(state) ? 8 : (d >= 7 ? 7 : (d >= 6 ? 6 : (d >= 4 ? 4 : 1)));
        string since = state["out_since"] as string;
        string keyFile = Path.Combine(Folder, "grace-shown.txt");
        try
        {
            string[] last = File.Exists(keyFile) ? File.ReadAllText(keyFile).Split('|') : new string[0];
            int shownStep;
            // A new out_since starts the steps again. A step at or below the one already shown
            // stays silent, so each one shows once and skipped steps are not replayed.
            if (last.Length == 2 && last[0] == since && int.TryParse(last[1], out shownStep) && shownStep >= step)
                return false;
            // The step is recorded before the text is set, so a failed write shows nothing rather
            // than repeating.
            File.WriteAllText(keyFile, since + "|" + step);
        }
        catch { return false; }
        strong = step >= 6;
        switch (step)
        {
            case 7: line = "Your agents are about to pause. Refresh your tokens to keep them running."; break;
            case 6: line = "You're still out of tokens. Refresh your tokens soon, or your agents will pause."; break;
            case 4: line = "You're still out of tokens. Refresh your tokens, or key features will stop working soon."; break;
            case 1: line = "You're out of tokens. Refresh your tokens, or key features will stop working."; break;
            // Step 8 is the only step that reaches the default text.
            default: line = "Your agents are paused because you're out of tokens. Get more on your account page and they'll start again."; break;
        }
        return true;
    }

    public static bool TermsLive()
    {
        try
        {
            string[] lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "account", "zalrivia_tokens.py"));
            foreach (string l in lines)
                if (l.StartsWith("SEND_USAGE = True")) return true;
        }
        catch {}
        return false;
    }

    // ------------------------------------------------------------- earning ---

    public static List<Offer> Earn()
    {
        return Offers(ReadState(), "earn");
    }

    private static List<Offer> Offers(Dictionary<string, object> state, string field)
    {
        var list = new List<Offer>();
        object v;
        if (state == null || !state.TryGetValue(field, out v) || !(v is object[]))
            return list;
        foreach (object item in (object[])v)
        {
            var m = item as Dictionary<string, object>;
            object step;
            if (m == null) continue;
            if (!m.TryGetValue("step", out step) || !(step is string)) continue;
            long n = m.ContainsKey("tokens") ? Whole(m["tokens"]) : 0;
            // Entries without a string step or without a positive token amount are dropped.
            if (n <= 0) continue;
            object label, kind, at;
            list.Add(new Offer {
                Step = (string)step, Amount = n,
                Label = m.TryGetValue("label", out label) ? label as string : null,
                Kind  = m.TryGetValue("kind", out kind) ? kind as string : null,
                At    = m.TryGetValue("at", out at) ? at as string : null
            });
        }
        return list;
    }

    // Refreshes owed for tasks finished while we were not looking — each one once.
    // Returns without writing the cursor when there was nothing new.
    public static List<Offer> NewlyEarned()
    {
        var opened = new List<Offer>();
        string path = Path.Combine(Folder, "earned-shown.txt");
        string cursor = null;
        try { if (File.Exists(path)) cursor = File.ReadAllText(path).Trim(); }
        catch { return opened; }
        // First run: count from the last few minutes only.
        if (string.IsNullOrEmpty(cursor)) cursor = DateTime.UtcNow.AddMinutes(-10).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        string newest = cursor;
        foreach (Offer o in Offers(ReadState(), "just_earned"))
        {
            // "At" strings are fixed-width, so ordinal comparison IS chronological.
            if (o.At == null || string.CompareOrdinal(o.At, cursor) <= 0) continue;
            opened.Add(o);
            // The cursor moves to the newest entry shown, not to the current time, so later
            // entries with older clock values can still pass.
            if (string.CompareOrdinal(o.At, newest) > 0) newest = o.At;
        }
        // The cursor is written only when something new was found.
        if (opened.Count == 0) return new List<Offer>();
        try { Directory.CreateDirectory(Folder); File.WriteAllText(path, newest); }
        catch { return new List<Offer>(); }
        return opened;
    }

    public static string StateStamp()
    {
        try
        {
            var f = new FileInfo(StateFile);
            return f.Exists ? f.LastWriteTimeUtc.Ticks + ":" + f.Length : "-";
        }
        catch { return "-"; }
    }

    public class Offer
    {
        public string Step;
        public string Label;
        public string Kind;
        public string At;
        public long Amount;
    }

    public static string Say(long n)
    {
        // 1234 gives "1,234 tokens". Only exactly 1 takes the singular, so 0 and -1 read "tokens".
        string s = n.ToString("#,0", CultureInfo.InvariantCulture);
        return n == 1 ? s + " token" : s + " tokens";
    }
}
