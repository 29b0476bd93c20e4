/*
 * Tests the trial marker, which stores the trial's start in trial.dat and guards it with an HMAC
 * keyed from a machine seed. WriteMarker rebuilds that format so tests, including the desktop gate
 * tests, can plant a start in the past. Status then reports active or expired and the days left of
 * a 30-day trial. A marker whose tag does not verify, because it was edited or written with
 * another seed, gives way to a fresh 30-day trial.
 */
using System.Security.Cryptography;
using System.Text;
using NorsaRo.Licensing;

namespace NorsaRo.Tests.Licensing;

public sealed class TrialMarkerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("nr-trial-").FullName;
    /// <summary>
    /// WriteMarker and TrialMarker both get this seed, so their HMAC keys agree.
    /// </summary>
    private const string Seed = "seed-of-this-test";

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Writes trial.dat the way the marker itself does, with a start chosen by the test.</summary>
    internal static void WriteMarker(string dir, string seed, DateTime start)
    {
        // The round-trip "O" format keeps the UTC kind and full precision, and these exact
        // characters are the bytes that get authenticated.
        var text = start.ToString("O");
        // The key is the SHA-256 of a fixed prefix plus the seed, so another seed yields another
        // key. The file holds the timestamp, a pipe, then the hex tag of the timestamp's UTF-8
        // bytes.
        using var hmac = new HMACSHA256(SHA256.HashData(Encoding.UTF8.GetBytes("moneygenie-trial|" + seed)));
        File.WriteAllText(Path.Combine(dir, "trial.dat"),
            text + "|" + Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))));
    }

    [Fact]
    public void Status_NewTrial_IsActiveWith30Days()
    {
        // With an empty folder, Status writes trial.dat and counts from now.
        var status = new TrialMarker(_dir, Seed).Status();
        Assert.Equal(LicenseVerdict.TrialActive, status.Verdict);
        Assert.Equal(30, status.TrialDaysLeft);
        Assert.True(status.CanRun);
        Assert.True(File.Exists(Path.Combine(_dir, "trial.dat")));
    }

    [Fact]
    public void Status_StartedThirtyDaysAgo_IsExpired()
    {
        // Exactly 30 days elapsed already counts as expired, since 30 − 30 = 0 days remain.
        WriteMarker(_dir, Seed, DateTime.UtcNow.AddDays(-30));
        var status = new TrialMarker(_dir, Seed).Status();
        Assert.Equal(LicenseVerdict.TrialExpired, status.Verdict);
        Assert.False(status.CanRun);

        WriteMarker(_dir, Seed, DateTime.UtcNow.AddDays(-10));
        Assert.Equal(20, new TrialMarker(_dir, Seed).Status().TrialDaysLeft);
    }

    [Fact]
    public void Status_MarkerEditedByHandOrFromAnotherMachine_StartsAgain()
    {
        WriteMarker(_dir, Seed, DateTime.UtcNow.AddDays(-40));
        var path = Path.Combine(_dir, "trial.dat");
        var parts = File.ReadAllText(path).Split('|');
        // The old tag is kept while the start moves five days further back, so the tag no longer
        // matches the text.
        File.WriteAllText(path, DateTime.UtcNow.AddDays(-45).ToString("O") + "|" + parts[1]);
        var edited = new TrialMarker(_dir, Seed).Status();
        Assert.Equal(LicenseVerdict.TrialActive, edited.Verdict);
        Assert.Equal(30, edited.TrialDaysLeft);

        // This overwrites the file with a marker that is valid only for another seed.
        WriteMarker(_dir, "another-machine", DateTime.UtcNow.AddDays(-40));
        Assert.Equal(LicenseVerdict.TrialActive, new TrialMarker(_dir, Seed).Status().Verdict);
    }
}
