using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers
{
    public partial class MovimentacoesController : ControllerBase
    {
        // ============ DESPESAS FIXAS ============

#if OUTRO_MODELO // escrito para outro modelo (MovimentacaoFixas, MovimentacaoSituacao/BaixadoPor/BaixadoEm, FixedExpenseProjectionService.TryDecodeVirtualId/ReProjectFromAsync); fica fora do build; a Web dá baixa por Confirmar
        /// <summary>
        /// Dá baixa (Situacao = 2) em uma movimentação. Se o id for de uma despesa fixa
        /// virtual, materializa a despesa antes e dispara reprojeção das ocorrências seguintes.
        /// </summary>
        [HttpPatch("Baixar/{movimentacaoId}")]
        public async Task<IActionResult> BaixarMovimentacao(decimal movimentacaoId)
        {
            // The date is taken in Brasília time and truncated to midnight, because it is also the
            // key of the preserve dictionary below and has to equal the occurrence date the
            // reprojection produces for today.
            var dataPag = NorsaRo.API.Helpers.TimeZoneHelper.GetBrasiliaTime().Date;
            var usuarioId = User.GetUsuarioId();
            if (usuarioId <= 0) return Unauthorized();

            var projSvc = new FixedExpenseProjectionService(_context);

            try
            {
                Movimentacao movimentacao;
                // A null result means the id is a real row key. A non-null result carries the
                // template id and the occurrence date of a projected entry that has no row yet.
                var virtualId = projSvc.TryDecodeVirtualId(movimentacaoId);

                if (virtualId == null)
                {
                    // Pode ja estar materializada (ex.: instancia do dia, ou criacao de template fixa sem origem)
                    movimentacao = await _context.Movimentacaos.FirstOrDefaultAsync(m =>
                        m.MovimentacaoId == movimentacaoId && (!m.IsDeleted || m.IsDeleted == null));

                    if (movimentacao == null)
                        return NotFound($"Movimentacao {movimentacaoId} nao encontrada");
                    if (!AccessScope.CanAccessUserData(usuarioId, movimentacao.UsuarioId))
                        return Forbid();

                    // Verifica origem: se a Movimentacao tem MovimentacaoOrigemId, a regra
                    // original deve pertencer ao mesmo usuario (defesa em profundidade).
                    if (movimentacao.MovimentacaoOrigemId != null)
                    {
                        var regra = await _context.MovimentacaoFixas
                            .Where(r => r.MovimentacaoFixaId == movimentacao.MovimentacaoOrigemId
                                        && r.MovimentacaoFixaIsDeleted != true)
                            .FirstOrDefaultAsync();
                        if (regra == null) return NotFound("Despesa fixa de origem nao encontrada");
                        if (!AccessScope.CanAccessUserData(usuarioId, regra.UsuarioId)) return Forbid();
                    }

                    movimentacao.Situacao = 2;
                    movimentacao.MovimentacaoDataPagamento = dataPag;
                    movimentacao.MovimentacaoBaixadoPor = (short)usuarioId;
                    movimentacao.MovimentacaoBaixadoEm = NorsaRo.API.Helpers.TimeZoneHelper.GetBrasiliaTime();
                    _context.Update(movimentacao);
                    await _context.SaveChangesWithDuplicateCheckAsync(usuarioId);

                    // With no origin rule, the entry's own id is used as the rule id. If no rule
                    // matches it, the entry's owner is used as the destination user for the
                    // reprojection.
                    var principalId = movimentacao.MovimentacaoOrigemId ?? movimentacao.MovimentacaoId;
                    var principalRule = await _context.MovimentacaoFixas
                        .AsNoTracking()
                        .Where(r => r.MovimentacaoFixaId == principalId)
                        .Select(r => new { r.UsuarioId })
                        .FirstOrDefaultAsync();
                    var ownerForReproject = principalRule?.UsuarioId ?? movimentacao.UsuarioId;

                    // Reprojection starts at the payment date. The preserve action reapplies the
                    // paid state to the occurrence on that date, so regenerating the series keeps
                    // it paid.
                    await projSvc.ReProjectFromAsync(
                        principalId,
                        destinationRenderedUserId: ownerForReproject,
                        executedByUserId: movimentacao.UsuarioId,
                        fromDate: dataPag,
                        preserve: new Dictionary<DateTime, Action<Movimentacao>>
                        {
                            [dataPag] = m =>
                            {
                                m.MovimentacaoSituacao = 2;
                                m.MovimentacaoDataPagamento = dataPag;
                                m.Situacao = 2;
                            }
                        });
                }
                else
                {
                    // Virtual root (originalId) ou virtual splice: materializa primeiro,
                    // garantindo que SUA data de competência sobreviva na Movimentacao.
                    var (originalId, materializedDate) = virtualId.Value;
                    // allowUpdate lets an already materialized occurrence be returned and changed
                    // instead of rejected.
                    var mat = await projSvc.MaterializeVirtualAsync(
                        originalId, materializedDate, (short)usuarioId, allowUpdate: true);

                    // A freshly created row and an occurrence that already existed both go on to be
                    // paid. A null result ends the request with 400 after materialization has run.
                    if (mat.Movimentacao == null)
                        return BadRequest("Despesa virtual materializada nao pode ser marcada como virtual apos baixa");

                    movimentacao = mat.Movimentacao;
                    movimentacao.Situacao = 2;
                    movimentacao.MovimentacaoDataPagamento = dataPag;
                    movimentacao.MovimentacaoBaixadoPor = (short)usuarioId;
                    movimentacao.MovimentacaoBaixadoEm = NorsaRo.API.Helpers.TimeZoneHelper.GetBrasiliaTime();
                    // This save uses plain SaveChangesAsync, unlike the first branch, so the
                    // duplicate check is not applied here.
                    await _context.SaveChangesAsync();

                    // Reprojection starts at the occurrence's own competence date, not the payment
                    // date, and passes 0 as the destination user. The preserved entry keeps its
                    // competence date and gets today as its payment date.
                    await projSvc.ReProjectFromAsync(
                        mat.TemplateId,
                        destinationRenderedUserId: 0,
                        executedByUserId: movimentacao.UsuarioId,
                        fromDate: materializedDate,
                        preserve: new Dictionary<DateTime, Action<Movimentacao>>
                        {
                            [materializedDate] = m =>
                            {
                                m.MovimentacaoSituacao = 2; // mantém competência e data de pagamento
                                m.MovimentacaoDataPagamento = dataPag;
                                m.Situacao = 2;
                            }
                        });
                }

                return Ok(projSvc.ToResponse(movimentacao));
            }
            catch (BusinessException ex)
            {
                // Business errors keep their own HTTP status, and the body is "Code: Message".
                return StatusCode((int)ex.StatusCode, $"{ex.Code}: {ex.Message}");
            }
        }
#endif

        /// <summary>
        /// Confirma (dá baixa em) uma movimentação pendente: MovimentacaoPosicao "A" passa a "C"
        /// (efetivada, entra no saldo) com a data de pagamento de hoje.
        /// </summary>
        [HttpPost("Confirmar/{id}")]
        public async Task<IActionResult> ConfirmarMovimentacao(decimal id)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId <= 0) return Unauthorized();

            // Ids are per owner, so the lookup is scoped to the caller's own rows.
            var movimentacao = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && m.MovimentacaoId == id && !m.IsDeleted);

            if (movimentacao == null)
                return NotFound();

            // Only a pending entry changes. "C" and "M" already count in the balance and are
            // saved unchanged.
            var posicao = movimentacao.MovimentacaoPosicao?.Trim().ToUpper();
            if (posicao != "C" && posicao != "M")
            {
                movimentacao.MovimentacaoPosicao = "C";
                movimentacao.MovimentacaoDataPagto = DateTimeHelper.Today;
                movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }

            await _context.SaveChangesAsync();

            return Ok(new { movimentacao.MovimentacaoId, movimentacao.MovimentacaoPosicao });
        }

        /// <summary>
        /// Reabre uma movimentação efetivada (MovimentacaoPosicao "C").
        /// Use isso quando o pagamento for desfeito.
        /// </summary>
        [HttpPost("Reabrir/{id}")]
        public async Task<IActionResult> ReabrirMovimentacao(decimal id)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId <= 0) return Unauthorized();

            var movimentacao = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && m.MovimentacaoId == id && !m.IsDeleted);

            if (movimentacao == null)
                return NotFound();

            // Reopening always returns to "A" (pending), whatever the previous state. The payment
            // date goes back to 1753-01-01, the model's "not paid" value, so no entry keeps a
            // payment date while pending.
            movimentacao.MovimentacaoPosicao = "A";
            movimentacao.MovimentacaoDataPagto = new DateTime(1753, 1, 1);
            movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            await _context.SaveChangesAsync();

            return Ok(new { movimentacao.MovimentacaoId, movimentacao.MovimentacaoPosicao });
        }

        /// <summary>
        /// Matches on owner and id only. Soft-deleted rows still count as existing.
        /// </summary>
        private bool MovimentacaoExists(short usuarioId, decimal movimentacaoId)
        {
            return _context.Movimentacaos.Any(e => e.UsuarioId == usuarioId && e.MovimentacaoId == movimentacaoId);
        }

        /// <summary>
        /// Normaliza descrição para criar um padrão genérico
        /// </summary>
        private string NormalizeDescription(string description)
        {
            // Null, empty or whitespace input comes back unchanged, so the result may be null.
            if (string.IsNullOrWhiteSpace(description))
                return description;

            string normalized = description.ToUpper().Trim();

            // 1. Remover prefixos comuns de instituições financeiras
            var prefixes = new[]
            {
                "PAY ", "PIX TRANSF ", "PIX ", "PAG BOLETO ", "PAG ", 
                "PAGAMENTO ", "SISPAG ", "TED ", "DOC ", "TRANSF ", "TRANSFERENCIA "
            };

            // Only the first matching prefix is removed. Longer prefixes come before their shorter
            // starts ("PIX TRANSF " before "PIX ", "PAG BOLETO " before "PAG "). Otherwise "PIX
            // TRANSF LOJA" would keep "TRANSF".
            foreach (var prefix in prefixes)
            {
                if (normalized.StartsWith(prefix))
                {
                    normalized = normalized.Substring(prefix.Length);
                    break;
                }
            }

            // 2. Remover padrões de parcelas (EXPANDIDO: PARCELA 01/48, 1/48, PARC 01/48, etc)
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\b\d{1,2}\s*/?\s*\d{1,2}\b", "");
            // The previous pattern has an optional slash, so it also removes "01/48", "1 48" and
            // any standalone one- to four-digit number. Example: "PIX LOJA X 03/10" becomes "LOJA
            // X".
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\bPARC\s*\d{1,2}\b", "");
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\bPARCELA\s*\d{1,2}\b", "");

            // 3. Remover números de documentos no final (ex: "DAU 22 000/002" -> "DAU")
            // Isso cobre casos como: "LOJAS AMERIC      000022 000/006"
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+\d+\s*$", "");

            // 4. Limpar espaços múltiplos
            normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+", " ");

            // Worked example: "PAG BOLETO LOJAS AMERIC   000022 000/006" loses its prefix and
            // "00/00", then the trailing "000022", giving "LOJAS AMERIC".
            return normalized.Trim();
        }

        /// <summary>
        /// Aprende de uma transação categorizada (apenas quando há edição manual)
        /// </summary>
        private async Task LearnFromTransactionAsync(short usuarioId, string? descricao, short? categoriaId, short? subcategoriaId)
        {
            // Learning needs both a description and a category. The subcategory may be null.
            if (string.IsNullOrEmpty(descricao) || categoriaId == null)
                return;

            try
            {
                // Patterns are stored in normalized form, so rules match across installments and
                // bank prefixes of the same merchant.
                var normalized = NormalizeDescription(descricao);
                
                // Ignorar descrições muito curtas
                if (normalized.Length < 4)
                {
                    _logger.LogInformation("Ignorando aprendizado - descrição muito curta");
                    return;
                }

                // Verificar se já existe regra para esse padrão + categoria + subcategoria
                var existingRule = await _context.CategorizacaoRegras
                    .FirstOrDefaultAsync(r => r.UsuarioId == usuarioId && 
                                             r.Padrao == normalized && 
                                             r.CategoriaId == categoriaId.Value &&
                                             r.SubcategoriaId == subcategoriaId);

                if (existingRule != null)
                {
                    // Reforçar regra existente
                    existingRule.Confianca = Math.Min(100m, existingRule.Confianca + 5);
                    existingRule.TotalAplicacoes++;
                    // Timestamps use a fixed UTC-3 offset, not the time zone helper used elsewhere
                    // in this controller.
                    existingRule.UltimaAplicacao = DateTime.UtcNow.AddHours(-3);
                    existingRule.DataAtualizacao = DateTime.UtcNow.AddHours(-3);

                    _logger.LogInformation("✅ Regra reforçada");
                }
                else
                {
                    // Criar nova regra
                    var newRule = new CategorizacaoRegra
                    {
                        UsuarioId = usuarioId,
                        Padrao = normalized,
                        TipoPadrao = "KEYWORD",
                        CategoriaId = categoriaId.Value,
                        SubcategoriaId = subcategoriaId,
                        Confianca = 50m,
                        Ativo = true,
                        Prioridade = 0,
                        TotalAplicacoes = 1,
                        UltimaAplicacao = DateTime.UtcNow.AddHours(-3)
                    };

                    _context.CategorizacaoRegras.Add(newRule);

                    _logger.LogInformation("🆕 Nova regra criada");
                }

                // This save commits whatever else is pending in the shared context too.
                await _context.SaveChangesAsync();
            }
            catch (Exception)
            {
                // Não falhar a edição por causa do aprendizado
                _logger.LogError("❌ Erro ao aprender com transação");
            }
        }

        // ============ RELATED ============

        /// <summary>
        /// Obtém movimentações relacionadas (mesmo agrupamento: a movimentação-mãe e as que
        /// apontam para ela por MovimentacaoOrigemId, como parcelas e ocorrências de despesa fixa)
        /// </summary>
        /// <param name="id">ID da movimentação</param>
        [HttpGet("Related/{id}")]
        public async Task<ActionResult<List<MovimentacaoResponseDTO>>> GetRelated(decimal id)
        {
            var usuarioId = GetUsuarioId();
            if (usuarioId <= 0) return Unauthorized();

            // Visibility is decided per (owner, account) pair from the user's own and shared
            // accounts, not by ownership alone.
            var accessibleSet = (await _sharedResolver.GetAccessibleAccountsAsync(usuarioId))
                .Select(s => (s.OwnerUsuarioId, s.ContaId))
                .ToHashSet();
            // Kept as a local function over the in-memory set. EF cannot translate it, so
            // filtering happens after the query.
            bool CanSee(short ownerId, short contaId) => accessibleSet.Contains((ownerId, contaId));

            // Ids are per owner: the caller's own row comes first, then one of a shared account.
            var ownerIds = accessibleSet.Select(s => s.OwnerUsuarioId).Append(usuarioId).Distinct().ToList();
            var baseMovimentacao = (await _context.Movimentacaos
                .AsNoTracking()
                .Where(m => ownerIds.Contains(m.UsuarioId) && m.MovimentacaoId == id && !m.IsDeleted)
                .ToListAsync())
                .OrderBy(m => m.UsuarioId == usuarioId ? 0 : 1)
                .FirstOrDefault(m => m.UsuarioId == usuarioId || CanSee(m.UsuarioId, m.ContaId ?? 0));

            if (baseMovimentacao == null)
            {
                return NotFound($"Movimentação {id} não encontrada");
            }

            // The group key is the mother entry: the origin when the entry points to one, else the
            // fixed-expense template of a month launched from it, otherwise the entry itself.
            var grupoId = baseMovimentacao.MovimentacaoOrigemId > 0 ? baseMovimentacao.MovimentacaoOrigemId
                : baseMovimentacao.MovimentacaoOrigemTemplateId > 0 ? baseMovimentacao.MovimentacaoOrigemTemplateId.Value : baseMovimentacao.MovimentacaoId;

            // Related entries must share the owner, the account and the group of the base entry.
            // The base entry itself is included.
            var relatedMovimentacoes = await _context.Movimentacaos
                .AsNoTracking()
                .Where(m => m.UsuarioId == baseMovimentacao.UsuarioId && m.ContaId == baseMovimentacao.ContaId
                            && (m.MovimentacaoId == grupoId || m.MovimentacaoOrigemId == grupoId || m.MovimentacaoOrigemTemplateId == grupoId) && !m.IsDeleted)
                .Select(m => new
                {
                    m.MovimentacaoId,
                    m.UsuarioId,
                    m.ContaId,
                    m.CategoriaId,
                    m.MovimentacaoData,
                    m.MovimentacaoDesc,
                    m.MovimentacaoValor,
                    m.MovimentacaoPosicao,
                    m.MovimentacaoObs,
                    m.MovimentacaoTag,
                    m.MovimentacaoTrfContaOrigemId,
                    m.MovimentacaoParcTot,
                    m.MovimentacaoParcatual,
                    m.MovimentacaoDespfixa,
                    m.MovimentacaoOrigemId,
                    m.MovimentacaoFaturaMesano,
                    Conta = m.Conta != null ? new { m.Conta.ContaDes } : null,
                    Categoria = m.Categoria != null ? new { m.Categoria.CategoriaDes } : null,
                    Subcategoria = m.SubCategoria != null ? new { m.SubCategoria.SubcategoriaDes } : null,
                    m.MovimentacaoAnexo,
                    m.MovimentacaoDataPagto
                })
                .OrderBy(m => m.MovimentacaoData)
                .ToListAsync();

            // An entry alone in its group has no grouping.
            if (relatedMovimentacoes.Count <= 1)
            {
                return NotFound($"Movimentação {id} não possui agrupamento");
            }

            var responses = relatedMovimentacoes.Select(m => new MovimentacaoResponseDTO
                {
                    MovimentacaoId = m.MovimentacaoId,
                    UsuarioId = m.UsuarioId,
                    ContaId = m.ContaId,
                    CategoriaId = m.CategoriaId,
                    MovimentacaoData = m.MovimentacaoData,
                    MovimentacaoDesc = m.MovimentacaoDesc,
                    MovimentacaoValor = m.MovimentacaoValor,
                    MovimentacaoPosicao = m.MovimentacaoPosicao,
                    MovimentacaoStatus = true,
                    MovimentacaoObs = m.MovimentacaoObs,
                    MovimentacaoTag = m.MovimentacaoTag,
                    MovimentacaoConta = m.Conta?.ContaDes,
                    MovimentacaoCategoria = m.Categoria?.CategoriaDes,
                    MovimentacaoSubcategoria = m.Subcategoria?.SubcategoriaDes,
                    MovimentacaoTrfContaOrigemId = (short?)(short)m.MovimentacaoTrfContaOrigemId,
                    MovimentacaoParcTot = m.MovimentacaoParcTot,
                    MovimentacaoParcatual = m.MovimentacaoParcatual,
                    MovimentacaoDespfixa = m.MovimentacaoDespfixa,
                    MovimentacaoOrigemId = m.MovimentacaoOrigemId,
                    MovimentacaoFaturaMesano = m.MovimentacaoFaturaMesano,
                    MovimentacaoDataPagto = m.MovimentacaoDataPagto,
                    MovimentacaoAnexo = m.MovimentacaoAnexo
                })
                .ToList();

            return responses;
        }

        /// <summary>
        /// Gera o hash de identificação de uma transação
        /// </summary>
        private string GenerateTransactionHash(DateTime date, decimal amount, string description, short accountId)
            => TransactionHashHelper.Generate(date, amount, description, accountId);

        /// <summary>
        /// Delega ao helper puro FaturaRules.CalcularFaturaMesAno.
        /// Mantido como método para não quebrar os demais pontos do controller.
        /// </summary>
        private int? CalculateFaturaIfCredit(Models.Conta conta, DateTime dataMovimentacao)
            => NorsaRo.API.Services.FaturaRules.CalcularFaturaMesAno(conta, dataMovimentacao);

        /// <summary>
        /// Período da fatura (AAAAMM): do dia seguinte ao fechamento do mês anterior
        /// até o dia de fechamento do mês informado.
        /// </summary>
        private (DateTime Inicio, DateTime Fim) GetPeriodoFatura(int mesAno, int diaFechamento)
        {
            // mesAno is YYYYMM. 202403 gives year 2024 and month 3.
            int ano = mesAno / 100;
            int mes = mesAno % 100;
            // The closing day is clamped to the month length. Closing day 30 in 202302 gives Feb
            // 28.
            int diaFim = Math.Min(diaFechamento, DateTime.DaysInMonth(ano, mes));

            var fim = new DateTime(ano, mes, diaFim, 23, 59, 59);
            // The start is the day after the same closing day one month earlier. AddMonths clamps
            // as well: for 202403 with closing 31, the end is Mar 31 23:59:59, minus one month is
            // Feb 29, and the start is Mar 1. With closing 10, the period is Feb 11 to Mar 10.
            var inicio = fim.AddMonths(-1).AddDays(1);
            // The start is reset to midnight. The end keeps 23:59:59, so both boundary days are
            // fully included.
            inicio = new DateTime(inicio.Year, inicio.Month, inicio.Day, 0, 0, 0);

            return (inicio, fim);
        }

        /// <summary>
        /// Soma despesas fixas mensais VIRTUAIS (não materializadas na tabela Movimentacaos)
        /// que caem dentro do período da fatura dada. Usado para exibir no campo "valor"
        /// do resumo da fatura o que é projetado mensalmente, antes de a despesa virar Movimentacao real.
        /// </summary>
        private async Task<decimal> SumVirtualFixedExpensesForInvoice(short usuarioId, short contaId, int mesAno, int fechamento)
        {
            // The period comes from FaturaRules.GetPeriodo, not the local GetPeriodoFatura.
            var (inicioPeriodo, fimPeriodo) = NorsaRo.API.Services.FaturaRules.GetPeriodo(mesAno, fechamento);
            var projection = new FixedExpenseProjectionService(_context);
            var templates = await projection.GetTemplatesForFaturaPeriodAsync(usuarioId, contaId, inicioPeriodo, fimPeriodo);
            // Each returned template adds its default value once. An empty result sums to 0.
            return templates.Sum(t => t.ValorDefault);
        }

        // ============ ANEXO ============

    }
}
