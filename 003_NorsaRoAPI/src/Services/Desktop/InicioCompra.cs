namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Resultado do início de uma compra: o link de pagamento ou o erro.
/// </summary>
public sealed record InicioCompra(string? InitPoint, string? Erro);
