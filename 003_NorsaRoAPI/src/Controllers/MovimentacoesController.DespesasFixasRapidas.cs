using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Controllers;

public partial class MovimentacoesController : ControllerBase
{
    /// <summary>
    /// Cadastro rápido de despesas fixas em lote (tela QuickFixedExpenses): cada item vira uma
    /// despesa fixa (MovimentacaoDespfixa) pendente, com primeira ocorrência no dia de vencimento
    /// do mês corrente, pelo mesmo caminho do POST api/Movimentacoes. Um item com erro não impede
    /// os demais; os erros voltam por item.
    /// </summary>
    [HttpPost("BatchQuickFixedExpenses")]
    public async Task<ActionResult<BatchQuickFixedExpenseResponseDTO>> BatchQuickFixedExpenses([FromBody] BatchQuickFixedExpenseRequestDTO request)
    {
        var usuarioId = GetUsuarioId();
        if (usuarioId == 0) return Unauthorized();

        var resposta = new BatchQuickFixedExpenseResponseDTO();
        var hoje = DateTimeHelper.Today;
        var item = 0;
        foreach (var d in request.Despesas)
        {
            item++;
            if (string.IsNullOrWhiteSpace(d.Descricao) || d.Valor == 0 || d.DiaVencimento < 1 || d.DiaVencimento > 31)
            {
                resposta.Erros.Add($"Item {item}: descrição, valor e dia de vencimento (1 a 31) são obrigatórios.");
                continue;
            }

            // Names are stored beside the ids, read from the effective owner's own rows.
            var dono = d.OwnerUsuarioId > 0 ? d.OwnerUsuarioId : usuarioId;
            var contaDes = await _context.Conta.Where(c => c.UsuarioId == dono && c.ContaId == d.ContaId).Select(c => c.ContaDes).FirstOrDefaultAsync();
            var categoriaDes = await _context.Categoria.Where(c => c.UsuarioId == dono && c.CategoriaId == d.CategoriaId).Select(c => c.CategoriaDes).FirstOrDefaultAsync();
            var subcategoriaDes = d.SubcategoriaId > 0
                ? await _context.Subcategoria.Where(s => s.UsuarioId == dono && s.CategoriaId == d.CategoriaId && s.SubcategoriaId == d.SubcategoriaId).Select(s => s.SubcategoriaDes).FirstOrDefaultAsync()
                : null;

            // Day 31 in a shorter month falls on its last day.
            var data = new DateTime(hoje.Year, hoje.Month, Math.Min(d.DiaVencimento, DateTime.DaysInMonth(hoje.Year, hoje.Month)));
            var result = await PostMovimentacao(new CreateMovimentacaoDTO
            {
                OwnerUsuarioId = d.OwnerUsuarioId,
                MovimentacaoData = data,
                MovimentacaoDesc = d.Descricao.Trim(),
                MovimentacaoValor = -Math.Abs(d.Valor),
                ContaId = d.ContaId,
                MovimentacaoConta = contaDes?.Trim() ?? "",
                CategoriaId = d.CategoriaId,
                MovimentacaoCategoria = categoriaDes?.Trim() ?? "",
                SubcategoriaId = d.SubcategoriaId,
                MovimentacaoSubcategoria = subcategoriaDes?.Trim() ?? "",
                MovimentacaoObs = d.Observacao,
                MovimentacaoParcTot = 1,
                MovimentacaoParcatual = 1,
                MovimentacaoDespfixa = true,
                MovimentacaoDataFinalDespFixa = d.DataFinal,
                MovimentacaoPosicao = "A",
                // Fixed-expense templates are never taken as duplicates of a transaction.
                ForceCreate = true
            });

            if ((result.Result as ObjectResult)?.Value is Movimentacao criada)
            {
                resposta.TotalCriadas++;
                resposta.MovimentacaoIds.Add(criada.MovimentacaoId);
            }
            else
            {
                var motivo = (result.Result as ObjectResult)?.Value;
                resposta.Erros.Add($"Item {item} ({d.Descricao.Trim()}): {motivo?.GetType().GetProperty("message")?.GetValue(motivo) ?? motivo ?? "sem permissão"}");
            }
        }

        resposta.TotalErros = resposta.Erros.Count;
        return resposta;
    }
}
