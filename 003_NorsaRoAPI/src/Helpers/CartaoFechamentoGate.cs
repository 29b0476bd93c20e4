/*
 * Decides whether a posting on a credit-card account must wait until the card's invoice closing
 * day is set, and builds the 428 response for that case. A caller runs PendenteAsync first and,
 * when it gets a card back, passes that card to Exigir and returns the result.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Helpers;

public static class CartaoFechamentoGate
{
    public const string Codigo = "CARTAO_SEM_FECHAMENTO";

    public static async Task<Conta?> PendenteAsync(
        AlvaVanContext context,
        short usuarioId,
        short? contaId,
        CancellationToken ct = default)
    {
        // An absent or non-positive account id means there is no card to check, so nothing is
        // pending.
        if (!contaId.HasValue || contaId.Value <= 0) return null;

        // The filter uses both user and account, so another user's account id finds nothing;
        // AsNoTracking keeps this read-only row out of the change tracker.
        var conta = await context.Conta.AsNoTracking()
            .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == contaId.Value, ct);

        if (!FaturaRules.EhCartaoCredito(conta)) return null;

        return FaturaRules.TemFechamentoDefinido(conta!.ContaFechamentofatura) ? null : conta;
    }

    public static ObjectResult Exigir(Conta cartao) => new(new
    {
        codigo = Codigo,
        mensagem =
            $"Informe o dia de fechamento da fatura do cartão \"{cartao.ContaDes?.Trim()}\" para continuar. " +
            "Sem ele não é possível saber em qual fatura este lançamento entra.",
        contaId = cartao.ContaId,
        contaNome = cartao.ContaDes?.Trim(),
        camposNecessarios = new[] { "ContaFechamentoFatura", "ContaVencimentoFatura" },
        dica = "O dia de fechamento aparece na sua fatura, geralmente como \"fechamento\" ou \"melhor dia de compra\". " +
               "Você pode alterar depois em Contas."
    })
    { StatusCode = StatusCodes.Status428PreconditionRequired };
}
