using System.Reflection;
using NorsaRo.API.Services.Desktop;
using NorsaRo.Licensing;

namespace NorsaRo.Web.Helpers;

/// <summary>
/// Estado da licença local para exibir na interface: licença válida, período de avaliação
/// de 30 dias ou sem licença.
/// </summary>
public static class LicencaLocalHelper
{
    public sealed record Estado(bool Licenciada, bool EmAvaliacao, int DiasRestantes, DateTime? AtualizacoesAte,
        string? Titular = null);

    public static Estado Ler(IEditionService edition)
    {
        // The cloud edition never shows a licence or a trial.
        if (!edition.IsLocal) return new Estado(false, false, 0, null);

        var dir = DesktopEnvironment.DataDirectory;

        try
        {
            var path = Path.Combine(dir, "license.dat");
            if (File.Exists(path))
            {
                // A data de compilação do app em execução serve de referência para a validação.
                var buildDate = File.GetLastWriteTimeUtc(Assembly.GetExecutingAssembly().Location);
                // Any verdict other than Ok, or any exception, falls through to the trial.
                var validator = new DesktopLicenseValidator(DesktopLicenseKeys.PublicKey(dir), buildDate, 1);
                var verdict = validator.Validate(File.ReadAllText(path).Trim());
                if (verdict.Verdict == LicenseVerdict.Ok)
                {
                    var lic = verdict.License;
                    return new Estado(true, false, 0, lic?.UpdatesUntil, Limpar(lic?.Owner));
                }
            }
        }
        catch { /* licença corrompida/ausente cai no trial */ }

        try
        {
            var trial = new TrialMarker(dir, MachineSeed.Compute());
            var start = trial.GetOrStart();
            // Whole UTC days count: started 28 days ago gives 2, day 30 or later gives 0 and
            // EmAvaliacao false.
            int restan = 30 - (int)(DateTime.UtcNow.Date - start.Date).TotalDays;
            return new Estado(false, restan > 0, Math.Max(0, restan), null);
        }
        catch
        {
            return new Estado(false, false, 0, null);
        }
    }

    private static string? Limpar(string? nome)
    {
        if (string.IsNullOrWhiteSpace(nome)) return null;

        // Control characters are dropped after trimming and the name is cut to 80 characters; if
        // nothing is left the result is null.
        var n = new string(nome.Trim().Where(c => !char.IsControl(c)).Take(80).ToArray());
        return n.Length != 0 ? n : null;
    }
}
