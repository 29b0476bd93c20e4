/*
 * Builds a diagnostic report that compares a user's uploaded mobile SQLite database, which may be
 * zipped, against the SQL Server production database. CompareAsync extracts the file and opens
 * both connections. It then runs a schema and row comparison for each table in SyncableTables, a
 * focused Movimentacao comparison, and a count-only fixed-expense comparison. Failures in each
 * section are recorded in the report instead of aborting the run. Rows are paired across the two
 * databases by trimmed SyncId. Values are reduced to canonical strings by NormalizeValue before
 * ValuesEqual compares them. The static sets decide which tables are user-scoped, which columns
 * are ignored and which renamed columns pair up.
 */
using System.Data.Common;
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using NorsaRo.API.Data;

namespace NorsaRo.API.Services;

/// <summary>
/// Holds no per-call state beyond its injected dependencies. Each CompareAsync call opens and
/// disposes its own connections, so concurrent calls share only the static lookup tables, which are
/// only read.
/// </summary>
public class DatabaseComparisonService
{
    private readonly AlvaVanContext _context;
    /// <summary>
    /// Read only to resolve the production connection string inside CompareAsync.
    /// </summary>
    private readonly IConfiguration _configuration;

    // Maps SQLite table name → SQL Server table name
    private static readonly Dictionary<string, string> SyncableTables = new()
    {
        ["Banco"] = "Banco",
        ["Categoria"] = "Categoria",
        ["SubCategoria"] = "Subcategoria",
        ["Conta"] = "Conta",
        ["ContaCredito"] = "ContaCredito",
        ["Movimentacao"] = "Movimentacao",
        ["Meta"] = "Meta",
        ["MetaDeposito"] = "MetaDeposito",
        ["Planejamento"] = "Planejamento",
        ["PlanejamentoCategoria"] = "PlanejamentoCategoria",
        ["PlanejamentoSubCategoria"] = "PlanejamentoSubCategoria",
        ["CategorizacaoRegra"] = "CategorizacaoRegra",
        ["CarneLeoMensal"] = "CarneLeoMensal",
        ["CarneLeoDeducaoVinculo"] = "CarneLeoDeducaoVinculo",
        ["IRPFTabelaProgressiva"] = "IRPFTabelaProgressiva",
        ["InvestimentoProdutoRegra"] = "InvestimentoProdutoRegra",
        ["InvestimentoTaxaReferencia"] = "InvestimentoTaxaReferencia",
    };

    // Tables that don't have per-user rows (global catalog)
    private static readonly HashSet<string> GlobalTables = new() {
        "Banco", "IRPFTabelaProgressiva", "InvestimentoProdutoRegra", "InvestimentoTaxaReferencia"
    };

