/*
 * Asks the AI provider picked by AiProvedores for a second reading of an import plan's column map
 * and for matches between imported and existing categories. Every answer is checked against the
 * data that was sent before it is used. RefinarAsync builds a prompt from the current column map
 * and the first rows of the used sheets. It overwrites a column index only when the model returns
 * one inside the sheet width. MapearCategoriasAsync keeps only pairs whose names both appear in
 * the caller's lists. Both go through PerguntarAsync, which turns any failure into null, so the
 * caller gets the plan unchanged or an empty map.
 */
using System.Text;
using System.Text.Json;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services.Desktop;

namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Pede ao provedor de IA do modo da edição (<see cref="AiProvedores"/>) uma segunda leitura do plano: quais colunas são
/// data, descrição, valor etc. quando o analisador ficou inseguro, e quais categorias do arquivo
/// equivalem a categorias que o usuário já tem. A resposta do modelo só preenche o que ela
/// aponta dentro da planilha; qualquer falha devolve o plano como estava.
/// </summary>
public sealed class AiPlanoRefiner : IAiPlanoRefiner
{
    /// <summary>
    /// A plan at or above 0.7 confidence is not refined: 0.65 qualifies, 0.7 does not.
    /// </summary>
    private const decimal ConfiancaMinima = 0.7m;

    private readonly IServiceProvider _services;
    private readonly IEditionService _edition;
    private readonly ILogger<AiPlanoRefiner> _logger;

    public AiPlanoRefiner(IServiceProvider services, IEditionService edition, ILogger<AiPlanoRefiner> logger)
    {
        _services = services;
        _edition = edition;
        _logger = logger;
    }

    public bool Disponivel => _edition.AiEnabled;

    /// <summary>
    /// RefinadoPorIa keeps a plan from being refined twice. A plan qualifies only when AI is
    /// enabled, it has not been refined yet and its confidence is below the threshold.
    /// </summary>
    public bool DeveRefinar(PlanoImportacao plano) =>
        Disponivel && !plano.RefinadoPorIa && plano.Confianca < ConfiancaMinima;

    public async Task<PlanoImportacao> RefinarAsync(PlanoImportacao plano, List<PlanilhaAbaAmostra> abas, CancellationToken ct = default)
    {
        // Case-insensitive names of the sheets marked Usar. When none is marked, the set is empty
        // and the next step sends every sheet.
        var usadas = plano.Abas.Where(a => a.Usar).Select(a => a.Nome).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Each sheet contributes at most its first 15 rows, as lists of cell text, paired with the
        // sheet name.
        var amostra = abas.Where(a => usadas.Count == 0 || usadas.Contains(a.Nome))
            .Select(a => new { aba = a.Nome, linhas = a.Linhas.Take(15).Select(l => l.Celulas.Select(c => c.Texto).ToList()).ToList() })
            .ToList();

        var prompt = new StringBuilder()
            .AppendLine("Você recebe as primeiras linhas de uma planilha de finanças pessoais. Diga, pelo índice (0 = primeira coluna), qual coluna é cada campo.")
            .AppendLine("Responda SOMENTE um JSON: {\"data\":n,\"descricao\":n,\"valor\":n,\"saida\":n,\"entrada\":n,\"categoria\":n,\"subcategoria\":n,\"conta\":n,\"tipo\":n} usando null no que não existir.")
            .AppendLine("Leitura atual (pode estar errada): " + JsonSerializer.Serialize(plano.Colunas))
            .AppendLine("Linhas: " + JsonSerializer.Serialize(amostra))
            .ToString();

        // Null means the call failed, so the plan goes back untouched.
        var json = await PerguntarAsync(prompt, ct);
        if (json is null) return plano;

        try
        {
            var lidas = JsonSerializer.Deserialize<Dictionary<string, int?>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (lidas is null) return plano;
            // The accepted index bound is the widest TotalColunas among all sheets passed in, and
            // at least 1. For widths 5 and 8, indices 0 to 7 pass and 8 is rejected. With no
            // sheets, only 0 passes.
            var maxColunas = Math.Max(1, abas.Count == 0 ? 0 : abas.Max(a => a.TotalColunas));
            // A key that is missing, null, negative or out of range yields null, so the ?? below
            // keeps the current value.
            int? Coluna(string nome) => lidas.TryGetValue(nome, out var v) && v is >= 0 && v < maxColunas ? v : null;

            // This is the plan's own column object, so the assignments change the plan passed in,
            // which is also what gets returned.
            var col = plano.Colunas;
            col.Data = Coluna("data") ?? col.Data;
            col.Descricao = Coluna("descricao") ?? col.Descricao;
            col.Valor = Coluna("valor") ?? col.Valor;
            col.Saida = Coluna("saida") ?? col.Saida;
            col.Entrada = Coluna("entrada") ?? col.Entrada;
            col.Categoria = Coluna("categoria") ?? col.Categoria;
            col.Subcategoria = Coluna("subcategoria") ?? col.Subcategoria;
            col.Conta = Coluna("conta") ?? col.Conta;
            col.Tipo = Coluna("tipo") ?? col.Tipo;
            // The sign convention is recomputed from the merged map. Saida and Entrada together
            // mean separate columns; otherwise Tipo means a type column. With neither, the earlier
            // convention stays.
            if (col.Saida != null && col.Entrada != null) plano.Sinal.Convencao = "colunasSeparadas";
            else if (col.Tipo != null) plano.Sinal.Convencao = "colunaTipo";

            // Set after any successful parse, even when the model changed no column.
            plano.RefinadoPorIa = true;
            plano.Avisos.Add("As colunas foram conferidas por IA. Revise o resumo antes de confirmar.");
        }
        catch (JsonException ex)
        {
            // Deserialization is the step that can throw here, so when it fails the plan is
            // returned with no field changed.
            _logger.LogWarning("[MIGRACAO IA] resposta não é JSON de colunas: {Erro}", ex.Message);
        }
        return plano;
    }

