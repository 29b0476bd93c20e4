/*
 * Keeps one sealed file per local profile holding its linked online-account session. Gravar
 * serializes the session to JSON and seals it with a label built from the profile id, Ler reverses
 * both steps, and Apagar and Existe work on the same per-profile path.
 */
using System.Text.Json;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Um arquivo <c>conta-{id}.dat</c> por perfil local, selado por <see cref="DesktopSecrets"/> com rótulo do perfil.
/// </summary>
public sealed class ContaNuvemStore(ILogger<ContaNuvemStore> logger) : IContaNuvemStore
{
    /// <summary>
    /// The same id must be used to seal and to unseal a file, since the label is part of both
    /// calls.
    /// </summary>
    private static string Rotulo(short usuarioId) => $"MoneyGenie.conta.{usuarioId}";

    public ContaNuvem? Ler(short usuarioIdLocal)
    {
        var caminho = DesktopEnvironment.ContaNuvemPath(usuarioIdLocal);
        if (!File.Exists(caminho)) return null;
        try
        {
            var texto = DesktopSecrets.UnsealText(File.ReadAllBytes(caminho), Rotulo(usuarioIdLocal));
            return JsonSerializer.Deserialize<ContaNuvem>(texto);
        }
        catch (Exception ex)
        {
            // Any failure to unseal or parse is logged with only the exception type name and
            // returned as no linked account, so a corrupt file behaves like a missing one.
            logger.LogWarning("[VINCULO] conta-{Id}.dat ilegivel ({Tipo}); tratando como ausente",
                usuarioIdLocal, ex.GetType().Name);
            return null;
        }
    }

    public void Gravar(short usuarioIdLocal, ContaNuvem conta) =>
        File.WriteAllBytes(
            DesktopEnvironment.ContaNuvemPath(usuarioIdLocal),
            DesktopSecrets.SealText(JsonSerializer.Serialize(conta), Rotulo(usuarioIdLocal)));

    public void Apagar(short usuarioIdLocal)
    {
        var caminho = DesktopEnvironment.ContaNuvemPath(usuarioIdLocal);
        if (File.Exists(caminho)) File.Delete(caminho);
    }

    public bool Existe(short usuarioIdLocal) => File.Exists(DesktopEnvironment.ContaNuvemPath(usuarioIdLocal));
}
