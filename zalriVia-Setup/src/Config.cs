// Where zalriVia keeps and reads things, and where it gets what it installs.
internal static class Config
{
    // The products: the toolbar, this setup, and the toolbar's old names.
    public const string ToolbarExe = "zalriVia.exe";
    public const string SetupExe = "zalriVia-Setup.exe";
    /// <summary>
    /// Checked by IsToolbar, so an install still running under an old name is recognised as the
    /// toolbar.
    /// </summary>
    public static readonly string[] OldToolbarExes = new[] { "ClaudeToolbar.exe" };

    // The installed Claude app's package family name and app id.
    public const string ClaudePfn = "Claude_pzs8sxrjxfjjc";
    public const string ClaudeAumid = "Claude_pzs8sxrjxfjjc!Claude";

    // Where Setup gets a missing Claude, a missing Python, and the WebView2 runtime,
    // each straight from its vendor.
    public const string ClaudeDownload = "https://claude.ai/api/desktop/win32/x64/exe/latest/redirect";
    public const string PythonDownload = "https://www.python.org/ftp/python/3.13.12/python-3.13.12-amd64.exe";
    public const string PythonArgs = "/quiet InstallAllUsers=0 PrependPath=1 Include_launcher=1 InstallLauncherAllUsers=0 Include_test=0 Shortcuts=0";
    public const string WebView2Download = "https://go.microsoft.com/fwlink/p/?LinkId=2124703"; // Microsoft's current runtime installer
    /// <summary>
    /// Relative path; the comment says which of the two roots it is read under.
    /// </summary>
    public const string WebView2Client = @"Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"; // under HKLM\SOFTWARE or HKLM\SOFTWARE\WOW6432Node
    // Google's Chrome installer.
    public const string ChromeDownload = "https://dl.google.com/tag/s/appguid%3D%7B8A69D345-D564-463C-AFF1-A69D9E530F96%7D%26iid%3D%7B00000000-0000-0000-0000-000000000000%7D%26lang%3Den%26browser%3D4%26usagestats%3D0%26appname%3DGoogle%2520Chrome%26needsadmin%3Dfalse/update2/installers/ChromeSetup.exe";
    public const string ChromeExtension = "fcoeoabgfenejglbffodgkkbkcdhcgfn"; // zalriVia's browser helper, as Chrome names it
    /// <summary>
    /// Chrome fetches the extension fcoeoabgfenejglbffodgkkbkcdhcgfn from this update URL.
    /// </summary>
    public const string ChromeUpdateUrl = "https://clients2.google.com/service/update2/crx"; // where Chrome fetches zalriVia's browser helper from
    public const bool WisprBuiltIn = false;

    // The updates: where this copy reads the published one from, what the task that looks for
    // them is called, the Codex build this copy has been tested on, and whether a published
    // update has to be signed before it is run.
    public const string UpdateManifestUrl = "https://updates.example/download/update.json"; // the Claude edition
    public const string UpdateManifestCodexUrl = "https://updates.example/download/update-codex.json"; // the Codex edition
    /// <summary>
    /// Every download a manifest names has to start with this prefix.
    /// </summary>
    public const string UpdateDownloadPrefix = "https://updates.example/download/"; // a manifest downloads from here or nowhere
    public const string ReportsUrl = "https://reports.example/reports"; // where crash and manual reports go; ZALRIVIA_REPORTS_URL points it elsewhere
    public const string InstallCheckUrl = "https://reports.example/install-check"; // where install checks go; ZALRIVIA_INSTALL_CHECK_URL points it elsewhere
    public const string UpdateTaskName = "zalriVia Update";
    /// <summary>
    /// The Codex build this copy was tested on, as the update comment above describes.
    /// </summary>
    public const string CodexTested = "0.164.0-alpha.11.1";
    public const bool RequireSignedUpdates = false;
    public const string UpdateSigner = "zalriVia";

    // Registry keys Setup reads and writes.
    public const string MicKey = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
    public const string MicPolicyKey = @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy";
    public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string StartupApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\zalriVia";
    public const string ToastKey = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications"; // Windows's own switch for its notifications
    public const string NotifySettingsKey = @"Software\Microsoft\Windows\CurrentVersion\Notifications\Settings";

    /// <summary>
    /// These two markers fence the block zalriVia rewrites; changing either string stops an existing
    /// block from being found, so a second one gets added.
    /// </summary>
    public const string ClaudeMdStart = "<!-- zalriVia: start. zalriVia keeps this part up to date; edit outside it. -->";
    public const string ClaudeMdEnd = "<!-- zalriVia: end -->";

    /// <summary>
    /// The folder name depends on the edition of the embedded payload, not on the edition
    /// installed.
    /// </summary>
    public static string FilesFolder { get { return Host.Codex ? "zalriVia Files" : "Claude Files"; } }
}
