/*
 * Implements a device-code flow that links a desktop app to a web account. The app asks Codigo for
 * a code. The signed-in owner checks it with Pendente and approves it with their password in
 * Aprovar. Meanwhile the app polls Token until it gets a refresh token, a one-hour access token
 * and, if data consent was granted, an export token. After that, Renovar trades the rotating
 * refresh token for a new pair, and Meus, Revogar and Desvincular list or end links from the web
 * or from the desktop. Pending requests are DeviceCodeStore rows with purpose "VINCULO", and link
 * records and rotation go through VinculoDesktopService.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.AspNetCore.RateLimiting;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.API.Controllers
{
    // Vínculo do app desktop com a conta.
    [ApiController]
    [Route("api/Desktop/vinculo")]
    public class VinculoDesktopController : ControllerBase
    {
        /// <summary>
        /// Used directly to read users and links, to add security alerts, and to open the
        /// transaction that wraps approval.
        /// </summary>
        private readonly AlvaVanContext _context;
        private readonly IEditionService _edition;
        private readonly IConfiguration _config;
        private readonly DeviceCodeStore _codigos;
        private readonly VinculoDesktopService _vinculos;
        private readonly IEntitlementService _entitlements;
        private readonly IAppAuditLogger _audit;
        private readonly ILogger<VinculoDesktopController> _logger;

        /// <summary>
        /// Source tag stamped on every audit entry this controller writes.
        /// </summary>
        private const string AuditSource = "VINCULO_DESKTOP";

        public VinculoDesktopController(
            AlvaVanContext context,
            IEditionService edition,
            IConfiguration config,
            DeviceCodeStore codigos,
            VinculoDesktopService vinculos,
            IEntitlementService entitlements,
            IAppAuditLogger audit,
            ILogger<VinculoDesktopController> logger)
        {
            _context = context;
            _edition = edition;
            _config = config;
            _codigos = codigos;
            _vinculos = vinculos;
            _entitlements = entitlements;
            _audit = audit;
            _logger = logger;
        }

        /// <summary>
        /// In the local edition every action returns 404, so the linking routes look absent rather
        /// than failing.
        /// </summary>
        private bool Indisponivel => _edition.IsLocal;

        /// <summary>
        /// Passo 1 (desktop → aqui): o app pede um código.
        /// </summary>
        [HttpPost("device/code")]
        [AllowAnonymous]
        [EnableRateLimiting("auth")]
        public async Task<ActionResult<VinculoCodigoResponse>> Codigo([FromBody] VinculoCodigoRequest req)
        {
            if (Indisponivel) return NotFound();

            // Guid.Empty is rejected along with null, because approval later asserts that this id
            // has a value.
            if (req == null || req.InstalacaoPerfilId == null || req.InstalacaoPerfilId == Guid.Empty)
                return BadRequest(new { erro = "Pedido de vínculo sem identificador de perfil." });

            // "vinculo" is always requested, and "dados" is added only if the client lists it in
            // any casing; any other scope is dropped. For example, Escopos ["DADOS","x"] is stored
            // as "vinculo,dados".
            var escopos = new List<string> { "vinculo" };
            if (req.Escopos?.Any(e => string.Equals(e, "dados", StringComparison.OrdinalIgnoreCase)) == true)
                escopos.Add("dados");

            var pedido = await _codigos.CriarAsync(
                proposito: "VINCULO",
                dispositivo: req.Dispositivo,
                machineSeed: req.MachineSeed,
                instalacaoPerfilId: req.InstalacaoPerfilId,
                so: req.So,
                appVersao: req.AppVersao,
                escopos: string.Join(",", escopos));

            // The desktop import URL wins over the general app URL, and a trailing '/' is trimmed
            // to avoid a double slash before "/Vincular". With neither key set, the URI becomes
            // the relative "/Vincular".
            var baseUrl = (_config["Desktop:ImportacaoBaseUrl"] ?? _config["App:BaseUrl"] ?? "").TrimEnd('/');
            var verifUri = $"{baseUrl}/Vincular";

            // DeviceCode stays with the app for polling, while UserCode is what the person types;
            // the complete URI carries the escaped user code so the page can prefill it.
            return Ok(new VinculoCodigoResponse
            {
                DeviceCode = pedido.DeviceCode,
                UserCode = pedido.Linha.UserCode,
                VerificationUri = verifUri,
                VerificationUriComplete = $"{verifUri}?code={Uri.EscapeDataString(pedido.Linha.UserCode)}",
            });
        }

        /// <summary>
        /// Passo companheiro para a tela de aprovação: informa se o user_code é
        /// válido e pendente.
        /// </summary>
        [HttpGet("device/pendente")]
        [Authorize]
        public async Task<ActionResult<object>> Pendente([FromQuery] string code)
        {
            if (Indisponivel) return NotFound();

            // A null result is reported as encontrado=false with 200 instead of an error, so the
            // approval page can show its own message.
            var linha = await _codigos.AcharPendentePorUserCodeAsync(code, "VINCULO");
            if (linha == null)
                return Ok(new { encontrado = false });

            return Ok(new
            {
                encontrado = true,
                dispositivo = linha.Dispositivo,
                so = linha.SistemaOperacional,
                appVersao = linha.AppVersao,
                expiresAt = linha.ExpiresAt,
                jaAprovado = linha.AprovadoPorUsuarioId != null,
                escopos = (linha.EscoposPedidos ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries),
            });
        }

        /// <summary>
        /// Passo 2: o dono, na web, aprova o código informando a senha (step-up).
        /// </summary>
        [HttpPost("device/aprovar")]
        [Authorize]
        [EnableRateLimiting("auth")]
        public async Task<ActionResult<object>> Aprovar([FromBody] VinculoAprovarRequest req)
        {
            if (Indisponivel) return NotFound();

            // The user id comes from the session's "UsuarioId" claim, parsed as short; see
            // UsuarioIdDaSessao.
            var usuarioId = UsuarioIdDaSessao();
            if (usuarioId == null) return Unauthorized();

            var linha = await _codigos.AcharPendentePorUserCodeAsync(req?.Code, "VINCULO");
            if (linha == null)
                return BadRequest(new { erro = "Código não encontrado ou expirado. Gere outro no aplicativo." });

            var usuario = await _context.Usuarios
                .FirstOrDefaultAsync(u => u.UsuarioId == usuarioId.Value && !u.IsDeleted);
            if (usuario == null) return Unauthorized();

            // Accounts without a password hash cannot pass the step-up check, so approval is
            // refused before any password is compared.
            if (string.IsNullOrEmpty(usuario.SenhaHash))
                return BadRequest(new { erro = "Esta conta não tem senha definida. Defina uma senha antes de vincular um computador." });

            // The password is verified against the stored hash with BCrypt, non-enhanced mode and
            // HashType.SHA384. A blank or wrong password is audited with only the device name and
            // yields 400.
            if (string.IsNullOrWhiteSpace(req.Senha)
                || !BCrypt.Net.BCrypt.Verify(req.Senha, usuario.SenhaHash, false, BCrypt.Net.HashType.SHA384))
            {
                await _audit.LogWarnAsync(AuditSource, "aprovar", "senha incorreta no step-up", usuarioId,
                    Json(new { dispositivo = linha.Dispositivo }));
                return BadRequest(new { erro = "Senha incorreta." });
            }

            // Data is granted only when both hold: the app asked for "dados" and the user ticked
            // CopiarDados. Either one alone produces a link-only grant.
            var concedeDados = (linha.EscoposPedidos ?? "").Contains("dados", StringComparison.OrdinalIgnoreCase) && req.CopiarDados;

            var concedidos = new List<string> { "vinculo" };
            if (concedeDados) concedidos.Add("dados");

            // Link creation and the approval of the code row are committed together; if anything
            // throws before CommitAsync, disposing tx rolls back what ran inside it.
            await using var tx = await _context.Database.BeginTransactionAsync();

            // The nickname falls back to the device name. The ! on InstalacaoPerfilId relies on
            // Codigo having refused requests without it.
            var criado = await _vinculos.CriarAsync(
                usuarioId.Value, linha.InstalacaoPerfilId!.Value,
                string.IsNullOrWhiteSpace(req.Apelido) ? linha.Dispositivo : req.Apelido,
                linha.SistemaOperacional, linha.AppVersao, linha.MachineSeed, Ip());

            // The first save records who approved it, when, the status and the granted scopes.
            linha.AprovadoPorUsuarioId = usuarioId.Value;
            linha.AprovadoEm = DateTime.UtcNow;
            linha.Status = "APPROVED";
            linha.EscoposConcedidos = string.Join(",", concedidos);
            await _context.SaveChangesAsync();

            // VinculoId is written only after the link exists. Token keeps answering "pending"
            // until both the approver and this id are set.
            linha.VinculoId = criado.Vinculo.VinculoId;
            await _context.SaveChangesAsync();
            await tx.CommitAsync();

            // The consent audit runs after the commit, so it is only written for a link that was
            // actually saved.
            await _audit.LogAsync(new AppAuditEntry
            {
                Source = AuditSource, Operation = "aprovar", Status = "OK",
                UsuarioId = usuarioId, Action = "consentimento",
                DetailJson = Json(new { linha.Dispositivo, criado.Vinculo.VinculoId, escopos = linha.EscoposConcedidos, ip = Ip() }),
            });

            // The alert is written outside the transaction, and AvisarAsync swallows its own
            // failures, so approval has already succeeded by this point.
            await AvisarAsync(usuarioId.Value, linha.Dispositivo, concedeDados);

            return Ok(new { ok = true, copiarDados = concedeDados });
        }

        /// <summary>
        /// Passo 3: o desktop faz polling aqui.
        /// </summary>
        [HttpPost("device/token")]
        [AllowAnonymous]
        public async Task<ActionResult<object>> Token([FromBody] VinculoTokenRequest req, [FromQuery] string deviceCode)
        {
            if (Indisponivel) return NotFound();

            // The device code from the query string wins; the body's RefreshToken field is read as
            // the code only when the query is absent.
            var codigo = deviceCode ?? req?.RefreshToken;
            var linha = await _codigos.AcharPorDeviceCodeAsync(codigo, "VINCULO");
            // Unknown and already consumed codes both answer "pending", so a poller gets no signal
            // that tells them apart.
            if (linha == null || linha.Status == "CONSUMED")
                return Ok(new { status = "pending" });

            // Each poll is recorded; a true result means this poll came too soon after the
            // previous one, and the client is told to slow down.
            if (await _codigos.RegistrarConsultaEDevolverSeApressadoAsync(linha))
                return Ok(new { status = "slow_down" });

            if (linha.AprovadoPorUsuarioId == null || linha.VinculoId == null)
                return Ok(new { status = "pending" });

            // The link may have been revoked or removed between approval and this poll; then the
            // client keeps seeing "pending".
            var vinculo = await _context.DesktopVinculos.FirstOrDefaultAsync(v => v.VinculoId == linha.VinculoId.Value);
            if (vinculo == null || !vinculo.EstaVivo)
                return Ok(new { status = "pending" });

            // Rotation produces the refresh token the desktop will present to Renovar from now on.
            var rotacao = await _vinculos.RotacionarPorVinculoAsync(vinculo, Ip());

            var usuario = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == vinculo.UsuarioId);
            if (usuario == null)
                return Ok(new { status = "pending" });

            // Export só quando houve consentimento para os dados.
            string exportToken = null;
            // The export token is issued only when "dados" was among the granted scopes, and it is
            // valid for 10 minutes.
            if ((linha.EscoposConcedidos ?? "").Contains("dados", StringComparison.OrdinalIgnoreCase))
                exportToken = _codigos.EmitirExportToken(linha, minutos: 10);

            // ConsumirAsync returns false when a concurrent poll consumed the row first; only the
            // winner receives the tokens.
            var consumido = await _codigos.ConsumirAsync(linha);
            if (!consumido) return Ok(new { status = "pending" }); // outro polling ganhou a corrida

            return Ok(new
            {
                status = "approved",
                refreshToken = rotacao.RefreshToken,
                token = GerarAccessToken(usuario),
                exportToken,
                usuario = MapearConta(usuario),
                direitos = await DireitosAsync(usuario.UsuarioId),
            });
        }

        /// <summary>
        /// Troca o refresh token rotativo por um novo par (rotação estilo OAuth).
        /// </summary>
        [HttpPost("token")]
        [AllowAnonymous]
        [EnableRateLimiting("vinculo")]
        public async Task<ActionResult<object>> Renovar([FromBody] VinculoTokenRequest req)
        {
            if (Indisponivel) return NotFound();

            var rotacao = await _vinculos.RotacionarAsync(req?.RefreshToken, Ip());
            if (!rotacao.Ok)
            {
                // Revoked and compromised refusals are named in the 401 body; any other refusal,
                // such as an unknown or empty token, is reported as "invalido".
                var motivo = rotacao.Recusa switch
                {
                    VinculoDesktopService.MotivoRecusa.Revogado => "revogado",
                    VinculoDesktopService.MotivoRecusa.Comprometido => "comprometido",
                    _ => "invalido",
                };
                return Unauthorized(new { erro = motivo });
            }

            // A deleted or missing account is answered like a revoked link, even though the
            // rotation already succeeded.
            var usuario = await _context.Usuarios
                .FirstOrDefaultAsync(u => u.UsuarioId == rotacao.Vinculo.UsuarioId && !u.IsDeleted);
            if (usuario == null)
                return Unauthorized(new { erro = "revogado" });

            return Ok(new
            {
                token = GerarAccessToken(usuario),
                refreshToken = rotacao.RefreshToken,
                conta = MapearConta(usuario),
                direitos = await DireitosAsync(usuario.UsuarioId),
            });
        }

        /// <summary>Vínculos da conta — aba Configurações.</summary>
        [HttpGet("meus")]
        [Authorize]
        public async Task<ActionResult<object>> Meus()
        {
            if (Indisponivel) return NotFound();

            var usuarioId = UsuarioIdDaSessao();
            if (usuarioId == null) return Unauthorized();

            // Only active links are listed, most recently used first; a link never used sorts by
            // its creation date.
            var lista = await _context.DesktopVinculos
                .Where(v => v.UsuarioId == usuarioId.Value && v.Status == "ATIVO")
                .OrderByDescending(v => v.UltimoUsoEm ?? v.CriadoEm)
                .Select(v => new
                {
                    v.VinculoId, v.Apelido, v.SistemaOperacional,
                    v.AppVersao, v.CriadoEm, v.UltimoUsoEm,
                })
                .ToListAsync();

            return Ok(lista);
        }

        /// <summary>Revoga por id.</summary>
        [HttpPost("{id:int}/revogar")]
        [Authorize]
        public async Task<ActionResult<object>> Revogar(int id)
        {
            if (Indisponivel) return NotFound();

            var usuarioId = UsuarioIdDaSessao();
            if (usuarioId == null) return Unauthorized();

            // Filtering by the session user means another account's link id gives 404, the same as
            // an id that does not exist.
            var vinculo = await _context.DesktopVinculos.FirstOrDefaultAsync(v => v.VinculoId == id && v.UsuarioId == usuarioId.Value);
            if (vinculo == null) return NotFound();

            // "USUARIO" marks a revocation made from the web, while Desvincular passes "DESKTOP".
            await _vinculos.RevogarAsync(vinculo, "USUARIO");
            await _audit.LogAsync(new AppAuditEntry
            {
                Source = AuditSource, Operation = "revogar", Status = "OK", UsuarioId = usuarioId,
                DetailJson = Json(new { vinculoId = id, apelido = vinculo.Apelido, ip = Ip() }),
            });
            return Ok(new { ok = true });
        }

        /// <summary>O computador desvincula POR ELE MESMO (Configurações, no app).</summary>
        [HttpPost("desvincular")]
        [AllowAnonymous]
        [EnableRateLimiting("vinculo")]
        public async Task<ActionResult<object>> Desvincular([FromBody] VinculoTokenRequest req)
        {
            if (Indisponivel) return NotFound();

            var vinculo = await _vinculos.AcharPorTokenAsync(req?.RefreshToken);
            // An unknown token still answers ok, so repeating the call or unlinking an already
            // revoked computer does not fail.
            if (vinculo == null) return Ok(new { ok = true });

            await _vinculos.RevogarAsync(vinculo, "DESKTOP");
            return Ok(new { ok = true });
        }

        // ───────────────────────────── helpers ─────────────────────────────

        private string GerarAccessToken(Usuario usuario)
        {
            var key = _config["Jwt:Key"];
            // Fails fast with an exception when the key is missing or shorter than 32 characters;
            // its UTF-8 bytes are used as the HMAC-SHA256 key.
            if (string.IsNullOrEmpty(key) || key.Length < 32)
                throw new InvalidOperationException("Jwt:Key ausente ou curta demais.");

            var creds = new SigningCredentials(new SymmetricSecurityKey(System.Text.Encoding.UTF8.GetBytes(key)), SecurityAlgorithms.HmacSha256);
            // "origem" marks tokens issued to the desktop, and a fresh Jti makes each token
            // unique. A null role becomes "User", and the first-access flag becomes "true" or
            // "false".
            var claims = new List<Claim>
            {
                new Claim("sub", usuario.UsuarioEmail),
                new Claim("UsuarioId", usuario.UsuarioId.ToString()),
                new Claim("UsuarioPrimeiroAcesso", (usuario.UsuarioPrimeiroAcesso ?? false).ToString().ToLower()),
                new Claim(ClaimTypes.Role, usuario.UsuarioRole ?? "User"),
                new Claim("origem", "desktop"),
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
            };

            // Issuer and audience fall back to fixed defaults when they are not configured.
            var token = new JwtSecurityToken(
                issuer: _config["Jwt:Issuer"] ?? "auth.example",
                audience: _config["Jwt:Audience"] ?? "norsaro-users",
                claims: claims,
                // Curto: revogar o vínculo só corta o acesso quando este token vence; o app renova pelo refresh token ao receber 401.
                expires: DateTime.UtcNow.AddHours(1),
                signingCredentials: creds);

            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        /// <summary>
        /// Null name parts and email become empty strings, so the desktop always receives strings.
        /// </summary>
        private static ContaVinculadaDTO MapearConta(Usuario u) => new()
        {
            UsuarioId = u.UsuarioId,
            Nome = u.UsuarioNome ?? "",
            Sobrenome = u.UsuarioSobrenome ?? "",
            Email = u.UsuarioEmail ?? "",
        };

        /// <summary>
        /// Shapes the account's entitlements for the desktop, and both Token and Renovar return it.
        /// </summary>
        private async Task<object> DireitosAsync(short usuarioId)
        {
            var e = await _entitlements.GetAsync(usuarioId);
            return new
            {
                plano = e.PlanoNome,
                isPremiumPago = e.IsPremiumPago,
                isTrial = e.IsTrial,
                contasMax = e.ContasMax == int.MaxValue ? -1 : e.ContasMax,
                cartoesMax = e.CartoesMax == int.MaxValue ? -1 : e.CartoesMax,
                openFinanceMax = e.OpenFinanceMax == int.MaxValue ? -1 : e.OpenFinanceMax,
                aiEnabled = e.AiEnabled,
                premiumFeatures = e.PremiumFeatures,
                trialEndsAt = e.TrialEndsAt,
                assinaturaExpiraEm = e.AssinaturaExpiraEm,
            };
        }

        private short? UsuarioIdDaSessao()
        {
            var claim = User.FindFirst("UsuarioId")?.Value;
            // A missing claim, non-numeric text or a value outside the short range (e.g. "40000")
            // gives null, and callers turn that into 401.
            return short.TryParse(claim, out var id) ? id : null;
        }

        /// <summary>
        /// Can be null when the connection has no remote address, and it is stored and audited as
        /// such.
        /// </summary>
        private string Ip() => HttpContext.Connection.RemoteIpAddress?.ToString();

        private static string Json(object o) => JsonSerializer.Serialize(o);

        // Best-effort de propósito: não pode derrubar a aprovação. Mais vale o
        // vínculo nascer sem aviso do que o aviso barrar o vínculo.
        private async Task AvisarAsync(short usuarioId, string dispositivo, bool copiou)
        {
            try
            {
                // A request without a device name is described generically in the message.
                var nome = dispositivo ?? "um computador";
                var msg = $"O MoneyGenie instalado em {nome} foi ligado à sua conta"
                    + (copiou ? " e copiou os seus dados." : ".")
                    + " Se não foi você, entre em Configurações, desvincule esse computador e troque a sua senha.";

                // The alert is unread and of type "SEGURANCA", with a new SyncId and UpdatedAt in
                // Unix milliseconds.
                _context.Set<AlertaUsuario>().Add(new AlertaUsuario
                {
                    UsuarioId = usuarioId,
                    AlertaTipo = "SEGURANCA",
                    AlertaTitulo = "Um computador foi vinculado à sua conta",
                    AlertaMensagem = msg,
                    AlertaData = DateTime.UtcNow,
                    AlertaLido = false,
                    SyncId = Guid.NewGuid(),
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    IsDeleted = false,
                });
                await _context.SaveChangesAsync();
            }
            catch (Exception ex)
            {
                // Only the innermost exception message is logged, and the error is not rethrown.
                _logger.LogWarning("[VINCULO] não consegui gravar o aviso: {Erro}", ex.GetBaseException().Message);
            }
        }
    }
}
