/*
 * Pulls pending bank data for one local profile from a cloud server and mirrors it into the local
 * database. PuxarAsync first checks the profile's link and that its stored snapshot came from the
 * same server URL. It then asks the cloud to stop auto-confirming, sends the transactions already
 * decided locally as claims, and requests the export from a cursor taken from the newest local
 * transaction. The JSON reply is mirrored in order (connections, then account mappings, then
 * transactions), each step saving before the next, while one ResultadoEspelho collects counts and
 * warnings. Small tolerant readers pull typed fields, accepting the given name or its capitalised
 * form.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Desktop;

public sealed class DesktopOpenFinanceSync
{
    private readonly AlvaVanContext _db;
    private readonly IContaNuvemClient _nuvemClient;
    private readonly IContaNuvemStore _vinculos;
    private readonly IDireitoNuvemStore _retratos;
    private readonly INuvemEndpoints _nuvem;
    private readonly ILogger<DesktopOpenFinanceSync> _logger;

    public DesktopOpenFinanceSync(AlvaVanContext db, IContaNuvemClient nuvemClient, IContaNuvemStore vinculos,
        IDireitoNuvemStore retratos, INuvemEndpoints nuvem, ILogger<DesktopOpenFinanceSync> logger)
    {
        _db = db;
        _nuvemClient = nuvemClient;
        _vinculos = vinculos;
        _retratos = retratos;
        _nuvem = nuvem;
        _logger = logger;
    }

    /// <summary>
    /// Discard reason left out of claims: ReivindicarPendentesAsync sends every other discarded
    /// transaction back to the cloud, but not ones discarded with this reason.
    /// </summary>
    public const string MotivoImportadoNoDesktop = "IMPORTADO_NO_MONEYGENIE_DESKTOP";

    /// <summary>
    /// Traz da nuvem os lançamentos pendentes que ainda não chegaram, junto
    /// com as conexões e contas, e guarda espelhado no banco local.
    ///
    /// Antes de pedir, reivindica na nuvem as decisões que o usuário já
    /// tomou aqui.
    /// </summary>
    public async Task<ResultadoEspelho> PuxarAsync(short usuarioIdLocal, CancellationToken ct = default)
    {
        // A profile with no link record, or one marked as unlinked, stops here before any network
        // call.
        var vinculo = _vinculos.Ler(usuarioIdLocal);
        if (vinculo is null || vinculo.Desvinculado)
            return new ResultadoEspelho { Erro = "Este perfil não está ligado a uma conta MoneyGenie." };

        // O perfil local guarda o histórico daquele servidor. Puxar de outra
        // nuvem por cima do mesmo histórico mistura os dois bancos.
        var retratoDaNuvem = _retratos.Ler(usuarioIdLocal);
        // Rejects only when the snapshot records an origin that differs from the current URL,
        // ignoring case; a missing snapshot or an empty origin lets the pull go on.
        if (retratoDaNuvem is not null && !string.IsNullOrEmpty(retratoDaNuvem.OrigemNuvem) &&
            !string.Equals(retratoDaNuvem.OrigemNuvem, _nuvem.ApiUrl, StringComparison.OrdinalIgnoreCase))
            return new ResultadoEspelho
            {
                Erro = $"Este perfil foi trazido de outro servidor MoneyGenie ({retratoDaNuvem.OrigemNuvem}). " +
                       $"Crie um perfil novo para usar {_nuvem.ApiUrl}."
            };

        // Enquanto este aparelho confere, a nuvem tem de parar de confirmar
        // sozinha. Falhar aqui não pode travar a sincronização; por isso
        // só avisa e segue.
        await DesligarAutoConfirmacaoNaNuvemAsync(usuarioIdLocal, ct);

        // The error returns further down build a fresh result, so when the export fails the claim
        // count is not reported back.
        var resultado = new ResultadoEspelho();
        resultado.Reivindicadas = await ReivindicarPendentesAsync(usuarioIdLocal, ct);

        // Null on the first pull, so the route has no desde parameter and asks for everything
        // pending; otherwise the "O" round-trip format is escaped because it carries colons and
        // may carry a plus sign.
        var desde = await UltimoCursorAsync(usuarioIdLocal);
        var rota = "api/Pluggy/export?status=PENDING" +
                   (desde is null ? "" : "&desde=" + Uri.EscapeDataString(desde.Value.ToString("O")));

        // A null reply means the cloud could not be reached, 402 is reported as a plan limit, and
        // any other failure reports only its number, e.g. 500 gives "A nuvem respondeu 500.".
        HttpResponseMessage? resposta = await _nuvemClient.GetAsync(usuarioIdLocal, rota, ct);
        if (resposta is null)
            return new ResultadoEspelho { Erro = "Não consegui falar com o MoneyGenie na internet agora." };
        if (resposta.StatusCode == HttpStatusCode.PaymentRequired)
            return new ResultadoEspelho { Erro = "O seu plano atual não inclui Open Finance. Veja em Configurações." };
        if (!resposta.IsSuccessStatusCode)
            return new ResultadoEspelho { Erro = $"A nuvem respondeu {(int)resposta.StatusCode}." };

        JsonDocument doc;
        // Both reading the body and parsing it are caught, so a malformed body returns an error
        // and nothing is mirrored.
        try
        {
            var corpo = await resposta.Content.ReadAsStringAsync(ct);
            doc = JsonDocument.Parse(corpo);
        }
        catch (Exception ex)
        {
            return new ResultadoEspelho { Erro = "Resposta inesperada da nuvem: " + ex.Message };
        }

        // Order matters: transactions are dropped unless their mapping already exists locally, and
        // EspelharContasAsync saves the mappings just before.
        using (doc)
        {
            var raiz = doc.RootElement;
            await EspelharConexoesAsync(usuarioIdLocal, raiz, resultado, ct);
            await EspelharContasAsync(usuarioIdLocal, raiz, resultado, ct);
            await EspelharLancamentosAsync(usuarioIdLocal, raiz, resultado, ct);
        }

        // Ok is set only after all three steps finish; an exception inside them propagates instead
        // of producing a result.
        resultado.Ok = true;
        _logger.LogInformation("[OF-ESPELHO] perfil {Id}: {Cx} conexoes, {Ct} contas, {Lc} lancamentos, {Nm} nao mapeadas, {Rv} reivindicadas",
            usuarioIdLocal, resultado.Conexoes, resultado.Contas, resultado.Lancamentos,
            resultado.NaoMapeadas, resultado.Reivindicadas);
        return resultado;
    }

    /// <summary>
    /// O ponto de corte: o maior momento em que um lançamento entrou aqui.
    /// </summary>
    private async Task<DateTime?> UltimoCursorAsync(short usuarioIdLocal)
    {
        // Returns null when the user has no transactions yet; otherwise the latest CreatedAt
        // becomes the lower bound for the next export.
        var tem = await _db.PluggyTransactions.AnyAsync(t => t.UsuarioId == usuarioIdLocal);
        if (!tem) return null;
        return await _db.PluggyTransactions
            .Where(t => t.UsuarioId == usuarioIdLocal)
            .MaxAsync(t => (DateTime?)t.CreatedAt);
    }

    // ── Espelhamento ───────────────────────────────────────────────────

    private async Task EspelharConexoesAsync(short usuarioId, JsonElement raiz, ResultadoEspelho r, CancellationToken ct)
    {
        // A missing or non-array "conexoes" skips the step entirely, without saving.
        if (!raiz.TryGetProperty("conexoes", out var lista) || lista.ValueKind != JsonValueKind.Array) return;

        // Existing rows are loaded once, keyed by the cloud id, so each entry is matched without a
        // query of its own.
        var jaTem = await _db.PluggyConnections.Where(c => c.UsuarioId == usuarioId)
            .ToDictionaryAsync(c => c.PluggyConnectionId, ct);

        foreach (var c in lista.EnumerateArray())
        {
            // Entries with no numeric id, or with id 0, are skipped.
            var id = Int(c, "pluggyConnectionId") ?? 0;
            if (id == 0) continue;

            if (!jaTem.TryGetValue(id, out var conexao))
            {
                // New rows get a placeholder item id built from the cloud id, e.g. 42 becomes
                // "espelho:42", and CreatedAt falls back to the current UTC time.
                conexao = new PluggyConnection
                {
                    PluggyConnectionId = id,
                    UsuarioId = usuarioId,
                    PluggyItemId = $"espelho:{id}",
                    CreatedAt = Data(c, "createdAt") ?? DateTime.UtcNow
                };
                _db.PluggyConnections.Add(conexao);
            }

            // Fields read with ?? keep the local value when the cloud omits them; the others are
            // overwritten, so a missing statusDetail clears the local one.
            conexao.PluggyConnectorId = Int(c, "pluggyConnectorId") ?? conexao.PluggyConnectorId;
            conexao.BancoId = Short(c, "bancoId") ?? conexao.BancoId;
            conexao.Status = Texto(c, "status") ?? conexao.Status;
            conexao.StatusDetail = Texto(c, "statusDetail");
            conexao.LastSyncAt = Data(c, "lastSyncAt");
            conexao.ConnectorName = Texto(c, "connectorName");
            conexao.ConnectorImageUrl = Texto(c, "connectorImageUrl");
            conexao.HistoryImportedDays = Int(c, "historyImportedDays");
            conexao.UpdatedAt = Data(c, "updatedAt") ?? DateTime.UtcNow;
            // Counts each processed entry, whether inserted or updated.
            r.Conexoes++;
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Uma conta do banco só aponta para uma conta daqui se ela existir
    /// neste banco local. Senão fica sem conta, conta como não mapeada e
    /// gera um aviso para o cliente escolher.
    /// </summary>
    private async Task EspelharContasAsync(short usuarioId, JsonElement raiz, ResultadoEspelho r, CancellationToken ct)
    {
        if (!raiz.TryGetProperty("contas", out var lista) || lista.ValueKind != JsonValueKind.Array) return;

        var jaTem = await _db.PluggyAccountMappings.Where(m => m.UsuarioId == usuarioId)
            .ToDictionaryAsync(m => m.PluggyAccountMappingId, ct);

        // The user's local account ids, loaded once into a set for the contaId check below.
        var contasLocais = await _db.Conta.Where(c => c.UsuarioId == usuarioId)
            .Select(c => c.ContaId).ToListAsync(ct);
        var contasExistentes = contasLocais.ToHashSet();

        foreach (var m in lista.EnumerateArray())
        {
            var id = Int(m, "pluggyAccountMappingId") ?? 0;
            if (id == 0) continue;

            if (!jaTem.TryGetValue(id, out var mapa))
            {
                // A new mapping defaults to type "BANK" when the cloud sends none.
                mapa = new PluggyAccountMapping
                {
                    PluggyAccountMappingId = id,
                    UsuarioId = usuarioId,
                    PluggyAccountId = $"espelho:{id}",
                    PluggyAccountType = Texto(m, "pluggyAccountType") ?? "BANK",
                    CreatedAt = Data(m, "createdAt") ?? DateTime.UtcNow
                };
                _db.PluggyAccountMappings.Add(mapa);
            }

            mapa.PluggyConnectionId = Int(m, "pluggyConnectionId") ?? mapa.PluggyConnectionId;
            mapa.PluggyAccountType = Texto(m, "pluggyAccountType") ?? mapa.PluggyAccountType;
            mapa.PluggyAccountSubtype = Texto(m, "pluggyAccountSubtype");
            mapa.PluggyAccountName = Texto(m, "pluggyAccountName");
            mapa.PluggyAccountNumber = Texto(m, "pluggyAccountNumber");
            mapa.AutoMatched = Bool(m, "autoMatched") ?? mapa.AutoMatched;
            mapa.PluggyBalance = Decimal(m, "pluggyBalance");
            mapa.PluggyCurrencyCode = Texto(m, "pluggyCurrencyCode");
            mapa.PluggyBalanceUpdatedAt = Data(m, "pluggyBalanceUpdatedAt");
            mapa.PluggyCreditLimit = Decimal(m, "pluggyCreditLimit");
            mapa.PluggyAvailableLimit = Decimal(m, "pluggyAvailableLimit");
            mapa.PluggyMinimumPayment = Decimal(m, "pluggyMinimumPayment");
            mapa.PluggyBrand = Texto(m, "pluggyBrand");

            // Vale só se existir aqui. Senão a conta fica em branco.
            var contaId = Short(m, "contaId");
            // Example: contaId 7 is kept if local account 7 exists; if it does not, ContaId
            // becomes null, NaoMapeadas goes up and a warning is added. No contaId at all gives
            // null with no warning. The local link is rewritten on every pull.
            mapa.ContaId = contaId.HasValue && contasExistentes.Contains(contaId.Value) ? contaId : null;
            if (contaId.HasValue && mapa.ContaId is null)
            {
                r.NaoMapeadas++;
                r.Avisos.Add($"A conta \"{mapa.PluggyAccountName ?? "sem nome"}\" veio do banco mas não existe aqui. " +
                             "Escolha para qual conta ela deve ir.");
            }
            // Counted whether or not the account could be linked.
            r.Contas++;
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Works in three passes over the list: collect ids, find the cut-off, then insert or update.
    /// </summary>
    private async Task EspelharLancamentosAsync(short usuarioId, JsonElement raiz, ResultadoEspelho r, CancellationToken ct)
    {
        if (!raiz.TryGetProperty("lancamentos", out var lista) || lista.ValueKind != JsonValueKind.Array) return;

        // Confere em lote, nunca um por um.
        var ids = new List<long>();
        // Only entries with a numeric id take part, so one batched query can find the rows that
        // already exist.
        foreach (var t in lista.EnumerateArray())
        {
            var id = Long(t, "pluggyTransactionId");
            if (id.HasValue) ids.Add(id.Value);
        }
        // With no usable id the method returns without saving.
        if (ids.Count == 0) return;

        var jaTem = await _db.PluggyTransactions
            .Where(t => t.UsuarioId == usuarioId && ids.Contains(t.PluggyTransactionId))
            .ToDictionaryAsync(t => t.PluggyTransactionId, ct);

        // Lançamento cujo mapeamento não existe aqui não tem onde ir.
        // Fica de fora e avisa.
        var mapas = await _db.PluggyAccountMappings.Where(m => m.UsuarioId == usuarioId)
            .Select(m => m.PluggyAccountMappingId).ToListAsync(ct);
        // Mapping ids now saved locally, including the ones EspelharContasAsync just added.
        var mapaExistente = mapas.ToHashSet();

        // Nada novo entra a partir do primeiro lançamento que ficou de fora, e um lançamento sem
        // createdAt recebe o menor momento do lote, para o cursor não passar por cima de nenhum.
        DateTime? corte = null;
        DateTime? menor = null;
        // Example: createdAt 10:00 mapped, 10:05 unmapped and 10:10 mapped gives corte 10:05, so
        // only the 10:00 one is inserted. The cursor stays at or before 10:00, so the other two
        // come back next pull. An unmapped entry with no createdAt sets corte to DateTime.MinValue
        // and blocks every new insert.
        foreach (var t in lista.EnumerateArray())
        {
            if (Long(t, "pluggyTransactionId") is null) continue;
            var criado = Data(t, "createdAt");
            if (criado.HasValue && (menor is null || criado < menor)) menor = criado;
            if (!mapaExistente.Contains(Int(t, "pluggyAccountMappingId") ?? 0))
            {
                var ate = criado ?? DateTime.MinValue;
                if (corte is null || ate < corte) corte = ate;
            }
        }
        // Fallback CreatedAt: the earliest createdAt in the batch, else the current local cursor,
        // else now.
        var criadoPadrao = menor ?? await UltimoCursorAsync(usuarioId) ?? DateTime.UtcNow;

        foreach (var t in lista.EnumerateArray())
        {
            var id = Long(t, "pluggyTransactionId");
            if (id is null) continue;

            var mapaId = Int(t, "pluggyAccountMappingId") ?? 0;
            // Unmapped entries are skipped with a warning, so even existing local rows for them
            // are not updated.
            if (!mapaExistente.Contains(mapaId))
            {
                r.Avisos.Add($"Um lançamento veio sem a conta correspondente (mapeamento {mapaId}).");
                continue;
            }

            if (!jaTem.TryGetValue(id.Value, out var tx))
            {
                var criadoEm = Data(t, "createdAt") ?? criadoPadrao;
                // Fica para um próximo pull, junto com o que ficou de fora antes dele.
                if (corte.HasValue && criadoEm >= corte.Value) continue;
                tx = new PluggyTransaction
                {
                    PluggyTransactionId = id.Value,
                    UsuarioId = usuarioId,
                    PluggyExternalId = Texto(t, "pluggyExternalId") ?? $"espelho:{id}",
                    Description = Texto(t, "description") ?? "",
                    Type = Texto(t, "type") ?? "DEBIT",
                    CreatedAt = criadoEm
                };
                _db.PluggyTransactions.Add(tx);
            }
            else if (tx.Status is "ACCEPTED" or "LINKED")
            {
                // Confirmar é para sempre: uma cópia vinda da nuvem não pode arrastar de volta.
                continue;
            }

            // Applies to new rows and to existing unconfirmed ones. Status becomes PENDING when
            // absent, and missing booleans become false.
            tx.PluggyAccountMappingId = mapaId;
            tx.TransactionDate = Data(t, "transactionDate") ?? tx.TransactionDate;
            tx.Description = Texto(t, "description") ?? tx.Description;
            tx.DescriptionRaw = Texto(t, "descriptionRaw");
            tx.Amount = Decimal(t, "amount") ?? tx.Amount;
            tx.Type = Texto(t, "type") ?? tx.Type;
            tx.PluggyCategoryId = Texto(t, "pluggyCategoryId");
            tx.PluggyCategoryDesc = Texto(t, "pluggyCategoryDesc");
            tx.Status = Texto(t, "status") ?? "PENDING";
            tx.SuggestionSource = Texto(t, "suggestionSource");
            tx.SuggestionConfidence = Decimal(t, "suggestionConfidence");
            tx.DiscardReason = Texto(t, "discardReason");
            tx.MerchantName = Texto(t, "merchantName");
            tx.MerchantBusinessName = Texto(t, "merchantBusinessName");
            tx.MerchantCnpj = Texto(t, "merchantCnpj");
            tx.MerchantCategory = Texto(t, "merchantCategory");
            tx.CounterpartName = Texto(t, "counterpartName");
            tx.CounterpartDocument = Texto(t, "counterpartDocument");
            tx.CounterpartDocType = Texto(t, "counterpartDocType");
            tx.PaymentMethod = Texto(t, "paymentMethod");
            tx.PaymentReason = Texto(t, "paymentReason");
            tx.ResolvedName = Texto(t, "resolvedName");
            tx.NotTransferSuggestion = Bool(t, "notTransferSuggestion") == true;
            tx.PluggyBillId = Texto(t, "pluggyBillId");
            tx.NotBillPayment = Bool(t, "notBillPayment") == true;
            r.Lancamentos++;
        }
        // One save for the whole batch, after all inserts and updates.
        await _db.SaveChangesAsync(ct);
    }

    // ── Preferências do banco ──────────────────────────────────────────

    private async Task DesligarAutoConfirmacaoNaNuvemAsync(short usuarioIdLocal, CancellationToken ct)
    {
        // Any exception is only logged and the response is not checked, so the pull continues
        // whatever the cloud answers.
        try
        {
            // Manda só o que se quer desligar.
            await _nuvemClient.PostAsync(usuarioIdLocal, "api/Pluggy/preferences",
                new
                {
                    autoConfirmarCategorias = false,
                    autoConfirmarTodos = false
                }, ct);
        }
        catch (Exception ex)
        {
            _logger.LogInformation("[OF-ESPELHO] nao consegui desligar a autoconfirmacao na nuvem: {Erro}",
                ex.GetBaseException().Message);
        }
    }

    // ── Reivindicação ──────────────────────────────────────────────────

    private async Task<int> ReivindicarPendentesAsync(short usuarioId, CancellationToken ct)
    {
        // Takes up to 500 of the most recently processed local decisions: accepted, linked, or
        // discarded for any reason other than the desktop-import one. Only rows with ProcessedAt
        // set are taken.
        var ids = await _db.PluggyTransactions
            .Where(t => t.UsuarioId == usuarioId &&
                        (t.Status == "ACCEPTED" || t.Status == "LINKED" ||
                         (t.Status == "DISCARDED" && t.DiscardReason != MotivoImportadoNoDesktop))
                        && t.ProcessedAt != null)
            .OrderByDescending(t => t.ProcessedAt)
            .Take(500)
            .Select(t => t.PluggyTransactionId)
            .ToListAsync(ct);
        // With nothing to claim, no request is made.
        if (ids.Count == 0) return 0;

        HttpResponseMessage? resposta = await _nuvemClient.PostAsync(usuarioId, "api/Pluggy/claim", new { pluggyTransactionIds = ids }, ct);

        // On failure it logs and returns 0; on success it returns the number of ids sent, not a
        // count read from the reply.
        if (resposta is null || !resposta.IsSuccessStatusCode)
        {
            _logger.LogInformation("[OF-ESPELHO] claim de {N} transacoes nao foi aceito agora", ids.Count);
            return 0;
        }
        return ids.Count;
    }

    // ── Leitura tolerante do JSON ──────────────────────────────────────

    private static JsonElement? Campo(JsonElement o, string nome)
    {
        // Tries the exact name, then the same name with its first letter upper-cased, e.g.
        // "status" then "Status"; null when neither exists.
        if (o.TryGetProperty(nome, out var v)) return v;
        if (o.TryGetProperty(char.ToUpperInvariant(nome[0]) + nome[1..], out v)) return v;
        return null;
    }

    /// <summary>
    /// JSON null or any non-string value gives null.
    /// </summary>
    private static string? Texto(JsonElement o, string nome)
        => Campo(o, nome) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    /// <summary>
    /// Numbers with a fraction or outside the int range give null.
    /// </summary>
    private static int? Int(JsonElement o, string nome)
        => Campo(o, nome) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) ? n : null;

    private static long? Long(JsonElement o, string nome)
        => Campo(o, nome) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n) ? n : null;

    /// <summary>
    /// The narrowing cast does not range-check in the default unchecked context, e.g. 70000 becomes
    /// 4464.
    /// </summary>
    private static short? Short(JsonElement o, string nome)
        => Int(o, nome) is { } n ? (short)n : null;

    /// <summary>
    /// Null when the value is not a number or does not fit in a decimal.
    /// </summary>
    private static decimal? Decimal(JsonElement o, string nome)
        => Campo(o, nome) is { ValueKind: JsonValueKind.Number } v && v.TryGetDecimal(out var n) ? n : null;

    /// <summary>
    /// Only JSON true and false literals count; a string such as "true" gives null.
    /// </summary>
    private static bool? Bool(JsonElement o, string nome)
        => Campo(o, nome) is { ValueKind: JsonValueKind.True or JsonValueKind.False } v ? v.GetBoolean() : null;

    /// <summary>
    /// Only strings that parse as ISO 8601 dates give a value; anything else gives null.
    /// </summary>
    private static DateTime? Data(JsonElement o, string nome)
        => Campo(o, nome) is { ValueKind: JsonValueKind.String } v && v.TryGetDateTime(out var d) ? d : null;
}
