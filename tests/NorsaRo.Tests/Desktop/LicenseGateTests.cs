/*
 * Checks how the desktop start-up gate turns the data folder's trial marker or licence file into a
 * decision to run or block, and into the block page when it blocks. Each test seeds its own
 * temporary folder with trial.dat or license.dat. It then calls LicenseGate.Avaliar with the build
 * stamp and inspects the verdict, the trial days and the page.
 */
using System.Security.Cryptography;
using NorsaRo.Desktop;
using NorsaRo.Licensing;
using NorsaRo.Tests.Licensing;

namespace NorsaRo.Tests.Desktop;

public sealed class LicenseGateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own empty folder, and
    /// Dispose deletes it recursively.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("nr-gate-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Avaliar_NoLicence_TrialRunsWithItsDaysLeft()
    {
        // The start is signed with this machine's seed and set ten days back, which leaves 30 − 10
        // = 20 days of the trial.
        TrialMarkerTests.WriteMarker(_dir, MachineSeed.Compute(), DateTime.UtcNow.AddDays(-10));
        var r = LicenseGate.Avaliar(_dir, BuildStamp.Utc);
        Assert.True(r.PodeRodar);
        Assert.Equal(LicenseVerdict.TrialActive, r.Verdict);
        Assert.Equal(20, r.TrialDaysLeft);
    }

    [Fact]
    public void Avaliar_ExpiredTrial_BlocksWithTheBlockPage()
    {
        // Thirty-one days back is past the 30-day trial.
        TrialMarkerTests.WriteMarker(_dir, MachineSeed.Compute(), DateTime.UtcNow.AddDays(-31));
        var r = LicenseGate.Avaliar(_dir, BuildStamp.Utc);
        Assert.False(r.PodeRodar);
        Assert.Equal(LicenseVerdict.TrialExpired, r.Verdict);
        var pagina = LicenseGate.PaginaDeBloqueio(r);
        Assert.Contains("A avaliação terminou", pagina);
        Assert.Contains("sendMessage('atualizar-para-elegivel')", pagina);
    }

    [Fact]
    public void Avaliar_LicenceThatFailsValidation_Blocks()
    {
        // Signed with a key of the test's own, which this data folder does not know.
        using var chave = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var texto = DesktopLicenseValidator.Sign(new DesktopLicensePayload
        {
            Key = "MG-TESTE", Owner = "Teste", PurchaseDate = DateTime.UtcNow, UpdatesUntil = DateTime.UtcNow.AddYears(5),
        }, chave);
        File.WriteAllText(Path.Combine(_dir, "license.dat"), texto);

        var r = LicenseGate.Avaliar(_dir, BuildStamp.Utc);
        Assert.False(r.PodeRodar);
        Assert.Equal(LicenseVerdict.BadSignature, r.Verdict);
        // A licence that fails its signature check carries no UpdatesUntil, yet the block page
        // still offers the upgrade action.
        Assert.Null(r.UpdatesUntil);
        Assert.Contains("atualizar-para-elegivel", LicenseGate.PaginaDeBloqueio(r));
    }
}
