namespace NorsaRo.API.Controllers
{
    /// <summary>Perfis do desktop (vários usuários locais no mesmo computador).</summary>
    public sealed class NovoPerfilRequest
    {
        public string? Nome { get; set; }
    }

    public sealed class ApagarPerfilRequest
    {
        /// <summary>Nome do perfil digitado pelo usuário — confirmação explícita do
        /// apagamento.</summary>
        public string? ConfirmarNome { get; set; }
    }

    /// <summary>Perfil pronto para uso: identidade e token de acesso.</summary>
    public sealed class LocalProfileResponse
    {
        public short UsuarioId { get; set; }
        public string Nome { get; set; } = "";
        public string Token { get; set; } = "";
        /// <summary>
        /// Flags the profile's first use so the client can run its first-access flow.
        /// </summary>
        public bool PrimeiroAcesso { get; set; }
        public bool PrecisaVincular { get; set; }
    }
}
