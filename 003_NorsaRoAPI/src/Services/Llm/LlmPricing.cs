using NorsaRo.API.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace NorsaRo.API.Services.Llm;

/// <summary>
/// Preço vigente de um modelo, como a tela de configurações mostra na tabela.
/// </summary>
/// <param name="DeConfig">
/// Preço vem de <c>Llm:Precos</c> (alguém fixou). False = tabela embutida,
/// que pode ficar desatualizada sem ninguém saber.
/// </param>
public sealed record LlmPrecoVigente(
    string Modelo,
    decimal InputPor1M,
    decimal OutputPor1M,
    bool DeConfig);

/// <summary>
/// Preços de LLM externo. SERVER-ONLY.
///
/// Os preços vêm de configuração (<c>Llm:Precos</c>, user-secrets do servidor /
/// appsettings), lida a cada cálculo. A tabela abaixo é só o FALLBACK para
/// modelos que não estão configurados.
/// </summary>
/// <remarks>
/// Esta tabela serve só para ESTIMAR o custo; uma estimativa errada aparenta
/// correta. Os preços reais devem bater com os publicados para cada ID.
/// </remarks>
public sealed class LlmPricing : ILlmPricing
{
    // Tabela de FALLBACK (USD por 1M tokens) — vale quando Llm:Precos não está
    // configurado para aquele modelo. Para atualizar SEM recompilar, defina
    // Llm:Precos no user-secrets do servidor.
    // Confira os preços oficiais vigentes de cada um antes de usar em relatório.
    static readonly Dictionary<string, (decimal In, decimal Out)> Padrao = new(StringComparer.OrdinalIgnoreCase)
    {
        // Gemini ≤200K tokens de prompt.
        // Preços oficiais: ai.google.dev/gemini-api/docs/models
        ["gemini-2.5-flash-lite"] = (0.10m, 0.40m),
        ["gemini-2.5-flash"] = (0.30m, 2.50m),
        ["gemini-2.5-pro"] = (1.25m, 10.00m),
        ["gemini-1.5-flash"] = (0.075m, 0.30m),
        ["gemini-1.5-pro"] = (1.25m, 5.00m),
        // OpenAI
        ["gpt-4o-mini"] = (0.15m, 0.60m),
        ["gpt-4o"] = (2.50m, 10.00m),
        ["gpt-4-turbo"] = (10.00m, 30.00m),
        ["gpt-5.2-nano"] = (0.05m, 0.20m),
        ["gpt-5.2-mini"] = (0.10m, 0.40m),
        ["gpt-5.2-standard"] = (2.50m, 7.50m),
        ["gpt-5.2-pro"] = (10.00m, 30.00m),
    };

    // Gemini 2.5 Pro acima de 200K tokens de prompt — tarifa maior.
    const int ProLimiteTokens = 200_000;
    /// <summary>
    /// Tarifa cheia do 2.5 Pro quando o prompt passa de ProLimiteTokens; substitui as duas metades
    /// do par, inclusive o preço de output.
    /// </summary>
    static readonly (decimal In, decimal Out) ProAcimaDoLimite = (2.50m, 15.00m);

    /// <summary>
    /// Usado quando nenhuma chave da tabela é substring do nome; iguala o gemini-2.5-flash, então
    /// um modelo desconhecido nunca sai com custo zero.
    /// </summary>
    static readonly (decimal In, decimal Out) Desconhecido = (0.30m, 2.50m);

    readonly Microsoft.Extensions.Configuration.IConfiguration _config;

    public LlmPricing(Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _config = config;
    }

