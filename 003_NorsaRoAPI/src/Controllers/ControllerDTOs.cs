namespace NorsaRo.API.Models.DTOs;

// Corpos de requisição e respostas que só os controllers usam.

/// <summary>Login/cadastro via Google ou Apple (POST api/Auth/external-login).</summary>
public class ExternalAuthRequest
{
    public string Provider { get; set; } = "";
    public string? IdToken { get; set; }
    public string? ProviderKey { get; set; }
    public string? ProviderUserId { get; set; }
    public string Email { get; set; } = "";
    public string? Name { get; set; }
    public string? RegistrationSource { get; set; }
}

/// <summary>Troca de senha do usuário autenticado (POST api/Auth/change-password).</summary>
public class ChangePasswordRequest
{
    public string? CurrentPassword { get; set; }
    public string NewPassword { get; set; } = "";
}

/// <summary>Uso de LLM agregado por usuário, provedor e modelo (GET api/Admin/stats/llm-usage).</summary>
public class AdminLlmUsageDTO
{
    public short UsuarioId { get; set; }
    public string? UsuarioNome { get; set; }
    public string? UsuarioEmail { get; set; }
    public string? Provider { get; set; }
    public string? Model { get; set; }
    public int TotalRequests { get; set; }
    public long TotalInputTokens { get; set; }
    public long TotalOutputTokens { get; set; }
    public decimal TotalCost { get; set; }
    public DateTime LastUsage { get; set; }
}

/// <summary>Push enviado pelo admin a um usuário (POST api/Admin/users/{id}/send-push).</summary>
public class AdminPushNotificationDTO
{
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public string? Link { get; set; }
}

/// <summary>Produto/plano à venda (GET api/Billing/Products).</summary>
public class ProductDTO
{
    public short ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string ProductDescription { get; set; } = "";
    public decimal Price { get; set; }
    public string GoogleProductId { get; set; } = "";
    public string Period { get; set; } = "";
    public bool IsActive { get; set; }
}

/// <summary>Janela e mínimo de ocorrências do treino global de categorização.</summary>
public class CategorizacaoTrainRequestDTO
{
    public DateTime? DataInicio { get; set; }
    public DateTime? DataFim { get; set; }
    public int? MinOccurrences { get; set; }
}
