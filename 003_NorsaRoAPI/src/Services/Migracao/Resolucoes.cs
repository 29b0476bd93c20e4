namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Destino de uma categoria do arquivo. Origem: "nova" (padrão), "usuario", "ignorar", "perfil",
/// "exato", "base", "similar" ou "limite".
/// </summary>
public sealed class ResolucaoCategoria
{
    public string? NomeLegado { get; set; }
    public string? SubcategoriaLegada { get; set; }
    public string Tipo { get; set; } = "S";
    public short? CategoriaId { get; set; }
    public short? SubcategoriaId { get; set; }
    public string Origem { get; set; } = "nova";
    public bool PrecisaCriar { get; set; }
    public string? SugestaoConsolidacao { get; set; }
}

/// <summary>
/// Destino de uma conta do arquivo. Origem: "nova" (criar), "usuario" (vinculada no plano),
/// "exato" (mesmo nome de uma conta existente) ou "ignorar".
/// </summary>
public sealed class ResolucaoConta
{
    public string NomeLegado { get; set; } = string.Empty;
    public short? ContaId { get; set; }
    public string Origem { get; set; } = "nova";
    public bool PrecisaCriar { get; set; }
    public string? TipoSugerido { get; set; }
}
