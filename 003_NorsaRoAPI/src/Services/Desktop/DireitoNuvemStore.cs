using System.Text.Json;

namespace NorsaRo.API.Services.Desktop;

/// <summary>Uma leitura dos direitos guardados: o JSON assinado exatamente como veio da nuvem e quando foi obtido.</summary>
public sealed record DireitoNuvemSnapshot(string JsonBruto, DateTime ObtidoEmUtc, string OrigemNuvem, short UsuarioIdNuvem)
{
    /// <summary>
    /// Valor tipado de um campo de <c>claims</c>; <paramref name="padrao"/> quando o campo nao veio,
    /// veio nulo ou o JSON nao pode ser lido.
    /// </summary>
    public T? Campo<T>(string nome, T? padrao = default)
    {
        // The JSON is parsed again on every call; any parse or type failure returns the default
        // instead of throwing.
        try
        {
            using var doc = JsonDocument.Parse(JsonBruto);
            if (!doc.RootElement.TryGetProperty(nome, out var el)) return padrao;
            return el.ValueKind == JsonValueKind.Null ? padrao : el.Deserialize<T>();
        }
        catch
        {
            return padrao;
        }
    }
}

/// <summary>
/// Retrato local dos direitos nos diretorios do <c>DesktopEnvironment</c>, cifrado para cada usuario local.
/// </summary>
public sealed class DireitoNuvemStore(ILogger<DireitoNuvemStore> logger) : IDireitoNuvemStore
{
    /// <summary>
    /// The label includes the local user id, so a file copied under another profile cannot be
    /// unsealed.
    /// </summary>
    private static string Rotulo(short usuarioId) => $"MoneyGenie.direitos.{usuarioId}";

    public DireitoNuvemSnapshot? Ler(short usuarioIdLocal)
    {
        var caminho = DesktopEnvironment.DireitosPath(usuarioIdLocal);
        if (!File.Exists(caminho)) return null;
        try
        {
            // Unsealing with the label ties the file contents to this profile's id.
            var texto = DesktopSecrets.UnsealText(File.ReadAllBytes(caminho), Rotulo(usuarioIdLocal));
            var guardado = JsonSerializer.Deserialize<EmDisco>(texto);
            return guardado is null ? null
                : new DireitoNuvemSnapshot(guardado.JsonBruto, guardado.ObtidoEmUtc, guardado.OrigemNuvem, guardado.UsuarioIdNuvem);
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, so no decrypted content reaches the log; a
            // corrupt file reads the same as a missing one.
            logger.LogWarning("[DIREITOS] direitos-{Id}.dat ilegivel ({Tipo}); tratando como ausente",
                usuarioIdLocal, ex.GetType().Name);
            return null;
        }
    }

    public void Gravar(short usuarioIdLocal, string jsonBruto, string origemNuvem, short usuarioIdNuvem)
    {
        try
        {
            var emDisco = new EmDisco
            {
                JsonBruto = jsonBruto,
                ObtidoEmUtc = DateTime.UtcNow,
                OrigemNuvem = origemNuvem,
                UsuarioIdNuvem = usuarioIdNuvem,
            };
            var texto = JsonSerializer.Serialize(emDisco);
            // The file is overwritten in one call; a failure only logs, so the caller keeps
            // running with the old or missing snapshot.
            File.WriteAllBytes(
                DesktopEnvironment.DireitosPath(usuarioIdLocal),
                DesktopSecrets.SealText(texto, Rotulo(usuarioIdLocal)));
        }
        catch (Exception ex)
        {
            logger.LogWarning("[DIREITOS] nao consegui gravar o retrato do perfil {Id}: {Erro}",
                usuarioIdLocal, ex.GetBaseException().Message);
        }
    }

    /// <summary>Estado guardado no disco; vai inteiro cifrado para o usuario local.</summary>
    private sealed class EmDisco
    {
        /// <summary>
        /// Defaults keep an empty or partial file deserializable instead of failing.
        /// </summary>
        public string JsonBruto { get; set; } = "{}";
        public DateTime ObtidoEmUtc { get; set; }
        public string OrigemNuvem { get; set; } = "";
        public short UsuarioIdNuvem { get; set; }
    }
}
