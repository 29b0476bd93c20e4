/*
 * Keeps an account's balance equal to a declared target on a given day by keeping one adjustment
 * movement, the plug, whose value is the target minus the balance built from the initial balance
 * and the real movements up to that day. SetAnchorAsync checks the account, clamps the date,
 * stores target, date and origin on the account and hands off to ApplyAsync. ReanchorAsync reuses
 * the stored anchor, and ReanchorManyAsync runs it once per distinct account. ApplyAsync
 * recomputes the plug from scratch and then updates, soft-deletes or inserts it.
 * ObterOuCriarCategoriaAjuste supplies the adjustment category and saves its own changes.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

/// <summary>
/// Implementação do Balance Anchor Service.
/// 
/// A transação plug de uma conta é identificada pela tupla fixa
/// (MovimentacaoTag = "AJUSTE") AND (MovimentacaoCategoria = "Ajuste de Saldo") +
/// a âncora carregada na conta (ContaSaldoAlvoData).
/// 
/// O valor do plug é calculado a partir de ContaSaldoInicial + sum(movs reais).
/// Movs reais são os que NÃO são plug, nem despesa fixa, com posição C ou M.
/// </summary>
public class BalanceAnchorService : IBalanceAnchorService
{
    /// <summary>
    /// These two values, together with the anchor day, are how ApplyAsync recognises the plug among
    /// the account's movements, so new plugs must be written with exactly these strings.
    /// </summary>
    private const string PlugCategoria = "Ajuste de Saldo";
    private const string PlugTag = "AJUSTE";

    private readonly AlvaVanContext _context;
    private readonly ILogger<BalanceAnchorService> _logger;

    public BalanceAnchorService(AlvaVanContext context, ILogger<BalanceAnchorService> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<string?> GetIneligibilityReasonAsync(short usuarioId, short contaId)
    {
        // The key values are passed as contaId then usuarioId, the order in which FindAsync
        // expects the parts of the composite key.
        var conta = await _context.Conta.FindAsync(contaId, usuarioId);
        return conta == null ? "Conta não encontrada." : Ineligibility(conta);
    }

    /// <summary>
    /// Returns null when the balance may be adjusted by hand, or else the message to show the user.
    /// </summary>
    private static string? Ineligibility(Conta conta)
    {
        // The type is trimmed before comparing, so a padded "R" is still refused.
        if (conta.ContaTipo?.Trim() == "R")
        {
            return "Não é possível ajustar manualmente o saldo de um cartão de crédito. O saldo é calculado automaticamente pelas faturas em aberto.";
        }
        // The account counts as connected only when the status is at least 1 and the id is
        // non-empty.
        if (conta.ContaPluggySts >= 1 && !string.IsNullOrEmpty(conta.ContaPluggyId))
        {
            return "Esta conta está conectada ao Open Finance. O saldo é atualizado automaticamente pelo seu banco. Desconecte a conta do Open Finance para ajustar o saldo manualmente.";
        }
        return null;
    }

    public async Task<AnchorResult> SetAnchorAsync(short usuarioId, short contaId,
        DateTime asOf, decimal target, string origem, string descricao)
    {
        var conta = await _context.Conta.FindAsync(contaId, usuarioId);
        if (conta == null)
            return new AnchorResult { SkippedReason = "Conta não encontrada." };

        var motivo = Ineligibility(conta);
        if (motivo != null)
            return new AnchorResult { SkippedReason = motivo };

        // Only the calendar day is kept, and a future day is pulled back to today, so an anchor
        // never lies ahead of the current date.
        var data = asOf.Date;
        var hoje = DateTimeHelper.Today;
        if (data > hoje) data = hoje;

        // LEDGERBAL do OFX nunca sobreescreve uma calibração manual mais recente
        if (origem == "OFX" && conta.ContaSaldoAlvoOrigem == "MANUAL"
            && conta.ContaSaldoAlvoData.HasValue
            && conta.ContaSaldoAlvoData.Value.Date >= data)
        {
            // A manual anchor on the same day as the OFX value also blocks it, because the
            // comparison is >=. The account is left unchanged.
            _logger.LogInformation("[ANCORA] Conta {ContaId}: LEDGERBAL de {Data:yyyy-MM-dd} ignorado — " +
                "já existe calibração manual em {Manual:yyyy-MM-dd}.",
                contaId, data, conta.ContaSaldoAlvoData.Value);
            return new AnchorResult { SkippedReason = "Já existe calibração manual mais recente." };
        }

        // These fields change only the tracked entity. They reach the database through a
        // SaveChangesAsync call made later in ApplyAsync or in ObterOuCriarCategoriaAjuste.
        conta.ContaSaldoAlvo = target;
        conta.ContaSaldoAlvoData = data;
        conta.ContaSaldoAlvoOrigem = origem;
        conta.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        return await ApplyAsync(conta, descricao);
    }

    public async Task<AnchorResult> ReanchorAsync(short usuarioId, short contaId)
    {
        var conta = await _context.Conta.FindAsync(contaId, usuarioId);
        if (conta == null)
            return new AnchorResult { SkippedReason = "Conta não encontrada." };

        // Both values are required because ApplyAsync reads them with the null-forgiving operator.
        if (!conta.ContaSaldoAlvo.HasValue || !conta.ContaSaldoAlvoData.HasValue)
            return new AnchorResult { SkippedReason = "Conta sem âncora declarada." };

        if (Ineligibility(conta) != null)
            return new AnchorResult { SkippedReason = Ineligibility(conta) };

        return await ApplyAsync(conta, "Calibração");
    }

    public async Task ReanchorManyAsync(short usuarioId, IEnumerable<short> contaIds)
    {
        // Distinct stops an account from being reanchored twice. Each failure is logged and the
        // loop moves on, while skipped results are discarded.
        foreach (var contaId in contaIds.Distinct())
        {
            try
            {
                await ReanchorAsync(usuarioId, contaId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ANCORA] Falha ao reancorar conta {ContaId} do usuário {UsuarioId}", contaId, usuarioId);
            }
        }
    }

    /// <summary>
    /// Atualiza o plug para a conta, calculando o plug do zero a partir do
    /// saldo SEM plug + alvo. O valor anterior do plug não entra no cálculo.
    /// </summary>
    private async Task<AnchorResult> ApplyAsync(Conta conta, string descricao)
    {
        var usuarioId = conta.UsuarioId;
        var contaId = conta.ContaId;

        var data = conta.ContaSaldoAlvoData!.Value.Date;
        var alvo = conta.ContaSaldoAlvo!.Value;
        // fimDoDia is the last tick of the anchor day, so movements stamped at any time on that
        // day still fall inside the range.
        var fimDoDia = data.AddDays(1).AddTicks(-1);

        // Only a plug dated on the anchor day itself is found. If there are several, the one with
        // the highest id is used.
        var plug = await _context.Movimentacaos
            .Where(m => m.UsuarioId == usuarioId && m.ContaId == contaId && !m.IsDeleted
                && m.MovimentacaoTag == PlugTag && m.MovimentacaoCategoria == PlugCategoria
                && m.MovimentacaoData >= data && m.MovimentacaoData <= fimDoDia)
            .OrderByDescending(m => m.MovimentacaoId)
            .FirstOrDefaultAsync();

        var plugId = plug?.MovimentacaoId;
        var sem = conta.ContaSaldoInicial;

        // Deleted movements, fixed expenses and positions other than C or M are left out, and so
        // are movements after the anchor day and the plug itself. A null Despfixa still counts,
        // because the test is != true. The nullable cast keeps SumAsync from failing when no row
        // matches.
        var somaReais = await _context.Movimentacaos
            .Where(m => m.UsuarioId == usuarioId && m.ContaId == contaId && !m.IsDeleted
                && m.MovimentacaoDespfixa != true
                && (m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M")
                && m.MovimentacaoData <= fimDoDia
                && (plugId == null || m.MovimentacaoId != plugId))
            .SumAsync(m => (decimal?)m.MovimentacaoValor);

        sem = (sem + somaReais) ?? 0M;

        var saldoSemPlug = sem;
        // With an initial balance of 100, real movements of -30 and a target of 50, sem is 70 and
        // the plug is 50 - 70 = -20.
        var valorPlug = alvo - sem;

        var resultado = new AnchorResult
        {
            Applied = true,
            SaldoSemPlug = saldoSemPlug,
            ValorPlug = valorPlug,
            Alvo = alvo,
            Data = data,
        };

        if (plug != null)
        {
            // An existing plug whose new value would be zero is soft-deleted, not stored as a
            // zero-value movement.
            if (valorPlug == 0)
            {
                // Alvo bate com o histórico real: remove o plug
                plug.IsDeleted = true;
                plug.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _logger.LogInformation("[ANCORA] Conta {ContaId}: plug zerado e removido (histórico real cobriu a calibração).", contaId);
            }
            else
            {
                plug.MovimentacaoValor = valorPlug;
                // The category follows the sign: a positive plug goes to type "E" and a negative
                // one to type "S".
                var cat = await ObterOuCriarCategoriaAjuste(usuarioId, valorPlug > 0 ? "E" : "S");
                plug.CategoriaId = cat.CategoriaId;
                plug.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
        }
        else if (valorPlug != 0)
        {
            var cat = await ObterOuCriarCategoriaAjuste(usuarioId, valorPlug > 0 ? "E" : "S");
            // The next id is the user's highest movement id plus one, with deleted movements
            // included. The first movement gets 1.
            var maxId = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId)
                .MaxAsync(m => (int?)m.MovimentacaoId) ?? 0;

            var desc = $"Ajuste de Saldo - {descricao}";
            // The new plug gets position "C", so it would match the real-movement filter, and only
            // the plugId exclusion keeps it out of its own recalculation.
            _context.Movimentacaos.Add(new Movimentacao
            {
                UsuarioId = usuarioId,
                MovimentacaoId = maxId + 1,
                ContaId = contaId,
                CategoriaId = cat.CategoriaId,
                MovimentacaoData = data,
                MovimentacaoDesc = desc,
                MovimentacaoValor = valorPlug,
                MovimentacaoConta = "",
                MovimentacaoCategoria = PlugCategoria,
                MovimentacaoSubcategoria = "",
                MovimentacaoTag = PlugTag,
                MovimentacaoObs = "",
                MovimentacaoPosicao = "C",
                MovimentacaoValorImport = 0,
                MovimentacaoTrfContaOrigemId = 0,
                MovimentacaoDespfixa = false,
                MovimentacaoParcTot = 0,
                MovimentacaoParcatual = 0,
                MovimentacaoOrigemId = 0,
                MovimentacaoImpId = "",
                MovimentacaoPagtoCart = 0,
                MovimentacaoDataGasto = data,
                MovimentacaoDataPagto = data,
                MovimentacaoDataOriginal = data,
                MovimentacaoDescOriginal = desc,
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SyncId = Guid.NewGuid()
            });
        }

        // A single save writes the anchor fields, the plug changes and any new plug.
        await _context.SaveChangesAsync();

        // The "real" value in the log is the balance without the plug, not the target.
        _logger.LogInformation("[ANCORA] Conta {ContaId} @ {Data:yyyy-MM-dd}: alvo {Alvo:F2}, real {Real:F2}, plug {Plug:F2}.",
            contaId, data, alvo, sem, valorPlug);

        return resultado;
    }

    private async Task<Categoria> ObterOuCriarCategoriaAjuste(short usuarioId, string tipo)
    {
        // An exact match on description and type is reused as is.
        var categoria = await _context.Categoria
            .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.CategoriaDes == PlugCategoria
                && c.CategoriaTipo == tipo);
        if (categoria != null) return categoria;

        // Categoria legada de tipo R: reaproveita em vez de criar uma nova.
        var legada = await _context.Categoria
            .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.CategoriaDes == PlugCategoria
                && c.CategoriaTipo == "R");
        if (legada != null)
        {
            // The legacy category is retyped to the requested type and saved at once. A plug of
            // the opposite sign later finds no "R" category left and creates its own.
            legada.CategoriaTipo = tipo;
            legada.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await _context.SaveChangesAsync();
            return legada;
        }

        // Category ids are numbered per user as the current maximum plus one, cast back to short.
        var maxId = await _context.Categoria
            .Where(c => c.UsuarioId == usuarioId)
            .MaxAsync(c => (short?)c.CategoriaId) ?? 0;

        categoria = new Categoria
        {
            UsuarioId = usuarioId,
            CategoriaId = (short)(maxId + 1),
            CategoriaDes = PlugCategoria,
            CategoriaTipo = tipo,
            IsDeleted = false,
            CategoriaIco = new byte[] { },
            CategoriaIcoGxi = "",
            SyncId = Guid.NewGuid(),
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        _context.Categoria.Add(categoria);
        // Saving here also writes any other change still pending on the context, such as the
        // anchor fields set by SetAnchorAsync.
        await _context.SaveChangesAsync();

        return categoria;
    }
}
