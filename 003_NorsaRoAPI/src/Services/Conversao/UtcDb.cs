using System;

namespace NorsaRo.API.Services.Conversao;

/// <summary>
/// Helpers de conversão <see cref="DateTime"/>↔<b>timestamp without time zone</b>.
/// Convertem um UTC absoluto para Kind=Unspecified, pronto para persistir em
/// colunas sem fuso.
/// </summary>
public static class UtcDb
{
    /// <summary>Retorna <see cref="DateTime.UtcNow"/> com Kind=Unspecified.</summary>
    public static DateTime Now =>
        DateTime.SpecifyKind(DateTime.UtcNow, DateTimeKind.Unspecified);

    /// <summary>
    /// Converte um UTC absoluto pra Kind=Unspecified, pronto pra persistir em
    /// <c>timestamp without time zone</c>.
    /// </summary>
    public static DateTime From(DateTime utc) =>
        DateTime.SpecifyKind(utc, DateTimeKind.Unspecified);

    /// <summary>
    /// Versão Nullable: converte <see cref="DateTime?"/> preservando o null.
    /// </summary>
    public static DateTime? From(DateTime? utc) =>
        utc.HasValue ? DateTime.SpecifyKind(utc.Value, DateTimeKind.Unspecified) : (DateTime?)null;
}
