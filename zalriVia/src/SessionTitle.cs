using System.Text.RegularExpressions;

/// <summary>The few words a task is known by: its first line, cut at a word near 60 characters.</summary>
internal static class SessionTitle
{
    public const int Max = 60;

    public static string From(string task)
    {
        string t = Regex.Replace((task ?? "").Trim().Split('\n')[0], @"\s+", " ").Trim().TrimEnd('.', ':', ';', ',');
        if (t.Length <= Max) return t;
        int cut = t.LastIndexOf(' ', Max);
        return (cut > Max / 2 ? t.Substring(0, cut) : t.Substring(0, Max)).TrimEnd('.', ',', ';', ':', ' ') + "…";
    }
}
