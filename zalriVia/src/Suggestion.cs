using System.Collections.Generic;

/// <summary>An agent the catalog offers, with the questions asked to set it up.</summary>
internal class Suggestion
{
    public string Id, Title, LongTitle, Say, ShortSay, Category, CostLine;
    /// <summary>Its place among the GO screen's ideas; 0 keeps it off that screen.</summary>
    public int GoScreen;
    public int Rank;
    public bool Starter, Reusable, Repeats;
    public List<SetupQuestion> Questions = new List<SetupQuestion>();
    /// <summary>The connections it needs, and the link text that asks for them.</summary>
    public List<string> NeedsKinds = new List<string>();
    public string NeedsText;
    /// <summary>Set by the screens: added as an agent, or dismissed by the person.</summary>
    public bool Added, Dismissed;

    /// <summary>The first connection it needs that isn't connected yet, or null.</summary>
    public string Needs
    {
        get
        {
            foreach (string k in NeedsKinds) if (!Connectors.Connected.Contains(k)) return k;
            return null;
        }
    }

    /// <summary>The link that asks for what it needs, while something is still missing.</summary>
    public string NeedsSay { get { return Needs == null ? null : NeedsText ?? "Connect your " + Needs + " first."; } }
}
