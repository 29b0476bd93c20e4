/*
 * Exposes authenticated endpoints for sharing an account with another person through an e-mail
 * invite, and for the follow-up on shared loans. An owner creates a grant row in
 * ContaCompartilhamentos with status PENDENTE. The invite is e-mailed, and it is also pushed when
 * the address belongs to a registered user. The invitee lists the invite through received and
 * answers it through accept or decline. The owner can then change the permission or revoke the
 * grant, while ACEITO grants unlock the nudge, payment-notice and include-in-totals flows, and two
 * more endpoints suggest and record matches between pending bank credits and open loan
 * installments.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;
using System.Globalization;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
    // ─── Compartilhamento de CONTA (convite + acesso) ──────────
    // O convite é por e-mail (funciona pra quem AINDA não tem conta).
    // Tudo atrás da feature flag de conta compartilhada.

    [Route("api/[controller]")]
    [ApiController]
    [Authorize]
    public class CompartilhamentosController : ControllerBase
    {
        /// <summary>
        /// The only two permission values Criar and AlterarPermissao accept, compared after Trim
        /// and ToUpperInvariant, so "colaborador " is stored as COLABORADOR.
        /// </summary>
        private const string PERM_VIEWER = "VISUALIZADOR";
        private const string PERM_COLLAB = "COLABORADOR";

        /// <summary>
        /// Grant lifecycle: Criar writes PENDENTE, and Responder moves only a PENDENTE grant to
        /// ACEITO or RECUSADO. Revoke sets REVOGADO from any status and soft-deletes the row at the
        /// same time.
        /// </summary>
        private const string ST_PENDENTE = "PENDENTE";
        private const string ST_ACEITO = "ACEITO";
        private const string ST_RECUSADO = "RECUSADO";
        private const string ST_REVOGADO = "REVOGADO";

        private readonly AlvaVanContext _context;
        /// <summary>
        /// Checked first in every public endpoint here, which then answers 404, so the whole
        /// controller looks absent while the flag is off.
        /// </summary>
        private readonly ContaCompartilhadaFeature _feature;
        private readonly IEmailService _email;
        private readonly IAppAuditLogger _audit;
        private readonly ILogger<CompartilhamentosController> _logger;
        /// <summary>
        /// Push sender used by Cutucar, AvisarPagamento and Criar. Its exceptions are always caught
        /// and logged, so a push failure never changes the HTTP result.
        /// </summary>
        private readonly IOneSignalService _push;
        /// <summary>
        /// Storage for UploadComprovante, keyed by the caller's id plus a generated file name.
        /// </summary>
        private readonly IAttachmentStorage _minio;

        public CompartilhamentosController(
            AlvaVanContext context,
            ContaCompartilhadaFeature feature,
            IEmailService email,
            IAppAuditLogger audit,
            ILogger<CompartilhamentosController> logger,
            IOneSignalService push,
            IAttachmentStorage minio)
        {
            _context = context;
            _feature = feature;
            _email = email;
            _audit = audit;
            _logger = logger;
            _push = push;
            _minio = minio;
        }

        /// <summary>
        /// Reads the "UsuarioId" claim as a short and returns 0 when the claim is missing or does
        /// not parse, for example "40000", which overflows short. Every endpoint treats 0 as
        /// unauthenticated and returns 401.
        /// </summary>
        private short GetUsuarioId()
        {
            var claim = User.Claims.FirstOrDefault(x => x.Type == "UsuarioId");
            return short.TryParse(claim?.Value, out var id) ? id : (short)0;
        }

        private static string NormEmail(string? e) => (e ?? string.Empty).Trim().ToLowerInvariant();

        /// <summary>Envia um "cutucão" (push leve) aos AMIGOS que aceitaram o convite desta conta. O tap abre o Entre-amigos.</summary>
        [HttpPost("cutucar")]
        public async Task<IActionResult> Cutucar([FromBody] CutucarRequest req)
        {
            // Flag check comes before the identity check, so with the feature off even
            // anonymous-claim callers get 404 rather than 401.
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            // Só o DONO da conta pode cutucar (amigo não cutuca conta alheia em seu nome).
            var conta = await _context.Conta.FindAsync(req.ContaId, me);
            if (conta == null || conta.IsDeleted) return NotFound(new { mensagem = "Conta não encontrada." });

            // Falls back to a generic sender name when the owner row has no name, so the default
            // message text is never built around a null.
            var donoNome = await _context.Usuarios.Where(u => u.UsuarioId == me).Select(u => u.UsuarioNome).FirstOrDefaultAsync() ?? "Seu amigo";

            // Só envia pra quem JÁ ACEITOU o convite desta conta (parceiro que aceitou).
            var convidados = await _context.ContaCompartilhamentos
                .Where(g => g.OwnerUsuarioId == me && g.ContaId == req.ContaId
                            && !g.IsDeleted && g.Status == ST_ACEITO && g.ConvidadoUsuarioId != null)
                .Select(g => g.ConvidadoUsuarioId!.Value)
                .Distinct()
                .ToListAsync();

            if (convidados.Count == 0)
                return Ok(new { enviados = 0, mensagem = "Ninguém aceitou o convite ainda." });

            // A null description becomes the generic loan word used in the default message, while
            // an empty description is kept as empty quotes.
            var desc = conta.ContaDes?.Trim() ?? "empréstimo";
            var msg = string.IsNullOrWhiteSpace(req.Mensagem)
                ? $"{donoNome} mandou um lembrete sobre \"{desc}\"."
                : req.Mensagem.Trim();
            // Caps custom and default text at 280 characters by slicing, so a 300-character
            // message loses its last 20 characters.
            if (msg.Length > 280) msg = msg[..280];

            // Counts only pushes that did not throw. The response can therefore report fewer sends
            // than there are accepted friends.
            int enviados = 0;
            foreach (var uid in convidados)
            {
                try
                {
                    await _push.EnviarNotificacaoAsync(
                        uid,
                        "Lembrete entre amigos",
                        msg,
                        new Dictionary<string, string>
                        {
                            ["action"] = "LOAN_NUDGE",
                            ["contaId"] = req.ContaId.ToString(),
                            ["deeplink"] = "wellavik://entreamigos"
                        });
                    enviados++;
                }
                catch (Exception pushEx)
                {
                    _logger.LogWarning(pushEx, "[Cutucar] push falhou (não-fatal) user={U}", uid);
                }
            }

            return Ok(new { enviados });
        }

        /// <summary>O amigo que aceitou o convite avisa o dono da conta que pagou (com comprovante opcional). Gera um alerta e um push para o dono.</summary>
        [HttpPost("avisar-pagamento")]
        public async Task<IActionResult> AvisarPagamento([FromBody] AvisarPagamentoRequest req)
        {
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            // Só quem aceitou o convite desta conta pode avisar o dono.
            var grant = await _context.ContaCompartilhamentos
                .FirstOrDefaultAsync(g => g.ConvidadoUsuarioId == me && g.OwnerUsuarioId == req.OwnerUsuarioId
                                          && g.ContaId == req.ContaId && g.Status == ST_ACEITO && !g.IsDeleted);
            if (grant == null) return Forbid();

            // The account is read under the owner's id taken from the request. That is only
            // reached after the grant proved the caller shares this owner's account.
            var conta = await _context.Conta.FindAsync(req.ContaId, req.OwnerUsuarioId);
            if (conta == null || conta.IsDeleted) return NotFound(new { mensagem = "Conta não encontrada." });

            var nome = await _context.Usuarios.Where(u => u.UsuarioId == me).Select(u => u.UsuarioNome).FirstOrDefaultAsync() ?? "Seu contato";
            var desc = conta.ContaDes?.Trim() ?? "empréstimo";
            // A zero or negative value leaves the amount out of the text. A positive one is
            // formatted as Brazilian currency, so 150.5 becomes something like "R$ 150,50".
            var valorTxt = req.Valor > 0 ? " de " + req.Valor.ToString("C", new CultureInfo("pt-BR")) : "";
            var temComprovante = !string.IsNullOrWhiteSpace(req.ComprovanteUrl);

            var titulo = "💸 Pagamento avisado";
            var msg = $"{nome} avisou que pagou{valorTxt} em \"{desc}\"."
                      + (temComprovante ? " Enviou um comprovante." : "")
                      + " Confira e registre o recebimento.";
            // Only the stored alert carries the proof link inside its text. The push text stays
            // shorter and gets the link as a separate data key instead.
            var alertaMsg = temComprovante ? msg + " Comprovante: " + req.ComprovanteUrl!.Trim() : msg;

            // The alert goes to the owner, not the caller, and is saved before the push is tried.
            // The notice therefore survives even when the push fails.
            _context.AlertaUsuarios.Add(new AlertaUsuario
            {
                UsuarioId = req.OwnerUsuarioId,
                AlertaTipo = "EMPRESTIMO_PAGAMENTO_AVISADO",
                AlertaTitulo = titulo,
                AlertaMensagem = alertaMsg,
                AlertaData = DateTime.UtcNow,
                AlertaLido = false,
                ContaId = req.ContaId,
                SyncId = Guid.NewGuid(),
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                IsDeleted = false
            });
            await _context.SaveChangesAsync();

            try
            {
                var dados = new Dictionary<string, string>
                {
                    ["action"] = "LOAN_PAYMENT_SIGNALED",
                    ["contaId"] = req.ContaId.ToString(),
                    ["deeplink"] = "wellavik://entreamigos"
                };
                if (temComprovante) dados["comprovante"] = req.ComprovanteUrl!.Trim();

                await _push.EnviarNotificacaoAsync(req.OwnerUsuarioId, titulo, msg, dados);
            }
            catch (Exception pushEx)
            {
                _logger.LogWarning(pushEx, "[AvisarPagamento] push falhou (não-fatal) owner={O}", req.OwnerUsuarioId);
            }

            return Ok(new { mensagem = "Aviso enviado." });
        }

        [HttpPost]
        [EnableRateLimiting("registration")]
        public async Task<IActionResult> Criar([FromBody] CriarCompartilhamentoRequest req)
        {
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            // Permission is validated before any database access, so a bad value costs no query.
            var permissao = (req.Permissao ?? string.Empty).Trim().ToUpperInvariant();
            if (permissao != PERM_VIEWER && permissao != PERM_COLLAB)
                return BadRequest(new { mensagem = "Permissão inválida (VISUALIZADOR ou COLABORADOR)." });

            var email = NormEmail(req.Email);
            // Only a minimal shape check: at least three characters and an '@'. Anything like
            // "a@b" passes.
            if (email.Length < 3 || !email.Contains('@'))
                return BadRequest(new { mensagem = "E-mail inválido." });

            // As in Cutucar, the composite lookup with the caller's id means only the caller's own
            // account can be shared.
            var conta = await _context.Conta.FindAsync(req.ContaId, me);
            if (conta == null || conta.IsDeleted)
                return NotFound(new { mensagem = "Conta não encontrada." });

            // Compared after the same normalization as the invite address, so inviting one's own
            // e-mail with different case or spaces is still rejected.
            var meEmail = NormEmail(await _context.Usuarios.Where(u => u.UsuarioId == me).Select(u => u.UsuarioEmail).FirstOrDefaultAsync());
            if (email == meEmail)
                return BadRequest(new { mensagem = "Você não pode compartilhar uma conta consigo mesmo." });

            // Any non-deleted grant for the same owner, account and address blocks a new one,
            // whatever its status, so a declined invite also blocks a new one. Revoke soft-deletes
            // the grant, and after that a fresh invite is allowed.
            var existente = await _context.ContaCompartilhamentos.AnyAsync(g =>
                g.OwnerUsuarioId == me && g.ContaId == req.ContaId
                && g.ConvidadoEmail == email
                && !g.IsDeleted);
            if (existente)
                return Conflict(new { mensagem = "Já existe um compartilhamento ativo para este e-mail nesta conta." });

            // Resolves the address to an existing active user by comparing the lowercased stored
            // e-mail. When nobody matches, the grant is created with a null invitee id and the
            // invite goes out by e-mail only.
            var convidado = await _context.Usuarios
                .Where(u => u.UsuarioEmail != null && u.UsuarioEmail.ToLower() == email && !u.IsDeleted)
                .Select(u => new { u.UsuarioId, u.UsuarioNome })
                .FirstOrDefaultAsync();

            // The token is a new GUID in "N" format, 32 hex digits with no dashes. The
            // DataResposta field stays unset until the invitee answers or the owner revokes.
            var grant = new ContaCompartilhamento
            {
                OwnerUsuarioId = me,
                ContaId = req.ContaId,
                ConvidadoEmail = email,
                ConvidadoUsuarioId = convidado?.UsuarioId,
                Permissao = permissao,
                Status = ST_PENDENTE,
                ConviteToken = Guid.NewGuid().ToString("N"),
                DataConvite = DateTime.UtcNow
            };

            _context.ContaCompartilhamentos.Add(grant);
            // Saved before notifying anyone, so the grant id used in the push payload and the
            // audit entry is the persisted one.
            await _context.SaveChangesAsync();

            // A loan is an account whose ContaTipo trims to "E". This flag changes both the e-mail
            // wording and the push title and body.
            var isLoanGrant = conta.ContaTipo?.Trim().ToUpperInvariant() == "E";
            await TrySendInviteEmailAsync(email, convidado != null, conta.ContaDes, me, isLoanGrant);
            // Mantém o e-mail (versão formal pra quem já tem conta); soma também
            // um push que ANUNCIA e cai direto na tela de resposta do convite.
            if (convidado != null)
            {
                try
                {
                    var ownerNome = await _context.Usuarios.Where(u => u.UsuarioId == me).Select(u => u.UsuarioNome).FirstOrDefaultAsync();
                    // Falls back to the owner's normalized e-mail when the name is blank. If that
                    // is empty too, the push shows an empty name.
                    if (string.IsNullOrWhiteSpace(ownerNome)) ownerNome = meEmail;

                    var titulo = isLoanGrant ? "Acompanhar empréstimo" : "Conta compartilhada";
                    var corpo = isLoanGrant
                        ? $"{ownerNome} quer que você acompanhe o empréstimo \"{conta.ContaDes?.Trim()}\". Toque para aceitar."
                        : $"{ownerNome} convidou você para a conta \"{conta.ContaDes?.Trim()}\". Toque para aceitar.";

                    // The push payload carries the grant id so the app can open the answer screen
                    // for this invite. Accepting still goes through the accept endpoint, which
                    // checks that the invitee id matches the caller.
                    await _push.EnviarNotificacaoAsync(
                        convidado.UsuarioId,
                        titulo,
                        corpo,
                        new Dictionary<string, string>
                        {
                            ["action"] = "COMPARTILHAMENTO_INVITE",
                            ["contaCompartilhamentoId"] = grant.ContaCompartilhamentoId.ToString(),
                            ["ownerNome"] = ownerNome ?? "",
                            ["contaDes"] = conta.ContaDes?.Trim() ?? "",
                            ["isLoan"] = isLoanGrant ? "true" : "false",
                            ["deeplink"] = $"wellavik://compartilhamento?action=accept&id={grant.ContaCompartilhamentoId}"
                        });
                }
                catch (Exception pushEx)
                {
                    _logger.LogWarning(pushEx, "[Compartilhamento] Push de convite falhou (não-fatal) grant={Id}", grant.ContaCompartilhamentoId);
                }
            }
            // Audit is written only when the logger is enabled, and only after the grant is
            // already saved. The hand-built JSON renders convidadoExiste as lowercase true or
            // false.
            if (_audit.IsEnabled)
            {
                await _audit.LogAsync(new AppAuditEntry
                {
                    Source = "Compartilhamento",
                    Operation = "INVITE_CREATE",
                    Status = "OK",
                    UsuarioId = me,
                    EntityType = "ContaCompartilhamento",
                    EntityId = grant.ContaCompartilhamentoId,
                    Action = "INSERT",
                    DetailJson = $"{{\"contaId\":{req.ContaId},\"permissao\":\"{permissao}\",\"convidadoExiste\":{(convidado != null).ToString().ToLower()}}}"
                });
            }

            return Ok(new { mensagem = "Convite enviado." });
        }

        /// <summary>
        /// Créditos PENDENTES (Pluggy) do usuário que batem em valor e data com
        /// parcelas em aberto das suas contas de empréstimo.
        /// Ordenado do mais recente pro mais antigo.
        /// Só leitura — a conciliação fica aberta pro usuário.
        /// </summary>
        [HttpGet("pix-sugestoes")]
        public async Task<IActionResult> PixSugestoes()
        {
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            // Both "E" and "E " are listed because the type is compared unconverted inside the
            // query, which covers a space-padded value.
            var loanIds = await _context.Conta
                .Where(c => c.UsuarioId == me && !c.IsDeleted && (c.ContaTipo == "E" || c.ContaTipo == "E "))
                .Select(c => new { c.ContaId, c.ContaDes })
                .ToListAsync();
            if (loanIds.Count == 0) return Ok(Array.Empty<object>());

            var idSet = loanIds.Select(c => c.ContaId).ToList();

            // Parcelas em aberto (valor negativo, não fixas) lançadas nas contas de empréstimo.
            var movsPagas = await _context.Movimentacaos
                .Where(m => m.UsuarioId == me && !m.IsDeleted && m.ContaId != null
                            && idSet.Contains(m.ContaId!.Value) && m.MovimentacaoDespfixa != true
                            && m.MovimentacaoPosicao != "C" && m.MovimentacaoValor < 0)
                .Select(m => new { m.MovimentacaoId, m.ContaId, m.MovimentacaoData, m.MovimentacaoValor })
                .ToListAsync();
            if (movsPagas.Count == 0) return Ok(Array.Empty<object>());

            // Takes at most the 300 newest pending credits of the caller. Older pending credits
            // are never suggested until newer ones are resolved.
            var pend = await _context.PluggyTransactions
                .Where(x => x.UsuarioId == me && x.Type == "CREDIT" && x.Status == "PENDING")
                .OrderByDescending(x => x.TransactionDate)
                .Take(300)
                .ToListAsync();
            if (pend.Count == 0) return Ok(Array.Empty<object>());

            var contaDesById = loanIds.ToDictionary(c => c.ContaId, c => c.ContaDes?.Trim() ?? "");
            var resultado = new List<object>();
            // Holds the ids of installments already suggested, so each installment is offered for
            // at most one credit in this response.
            var usadas = new HashSet<decimal>();

            // Greedy matching in newest-first credit order: each credit takes the best unused
            // installment, and a later credit cannot take it back.
            foreach (var p in pend)
            {
                // Candidate installments must be within 7 calendar days of the credit. The amount
                // difference must be at most the larger of 2 and 5% of the installment. For -100
                // the tolerance is 5, so a credit of 96 matches and one of 94 does not. For -30
                // the tolerance is the floor of 2, so a credit of 31.90 matches.
                var pc = movsPagas
                    .Where(pc => !usadas.Contains(pc.MovimentacaoId))
                    .Select(pc => new
                    {
                        pc,
                        abs = Math.Abs(pc.MovimentacaoValor),
                        days = Math.Abs((p.TransactionDate.Date - pc.MovimentacaoData.Date).Days)
                    })
                    .Where(x => x.days <= 7 && Math.Abs(x.abs - p.Amount) <= Math.Max(2m, 0.05m * x.abs))
                    .OrderBy(x => Math.Abs(x.abs - p.Amount))
                    .ThenBy(x => x.days)
                    .FirstOrDefault();

                // A credit with no candidate is skipped and not reported.
                if (pc == null) continue;
                usadas.Add(pc.pc.MovimentacaoId);

                resultado.Add(new
                {
                    p.PluggyTransactionId,
                    Contraparte = p.CounterpartName,
                    MetodoPagamento = p.PaymentMethod,
                    Descricao = p.Description,
                    p.Amount,
                    p.TransactionDate,
                    MovimentacaoCandidataId = pc.pc.MovimentacaoId,
                    ContaCandidataId = pc.pc.ContaId,
                    ContaCandidataDes = contaDesById.TryGetValue(pc.pc.ContaId ?? 0, out var dsc) ? dsc : "",
                    ValorCandidata = pc.abs,
                    DataCandidata = pc.pc.MovimentacaoData
                });

                // Stops after 20 suggestions even if more credits could match.
                if (resultado.Count >= 20) break;
            }

            return Ok(resultado);
        }

        /// <summary>Confirma uma sugestão do PixSugestoes: marca a parcela como "C" com a data real do recebimento (entra no saldo do mês), e a pendente como LINKED, rastreando a conciliação pelas duas pontas.</summary>
        [HttpPost("pix-conciliar")]
        public async Task<IActionResult> PixConciliar([FromBody] PixConciliarRequest req)
        {
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            // Both rows are fetched with the caller's id, so only the caller's own installment and
            // transaction can be linked.
            var mov = await _context.Movimentacaos
                .FirstOrDefaultAsync(m => m.UsuarioId == me && m.MovimentacaoId == req.MovimentacaoId && !m.IsDeleted);
            if (mov == null) return NotFound(new { mensagem = "Parcela não encontrada." });
            // Position is trimmed before the check, so a padded "C " also counts as already paid.
            if (mov.MovimentacaoPosicao?.Trim() == "C")
                return BadRequest(new { mensagem = "Parcela já está paga." });

            var p = await _context.PluggyTransactions
                .FirstOrDefaultAsync(x => x.UsuarioId == me && x.PluggyTransactionId == req.PluggyTransactionId);
            if (p == null) return NotFound(new { mensagem = "Transação não encontrada." });
            if (p.Status == "LINKED")
                return BadRequest(new { mensagem = "Transação já conciliada." });

            // The date part of the bank transaction becomes both the movement date and the payment
            // date. The installment moves to the month the money actually arrived.
            var dataReceb = p.TransactionDate.Date;
            mov.MovimentacaoPosicao = "C";
            mov.MovimentacaoData = dataReceb;        // data que movimenta o SALDO
            mov.MovimentacaoDataPagto = dataReceb;   // espelho na coluna de pagamento
            mov.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // LINKED, the movement id and the source tag mark the transaction side of the match. A
            // LINKED transaction is rejected by the check above on a second attempt.
            p.Status = "LINKED";
            p.MovimentacaoId = mov.MovimentacaoId;
            p.ProcessedAt = DateTime.UtcNow;
            p.SuggestionSource = "LOAN_MATCH";

            // One save commits the installment update and the transaction update together.
            await _context.SaveChangesAsync();
            return Ok(new { ok = true });
        }

        /// <summary>
        /// Loads the owner's name for the e-mail and swallows any failure after logging it. Criar
        /// therefore returns success even when the e-mail cannot be sent.
        /// </summary>
        private async Task TrySendInviteEmailAsync(string email, bool jaTemConta, string? contaDes, short ownerId, bool isLoan = false)
        {
            try
            {
                // Falls back to a generic sender label when the owner has no name.
                var ownerNome = await _context.Usuarios
                    .Where(u => u.UsuarioId == ownerId)
                    .Select(u => u.UsuarioNome)
                    .FirstOrDefaultAsync() ?? "Um usuário";

                await _email.SendShareInviteAsync(email, ownerNome, contaDes ?? "", jaTemConta, isLoan);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Falha ao enviar e-mail de convite de compartilhamento (não-fatal).");
            }
        }

        /// <summary>Contas que EU compartilhei e outro usuário ACEITOU (pra contar no dashboard dele).</summary>
        [HttpGet("given")]
        public async Task<ActionResult<IEnumerable<CompartilhamentoConcedidoDto>>> Given()
        {
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            // Projeta SÓ o necessário.
            var rows = await _context.ContaCompartilhamentos
                .Where(g => g.OwnerUsuarioId == me && g.Status == ST_ACEITO && !g.IsDeleted)
                .Select(g => new {
                    g.ContaCompartilhamentoId, g.ContaId,
                    ContaDes = g.Conta!.ContaDes,
                    g.ConvidadoEmail, g.ConvidadoUsuarioId,
                    ConvidadoNome = _context.Usuarios.Where(u => u.UsuarioId == g.ConvidadoUsuarioId).Select(u => u.UsuarioNome).FirstOrDefault(),
                    g.Permissao, g.Status, g.DataConvite, g.DataResposta,
                    BancoNome = g.Conta!.Banco != null ? g.Conta.Banco.BancoNome : null,
                    BancoIcone = g.Conta!.Banco != null ? g.Conta.Banco.BancoIcone : null,
                    BancoIconeGxi = g.Conta!.Banco != null ? g.Conta.Banco.BancoIconeGxi : null,
                    LogoUrl = g.Conta!.Banco != null ? g.Conta.Banco.LogoUrl : null
                })
                .ToListAsync();

            // Shapes the rows after they are loaded, since BuildIconeSrc runs in memory and cannot
            // be turned into SQL.
            var resultado = rows.Select(x => new CompartilhamentoConcedidoDto
            {
                Id = x.ContaCompartilhamentoId,
                ContaId = x.ContaId,
                ContaDes = x.ContaDes?.Trim(),
                ConvidadoEmail = x.ConvidadoEmail,
                ConvidadoUsuarioId = x.ConvidadoUsuarioId,
                ConvidadoNome = x.ConvidadoNome,
                Permissao = x.Permissao,
                Status = x.Status,
                DataConvite = x.DataConvite,
                DataResposta = x.DataResposta,
                BancoNome = x.BancoNome,
                IconeSrc = BuildIconeSrc(x.BancoIcone, x.BancoIconeGxi, x.LogoUrl),
            }).ToList();

            return Ok(resultado);
        }

        /// <summary>
        /// Inclui ou exclui o SALDO de uma conta compartilhada da POSIÇÃO financeira
        /// do convidado (só leitura). Não afeta a conta original.
        /// </summary>
        [HttpPost("{id:int}/incluir-totais")]
        public async Task<IActionResult> IncluirNosTotais(int id, [FromBody] IncluirNosTotaisRequest req)
        {
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            // Loaded by id alone and then checked for the caller as invitee. Someone else's grant
            // answers 404, the same as a missing one.
            var grant = await _context.ContaCompartilhamentos
                .FirstOrDefaultAsync(g => g.ContaCompartilhamentoId == id && !g.IsDeleted);
            if (grant == null || grant.ConvidadoUsuarioId != me)
                return NotFound();

            // The flag can only be changed on accepted grants. Pending, declined and revoked ones
            // are refused, the last already by the IsDeleted filter.
            if (grant.Status != ST_ACEITO)
                return BadRequest(new { mensagem = "Só é possível ajustar contas já aceitas." });

            // Only the invitee's preference on the grant row changes. The owner's account data is
            // not touched.
            grant.IncluirNosTotais = req.Incluir;
            await _context.SaveChangesAsync();

            return Ok(new { mensagem = "Preferência atualizada.", incluir = grant.IncluirNosTotais });
        }

        /// <summary>Contas que outros usuários quiseram compartilhar comigo (inclui pendentes).</summary>
        [HttpGet("received")]
        public async Task<ActionResult<IEnumerable<CompartilhamentoRecebidoDto>>> Received()
        {
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            // A row counts as received when its invitee id is the caller. When it has no invitee
            // id, it counts when its stored address equals the caller's stored e-mail, which
            // covers invites sent before the caller registered. All non-deleted statuses are
            // returned, including declined ones.
            var rows = await _context.ContaCompartilhamentos
                .Where(g => g.IsDeleted == false && (g.ConvidadoUsuarioId == me
                            || (g.ConvidadoUsuarioId == null && g.ConvidadoEmail == _context.Usuarios
                                .Where(u => u.UsuarioId == me).Select(u => u.UsuarioEmail).FirstOrDefault())))
                .Select(g => new {
                    g.ContaCompartilhamentoId, g.ContaId,
                    ContaDes = g.Conta!.ContaDes,
                    OwnerUsuarioId = g.OwnerUsuarioId,
                    OwnerNome = _context.Usuarios.Where(u => u.UsuarioId == g.OwnerUsuarioId).Select(u => u.UsuarioNome).FirstOrDefault(),
                    g.Permissao, g.Status, g.DataConvite, g.IncluirNosTotais,
                    BancoNome = g.Conta!.Banco != null ? g.Conta.Banco.BancoNome : null,
                    BancoIcone = g.Conta!.Banco != null ? g.Conta.Banco.BancoIcone : null,
                    BancoIconeGxi = g.Conta!.Banco != null ? g.Conta.Banco.BancoIconeGxi : null,
                    LogoUrl = g.Conta!.Banco != null ? g.Conta.Banco.LogoUrl : null
                })
                .ToListAsync();

            var resultado = rows.Select(x => new CompartilhamentoRecebidoDto
            {
                Id = x.ContaCompartilhamentoId,
                ContaId = x.ContaId,
                ContaDes = x.ContaDes?.Trim(),
                OwnerUsuarioId = x.OwnerUsuarioId,
                OwnerNome = x.OwnerNome,
                Permissao = x.Permissao,
                Status = x.Status,
                DataConvite = x.DataConvite,
                IncluirNosTotais = x.IncluirNosTotais,
                BancoNome = x.BancoNome,
                IconeSrc = BuildIconeSrc(x.BancoIcone, x.BancoIconeGxi, x.LogoUrl),
            }).ToList();

            return Ok(resultado);
        }

        /// <summary>
        /// Accept and Decline are thin routes over Responder that differ only in the target status.
        /// </summary>
        [HttpPost("{id:int}/accept")]
        public Task<IActionResult> Accept(int id) => Responder(id, true);

        [HttpPost("{id:int}/decline")]
        public Task<IActionResult> Decline(int id) => Responder(id, false);

        private async Task<IActionResult> Responder(int id, bool aceitar)
        {
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            var grant = await _context.ContaCompartilhamentos
                .FirstOrDefaultAsync(g => g.ContaCompartilhamentoId == id && !g.IsDeleted);
            // Only the linked invitee can answer. A grant with a null invitee id never matches a
            // real caller id, so it cannot be answered here.
            if (grant == null || grant.ConvidadoUsuarioId != me)
                return NotFound();

            // Answering is one-way: an accepted or declined invite cannot be answered again.
            if (grant.Status != ST_PENDENTE)
                return BadRequest(new { mensagem = "Convite não está pendente." });

            grant.Status = aceitar ? ST_ACEITO : ST_RECUSADO;
            // Stores the answer time, which Given later returns as DataResposta.
            grant.DataResposta = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            if (_audit.IsEnabled)
            {
                await _audit.LogAsync(new AppAuditEntry
                {
                    Source = "Compartilhamento",
                    Operation = aceitar ? "INVITE_ACCEPT" : "INVITE_DECLINE",
                    Status = "OK",
                    UsuarioId = me,
                    EntityType = "ContaCompartilhamento",
                    EntityId = grant.ContaCompartilhamentoId,
                    Action = "UPDATE"
                });
            }

            return Ok(new { mensagem = aceitar ? "Convite aceito." : "Convite recusado.", status = grant.Status });
        }

        [HttpPost("{id:int}/revoke")]
        public async Task<IActionResult> Revoke(int id)
        {
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            var grant = await _context.ContaCompartilhamentos
                .FirstOrDefaultAsync(g => g.ContaCompartilhamentoId == id && !g.IsDeleted);
            // Only the owner can revoke, and any non-deleted status is allowed, including a
            // pending one.
            if (grant == null || grant.OwnerUsuarioId != me)
                return NotFound();

            // Sets REVOGADO and the soft-delete flag together. The row then disappears from Given
            // and Received and no longer blocks a new invite in Criar.
            grant.Status = ST_REVOGADO;
            grant.IsDeleted = true;
            // DataResposta is reused as the revoke time, so it overwrites the invitee's answer
            // time.
            grant.DataResposta = DateTime.UtcNow;
            await _context.SaveChangesAsync();

            if (_audit.IsEnabled)
            {
                await _audit.LogAsync(new AppAuditEntry
                {
                    Source = "Compartilhamento",
                    Operation = "INVITE_REVOKE",
                    Status = "OK",
                    UsuarioId = me,
                    EntityType = "ContaCompartilhamento",
                    EntityId = grant.ContaCompartilhamentoId,
                    Action = "DELETE"
                });
            }

            return Ok(new { mensagem = "Compartilhamento revogado." });
        }

        [HttpPut("{id:int}/permissao")]
        public async Task<IActionResult> AlterarPermissao(int id, [FromBody] AlterarPermissaoRequest req)
        {
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            // Validated the same way as in Criar, before the grant is even loaded.
            var permissao = (req.Permissao ?? string.Empty).Trim().ToUpperInvariant();
            if (permissao != PERM_VIEWER && permissao != PERM_COLLAB)
                return BadRequest(new { mensagem = "Permissão inválida." });

            var grant = await _context.ContaCompartilhamentos
                .FirstOrDefaultAsync(g => g.ContaCompartilhamentoId == id && !g.IsDeleted);
            // Owner-only, whatever the grant's status, so the permission of a pending invite can
            // also be changed.
            if (grant == null || grant.OwnerUsuarioId != me)
                return NotFound();

            grant.Permissao = permissao;
            await _context.SaveChangesAsync();

            if (_audit.IsEnabled)
            {
                await _audit.LogAsync(new AppAuditEntry
                {
                    Source = "Compartilhamento",
                    Operation = "INVITE_PERMISSION",
                    Status = "OK",
                    UsuarioId = me,
                    EntityType = "ContaCompartilhamento",
                    EntityId = grant.ContaCompartilhamentoId,
                    Action = "UPDATE",
                    DetailJson = $"{{\"permissao\":\"{permissao}\"}}"
                });
            }

            return Ok(new { mensagem = "Permissão atualizada.", permissao });
        }

        /// <summary>
        /// Order of preference is the raw icon bytes, then the string icon, then the logo URL, and
        /// null when none is present. All base64 sources are labeled as PNG whatever their real
        /// format.
        /// </summary>
        private static string? BuildIconeSrc(byte[]? icone, string? gxi, string? logoUrl)
        {
            if (icone is { Length: > 0 }) return $"data:image/png;base64,{Convert.ToBase64String(icone)}";
            if (!string.IsNullOrEmpty(gxi))
                return gxi.StartsWith("http") ? gxi : $"data:image/png;base64,{gxi}";
            if (!string.IsNullOrEmpty(logoUrl)) return logoUrl;
            return null;
        }

        /// <summary>Envia um arquivo de comprovante para um empréstimo</summary>
        [HttpPost("comprovante")]
        public async Task<IActionResult> UploadComprovante(IFormFile file)
        {
            if (!_feature.Enabled) return NotFound();
            var me = GetUsuarioId();
            if (me == 0) return Unauthorized();

            // Rejects empty uploads first, then anything over 5 MiB, which is 5 * 1024 * 1024 =
            // 5,242,880 bytes.
            if (file == null || file.Length == 0) return BadRequest("Arquivo inválido");
            if (file.Length > 5 * 1024 * 1024) return BadRequest("Arquivo muito grande. Máximo 5MB.");

            // The extension check is case-insensitive because the extension is lowercased, so
            // "FOTO.PNG" passes as ".png".
            var ext = Path.GetExtension(file.FileName)?.ToLowerInvariant();
            var extensoesPermitidas = new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp", ".pdf" };
            if (string.IsNullOrEmpty(ext) || !extensoesPermitidas.Contains(ext))
                return BadRequest($"Tipo não permitido. Aceitos: {string.Join(", ", extensoesPermitidas)}");

            using var stream = file.OpenReadStream();
            
            // Security: Validate magic bytes
            if (!await Helpers.FileMagicValidator.ValidateAsync(stream, ext))
                return BadRequest("O conteúdo do arquivo não corresponde à extensão.");

            // The content type comes from the already allowed extension, so the fallback branch is
            // not reached for any extension that passed the list above.
            string contentType = ext switch {
                ".pdf" => "application/pdf",
                ".png" => "image/png",
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                _ => "application/octet-stream"
            };

            // The name combines the caller's id with the current UTC tick count, which keeps two
            // uploads by the same user apart unless they land on the same tick.
            var nomeUnico = $"comprovante_{me}_{DateTime.UtcNow.Ticks}{ext}";
            var url = await _minio.UploadFileAsync(me, nomeUnico, stream, contentType);
            
            // Returns only the storage URL, without recording it against any loan or alert.
            return Ok(new { url });
        }
    }
}
