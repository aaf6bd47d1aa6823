using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>One saved request - what repeats, when, and what it last found.</summary>
internal class Agent
{
    public string id, catalogId;            // catalogId non-empty when this runs a library catalogue item
    public string name, request, frequency;
    public bool paused, running, queued, pinned, unread;
    public bool goAhead;                    // the customer chose "Go ahead on your own": the run may change files under its roots
    public bool askedChoice;                // the customer has made the "Ask me first" / "Go ahead" choice
    public string status;                   // ready | queued | running | paused | active
    public string result, needsYou, lastError;   // what it found · what to do · why it stopped
    public string addedAt, anchorAt, lastRunAt, nextRunAt;
    public string runStartedAt;             // when the current run began - drives the stuck watchdog
    public List<string> lastFiles = new List<string>();
    public List<string> answers = new List<string>();   // the customer's answers to the agent's setup questions
    public int runHour;
    public string lastRunFolder, lastGoodRunFolder;   // report + exact files of the run behind `result`
    public string lastSessionId;            // claude session id - the next run resumes this one
    public string importedFrom, realSchedule;   // where it was imported from, and its original timing
    public bool resumedHere;                // an imported agent that now runs here, not in Claude
    public string cron;                     // the imported task's five-field cron expression
    public bool claudeActive;               // Claude still runs the task it was imported from
    public string claudeLastRunAt, claudeNextRunAt;
    public string moveStartedAt;            // set while a moved agent waits for Claude to switch its task off
    public bool heldForTokens;              // paused because the tokens ran out
    public string chargeKey;                // the token price key the current run owes
    public int runCount;                    // how many times it has run
    public int runningPid;                  // the worker process running this agent right now - 0 when it is not running
}

internal class AgentFile
{
    public int version = 1;
    public List<Agent> agents = new List<Agent>();
}

/// <summary>
/// Reads and writes agents.json.
/// </summary>
internal static class Store
{
    public static readonly string Root = Environment.GetEnvironmentVariable("ZALRIVIA_AGENTS_ROOT")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".zalrivia", "agents");

    /// <summary>
    /// A lock file in the agents root, held open unshared and locked by one process at a time, so
    /// separate programs serialize on the same agents.json. Null when it stays busy past wait ms.
    /// </summary>
    public static FileStream Hold(string name, int wait)
    {
        Directory.CreateDirectory(Root);
        DateTime until = DateTime.UtcNow.AddMilliseconds(wait);
        for (;;)
        {
            FileStream s = null;
            try { s = new FileStream(Path.Combine(Root, name), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); s.Lock(0, 1); return s; }
            catch (IOException) { if (s != null) s.Dispose(); if (DateTime.UtcNow >= until) return null; Thread.Sleep(50); }
        }
    }

    public static string FilePath { get { return Path.Combine(Root, "agents.json"); } }
    public static string AgentDir(string id) { return Path.Combine(Root, id); }

    public static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

    public static string Now()
    {
        // Local time with no offset, in a form Parse reads back with the invariant culture.
        return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
    }

    public static DateTime? Parse(string iso)
    {
        // Null or unparseable text gives null rather than an exception.
        if (iso != null && DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        return null;
    }

    public static AgentFile Read()
    {
        // Up to 22 tries, 50 ms apart (about a second), while another process holds the file;
        // after that the IOException propagates.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // A missing file reads as an empty list, so the first run needs no setup.
                if (!File.Exists(FilePath)) return new AgentFile();
                var f = Json().Deserialize<AgentFile>(File.ReadAllText(FilePath));
                if (f == null) f = new AgentFile();
                if (f.agents == null) f.agents = new List<Agent>();
                return f;
            }
            catch (IOException)
            {
                if (attempt > 20) throw;
                Thread.Sleep(50);
            }
        }
    }

    /// <summary>Read, change and write as one step. The lock spans the round trip so two writers cannot take turns stepping on each other.</summary>
    public static T Update<T>(Func<AgentFile, T> change)
    {
        FileStream held = null;
        try
        {
            // The lock goes with its owner, so one left by a process that died is free again.
            held = Hold("agents.lock", 15000);
            if (held == null) throw new IOException("The agents list is busy.");
            var f = Read();
            var result = change(f);
            // Status is always recomputed from the flags before writing, so a status set inside
            // change is overwritten.
            foreach (var a in f.agents) a.status = StatusOf(a);
            Write(f);
            return result;
        }
        finally { if (held != null) held.Dispose(); }
    }

    public static string StatusOf(Agent a)
    {
        if (a.running) return "running";
        if (a.queued) return "queued";
        if (a.paused) return "paused";
        return Schedule.IsScheduled(a.frequency) ? "active" : "ready";
    }

    private static void Write(AgentFile f)
    {
        Directory.CreateDirectory(Root);
        // Write the whole file to a temp file first and then swap it in, so a reader never sees a
        // half-written agents.json.
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, Pretty(Json().Serialize(f)), new UTF8Encoding(false));
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // File.Replace needs an existing target, so the very first save moves the temp
                // file into place instead.
                if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                else File.Move(tmp, FilePath);
                return;
            }
            catch (IOException) { if (attempt > 40) throw; Thread.Sleep(50); }
            catch (UnauthorizedAccessException) { if (attempt > 40) throw; Thread.Sleep(50); }
        }
    }

    public static Agent Find(AgentFile f, string id)
    {
        // The first agent with a matching id wins; null when none matches.
        foreach (var a in f.agents) if (a.id == id) return a;
        return null;
    }

    /// <summary>Two-space indents for people who open the file; the values still round-trip through any JSON reader.</summary>
    public static string Pretty(string json)
    {
        var sb = new StringBuilder();
        int depth = 0;
        bool inString = false, esc = false;
        foreach (char c in json)
        {
            // Characters inside string literals are copied untouched, including escaped quotes, so
            // braces or commas in values are never re-indented.
            if (inString)
            {
                sb.Append(c);
                if (esc) esc = false;
                else if (c == '\\') esc = true;
                else if (c == '"') inString = false;
                continue;
            }
            switch (c)
            {
                case '"': inString = true; sb.Append(c); break;
                case '{': case '[':
                    // Only whitespace is added, so "{}" becomes "{", a blank line, then "}", which
                    // is still valid JSON.
                    sb.Append(c).Append('\n').Append(new string(' ', ++depth * 2));
                    break;
                case '}': case ']':
                    sb.Append('\n').Append(new string(' ', --depth * 2)).Append(c);
                    break;
                case ',':
                    sb.Append(c).Append('\n').Append(new string(' ', depth * 2));
                    break;
                case ':':
                    sb.Append(": ");
                    break;
                default:
                    sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    /// <summary>True while the process with this id is still running.</summary>
    public static bool Alive(int pid)
    {
        if (pid <= 0) return false;
        // GetProcessById throws when no process has this id; that and any other failure count as
        // not alive.
        try { var p = Process.GetProcessById(pid); bool ok = !p.HasExited; p.Dispose(); return ok; }
        catch { return false; }
    }

}
