using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Armazenamento de anexos do app de desktop. Em vez de arquivos soltos em
/// <c>%LOCALAPPDATA%\NorsaRo\attachments</c>, os anexos vão para a tabela
/// <c>DesktopAnexo</c> do <b>mesmo banco SQLite das demais tabelas</b>:
/// um único arquivo guarda tudo, e copiar só o <c>.db</c> já leva os anexos junto.
///
/// <para>Chaves canônicas são sempre relativas ao diretório de dados do
/// desktop (<c>/uploads/&lt;usuario&gt;/&lt;arquivo&gt;</c> e
/// <c>support/&lt;r&gt;/&lt;s&gt;/&lt;arq&gt;</c>), de modo que migrar para a
/// nuvem depois é um <c>CopyToAsync</c> por arquivo sem reescrever referências
/// no banco do usuário.</para>
/// </summary>
public sealed class LocalAttachmentStorage : IAttachmentStorage
{
    /// <summary>
    /// All state lives in the SQLite file; the EF context is used only to find its connection
    /// string.
    /// </summary>
    private readonly ILogger<LocalAttachmentStorage> _logger;
    private readonly AlvaVanContext _context;

    private const string PrefixoSuporte = "support/";

    public LocalAttachmentStorage(
        ILogger<LocalAttachmentStorage> logger,
        AlvaVanContext context)
    {
        _logger = logger;
        _context = context;
    }

    private static string Root => DesktopEnvironment.DataDirectory;

    public async Task<string> UploadFileAsync(short usuarioId, string filename, Stream stream, string contentType)
    {
        // Path.GetFileName drops any directory part, so a name like "../x.pdf" cannot climb out of
        // the user's folder in the key.
        var safe = SafeFileName(filename);
        // The same user uploading the same file name twice produces the same key, so the upsert in
        // GravarAsync replaces the first blob.
        var chave = $"/uploads/{usuarioId}/{safe}";

        var bytes = await LerTudoAsync(stream);
        await GravarAsync(chave, usuarioId, safe, contentType, bytes);

        _logger.LogInformation("Anexo gravado no banco: {Chave}", chave);
        // Mantém o formato de URL servido pelas outras implementações, para o
        // restante do código normalizar com a mesma regra.
        return chave;
    }

    public async Task<string> UploadSupportFileAsync(string objectKey, Stream stream, string contentType)
    {
        if (string.IsNullOrWhiteSpace(objectKey))
            throw new ArgumentException("Chave de suporte vazia.", nameof(objectKey));

        // A key that contains ".." or "." segments canonizes to null and is refused here rather
        // than stored.
        var chave = Canonizar("support/" + objectKey.TrimStart('/'))
            ?? throw new UnauthorizedAccessException("Chave de suporte inválida: " + objectKey);

        var bytes = await LerTudoAsync(stream);
        // Support files have no owner, so UsuarioId is written as 0.
        await GravarAsync(chave, 0, Path.GetFileName(objectKey), contentType, bytes);

        // Devolve a chave relativa ("support/<r>/<s>/<arq>"), sem prefixos. O suporte
        // guarda esse valor e o resolve depois por GetSupportFileStreamAsync,
        // que aqui opera sobre a mesma chave canônica.
        return objectKey;
    }

    public async Task DeleteFileAsync(string fileUrl)
    {
        // An invalid or empty identifier means there is nothing to delete, so the call returns
        // quietly instead of throwing.
        var chave = Canonizar(fileUrl);
        if (chave == null) return;

        // A database failure is only logged, so that the legacy file cleanup below still runs.
        try
        {
            using var conn = await AbrirAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM \"DesktopAnexo\" WHERE \"Chave\" = $c";
            cmd.Parameters.AddWithValue("$c", chave);
            var removidas = await cmd.ExecuteNonQueryAsync();
            if (removidas > 0)
                _logger.LogInformation("Anexo removido do banco: {Chave}", chave);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao remover anexo {Chave}", chave);
        }

        // Instalações anteriores gravavam em disco; apaga também o legado para não
        // deixar lixo fora do banco.
        try
        {
            // CaminhoLegado returns null for any path that resolves outside the data directory, so
            // nothing outside it is deleted.
            var legado = CaminhoLegado(fileUrl);
            if (legado != null && File.Exists(legado)) File.Delete(legado);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Falha ao remover arquivo legado de {Chave}", chave);
        }
    }

