using System.Collections.Concurrent;
using NorsaRo.API.Data;
using NorsaRo.API.Services.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;

namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Faz o Desktop⇄Celular funcionar num app instalado, do zero.
/// </summary>
/// <remarks>
/// <para>O banco de referência (ValoresReferencia, CategoriaBancoReferencia, AtivoCatalogo,
/// TabelaIrCadastro e cia.) é DADO, não código: migração não leva dado. Sem ele o Wizard do
/// Desktop não tinha o que oferecer. A saída MVP: o banco do Desktop já nasce populado com a
/// carga mínima de referência, distribuída junto do executável como <c>reference.db</c>.</para>
///
/// <para>O semente é um arquivo PARALELO ao código: o pacote leva código limpo, e este gancho
/// instala o semente apenas no <b>primeiro uso</b>, num banco inexistente.</para>
///
/// <para>Atualizar = trocar o executável; o <c>moneygenie.db</c> do usuário nunca é substituído.</para>
/// </remarks>
public static class DesktopDatabaseBootstrap
{
    /// <summary>Nome do arquivo de semente de referência, ao lado do executável.</summary>
    public const string NomeDoSemente = "reference.db";

    /// <summary>
    /// DDL da tabela de anexos do Desktop, por extenso porque criar essa tabela é responsabilidade
    /// do backend. Coluna <c>Chave</c> é a chave opaca do anexo e serve de chave primária.
    /// </summary>
    internal const string TabelaDeAnexosDdl = """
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

    /// <summary>
    /// Garante que o arquivo de banco existe no formato que a API espera, antes de ela subir.
    /// </summary>
    public static void Garantir(string caminhoDoBanco, string raizDoApp)
    {
        // Every failure is only logged, never rethrown, so the API still starts and a broken
        // database shows up later at first use instead of here.
        try
        {
            // A file counts as an existing database only if it opens and has a Usuario table; an
            // empty, zero-length or non-SQLite file is treated as absent and gets overwritten by
            // the seed.
            if (JaTemSchema(caminhoDoBanco))
            {
                // Já tem banco do MoneyGenie: preserva os dados do usuário.
                return;
            }

            // GetFullPath first so a bare file name still yields a folder; GetDirectoryName of a
            // plain relative name would be empty.
            var pasta = Path.GetDirectoryName(Path.GetFullPath(caminhoDoBanco))!;
            Directory.CreateDirectory(pasta);
            var semente = LocalizarSemente(raizDoApp);
            if (semente is not null)
            {
                CopiarSemente(semente, caminhoDoBanco);
                // The count of the Banco table is only for the log; Contar returns -1 when it
                // cannot read, so -1 here means the copy happened but could not be checked.
                Console.WriteLine($"[DESKTOP] banco criado a partir do semente ({semente}) — {Contar(caminhoDoBanco, "Banco")} banco(s) de referência");
                return;
            }

            // Aviso alto e claro: sem o semente o banco nasce VAZIO. Isso indica semente ausente no
            // pacote — não um problema de configuração do usuário — e precisa ser visível nos logs.
            Console.WriteLine($"[DESKTOP] AVISO: semente de referência não encontrado; criando banco VAZIO. O Wizard não terá bancos nem categorias a oferecer — isso indica pacote incompleto, não configuração do usuário.");
            // Reached only when no seed file was found next to the executable or one level up.
            CriarVazio(caminhoDoBanco);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DESKTOP] ERRO ao preparar o banco: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Reconcilia, de forma aditiva, o esquema de um banco já gravado contra o semente.
    /// </summary>
    /// <remarks>
    /// O <see cref="Garantir"/> só age quando o .db ainda não existe: num install atualizado por cima,
    /// onde o arquivo já está lá, um release trazendo o semente maior simplesmente não chegaria ao banco.
    ///
    /// Adota uma tabela que falta INTEIRA, com a definição completa do semente (tabela e índices). Em
    /// tabela que já existe, anexa só as colunas que faltam (aditivo, NOT NULL ganha DEFAULT pra valer
    /// nas linhas existentes).
    /// </remarks>
    public static void ReconciliarSchemaAditivo(string caminhoDoBanco, string raizDoApp)
    {
        try
        {
            // Runs only on an existing database; a fresh one was already built whole from the seed
            // by Garantir, so this must run after Garantir.
            if (!JaTemSchema(caminhoDoBanco)) return;   // banco novo não precisa: o Garantir montou do semente
            var semente = LocalizarSemente(raizDoApp);
            if (semente is null) return;

            using var conn = new SqliteConnection($"Data Source={caminhoDoBanco}");
            conn.Open();
            // The collation is registered before touching the schema because seed DDL or indexes
            // may reference it, and SQLite fails on an unknown collation.
            SqliteCollation.Register(conn);
            using (var anexar = conn.CreateCommand())
            {
                // The seed path is bound as a parameter, so paths with quotes or spaces need no
                // escaping.
                anexar.CommandText = "ATTACH DATABASE @s AS semente";
                anexar.Parameters.AddWithValue("@s", semente);
                anexar.ExecuteNonQuery();
            }
            // The inner finally detaches the seed even when the transaction throws, so the
            // connection never keeps the seed file attached.
            try
            {
                var noBanco = Nomes(conn, "main");
                var noSemente = Nomes(conn, "semente");
                // Name comparison ignores case, matching SQLite, so "Usuario" and "usuario" count
                // as the same table. Sorting only makes the log order stable.
                var faltando = noSemente.Where(t => !noBanco.Contains(t)).OrderBy(t => t, StringComparer.OrdinalIgnoreCase).ToList();
                var comColunas = new List<string>();

                // All table and column additions commit together; if any statement fails, nothing
                // is applied and the next start tries again.
                using var tx = conn.BeginTransaction();
                foreach (var tabela in faltando)
                {
                    // The CREATE TABLE comes before its indexes (DdlDaSemente orders them that
                    // way), otherwise the CREATE INDEX would fail.
                    foreach (var ddl in DdlDaSemente(conn, tx, tabela))
                    {
                        using var cmd = conn.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = ddl;
                        cmd.ExecuteNonQuery();
                    }
                }
                // Only tables that were already in main before this run; tables just copied from
                // the seed are complete and are skipped.
                foreach (var tabela in noSemente.Where(noBanco.Contains))
                {
                    var atuais = Colunas(conn, tx, "main", tabela);
                    foreach (var c in Colunas(conn, tx, "semente", tabela).Values)
                    {
                        // Only additive: columns in main that are missing from the seed, or whose
                        // type differs, are never touched or dropped.
                        if (atuais.ContainsKey(c.Nome)) continue;
                        // A column declared without a type gets BLOB so the ALTER still has a type
                        // name.
                        var tipo = string.IsNullOrWhiteSpace(c.Tipo) ? "BLOB" : c.Tipo;
                        // NOT NULL precisa de default pra não quebrar as linhas que já existem.
                        var dflt = "";
                        // SQLite refuses ADD COLUMN ... NOT NULL without a default. An INTEGER
                        // column with no seed default gets DEFAULT 0, and a TEXT column gets
                        // DEFAULT ''.
                        if (c.NotNull) dflt = " NOT NULL DEFAULT " + (c.Default ?? PadraoDoTipo(tipo));
                        else if (c.Default is not null) dflt = " DEFAULT " + c.Default;
                        using var cmd = conn.CreateCommand();
                        cmd.Transaction = tx;
                        cmd.CommandText = $"ALTER TABLE \"{tabela}\" ADD COLUMN \"{c.Nome}\" {tipo}{dflt}";
                        cmd.ExecuteNonQuery();
                        comColunas.Add($"{tabela}.{c.Nome}");
                    }
                }
                tx.Commit();
                // Runs after Commit, so a run with nothing to change still commits an empty
                // transaction and logs nothing.
                if (faltando.Count == 0 && comColunas.Count == 0) return;
                Console.WriteLine($"[DESKTOP] schema atualizado (aditivo): {faltando.Count} tabela(s), {comColunas.Count} coluna(s)");
                if (faltando.Count > 0) Console.WriteLine($"[DESKTOP]   tabelas: {string.Join(", ", faltando)}");
                if (comColunas.Count > 0) Console.WriteLine($"[DESKTOP]   colunas: {string.Join(", ", comColunas)}");
            }
            finally
            {
                using var desanexar = conn.CreateCommand();
                desanexar.CommandText = "DETACH DATABASE semente";
                desanexar.ExecuteNonQuery();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DESKTOP] ERRO ao atualizar o schema: {ex.GetBaseException().Message}");
        }
    }

    private static HashSet<string> Nomes(SqliteConnection conn, string banco)
    {
        var r = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = conn.CreateCommand();
        // The schema name is put into the text, not bound, because it names a database. Internal
        // sqlite_* tables are left out so they are never copied.
        cmd.CommandText = $"SELECT name FROM {banco}.sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%'";
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) r.Add(rd.GetString(0));
        return r;
    }

    private static Dictionary<string, ColunaDaSemente> Colunas(SqliteConnection conn, SqliteTransaction tx, string banco, string tabela)
    {
        var r = new Dictionary<string, ColunaDaSemente>(StringComparer.OrdinalIgnoreCase);
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "SELECT name, type, \"notnull\", dflt_value FROM pragma_table_info(@t, @b)";
        cmd.Parameters.AddWithValue("@t", tabela);
        cmd.Parameters.AddWithValue("@b", banco);
        using var rd = cmd.ExecuteReader();
        while (rd.Read())
        {
            var nome = rd.GetString(0);
            // notnull is 0 or 1. dflt_value is the default's SQL text, for example 'abc' with its
            // quotes, and it is pasted into the ALTER as it is.
            r[nome] = new ColunaDaSemente(nome, rd.IsDBNull(1) ? "" : rd.GetString(1), !rd.IsDBNull(2) && rd.GetInt64(2) != 0, rd.IsDBNull(3) ? null : rd.GetString(3));
        }
        return r;
    }

    /// <summary>
    /// DDL de criação de uma tabela existente no semente, ÍNTEGRO: `CREATE TABLE`
    /// primeiro e índices depois.
    /// </summary>
    private static List<string> DdlDaSemente(SqliteConnection conn, SqliteTransaction tx, string tabela)
    {
        var r = new List<string>();
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // sql IS NOT NULL leaves out the automatic indexes behind PRIMARY KEY or UNIQUE, which
        // SQLite creates by itself together with the table.
        cmd.CommandText = """
            SELECT sql FROM semente.sqlite_master WHERE sql IS NOT NULL AND ((type='table' AND name=@t)
                         OR (type='index' AND tbl_name=@t)) ORDER BY CASE type WHEN 'table' THEN 0 ELSE 1 END
            """;
        cmd.Parameters.AddWithValue("@t", tabela);
        using var rd = cmd.ExecuteReader();
        while (rd.Read()) r.Add(rd.GetString(0));
        return r;
    }

    /// <summary>
    /// The substring checks follow SQLite's type-affinity rules, so "BIGINT", "NUMERIC(18,2)" and
    /// "DOUBLE PRECISION" all get 0; anything unmatched, such as TEXT or DATETIME, gets ''.
    /// </summary>
    private static string PadraoDoTipo(string tipo)
    {
        var t = tipo.ToUpperInvariant();
        if (t.Contains("INT") || t.Contains("REAL") || t.Contains("NUM") || t.Contains("DEC") || t.Contains("DOUB") || t.Contains("FLOA")) return "0";
        // x'' is an empty BLOB literal.
        if (t.Contains("BLOB")) return "x''";
        return "''";
    }

    /// <summary>
    /// Cria a tabela de anexos do Desktop e seu índice, se ainda não existirem.
    /// </summary>
    public static void GarantirTabelaDeAnexos(string caminhoDoBanco)
    {
        try
        {
            using var conn = new SqliteConnection($"Data Source={caminhoDoBanco}");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = TabelaDeAnexosDdl;
            // Both statements in the DDL run in one command; IF NOT EXISTS makes repeat calls
            // harmless.
            cmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DESKTOP] ERRO ao preparar a tabela de anexos: {ex.GetBaseException().Message}");
        }
    }

    /// <summary>Tem o schema do MoneyGenie (tabela Usuario)?</summary>
    private static bool JaTemSchema(string caminho)
    {
        // A zero-length file is what SQLite leaves after opening a path that did not exist, so it
        // is treated as having no schema.
        if (!File.Exists(caminho) || new FileInfo(caminho).Length == 0) return false;
        // Opened read-only with no pooling, so the check never creates or changes the file and
        // leaves no pooled handle on it before the seed is copied over it.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = caminho,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        };
        using var conn = new SqliteConnection(builder.ToString());
        try
        {
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "select count(*) from sqlite_master where type='table' and name='Usuario'";
            return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == SQLitePCL.raw.SQLITE_NOTADB)
        {
            return false; // não é um sqlite válido → trata como sem schema
        }
    }

    /// <summary>O semente pode estar ao lado do executável (instalado) ou um nível acima (portável da raiz do build).</summary>
    private static string? LocalizarSemente(string raizDoApp)
    {
        // The first match wins: next to the executable, then one folder up. Empty files are
        // skipped, the same as missing ones.
        foreach (var cand in new[] { Path.Combine(raizDoApp, NomeDoSemente), Path.Combine(raizDoApp, "..", NomeDoSemente) })
        {
            var p = Path.GetFullPath(cand);
            if (File.Exists(p) && new FileInfo(p).Length > 0) return p;
        }
        return null;
    }

    /// <summary>
    /// Called only when main has no schema, so overwriting the destination loses no user data.
    /// </summary>
    private static void CopiarSemente(string semente, string destino)
    {
        // Sobras de um arquivo antigo invalidariam o que acabou de entrar.
        foreach (var ext in new[] { "-wal", "-shm" })
            if (File.Exists(destino + ext)) File.Delete(destino + ext);
        // The -wal and -shm files are deleted first; SQLite would otherwise replay a leftover
        // journal from the old file onto the copied seed.
        File.Copy(semente, destino, overwrite: true);

        // A cópia pode chegar como Read-only, e assim o banco não aceita escrita. Restaura o direito
        // de escrita e liga o WAL.
        var copia = new FileInfo(destino);
        // The copy keeps the source file's attributes, so a read-only seed would give a database
        // that cannot be written.
        if (copia.IsReadOnly) copia.IsReadOnly = false;

        using var conn = new SqliteConnection($"Data Source={destino}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL";
        // journal_mode=WAL is stored in the file, so setting it once here carries over to later
        // connections.
        cmd.ExecuteScalar();
    }

    /// <summary>Sem semente: deixa o EF desenhar o esquema (modo portátil, sem migration de Postgres).</summary>
    private static void CriarVazio(string caminho)
    {
        // Foreign keys are off during EnsureCreated so table creation order does not matter.
        var builder = new SqliteConnectionStringBuilder { DataSource = caminho, ForeignKeys = false, Pooling = false };
        var options = new DbContextOptionsBuilder<AlvaVanContext>()
            .UseSqlite(builder.ToString())
            .AddInterceptors(new SqliteCollationInterceptor())
            .Options;
        // The context needs a protector; the identity one is enough because EnsureCreated only
        // builds the schema and no data goes through it.
        using var db = new AlvaVanContext(options, new DesktopDatabaseBootstrap.SemProtecao());
        // EnsureCreated builds the schema from the model, not through migrations, and does nothing
        // if a database already exists.
        db.Database.EnsureCreated();
        using var conn = new SqliteConnection($"Data Source={caminho}");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA journal_mode=WAL";
        cmd.ExecuteScalar();
    }

    /// <summary>Só CONTA as linhas de uma tabela; -1 se não der para ler.</summary>
    private static int Contar(string caminho, string tabela)
    {
        try
        {
            // Read-only, so counting can never create or change the file.
            using var conn = new SqliteConnection($"Data Source={caminho};Mode=ReadOnly");
            conn.Open();
            SqliteCollation.Register(conn);
            using var cmd = conn.CreateCommand();
            // The table name is quoted and put into the text; the only caller passes a fixed name.
            cmd.CommandText = $"select count(*) from \"{tabela}\"";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        catch { return -1; }
    }

    private sealed record ColunaDaSemente(string Nome, string Tipo, bool NotNull, string? Default);

    /// <summary>Protetor que não cifra nada: usado só para o EF criar o esquema vazio.</summary>
    private sealed class SemProtecao : ISensitiveDataProtector
    {
        /// <summary>
        /// Values pass through unchanged; this class is only for building an empty schema.
        /// </summary>
        public string Protect(string plaintext) => plaintext;

        public string Unprotect(string protectedValue) => protectedValue;

        public bool IsProtected(string value) => false;

        public string ComputeCpfHash(string cpf) => cpf;

        public string ComputeTokenHash(string token) => token;
    }
}
