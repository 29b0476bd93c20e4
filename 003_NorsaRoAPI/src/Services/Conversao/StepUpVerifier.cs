using BCrypt.Net;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using OtpNet;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Reautentica um usuario logado antes de uma operacao sensivel. Aceita de forma
/// INDEPENDENTE:
///  - senha local (BCrypt) — vale se o usuario tem <see cref="Usuario.SenhaHash"/>;
///  - codigo TOTP — vale se o usuario tem 2FA habilitado.
///
/// Quem nao tem senha local (login so por Google/Apple) nao digita senha —
/// o fato de estar logado + o enforcement de assinatura na borda da API ja
/// separam o admin do visitante. Sem isso, exportacoes quebrariam para todo
/// admin que faz login por OAuth, que e o perfil de quem precisa exportar.
/// </summary>
public class StepUpVerifier : IStepUpVerifier
{
    private readonly AlvaVanContext _context;
    private readonly IAppAuditLogger _audit;
    private readonly ILogger<StepUpVerifier> _logger;

    public StepUpVerifier(AlvaVanContext context, IAppAuditLogger audit, ILogger<StepUpVerifier> logger)
    {
        _context = context;
        _audit = audit;
        _logger = logger;
    }

    /// <summary>
    /// TOTP is checked first, so when 2FA is active any password sent is ignored, and a user with
    /// only a password gets a missing-credential error if only a TOTP code is sent.
    /// </summary>
    public async Task<StepUpResult> VerifyAsync(short usuarioId, string? senha, string? totp, CancellationToken ct = default)
    {
        var u = await _context.Usuarios
            .AsNoTracking()
            .Where(x => x.UsuarioId == usuarioId)
            .Select(x => new { x.SenhaHash, x.TwoFactorEnabled, x.TwoFactorSecret })
            .FirstOrDefaultAsync(ct);

        // An unknown user is rejected without an audit entry, because there is no account to
        // attribute the failure to.
        if (u == null)
            return Reprovado("USUARIO_INVALIDO", "Usuário não encontrado.");

        // 1) TOTP tem precedencia quando o usuario ativou 2FA — mesmo que ele
        //    tambem tenha senha local, e o caminho mais forte.
        if (u.TwoFactorEnabled && !string.IsNullOrEmpty(u.TwoFactorSecret))
        {
            if (string.IsNullOrWhiteSpace(totp))
                return Reprovado("CREDENCIAL_AUSENTE", "Informe o código do seu aplicativo autenticador.");

            // The stored secret must be Base32, the same encoding the authenticator app was given.
            var totpSecret = Base32Encoding.ToBytes(u.TwoFactorSecret);
            var validator = new Totp(totpSecret);
            // The window accepts the previous, current and next time step. With the library's
            // default 30-second step, a code stays valid for about 90 seconds. Trim only removes
            // surrounding whitespace, such as a pasted newline.
            if (!validator.VerifyTotp(totp.Trim(), out _, new VerificationWindow(previous: 1, future: 1)))
            {
                await AuditarFalhaAsync(usuarioId, "TOTP");
                return Reprovado("TOTP_INVALIDO", "Código inválido. Tente o próximo código do aplicativo.");
            }

            return new StepUpResult { Ok = true, Metodo = "TOTP" };
        }

        // 2) Senha local, quando existe. Login externo nao tem essa coluna preenchida.
        if (!string.IsNullOrEmpty(u.SenhaHash))
        {
            if (string.IsNullOrWhiteSpace(senha))
                return Reprovado("CREDENCIAL_AUSENTE", "Confirme sua senha para continuar.");

            // The password is checked against the stored hash with these exact BCrypt settings, so
            // it only matches hashes created with the same settings.
            if (!BCrypt.Net.BCrypt.Verify(senha, u.SenhaHash, false, HashType.SHA384))
            {
                await AuditarFalhaAsync(usuarioId, "SENHA");
                return Reprovado("SENHA_INCORRETA", "Senha incorreta.");
            }

            return new StepUpResult { Ok = true, Metodo = "SENHA" };
        }

        // 3) Login social puro: reauth fica a cargo da assinatura ativa + JWT vivo.
        _logger.LogInformation(
            "[STEP-UP] Usuario {UserId} sem senha local (login externo) — reautenticação dispensada.",
            usuarioId);
        return new StepUpResult { Ok = true, Metodo = "SEM_SENHA_LOCAL" };
    }

    /// <summary>
    /// The method is interpolated into detailJson without escaping, so callers must pass only fixed
    /// literals without quotes, as "TOTP" and "SENHA" are.
    /// </summary>
    private async Task AuditarFalhaAsync(short usuarioId, string metodo)
    {
        _logger.LogWarning("[STEP-UP] Falha de reautenticação ({Metodo}) do usuario {UserId}.", metodo, usuarioId);
        await _audit.LogWarnAsync(
            source: "EXPORT",
            operation: "STEP_UP_FAILED",
            message: $"Reautenticação reprovada ({metodo}).",
            usuarioId: usuarioId,
            detailJson: $"{{\"metodo\":\"{metodo}\"}}");
    }

    /// <summary>
    /// Failures leave Metodo unset. Only Erro and Mensagem describe why the check was rejected.
    /// </summary>
    private static StepUpResult Reprovado(string erro, string mensagem) => new()
    {
        Ok = false,
        Erro = erro,
        Mensagem = mensagem
    };
}
