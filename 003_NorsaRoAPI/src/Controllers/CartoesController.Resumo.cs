/*
 * Builds a per-card billing summary for credit accounts (ContaTipo "R") that the caller owns or
 * that are shared with them. It gathers those accounts, then for each works out the current bill
 * month from the card's closing day and collects bill months with activity from the last twelve
 * months. It splits those months into pending and future, drops pending months already paid, and
 * totals the rest through SumFaturaLiveAsync. Each card becomes one CartaoResumoDTO focused on its
 * oldest unpaid month.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers
{
    public partial class CartoesController : ControllerBase
    {
        /// <summary>
        /// Both routes hit the same action, so either path returns the same summary list.
        /// </summary>
        [HttpGet("dashboard")]
        [HttpGet("Resumo")]
        public async Task<ActionResult<List<CartaoResumoDTO>>> GetDashboard()
        {
            // This id selects the caller's own accounts and is passed to the shared-access
            // resolver.
            var userIdToken = GetUsuarioId();

            // 1. Pega lista de contas: próprias + acessíveis (compartilhadas)
            var ownContas = await _context.Conta
                .Include(c => c.Banco)
                .Where(c => c.UsuarioId == userIdToken && c.ContaTipo == "R" && !c.IsDeleted)
                .OrderBy(c => c.ContaId)
                .ToListAsync();

            // Each entry carries the account, the user id whose records hold its movements
            // (cardOwner), whether it is shared, and a display owner name and role.
            var accessibleList = new List<(Conta conta, short cardOwner, bool isShared, string ownerNome, string? role)>();
            // Own cards use the caller's id as cardOwner, the label "Eu" and no role.
            foreach (var c in ownContas) accessibleList.Add((c, c.UsuarioId, false, "Eu", null));

            foreach (var shared in await _sharedResolver.GetSharedWithMeAsync(userIdToken))
            {
                // The account is re-read by both id and owner and must still be an undeleted "R"
                // account; otherwise the shared entry is silently left out.
                var c = await _context.Conta.Include(x => x.Banco)
                    .FirstOrDefaultAsync(x => x.ContaId == shared.ContaId
                                           && x.UsuarioId == shared.OwnerUsuarioId
                                           && x.ContaTipo == "R"
                                           && !x.IsDeleted);
                if (c != null) accessibleList.Add((c, shared.OwnerUsuarioId, true, shared.OwnerNome, shared.Role.ToString()));
            }

            var dashboards = new List<CartaoResumoDTO>();
            var hoje = DateTimeHelper.Now; // local

            foreach (var (c, cardOwner, isShared, ownerNome, role) in accessibleList)
            {
                // Lógica de fechamento configurável por cartão:
                // O dia do mês <= fechamento usa o mês atual; > usa o próximo.
                // Ex: fechamento dia 10 — dia 11/03 → fatura de abril; dia 10/03 → fatura de março.
                int fechamentoNorm = FaturaRules.NormalizarFechamento(c.ContaFechamentofatura);
                // AddMonths handles the year rollover: closing day 25 and today 28/12/2024 gives
                // 28/01/2025, so mesAnoBio is 202501.
                DateTime dataCompra = hoje;
                if (hoje.Day > fechamentoNorm) dataCompra = hoje.AddMonths(1);
                
                // Bill months are encoded as yyyymm integers throughout, so plain integer
                // comparison orders them chronologically.
                int mesAnoBio = (dataCompra.Year * 100) + dataCompra.Month;
                // Movements are filtered by their transaction date, while credit records are
                // filtered by their yyyymm bill month against this same cutoff.
                DateTime dozeMesesAtras = hoje.AddMonths(-12);

                // 1. Pega meses distintos com movimentação (últimos 12 meses)
                var mAnosComMovimentacao = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == cardOwner && !m.IsDeleted && m.ContaId == c.ContaId && m.MovimentacaoData >= dozeMesesAtras)
                    .Select(m => m.MovimentacaoFaturaMesano ?? 0)
                    .Distinct()
                    .ToListAsync();

                // 1b. Pega meses que têm CartaoCredito (parcelamentos, futuros)
                var mAnosComCC = await _context.ContaCreditos
                    .Where(cc => cc.CcusuarioId == cardOwner && cc.CccontaId == c.ContaId && cc.Ccmesano >= (dozeMesesAtras.Year * 100 + dozeMesesAtras.Month))
                    .Select(cc => cc.Ccmesano)
                    .ToListAsync();

                // 2. Unir ambos os conjuntos e adicionar o mês atual sempre
                var sorted = mAnosComMovimentacao
                    .Union(mAnosComCC)
                    .Union(new[] { mesAnoBio })
                    .Where(m => m > 0)
                    .Distinct()
                    .OrderBy(m => m)
                    .ToList();


                // 3. Dividir em pendentes (<= mesAnoBio, com a fatura atual) e futuros (> mesAnoBio)
                var mAnosPendentes = sorted.Where(m => m <= mesAnoBio).ToList();
                // mesAnoBio is always in sorted, so it lands in the pending list unless it is
                // later found paid.
                var mAnosFuturos = sorted.Where(m => m > mesAnoBio).ToList();


                // 4. Meses cuja fatura já tem pagamento registrado
                var mAnosPagamentos = await _context.Movimentacaos
                    .Where(m => m.UsuarioId == cardOwner && !m.IsDeleted &&
                                  m.ContaId == c.ContaId && m.MovimentacaoValor > 0 && m.MovimentacaoFaturaMesano.HasValue)
                    .Where(FaturaRules.EhPagamentoDeFatura)
                    .Select(m => m.MovimentacaoFaturaMesano!.Value)
                    .Distinct()
                    .ToListAsync();
                    
                // A month counts as paid if it has a payment movement, or if its credit record has
                // Ccstatus set, as checked below.
                var movsPagoSet = mAnosPagamentos;
                decimal totalPendentes = 0;
                int? dataPaginaPendentes = null;

                var pendentesFaturas = new List<FaturaResumoDTO>();

                // Months run in ascending order, so the first unpaid one reached is the oldest.
                foreach (var mAno in mAnosPendentes)
                {
                    // One query per pending month; a missing record alone does not mean the month
                    // is paid.
                    var c_credito = await _context.ContaCreditos.FirstOrDefaultAsync(cc => cc.CcusuarioId == cardOwner && cc.CccontaId == c.ContaId && cc.Ccmesano == mAno);
                    if ((c_credito != null && c_credito.Ccstatus) || movsPagoSet.Contains(mAno))
                    {
                        // Paid months are excluded both from the list and from totalPendentes.
                        continue; // Já paga, pula para a próxima
                    }

                    // The oldest unpaid month becomes the card's focused page (mesAnoFocus below).
                    if (dataPaginaPendentes == null)
                    {
                        dataPaginaPendentes = mAno;
                    }

                    // Every unpaid past or current month is summed into totalPendentes, which later becomes
                    // ValorFaturaAtual, not just the focused month.
                    decimal valorFatura = await SumFaturaLiveAsync(cardOwner, c.ContaId, mAno, fechamentoNorm, true);

                    // Parse do mês/ano para calcular o vencimento desta fatura
                    int anoParsueado = mAno % 100;
                    // With mAno = 202404, anoParsueado is 4 (used for the month name) and
                    // mesParseado is 2024 (shown after the slash).
                    int mesParseado = mAno / 100;
                    // Cards without a configured due day fall back to day 5.
                    int diaVencSug = c.ContaVencimentoFatura ?? 5;
                    var dataVencimentoPagtoFatura = FaturaRules.CalcularPrevisaoVencimento(mAno, diaVencSug, fechamentoNorm);

                    // Fatura passada que NÃO foi paga nem tem CardCredito
                    string currentStatus = "Aberta";
                    // A past unpaid month is "Atrasada" once today's date is after its due date,
                    // otherwise "Fechada"; the current month stays "Aberta".
                    if (mAno < mesAnoBio)
                    {
                        if (hoje.Date > dataVencimentoPagtoFatura.Date)
                            currentStatus = "Atrasada";
                        else
                            currentStatus = "Fechada";
                    }
                    else if (mAno == mesAnoBio)
                    {
                        currentStatus = "Aberta";
                    }
                    else
                    {
                        currentStatus = "Futura";
                    }

                    // GetAbbreviatedMonthName takes a 1 to 12 month number and returns the pt-BR
                    // abbreviation.
                    string mName = new System.Globalization.CultureInfo("pt-BR")
                        .DateTimeFormat.GetAbbreviatedMonthName(anoParsueado);
                    // The first letter is upper-cased so labels read like "Abr/2024".
                    mName = char.ToUpper(mName[0]) + mName.Substring(1);
                        
                    var fPendente = new FaturaResumoDTO {
                        MesAno = mAno,
                        MesAnoFmt = $"{mName}/{mesParseado}",
                        ValorTotal = valorFatura,
                        Status = currentStatus,
                        IsAtual = (mAno == mesAnoBio)
                    };
                    
                    // Pending months are listed even when their value is zero, unlike future
                    // months.
                    pendentesFaturas.Add(fPendente);
                    totalPendentes += valorFatura;
                }

                // 5. Coleta todas as faturas FUTURAS (independente de pendentes), se existirem
                decimal totalFuturas = 0;
                var faturasFuturas = new List<FaturaResumoDTO>();
                var culture = new System.Globalization.CultureInfo("pt-BR");

                foreach (var mAnoFut in mAnosFuturos)
                {
                    // The last argument is false here, while the pending loop passes true.
                    decimal valorFutura = await SumFaturaLiveAsync(cardOwner, c.ContaId, mAnoFut, fechamentoNorm, false);
                    // Future months whose live sum is zero are neither listed nor added to
                    // totalFuturas.
                    if (valorFutura != 0)
                    {
                        int futMes = mAnoFut % 100;
                        int futAno = mAnoFut / 100;
                        string mName = culture.DateTimeFormat.GetAbbreviatedMonthName(futMes);
                        mName = char.ToUpper(mName[0]) + mName.Substring(1);
                        
                        faturasFuturas.Add(new FaturaResumoDTO {
                            MesAno = mAnoFut,
                            MesAnoFmt = $"{mName}/{futAno}",
                            ValorTotal = valorFutura,
                            Status = "Futura",
                            IsAtual = false
                        });
                        totalFuturas += valorFutura;
                    }
                }

                // 6. Processa o mês ativo pedido como página atual do frontend (dataPaginaPendentes)
                int mesAnoFocus = dataPaginaPendentes ?? mesAnoBio;

                int diaVenc_f = c.ContaVencimentoFatura ?? 5;
                // The due date shown on the card belongs to the focused month, while the value
                // shown is the sum of all unpaid months.
                var dataVencimento_f = FaturaRules.CalcularPrevisaoVencimento(mesAnoFocus, diaVenc_f, fechamentoNorm);

                // 7. Determina o status da fatura ativa exibida no cartão
                string statusFatura_f = "Aberta";
                // This repeats the per-month status rule for the focused month only.
                if (mesAnoFocus < mesAnoBio)
                {
                    if (hoje.Date > dataVencimento_f.Date)
                        statusFatura_f = "Atrasada";
                    else
                        statusFatura_f = "Fechada";
                }
                else if (mesAnoFocus == mesAnoBio)
                {
                    statusFatura_f = "Aberta";
                }

                // ValorCompromissoLimite adds pending (current bill included) and future totals.
                // OwnerUsuarioId is 0 for own cards so clients can tell them from shared ones.
                dashboards.Add(new CartaoResumoDTO
                {
                    ContaId = c.ContaId,
                    Nome = c.ContaDes,
                    IconeBase64 = c.Banco?.BancoIconeGxi,
                    MesAnoAtual = mesAnoFocus,
                    ValorFaturaAtual = totalPendentes,
                    StatusFaturaAtual = statusFatura_f,
                    DataVencimento = dataVencimento_f,
                    FaturasPendentes = pendentesFaturas,
                    ValorFaturasFuturas = totalFuturas,
                    ValorCompromissoLimite = totalPendentes + totalFuturas,
                    FaturasFuturas = faturasFuturas,
                    IsShared = isShared,
                    OwnerUsuarioId = isShared ? cardOwner : (short)0,
                    OwnerNome = ownerNome,
                    Role = role
                });
            }

            // An empty list is returned when the caller has no own or shared credit accounts.
            return dashboards;
        }
    }
}
