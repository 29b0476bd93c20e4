/*
 * Keeps a user's alerts and their single alert-settings row, and generates alerts from the user's
 * movements, budget plans and accounts. Every read and update of alerts goes through DoUsuario, so
 * it only sees the given user's alerts that are not soft-deleted. Each check loads the settings
 * first, returns 0 when its kind is switched off, queries candidates, and passes each one through
 * AlertarUmaVezAoDiaAsync. That method calls CriarEEnviarAlertaAsync, which saves the row and then
 * sends a push only when the user's push channel is on. Counts returned by the checks are numbers
 * of alerts actually created.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Alertas do usuário (AlertaUsuario) e suas preferências (ConfiguracaoAlerta, uma linha por
    /// usuário, criada com os padrões na primeira leitura). Criar um alerta grava a linha e, com o
    /// canal push ligado, envia a notificação (OneSignal). As verificações geram alertas de
    /// vencimento, orçamento, saldo baixo e fatura, no máximo um por assunto e dia.
    /// </summary>
    public class AlertaService : IAlertaService
    {
        private readonly AlvaVanContext _context;
        private readonly IOneSignalService _push;
        private readonly ILogger<AlertaService> _logger;

        public AlertaService(AlvaVanContext context, IOneSignalService push, ILogger<AlertaService> logger)
        {
            _context = context;
            _push = push;
            _logger = logger;
        }

        /// <summary>
        /// UpdatedAt stamps are Unix epoch milliseconds in UTC, unlike the AlertaData and read-date
        /// columns, which take DateTimeHelper.Now.
        /// </summary>
        private static long Agora() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// Base query for every alert lookup. It filters by owner, so an alertaId that belongs to
        /// another user behaves exactly like a missing one.
        /// </summary>
        private IQueryable<AlertaUsuario> DoUsuario(short usuarioId) =>
            _context.AlertaUsuarios.Where(a => a.UsuarioId == usuarioId && !a.IsDeleted);

        /// <summary>
        /// Returns true only when the save and, if enabled, the push both complete. An exception
        /// from the push after the row was saved still returns false, and the row stays saved.
        /// </summary>
        public async Task<bool> CriarEEnviarAlertaAsync(int usuarioId, string tipo, string titulo, string mensagem, Dictionary<string, string>? dados = null)
        {
            try
            {
                var alerta = new AlertaUsuario
                {
                    UsuarioId = (short)usuarioId,
                    AlertaTipo = tipo,
                    AlertaTitulo = titulo,
                    AlertaMensagem = mensagem,
                    AlertaData = DateTimeHelper.Now,
                    SyncId = Guid.NewGuid(),
                    UpdatedAt = Agora(),
                };
                // Optional links to a movement, account, category or plan. A missing key or a
                // value that does not parse is ignored without error. The movement id is parsed as
                // decimal.
                if (dados != null)
                {
                    if (dados.TryGetValue("movimentacaoId", out var mov) && decimal.TryParse(mov, out var movId)) alerta.MovimentacaoId = movId;
                    if (dados.TryGetValue("contaId", out var conta) && short.TryParse(conta, out var contaId)) alerta.ContaId = contaId;
                    if (dados.TryGetValue("categoriaId", out var cat) && short.TryParse(cat, out var catId)) alerta.CategoriaId = catId;
                    if (dados.TryGetValue("planejamentoId", out var plan) && int.TryParse(plan, out var planId)) alerta.PlanejamentoId = planId;
                }
                _context.AlertaUsuarios.Add(alerta);
                // Saved before the push so the payload can carry the AlertaId assigned on save.
                await _context.SaveChangesAsync();

                // May itself insert the default settings row if the user has none yet.
                var config = await ObterConfiguracaoAsync(usuarioId);
                if (config.CanalPushAtivo)
                {
                    // Copies the caller's data and then sets "tipo" and "alertaId", overwriting
                    // any caller entries with those keys.
                    var payload = new Dictionary<string, string>(dados ?? new()) { ["tipo"] = tipo, ["alertaId"] = alerta.AlertaId.ToString() };
                    await _push.EnviarNotificacaoAsync((short)usuarioId, titulo, mensagem, payload);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[ALERTA] falha ao criar alerta {Tipo} do usuario {UserId}", tipo, usuarioId);
                return false;
            }
        }

        /// <summary>
        /// Newest first, with no limit, unlike ListarAlertasAsync.
        /// </summary>
        public Task<List<AlertaUsuario>> ObterAlertasNaoLidosAsync(int usuarioId) =>
            DoUsuario((short)usuarioId).Where(a => !a.AlertaLido).OrderByDescending(a => a.AlertaData).ToListAsync();

        public Task<int> ContarAlertasNaoLidosAsync(int usuarioId) => ContarNaoLidosAsync((short)usuarioId);

        public async Task<bool> MarcarComoLidoAsync(int alertaId, int usuarioId)
        {
            // False means not found for this user. An alert that is already read returns true
            // without changing its read date and without saving.
            var alerta = await DoUsuario((short)usuarioId).FirstOrDefaultAsync(a => a.AlertaId == alertaId);
            if (alerta == null) return false;
            if (!alerta.AlertaLido)
            {
                alerta.AlertaLido = true;
                alerta.AlertaDataLeitura = DateTimeHelper.Now;
                alerta.UpdatedAt = Agora();
                await _context.SaveChangesAsync();
            }
            return true;
        }

        public async Task<ConfiguracaoAlerta> ObterConfiguracaoAsync(int usuarioId)
        {
            // Settings are created lazily. A new row gets the entity's defaults plus an empty push
            // token.
            var config = await _context.ConfiguracaoAlertas.FirstOrDefaultAsync(c => c.UsuarioId == (short)usuarioId);
            if (config != null) return config;

            config = new ConfiguracaoAlerta { UsuarioId = (short)usuarioId, FcmToken = "", SyncId = Guid.NewGuid(), UpdatedAt = Agora() };
            _context.ConfiguracaoAlertas.Add(config);
            await _context.SaveChangesAsync();
            return config;
        }

        public async Task<bool> AtualizarConfiguracaoAsync(ConfiguracaoAlerta configuracao)
        {
            // Any failure surfaces as an exception, so the returned value is always true.
            await SalvarConfiguracaoAsync(configuracao);
            return true;
        }

        public async Task<bool> AtualizarFcmTokenAsync(int usuarioId, string fcmToken)
        {
            var config = await ObterConfiguracaoAsync(usuarioId);
            config.FcmToken = fcmToken ?? "";
            config.FcmTokenDataAtualizacao = DateTimeHelper.Now;
            // A non-blank token switches push on, but a blank one never switches it off. For
            // example, channel off with token "abc" becomes on, while channel on with "" stays on
            // and stores "".
            config.CanalPushAtivo = !string.IsNullOrWhiteSpace(fcmToken) || config.CanalPushAtivo;
            config.UpdatedAt = Agora();
            await _context.SaveChangesAsync();
            return true;
        }

        public Task<List<AlertaUsuario>> ListarAlertasAsync(short usuarioId, bool? apenasNaoLidos = null, int limite = 50)
        {
            var q = DoUsuario(usuarioId);
            if (apenasNaoLidos == true) q = q.Where(a => !a.AlertaLido);
            // A limit below 1 is raised to 1. Both null and false for apenasNaoLidos return read
            // and unread alerts.
            return q.OrderByDescending(a => a.AlertaData).Take(Math.Max(1, limite)).ToListAsync();
        }

        public Task<AlertaUsuario> ObterAlertaAsync(int alertaId, short usuarioId) =>
            DoUsuario(usuarioId).FirstOrDefaultAsync(a => a.AlertaId == alertaId)!;

        public Task<int> ContarNaoLidosAsync(short usuarioId) => DoUsuario(usuarioId).CountAsync(a => !a.AlertaLido);

        public async Task<int> MarcarTodosComoLidosAsync(short usuarioId)
        {
            var alertas = await DoUsuario(usuarioId).Where(a => !a.AlertaLido).ToListAsync();
            foreach (var a in alertas)
            {
                a.AlertaLido = true;
                a.AlertaDataLeitura = DateTimeHelper.Now;
                a.UpdatedAt = Agora();
            }
            await _context.SaveChangesAsync();
            // Number of alerts switched to read, which is 0 when all were already read.
            return alertas.Count;
        }

        public async Task<bool> ExcluirAlertaAsync(int alertaId, short usuarioId)
        {
            var alerta = await DoUsuario(usuarioId).FirstOrDefaultAsync(a => a.AlertaId == alertaId);
            if (alerta == null) return false;
            // Soft delete only. DoUsuario hides the row afterwards, so deleting it again returns
            // false.
            alerta.IsDeleted = true;
            alerta.UpdatedAt = Agora();
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<int> ExcluirTodosAlertasAsync(short usuarioId)
        {
            // Counts read and unread alerts alike.
            var alertas = await DoUsuario(usuarioId).ToListAsync();
            foreach (var a in alertas)
            {
                a.IsDeleted = true;
                a.UpdatedAt = Agora();
            }
            await _context.SaveChangesAsync();
            return alertas.Count;
        }

        public async Task<ConfiguracaoAlerta> SalvarConfiguracaoAsync(ConfiguracaoAlerta config)
        {
            // Loads or creates the stored row for config.UsuarioId and copies fields onto it. The
            // incoming object is never attached, so its key and any fields not copied have no
            // effect.
            var atual = await ObterConfiguracaoAsync(config.UsuarioId);
            atual.AlertaAnomaliaAtivo = config.AlertaAnomaliaAtivo;
            atual.AlertaVencimentoAtivo = config.AlertaVencimentoAtivo;
            atual.AlertaVencimentoDiasAntecedencia = config.AlertaVencimentoDiasAntecedencia;
            atual.AlertaOrcamentoAtivo = config.AlertaOrcamentoAtivo;
            atual.AlertaOrcamentoPercentual80 = config.AlertaOrcamentoPercentual80;
            atual.AlertaOrcamentoPercentual100 = config.AlertaOrcamentoPercentual100;
            atual.AlertaSaldoBaixoAtivo = config.AlertaSaldoBaixoAtivo;
            atual.AlertaSaldoBaixoValor = config.AlertaSaldoBaixoValor;
            atual.AlertaFaturaCartaoAtivo = config.AlertaFaturaCartaoAtivo;
            atual.AlertaFaturaCartaoDiasAntecedencia = config.AlertaFaturaCartaoDiasAntecedencia;
            atual.CanalPushAtivo = config.CanalPushAtivo;
            atual.CanalEmailAtivo = config.CanalEmailAtivo;
            atual.CanalSMSAtivo = config.CanalSMSAtivo;
            // A blank token leaves the stored one in place, so the token cannot be cleared here.
            // FcmTokenDataAtualizacao is not touched.
            if (!string.IsNullOrWhiteSpace(config.FcmToken)) atual.FcmToken = config.FcmToken;
            atual.UpdatedAt = Agora();
            await _context.SaveChangesAsync();
            return atual;
        }

        /// <summary>
        /// Runs the checks one after another on the same context in this fixed order and returns
        /// the total created.
        /// </summary>
        public async Task<int> ExecutarTodasVerificacoesAsync(short usuarioId) =>
            await VerificarAlertasVencimentoAsync(usuarioId)
            + await VerificarAlertasOrcamentoAsync(usuarioId)
            + await VerificarAlertasSaldoBaixoAsync(usuarioId)
            + await VerificarAlertasFaturaCartaoAsync(usuarioId);

        /// <summary>Cria o alerta se ainda não há um do mesmo tipo e título hoje.</summary>
        private async Task<int> AlertarUmaVezAoDiaAsync(short usuarioId, string tipo, string titulo, string mensagem, Dictionary<string, string>? dados = null)
        {
            var hoje = DateTimeHelper.Now.Date;
            // The duplicate key is type plus exact title since midnight today. Titles embed the
            // due date, threshold or account name, so a new due date, or a budget moving from 80
            // to 100, counts as a new subject.
            var jaExiste = await DoUsuario(usuarioId).AnyAsync(a => a.AlertaTipo == tipo && a.AlertaTitulo == titulo && a.AlertaData >= hoje);
            if (jaExiste) return 0;
            // Counts 1 only when creation reported success.
            return await CriarEEnviarAlertaAsync(usuarioId, tipo, titulo, mensagem, dados) ? 1 : 0;
        }

        public async Task<int> VerificarAlertasVencimentoAsync(short usuarioId)
        {
            var config = await ObterConfiguracaoAsync(usuarioId);
            if (!config.AlertaVencimentoAtivo) return 0;

            var hoje = DateTimeHelper.Now.Date;
            // The window runs from today through the lead days, with a negative lead treated as 0.
            // With 3 days and today the 10th, the bound is the 14th (exclusive), covering any time
            // on the 10th through the 13th.
            var ate = hoje.AddDays(Math.Max(0, config.AlertaVencimentoDiasAntecedencia) + 1);
            // Candidates are negative-amount movements that are not fixed expenses and not
            // reconciled (null counts as not reconciled), excluding position "C".
            var contas = await _context.Movimentacaos.AsNoTracking()
                .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && !m.MovimentacaoDespfixa
                         && m.MovimentacaoValor < 0 && m.MovimentacaoConciliada != true && m.MovimentacaoPosicao != "C"
                         && m.MovimentacaoData >= hoje && m.MovimentacaoData < ate)
                .Select(m => new { m.MovimentacaoId, m.MovimentacaoDesc, m.MovimentacaoValor, m.MovimentacaoData })
                .ToListAsync();

            var criados = 0;
            foreach (var c in contas)
                criados += await AlertarUmaVezAoDiaAsync(usuarioId, "VENCIMENTO", $"Vence em {c.MovimentacaoData:dd/MM}: {c.MovimentacaoDesc?.Trim()}",
                    $"{c.MovimentacaoDesc?.Trim()} de {Math.Abs(c.MovimentacaoValor):C} vence em {c.MovimentacaoData:dd/MM}.",
                    new() { ["movimentacaoId"] = c.MovimentacaoId.ToString() });
            return criados;
        }

        public async Task<int> VerificarAlertasOrcamentoAsync(short usuarioId)
        {
            var config = await ObterConfiguracaoAsync(usuarioId);
            if (!config.AlertaOrcamentoAtivo) return 0;

            var hoje = DateTimeHelper.Now;
            // Only items with a positive planned value qualify, which keeps the percentage
            // division below from dividing by zero. The plan must also cover today.
            var itens = await _context.PlanejamentoCategoria.AsNoTracking()
                .Where(pc => pc.UsuarioId == usuarioId && !pc.IsDeleted && pc.PlanejamentoCategoriaValor > 0
                          && !pc.Planejamento.IsDeleted && pc.Planejamento.PlanejamentoDataini <= hoje && pc.Planejamento.PlanejamentoDataFim >= hoje)
                .Select(pc => new { pc.PlanejamentoId, pc.CategoriaId, Cat = pc.Categoria.CategoriaDes, Valor = pc.PlanejamentoCategoriaValor!.Value,
                                    Ini = pc.Planejamento.PlanejamentoDataini, Fim = pc.Planejamento.PlanejamentoDataFim })
                .ToListAsync();

            var criados = 0;
            foreach (var i in itens)
            {
                // Sums the category's negative movements over the plan's whole period, with both
                // ends inclusive, and negates the sum into a positive spend. No rows yields 0.
                var gasto = -(await _context.Movimentacaos.AsNoTracking()
                    .Where(m => m.UsuarioId == usuarioId && !m.IsDeleted && !m.MovimentacaoDespfixa && m.CategoriaId == i.CategoriaId
                             && m.MovimentacaoValor < 0 && m.MovimentacaoData >= i.Ini && m.MovimentacaoData <= i.Fim)
                    .SumAsync(m => (decimal?)m.MovimentacaoValor) ?? 0);
                var pct = gasto / i.Valor * 100;
                // Picks the highest threshold reached. With thresholds 80/100 and a budget of 500,
                // a spend of 450 gives 90%, so threshold 80 and type ORCAMENTO_80. A spend of 520
                // gives 104%, so threshold 100.
                var limite = pct >= config.AlertaOrcamentoPercentual100 ? config.AlertaOrcamentoPercentual100
                           : pct >= config.AlertaOrcamentoPercentual80 ? config.AlertaOrcamentoPercentual80 : 0;
                if (limite == 0) continue;
                criados += await AlertarUmaVezAoDiaAsync(usuarioId, limite == config.AlertaOrcamentoPercentual100 ? "ORCAMENTO_100" : "ORCAMENTO_80", $"Orçamento de {i.Cat?.Trim()} em {limite}%",
                    $"Você já usou {pct:0}% do orçamento de {i.Cat?.Trim()} ({gasto:C} de {i.Valor:C}).",
                    new() { ["categoriaId"] = i.CategoriaId.ToString(), ["planejamentoId"] = i.PlanejamentoId.ToString() });
            }
            return criados;
        }

        public async Task<int> VerificarAlertasSaldoBaixoAsync(short usuarioId)
        {
            var config = await ObterConfiguracaoAsync(usuarioId);
            if (!config.AlertaSaldoBaixoAtivo) return 0;

            var hoje = DateTimeHelper.Today;
            // Only accounts of type "C" are checked. Their balance is computed in the query as the
            // opening balance plus non-fixed movements dated up to today with position "C" or "M".
            var contas = await _context.Conta.AsNoTracking()
                .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted && c.ContaTipo == "C")
                .Select(c => new
                {
                    c.ContaId,
                    c.ContaDes,
                    Saldo = c.ContaSaldoInicial + (_context.Movimentacaos
                        .Where(m => m.UsuarioId == usuarioId && m.ContaId == c.ContaId && !m.IsDeleted && !m.MovimentacaoDespfixa && m.MovimentacaoData <= hoje && (m.MovimentacaoPosicao == "C" || m.MovimentacaoPosicao == "M"))
                        .Sum(m => (decimal?)m.MovimentacaoValor) ?? 0),
                })
                .ToListAsync();

            var criados = 0;
            // Alerts only when the balance is strictly below the configured value.
            foreach (var c in contas.Where(c => c.Saldo < config.AlertaSaldoBaixoValor))
                criados += await AlertarUmaVezAoDiaAsync(usuarioId, "SALDO_BAIXO", $"Saldo baixo em {c.ContaDes?.Trim()}",
                    $"O saldo de {c.ContaDes?.Trim()} está em {c.Saldo:C}, abaixo de {config.AlertaSaldoBaixoValor:C}.",
                    new() { ["contaId"] = c.ContaId.ToString() });
            return criados;
        }

        public async Task<int> VerificarAlertasFaturaCartaoAsync(short usuarioId)
        {
            var config = await ObterConfiguracaoAsync(usuarioId);
            if (!config.AlertaFaturaCartaoAtivo) return 0;

            var hoje = DateTimeHelper.Now.Date;
            var cartoes = await _context.Conta.AsNoTracking()
                .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted && c.ContaTipo == "R")
                .ToListAsync();

            var criados = 0;
            foreach (var cartao in cartoes)
            {
                // The invoice month is an int encoded as year*100+month, as the arithmetic below
                // and the message formatting show.
                var mesAno = FaturaRules.CalcularFaturaMesAno(cartao, hoje)!.Value;
                var fechamento = FaturaRules.NormalizarFechamento(cartao.ContaFechamentofatura);
                // A fatura que vence primeiro é a do mês anterior se o vencimento ainda não passou.
                var anterior = mesAno % 100 == 1 ? (mesAno / 100 - 1) * 100 + 12 : mesAno - 1;
                foreach (var m in new[] { anterior, mesAno })
                {
                    var vencimento = FaturaRules.CalcularPrevisaoVencimento(m, FaturaRules.NormalizarVencimento(cartao.ContaVencimentoFatura), fechamento);
                    // Alerts when the due date falls from today up to the lead days ahead,
                    // inclusive. Both months are tested, so a card can yield up to two alerts in
                    // one run.
                    var dias = (vencimento - hoje).TotalDays;
                    if (dias < 0 || dias > config.AlertaFaturaCartaoDiasAntecedencia) continue;
                    criados += await AlertarUmaVezAoDiaAsync(usuarioId, "FATURA_CARTAO", $"Fatura de {cartao.ContaDes?.Trim()} vence em {vencimento:dd/MM}",
                        $"A fatura {m % 100:D2}/{m / 100} de {cartao.ContaDes?.Trim()} vence em {vencimento:dd/MM}.",
                        new() { ["contaId"] = cartao.ContaId.ToString() });
                }
            }
            return criados;
        }
    }
}
