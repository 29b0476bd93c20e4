namespace NorsaRo.API.Services.SharedAccount;

/// <summary>Liga ao usuário os convites de compartilhamento pendentes feitos para o seu e-mail.</summary>
public interface IInviteActivationService
{
    Task<int> BindPendingInvitesAsync(string email, short userId);
}
