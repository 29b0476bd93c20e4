using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Services.Desktop;
using NorsaRo.API.Services.Desktop.Backup;
using System.Security.Claims;
using System.Text;
using System.Text.Json;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Backup do perfil local — o que faz a mudança de CPF ser segura num app que não tem nuvem.
///
/// <para>Backup "full":
/// · EXPORT  monta o envelope com as coleções do perfil e o cifra;
/// · INSPECT decifra o arquivo e diz o que tem nele (validar a senha sem regravar nada).</para>
/// </summary>
[ApiController]
[Route("api/Desktop/backup")]
[Authorize]
public class DesktopBackupController : ControllerBase
{
    /// <summary>Backups do próprio app são pequenos (kilobytes a poucos megas). 512 MB é folga de
    /// sobra — uma conta muito além disso é ataque de esgotamento de memória, não backup.</summary>
    private const long TamanhoMaximo = 512L * 1024 * 1024;

    private readonly AlvaVanContext _context;
    private readonly IEditionService _edition;
    private readonly IProfileRegistry _registry;
    private readonly ILogger<DesktopBackupController> _logger;

    public DesktopBackupController(AlvaVanContext context, IEditionService edition,
                                   IProfileRegistry registry, ILogger<DesktopBackupController> logger)
    {
        _context = context;
        _edition = edition;
        _registry = registry;
        _logger = logger;
    }

    // --- Inspecionar ------------------------------------------------------

