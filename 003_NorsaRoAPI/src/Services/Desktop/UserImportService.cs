/*
 * Imports a JSON account copy into this database for one local user id, inside a single
 * transaction. AplicarAsync first checks the document's "tabelas" object and its schemaVersion,
 * maps table names to the entity types that UserExportScope treats as exportable, and refuses the
 * whole import when a remappable table is matched by a column name with no declared foreign key.
 * For each remappable table it builds a map from old keys to new keys, starting at that table's
 * current maximum plus one. It then inserts tables with principals first, forcing the owner column
 * and rewriting each table's own key and single-column foreign keys through those maps. Rows are
 * saved in batches of 500, and any exception during writing rolls everything back and is reported
 * in the result rather than thrown.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using NorsaRo.API.Data;

namespace NorsaRo.API.Services.Desktop;

public sealed class UserImportService
{
    private readonly AlvaVanContext _context;
    private readonly ILogger<UserImportService> _logger;

    public UserImportService(AlvaVanContext context, ILogger<UserImportService> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// Validation failures set Erro and return before any transaction is opened; Ok becomes true
    /// only after the commit succeeds.
    /// </summary>
    public async Task<ResultadoImportacao> AplicarAsync(JsonDocument documento, short usuarioIdLocal)
    {
        var res = new ResultadoImportacao { UsuarioIdLocal = usuarioIdLocal };
        var d = documento.RootElement;
        if (!d.TryGetProperty("tabelas", out var tabelas) || tabelas.ValueKind != JsonValueKind.Object)
        {
            res.Erro = "O arquivo não parece ser uma cópia de conta do MoneyGenie.";
            return res;
        }
        // A missing or non-integer schemaVersion is accepted; only a readable integer above 1 is
        // refused.
        if (d.TryGetProperty("schemaVersion", out var sv) && sv.TryGetInt32(out var versao) && versao > 1)
        {
            res.Erro = $"Esta cópia foi feita por uma versão mais nova do MoneyGenie (formato {versao}). " +
                       $"Atualize o aplicativo para importá-la.";
            return res;
        }

        // Case-insensitive keys let table names in the file match model table names regardless of
        // case.
        var porTabela = new Dictionary<string, IEntityType>(StringComparer.OrdinalIgnoreCase);
        foreach (var et in _context.Model.GetEntityTypes())
        {
            if (!UserExportScope.Exportavel(et, out _)) continue;
            porTabela[et.GetTableName()!] = et;
        }
        // presentes keeps the file's order; names with no matching entity type only add a warning.
        var presentes = tabelas.EnumerateObject()
            .Where(p => porTabela.ContainsKey(p.Name)).Select(p => p.Name).ToList();
        foreach (var p in tabelas.EnumerateObject().Where(p => !porTabela.ContainsKey(p.Name)))
            res.Avisos.Add($"tabela desconhecida ignorada: {p.Name}");

        var remapeaveis = presentes.Where(t => UserExportScope.PrecisaIdNovo(porTabela[t]))
            .ToDictionary(t => t, t => porTabela[t], StringComparer.OrdinalIgnoreCase);
        // This check runs before any id is reserved or any row is written, so a refusal leaves the
        // database untouched.
        var semFk = ArestasSemFk(remapeaveis, presentes.Select(t => porTabela[t]).ToList());
        if (semFk.Count > 0)
        {
            res.Erro = "Não vou importar: há referência a uma tabela de id global sem chave estrangeira declarada, " +
                       "então não tenho como consertá-la com segurança (" + string.Join(", ", semFk) + ").";
            return res;
        }

        // Mapas old->new, do maior id existente + 1 em diante (sem piso fixo).
        var mapas = new Dictionary<string, Dictionary<string, object>>(StringComparer.OrdinalIgnoreCase);
        // Example: if the table's current maximum is 41 and the file's rows carry keys 7, 7 and 9,
        // the map becomes 7→42 and 9→43; repeated keys, rows without the key, and keys that are
        // neither strings nor numbers do not advance proximo.
        foreach (var (tabela, et) in remapeaveis)
        {
            var pkDoTipo = et.FindPrimaryKey()!;
            // A composite key gets a warning and no map, which removes the table from presentes
            // below.
            if (pkDoTipo.Properties.Count != 1)
            {
                res.Avisos.Add($"{tabela}: PK composta sem UsuarioId — tabela NÃO importada");
                continue;
            }
            var chave = pkDoTipo.Properties[0];
            long proximo = await ProximoIdAsync(et, chave);
            var mapa = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var linha in tabelas.GetProperty(tabela).EnumerateArray())
            {
                if (!linha.TryGetProperty(chave.Name, out var velho)) continue;
                var chaveVelha = TextoDaChave(velho);
                if (chaveVelha is null || mapa.ContainsKey(chaveVelha)) continue;
                // The new id is converted to the key's CLR type, so later writes match the
                // property type.
                mapa[chaveVelha] = Converter(proximo, chave.ClrType)!;
                proximo++;
            }
            mapas[tabela] = mapa;
            if (mapa.Count > 0) res.IdsRemapeados[tabela] = mapa.Count;
        }

        // Keeps every table that needs no new id, plus remappable tables that received a map.
        presentes = presentes.Where(t =>
            !UserExportScope.PrecisaIdNovo(porTabela[t]) || mapas.ContainsKey(t)).ToList();

        // Transação única.
        await using var tx = await _context.Database.BeginTransactionAsync();
        try
        {
            // Entities are only added and never changed afterwards, so automatic change detection
            // is off; the finally block turns it back on.
            _context.ChangeTracker.AutoDetectChangesEnabled = false;

            // Principals come before dependents, so rows pointing at remapped keys are inserted
            // after their targets.
            foreach (var tabela in Ordenar(presentes, porTabela))
            {
                var et = porTabela[tabela];
                var chave = UserExportScope.ColunaDono(et);
                // Only properties backed by a CLR property can be set by reflection; shadow
                // properties are not filled from the file.
                var props = et.GetProperties()
                    .Where(p => p.PropertyInfo is not null)
                    .ToDictionary(p => p.Name, p => p, StringComparer.OrdinalIgnoreCase);
                var reescrever = new List<(IProperty prop, string tabelaAlvo)>();
                // Only single-column foreign keys into a remapped table are rewritten; composite
                // ones keep the file's values.
                foreach (var fk in et.GetForeignKeys())
                {
                    var alvo = fk.PrincipalEntityType.GetTableName();
                    if (alvo is not null && mapas.ContainsKey(alvo) && fk.Properties.Count == 1)
                        reescrever.Add((fk.Properties[0], alvo));
                }
                // pkPropria is set only when this table itself received a map.
                var pkPropria = UserExportScope.PrecisaIdNovo(et) && mapas.ContainsKey(tabela)
                    ? et.FindPrimaryKey()!.Properties[0] : null;

                int gravadas = 0;
                var lote = new List<object>();
                foreach (var linha in tabelas.GetProperty(tabela).EnumerateArray())
                {
                    var instancia = Activator.CreateInstance(et.ClrType)!;
                    foreach (var c in linha.EnumerateObject())
                    {
                        // JSON fields with no matching property are skipped silently.
                        if (!props.TryGetValue(c.Name, out var p)) continue;
                        var valor = Desserializar(c.Value, p.ClrType);
                        p.PropertyInfo!.SetValue(instancia, valor);
                    }
                    // O escopo manda: nunca o UsuarioId que veio no arquivo.
                    chave.PropertyInfo!.SetValue(instancia, Converter(usuarioIdLocal, chave.ClrType));
                    if (pkPropria is not null)
                    {
                        // Keys are compared as text, so a decimal key 12.0 gives "12", the same
                        // text TextoDaChave built from the JSON.
                        var fkAntiga = TextoDoValor(pkPropria.PropertyInfo!.GetValue(instancia));
                        if (fkAntiga is not null && mapas[tabela].TryGetValue(fkAntiga, out var novo))
                            pkPropria.PropertyInfo.SetValue(instancia, novo);
                    }
                    foreach (var (prop, tabelaAlvo) in reescrever)
                    {
                        var antigo = prop.PropertyInfo!.GetValue(instancia);
                        var chaveAntiga = TextoDoValor(antigo);
                        if (chaveAntiga is null) continue;
                        // A key with no match keeps its file value and adds a warning; a match is
                        // converted to the foreign-key property's type.
                        if (mapas[tabelaAlvo].TryGetValue(chaveAntiga, out var m))
                            prop.PropertyInfo.SetValue(instancia, Converter(m, prop.ClrType));
                        else res.Avisos.Add($"{tabela}.{prop.Name}={chaveAntiga} sem correspondente em {tabelaAlvo}");
                    }
                    lote.Add(instancia);
                    gravadas++;
                    // Batches of 500 keep the number of tracked entities bounded for large tables.
                    if (lote.Count >= 500) { await SalvarLoteAsync(lote); lote.Clear(); }
                }
                if (lote.Count > 0) await SalvarLoteAsync(lote);
                // Tables that wrote no rows are left out of PorTabela.
                if (gravadas > 0) { res.PorTabela[tabela] = gravadas; res.LinhasGravadas += gravadas; }
            }

            await tx.CommitAsync();
            res.Ok = true;
            _logger.LogInformation("[IMPORT] conta importada no perfil {Id}: {Linhas} linhas, {Tabelas} tabelas",
                usuarioIdLocal, res.LinhasGravadas, res.PorTabela.Count);
        }
        catch (Exception ex)
        {
            await tx.RollbackAsync();
            res.Ok = false;
            // Only the first line of the innermost exception's message goes into Erro; the full
            // exception is logged.
            res.Erro = "A importação falhou e nada foi gravado: " + ex.GetBaseException().Message.Split('\n')[0];
            _logger.LogError(ex, "[IMPORT] falhou; rollback aplicado");
        }
        finally
        {
            _context.ChangeTracker.AutoDetectChangesEnabled = true;
            // Clearing the tracker ensures no imported entity stays attached to the context after
            // either outcome.
            _context.ChangeTracker.Clear();
        }
        return res;
    }

    /// <summary>
    /// Each batch is saved inside the caller's open transaction and then detached, so a later
    /// rollback still undoes it.
    /// </summary>
    private async Task SalvarLoteAsync(List<object> lote)
    {
        _context.AddRange(lote);
        await _context.SaveChangesAsync();
        _context.ChangeTracker.Clear();
    }

    /// <summary>
    /// For each remappable table whose single key is not named "Id", every other present table is
    /// checked for a property with that key's name; if that table declares no foreign key to the
    /// target, "table.property -&gt; target" is reported. Example: target Categoria with key
    /// CategoriaId, and Lancamento has CategoriaId but no foreign key to Categoria, giving
    /// "Lancamento.CategoriaId -&gt; Categoria".
    /// </summary>
    private static List<string> ArestasSemFk(
        Dictionary<string, IEntityType> remapeaveis, List<IEntityType> presentes)
    {
        var res = new List<string>();
        foreach (var (tabelaAlvo, de) in remapeaveis)
        {
            var pk = de.FindPrimaryKey()!;
            if (pk.Properties.Count != 1)
                continue; // PK composta sem UsuarioId fica de fora da importação
            var nomePk = pk.Properties[0].Name;
            if (nomePk.Equals("Id", StringComparison.OrdinalIgnoreCase))
                continue;
            foreach (var et in presentes)
            {
                var tabela = et.GetTableName()!;
                if (tabela.Equals(tabelaAlvo, StringComparison.OrdinalIgnoreCase))
                    continue;
                var temFk = et.GetForeignKeys().Any(fk =>
                    string.Equals(fk.PrincipalEntityType.GetTableName(), tabelaAlvo,
                        StringComparison.OrdinalIgnoreCase));
                foreach (var prop in et.GetProperties())
                {
                    if (prop.Name.Equals(nomePk, StringComparison.OrdinalIgnoreCase) && !temFk)
                        res.Add($"{tabela}.{prop.Name} -> {tabelaAlvo}");
                }
            }
        }
        return res;
    }

    /// <summary>
    /// Reads MAX of the key column cast to integer through raw SQL with double-quoted names; an
    /// empty table yields null and so 1. It runs before the transaction begins, opens the
    /// connection if it is closed, and any failure logs a warning and falls back to 1.
    /// </summary>
    private async Task<long> ProximoIdAsync(IEntityType et, IProperty chave)
    {
        var tabela = et.GetTableName()!;
        var col = chave.GetColumnName();
        try
        {
            var conn = _context.Database.GetDbConnection();
            await using var cmd = conn.CreateCommand();
            if (conn.State != System.Data.ConnectionState.Open)
                await _context.Database.OpenConnectionAsync();
            cmd.CommandText = $"SELECT MAX(CAST(\"{col}\" AS INTEGER)) FROM \"{tabela}\"";
            var v = await cmd.ExecuteScalarAsync();
            return v is null or DBNull ? 1L : Convert.ToInt64(v) + 1L;
        }
        catch (Exception ex)
        {
            _logger.LogWarning("[IMPORT] MAX({Col}) de {Tabela} falhou ({Erro}); comecando em 1", col, tabela,
                ex.GetBaseException().Message);
            return 1L;
        }
    }

    /// <summary>
    /// Depth-first walk over foreign keys among the present tables, appending each table after the
    /// principals it reaches; visiting in alphabetical order makes the result repeatable. caminho
    /// holds the current path from one root, so a cycle or self-reference stops the descent, and
    /// the table closing the cycle is placed without its principal first.
    /// </summary>
    private static List<string> Ordenar(List<string> tabelas, Dictionary<string, IEntityType> porTabela)
    {
        var ordem = new List<string>();
        var visto = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Visitar(string t, HashSet<string> caminho)
        {
            if (visto.Contains(t) || !caminho.Add(t)) return; // ciclo: para aqui
            foreach (var fk in porTabela[t].GetForeignKeys())
            {
                var alvo = fk.PrincipalEntityType.GetTableName();
                if (alvo is not null && porTabela.ContainsKey(alvo) && tabelas.Contains(alvo, StringComparer.OrdinalIgnoreCase))
                    Visitar(tabelas.First(x => x.Equals(alvo, StringComparison.OrdinalIgnoreCase)), caminho);
            }
            if (visto.Add(t)) ordem.Add(t);
        }
        foreach (var t in tabelas.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            Visitar(t, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        return ordem;
    }

    /// <summary>
    /// Strings are returned as-is, numbers lose any fractional text (15.0 → "15"), and every other
    /// kind gives null so the row is skipped.
    /// </summary>
    private static string? TextoDaChave(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Number => e.GetRawText().Split('.')[0],
        _ => null
    };

    /// <summary>
    /// Decimals are truncated so they produce the same text as a whole-number key; other values use
    /// invariant formatting.
    /// </summary>
    private static string? TextoDoValor(object? v) => v switch
    {
        null => null,
        decimal d => decimal.Truncate(d).ToString(CultureInfo.InvariantCulture),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Targets the non-nullable underlying type; a value already of that type is returned
    /// unchanged.
    /// </summary>
    private static object? Converter(object? valor, Type destino)
    {
        if (valor is null) return null;
        var tipo = Nullable.GetUnderlyingType(destino) ?? destino;
        return tipo == valor.GetType() ? valor : Convert.ChangeType(valor, tipo, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// JSON null gives default for non-nullable value types and null otherwise. Unparsable Guid and
    /// DateTime fall back to their defaults, bool accepts true or any non-zero number, strings take
    /// raw JSON text for non-string values, and enums accept a number or a name. Anything else goes
    /// through Convert.ChangeType with invariant culture, so "3.5" becomes 3.5m for a decimal
    /// property.
    /// </summary>
    private static object? Desserializar(JsonElement e, Type destino)
    {
        var tipo = Nullable.GetUnderlyingType(destino) ?? destino;
        if (e.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return (destino.IsValueType && Nullable.GetUnderlyingType(destino) is null)
                ? Activator.CreateInstance(tipo) : null;
        if (tipo == typeof(byte[]))
            return e.ValueKind == JsonValueKind.String ? Convert.FromBase64String(e.GetString()!) : Array.Empty<byte>();
        if (tipo == typeof(Guid))
            return Guid.TryParse(e.GetString(), out var g) ? g : Guid.Empty;
        if (tipo == typeof(DateTime))
            return e.ValueKind == JsonValueKind.String && DateTime.TryParse(e.GetString(),
                CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt) ? dt : default(DateTime);
        if (tipo == typeof(bool))
            return e.ValueKind == JsonValueKind.True || (e.ValueKind == JsonValueKind.Number && e.GetInt32() != 0);
        if (tipo == typeof(string))
            return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
        if (tipo.IsEnum)
            return Enum.ToObject(tipo, e.ValueKind == JsonValueKind.Number ? e.GetInt32() : Enum.Parse(tipo, e.GetString()!));
        var bruto = e.ValueKind == JsonValueKind.String ? e.GetString()! : e.GetRawText();
        return Convert.ChangeType(bruto, tipo, CultureInfo.InvariantCulture);
    }
}
