/*
 * Compares a card bill's stated total with its computed total and flags suspicious entries,
 * returning everything in one DTO. Virtual entries are dropped first. The rest go through three
 * passes: pairing duplicates in date order, checking installment signs against the sign most
 * entries share, and checking installment numbers against 1..total.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Reconciliação local de uma fatura de cartão contra o total impresso: diferença, duplicatas
    /// suspeitas (mesmo valor, mesmo dia ou até 3 dias), parcelas com sinal trocado e parcelas com
    /// numeração impossível. Não grava nada.
    /// </summary>
    public class FaturaReconciliacaoService
    {
        /// <summary>
        /// Entries up to 3 calendar days apart can pair as duplicates. Because the list is sorted
        /// by date, the inner scan stops at the first entry beyond this gap.
        /// </summary>
        private const int JanelaDuplicataDias = 3;

        public FaturaReconciliacaoDTO Analyze(decimal valorInformado, decimal valorCalculado, List<MovimentacaoResponseDTO> transacoes)
        {
            // A null list is treated as empty, which yields the difference and no flags.
            var lista = (transacoes ?? new List<MovimentacaoResponseDTO>()).Where(t => !t.IsVirtual).ToList();
            var resultado = new FaturaReconciliacaoDTO
            {
                ValorInformado = valorInformado,
                ValorCalculado = valorCalculado,
                Diferenca = valorInformado - valorCalculado,
            };

            // Duplicatas: cada lançamento entra em no máximo um par.
            var usados = new HashSet<decimal>();
            var ordenadas = lista.OrderBy(t => t.MovimentacaoData).ToList();
            for (var i = 0; i < ordenadas.Count; i++)
            {
                var a = ordenadas[i];
                if (usados.Contains(a.MovimentacaoId)) continue;
                for (var j = i + 1; j < ordenadas.Count; j++)
                {
                    var b = ordenadas[j];
                    // Only calendar dates are compared, so 23:59 on one day and 00:01 on the next
                    // are 1 day apart.
                    var dias = (b.MovimentacaoData.Date - a.MovimentacaoData.Date).TotalDays;
                    if (dias > JanelaDuplicataDias) break;
                    if (usados.Contains(b.MovimentacaoId) || a.MovimentacaoValor != b.MovimentacaoValor) continue;
                    // parcelas diferentes da mesma compra não são duplicata
                    if ((a.MovimentacaoParcTot ?? 0) > 1 && (b.MovimentacaoParcTot ?? 0) > 1
                        && a.MovimentacaoParcatual != b.MovimentacaoParcatual) continue;

                    resultado.Duplicatas.Add(new DuplicataSuspeitaDTO
                    {
                        MovimentacaoIdA = a.MovimentacaoId,
                        MovimentacaoIdB = b.MovimentacaoId,
                        DataA = a.MovimentacaoData,
                        DataB = b.MovimentacaoData,
                        Valor = a.MovimentacaoValor,
                        DescA = a.MovimentacaoDesc ?? string.Empty,
                        DescB = b.MovimentacaoDesc ?? string.Empty,
                        Motivo = dias == 0 ? "Mesmo dia + mesmo valor" : "Valor idêntico, data próxima (≤3 dias)",
                    });
                    // Both ids are marked as used and the inner loop stops, so an entry that is
                    // already paired is skipped on either side later.
                    usados.Add(a.MovimentacaoId);
                    usados.Add(b.MovimentacaoId);
                    break;
                }
            }

            // Sinal invertido: parcela com o sinal contrário ao da maioria dos lançamentos da fatura.
            var negativos = lista.Count(t => t.MovimentacaoValor < 0);
            // Ties go to negative: 2 negative and 2 positive entries give a bill sign of -1.
            // Zero-valued entries count on the positive side here.
            var sinalDaFatura = negativos >= lista.Count - negativos ? -1 : 1;
            // Only installments, meaning a total above 1, are checked. Zero values are skipped
            // because Math.Sign would give 0.
            foreach (var t in lista.Where(t => (t.MovimentacaoParcTot ?? 0) > 1 && t.MovimentacaoValor != 0
                                             && Math.Sign(t.MovimentacaoValor) != sinalDaFatura))
                resultado.SinaisInvertidos.Add(Item(t, "Parcela com sinal invertido"));

            // A missing current installment counts as 0 and is flagged. For example, 5/3 and 0/4
            // are both inconsistent, while single-payment entries are never checked.
            foreach (var t in lista.Where(t => (t.MovimentacaoParcTot ?? 0) > 1
                                             && ((t.MovimentacaoParcatual ?? 0) < 1 || t.MovimentacaoParcatual > t.MovimentacaoParcTot)))
                resultado.ParcelasInconsistentes.Add(Item(t, $"Parcela {t.MovimentacaoParcatual}/{t.MovimentacaoParcTot} fora do total"));

            return resultado;
        }

        private static ItemSuspeitoDTO Item(MovimentacaoResponseDTO t, string motivo) => new()
        {
            MovimentacaoId = t.MovimentacaoId,
            Data = t.MovimentacaoData,
            Valor = t.MovimentacaoValor,
            Desc = t.MovimentacaoDesc ?? string.Empty,
            Motivo = motivo,
        };
    }
}
