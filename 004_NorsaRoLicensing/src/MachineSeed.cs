using System.Security.Cryptography;
using System.Text;

namespace NorsaRo.Licensing;

/// <summary>
/// Semente estável por máquina: hash do nome da máquina, do usuário e da plataforma do SO.
/// Amarra a marca do trial à máquina. Não é uma garantia forte de segurança.
/// </summary>
public static class MachineSeed
{
    /// <summary>
    /// Renaming the machine or user changes the seed, which invalidates the trial marker and
    /// restarts the trial.
    /// </summary>
    public static string Compute()
    {
        var raw = Environment.MachineName + "|" + Environment.UserName + "|" +
                  Environment.OSVersion.Platform;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Keeps 32 hex characters, i.e. the first 16 bytes of the SHA-256.
        return Convert.ToHexString(hash)[..32];
    }
}
