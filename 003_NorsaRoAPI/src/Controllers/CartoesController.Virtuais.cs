/*
 * Turns the fixed-expense templates of a card into virtual bill entries. The projection service
 * returns each template occurrence that falls in the bill period. Each occurrence becomes a
 * response DTO with id 0, flagged as a virtual fixed-expense instance and pointing back to its
 * template, so callers can list it beside the real entries of the same bill.
 */
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

public partial class CartoesController : ControllerBase
{
    /// <summary>
    /// Despesas fixas ativas do cartão (templates) com ocorrência no período da fatura e ainda não
    /// materializadas, como lançamentos virtuais (Id 0, IsVirtual).
    /// </summary>
    private async Task<List<MovimentacaoResponseDTO>> GetVirtualFixedExpenses(
        short usuarioId, short contaId, int mesAno, int fechamento, DateTime dataIni, DateTime dataFim)
    {
        // A new projection service is built over the controller's context on every call. The dates
        // dataIni to dataFim are the bill period to search.
        var projetados = await new FixedExpenseProjectionService(_context)
            .GetTemplatesForFaturaPeriodAsync(usuarioId, contaId, dataIni, dataFim);
        // Each item uses the projection's default value rather than a stored amount, has position
        // "A" so it reads as pending, and is stamped with the bill's mesAno.
        return projetados.Select(p => new MovimentacaoResponseDTO
        {
            MovimentacaoId = 0,
            UsuarioId = usuarioId,
            MovimentacaoData = p.Data,
            MovimentacaoDesc = p.Template.MovimentacaoDesc ?? "",
            MovimentacaoValor = p.ValorDefault,
            MovimentacaoPosicao = "A",
            MovimentacaoTag = p.Template.MovimentacaoTag,
            MovimentacaoCategoria = p.Template.MovimentacaoCategoria,
            MovimentacaoConta = p.Template.MovimentacaoConta,
            MovimentacaoFaturaMesano = mesAno,
            ContaId = contaId,
            CategoriaId = p.Template.CategoriaId,
            IsVirtual = true,
            IsFixedExpenseInstance = true,
            FixedExpenseTemplateId = p.Template.MovimentacaoId
        }).ToList();
    }
}
