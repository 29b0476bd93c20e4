using System.Globalization;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// "Posso comprar?": projeta, mês a mês, o saldo das contas de movimento com o resultado mensal
    /// médio, com e sem as parcelas da compra (no cartão, cada parcela pesa na fatura do mês
    /// seguinte). Veredito: "pode" se sobra folga, "apertado" se o saldo fica positivo mas perto de
    /// zero, "nao_pode" se algum mês fica negativo. Os aportes mensais das metas entram como
    /// compromisso do saldo.
    /// </summary>
    public class PurchaseSimulationService : IPurchaseSimulationService
    {
        /// <summary>Folga mínima, em fração do valor da compra, para o veredito "pode".</summary>
        private const decimal FolgaMinima = 0.10m;

        private readonly AlvaVanContext _context;

        public PurchaseSimulationService(AlvaVanContext context)
        {
            _context = context;
        }

        public async Task<PurchaseSimulationResultDTO> SimulateAsync(short usuarioId, AffordCommandDTO compra, int mesesProjecao)
        {
            var meses = Math.Clamp(mesesProjecao, 1, 36);
            var valor = Math.Abs(compra.ValorTotal ?? 0);
            var parcelas = Math.Max(1, compra.Parcelas);
            var parcela = Math.Round(valor / parcelas, 2);

            var contas = await FinancasDoUsuario.ContasAsync(_context, usuarioId);
            if (compra.ContaId is { } contaId && contas.FirstOrDefault(c => c.ContaId == contaId) is { Tipo: "R" })
                compra.IsCartao = true;
            var saldo = contas.Where(c => c.Tipo is not "R" and not "I").Sum(c => c.Saldo);
            var resultadoMensal = await FinancasDoUsuario.ResultadoMensalMedioAsync(_context, usuarioId);
            var faturaBase = await FinancasDoUsuario.GastoMensalMedioNoCartaoAsync(_context, usuarioId);

            var metas = await _context.Metas.AsNoTracking()
                .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && !m.MetaConcluida && m.MetaValorMensal > 0)
                .Select(m => new { m.MetaNome, Aporte = m.MetaValorMensal!.Value })
                .ToListAsync();
            var aportes = metas.Sum(m => m.Aporte);

            var hoje = DateTimeHelper.Now;
            var dataCompra = compra.DataCompra ?? hoje;
            var inicio = new DateTime(hoje.Year, hoje.Month, 1);
            // Índice (a partir do mês atual) do mês em que a primeira parcela sai do saldo.
            var primeiroMes = (dataCompra.Year - inicio.Year) * 12 + dataCompra.Month - inicio.Month + (compra.IsCartao ? 1 : 0);
            var pt = new CultureInfo("pt-BR");

            var resultado = new PurchaseSimulationResultDTO { Compra = compra };
            decimal pagoAteAgora = 0;
            for (var i = 0; i < meses; i++)
            {
                var mes = inicio.AddMonths(i);
                var naParcela = i >= primeiroMes && i < primeiroMes + parcelas;
                var impacto = naParcela ? parcela : 0;
                pagoAteAgora += impacto;
                var baseMes = saldo + resultadoMensal * (i + 1);
                resultado.Projecao.Add(new AffordMonthProjectionDTO
                {
                    Ano = mes.Year,
                    Mes = mes.Month,
                    MesLabel = mes.ToString("MMM/yyyy", pt),
                    SaldoProjetadoBase = Math.Round(baseMes, 2),
                    SaldoProjetadoComCompra = Math.Round(baseMes - pagoAteAgora, 2),
                    ImpactoNoMes = impacto,
                    FaturaCartaoBase = Math.Round(faturaBase, 2),
                    FaturaCartaoComCompra = Math.Round(faturaBase + (compra.IsCartao ? impacto : 0), 2),
                });
            }

            var pior = resultado.Projecao.OrderBy(p => p.SaldoProjetadoComCompra).First();
            resultado.PiorSaldo = pior.SaldoProjetadoComCompra;
            resultado.PiorMes = pior.MesLabel;

            var primeiroSemFolga = resultado.Projecao.FirstOrDefault(p => p.SaldoProjetadoComCompra - aportes < 0);
            resultado.Metas = metas.Select(m => new AffordMetaImpactDTO
            {
                MetaNome = m.MetaNome,
                AporteMensal = m.Aporte,
                AporteComprometido = primeiroSemFolga != null,
                MesComprometido = primeiroSemFolga?.MesLabel,
            }).ToList();

            resultado.Verdict = resultado.PiorSaldo < 0 ? "nao_pode"
                : resultado.PiorSaldo - aportes >= valor * FolgaMinima ? "pode"
                : "apertado";
            return resultado;
        }
    }
}