    // Maps SQLite table name → SQL Server column name for user scoping (only when different)
    private static readonly Dictionary<string, string> UserIdColumnMap = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ContaCredito"] = "CcusuarioId",
    };

    // Columns that should be skipped in value comparison
    private static readonly HashSet<string> SkipColumns = new(StringComparer.OrdinalIgnoreCase)
    {
        "updatedat", "syncid", "isdeleted",
        // iOS-only denormalized / computed columns that don't exist on the server
        "bancoicone", "categoriaico", "subcategoriaico", "logourl",
        "bancoicone_gxi", "bancoimportacaotipo", "csvlayoutcc", "csvlayoutcr",
        "pcvalorplanejado", "pscvalorplanejado",
        "categorianome", "subcategorianome", "categoriatipo",
        // iOS-only tracking columns
        "dataatualizacao", "datacriacao",
        // iOS-only CategorizacaoRegra columns
        "ultimaaplicacao", "bancoranking", "bancopluggyhabilitado",
        "bancoprompt", "bancollmprovider", "pluggyconnectorid",
        "totalconfirmacoes", "totalrejeicoes",
        // iOS-only Movimentacao columns
        "movimentacaopagid", "cartaonome", "movimentacaoorigemsyncid",
        "isvirtual",
        // Planejamento plan-level convenience columns
        "planejamentomesano", "planejamentovalortotal", "planejamentoativo",
        // Diagnostic / cosmetic columns — differences don't indicate out-of-sync data
        "contasaldoatual"
    };

    // Intentional SQLite→SQL Server column name mapping.
    // Applied here so the diagnostic does not report the renamed columns as "missing on SQL Server".
    private static readonly Dictionary<string, string> ColumnNameMappings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CategoriaIcoGxi"]  = "CategoriaIco_GXI",
        ["SubcategoriaIcoGxi"] = "SubcategoriaIco_GXI",
        // iOS Migration10 renamed PlanejamentoDescricao → PlanejamentoDesc
        ["PlanejamentoDescricao"] = "PlanejamentoDesc",
    };

    public DatabaseComparisonService(AlvaVanContext context, IConfiguration configuration)
    {
        _context = context;
        _configuration = configuration;
    }

    /// <summary>
    /// Returns the report even when single tables fail. Exceptions escape only from extraction,
    /// opening either connection, resolving the connection string, or listing SQLite tables.
    /// usuarioId scopes server queries for per-user tables, while global tables are queried with 0
    /// so that ReadSqlServerRows reads them unfiltered.
    /// </summary>
    public async Task<ComparisonReport> CompareAsync(string uploadedFilePath, short usuarioId)
    {
        // GeneratedAt uses local server time, not UTC.
        var report = new ComparisonReport { UsuarioId = usuarioId, GeneratedAt = DateTime.Now };

        // 1. Extract and open the uploaded database
        var sqlitePath = await ExtractDatabaseFile(uploadedFilePath);
        // Records the uploaded file name, not the temporary extracted path.
        report.SourceFile = Path.GetFileName(uploadedFilePath);

        // The try starts before any connection opens, so the finally block removes an extracted
        // copy even when opening or comparing throws.
        try
        {
            // Mode=ReadOnly means the comparison can never modify the uploaded database.
            using var sqliteConn = new SqliteConnection($"Data Source={sqlitePath};Mode=ReadOnly");
            await sqliteConn.OpenAsync();

            // Detect platform
            report.Platform = DetectPlatform(sqliteConn);
            // Falls back to "N/A" when the file has no Usuario table or it is empty.
            report.SqliteUserName = GetSqliteUser(sqliteConn);

            // 2. Open SQL Server connection
            var connStr = _configuration.GetConnectionString("ProductionConnection")
                ?? _configuration["ConnectionStrings__ProductionConnection"]
                ?? throw new InvalidOperationException("Connection string 'ProductionConnection' not found");

            // The connection string is tried first as a named connection string, then as a flat
            // double-underscore key. If both are absent, the throw happens inside the try, so the
            // extracted file is still cleaned up.
            using var sqlServerConn = new SqlConnection(connStr);
            await sqlServerConn.OpenAsync();

            // 3. Compare each syncable table
            var sqliteTables = GetSqliteTables(sqliteConn);

            // Every table is compared over the same two open connections, one at a time, and
            // report.Tables follows the enumeration order of SyncableTables.
            foreach (var (sqliteTable, sqlServerTable) in SyncableTables)
            {
                // A table absent from the device file produces no report entry at all. The lookup
                // ignores case because GetSqliteTables builds a case-insensitive set.
                if (!sqliteTables.Contains(sqliteTable))
                    continue;

                // Global tables are passed 0 as the user id, which makes ReadSqlServerRows drop
                // both the user and IsDeleted filters.
                var isGlobal = GlobalTables.Contains(sqliteTable);
                // Only ContaCredito scopes by a differently named server column, CcusuarioId;
                // every other table uses UsuarioId.
                var resolvedColumn = UserIdColumnMap.GetValueOrDefault(sqliteTable, "UsuarioId");

                // A failure in one table is captured as that table's Error, and the loop moves on
                // to the next table.
                try
                {
                    var result = CompareTable(sqliteConn, sqlServerConn, sqliteTable, sqlServerTable,
                        isGlobal ? (short)0 : usuarioId, resolvedColumn);
                    report.Tables.Add(result);
                }
                catch (Exception ex)
                {
                    report.Tables.Add(new TableComparisonResult
                    {
                        TableName = sqliteTable,
                        Error = ex.Message
                    });
                }
            }

            // 4. Deep comparison for Movimentacao (most critical)
            if (sqliteTables.Contains("Movimentacao"))
            {
                // On failure, MovimentacaoDeep stays unset and only the message is kept.
                try
                {
                    report.MovimentacaoDeep = DeepCompareMovimentacao(sqliteConn, sqlServerConn, usuarioId);
                }
                catch (Exception ex)
                {
                    report.MovimentacaoDeepError = ex.Message;
                }
            }

            // 5. Comparar templates DespFix (DespesaFiixa) — agregados apenas
            try
            {
                // Any exception here is swallowed, so DespesaFixaResult stays unset when either
                // side lacks the queried table or columns.
                report.DespesaFixaResult = CompareDespesaFixa(sqliteConn, sqlServerConn, usuarioId);
            }
            catch { /* tabela opcional dependendo da versão do app */ }
        }
        finally
        {
            // Clean up extracted SQLite file
            if (sqlitePath != uploadedFilePath && File.Exists(sqlitePath))
            {
                // Deletes only a file that extraction produced. A non-zip upload has the same path
                // and is never deleted, and deletion errors are ignored.
                try { File.Delete(sqlitePath); } catch { }
            }
        }

        return report;
    }

    /// <summary>
    /// Non-zip paths are returned unchanged, and the extension check ignores case, so ".ZIP" is
    /// also extracted. The entry picked is the first whose name does not end in -wal or -shm and
    /// that contains norsaro_db, ends in .db or .sqlite, or has no dot. Otherwise the first entry
    /// is taken. For example, [a.db-wal, a.db-shm, a.db] yields a.db. An empty archive makes
    /// First() throw before CompareAsync enters its try.
    /// </summary>
    private Task<string> ExtractDatabaseFile(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLower();

        if (ext != ".zip")
            return Task.FromResult(filePath);

        // Extract to temp dir
        return Task.Run(() =>
        {
            // A GUID in N format gives every call its own directory, so parallel comparisons never
            // overwrite each other's extracted file.
            var tempDir = Path.Combine(Path.GetTempPath(), $"mz_compare_{Guid.NewGuid():N}");
            Directory.CreateDirectory(tempDir);

            // The archive is disposed when the lambda returns, after the entry has been written
            // out.
            using var zip = ZipFile.OpenRead(filePath);
            var dbEntry = zip.Entries.FirstOrDefault(e =>
                !e.Name.EndsWith("-wal", StringComparison.OrdinalIgnoreCase) &&
                !e.Name.EndsWith("-shm", StringComparison.OrdinalIgnoreCase) &&
                (e.Name.Contains("norsaro_db") || e.Name.EndsWith(".db", StringComparison.OrdinalIgnoreCase) ||
                 e.Name.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase) || !e.Name.Contains(".")))
                ?? zip.Entries.First();

            // The fixed name is safe because the directory is fresh. Overwrite is passed as true
            // anyway.
            var extractedPath = Path.Combine(tempDir, "extracted.db");
            dbEntry.ExtractToFile(extractedPath, true);

            // This path always differs from the uploaded one, which is what lets CompareAsync's
            // cleanup delete it.
            return extractedPath;
        });
    }

    /// <summary>
    /// A grdb_migrations table marks the file as iOS and any other file as Android. ExecuteScalar
    /// returns null when the query finds no row. Any query error yields "Desconhecido".
    /// </summary>
    private string DetectPlatform(SqliteConnection conn)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name='grdb_migrations'";
            var hasGrdb = cmd.ExecuteScalar() != null;
            return hasGrdb ? "iOS (GRDB)" : "Android (SQLite)";
        }
        catch { return "Desconhecido"; }
    }

    /// <summary>
    /// Takes UsuarioNome from the first row SQLite returns. With no ORDER BY, the row chosen in a
    /// file with several users is whatever SQLite yields first.
    /// </summary>
    private string GetSqliteUser(SqliteConnection conn)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT UsuarioNome FROM Usuario LIMIT 1";
            return cmd.ExecuteScalar()?.ToString() ?? "N/A";
        }
        catch { return "N/A"; }
    }

    /// <summary>
    /// The set ignores case so that SyncableTables keys match however the device cased its table
    /// names.
    /// </summary>
    private HashSet<string> GetSqliteTables(SqliteConnection conn)
    {
        var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            tables.Add(reader.GetString(0));
        return tables;
    }

    private List<SchemaColumn> GetSqliteSchema(SqliteConnection conn, string table)
    {
        var columns = new List<SchemaColumn>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"PRAGMA table_info({table})";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(new SchemaColumn
            {
                Name = reader.GetString(1),
                Type = reader.GetString(2),
                IsPK = reader.GetInt32(5) > 0
            });
        }
        return columns;
    }

    /// <summary>
    /// Joins INFORMATION_SCHEMA to flag primary-key columns and keeps ordinal order. A table absent
    /// on the server yields an empty list, and the later row query then throws, so CompareTable
    /// reports that table through its Error.
    /// </summary>
    private List<SchemaColumn> GetSqlServerSchema(SqlConnection conn, string table)
    {
        var columns = new List<SchemaColumn>();
        using var cmd = new SqlCommand(@"
                SELECT c.COLUMN_NAME, c.DATA_TYPE,
                    CASE WHEN kcu.COLUMN_NAME IS NOT NULL THEN 1 ELSE 0 END as IS_PK
                FROM INFORMATION_SCHEMA.COLUMNS c
                LEFT JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                    ON tc.TABLE_NAME = c.TABLE_NAME AND tc.CONSTRAINT_TYPE = 'PRIMARY KEY'
                LEFT JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
                    ON kcu.TABLE_NAME = c.TABLE_NAME
                    AND kcu.COLUMN_NAME = c.COLUMN_NAME
                    AND kcu.CONSTRAINT_NAME = tc.CONSTRAINT_NAME
                WHERE c.TABLE_NAME = @table
                ORDER BY c.ORDINAL_POSITION", conn);
        cmd.Parameters.AddWithValue("@table", table);

        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(new SchemaColumn
            {
                Name = reader.GetString(0),
                Type = reader.GetString(1),
                IsPK = reader.GetInt32(2) > 0
            });
        }
        return columns;
    }

    /// <summary>
    /// Works in four steps. It diffs the column sets, reads both sides' rows, pairs rows by trimmed
    /// SyncId, then records rows missing on each side and per-column value differences for paired
    /// rows. Each sample list is finally capped at 50.
    /// </summary>
    private TableComparisonResult CompareTable(SqliteConnection sqliteConn, SqlConnection sqlServerConn,
        string sqliteTable, string sqlServerTable, short usuarioId, string userIdColumn = "UsuarioId")
    {
        var result = new TableComparisonResult { TableName = sqliteTable };

        // Schema comparison
        var sqliteSchema = GetSqliteSchema(sqliteConn, sqliteTable);
        var sqlServerSchema = GetSqlServerSchema(sqlServerConn, sqlServerTable);

        // Both name sets ignore case, so "SyncId" on one side and "syncid" on the other count as
        // the same column.
        var sqliteColNames = new HashSet<string>(sqliteSchema.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        var serverColNames = new HashSet<string>(sqlServerSchema.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);

        // Resolve intentional renames before flagging columns as missing/extra.
        // e.g. iOS "CategoriaIcoGxi" → server "CategoriaIco_GXI"
        var mappedSqliteNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var mappedServerNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A rename pair counts only when both sides really have their column. For example, a
        // device CategoriaIcoGxi with a server CategoriaIco_GXI drops both from the missing-column
        // lists.
        foreach (var (sqliteName, serverName) in ColumnNameMappings)
        {
            if (sqliteColNames.Contains(sqliteName) && serverColNames.Contains(serverName))
            {
                mappedSqliteNames.Add(sqliteName);
                mappedServerNames.Add(serverName);
            }
        }

        // Device-only columns, minus skip-listed names and matched renames, are mapped back to
        // their SchemaColumn so the report shows each column's declared type.
        result.OnlyInSqlite = sqliteColNames.Except(serverColNames, StringComparer.OrdinalIgnoreCase)
            .Where(c => !SkipColumns.Contains(c) && !mappedSqliteNames.Contains(c))
            .Select(c => sqliteSchema.First(s => s.Name.Equals(c, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Mirror of the device-side list: server columns the device lacks, with the same
        // exclusions.
        result.OnlyInServer = serverColNames.Except(sqliteColNames, StringComparer.OrdinalIgnoreCase)
            .Where(c => !SkipColumns.Contains(c) && !mappedServerNames.Contains(c))
            .Select(c => sqlServerSchema.First(s => s.Name.Equals(c, StringComparison.OrdinalIgnoreCase)))
            .ToList();

        // Use common columns for value comparison (exclude skip columns)
        var commonCols = sqliteColNames.Intersect(serverColNames, StringComparer.OrdinalIgnoreCase)
            .Where(c => !SkipColumns.Contains(c)).OrderBy(c => c).ToList();

        // Add intentional rename pairs so value comparison covers them using the SQLite column name
        foreach (var (sqliteName, serverName) in ColumnNameMappings)
        {
            // Renamed columns are appended under their SQLite name after the alphabetical sort, so
            // they come last. The Contains check stops a pair from being added twice.
            if (mappedSqliteNames.Contains(sqliteName) && !commonCols.Contains(sqliteName, StringComparer.OrdinalIgnoreCase))
                commonCols.Add(sqliteName);
        }

        // Read SQLite rows
        var sqliteRows = ReadSqliteRows(sqliteConn, sqliteTable, commonCols);
        // Counts every row read, including rows without a SyncId that the index below drops.
        result.SqliteRowCount = sqliteRows.Count;

        // Read SQL Server rows
        var serverRows = ReadSqlServerRows(sqlServerConn, sqlServerTable, 
            commonCols.Concat(["SyncId", "IsDeleted"]).Distinct(StringComparer.OrdinalIgnoreCase).ToList(), usuarioId, userIdColumn);
        // For user-scoped tables this counts non-deleted rows of that user. For global tables it
        // counts every row, soft-deleted ones included.
        result.ServerRowCount = serverRows.Count;

        // Build index by SyncId (trimmed to avoid CHAR padding issues)
        var sqliteIndex = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        // Rows whose SyncId is null are left out of the index. A duplicate SyncId keeps the last
        // row read, so the index can be smaller than the row count. Trimming removes CHAR padding
        // so that padded server ids match device ids.
        foreach (var row in sqliteRows)
        {
            var syncId = row.GetValueOrDefault("syncid")?.ToString()?.Trim();
            if (syncId != null) sqliteIndex[syncId] = row;
        }

        var serverIndex = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in serverRows)
        {
            var syncId = row.GetValueOrDefault("syncid")?.ToString()?.Trim();
            if (syncId != null) serverIndex[syncId] = row;
        }

        // Find missing
        foreach (var syncId in sqliteIndex.Keys)
        {
            // A device row whose SyncId the server lacks is reported with a short sample of its
            // values.
            if (!serverIndex.ContainsKey(syncId))
            {
                var row = sqliteIndex[syncId];
                result.MissingOnServer.Add(new MissingRow
                {
                    SyncId = syncId,
                    Sample = GetSample(row, commonCols)
                });
            }
        }

        // Server rows are checked the same way in reverse.
        foreach (var syncId in serverIndex.Keys)
        {
            if (!sqliteIndex.ContainsKey(syncId))
            {
                var row = serverIndex[syncId];
                // Skip rows soft-deleted in SQL Server — they cannot be pushed to a fresh device
                var isDeleted = row.TryGetValue("isdeleted", out var id) && IsTruthy(id);
                if (!isDeleted)
                {
                    result.MissingOnDevice.Add(new MissingRow
                    {
                        SyncId = syncId,
                        Sample = GetSample(row, commonCols)
                    });
                }
            }
        }

        // Find value mismatches on rows present in both
        foreach (var syncId in sqliteIndex.Keys)
        {
            // Only rows present on both sides are compared value by value.
            if (!serverIndex.TryGetValue(syncId, out var serverRow)) continue;
            var sqliteRow = sqliteIndex[syncId];

            var mismatches = new List<ValueMismatch>();

            foreach (var col in commonCols)
            {
                if (SkipColumns.Contains(col)) continue;

                // Row keys are lower-cased and the dictionaries ignore case, so col.ToLower finds
                // the value. A renamed column is read under its SQLite name on the device row and
                // its mapped name on the server row; for example, "CategoriaIcoGxi" reads
                // "categoriaico_gxi" from the server.
                var sqliteVal = NormalizeValue(sqliteRow.GetValueOrDefault(col.ToLower()));
                // Use the mapped server column name when comparing (handles renames like CategoriaIco_GXI)
                var serverColName = ColumnNameMappings.TryGetValue(col, out var mapped) ? mapped : col;
                var serverVal = NormalizeValue(serverRow.GetValueOrDefault(serverColName.ToLower()));

                // Two nulls are equal, but null and "" are not. Nulls are shown as "(null)" so the
                // report distinguishes them from empty text.
                if (!ValuesEqual(sqliteVal, serverVal))
                {
                    mismatches.Add(new ValueMismatch
                    {
                        Column = col,
                        SqliteValue = sqliteVal ?? "(null)",
                        ServerValue = serverVal ?? "(null)"
                    });
                }
            }

            if (mismatches.Count > 0)
            {
                result.ValueMismatches.Add(new RowMismatch
                {
                    SyncId = syncId,
                    Mismatches = mismatches
                });
            }
        }

        // Limit sample sizes
        if (result.MissingOnServer.Count > 50)
            result.MissingOnServer = result.MissingOnServer.Take(50).ToList();
        // Lists are cut to their first 50 entries only after every comparison has run. The row
        // counts stay complete while the samples do not.
        if (result.MissingOnDevice.Count > 50)
            result.MissingOnDevice = result.MissingOnDevice.Take(50).ToList();
        if (result.ValueMismatches.Count > 50)
            result.ValueMismatches = result.ValueMismatches.Take(50).ToList();

        return result;
    }

    /// <summary>
    /// Selects every column, not only the requested ones, so that SyncId and IsDeleted are always
    /// present. The query first filters IsDeleted = 0, and if that throws it reruns without the
    /// filter. Keys are lower-cased column names, and DBNull becomes null.
    /// </summary>
    private List<Dictionary<string, object?>> ReadSqliteRows(SqliteConnection conn, string table, List<string> columns)
    {
        var rows = new List<Dictionary<string, object?>>();
        using var cmd = conn.CreateCommand();
        // Select all columns to capture SyncId and IsDeleted too
        cmd.CommandText = $"SELECT * FROM {table} WHERE IsDeleted = 0";
        
        try
        {
            using var reader = cmd.ExecuteReader();
            // Names are lower-cased once per query so every row dictionary uses the same keys that
            // later lookups build with ToLower.
            var colNames = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i).ToLower()).ToList();
            while (reader.Read())
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                    row[colNames[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
        }
        catch
        {
            // IsDeleted might not exist in some tables
            cmd.CommandText = $"SELECT * FROM {table}";
            using var reader = cmd.ExecuteReader();
            var colNames = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i).ToLower()).ToList();
            while (reader.Read())
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                    row[colNames[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
        }

        return rows;
    }

    /// <summary>
    /// A positive usuarioId filters by the given user column and IsDeleted = 0, while 0 reads the
    /// whole table, soft-deleted rows included. If the filtered query throws, the fallback keeps
    /// the user filter and drops only the IsDeleted condition. Table and column names are
    /// bracketed.
    /// </summary>
    private List<Dictionary<string, object?>> ReadSqlServerRows(SqlConnection conn, string table, List<string> columns, short usuarioId, string userIdColumn = "UsuarioId")
    {
        var rows = new List<Dictionary<string, object?>>();
        using var cmd = new SqlCommand();
        cmd.Connection = conn;

        if (usuarioId > 0)
            cmd.CommandText = $"SELECT * FROM [{table}] WHERE [{userIdColumn}] = @uid AND IsDeleted = 0";
        else
            cmd.CommandText = $"SELECT * FROM [{table}]";
        // The parameter is added in both branches. The unfiltered text simply never references it,
        // and the fallback reuses it.
        cmd.Parameters.AddWithValue("@uid", usuarioId);

        try
        {
            using var reader = cmd.ExecuteReader();
            var colNames = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i).ToLower()).ToList();
            while (reader.Read())
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                    row[colNames[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
        }
        catch
        {
            // The fallback keeps the user scoping, so a table lacking IsDeleted still returns only
            // that user's rows.
            cmd.CommandText = usuarioId > 0
                ? $"SELECT * FROM [{table}] WHERE [{userIdColumn}] = @uid"
                : $"SELECT * FROM [{table}]";
            using var reader = cmd.ExecuteReader();
            var colNames = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i).ToLower()).ToList();
            while (reader.Read())
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                    row[colNames[i]] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
        }

        return rows;
    }

    /// <summary>
    /// Both sides read a fixed Movimentacao column list restricted to non-deleted rows, with the
    /// server side also scoped by UsuarioId. A missing column on either side throws, and the caller
    /// records that as MovimentacaoDeepError. Status is compared by truthiness, amounts after
    /// rounding to two decimals, and dates by calendar day only.
    /// </summary>
    private MovimentacaoDeepResult DeepCompareMovimentacao(SqliteConnection sqliteConn, SqlConnection sqlServerConn, short usuarioId)
    {
        var result = new MovimentacaoDeepResult();

        // Read SQLite Movimentacao rows
        var sqliteRows = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = sqliteConn.CreateCommand())
        {
            cmd.CommandText = @"SELECT SyncId, MovimentacaoId, MovimentacaoDesc, MovimentacaoValor,
                    MovimentacaoData, MovimentacaoStatus, MovimentacaoDespfixa,
                    MovimentacaoDataFinalDespFixa, MovimentacaoPosicao,
                    MovimentacaoFaturaMesano, MovimentacaoDataGasto,
                    MovimentacaoDataPagto, MovimentacaoConciliada,
                    ContaId, CategoriaId, SubcategoriaId, IsDeleted,
                    MovimentacaoOrigemTemplateId
                FROM Movimentacao WHERE IsDeleted = 0";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i).ToLower()] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                var syncId = row.GetValueOrDefault("syncid")?.ToString()?.Trim();
                // Null or empty SyncIds are dropped, and a repeated SyncId keeps the last row.
                if (!string.IsNullOrEmpty(syncId)) sqliteRows[syncId] = row;
            }
        }

        // Read SQL Server Movimentacao rows
        var serverRows = new Dictionary<string, Dictionary<string, object?>>(StringComparer.OrdinalIgnoreCase);
        using (var cmd = new SqlCommand(@"SELECT SyncId, MovimentacaoId, MovimentacaoDesc, MovimentacaoValor,
                    MovimentacaoData, MovimentacaoStatus, MovimentacaoDespfixa,
                    MovimentacaoDataFinalDespFixa, MovimentacaoPosicao,
                    MovimentacaoFaturaMesano, MovimentacaoDataGasto,
                    MovimentacaoDataPagto, MovimentacaoConciliada,
                    ContaId, CategoriaId, SubcategoriaId, IsDeleted,
                    MovimentacaoOrigemTemplateId
                FROM Movimentacao WHERE UsuarioId = @uid AND IsDeleted = 0", sqlServerConn))
        {
            cmd.Parameters.AddWithValue("@uid", usuarioId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i).ToLower()] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                var syncId = row.GetValueOrDefault("syncid")?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(syncId)) serverRows[syncId] = row;
            }
        }

        // These count distinct SyncIds, not raw rows, unlike the counts in CompareTable.
        result.SqliteCount = sqliteRows.Count;
        result.ServerCount = serverRows.Count;

        // Missing on server
        foreach (var syncId in sqliteRows.Keys)
        {
            if (!serverRows.ContainsKey(syncId))
            {
                var row = sqliteRows[syncId];
                // The device description is kept as read. The server description below is trimmed
                // to drop CHAR padding.
                result.MissingOnServer.Add(new MovimentacaoSummary
                {
                    SyncId = syncId,
                    Desc = row.GetValueOrDefault("movimentacaodesc")?.ToString() ?? "",
                    Valor = ToDouble(row.GetValueOrDefault("movimentacaovalor")),
                    Data = NormalizeDateOnly(row.GetValueOrDefault("movimentacaodata")),
                    Status = IsTruthy(row.GetValueOrDefault("movimentacaostatus"))
                });
            }
        }

        // Missing on device
        foreach (var syncId in serverRows.Keys)
        {
            if (!sqliteRows.ContainsKey(syncId))
            {
                var row = serverRows[syncId];
                result.MissingOnDevice.Add(new MovimentacaoSummary
                {
                    SyncId = syncId,
                    Desc = (row.GetValueOrDefault("movimentacaodesc")?.ToString() ?? "").Trim(),
                    Valor = ToDouble(row.GetValueOrDefault("movimentacaovalor")),
                    Data = NormalizeDateOnly(row.GetValueOrDefault("movimentacaodata")),
                    Status = IsTruthy(row.GetValueOrDefault("movimentacaostatus"))
                });
            }
        }

        // Compare on common
        foreach (var syncId in sqliteRows.Keys)
        {
            if (!serverRows.TryGetValue(syncId, out var serverRow)) continue;
            var sqliteRow = sqliteRows[syncId];

            // Status
            var sqliteStatus = IsTruthy(sqliteRow.GetValueOrDefault("movimentacaostatus"));
            var serverStatus = IsTruthy(serverRow.GetValueOrDefault("movimentacaostatus"));
            // IsTruthy lets 1, true and "1" agree, so only a real paid/unpaid difference is
            // reported.
            if (sqliteStatus != serverStatus)
            {
                result.StatusMismatches.Add(new StatusMismatch
                {
                    SyncId = syncId,
                    Desc = sqliteRow.GetValueOrDefault("movimentacaodesc")?.ToString() ?? "",
                    Valor = ToDouble(sqliteRow.GetValueOrDefault("movimentacaovalor")),
                    SqliteStatus = sqliteStatus,
                    ServerStatus = serverStatus
                });
            }

            // Value
            var sqliteValor = Math.Round(ToDouble(sqliteRow.GetValueOrDefault("movimentacaovalor")), 2);
            var serverValor = Math.Round(ToDouble(serverRow.GetValueOrDefault("movimentacaovalor")), 2);
            // Amounts are compared after rounding both to two decimals. For example, 10.00 against
            // 10.05 differs by 0.05 and is reported, while 10.001 against 10.004 both round to
            // 10.00 and match.
            if (Math.Abs(sqliteValor - serverValor) >= 0.01)
            {
                result.ValueMismatches.Add(new MovimentacaoValueMismatch
                {
                    SyncId = syncId,
                    Desc = sqliteRow.GetValueOrDefault("movimentacaodesc")?.ToString() ?? "",
                    SqliteValor = sqliteValor,
                    ServerValor = serverValor
                });
            }

            // Date
            var sqliteDate = NormalizeDateOnly(sqliteRow.GetValueOrDefault("movimentacaodata"));
            var serverDate = NormalizeDateOnly(serverRow.GetValueOrDefault("movimentacaodata"));
            // Only the calendar day is compared, so the same day stored at midnight on one side
            // and 03:00 on the other matches. A null date on both sides also matches, as "".
            if (sqliteDate != serverDate)
            {
                result.DateMismatches.Add(new DateMismatch
                {
                    SyncId = syncId,
                    Desc = sqliteRow.GetValueOrDefault("movimentacaodesc")?.ToString() ?? "",
                    SqliteDate = sqliteDate,
                    ServerDate = serverDate
                });
            }
        }

        // Limit samples
        if (result.MissingOnServer.Count > 50) result.MissingOnServer = result.MissingOnServer.Take(50).ToList();
        // Only the two missing lists are capped. The status, value and date mismatch lists keep
        // every entry.
        if (result.MissingOnDevice.Count > 50) result.MissingOnDevice = result.MissingOnDevice.Take(50).ToList();

        return result;
    }

    // ─── DespesaFixaComparisonResult ───────────────────────────────────────────

    /// <summary>
    /// Compara templates DespFix (SQLite Movimentacao.MovimentacaoDespfixa=1) ↔
    /// SQL Server DespesaFiixa. Compara apenas as contagens de cada lado.
    /// </summary>
    private DespesaFixaComparisonResult CompareDespesaFixa(SqliteConnection sqliteConn, SqlConnection sqlServerConn, short usuarioId)
    {
        // Compares counts only, with no row pairing. Server templates come from DespesaFiixa for
        // the user, excluding deleted ones. Device templates are non-deleted Movimentacao rows
        // with MovimentacaoDespfixa = 1.
        var result = new DespesaFixaComparisonResult();

        // SQL Server: contagem de templates DespesaFiixa do usuário
        using (var cmd = new SqlCommand("SELECT COUNT(*) FROM DespesaFiixa WHERE UsuarioId = @uid AND IsDeleted = 0", sqlServerConn))
        {
            cmd.Parameters.AddWithValue("@uid", usuarioId);
            // SQL Server's COUNT(*) returns int, which allows the direct cast. SQLite returns a
            // 64-bit integer, hence the Convert below.
            result.ServerTemplateCount = (int)cmd.ExecuteScalar()!;
        }

        // SQLite: contagem de movimentações marcadas como despesa fixa
        using (var cmd = sqliteConn.CreateCommand())
        {
            cmd.CommandText = "SELECT COUNT(*) FROM Movimentacao WHERE IsDeleted = 0 AND MovimentacaoDespfixa = 1";
            result.SqliteFixedExpenseCount = Convert.ToInt32(cmd.ExecuteScalar());
        }

        return result;
    }

    // ─── Helpers ───────────────────────────────────────────────────────────────

    private string? NormalizeValue(object? val)
    {
        // Returns null for null, DBNull and BLOBs. Two BLOB values therefore always compare equal,
        // as do a BLOB and a null.
        if (val == null || val is DBNull) return null;
        if (val is byte[])  return null;   // skip BLOB comparison
        if (val is bool b)  return b ? "1" : "0"; // normalize bool before any integer match

        // Normalize numeric types to a canonical string so Android and SQL Server compare equal
        // e.g. decimal(14,2)=86.64 vs REAL=86.64 both → "86.64"
        if (val is decimal dec)
        {
            // Whole values under 1e9 become plain integer text, and others become two-decimal
            // invariant text. For example, 50.00m gives "50" and 86.64m gives "86.64", the same
            // strings a REAL 50 or 86.64 from the device produces.
            var d = (double)dec;
            if (d == Math.Truncate(d) && Math.Abs(d) < 1e9)
                return ((long)d).ToString();
            return Math.Round(d, 2).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }
        if (val is double dbl)
        {
            if (dbl == Math.Truncate(dbl) && Math.Abs(dbl) < 1e9)
                return ((long)dbl).ToString();
            return Math.Round(dbl, 2).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }
        if (val is float flt)
        {
            var d = (double)flt;
            if (d == Math.Truncate(d) && Math.Abs(d) < 1e9)
                return ((long)d).ToString();
            return Math.Round(d, 2).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Integer types need no rounding and are written as plain digits.
        if (val is long lng) return lng.ToString();
        if (val is int i) return i.ToString();
        if (val is short s) return s.ToString();

        // Normalize DateTime to consistent format.
        // Values on 1753-01-01 (SQL Server DATETIME minimum) are reported as date-only.
        if (val is DateTime dt)
        {
            // Any time on that minimum day collapses to the date alone.
            if (dt.Year == 1753 && dt.Month == 1 && dt.Day == 1)
                return "1753-01-01";

            // If time component is midnight (date-only stored in datetime), return date-only
            // Android/Room stores dates as UTC → midnight BRT = 03:00 UTC.
            // Tolerate exactly 3 AM and any time within 10 minutes after midnight.
            if (dt.TimeOfDay == TimeSpan.Zero
                || dt.TimeOfDay == TimeSpan.FromHours(3)
                || dt.TimeOfDay.TotalMinutes < 10)
                return dt.ToString("yyyy-MM-dd");

            // Reached only for times from ten minutes after midnight onward, other than exactly
            // 03:00. For example, 03:00 becomes date-only, while 03:05 keeps the yyyy-MM-dd
            // HH:mm:ss form.
            return dt.ToString("yyyy-MM-dd HH:mm:ss");
        }

        // Remaining types go through ToString and Trim, so text with leading or trailing spaces
        // compares by its content.
        var result = val.ToString()?.Trim() ?? "";
        // Empty or whitespace-only text becomes "". ValuesEqual treats that as different from
        // null.
        if (string.IsNullOrEmpty(result)) return "";

        // Try to normalize numeric strings (e.g., "50" vs "50.00" vs "50.0")
        if (double.TryParse(result, System.Globalization.NumberStyles.Any, 
                System.Globalization.CultureInfo.InvariantCulture, out var numVal))
        {
            // If it's a whole number, return as integer
            if (numVal == Math.Truncate(numVal) && Math.Abs(numVal) < 1e9)
                return ((long)numVal).ToString();
            // Numeric text follows the same rule as the numeric types, and NumberStyles.Any with
            // the invariant culture also accepts signs, exponents and thousands separators. For
            // example, "50.00" gives "50" and "86.640" gives "86.64".
            return Math.Round(numVal, 2).ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Try to normalize dates
        if (result.Contains('-') || result.Contains('/'))
        {
            // Text containing '-' or '/' is parsed first with the invariant culture, then with
            // pt-BR day-first ordering, so day-first text the invariant parse rejects can still
            // match. Parsed values get the same midnight and 03:00 collapsing as DateTime values.
            if (DateTime.TryParse(result, System.Globalization.CultureInfo.InvariantCulture, 
                    System.Globalization.DateTimeStyles.None, out var dateVal)
             || DateTime.TryParse(result, new System.Globalization.CultureInfo("pt-BR"), 
                    System.Globalization.DateTimeStyles.None, out dateVal))
            {
                if (dateVal.TimeOfDay == TimeSpan.Zero
                    || dateVal.TimeOfDay == TimeSpan.FromHours(3)
                    || dateVal.TimeOfDay.TotalMinutes < 10)
                    return dateVal.ToString("yyyy-MM-dd");
                return dateVal.ToString("yyyy-MM-dd HH:mm:ss");
            }
        }

        // Normalize trailing whitespace — CHAR(n) columns pad strings with spaces on SQL Server
        return result.TrimEnd();
    }

    /// <summary>
    /// Compares two normalized string values, allowing a date-only value (10 chars) to match
    /// a datetime value (19 chars) when they are on the same calendar date.
    /// </summary>
    private bool ValuesEqual(string? a, string? b)
    {
        // The comparison ignores case, so text that differs only in letter case is never reported
        // as a mismatch.
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;
        if (string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) return true;

        // Date-only vs datetime: "2026-03-24" == "2026-03-24 00:00:00"
        if (a.Length == 10 && b.Length == 19 && b[10] == ' ')
            return string.Equals(a, b[..10], StringComparison.OrdinalIgnoreCase);
        // Mirror of the check above with the arguments swapped. Any time of day matches a
        // date-only value on the same calendar day.
        if (b.Length == 10 && a.Length == 19 && a[10] == ' ')
            return string.Equals(b, a[..10], StringComparison.OrdinalIgnoreCase);

        return false;
    }

    /// <summary>
    /// Normalizes a date value to yyyy-MM-dd format only, ignoring time component.
    /// Used for date-only comparisons (Data, DataFinal, etc.)
    /// </summary>
    private string NormalizeDateOnly(object? val)
    {
        // Unlike NormalizeValue, this drops the time outright with no timezone shift or 03:00
        // rule. Null becomes "". Text that neither culture can parse falls back to its first ten
        // characters, or the whole string if shorter.
        if (val == null || val is DBNull) return "";
        if (val is DateTime dt) return dt.ToString("yyyy-MM-dd");

        var str = val.ToString()?.Trim() ?? "";
        if (string.IsNullOrEmpty(str)) return "";

        // Try parsing and extract just the date
        if (DateTime.TryParse(str, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var d)
         || DateTime.TryParse(str, new System.Globalization.CultureInfo("pt-BR"),
                System.Globalization.DateTimeStyles.None, out d))
        {
            return d.ToString("yyyy-MM-dd");
        }

        // Otherwise just take first 10 chars
        return str.Length >= 10 ? str[..10] : str;
    }

    /// <summary>
    /// Checks bool and integer types directly. Other values are parsed as numbers with the current
    /// culture, and anything else is true only for "true" in any case. For example, "1" is true,
    /// "0.0" is false and "yes" is false.
    /// </summary>
    private bool IsTruthy(object? val)
    {
        if (val == null || val is DBNull) return false;
        if (val is bool b) return b;
        if (val is long l) return l != 0;
        if (val is int i) return i != 0;
        if (val is short s) return s != 0;
        if (double.TryParse(val.ToString(), out var d)) return d != 0;
        return val.ToString()?.ToLower() == "true";
    }

    /// <summary>
    /// Null, DBNull and unparseable text all become 0, so a missing amount compares equal to a zero
    /// amount in DeepCompareMovimentacao.
    /// </summary>
    private double ToDouble(object? val)
    {
        if (val == null || val is DBNull) return 0;
        if (val is double d) return d;
        if (val is decimal dec) return (double)dec;
        if (val is float f) return f;
        if (val is long l) return l;
        if (val is int i) return i;
        if (double.TryParse(val.ToString(), System.Globalization.NumberStyles.Any, 
            System.Globalization.CultureInfo.InvariantCulture, out var parsed)) return parsed;
        return 0;
    }

    /// <summary>
    /// Builds "Column=value" pairs from the first four names in the column list, which are
    /// alphabetical with renamed columns last. Null, DBNull and BLOB values are skipped, and text
    /// longer than 40 characters is cut to 40 plus "...". A row with none of these values gives an
    /// empty sample.
    /// </summary>
    private string GetSample(Dictionary<string, object?> row, List<string> columns)
    {
        // Non-null, non-binary values among the first 4 columns as sample
        var parts = new List<string>();
        foreach (var col in columns.Take(4))
        {
            if (row.TryGetValue(col.ToLower(), out var v) && v != null && v is not DBNull && v is not byte[])
            {
                var str = v.ToString()?.Trim() ?? "";
                if (str.Length > 40) str = str[..40] + "...";
                parts.Add($"{col}={str}");
            }
        }
        return string.Join(", ", parts);
    }
}
