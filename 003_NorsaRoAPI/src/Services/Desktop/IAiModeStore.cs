namespace NorsaRo.API.Services.Desktop;

/// <summary>Onde fica guardado o modo de IA: fixo na Nuvem, em arquivo no Desktop.</summary>
public interface IAiModeStore
{
    AiSettings Get();
    bool IsConfigured { get; }
    void Save(AiSettings settings);
}