    /// <inheritdoc />
    public decimal UsdBrl
    {
        get
        {
            // Lido a cada acesso, então uma mudança de configuração recarregada vale sem
            // reiniciar.
            var raw = _config["Llm:UsdBrl"];
            // Ausente, ilegível, zero ou negativo cai em 5.40; uma cotação zero zeraria toda
            // conversão para BRL.
            return decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var v) && v > 0
                ? v
                : 5.40m;
        }
    }

    /// <inheritdoc />
    public decimal Calcular(string? model, int inputTokens, int outputTokens)
    {
        // A configuração é casada pelo nome exato (após Trim), não por substring como a tabela
        // embutida; "gpt-4o-mini-2024" só usa Llm:Precos se tiver a própria seção.
        var precoConfig = LerConfig((model ?? "").Trim());

        // Sem preço configurado, vale a tabela embutida com a virada de 200K; um preço configurado
        // não tem virada e cobra a mesma tarifa para qualquer tamanho de prompt.
        if (precoConfig is null)
            return CalcularComTabelaPadrao(model, inputTokens, outputTokens);

        var (pIn, pOut) = precoConfig.Value;

        // Divisão por 1_000_000m é decimal, sem truncar: 1.500 tokens de input a 0.30 dão 0.00045
        // USD. Tokens negativos produzem custo negativo.
        return (inputTokens / 1_000_000m) * pIn + (outputTokens / 1_000_000m) * pOut;
    }

    /// <summary>
    /// Custo pela tabela embutida, sem consultar <c>Llm:Precos</c>.
    /// </summary>
    /// <remarks>
    /// Aplica a virada de 200K do Gemini 2.5 Pro quando o input passa do
    /// limite. Ver <see cref="PrecoPadraoDe"/>.
    /// </remarks>
    public static decimal CalcularComTabelaPadrao(string? model, int inputTokens, int outputTokens)
    {
        var (pIn, pOut) = PrecoPadraoDe(model, inputTokens);
        return (inputTokens / 1_000_000m) * pIn + (outputTokens / 1_000_000m) * pOut;
    }

    static (decimal In, decimal Out) PrecoPadraoDe(string? model, int inputTokens)
    {
        // Nulo ou vazio não contém nenhuma chave, então acaba em Desconhecido.
        var nome = (model ?? "").Trim();

        // A vinculação de um nome à tabela é por SUBSTRING — e qualquer
        // entrada curta vira armadilha de ordem: "gpt-4o" é substring de
        // "gpt-4o-mini", então um gpt-4o-mini cairia na tarifa do 4o.
        // Maior nome primeiro resolve isso para qualquer par.
        var chave = Padrao.Keys
            .Where(k => nome.Contains(k, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(k => k.Length)
            .FirstOrDefault();
        // Com empate de tamanho, a ordem do dicionário decide qual chave vence.
        if (chave is null)
            return Desconhecido;

        // A virada de 200K vale só para o Gemini 2.5 Pro, não para o 1.5 Pro.
        var proDaApi = chave.Contains("pro", StringComparison.OrdinalIgnoreCase)
            && chave.StartsWith("gemini-2.5", StringComparison.OrdinalIgnoreCase);
        // Estritamente maior: exatamente 200.000 tokens ainda usam a tarifa base. Ex.: 250.000 in
        // e 10.000 out dão 0.625 + 0.15 = 0.775 USD.
        if (proDaApi && inputTokens > ProLimiteTokens)
            return ProAcimaDoLimite;

        return Padrao[chave];
    }

    /// <returns>
    /// Null quando não configurado — cai na tabela embutida.
    /// </returns>
    (decimal In, decimal Out)? LerConfig(string modelo)
    {
        // Nome vazio formaria a seção "Llm:Precos:", que poderia casar com a seção-pai.
        if (string.IsNullOrWhiteSpace(modelo)) return null;

        // O nome vira parte do caminho; um modelo com ':' seria lido como subseções aninhadas.
        var secao = _config.GetSection($"Llm:Precos:{modelo}");
        if (!secao.Exists()) return null;

        // NumberStyles.Any aceita sinal, milhar e símbolo de moeda; um preço negativo configurado
        // passa e gera custo negativo.
        var okIn = decimal.TryParse(secao["Input"], NumberStyles.Any, CultureInfo.InvariantCulture, out var vIn);
        var okOut = decimal.TryParse(secao["Output"], NumberStyles.Any, CultureInfo.InvariantCulture, out var vOut);

        // Configurado mas incompleto/inválido cai na tabela embutida em vez de
        // tratar como zero — preço zero gravaria custo zero sem ninguém notar.
        return okIn && okOut ? (vIn, vOut) : null;
    }

    /// <inheritdoc />
    public IReadOnlyList<LlmPrecoVigente> Vigentes()
    {
        var lista = new List<LlmPrecoVigente>();
        // Só lista modelos da tabela embutida; um modelo presente apenas em Llm:Precos não aparece
        // aqui, embora Calcular o use.
        foreach (var (modelo, par) in Padrao)
        {
            var config = LerConfig(modelo);
            lista.Add(new LlmPrecoVigente(
                modelo,
                config?.In ?? par.In,
                config?.Out ?? par.Out,
                config is not null));
        }
        // Ordem alfabética ordinal de string; a ordem do dicionário não é exposta.
        return lista.OrderBy(p => p.Modelo).ToList();
    }
}
