using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

/// <summary>Segunda opinião de um modelo de IA sobre o plano de importação.</summary>
public interface IAiPlanoRefiner
{
    /// <summary>A edição tem a IA ligada (o modelo é o do modo de IA, ver AiProvedores).</summary>
    bool Disponivel { get; }
    /// <summary>O plano heurístico saiu com confiança baixa e vale pedir ajuda.</summary>
    bool DeveRefinar(PlanoImportacao plano);
    Task<PlanoImportacao> RefinarAsync(PlanoImportacao plano, List<PlanilhaAbaAmostra> abas, CancellationToken ct = default);
    /// <summary>Categoria do arquivo → categoria existente equivalente (só os pares que o modelo reconheceu).</summary>
    Task<Dictionary<string, string>> MapearCategoriasAsync(List<string> semVinculo, List<string> catalogo, CancellationToken ct = default);
}