    public Task<(MemoryStream, string)> GetFileStreamAsync(string fileUrl)
        => LerAsync(fileUrl, "Anexo não encontrado: " + fileUrl);

    public Task<(MemoryStream, string)> GetSupportFileStreamAsync(string objectKey)
        => LerAsync("support/" + (objectKey ?? "").TrimStart('/'),
                    "Arquivo de suporte não encontrado: " + objectKey);

    private async Task<(MemoryStream Stream, string ContentType)> LerAsync(string identificador, string erro)
    {
        // An identifier that cannot be canonized is reported as "not found", not as an access
        // error, so callers see a single failure mode.
        var chave = Canonizar(identificador) ?? throw new FileNotFoundException(erro);

        try
        {
        using (var conn = await AbrirAsync())
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT \"Conteudo\", \"ContentType\" FROM \"DesktopAnexo\" WHERE \"Chave\" = $c";
            cmd.Parameters.AddWithValue("$c", chave);

            using var rd = await cmd.ExecuteReaderAsync();
            if (await rd.ReadAsync())
            {
                // Conteudo is NOT NULL in the DDL, so the cast always receives a byte array when a
                // row exists.
                var bytes = (byte[])rd["Conteudo"];
                var ct = rd["ContentType"] as string;
                // An empty ContentType falls back to a guess from the key's extension, for example
                // ".pdf" gives "application/pdf".
                return (new MemoryStream(bytes, writable: false),
                        string.IsNullOrWhiteSpace(ct) ? ContentTypeOf(chave) : ct!);
            }
        }
        }
        catch (SqliteException ex) when (ex.Message.Contains("no such table"))
        {
            // Nenhum upload criou a tabela ainda; segue para o legado em disco.
        }

        // Migração suave: anexo gravado pela versão antiga em disco. Lê o arquivo,
        // move para o banco (a partir do próximo GET já vem de lá) e entrega o stream.
        var migrado = await MigrarDoDiscoAsync(identificador, chave);
        // The database connection is already disposed at this point, because the migration opens
        // its own connection.
        if (migrado != null) return migrado.Value;