    public async Task<Dictionary<string, string>> MapearCategoriasAsync(List<string> semVinculo, List<string> catalogo, CancellationToken ct = default)
    {
        var resultado = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Skips the model when AI is off or either list is empty, returning an empty map.
        if (!Disponivel || semVinculo.Count == 0 || catalogo.Count == 0) return resultado;

        var prompt = new StringBuilder()
            .AppendLine("Para cada categoria TRAZIDA, diga qual categoria EXISTENTE é a mesma coisa (sinônimo, grafia ou plural). Se nenhuma for, omita.")
            .AppendLine("Responda SOMENTE um JSON objeto {\"trazida\":\"existente\"}.")
            .AppendLine("TRAZIDAS: " + JsonSerializer.Serialize(semVinculo.Take(200)))
            .AppendLine("EXISTENTES: " + JsonSerializer.Serialize(catalogo.Take(300)))
            .ToString();

        var json = await PerguntarAsync(prompt, ct);
        if (json is null) return resultado;
        try
        {
            // A JSON null reply deserializes to null and becomes an empty map.
            var mapa = JsonSerializer.Deserialize<Dictionary<string, string?>>(json) ?? new();
            var existentes = catalogo.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A pair is kept only when the existing name is non-blank and in the catalog, and the
            // imported name is one of the caller's unmatched names. Both checks ignore case. The
            // stored key keeps the model's spelling, but the result dictionary compares keys
            // ignoring case.
            foreach (var (trazida, existente) in mapa)
                if (!string.IsNullOrWhiteSpace(existente) && existentes.Contains(existente)
                    && semVinculo.Contains(trazida, StringComparer.OrdinalIgnoreCase))
                    resultado[trazida] = existente;
        }
        catch (JsonException ex)
        {
            _logger.LogWarning("[MIGRACAO IA] mapa de categorias inválido: {Erro}", ex.Message);
        }
        return resultado;
    }

    /// <summary>Texto JSON da resposta do modelo, ou null quando a chamada falha.</summary>
    private async Task<string?> PerguntarAsync(string prompt, CancellationToken ct)
    {
        try
        {
            var (ia, modelo) = AiProvedores.Escolher(_services, null);
            var resposta = (await ia.ResponderAsync(prompt, modelo, 0.0, 8192, json: true)).Texto;
            // Strips fence markers: "```json\n{\"a\":1}\n```" becomes "json\n{\"a\":1}\n" after
            // Trim('`'), then "{\"a\":1}\n" after Replace, then "{\"a\":1}" after the final Trim.
            return resposta?.Trim().Trim('`').Replace("json\n", "", StringComparison.OrdinalIgnoreCase).Trim();
        }
        catch (Exception ex)
        {
            // Sem chave ou servidor, ou uma resposta fora do formato: o plano fica como estava.
            _logger.LogWarning("[MIGRACAO IA] chamada falhou: {Erro}", ex.Message);
            return null;
        }
    }
}
