using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

internal static class Scheduler
{
    public const int MaxAtOnce = 2;
    // Files in the agents root: the lock a loop holds for its life, and the stop a loop looks for.
    private const string LockName = "scheduler.lock";
    private const string StopName = "scheduler.stop";

    public static int Loop(bool stop)
    {
        if (stop)
        {
            return Stop();
        }
        // Only the process that holds the lock file runs the loop; any later caller returns 0 at
        // once.
        using (FileStream held = Store.Hold(LockName, 0))
        {
            if (held == null)
            {
                return 0;
            }
            string stopFile = Path.Combine(Store.Root, StopName);
            File.Delete(stopFile);
            do
            {
                // Errors in one tick are swallowed so a single failure never ends the loop.
                try { Tick(); } catch { }
            } while (!Asked(stopFile, 30000));
            File.Delete(stopFile);
            return 0;
        }
    }

    // Waits up to ms for the stop file; true once it is there.
    private static bool Asked(string file, int ms)
    {
        for (DateTime until = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < until; Thread.Sleep(200))
        {
            if (File.Exists(file)) return true;
        }
        return File.Exists(file);
    }

    private static int Stop()
    {
        bool wasRunning;
        bool ok = true;
        // The lock file is held only while a loop runs, so a lock that can't be had means a loop
        // was running.
        using (FileStream held = Store.Hold(LockName, 0))
        {
            wasRunning = held == null;
        }
        if (wasRunning)
        {
            File.WriteAllText(Path.Combine(Store.Root, StopName), "");
            // Holding the lock proves the loop has left; if it takes over 10 seconds the result
            // reports ok false and exit code 1.
            using (FileStream held = Store.Hold(LockName, 10000))
            {
                ok = held != null;
            }
        }
        int busy = 0;
        Process me = Process.GetCurrentProcess();
        string mine = Self.Exe;
        foreach (Process p in Process.GetProcesses())
        {
            try
            {
                // Only other processes started from the same executable file are counted as runs
                // in progress; ones whose module cannot be read are skipped.
                if (p.Id != me.Id && string.Equals(Self.Image(p.Id), mine, StringComparison.OrdinalIgnoreCase))
                {
                    busy++;
                }
            }
            catch { }
            p.Dispose();
        }
        Console.Out.WriteLine(Store.Json().Serialize(new Dictionary<string, object> { { "ok", ok }, { "wasRunning", wasRunning }, { "runsInProgress", busy } }));
        return ok ? 0 : 1;
    }

    public static void Tick()
    {
        try { Import.FinishMoves(); } catch { }
        List<string> due = new List<string>();
        List<string> scheduled = new List<string>();
        bool noPress = Tokens.Gate("agents.run") == "stop";
        bool noSchedule = Tokens.Gate("agents.scheduled") == "stop";
        Store.Update(delegate(AgentFile f)
        {
            Program.ClearDead(f);
            DateTime now = DateTime.Now;
            int busy = 0;
            foreach (Agent x in f.agents)
            {
                if (x.running) { busy++; }
            }
            foreach (Agent a in f.agents)
            {
                if (a.queued && noPress)
                {
                    a.queued = false;
                }
                // Queued agents fill free slots first, so with two already running none start this
                // tick.
                if (a.queued && !a.running && busy + due.Count < MaxAtOnce)
                {
                    due.Add(a.id);
                }
            }
            foreach (Agent a in f.agents)
            {
                // The hold flag is cleared every tick and set again only while scheduled runs are
                // stopped.
                a.heldForTokens = false;
                if (a.running || a.paused || a.queued || !Schedule.IsScheduled(a.frequency))
                {
                    continue;
                }
                DateTime? when = Store.Parse(a.nextRunAt);
                if (!when.HasValue)
                {
                    Program.Reschedule(a);
                    continue;
                }
                if (when.Value > now)
                {
                    continue;
                }
                if (noSchedule)
                {
                    a.heldForTokens = true;
                    continue;
                }
                if (busy + due.Count < MaxAtOnce)
                {
                    due.Add(a.id);
                    scheduled.Add(a.id);
                }
            }
            return 0;
        });
        foreach (string id in due)
        {
            // Only scheduled starts pass the scheduled budget name; queued ones pass null.
            Program.StartRun(id, scheduled.Contains(id) ? "agents.scheduled" : null);
        }
    }
}