    /// <summary>Lê um backup sem o aplicar — valida a senha e diz o que tem dentro. Roda no mesmo
    /// transporte da restauração (um arquivo de megas num form-data), por isso o mesmo limite.</summary>
    [HttpPost("inspect")]
    [RequestSizeLimit(TamanhoMaximo)]
    public async Task<ActionResult<BackupInspectResponse>> Inspect(IFormFile arquivo,
                                                                   [FromForm] string senha)
    {
        // On a non-local edition the endpoint answers 404, as if it did not exist.
        if (!_edition.IsLocal) return NotFound();
        if (arquivo == null || arquivo.Length == 0)
            return BadRequest(new BackupInspectResponse { Error = "Escolha um arquivo .mzbackup." });
        if (string.IsNullOrEmpty(senha))
            return BadRequest(new BackupInspectResponse { Error = "Informe a senha do backup." });

        // The whole upload is buffered in memory. Its size is bounded only by the request size
        // limit on this action.
        byte[] bytes;
        using (var ms = new MemoryStream())
        { await arquivo.CopyToAsync(ms); bytes = ms.ToArray(); }

        // This check runs before any decryption, so a file of the wrong type gets its own message
        // instead of the password error.
        if (!MzBackupCodec.LooksLikeBackup(bytes))
            return BadRequest(new BackupInspectResponse
            { Error = "Este arquivo não parece ser um backup do MoneyGenie." });

        // A null result covers both a wrong password and a damaged file. The message names both
        // because the two cannot be told apart here.
        var json = MzBackupCodec.Decrypt(bytes, senha);
        if (json == null)
            return BadRequest(new BackupInspectResponse { Error = "Não consegui abrir. A senha pode estar incorreta, " + "ou o arquivo pode estar corrompido." });

        FullBackupV2? bk;
        // Only JsonException is turned into a 400. Any other exception from deserialization
        // propagates.
        try { bk = JsonSerializer.Deserialize<FullBackupV2>(json); }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "[BACKUP] conteúdo decifrado não é JSON válido");
            return BadRequest(new BackupInspectResponse
            { Error = "O arquivo abriu, mas o conteúdo está ilegível." });
        }
        // Deserialize returns null when the decrypted text is the JSON literal null, which does
        // not throw.
        if (bk == null)
            return BadRequest(new BackupInspectResponse { Error = "Backup vazio." });

        var ausentes = bk.ColecoesAusentes();
        // An ExportDate of 0 or less is reported as null rather than as the Unix epoch.
        return Ok(new BackupInspectResponse
        {
            Ok = true,
            SchemaVersion = bk.SchemaVersion,
            LegacyV1 = bk.IsLegacyV1,
            Platform = bk.Platform,
            AppVersion = bk.AppVersion,
            ExportDate = bk.ExportDate > 0
                             ? DateTimeOffset.FromUnixTimeMilliseconds(bk.ExportDate).UtcDateTime
                             : (DateTime?)null,
            Resumo = bk.Resumo(),
            ColecoesAusentes = ausentes,
            Aviso = MontarAviso(bk, ausentes),
        });
    }

    /// <summary>O que o usuário precisa saber ANTES de confirmar — principalmente o que um backup
    /// antigo NÃO traz.</summary>
    private static string MontarAviso(FullBackupV2 c, List<string> ausentes)
    {
        var sb = new StringBuilder();
        sb.Append("Restaurar vai SUBSTITUIR os dados deste computador pelos do arquivo. ");
        sb.Append("O que está aqui hoje não é mesclado — é trocado.");
        if (c.IsLegacyV1)
        {
            sb.Append(" Este backup foi gerado por uma versão anterior do aplicativo");
            // The platform is shown in parentheses only when it is not blank.
            if (!string.IsNullOrWhiteSpace(c.Platform)) sb.Append($" ({c.Platform})");
            sb.Append('.');
        }
        if (ausentes.Count > 0)
            sb.Append(" Ele NÃO contém: ")
              .Append(string.Join(", ", ausentes))
              .Append(". Esses dados serão perdidos na substituição.");
        return sb.ToString();
    }

    /// <summary>
    /// These lists describe the collections that Export fills and the ones it leaves empty. They
    /// only stay accurate if they are updated together with Export.
    /// </summary>
    public static readonly string[] BackupInclui =
    {
        "contas", "categorias", "subcategorias", "lançamentos", "orçamentos", "metas", "alertas",
    };

    public static readonly string[] BackupNaoInclui =
    {
        "investimentos", "depósitos das metas", "regras de categorização", "configurações de alerta",
        "Carnê-Leão", "histórico de saldo das contas", "anexos e comprovantes (ficam na pasta de dados)",
    };

    // --- Exportar ---------------------------------------------------------

    /// <summary>Gera o backup cifrado de um perfil: o informado no formulário (se existir nesta
    /// instalação) ou, sem ele, o do token.</summary>
    [HttpPost("export")]
    public async Task<IActionResult> Export([FromForm] string senha,
                                            [FromForm] short? usuarioId,
                                            CancellationToken ct)
    {
        if (!_edition.IsLocal) return NotFound();
        // A whitespace-only password is rejected. Length counts UTF-16 chars, so "abcdef" passes
        // and "abcde" does not. Inspect only requires a non-empty password.
        if (string.IsNullOrWhiteSpace(senha) || senha.Length < 6)
            return BadRequest(new { error = "Escolha uma senha de pelo menos 6 caracteres. " + "Sem ela o backup não pode ser aberto — nem por nós." });

        short usuarioIdLocal;
        // An explicit profile id takes precedence over the token. The only check on it is that the
        // profile is registered in this installation.
        if (usuarioId.HasValue)
        {
            if (!_registry.IsRegistered(usuarioId.Value))
                return BadRequest(new { error = "Esse perfil não existe nesta instalação." });
            usuarioIdLocal = usuarioId.Value;
        }
        else
        {
            var c = User.Claims.FirstOrDefault(x => x.Type == "UsuarioId");
            // A missing claim, or a value that does not fit in a short (40000, for example), gives
            // 401 rather than exporting some other profile.
            if (c == null || !short.TryParse(c.Value, out usuarioIdLocal)) return Unauthorized();
        }

        var backup = new FullBackupV2
        {
            SchemaVersion = 2,
            ExportDate = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            AppVersion = Licensing.BuildStamp.Version,
            UserId = usuarioIdLocal,
            Platform = "Desktop",
        };

        // LOGIN-LOCAL: todas as coleções multiusuário filtram pelo perfil LOCAL.
        backup.Contas = ToList(await _context.Conta.AsNoTracking().Where(c => c.UsuarioId == usuarioIdLocal).ToListAsync(ct));
        // These queries are awaited one after another because a single DbContext does not allow
        // concurrent operations. Running them in parallel would throw.
        backup.Categorias = ToList(await _context.Categoria.AsNoTracking().Where(c => c.UsuarioId == usuarioIdLocal).ToListAsync(ct));
        backup.Subcategorias = ToList(await _context.Subcategoria.AsNoTracking().Where(c => c.UsuarioId == usuarioIdLocal).ToListAsync(ct));
        backup.Transacoes = ToList(await _context.Movimentacaos.AsNoTracking().Where(m => m.UsuarioId == usuarioIdLocal).ToListAsync(ct));
        backup.Planejamentos = ToList(await _context.Planejamentos.AsNoTracking().Where(p => p.UsuarioId == usuarioIdLocal).ToListAsync(ct));
        backup.Metas = ToList(await _context.Metas.AsNoTracking().Where(m => m.UsuarioId == usuarioIdLocal).ToListAsync(ct));
        backup.Alertas = ToList(await _context.AlertaUsuarios.AsNoTracking().Where(a => a.UsuarioId == usuarioIdLocal).ToListAsync(ct));

        // Coleções que o desktop local NÃO usa: ficam vazias de verdade (não fingimos exportar).
        backup.CategorizacaoRegras = new List<JsonElement>();
        backup.MetaDepositos = new List<JsonElement>();
        backup.Investimentos = new List<JsonElement>();
        backup.ConfiguracoesAlerta = new List<JsonElement>();
        backup.CarneLeoMensal = new List<JsonElement>();
        backup.ContaSaldoHistorico = new List<JsonElement>();
        backup.Anexos = null; // anexos ficam na pasta de dados

        var json = JsonSerializer.SerializeToUtf8Bytes(backup);
        var bytes = MzBackupCodec.Encrypt(json, senha);

        _logger.LogInformation("[BACKUP] exportado v2 do perfil {Id}: {Bytes} bytes", usuarioIdLocal, bytes.Length);

        // The timestamp uses the machine's local clock, not UTC, and has one-second resolution.
        var nome = $"moneygenie_backup_{DateTime.Now:yyyyMMdd_HHmmss}" + ".mzbackup";
        return File(bytes, "application/octet-stream", nome);
    }

    // --- Helpers ----------------------------------------------------------

    /// <summary>Converte cada entidade num <see cref="JsonElement"/> próprio, para o envelope do backup.</summary>
    internal static List<JsonElement> ToList<T>(IEnumerable<T> seq)
    {
        // IgnoreCycles writes null where a reference would close a loop, so a related entity seen
        // again inside its own graph comes out as null in that element instead of failing. Each
        // item gets its own options instance.
        return seq.Select(item => JsonSerializer.SerializeToElement(item, new JsonSerializerOptions
        {
            // O grafo pode ter ciclos (Conta <-> Categoria <-> Subcategoria); sem isto o
            // serializador rejeita o primeiro ciclo e o backup nem chega a ser cifrado.
            ReferenceHandler = System.Text.Json.Serialization.ReferenceHandler.IgnoreCycles,
        })).ToList();
    }
}
