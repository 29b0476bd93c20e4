using System.Security.Cryptography;
using System.Text;

namespace NorsaRo.API.Services.Desktop.Backup;

/// <summary>
/// Codec do container criptografado de backup da área Desktop.
///
/// Formato de envelope (evolução planejada do .mzbackup de formato antigo):
///   offset  0: magic "MZBK" (4 bytes ASCII)
///   offset  4: salt PBKDF2 (16 bytes)
///   offset 20: IV AES-256-CBC (16 bytes)
///   offset 36: ciphertext AES-256-CBC/PKCS7 do JSON-envelope
///
/// Deliberadamente compatível com o enc:v1 em nível de KDF+cifra (PBKDF2-SHA256,
/// 100.000 iterações, AES-256-CBC/PKCS7) — o mesmo mecanismo comprovado em
/// production, porém com extensão de chave dobrada (KeySize=256).
/// Por usar um magic próprio, um .mzbackup de formato antigo é lido em linhagem
/// separada (BackupRestoreHelper.Decrypt) sem ambiguidade: não há colisão de prefixo.
///
/// A senha existe apenas em memória: é derivada em Encrypt/Decrypt e descartada
/// pelo GC — nunca persiste, nunca é logada.
/// </summary>
public static class MzBackupCodec
{
    private const string Magic = "MZBK";
    private const int MagicLength = 4;
    private const int SaltLength = 16;
    private const int IvLength = 16;
    /// <summary>
    /// Header size is 4 + 16 + 16 = 36, so the ciphertext always starts at offset 36.
    /// </summary>
    private const int HeaderLength = MagicLength + SaltLength + IvLength; // 36
    private const int Pbkdf2Iterations = 100_000; // igual ao enc:v1
    /// <summary>
    /// Must match the 32-byte length passed to Pbkdf2 in DeriveKey; changing one without the other
    /// breaks Aes.Key assignment.
    /// </summary>
    private const int KeyBits = 256;              // extensão dobrada (enc:v1 usa 128)

    public const string Extension = ".mzbackup";

    /// <summary>Indica se os bytes carregam o magic do formato-envelope.</summary>
    public static bool LooksLikeBackup(ReadOnlySpan<byte> data) =>
        data.Length > HeaderLength &&
        Encoding.UTF8.GetString(data[..MagicLength]) == Magic;

    /// <summary>Cifra o conteúdo plano (JSON-envelope) num .mzbackup.</summary>
    public static byte[] Encrypt(byte[] plaintext, string password)
    {
        ArgumentNullException.ThrowIfNull(plaintext);
        // Empty is rejected too, so an empty password can never seal a backup.
        if (string.IsNullOrEmpty(password))
            throw new ArgumentException("Senha obrigatória para gerar o backup.", nameof(password));

        // A fresh salt and IV on every call means sealing the same plaintext with the same
        // password twice yields different files.
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var iv   = RandomNumberGenerator.GetBytes(IvLength);
        var key  = DeriveKey(password, salt);

        using var aes = Aes.Create();
        aes.KeySize = KeyBits;
        aes.Mode    = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        aes.Key = key;
        aes.IV  = iv;

        // PKCS7 always adds 1 to 16 bytes, so a 100-byte payload becomes 112 bytes of ciphertext
        // and a 112-byte payload becomes 128.
        var ciphertext = aes.CreateEncryptor().TransformFinalBlock(plaintext, 0, plaintext.Length);

        var envelope = new byte[HeaderLength + ciphertext.Length];
        Encoding.UTF8.GetBytes(Magic).CopyTo(envelope, 0);
        salt.CopyTo(envelope, MagicLength);
        iv.CopyTo(envelope, MagicLength + SaltLength);
        ciphertext.CopyTo(envelope, HeaderLength);
        return envelope;
    }

    /// <summary>
    /// Decifra o envelope. Retorna null se o magic não bate (formato legado ou lixo)
    /// ou se a senha está errada (falha de padding/decifragem) — o chamador decide
    /// a linhagem de fallback (formato antigo); uma senha errada NÃO deve mascarar
    /// para legado: o conteúdo não pertence a nenhuma das linhagens.
    /// </summary>
    public static byte[]? Decrypt(byte[] data, string password)
    {
        // LooksLikeBackup requires more than 36 bytes, so a bare header with no ciphertext returns
        // null before any key derivation.
        if (data == null || !LooksLikeBackup(data)) return null;

        // Only CryptographicException is caught; any other exception still reaches the caller.
        try
        {
            // Salt and IV are read from the same offsets Encrypt writes them to; the layout order
            // must not change in only one method.
            var salt = data.AsSpan(MagicLength, SaltLength).ToArray();
            var iv   = data.AsSpan(MagicLength + SaltLength, IvLength).ToArray();
            var key  = DeriveKey(password, salt);

            using var aes = Aes.Create();
            aes.KeySize = KeyBits;
            aes.Mode    = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = key;
            aes.IV  = iv;

            return aes.CreateDecryptor()
                .TransformFinalBlock(data, HeaderLength, data.Length - HeaderLength);
        }
        catch (CryptographicException)
        {
            // Senha errada ou ciphertext corrompido: trata como "não é deste formato"
            return null;
        }
    }

    /// <summary>
    /// Password text is encoded as UTF-8 before derivation, so the same password must be supplied
    /// with identical characters to reopen a file.
    /// </summary>
    private static byte[] DeriveKey(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt,
            Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
}
