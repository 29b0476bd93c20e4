using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Relatório do mês (RelatorioMensal): receitas, despesas, gasto no cartão, saldo, variação
    /// contra o mês anterior, maiores categorias e faturas. Gerar de novo o mesmo mês substitui o
    /// anterior. O resumo executivo vem do provedor de IA do modo da edição (AiProvedores); sem ele
    /// configurado ou no ar, é montado aqui.
    /// </summary>
    public class MonthlyReportService : IMonthlyReportService
    {
        private const int TopCategorias = 5;
        private static readonly CultureInfo Pt = new("pt-BR");

        private readonly IServiceProvider _services;
        private readonly AlvaVanContext _context;
        private readonly IConfiguration _configuration;
        private readonly ILogger<MonthlyReportService> _logger;

        public MonthlyReportService(IServiceProvider services, AlvaVanContext context, IConfiguration configuration, ILogger<MonthlyReportService> logger)
        {
            _services = services;
            _context = context;
            _configuration = configuration;
            _logger = logger;
        }

        private IQueryable<Movimentacao> FluxoDoMes(short usuarioId, int ano, int mes)
        {
            var ini = new DateTime(ano, mes, 1);
            var fim = ini.AddMonths(1);
            return _context.Movimentacaos.AsNoTracking()
                .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && !m.MovimentacaoDespfixa
                         && m.MovimentacaoTrfContaOrigemId == 0 && m.MovimentacaoData >= ini && m.MovimentacaoData < fim);
        }

        public async Task<RelatorioDetalheDTO> GenerateReportAsync(short usuarioId, int ano, int mes)
        {
            var movs = await FluxoDoMes(usuarioId, ano, mes)
                .Select(m => new { m.MovimentacaoValor, Cat = m.Categoria != null ? m.Categoria.CategoriaDes : null, Cartao = m.Conta != null && m.Conta.ContaTipo == "R", ContaNome = m.Conta != null ? m.Conta.ContaDes : null })
                .ToListAsync();
            var anterior = new DateTime(ano, mes, 1).AddMonths(-1);
            var movsAnt = await FluxoDoMes(usuarioId, anterior.Year, anterior.Month).Select(m => m.MovimentacaoValor).ToListAsync();

            var receita = movs.Where(m => m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor);
            var despesa = -movs.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor);
            var receitaAnt = movsAnt.Where(v => v > 0).Sum();
            var despesaAnt = -movsAnt.Where(v => v < 0).Sum();

            var top = movs.Where(m => m.MovimentacaoValor < 0)
                .GroupBy(m => (m.Cat ?? "Sem categoria").Trim())
                .Select(g => new TopCategoriaItem
                {
                    CategoriaNome = g.Key,
                    CategoriaIcone = "",
                    Total = -g.Sum(x => x.MovimentacaoValor),
                    Percentual = despesa > 0 ? Math.Round((double)(-g.Sum(x => x.MovimentacaoValor) / despesa * 100), 1) : 0,
                })
                .OrderByDescending(t => t.Total).Take(TopCategorias).ToList();
            var cartoes = movs.Where(m => m.Cartao && m.MovimentacaoValor < 0)
                .GroupBy(m => (m.ContaNome ?? "").Trim())
                .Select(g => new CartaoCreditoItem { ContaNome = g.Key, FaturaTotal = -g.Sum(x => x.MovimentacaoValor), Vencimento = "" })
                .ToList();

            var existentes = await _context.RelatoriosMensais.Where(r => r.UsuarioId == usuarioId && r.Ano == ano && r.Mes == mes).ToListAsync();
            _context.RelatoriosMensais.RemoveRange(existentes);

            var relatorio = new RelatorioMensal
            {
                UsuarioId = usuarioId,
                Ano = ano,
                Mes = mes,
                TotalReceita = receita,
                TotalDespesa = despesa,
                TotalCartaoCredito = cartoes.Sum(c => c.FaturaTotal),
                SaldoMes = receita - despesa,
                VariacaoReceitaPct = Variacao(receita, receitaAnt),
                VariacaoDespesaPct = Variacao(despesa, despesaAnt),
                TopCategoriasJson = JsonSerializer.Serialize(top),
                CartoesCreditoJson = JsonSerializer.Serialize(cartoes),
                EvolucaoJson = "[]",
                GeradoEm = DateTime.UtcNow,
            };
            relatorio.AlertasInsights = Insights(relatorio, top);
            relatorio.DicaFinanceira = relatorio.SaldoMes < 0
                ? "Você gastou mais do que recebeu. Comece revendo a maior categoria do mês."
                : "Separe parte da sobra do mês para uma meta ou reserva logo no início do próximo mês.";
            relatorio.ResumoExecutivo = await ResumoAsync(relatorio, top);

            _context.RelatoriosMensais.Add(relatorio);
            await _context.SaveChangesAsync();
            return ParaDetalhe(relatorio);
        }

        public async Task<RelatorioDetalheDTO> GetReportAsync(short usuarioId, int ano, int mes)
        {
            var relatorio = await _context.RelatoriosMensais.AsNoTracking()
                .Where(r => r.UsuarioId == usuarioId && r.Ano == ano && r.Mes == mes)
                .OrderByDescending(r => r.GeradoEm)
                .FirstOrDefaultAsync();
            return relatorio == null ? null! : ParaDetalhe(relatorio);
        }

        public async Task<List<RelatorioResumoDTO>> ListReportsAsync(short usuarioId)
        {
            var lista = await _context.RelatoriosMensais.AsNoTracking()
                .Where(r => r.UsuarioId == usuarioId)
                .OrderByDescending(r => r.Ano).ThenByDescending(r => r.Mes)
                .ToListAsync();
            return lista.Select(r => new RelatorioResumoDTO
            {
                RelatorioMensalId = r.RelatorioMensalId,
                Ano = r.Ano,
                Mes = r.Mes,
                MesNome = NomeMes(r.Ano, r.Mes),
                TotalReceita = r.TotalReceita,
                TotalDespesa = r.TotalDespesa,
                SaldoMes = r.SaldoMes,
                GeradoEm = r.GeradoEm,
            }).ToList();
        }

        private static double Variacao(decimal atual, decimal anterior) =>
            anterior == 0 ? 0 : Math.Round((double)((atual - anterior) / anterior * 100), 1);

        private static string NomeMes(int ano, int mes) => Pt.TextInfo.ToTitleCase(new DateTime(ano, mes, 1).ToString("MMMM 'de' yyyy", Pt));

        private static string Insights(RelatorioMensal r, List<TopCategoriaItem> top)
        {
            var sb = new StringBuilder();
            if (r.VariacaoDespesaPct > 10) sb.AppendLine($"Suas despesas subiram {r.VariacaoDespesaPct:0.#}% em relação ao mês anterior.");
            if (r.VariacaoDespesaPct < -10) sb.AppendLine($"Suas despesas caíram {-r.VariacaoDespesaPct:0.#}% em relação ao mês anterior.");
            if (top.FirstOrDefault() is { } maior) sb.AppendLine($"A maior categoria foi {maior.CategoriaNome}, com {maior.Percentual:0.#}% das despesas.");
            if (r.SaldoMes < 0) sb.AppendLine("O mês fechou no vermelho.");
            return sb.ToString().Trim();
        }

        private async Task<string> ResumoAsync(RelatorioMensal r, List<TopCategoriaItem> top)
        {
            var local = $"Em {NomeMes(r.Ano, r.Mes)} você recebeu {r.TotalReceita.ToString("C", Pt)} e gastou {r.TotalDespesa.ToString("C", Pt)}, " +
                        $"fechando o mês com {r.SaldoMes.ToString("C", Pt)}.";
            try
            {
                var prompt = "Escreva um resumo executivo de 3 frases, em português do Brasil, do mês financeiro abaixo. Sem inventar números.\n" +
                             JsonSerializer.Serialize(new { r.Ano, r.Mes, r.TotalReceita, r.TotalDespesa, r.TotalCartaoCredito, r.SaldoMes, r.VariacaoReceitaPct, r.VariacaoDespesaPct, top });
                var (ia, modelo) = AiProvedores.Escolher(_services, null);
                var texto = (await ia.ResponderAsync(prompt, modelo)).Texto;
                return string.IsNullOrWhiteSpace(texto) ? local : texto;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "[RELATORIO] resumo por IA indisponível; usando o resumo local");
                return local;
            }
        }

        private static RelatorioDetalheDTO ParaDetalhe(RelatorioMensal r) => new()
        {
            RelatorioMensalId = r.RelatorioMensalId,
            Ano = r.Ano,
            Mes = r.Mes,
            MesNome = NomeMes(r.Ano, r.Mes),
            TotalReceita = r.TotalReceita,
            TotalDespesa = r.TotalDespesa,
            TotalCartaoCredito = r.TotalCartaoCredito,
            SaldoMes = r.SaldoMes,
            VariacaoReceitaPct = r.VariacaoReceitaPct,
            VariacaoDespesaPct = r.VariacaoDespesaPct,
            GeradoEm = r.GeradoEm,
            ResumoExecutivo = r.ResumoExecutivo ?? "",
            AlertasInsights = r.AlertasInsights ?? "",
            DicaFinanceira = r.DicaFinanceira ?? "",
            TopCategorias = Ler<List<TopCategoriaItem>>(r.TopCategoriasJson) ?? new(),
            CartoesCredito = Ler<List<CartaoCreditoItem>>(r.CartoesCreditoJson) ?? new(),
            Evolucao = Ler<List<EvolucaoMesItem>>(r.EvolucaoJson) ?? new(),
        };

        private static T? Ler<T>(string? json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonSerializer.Deserialize<T>(json); }
            catch (JsonException) { return null; }
        }
    }
}
