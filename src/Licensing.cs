using Mint.Client;

namespace Mural;

/// <summary>The Mural licence wiring: the product's keys, its release date, and the single MintClient the app shares.</summary>
public static class Licensing
{
    /// <summary>Your server's address.</summary>
    public const string LiveServer = "https://ralsatia.com";

    public const string Product = "mural";
    const string LicencePublicKey = "UVB1j+gBV3N1b+HFydoLSoglJbXs/1JuZw2ghFX5E3g=";
    const string ReleasePublicKey = "8mbRCyjm3vg641S9pdPJEd0MPu9y5sFVQ1qZavb9Nec=";

    /// <summary>This release's date.</summary>
    public static readonly DateOnly ReleasedOn = new(2026, 10, 12);

    /// <summary>Trial length, in days.</summary>
    public const int TrialDays = 14;

    const bool Dev = false;

    /// <summary>Your mintmark server.</summary>
    public const string ServerUrl = LiveServer;

    /// <summary>Your product's page.</summary>
    public static string StoreUrl => LiveServer + "/p/mural";

    /// <summary>The page where buyers manage their licence.</summary>
    public static string ManageUrl => LiveServer + "/licence";

    /// <summary>The running version, with the revision (the date built) dropped.</summary>
    public static string Version
    {
        get { var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; }
    }

    /// <summary>The time now, in UTC.</summary>
    static DateTimeOffset Clock() => DateTimeOffset.UtcNow;

    static string MarkKey => @"Software\Mint\mural";

    static LicenceStatus _status = new(LicenceState.Trial, "");
    static long _statusAt;

    /// <summary>Mural changed, so today's licence state may have too.</summary>
    public static event Action Changed;

    /// <summary>A new version the launch check found, ready for the Licence page.</summary>
    public static UpdateInfo PendingUpdate { get; set; }

    /// <summary>The licence client, made once. Its settings never change while the app runs.</summary>
    public static MintClient Client => _client ??= new MintClient(new MintOptions
    {
        ServerUrl = Licensing.ServerUrl,
        Product = Product,
        AppVersion = Licensing.Version,
        ReleasedOn = Licensing.ReleasedOn,
        LicencePublicKey = LicencePublicKey,
        ReleasePublicKey = ReleasePublicKey,
        TrialDays = TrialDays,
        DataDirectory = Core.Paths.LicenceDir,
        TrialRegistryKey = null
    });
    static MintClient _client;

    /// <summary>The licence state. Read from disc at most once every minute, so the canvas can ask for it freely.</summary>
    public static LicenceStatus Status
    {
        // The reload throttle runs on the monotonic tick count rather than the wall clock, so it
        // keeps working when the PC's clock is moved. The 60,000 ms gap means at most one disc
        // read a minute.
        get { if (Environment.TickCount64 - _statusAt >= 60_000) Reload(); return _status; }
    }

    /// <summary>The full app. Most of the app does what it is told only while this is true.</summary>
    public static bool Full => Status.CanRun;

    /// <summary>Read today's licence state from disc now.</summary>
    public static void Reload()
    {
        // The time is stamped before the read, so a failing read is retried a minute later rather
        // than on every Status call. The old state is kept meanwhile.
        _statusAt = Environment.TickCount64;
        try { Core.Paths.EnsureDataDir(); _status = Guard(Client.GetStatus()); }
        catch (Exception e) { Core.Log.Write("Licence: " + e.Message); }
    }

    /// <summary>Replace today's licence state with what a licence call just said, and tell the window.</summary>
    public static void Set(LicenceStatus status) { _status = Guard(status); _statusAt = Environment.TickCount64; Changed?.Invoke(); }

    /// <summary>
    /// Marks kept in the registry: a trial that has ended stays ended, and a trial ends too when the PC's clock is set
    /// more than a day earlier than the latest time Mural saw.
    /// </summary>
    static LicenceStatus Guard(LicenceStatus s)
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(MarkKey);
            var now = Clock().ToUnixTimeSeconds();
            // Only a QWORD value comes back as a long. A missing value, or one of another kind,
            // counts as 0, so nothing is treated as having been seen.
            long seen = k.GetValue("Seen") is long v ? v : 0;
            bool ended = k.GetValue("TrialEnded") != null;
            // Once written, this mark is never removed here. Later Trial answers become
            // TrialEnded, whatever the licence files say.
            if (s.State == LicenceState.TrialEnded && !ended) k.SetValue("TrialEnded", 1, Microsoft.Win32.RegistryValueKind.DWord);
            // "Seen" only ever moves forward, so winding the clock back leaves the latest time in
            // place for the next check.
            if (now > seen) k.SetValue("Seen", now, Microsoft.Win32.RegistryValueKind.QWord);
            // The marks only ever cut a trial short. Licensed, revoked and other states pass
            // through unchanged.
            if (s.State != LicenceState.Trial) return s;
            if (ended) return new(LicenceState.TrialEnded, "The trial has ended.") { LicenceFileRejected = s.LicenceFileRejected };
            // There is one day of slack for zone or small clock changes. For example, seen
            // 1,000,000 and now 900,000 is 100,000 seconds back, which is over 86,400, so the
            // trial ends.
            if (seen - now > 86_400) return new(LicenceState.TrialEnded, "The PC's clock is set earlier than the last time Mural ran, so the trial cannot continue. Correct the clock, or enter a licence key.") { LicenceFileRejected = s.LicenceFileRejected };
        }
        catch (Exception e) { Core.Log.Write("Licence marks: " + e.Message); }
        // Reached when the marks allow the trial, or when the registry could not be used; the
        // client's own answer then stands.
        return s;
    }

    /// <summary>The licence's name in the window's bottom-left corner.</summary>
    public static string ShortLabel(LicenceStatus s) => s.State switch
    {
        LicenceState.Licensed => "Licensed",
        LicenceState.Trial => s.TrialDaysLeft == 1 ? "Trial: 1 day left" : $"Trial: {s.TrialDaysLeft} days left",
        LicenceState.TrialEnded => "Trial ended",
        LicenceState.Revoked => "Licence revoked",
        LicenceState.Unverified => "Licence needs a check",
        LicenceState.Unsupported => "Version not covered",
        _ => s.State.ToString()
    };
}
