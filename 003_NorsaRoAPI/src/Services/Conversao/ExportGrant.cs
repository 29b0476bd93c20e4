namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Grant efémero de download de uma exportação, vinculado ao registro de
/// auditoria da exportação.
/// </summary>
public sealed record ExportGrant
{
    /// <summary>
    /// Ties the token to one export audit row; the grant is only usable until ExpiraEm.
    /// </summary>
    public required int ExportAuditoriaId { get; init; }

    public required string Token { get; init; }

    public required DateTime ExpiraEm { get; init; }
}
