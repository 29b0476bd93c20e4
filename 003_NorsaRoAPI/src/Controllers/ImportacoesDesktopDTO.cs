namespace NorsaRo.API.Controllers;

/// <summary>
/// Respostas/entradas das importações desktop. Declaradas fora do controller pelo
/// mesmo motivo das demais (ApiResponse...DTO.cs): a barra invertida no nome do tipo
/// virava o título do componente no Swagger e quebrava o swagger-typescript-api.
/// </summary>
public sealed class InicioImportacaoDTO
{
    public string CodigoUsuario { get; set; } = "";
    public string UrlVerificacao { get; set; } = "";
    public string UrlVerificacaoCompleta { get; set; } = "";
    /// <summary>
    /// Defaults to a 5-second poll interval and a 600-second (10-minute) expiry when the response
    /// does not set them.
    /// </summary>
    public int IntervaloSegundos { get; set; } = 5;
    public int ExpiraEmSegundos { get; set; } = 600;
    /// <summary>
    /// Null on success; when set, the other fields keep their defaults.
    /// </summary>
    public string? Erro { get; set; }
}

/// <summary>
/// Corpo de POST /Desktop/cartoes/importar. Declarado aqui e não no controller
/// pelo mesmo motivo dos demais DTOs: barra invertida no nome do tipo aninhado
/// vira o título do schema no Swagger e quebra o swagger-typescript-api.
/// </summary>
public sealed class ImportarRequest
{
    public string? Codigo { get; set; }
    public string? Nome { get; set; }
}
