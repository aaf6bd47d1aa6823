using System;
using System.Collections.Generic;

/// <summary>One row of My Agents, as read from the runner's agents.json.</summary>
internal class AgentInfo
{
    public string Id, Name, Result, Frequency, Next, Last, Status;
    public bool Scheduled, Unread, Queued, ClaudeActive, ResumedHere, Held, ConfirmDelete;
    public string NeedsYou, CatalogId, Request, AddedRaw, ImportedFrom, RealSchedule;
    public List<string> Answers = new List<string>();
    /// <summary>When the row was added in this session, for its highlight; MinValue when not.</summary>
    public DateTime AddedAt = DateTime.MinValue;

    public AgentInfo(string name, string result, bool scheduled, string frequency, string next, string last, string status)
    {
        Name = name; Result = result; Scheduled = scheduled; Frequency = frequency; Next = next; Last = last; Status = status;
    }

    /// <summary>A task imported from Claude that still runs there, until GO! moves it here.</summary>
    public bool MovesHere { get { return ImportedFrom != null && !ResumedHere; } }

    /// <summary>How often it runs, in Claude's own words while it still runs there.</summary>
    public string ShownFrequency { get { return MovesHere && !string.IsNullOrEmpty(RealSchedule) ? RealSchedule : Frequency ?? ""; } }
}
