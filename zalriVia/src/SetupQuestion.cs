using System.Collections.Generic;

/// <summary>A question asked when an agent is set up: its choices, or a free answer.</summary>
internal class SetupQuestion
{
    public string Text;
    /// <summary>"frequency" or "askFirst" when the runner reads the answer; null otherwise.</summary>
    public string Kind;
    public List<string> Choices = new List<string>();
    /// <summary>The choice picked at first, or -1 for none.</summary>
    public int Default = -1;
    public bool FreeText;
}
