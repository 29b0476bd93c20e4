namespace NorsaRo.API.Services.Conversao;

/// <summary>Reconfirmação de identidade (senha ou TOTP) antes de uma ação sensível.</summary>
public interface IStepUpVerifier
{
    Task<StepUpResult> VerifyAsync(short usuarioId, string? senha, string? totp, CancellationToken ct = default);
}
