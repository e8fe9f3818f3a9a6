/*
 * Exercises the licence trial through the shared Licensing state by writing the trial file's start
 * date and reloading. A new install has 14 days, and one started 15 days ago has ended. A refused
 * activation leaves the running trial in place.
 */
using Mint.Client;
using Mural.Core;

namespace Mural.Tests;

/// <summary>
/// Licensing makes its client once per process, in the data folder of that moment, so these tests
/// share one folder of their own and set MURAL_DATA back to it before each test.
/// </summary>
public class LicensingTests : IClassFixture<LicensingTests.Cleanup>
{
    public sealed class Cleanup : IDisposable
    {
        public void Dispose() => Directory.Delete(Home, true);
    }

    /// <summary>
    /// The process id keeps this folder apart from other test processes running at the same time.
    /// </summary>
    static readonly string Home = Path.Combine(Path.GetTempPath(), $"mural-licence-{Environment.ProcessId}");
    static string TrialFile => Path.Combine(Home, "licence", "trial");

    public LicensingTests()
    {
        Environment.SetEnvironmentVariable("MURAL_DATA", Home);
        // Touching Client right after setting MURAL_DATA makes the first test to run create the
        // client inside Home.
        _ = Licensing.Client;
        Directory.CreateDirectory(Path.GetDirectoryName(TrialFile)!);
        // Removing the trial file makes each test start as a new install unless it writes a start
        // date.
        File.Delete(TrialFile);
    }

    static void StartedDaysAgo(int days)
        => File.WriteAllText(TrialFile, DateTime.UtcNow.AddDays(-days).ToString("yyyy-MM-dd"));

    [Fact]
    public void A_new_install_is_on_trial()
    {
        Licensing.Reload();
        Assert.Equal(LicenceState.Trial, Licensing.Status.State);
        Assert.True(Licensing.Full);
        Assert.Equal("Trial: 14 days left", Licensing.ShortLabel(Licensing.Status));
    }

    [Fact]
    public void A_trial_15_days_old_has_ended()
    {
        StartedDaysAgo(15);
        Licensing.Reload();
        Assert.Equal(LicenceState.TrialEnded, Licensing.Status.State);
        Assert.False(Licensing.Full);
        Assert.Equal("Trial ended", Licensing.ShortLabel(Licensing.Status));
    }

    [Fact]
    public async Task A_refused_key_leaves_the_trial_running()
    {
        StartedDaysAgo(3);
        Licensing.Reload();

        var result = await Licensing.Client.ActivateAsync("ANY-KEY");
        Assert.False(result.Success);
        // Setting the refused result's status keeps the trial running, so a failed key neither
        // ends nor shortens it.
        Licensing.Set(result.Status);

        Assert.Equal(LicenceState.Trial, Licensing.Status.State);
        Assert.True(Licensing.Full);
        Assert.Equal("Trial: 11 days left", Licensing.ShortLabel(Licensing.Status));
    }
}
