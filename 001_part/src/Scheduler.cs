using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

internal static class Scheduler
{
    public const int MaxAtOnce = 2;
    private const string MutexName = "Local\\zalriVia.Agents.Scheduler";
    private const string StopName = "Local\\zalriVia.Agents.Scheduler.Stop";

    public static int Loop(bool stop)
    {
        if (stop)
        {
            return Stop();
        }
        bool first;
        // The named mutex is created already owned; only the process that created it runs the
        // loop, any later caller returns 0 at once.
        using (Mutex m = new Mutex(true, MutexName, out first))
        {
            if (!first)
            {
                return 0;
            }
            using (EventWaitHandle ask = new EventWaitHandle(false, EventResetMode.AutoReset, StopName))
            {
                do
                {
                    // Errors in one tick are swallowed so a single failure never ends the loop.
                    try { Tick(); } catch { }
                } while (!ask.WaitOne(30000));
                m.ReleaseMutex();
                return 0;
            }
        }
    }

    private static int Stop()
    {
        bool was = false;
        bool ok = true;
        EventWaitHandle ask;
        Mutex m;
        // The stop event exists only while a loop holds it open, so finding it means a loop was
        // running.
        if (EventWaitHandle.TryOpenExisting(StopName, out ask))
        {
            was = true;
            using (ask)
            {
                ask.Set();
            }
            if (Mutex.TryOpenExisting(MutexName, out m))
            {
                using (m)
                {
                    try
                    {
                        // Acquiring the mutex proves the loop has left; if it takes over 10
                        // seconds the result reports ok false and exit code 1.
                        ok = m.WaitOne(10000);
                        if (ok)
                        {
                            m.ReleaseMutex();
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means the owner ended without releasing it, which
                        // still counts as stopped.
                        ok = true;
                    }
                }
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
        Console.Out.WriteLine(Store.Json().Serialize(new Dictionary<string, object> { { "ok", ok }, { "wasRunning", was }, { "runsInProgress", busy } }));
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
