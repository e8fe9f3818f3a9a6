// A stand-in for the maker's licence library, Mint.Client, which cannot be had. It is written
// only from Mural's calls into it (Licensing, LicencePage, App, MainWindow). There is no licence
// server behind it: it can only run the local trial, and it never licenses. No key, file, date
// or setting turns it into a licence.
using System.Globalization;

namespace Mint.Client;

/// <summary>What the app tells the client about itself. Only DataDirectory and TrialDays are used here.</summary>
public sealed class MintOptions
{
    public string ServerUrl { get; init; } = "";
    public string Product { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateOnly ReleasedOn { get; init; }
    public string LicencePublicKey { get; init; } = "";
    public string ReleasePublicKey { get; init; } = "";
    public int TrialDays { get; init; }
    /// <summary>The folder that holds the trial's start date, in a file named "trial".</summary>
    public string DataDirectory { get; init; } = "";
    /// <summary>Not used by this stand-in.</summary>
    public string? TrialRegistryKey { get; init; }
}

public enum LicenceState { Trial, TrialEnded, Licensed, Revoked, Unverified, Unsupported }

public enum CheckOutcome { Confirmed, NotReached, Rejected }

/// <summary>A licence's terms. This stand-in never has one, so LicenceStatus.Licence is always null.</summary>
public sealed class Licence
{
    public DateTimeOffset UpdatesUntil { get; }
    /// <summary>Null when the licence never needs the server again.</summary>
    public DateTimeOffset? OfflineUntil { get; }
}

/// <summary>Today's licence state, as the client answers it.</summary>
public sealed class LicenceStatus
{
    public LicenceStatus(LicenceState state, string message) { State = state; Message = message; }

    public LicenceState State { get; }
    public string Message { get; }
    /// <summary>Whether the app may run: during the trial or with a licence.</summary>
    public bool CanRun => State is LicenceState.Trial or LicenceState.Licensed;
    public int TrialDaysLeft { get; init; }
    public Licence? Licence { get; }
    /// <summary>Whether a licence file on the PC was ignored as not genuine.</summary>
    public bool LicenceFileRejected { get; init; }
}

public sealed record RefreshResult(LicenceStatus Status, CheckOutcome Outcome);

public sealed record ActivationResult(bool Success, string Message, LicenceStatus Status);

/// <summary>A newer version on offer. Size is in bytes.</summary>
public sealed record UpdateInfo(string Version, long Size, string Notes);

public sealed record UpdateCheck(UpdateInfo? Update, bool Entitled, string LatestVersion, string RenewUrl);

/// <summary>The licence or update server could not be reached.</summary>
public sealed class MintUnreachableException(string message) : Exception(message);

/// <summary>A downloaded update failed its check.</summary>
public sealed class UpdateVerificationException(string message) : Exception(message);

/// <summary>
/// The licence client. The trial is kept locally; everything that would need the server answers
/// that it cannot be reached.
/// </summary>
public sealed class MintClient
{
    const string DateFormat = "yyyy-MM-dd";

    readonly MintOptions _options;
    readonly string _trialFile;

    public MintClient(MintOptions options)
    {
        _options = options;
        _trialFile = Path.Combine(options.DataDirectory, "trial");
    }

    /// <summary>
    /// The local trial's state. The first call records today (UTC) as the start; the trial then
    /// lasts TrialDays whole days. A start file that cannot be read ends the trial.
    /// </summary>
    public LicenceStatus GetStatus()
    {
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        if (StartOfTrial(today) is not { } start)
            return new(LicenceState.TrialEnded, "The trial's start date could not be read, so the trial has ended.");

        // A start later than today is a clock turned back: that gives no more trial.
        var days = today.DayNumber - start.DayNumber;
        var left = _options.TrialDays - days;
        return days >= 0 && left > 0
            ? new(LicenceState.Trial, "The trial is running.") { TrialDaysLeft = left }
            : new(LicenceState.TrialEnded, "The trial has ended.");
    }

    /// <summary>There is no server to ask, so this answers the local state, not reached.</summary>
    public Task<RefreshResult> RefreshAsync(bool force = false) =>
        Task.FromResult(new RefreshResult(GetStatus(), CheckOutcome.NotReached));

    /// <summary>Always refuses: no key can be activated without the licence server.</summary>
    public Task<ActivationResult> ActivateAsync(string key) =>
        Task.FromResult(new ActivationResult(false,
            "The licence server cannot be reached from this build, so no licence key can be activated.", GetStatus()));

    /// <summary>Always false: there is no activation to release.</summary>
    public Task<bool> DeactivateAsync() => Task.FromResult(false);

    public Task<UpdateCheck> CheckForUpdateAsync() =>
        Task.FromException<UpdateCheck>(new MintUnreachableException("There is no update server in this build."));

    public Task<string> DownloadUpdateAsync(UpdateInfo update, IProgress<double> progress) =>
        Task.FromException<string>(new MintUnreachableException("There is no update server in this build."));

    /// <summary>Always throws: nothing can have been downloaded. The last argument is unused here.</summary>
    public void LaunchInstaller(string path, UpdateInfo update, string arguments, bool flag) =>
        throw new InvalidOperationException("No update can have been downloaded in this build, so there is no installer to start.");

    /// <summary>Reads the trial's start date, first writing today's if there is none. Null when it cannot be read.</summary>
    private DateOnly? StartOfTrial(DateOnly today)
    {
        try
        {
            if (!File.Exists(_trialFile))
            {
                Directory.CreateDirectory(_options.DataDirectory);
                File.WriteAllText(_trialFile, today.ToString(DateFormat, CultureInfo.InvariantCulture));
            }
            return DateOnly.TryParseExact(File.ReadAllText(_trialFile).Trim(), DateFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var start) ? start : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