        throw new FileNotFoundException(erro);
    }

    /// <summary>
    /// Se o arquivo ainda existe no formato antigo (disco), lê, copia para o banco e
    /// devolve o stream. Devolve <c>null</c> quando não há nada a migrar — aí o
    /// chamador lança <see cref="FileNotFoundException"/>.
    /// </summary>
    private async Task<(MemoryStream Stream, string ContentType)?> MigrarDoDiscoAsync(string identificador, string chave)
    {
        var path = CaminhoLegado(identificador);
        if (path == null || !File.Exists(path)) return null;

        // The file is read before the database write, so even a failed migration still returns its
        // contents.
        var bytes = await File.ReadAllBytesAsync(path);
        var ct = ContentTypeOf(path);

        try
        {
            // Anexo de usuário tem UsuarioId; suporte fica como 0 (sem escopo).
            var usuarioId = UsuarioDaChave(chave);
            await GravarAsync(chave, usuarioId, Path.GetFileName(path), ct, bytes);
            // The disk copy is deleted only after the upsert succeeds; if the write throws, the
            // file stays for the next attempt.
            File.Delete(path);
            _logger.LogInformation("Anexo legado migrado do disco para o banco: {Chave}", chave);
        }
        catch (Exception ex)
        {
            // Falhou migrar: segue servindo do disco e tenta de novo na próxima leitura.
            _logger.LogWarning(ex, "Falha ao migrar anexo legado {Chave}; servindo do disco", chave);
        }

        return (new MemoryStream(bytes, writable: false), ct);
    }

    // ------------------------------------------------------------------ banco

    private async Task<SqliteConnection> AbrirAsync()
    {
        // If the context has no connection string, the code falls back to the default desktop
        // database path.
        var cs = _context.Database.GetConnectionString() ?? "Data Source=" + DesktopEnvironment.DatabasePath;
        var conn = new SqliteConnection(cs);
        await conn.OpenAsync();
        return conn;
    }

    /// <summary>
    /// Garante tabela + índice e faz upsert, com DDL idempotente no próprio
    /// arquivo, sem depender de migration de EF.
    /// </summary>
    private async Task GravarAsync(string chave, short usuarioId, string nome, string contentType, byte[] bytes)
    {
        // A new connection is opened per call and disposed at the end, so no connection is shared
        // between requests.
        using var conn = await AbrirAsync();

        using (var ddl = conn.CreateCommand())
        {
            // The DDL runs before every write. Because it uses IF NOT EXISTS, it costs little, and
            // the first upload creates the table in a database that never had it.
            ddl.CommandText = """
                CREATE TABLE IF NOT EXISTS "DesktopAnexo" (
                    "Chave"        TEXT    NOT NULL PRIMARY KEY,
                    "UsuarioId"    INTEGER NOT NULL,
                    "NomeArquivo"  TEXT    NOT NULL,
                    "ContentType"  TEXT    NOT NULL,
                    "TamanhoBytes" INTEGER NOT NULL,
                    "CriadoEm"     TEXT    NOT NULL,
                    "Conteudo"     BLOB    NOT NULL
                );
                CREATE INDEX IF NOT EXISTS "IX_DesktopAnexo_UsuarioId" ON "DesktopAnexo" ("UsuarioId");
                """;
            await ddl.ExecuteNonQueryAsync();
        }

        using var cmd = conn.CreateCommand();
        // The upsert on Chave keeps the original UsuarioId and replaces everything else, including
        // CriadoEm.
        cmd.CommandText = """
            INSERT INTO "DesktopAnexo"
                ("Chave", "UsuarioId", "NomeArquivo", "ContentType", "TamanhoBytes", "CriadoEm", "Conteudo")
            VALUES ($c, $u, $n, $t, $s, $d, $b)
            ON CONFLICT("Chave") DO UPDATE SET
                "NomeArquivo"  = excluded."NomeArquivo",
                "ContentType"  = excluded."ContentType",
                "TamanhoBytes" = excluded."TamanhoBytes",
                "CriadoEm"     = excluded."CriadoEm",
                "Conteudo"     = excluded."Conteudo";
            """;
        cmd.Parameters.AddWithValue("$c", chave);
        cmd.Parameters.AddWithValue("$u", (long)usuarioId);
        cmd.Parameters.AddWithValue("$n", nome);
        cmd.Parameters.AddWithValue("$t", string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        cmd.Parameters.AddWithValue("$s", bytes.Length);
        cmd.Parameters.AddWithValue("$d", DateTime.UtcNow.ToString("O"));
        cmd.Parameters.AddWithValue("$b", bytes);
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task<byte[]> LerTudoAsync(Stream stream)
    {
        // The stream is rewound when it can seek, so a stream the caller has already read from is
        // still stored in full.
        if (stream.CanSeek) stream.Position = 0;
        using var ms = new MemoryStream();
        await stream.CopyToAsync(ms);
        return ms.ToArray();
    }

    // ------------------------------------------------------------------ chaves

    /// <summary>
    /// Reduz qualquer identificador (URL absoluta, caminho relativo, barras do
    /// Windows) a uma chave canônica relativa ao diretório de dados, sempre com
    /// "/" como separador. Bloqueia path traversal (<c>..</c>). Os três esquemas
    /// que o resto do código aceita colapsam aqui:
    /// <list type="bullet">
    /// <item><c>https://…/attachments/uploads/…</c> → <c>/uploads/…</c></item>
    /// <item><c>uploads/…</c> → <c>/uploads/…</c></item>
    /// <item><c>/uploads/…</c> → igual</item>
    /// </list>
    /// </summary>
    private static string? Canonizar(string? identificador)
    {
        if (string.IsNullOrWhiteSpace(identificador)) return null;

        var caminho = identificador;
        if (caminho.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            if (!Uri.TryCreate(caminho, UriKind.Absolute, out var uri)) return null;
            // An absolute URL keeps only its path, so the host and query are thrown away.
            caminho = uri.AbsolutePath.TrimStart('/');
            // Remove o primeiro segmento (o bucket "attachments" da configuração antiga).
            var barra = caminho.IndexOf('/');
            caminho = barra < 0 ? caminho : caminho[(barra + 1)..];
        }

        caminho = caminho.Replace('\\', '/').TrimStart('/');
        // The traversal check runs after backslashes become "/", so "..\\x" is caught as well.
        if (caminho.Split('/').Any(p => p == ".." || p == ".")) return null;
        if (caminho.Length == 0) return null;

        // Configuração antiga gravava "attachments/uploads/…" como S3Key — recupera.
        if (caminho.StartsWith("attachments/", StringComparison.OrdinalIgnoreCase))
            caminho = "uploads/" + caminho["attachments/".Length..];

        // Suporte mantém o prefixo "support/" (é o "bucket" dele). O resto ganha "/" na frente.
        return caminho.StartsWith("support/", StringComparison.OrdinalIgnoreCase)
            ? caminho
            : "/" + caminho;
    }

    /// <summary>Caminho absoluto onde a versão antiga guardava este anexo (migração + limpeza).</summary>
    private static string? CaminhoLegado(string? identificador)
    {
        var chave = Canonizar(identificador);
        if (chave == null) return null;

        // A non-support key is expected to begin with "/uploads/". Slicing assumes at least that
        // many characters, so a shorter key throws here.
        var rel = chave.StartsWith("support/", StringComparison.OrdinalIgnoreCase)
            ? chave                       // support/<r>/<s>/<arq> → attachments/support/…
            : "attachments/" + chave.TrimStart('/')["uploads/".Length..];

        // The trailing separator stops a sibling directory such as "<Root>x" from passing the
        // StartsWith check.
        var raiz = Path.GetFullPath(Root) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(raiz, rel));
        return full.StartsWith(raiz, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    /// <summary>
    /// Extrai o usuário da chave de anexo. Anexos de outros grupos
    /// (<c>/expeditions/…</c>) não têm dono e ficam com 0.
    /// </summary>
    private static short UsuarioDaChave(string chave)
    {
        var partes = chave.TrimStart('/').Split('/');
        // For "/uploads/12/a.pdf" the segments are ["uploads","12","a.pdf"], which gives 12. A
        // segment that is not numeric, or above 32767, gives 0.
        return partes.Length >= 2 && short.TryParse(partes[1], out var id) ? id : (short)0;
    }

    private static string SafeFileName(string filename)
    {
        var safe = Path.GetFileName(filename);
        foreach (var c in Path.GetInvalidFileNameChars())
            safe = safe.Replace(c, '_');
        // A name made only of whitespace gets a random GUID name, so uploads of this kind never
        // collide.
        return string.IsNullOrWhiteSpace(safe) ? Guid.NewGuid().ToString("N") : safe;
    }

    private readonly FileExtensionContentTypeProvider _contentTypes = new();

    private string ContentTypeOf(string path)
        => _contentTypes.TryGetContentType(path, out var ct)
            ? ct
            : "application/octet-stream";
}
