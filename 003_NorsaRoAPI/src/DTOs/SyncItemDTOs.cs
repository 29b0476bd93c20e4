namespace NorsaRo.API.DTOs
{
    /// <summary>
    /// Uma alteração enviada pelo app no push de sync (<see cref="SyncPushRequest.Changes"/>).
    /// Payload traz o DTO de sync da entidade em JSON.
    /// </summary>
    public class EntityChange
    {
        public string EntityType { get; set; } = string.Empty;
        public string EntityId { get; set; } = string.Empty;
        /// <summary>INSERT, UPDATE (UPSERT é tratado como UPDATE) ou DELETE.</summary>
        public string Action { get; set; } = string.Empty;
        public string? Payload { get; set; }
        /// <summary>Dono da conta compartilhada a que a alteração se refere; 0 = o próprio usuário.</summary>
        public short OwnerUsuarioId { get; set; }
        /// <summary>Momento da alteração no cliente (Unix ms); entre versões da mesma entidade vale a mais recente.</summary>
        public long Timestamp { get; set; }
    }

    /// <summary>Alteração do push que falhou ao ser aplicada.</summary>
    public class SyncError
    {
        public string? EntityType { get; set; }
        public string? EntityId { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }

    /// <summary>Dados do usuário trocados no sync (pull e push).</summary>
    public class UsuarioSyncDTO
    {
        public short UsuarioId { get; set; }
        public string? UsuarioNome { get; set; }
        public string? UsuarioEmail { get; set; }
        public string? UsuarioCelular { get; set; }
        public bool UsuarioStatus { get; set; }
        public long UpdatedAt { get; set; }
        public bool IsDeleted { get; set; }
        public bool IsPremium { get; set; }
    }
}
