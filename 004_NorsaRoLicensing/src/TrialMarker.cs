using System.Security.Cryptography;
using System.Text;

namespace NorsaRo.Licensing;

/// <summary>
/// Trial local de 30 dias: marca de início gravada em trial.dat no diretório de dados, autenticada com HMAC
/// cuja chave deriva da semente da máquina. Marca ausente ou inválida → trial recomeça.
/// Não é uma garantia forte de segurança.
/// </summary>
public sealed class TrialMarker(string dataDir, string machineSeed)
{
    public const int TrialDays = 30;

    private readonly string _path = Path.Combine(dataDir, "trial.dat");
    /// <summary>
    /// The HMAC key depends on the seed, so a trial.dat copied from another machine or user fails
    /// verification.
    /// </summary>
    private readonly byte[] _chave = SHA256.HashData(Encoding.UTF8.GetBytes("moneygenie-trial|" + machineSeed));

    public DateTime GetOrStart()
    {
        if (Ler() is { } inicio) return inicio;
        var agora = DateTime.UtcNow;
        Gravar(agora);
        return agora;
    }

    public LicenseStatus Status()
    {
        var inicio = GetOrStart();
        // Counts calendar days in UTC: started 10 days ago gives 30 − 10 = 20 left; on day 30 the
        // result is 0.
        var restantes = TrialDays - (int)(DateTime.UtcNow.Date - inicio.Date).TotalDays;
        // A start more than one day in the future expires the trial instead of granting extra
        // days.
        if (inicio > DateTime.UtcNow.AddDays(1))
            return new LicenseStatus { Verdict = LicenseVerdict.TrialExpired, Detail = "marca de trial inconsistente" };
        if (restantes <= 0) return new LicenseStatus { Verdict = LicenseVerdict.TrialExpired, TrialDaysLeft = 0 };
        return new LicenseStatus { Verdict = LicenseVerdict.TrialActive, TrialDaysLeft = restantes };
    }

    private DateTime? Ler()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var partes = File.ReadAllText(_path).Trim().Split('|');
            if (partes.Length != 2) return null;
            using var hmac = new HMACSHA256(_chave);
            var esperado = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(partes[0])));
            // Compares the uppercase hex from ToHexString byte for byte, so a lowercase MAC is
            // rejected.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(esperado), Encoding.UTF8.GetBytes(partes[1])))
                return null;
            // RoundtripKind keeps the UTC Kind written by "O".
            return DateTime.TryParse(partes[0], null, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;
        }
        catch { return null; }
    }

    private void Gravar(DateTime inicio)
    {
        try
        {
            var texto = inicio.ToString("O");
            using var hmac = new HMACSHA256(_chave);
            var mac = Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(texto)));
            // If writing fails, every call finds no marker and restarts the trial at the current
            // time.
            File.WriteAllText(_path, texto + "|" + mac);
        }
        catch { /* falha de escrita não derruba o app */ }
    }
}
