/*
 * Works out a spendable token balance from two files in one folder. tokens.json, synced elsewhere,
 * holds the balance, prices, per-key zero rules and grace settings. usage.log, appended here,
 * holds one JSON line per charge. Gate answers go, warn or stop for a key from the balance left
 * after local usage, and Charge logs a key at its current price. When Host.Codex is true, both
 * skip the accounting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>Token accounting: the last synced balance in tokens.json plus the local usage log.</summary>
internal static class Tokens
{
    public const string NoCreateLine = "You're out of tokens. Get more on your account page to create an agent.";
    public const string NoRunLine = "This agent is paused because you're out of tokens. Get more on your account page and it will start again.";
    /// <summary>
    /// ZALRIVIA_USAGE_DIR, when set, replaces the application-data location.
    /// </summary>
    private static string Folder { get { return Environment.GetEnvironmentVariable("ZALRIVIA_USAGE_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "zalriVia"); } }

    private static Dictionary<string, object> State()
    {
        string path = Path.Combine(Folder, "tokens.json");
        if (!File.Exists(path)) return null;
        string json;
        // Shared read-write and delete access lets another process keep writing or replacing the
        // file while it is read. A missing file gives null.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var sr = new StreamReader(fs, Encoding.UTF8)) json = sr.ReadToEnd();
        return Store.Json().DeserializeObject(json) as Dictionary<string, object>;
    }

    private static long Price(string key)
    {
        try
        {
            var s = State();
            if (s == null || !s.TryGetValue("prices", out var pricesObj)) return 0;
            if (!(pricesObj is Dictionary<string, object> map) || !map.TryGetValue(key, out var v) || v == null) return 0;
            // Prices are floored to whole tokens, so 12.7 charges 12. A missing file, map or key,
            // or any error, prices at 0.
            return (long)Math.Floor(Number(v));
        }
        catch { return 0; }
    }

    private static double Number(object v)
    {
        return v == null ? 0 : Convert.ToDouble(v, CultureInfo.InvariantCulture);
    }

    private static object Get(Dictionary<string, object> d, string k)
    {
        return d.TryGetValue(k, out var v) ? v : null;
    }

    /// <summary>go / warn / stop for a model key.</summary>
    public static string Gate(string key)
    {
        if (Host.Codex) return "go";
        try
        {
            var s = State();
            if (s == null || s.Count == 0) return "go";
            var rules = Get(s, "zero_rules") as Dictionary<string, object>;
            string rule = rules == null ? null : Get(rules, key) as string;
            // Only keys marked stop or grace are gated, and only once the balance is 0. Under
            // grace, a missing out_since warns, and the answer becomes stop once no grace days are
            // left. Any error lets the run go.
            if (rule != "stop" && rule != "grace") return "go";
            if (Balance(s) > 0) return "go";
            if (rule == "stop") return "stop";
            return Out(s, out int left) && left <= 0 ? "stop" : "warn";
        }
        catch { return "go"; }
    }

    private static long Balance(Dictionary<string, object> state)
    {
        // Local usage since the sync is the log total minus used_at_sync, clamped at 0. With
        // tokens 1000, used_at_sync 400 and a log total of 650, the balance is 750.
        long used = Math.Max(0, Used() - (long)Number(Get(state, "used_at_sync")));
        return Math.Max(0, (long)Number(Get(state, "tokens")) - used);
    }

    private static long Used()
    {
        string log = Path.Combine(Folder, "usage.log");
        if (!File.Exists(log)) return 0;
        long total = 0;
        var json = Store.Json();
        using (var fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var sr = new StreamReader(fs, Encoding.UTF8))
        {
            string line;
            while ((line = sr.ReadLine()) != null)
            {
                try
                {
                    // A line that fails to parse or lacks the a or t field is skipped, so one
                    // damaged line does not stop the count.
                    if (!(json.DeserializeObject(line) is Dictionary<string, object> e) || !e.ContainsKey("a") || !e.ContainsKey("t")) continue;
                    total += (long)Number(e["t"]);
                }
                catch { }
            }
        }
        return total;
    }

    private static bool Out(Dictionary<string, object> state, out int daysLeft)
    {
        daysLeft = 0;
        if (!DateTime.TryParseExact(Get(state, "out_since") as string, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var since)) return false;
        int grace = (int)Number(Get(state, "grace_days"));
        // A missing or zero grace_days means 7.
        if (grace == 0) grace = 7;
        // The day out_since falls in counts as day 1. With 7 grace days, 2.5 days out is day 3 and
        // leaves 5, while 7 full days is day 8 and leaves 0.
        int day = (int)Math.Floor((DateTime.UtcNow - since).TotalDays) + 1;
        daysLeft = Math.Max(0, grace - day + 1);
        return true;
    }

    public static void Charge(string key)
    {
        if (Host.Codex) return;
        try
        {
            Directory.CreateDirectory(Folder);
            byte[] line = new UTF8Encoding(false).GetBytes("{\"a\":\"" + key + "\",\"t\":" + Price(key) + "}\n");
            // AppendData access puts each write at the end while readers keep the log open. Any
            // failure is swallowed, so a charge cannot throw.
            using (var fs = new FileStream(Path.Combine(Folder, "usage.log"), FileMode.Append, System.Security.AccessControl.FileSystemRights.AppendData, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.None))
                fs.Write(line, 0, line.Length);
        }
        catch { }
    }
}
