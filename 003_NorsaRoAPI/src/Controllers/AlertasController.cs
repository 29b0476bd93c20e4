/*
 * Exposes the signed-in user's alerts over HTTP: listing, reading, counting unread, marking as
 * read, deleting, saving alert settings, running alert checks on demand, registering a device's
 * FCM push token, sending an admin-only test alert and a diagnostic summary. Each action gets the
 * user id from the caller's claims through GetUsuarioId and passes it, with any route or body
 * values, to the injected IAlertaService, which does all the data work. The controller itself
 * keeps no state besides that service. Each action runs inside a try/catch that turns any
 * exception into a 500 response with a fixed message plus the exception text.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Services;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Controllers;

/// <summary>
/// With [ApiController] and the route template, these endpoints live under api/Alertas, and the
/// class-level [Authorize] means every action needs an authenticated caller.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class AlertasController : ControllerBase
{
    /// <summary>
    /// The only dependency; every read and write in the actions below goes through this service.
    /// </summary>
    private readonly IAlertaService _alertaService;

    public AlertasController(IAlertaService alertaService)
    {
        _alertaService = alertaService;
    }

    /// <summary>
    /// Resolves the caller's id by reading the "nameid" claim first and falling back to "UsuarioId"
    /// when the first is absent.
    /// </summary>
    private short GetUsuarioId()
    {
        var claim = User.FindFirst("nameid")?.Value
                    ?? User.FindFirst("UsuarioId")?.Value;
        // With no claim at all the string "0" is parsed, so the id is 0 rather than an error; a
        // claim of "12" gives 12, while a non-numeric value or one above 32767, such as "40000",
        // makes short.Parse throw. Every action calls this inside its try, so those throws become
        // 500 responses.
        return short.Parse(claim ?? "0");
    }

    // ========== ALERTAS ==========

    /// <summary>
    /// Lista alertas do usuário
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<List<AlertaUsuario>>> ListarAlertas(
        [FromQuery] bool? apenasNaoLidos = null,
        [FromQuery] int limite = 50)
    {
        try
        {
            var usuarioId = GetUsuarioId();
            // Both query values go to the service unchanged: apenasNaoLidos stays null when the
            // query string omits it, and limite defaults to 50.
            var alertas = await _alertaService.ListarAlertasAsync(usuarioId, apenasNaoLidos, limite);
            return Ok(alertas);
        }
        catch (Exception ex)
        {
            // Reached by service failures and also by an unparsable user claim, since GetUsuarioId
            // runs inside the same try.
            return StatusCode(500, new { message = "Erro ao listar alertas", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Obtém um alerta específico
    /// </summary>
    [HttpGet("{id}")]
    public async Task<ActionResult<AlertaUsuario>> ObterAlerta(int id)
    {
        try
        {
            var usuarioId = GetUsuarioId();
            // The user id goes along with the alert id, and a null result is reported as 404
            // rather than as an error.
            var alerta = await _alertaService.ObterAlertaAsync(id, usuarioId);

            if (alerta == null)
            {
                return NotFound(new { message = "Alerta não encontrado" });
            }

            return Ok(alerta);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao obter alerta", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Conta alertas não lidos
    /// </summary>
    [HttpGet("count")]
    public async Task<ActionResult<int>> ContarNaoLidos()
    {
        try
        {
            var usuarioId = GetUsuarioId();
            var count = await _alertaService.ContarNaoLidosAsync(usuarioId);
            // The count is wrapped in an anonymous object, so the JSON body is {"count": n} and
            // not a bare number, despite the declared ActionResult<int>.
            return Ok(new { count });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao contar alertas", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Marca alerta como lido
    /// </summary>
    [HttpPut("{id}/marcar-lido")]
    public async Task<ActionResult> MarcarComoLido(int id)
    {
        try
        {
            var usuarioId = GetUsuarioId();
            // Any false return from the service is mapped to 404, so a missing alert and a refused
            // update look the same to the client.
            var sucesso = await _alertaService.MarcarComoLidoAsync(id, usuarioId);

            if (!sucesso)
            {
                return NotFound(new { message = "Alerta não encontrado" });
            }

            return Ok(new { message = "Alerta marcado como lido" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao marcar alerta como lido", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Marca todos os alertas como lidos
    /// </summary>
    [HttpPut("marcar-todos-lidos")]
    public async Task<ActionResult> MarcarTodosComoLidos()
    {
        try
        {
            var usuarioId = GetUsuarioId();
            // The returned number is only echoed in the message; for example 3 gives "3 alerta(s)
            // marcado(s) como lido(s)".
            var count = await _alertaService.MarcarTodosComoLidosAsync(usuarioId);
            return Ok(new { message = $"{count} alerta(s) marcado(s) como lido(s)" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao marcar alertas como lidos", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Exclui um alerta
    /// </summary>
    [HttpDelete("{id}")]
    public async Task<ActionResult> ExcluirAlerta(int id)
    {
        try
        {
            var usuarioId = GetUsuarioId();
            // As with marking as read, a false result becomes a 404 with the same "not found"
            // message.
            var sucesso = await _alertaService.ExcluirAlertaAsync(id, usuarioId);

            if (!sucesso)
            {
                return NotFound(new { message = "Alerta não encontrado" });
            }

            return Ok(new { message = "Alerta excluído com sucesso" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao excluir alerta", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Exclui todos os alertas do usuário
    /// </summary>
    [HttpDelete]
    public async Task<ActionResult> ExcluirTodosAlertas()
    {
        try
        {
            var usuarioId = GetUsuarioId();
            // Removes every alert for this user and reports how many the service says it removed.
            var count = await _alertaService.ExcluirTodosAlertasAsync(usuarioId);
            return Ok(new { message = $"{count} alerta(s) excluído(s)" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao excluir todos os alertas", detalhes = ex.Message });
        }
    }

    // ========== CONFIGURAÇÕES ==========

    /// <summary>
    /// Obtém configurações de alertas do usuário
    /// </summary>
    [HttpGet("configuracao")]
    public async Task<ActionResult<ConfiguracaoAlerta>> ObterConfiguracao()
    {
        try
        {
            var usuarioId = GetUsuarioId();
            // Whatever the service returns is sent back as is; this action builds no default
            // settings itself.
            var config = await _alertaService.ObterConfiguracaoAsync(usuarioId);
            return Ok(config);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao obter configuração", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Salva configurações de alertas do usuário
    /// </summary>
    [HttpPost("configuracao")]
    public async Task<ActionResult<ConfiguracaoAlerta>> SalvarConfiguracao([FromBody] ConfiguracaoAlertaDTO dto)
    {
        try
        {
            var usuarioId = GetUsuarioId();

            // A new entity is built from the DTO on each save, carrying no existing record id, so
            // whether it replaces or adds settings is up to the service. Each save gets a fresh
            // SyncId, an UpdatedAt in Unix milliseconds (the number of milliseconds since
            // 1970-01-01 UTC at the moment of the call), and IsDeleted set to false.
            var config = new ConfiguracaoAlerta
            {
                UsuarioId = usuarioId,
                AlertaVencimentoAtivo = dto.AlertaVencimentoAtivo,
                AlertaVencimentoDiasAntecedencia = dto.AlertaVencimentoDiasAntecedencia,
                AlertaOrcamentoAtivo = dto.AlertaOrcamentoAtivo,
                AlertaOrcamentoPercentual80 = dto.AlertaOrcamentoPercentual80,
                AlertaOrcamentoPercentual100 = dto.AlertaOrcamentoPercentual100,
                AlertaSaldoBaixoAtivo = dto.AlertaSaldoBaixoAtivo,
                AlertaSaldoBaixoValor = dto.AlertaSaldoBaixoValor,
                AlertaFaturaCartaoAtivo = dto.AlertaFaturaCartaoAtivo,
                AlertaFaturaCartaoDiasAntecedencia = dto.AlertaFaturaCartaoDiasAntecedencia,
                AlertaAnomaliaAtivo = dto.AlertaAnomaliaAtivo,
                CanalEmailAtivo = dto.CanalEmailAtivo,
                CanalPushAtivo = dto.CanalPushAtivo,
                CanalSMSAtivo = dto.CanalSMSAtivo,
                SyncId = Guid.NewGuid(),
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                IsDeleted = false
            };

            // The entity returned by the service, not the one built above, becomes the response
            // body.
            var resultado = await _alertaService.SalvarConfiguracaoAsync(config);
            return Ok(resultado);
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao salvar configuração", detalhes = ex.Message });
        }
    }

    // ========== VERIFICAÇÃO MANUAL ==========

    /// <summary>
    /// Força verificação de todos os tipos de alertas (para teste)
    /// </summary>
    [HttpPost("verificar")]
    public async Task<ActionResult> VerificarAlertas()
    {
        try
        {
            var usuarioId = GetUsuarioId();
            // The number is the count of alerts the service reports it created across all check
            // types for this user.
            var count = await _alertaService.ExecutarTodasVerificacoesAsync(usuarioId);
            return Ok(new { message = $"{count} alerta(s) criado(s)" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao verificar alertas", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Verifica alertas de vencimento
    /// </summary>
    [HttpPost("verificar/vencimento")]
    public async Task<ActionResult> VerificarVencimento()
    {
        try
        {
            var usuarioId = GetUsuarioId();
            var count = await _alertaService.VerificarAlertasVencimentoAsync(usuarioId);
            return Ok(new { message = $"{count} alerta(s) de vencimento criado(s)" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao verificar vencimentos", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Verifica alertas de orçamento
    /// </summary>
    [HttpPost("verificar/orcamento")]
    public async Task<ActionResult> VerificarOrcamento()
    {
        try
        {
            var usuarioId = GetUsuarioId();
            var count = await _alertaService.VerificarAlertasOrcamentoAsync(usuarioId);
            return Ok(new { message = $"{count} alerta(s) de orçamento criado(s)" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao verificar orçamentos", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Verifica alertas de saldo baixo
    /// </summary>
    [HttpPost("verificar/saldo")]
    public async Task<ActionResult> VerificarSaldo()
    {
        try
        {
            var usuarioId = GetUsuarioId();
            var count = await _alertaService.VerificarAlertasSaldoBaixoAsync(usuarioId);
            return Ok(new { message = $"{count} alerta(s) de saldo baixo criado(s)" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao verificar saldo", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Verifica alertas de fatura de cartão
    /// </summary>
    [HttpPost("verificar/fatura")]
    public async Task<ActionResult> VerificarFatura()
    {
        try
        {
            var usuarioId = GetUsuarioId();
            var count = await _alertaService.VerificarAlertasFaturaCartaoAsync(usuarioId);
            return Ok(new { message = $"{count} alerta(s) de fatura criado(s)" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao verificar faturas", detalhes = ex.Message });
        }
    }

    // ========== FCM PUSH NOTIFICATIONS ==========

    /// <summary>
    /// Atualiza o token FCM do dispositivo do usuario
    /// </summary>
    [HttpPost("fcm-token")]
    public async Task<ActionResult> AtualizarFcmToken([FromBody] FcmTokenDTO dto)
    {
        try
        {
            var usuarioId = GetUsuarioId();

            // Null or empty tokens are rejected with 400 before the service is called; a token
            // made only of spaces still passes.
            if (string.IsNullOrEmpty(dto.FcmToken))
            {
                return BadRequest(new { message = "Token FCM inválido" });
            }

            var sucesso = await _alertaService.AtualizarFcmTokenAsync(usuarioId, dto.FcmToken);

            // A false result from the service is reported as 500 without exception details, unlike
            // the catch below.
            if (!sucesso)
            {
                return StatusCode(500, new { message = "Erro ao atualizar token FCM" });
            }

            return Ok(new { message = "Token FCM atualizado com sucesso" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao atualizar token FCM", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Cria um alerta de teste para verificar funcionamento do FCM (apenas Admin)
    /// </summary>
    [HttpPost("teste")]
    [Authorize(Roles = "Admin")]
    public async Task<ActionResult> CriarAlertaTeste([FromBody] AlertaTesteDTO dto)
    {
        try
        {
            var usuarioId = GetUsuarioId();

            // The body may be null; each of Tipo, Titulo and Mensagem falls back to its own
            // default on its own. The extra data dictionary always carries "tipo" = "teste",
            // whatever dto.Tipo holds.
            var sucesso = await _alertaService.CriarEEnviarAlertaAsync(
                usuarioId,
                dto?.Tipo ?? "TESTE",
                dto?.Titulo ?? "🧪 Alerta de Teste",
                dto?.Mensagem ?? "Este é um alerta de teste do sistema NorsaRo.",
                new Dictionary<string, string> { { "tipo", "teste" } }
            );

            if (!sucesso)
            {
                return StatusCode(500, new { message = "Erro ao criar alerta de teste" });
            }

            return Ok(new { message = "Alerta de teste criado e enviado com sucesso" });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro ao criar alerta de teste", detalhes = ex.Message });
        }
    }

    /// <summary>
    /// Diagnóstico do sistema de alertas
    /// </summary>
    [HttpGet("diagnostico")]
    public async Task<ActionResult> Diagnostico()
    {
        try
        {
            var usuarioId = GetUsuarioId();

            // Reuses the settings lookup so the response shows whether settings exist for this
            // user (configuracao is true only when config is non-null), along with the parsed id,
            // which shows 0 when no id claim was present.
            var config = await _alertaService.ObterConfiguracaoAsync(usuarioId);

            return Ok(new
            {
                message = "Sistema funcionando!",
                usuarioId = usuarioId,
                configuracao = config != null,
                config = config
            });
        }
        catch (Exception ex)
        {
            return StatusCode(500, new { message = "Erro no diagnóstico", detalhes = ex.Message });
        }
    }
}
