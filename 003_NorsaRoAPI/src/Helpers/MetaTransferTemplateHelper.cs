using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Helpers
{
    /// <summary>
    /// Templates de despesa fixa que representam UMA meta na tabela `movimentacao`
    /// pra entrar no cálculo central de patrimônio.
    /// </summary>
    /// <remarks>
    /// Esta classe (CreateOrUpdateLinkedTransferTemplate / DeactivateLinkedTransferTemplate)
    /// gerencia o template de TRANSFERENCIA de uma meta:
    /// MovimentacaoTag='TRANSFERENCIA' AND MovimentacaoTrfContaOrigemId = contaDestino,
    /// marcado com `META-{id}` em MovimentacaoObs. Representa o aporte na meta — só move
    /// saldo entre contas.
    /// </remarks>
    public static class MetaTransferTemplateHelper
    {
        // "META-1" as a whole token: it matches an Obs of "META-1" but not one of "META-12".
        private static bool TemMarcaDaMeta(string obs, string tag) => Regex.IsMatch(obs, tag + @"(?!\d)");

        /// <summary>
        /// Cria ou atualiza template de transferência mensal para meta.
        /// Implementação: template MovimentacaoDespfixa=true + Tag TRANSFERENCIA + ContaId=origem.
        /// ContaId NÃO-NULL <b>e</b> Tag='TRANSFERENCIA' garantem afetação do patrimônio e
        /// exclusão do dashboard.
        /// Marca `META-{metaId}` em MovimentacaoObs pra distinguir de outros templates comuns de despesa fixa.
        /// </summary>
        public static async Task CreateOrUpdateLinkedTransferTemplate(
            AlvaVanContext context,
            short usuarioId,
            int metaId,
            string metaNome,
            short contaOrigemId,
            short contaDestinoId,
            decimal valorMensal,
            DateTime dataInicio,
            DateTime? dataFim)
        {
            var tag = $"META-{metaId}";
            var templateDesc = "Aporte - " + metaNome;

            // Data de referência do template: hoje, ou no próximo mês se o dia configurado já passou
            var today = DateTimeHelper.Today;
            // Only the day of dataInicio is used, never its month or year.
            var diaConfigurado = Math.Max(1, dataInicio.Day);
            // When the configured day is still ahead, or is today, the current month is used. When
            // it has already passed, next month is used.
            var dt = diaConfigurado < today.Day ? today.AddMonths(1) : today;
            // The day is clamped to the target month's length. For example, day 31 with February
            // 2025 as the target gives 28.
            var safeDay = Math.Min(diaConfigurado, DateTime.DaysInMonth(dt.Year, dt.Month));
            var templateData = new DateTime(dt.Year, dt.Month, safeDay);

            // The tag is matched as a whole token (TemMarcaDaMeta); Contains narrows the rows.
            var existing = (await context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId
                    && m.MovimentacaoDespfixa == true
                    && m.MovimentacaoTag == "TRANSFERENCIA"
                    && m.MovimentacaoObs != null
                    && m.MovimentacaoObs.Contains(tag)
                    && !m.IsDeleted)
                .ToListAsync())
                .FirstOrDefault(m => TemMarcaDaMeta(m.MovimentacaoObs!, tag));

            if (existing != null)
            {
                existing.MovimentacaoDesc = templateDesc;
                existing.MovimentacaoDescOriginal = templateDesc;
                // The value is always stored as negative regardless of the sign passed in: an
                // input of 100 or -100 both become -100.
                existing.MovimentacaoValor = -Math.Abs(valorMensal);
                existing.ContaId = contaOrigemId; // CRÍTICO: ContaId determina patrimônio
                // The destination account is stored in the field named TrfContaOrigemId, which is
                // the convention the class remarks describe.
                existing.MovimentacaoTrfContaOrigemId = contaDestinoId;
                existing.MovimentacaoDataFinalDespFixa = dataFim;
                existing.MovimentacaoData = templateData;
                existing.MovimentacaoDataGasto = templateData;
                existing.MovimentacaoDataOriginal = templateData;
                existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                var metaExisting = await context.Metas.FirstOrDefaultAsync(m => m.MetaId == metaId && m.UsuarioId == usuarioId);
                if (metaExisting != null)
                    metaExisting.MetaDespFixaTemplateId = existing.MovimentacaoId;
                await context.SaveChangesAsync();
                return;
            }

            // Gerar MovimentacaoId único manualmente (PK sem IDENTITY, padrão EF codebase)
            var maxId = (await context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId)
                .MaxAsync(m => (decimal?)m.MovimentacaoId)) ?? 0m;
            var newId = maxId + 1m;

            var contaOrigem = await context.Conta
                .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.ContaId == contaOrigemId);

            var template = new Movimentacao
            {
                UsuarioId = usuarioId,
                MovimentacaoId = newId,
                MovimentacaoData = templateData,
                MovimentacaoDesc = templateDesc,
                MovimentacaoDescOriginal = templateDesc,
                MovimentacaoValor = -Math.Abs(valorMensal),
                MovimentacaoValorImport = Math.Abs(valorMensal),
                ContaId = contaOrigemId, // CRÍTICO: ContaId NÃO-NULL determina se afeta patrimônio
                MovimentacaoConta = contaOrigem?.ContaDes ?? string.Empty,
                MovimentacaoCategoria = "Transferência",
                MovimentacaoSubcategoria = string.Empty,
                MovimentacaoDespfixa = true,
                MovimentacaoDataFinalDespFixa = dataFim,
                MovimentacaoTag = "TRANSFERENCIA", // exclui do dashboard
                MovimentacaoTrfContaOrigemId = contaDestinoId,
                MovimentacaoPosicao = "A",
                MovimentacaoObs = tag,
                MovimentacaoParcTot = 1,
                MovimentacaoParcatual = 1,
                MovimentacaoOrigemId = 0m,
                MovimentacaoPagtoCart = 0,
                MovimentacaoImpId = string.Empty,
                MovimentacaoDataGasto = templateData,
                MovimentacaoDataPagto = new DateTime(1753, 1, 1), // template recorrente: data sentinela de pagamento
                MovimentacaoDataOriginal = templateData,
                SyncId = Guid.NewGuid(),
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };
            context.Movimentacaos.Add(template);
            // The template is saved first so that its id exists before being linked to the meta.
            // This uses two separate saves, not one transaction.
            await context.SaveChangesAsync();

            var metaNew = await context.Metas.FirstOrDefaultAsync(m => m.MetaId == metaId && m.UsuarioId == usuarioId);
            // A missing meta is ignored. The template is still kept, just without a link.
            if (metaNew != null)
                metaNew.MetaDespFixaTemplateId = template.MovimentacaoId;
            await context.SaveChangesAsync();
        }

        /// <summary>
        /// Desativa o template de transferência quando meta é concluída ou arquivada.
        /// </summary>
        public static async Task DeactivateLinkedTransferTemplate(
            AlvaVanContext context,
            short usuarioId,
            int metaId)
        {
            var tag = $"META-{metaId}";

            // Same whole-token match as above, so "META-1" leaves the template of "META-12" alone.
            var templates = (await context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId
                    && m.MovimentacaoDespfixa == true
                    && m.MovimentacaoTag == "TRANSFERENCIA"
                    && m.MovimentacaoObs != null
                    && m.MovimentacaoObs.Contains(tag)
                    && !m.IsDeleted)
                .ToListAsync())
                .Where(m => TemMarcaDaMeta(m.MovimentacaoObs!, tag))
                .ToList();

            foreach (var t in templates)
            {
                // This is a soft delete. The meta's MetaDespFixaTemplateId still points to the
                // row.
                t.IsDeleted = true;
            }

            if (templates.Any())
                await context.SaveChangesAsync();
        }
    }
}
