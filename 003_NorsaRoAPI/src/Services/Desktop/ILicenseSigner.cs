using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Desktop;

/// <summary>Assina licenças do Desktop com o material privado configurado.</summary>
public interface ILicenseSigner
{
    bool PodeAssinar { get; }
    string? Assinar(DesktopLicense licenca);
}
