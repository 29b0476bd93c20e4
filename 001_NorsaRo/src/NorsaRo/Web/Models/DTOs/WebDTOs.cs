namespace NorsaRo.Web.Models.DTOs;

/// <summary>
/// Transferência fixa (mensal) criada pela tela de transferências fixas.
/// </summary>
public class CreateFixedTransferRequestDTO
{
    public short ContaOrigemId { get; set; }
    public short ContaDestinoId { get; set; }
    public decimal Valor { get; set; }
    public string Descricao { get; set; } = string.Empty;
    public int DiaVencimento { get; set; }
    public DateTime? DataFim { get; set; }
    public string? Observacao { get; set; }
    public short OwnerUsuarioId { get; set; }
}

/// <summary>
/// Formulário do perfil: dados pessoais e troca de senha.
/// </summary>
public class UpdateProfileDTO
{
    public short UsuarioId { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Sobrenome { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public bool TwoFactorEnabled { get; set; }
    public bool HasLocalPassword { get; set; }
    public List<ActiveSubscriptionDTO> ActiveSubscriptions { get; set; } = new();
    public string? CurrentPassword { get; set; }
    public string? NewPassword { get; set; }
    public string? ConfirmPassword { get; set; }
}

/// <summary>
/// Template de e-mail de marketing (api/MarketingTemplates).
/// </summary>
public class MarketingTemplateDTO
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public MarketingTemplateType TemplateType { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string BodyContent { get; set; } = string.Empty;
    public string? ActionText { get; set; }
    public string? ActionUrl { get; set; }
    public bool Active { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Usuário que pode ser anonimizado (LGPD), na lista do admin.
/// </summary>
public class AnonymizeEligibleDTO
{
    public short UsuarioId { get; set; }
    public string? UsuarioNome { get; set; }
    public string? UsuarioEmail { get; set; }
}

/// <summary>
/// Mês do histórico do Carnê-Leão (api/CarneLeo/History).
/// </summary>
public class CarneLeoMensalDTO
{
    public int MesAno { get; set; }
    public decimal ReceitaTotal { get; set; }
    public decimal DeducaoTotal { get; set; }
    public decimal IRCalculado { get; set; }
    public bool Pago { get; set; }
}
