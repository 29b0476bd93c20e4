/*
 * Assembles a diagnostic package for the local edition as nested dictionaries of counts, flags and
 * metadata, then returns it as JSON, either inline or as a downloadable file. Get checks the
 * edition first, and MontarAsync then fills sections in a fixed order: app build and edition
 * flags, machine facts, database inspection through BancoAsync, configuration presence flags,
 * data-folder checks through Arquivos, and local model runtimes when that AI mode is active. The
 * database is read through separate read-only SQLite connections. The database, attachment,
 * runtime-probe and WebView sections catch their own failures and record an error text or a
 * fallback value, so a failure there doesn't abort the whole package.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.Sqlite;
using NorsaRo.API.Data;
using NorsaRo.API.Services.Desktop;
using NorsaRo.Licensing;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Coleta (sem consentimento) e exporta (com consentimento) o diagnóstico do desktop.
///
/// O que NÃO entra no pacote, nunca: nomes, descrições de transação, valores, códigos
/// de família, e-mails ou qualquer caminho de arquivo pessoal. Entra: a forma da coisa
/// (contagens por tabela), o estado da máquina (SO, webview, privilégio) e a integridade
/// dos ficheiros.
/// </summary>
[ApiController]
[Route("api/Desktop/diagnostics")]
[Authorize]
public class DesktopDiagnosticsController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly IEditionService _edition;
    private readonly IConfiguration _configuration;
    private readonly ILocalLlmProbe _probe;
    private readonly ILogger<DesktopDiagnosticsController> _logger;

    public DesktopDiagnosticsController(
        AlvaVanContext context,
        IEditionService edition,
        IConfiguration configuration,
        ILogger<DesktopDiagnosticsController> logger,
        ILocalLlmProbe? probe = null)
    {
        _context = context;
        _edition = edition;
        _configuration = configuration;
        _logger = logger;
        // The null-forgiving operator only silences the nullable warning, so a null probe is still
        // stored here; that is why MontarAsync checks _probe != null before calling it.
        _probe = probe!;
    }

    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] bool download = false, CancellationToken ct = default)
    {
        // Other editions get 404, so the endpoint looks absent rather than forbidden.
        if (!_edition.IsLocal) return NotFound();

        var pacote = await MontarAsync(ct);

        var json = JsonSerializer.Serialize(pacote, new JsonSerializerOptions { WriteIndented = true });
        // With download=false the same indented JSON is returned as the response body; otherwise
        // it goes out as a file attachment.
        if (!download) return Content(json, "application/json");

        // The yyyyMMdd-HHmmss UTC stamp makes repeated exports sort by time, and names only
        // collide for exports made in the same second.
        var nome = $"moneygenie-diagnostico-{DateTime.UtcNow:yyyyMMdd-HHmmss}.json";
        return File(Encoding.UTF8.GetBytes(json), "application/json", nome);
    }

    private async Task<Dictionary<string, object?>> MontarAsync(CancellationToken ct)
    {
        // "formato" versions the package layout, and the "aviso" text travels inside every export.
        var pacote = new Dictionary<string, object?>
        {
            ["geradoEm"] = DateTime.UtcNow.ToString("O"),
            ["formato"] = 1,
            ["aviso"] = "Somente contagens e metadados. Nenhum dado financeiro, nome ou caminho pessoal."
        };

        // GetEntryAssembly can return null, in which case "informacional" is written as null
        // instead of failing.
        var asm = Assembly.GetEntryAssembly();
        pacote["app"] = new Dictionary<string, object?>
        {
            ["versao"] = BuildStamp.Version,
            ["informacional"] = asm?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion,
            ["buildUtc"] = BuildStamp.Utc,
            ["buildEstampada"] = BuildStamp.Estampada,
            ["edicao"] = _edition.Edition.ToString(),
            ["modoIa"] = _edition.AiMode.ToString(),
            ["openFinance"] = _edition.OpenFinanceEnabled,
            ["telemetria"] = _edition.TelemetryEnabled
        };

        // Cultura, idioma e fuso da máquina.
        pacote["maquina"] = new Dictionary<string, object?>
        {
            ["so"] = RuntimeInformation.OSDescription,
            ["arquitetura"] = RuntimeInformation.OSArchitecture.ToString(),
            ["dotnet"] = RuntimeInformation.FrameworkDescription,
            ["processadores"] = Environment.ProcessorCount,
            ["memoriaProcessoMB"] = Environment.WorkingSet / 1024 / 1024,
            ["cultura"] = CultureInfo.CurrentCulture.Name,
            ["fusoHorario"] = TimeZoneInfo.Local.Id,
            ["webView2"] = VersaoWebView2(),
            // hash curto do usuário+máquina: identifica a "instalação" sem expor o nome
            ["instalacaoId"] = HashCurto($"{Environment.UserName}|{Environment.MachineName}")
        };

        // BancoAsync catches its own exceptions, so this await yields a dictionary even when the
        // database cannot be opened.
        pacote["banco"] = await BancoAsync(ct);

        // Sem valores: só presença/ausência
        pacote["config"] = new Dictionary<string, object?>
        {
            ["provider"] = _configuration["Database:Provider"],
            ["jwtKeyPresente"] = !string.IsNullOrWhiteSpace(_configuration["Jwt:Key"]),
            ["tokenLocalPresente"] = !string.IsNullOrWhiteSpace(_configuration["Desktop:LocalToken"]),
            ["portasLocais"] = _configuration["Desktop:LocalPorts"],
            ["apiBaseUrlPresente"] = !string.IsNullOrWhiteSpace(_configuration["ApiSettings:BaseUrl"])
        };

        pacote["arquivos"] = Arquivos();

        // Runtime detection runs only in LocalModel mode with an injected probe; in any other case
        // the package has no "llmLocal" key at all.
        if (_edition.AiMode == AiMode.LocalModel && _probe != null)
        {
            try
            {
                // Each runtime's model list is reduced to a count, so model names are not
                // exported.
                var runtimes = await _probe.DetectAsync(ct);
                pacote["llmLocal"] = runtimes.Select(r => new Dictionary<string, object?>
                {
                    ["nome"] = r.Name,
                    ["disponivel"] = r.Available,
                    ["modelos"] = r.Models.Count,
                    ["detalhe"] = r.Detail
                }).ToList();
            }
            catch (Exception ex)
            {
                // Only the exception type name is kept here, not its message.
                pacote["llmLocal"] = "erro: " + ex.GetType().Name;
            }
        }

        return pacote;
    }

    /// <summary>
    /// File statistics are gathered before any connection is opened, so size and WAL data are still
    /// reported when the file is missing.
    /// </summary>
    private async Task<Dictionary<string, object?>> BancoAsync(CancellationToken ct)
    {
        var info = new Dictionary<string, object?>();
        try
        {
            var caminho = DesktopEnvironment.DatabasePath;
            var fi = new FileInfo(caminho);
            info["existe"] = fi.Exists;
            // Sizes are rounded to two decimals: 5,767,168 bytes gives 5767168 / 1024 / 1024 = 5.5
            // MB. A missing file reports 0.
            info["tamanhoMB"] = fi.Exists ? Math.Round(fi.Length / 1024.0 / 1024.0, 2) : 0;
            info["modificadoUtc"] = fi.Exists ? fi.LastWriteTimeUtc.ToString("O") : null;

            // O WAL também conta: banco de 0 KB com WAL de 50 MB ainda tem os dados
            var wal = new FileInfo(caminho + "-wal");
            // SQLite keeps uncommitted pages in a sibling file with the "-wal" suffix, so a small
            // main file can still hold recent data.
            info["walMB"] = wal.Exists ? Math.Round(wal.Length / 1024.0 / 1024.0, 2) : 0;

            // Returning here keeps the read-only open from running against a path with no
            // database; the package then carries only the file statistics.
            if (!fi.Exists) return info;

            // ReadOnly: diagnóstico não pode mexer no banco nem criar arquivo
            using var conn = new SqliteConnection($"Data Source={caminho};Mode=ReadOnly;Pooling=False");
            await conn.OpenAsync(ct);
            SqliteCollation.Register(conn); // o PRAGMA não usa o Context, mas padroniza qualquer consulta futura

            info["journalMode"] = await EscalarAsync(conn, "PRAGMA journal_mode", ct);
            info["pageSize"] = await EscalarAsync(conn, "PRAGMA page_size", ct);
            info["pageCount"] = await EscalarAsync(conn, "PRAGMA page_count", ct);
            info["encoding"] = await EscalarAsync(conn, "PRAGMA encoding", ct);
            // quick_check answers "ok" when healthy; otherwise only the first reported problem
            // lands here.
            info["integridade"] = await EscalarAsync(conn, "PRAGMA quick_check", ct);
            // foreign_key_check returns one row per violating row, so the row count is the number
            // of broken references.
            info["chavesEstrangeirasQuebradas"] = await ContarLinhasAsync(conn, "PRAGMA foreign_key_check", ct);
            info["tabelas"] = await EscalarAsync(conn, "SELECT count(*) FROM sqlite_master WHERE type='table'", ct);
            info["indices"] = await EscalarAsync(conn, "SELECT count(*) FROM sqlite_master WHERE type='index'", ct);
            info["schemaFingerprint"] = await FingerprintSchemaAsync(conn, ct);

            // A "forma" do banco — sem nenhum valor, nome ou chave
            info["linhasPorTabela"] = await LinhasPorTabelaAsync(conn, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[DIAG] falha ao inspecionar o banco");
            // Keys written before the failure stay in the dictionary, so a partial result comes
            // back with the error text alongside.
            info["erro"] = ex.GetType().Name + ": " + ex.Message;
        }
        return info;
    }

    /// <summary>Hash do DDL do schema: identifica "que versão de migrations rodou" sem ler dados.</summary>
    private static async Task<string?> FingerprintSchemaAsync(SqliteConnection conn, CancellationToken ct)
    {
        // Each DDL statement has whitespace runs collapsed to one space, so formatting-only
        // differences don't change the fingerprint.
        var ddl = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            // Ordering by name keeps the hash stable across runs; objects with NULL sql, such as
            // automatic indexes, are left out.
            cmd.CommandText = "SELECT sql FROM sqlite_master WHERE sql IS NOT NULL ORDER BY name";
            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) ddl.Add(System.Text.RegularExpressions.Regex.Replace(r.GetString(0), "\\s+", " ").Trim());
        }
        var bytes = Encoding.UTF8.GetBytes(string.Join("\n", ddl));
        // Only the first 16 hex characters (64 bits) of the SHA-256 digest are kept, in lower
        // case.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))[..16].ToLowerInvariant();
    }

    /// <summary>Contagem de linhas por tabela — a forma dos dados do cliente, sem um único valor.</summary>
    private static async Task<Dictionary<string, long>> LinhasPorTabelaAsync(SqliteConnection conn, CancellationToken ct)
    {
        var tabelas = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            // Names matching sqlite_% are excluded, so SQLite's internal tables are not counted.
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name";
            using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) tabelas.Add(r.GetString(0));
        }

        var contagens = new Dictionary<string, long>();
        foreach (var t in tabelas)
        {
            using var cmd = conn.CreateCommand();
            // Double quotes in the name are doubled inside a quoted identifier, e.g. a"b becomes
            // "a""b".
            cmd.CommandText = $"SELECT count(*) FROM \"{t.Replace("\"", "\"\"")}\"";
            // A failed count is stored as -1, which tells a failure apart from an empty table
            // (empty tables are simply omitted).
            try
            {
                var n = await cmd.ExecuteScalarAsync(ct);
                var v = Convert.ToInt64(n ?? 0L);
                // With this omission, a table missing from the result means zero rows or a name
                // not listed, never an error.
                if (v > 0) contagens[t] = v;  // tabela vazia não polui o pacote
            }
            catch { contagens[t] = -1; }
        }
        return contagens;
    }

    private static async Task<string?> EscalarAsync(SqliteConnection conn, string sql, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        var r = await cmd.ExecuteScalarAsync(ct);
        // Returns null when the query produces no row.
        return r?.ToString();
    }

    private static async Task<int> ContarLinhasAsync(SqliteConnection conn, string sql, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Rows are only counted and never read, so no column value leaves the database.
        using var r = await cmd.ExecuteReaderAsync(ct);
        var n = 0;
        while (await r.ReadAsync(ct)) n++;
        return n;
    }

    private static Dictionary<string, object?> Arquivos()
    {
        var dir = DesktopEnvironment.DataDirectory;
        // The dp-keys entry counts only top-level files in the key folder, while the legacy
        // attachment count walks every subfolder.
        return new Dictionary<string, object?>
        {
            ["pastaDeDadosGravavel"] = PastaGravavel(dir),
            ["secrets.dat"] = InfoArquivo(DesktopEnvironment.SecretsPath),
            ["ai-config.dat"] = InfoArquivo(Path.Combine(dir, "ai-config.dat")),
            ["dp-keys"] = new Dictionary<string, object?>
            {
                ["existe"] = Directory.Exists(DesktopEnvironment.DataProtectionKeysPath),
                ["arquivos"] = Directory.Exists(DesktopEnvironment.DataProtectionKeysPath)
                    ? Directory.GetFiles(DesktopEnvironment.DataProtectionKeysPath).Length : 0
            },
            ["anexos"] = AnexosNoBanco(),
            // Legado: os anexos agora vivem no banco, não aqui. Contagem
            // não-zero depois da migração indica resíduo que pode ser limpo.
            ["anexosLegadoEmDisco"] = Directory.Exists(Path.Combine(dir, "attachments"))
                ? Directory.GetFiles(Path.Combine(dir, "attachments"), "*", SearchOption.AllDirectories).Length : 0,
            ["emPastaSincronizada"] = PastaSincronizada(dir)
        };
    }

    private static Dictionary<string, object?> AnexosNoBanco()
    {
        try
        {
            // This uses its own read-only connection, separate from BancoAsync, so it reports even
            // when that section failed; opening a missing database throws and ends up in the
            // catch.
            using var conn = new SqliteConnection($"Data Source={DesktopEnvironment.DatabasePath};Mode=ReadOnly");
            conn.Open();
            using var cmd = conn.CreateCommand();
            // COALESCE turns the NULL sum of an empty table into 0, so GetInt64 can read both
            // columns.
            cmd.CommandText = "SELECT COUNT(*), COALESCE(SUM(\"TamanhoBytes\"), 0) FROM \"DesktopAnexo\"";
            using var r = cmd.ExecuteReader();
            if (r.Read())
                return new Dictionary<string, object?> { ["quantidade"] = r.GetInt64(0), ["bytes"] = r.GetInt64(1) };
        }
        catch (Exception ex) { return new Dictionary<string, object?> { ["erro"] = ex.GetBaseException().Message }; }
        // Fallback for a reader that yields no row, reported as zero attachments.
        return new Dictionary<string, object?> { ["quantidade"] = 0, ["bytes"] = 0 };
    }

    private static bool PastaGravavel(string dir)
    {
        try
        {
            // Write access is tested by creating and deleting a real file. Any exception,
            // including a failed delete after a successful write, reports the folder as not
            // writable.
            var probe = Path.Combine(dir, ".diag-write-test");
            System.IO.File.WriteAllText(probe, "1");
            System.IO.File.Delete(probe);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Caminho sincronizado: banco SQLite dentro de pasta de nuvem dá "database is locked"
    /// e corrompe o WAL. Os Documentos do Windows costumam estar redirecionados para o OneDrive.</summary>
    private static bool PastaSincronizada(string dir)
    {
        // Separators and case are normalised before the substring tests: D:\Dados\Documentos\App
        // becomes d:/dados/documentos/app and matches "/documentos".
        var normalizado = dir.Replace('\\', '/').ToLowerInvariant();
        return normalizado.Contains("/onedrive") || normalizado.Contains("/dropbox")
            || normalizado.Contains("/google drive") || normalizado.Contains("/icloud")
            || normalizado.Contains("/documents") || normalizado.Contains("/documentos");
    }

    /// <summary>Sem o WebView2 a janela do app não abre. Padrão fixo da máquina pra onde o instalador olha.</summary>
    private static string? VersaoWebView2()
    {
        // Returns null on anything other than Windows, since only fixed Windows install folders
        // are probed.
        if (!OperatingSystem.IsWindows()) return null;
        var bases = new[]
        {
            @"C:\Program Files (x86)\Microsoft\EdgeWebView\Application",
            @"C:\Program Files\Microsoft\EdgeWebView\Application"
        };
        foreach (var b in bases)
        {
            try
            {
                if (!Directory.Exists(b)) continue;
                // Subfolders whose names start with a digit are treated as version folders and
                // sorted descending as strings, and the first one is returned.
                var versoes = Directory.GetDirectories(b)
                    .Select(Path.GetFileName).Where(n => n != null && n.Length > 0 && char.IsDigit(n![0]))
                    .OrderByDescending(n => n).ToList();
                // A folder that exists but has no version subfolder falls through to the next
                // base; exceptions are swallowed for the same effect.
                if (versoes.Count > 0) return versoes[0];
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Keeps 12 hex characters (48 bits) of the SHA-256 digest in lower case, so the same user and
    /// machine always give the same identifier.
    /// </summary>
    private static string HashCurto(string entrada)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(entrada)))[..12].ToLowerInvariant();

    /// <summary>
    /// "existe" is true for a file or a directory, but "bytes" is filled only for files and is null
    /// for directories or missing paths.
    /// </summary>
    internal static Dictionary<string, object?> InfoArquivo(string caminho) => new()
    {
        ["existe"] = System.IO.File.Exists(caminho) || System.IO.Directory.Exists(caminho),
        ["bytes"] = System.IO.File.Exists(caminho) ? new System.IO.FileInfo(caminho).Length : (long?)null
    };
}
