namespace NorsaRo.API.Services.Desktop;

/// <summary>Endereços da Nuvem (API e Web) que o Desktop usa para o vínculo com a conta on-line.</summary>
public interface INuvemEndpoints
{
    string ApiUrl { get; }
    string WebUrl { get; }
    bool Configurado { get; }
    bool VinculoObrigatorio { get; }
}
