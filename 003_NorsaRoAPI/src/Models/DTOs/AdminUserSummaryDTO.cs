/*
 * Gives one row of an admin user list, joining identity, role and status with login, session,
 * subscription, onboarding, acquisition and deletion data. The class only stores values: counts
 * default to 0, flags to false, and optional fields to null.
 */
namespace NorsaRo.API.Models.DTOs
{
    public class AdminUserSummaryDTO
    {
        /// <summary>
        /// short, matching Usuario.UsuarioId, so values stay within -32,768 to 32,767.
        /// </summary>
        public short UsuarioId { get; set; }
        public string Nome { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public bool Ativo { get; set; }
        public bool EmailVerificado { get; set; }
        public DateTime? UltimoLogin { get; set; }
        public int TotalMovimentacoes { get; set; }
        public DateTime? DataCriacao { get; set; }
        public string? AppVersion { get; set; }
        public string? Platform { get; set; }
        public DateTime? LastAppLogin { get; set; }
        public string? RegistrationSource { get; set; }
        public string? ReferralSource { get; set; }
        public bool OnboardingCompleted { get; set; }
        public int TotalLogins { get; set; }
        public DateTime? FirstLoginDate { get; set; }
        public bool HasAccounts { get; set; }
        public string? SubscriptionPlan { get; set; }
        public DateTime? SubscriptionExpiration { get; set; }
        public bool IsPremium { get; set; }
        public bool MarketingUnsubscribed { get; set; }
        public string? DeletionReason { get; set; }
        public string? DeletionDescription { get; set; }
        public int Sessions7d { get; set; }
        public int Sessions30d { get; set; }
    }
}
