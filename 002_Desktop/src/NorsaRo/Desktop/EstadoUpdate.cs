/*
 * Declares nine enum states, numbered implicitly from zero in the listed order.
 */
namespace NorsaRo.Desktop;

internal enum EstadoUpdate
{
    /// <summary>
    /// As the first member it is zero, so it is also the enum's default value.
    /// </summary>
    Desligado,
    PrecisaConsentir,
    Verificando,
    EmDia,
    Disponivel,
    Baixando,
    Pronto,
    Aplicando,
    Falhou,
}
