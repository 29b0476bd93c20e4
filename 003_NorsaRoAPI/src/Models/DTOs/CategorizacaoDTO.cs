using NorsaRo.API.Services.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Models.DTOs;

/// <summary>
/// DTO para requisição de sugestão de categorização automática
/// </summary>
public class CategorizacaoSuggestionRequestDTO
{
    /// <summary>
    /// Descrição da transação a categorizar
    /// </summary>
    public string Descricao { get; set; } = string.Empty;

    /// <summary>
    /// Valor da transação (opcional, ajuda a contextualizar)
    /// </summary>
    public decimal? Valor { get; set; }

    /// <summary>
    /// Conta onde a transação foi registrada (opcional)
    /// </summary>
    public short? ContaId { get; set; }
}

/// <summary>
/// DTO para aplicar categorização em transação
/// </summary>
public class CategorizacaoApplyRequestDTO
{
    /// <summary>
    /// ID da movimentação/transação
    /// </summary>
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }

    /// <summary>
    /// ID da categoria a ser aplicada
    /// </summary>
    public short CategoriaId { get; set; }

    /// <summary>
    /// ID da regra que gerou a sugestão (opcional, para tracking)
    /// </summary>
    public int? RegraId { get; set; }

    /// <summary>
    /// Se o usuário confirmou a sugestão (true) ou foi ajustado manualmente (false)
    /// </summary>
    public bool Confirmado { get; set; } = false;
}

/// <summary>
/// DTO para aprendizado com transação do usuário
/// </summary>
public class LearnFromTransactionRequestDTO
{
    /// <summary>
    /// Descrição da transação
    /// </summary>
    public string Descricao { get; set; } = string.Empty;

    /// <summary>
    /// ID da categoria usada
    /// </summary>
    public short? CategoriaId { get; set; }

    /// <summary>
    /// ID da subcategoria usada (alternativa)
    /// </summary>
    public short? SubcategoriaId { get; set; }
}

/// <summary>
/// DTO para categorização em lote
/// </summary>
public class CategorizacaoBulkApplyRequestDTO
{
    /// <summary>
    /// IDs das movimentações a categorizar
    /// </summary>
    public List<decimal> MovimentacaoIds { get; set; } = new();

    /// <summary>
    /// Se true, apenas retorna preview sem aplicar mudanças
    /// </summary>
    public bool PreviewOnly { get; set; } = true;
}

/// <summary>
/// DTO de resposta com sugestão de categorização
/// </summary>
public class CategorizacaoSuggestionDTO
{
    /// <summary>
    /// ID da categoria sugerida
    /// </summary>
    public short CategoriaId { get; set; }

    /// <summary>
    /// Nome da categoria sugerida
    /// </summary>
    public string CategoriaNome { get; set; } = string.Empty;

    /// <summary>
    /// Tipo: D (Despesa) ou C (Crédito)
    /// </summary>
    public string CategoriaTipo { get; set; } = string.Empty;

    /// <summary>
    /// ID da subcategoria sugerida (opcional)
    /// </summary>
    public short? SubcategoriaId { get; set; }

    /// <summary>
    /// Nome da subcategoria
    /// </summary>
    public string? SubcategoriaNome { get; set; }

    /// <summary>
    /// Confiança da sugestão (0-100%)
    /// </summary>
    public decimal Confianca { get; set; }

    /// <summary>
    /// Razão da sugestão (para debug/transparência)
    /// </summary>
    public string Razao { get; set; } = string.Empty;

    /// <summary>
    /// ID da regra base para esta sugestão
    /// </summary>
    public int? RegraId { get; set; }
}

/// <summary>
/// DTO de resposta com regra aprendida
/// </summary>
public class CategorizacaoRegraDTO
{
    /// <summary>
    /// ID da regra
    /// </summary>
    public int RegraId { get; set; }

    /// <summary>
    /// Padrão de busca (regex ou keywords)
    /// </summary>
    public string Padrao { get; set; } = string.Empty;

    /// <summary>
    /// Tipo de padrão: "Keyword", "Regex", "ValueRange"
    /// </summary>
    public string TipoPadrao { get; set; } = string.Empty;

    /// <summary>
    /// ID da categoria sugerida
    /// </summary>
    public short CategoriaId { get; set; }

    /// <summary>
    /// Nome da categoria
    /// </summary>
    public string CategoriaNome { get; set; } = string.Empty;

    /// <summary>
    /// Confiança da regra (0-100%)
    /// </summary>
    public decimal Confianca { get; set; }

    /// <summary>
    /// Total de vezes aplicada
    /// </summary>
    public int TotalAplicacoes { get; set; }

    /// <summary>
    /// Total de confirmações (acertos)
    /// </summary>
    public int TotalConfirmacoes { get; set; }

    /// <summary>
    /// Total de rejeições (erros)
    /// </summary>
    public int TotalRejeicoes { get; set; }

    /// <summary>
    /// Taxa de acerto (%)
    /// </summary>
    public decimal TaxaAcerto { get; set; }

    /// <summary>
    /// Última vez que foi aplicada
    /// </summary>
    public DateTime? UltimaAplicacao { get; set; }

    /// <summary>
    /// Quando foi criada/aprendida
    /// </summary>
    public DateTime DataCriacao { get; set; }

    /// <summary>
    /// Se ainda está ativa
    /// </summary>
    public bool Ativo { get; set; }

    /// <summary>
    /// Prioridade (maior = aplicada primeiro)
    /// </summary>
    public int Prioridade { get; set; }
}

/// <summary>
/// DTO de resposta do treinamento
/// </summary>
public class CategorizacaoTrainResultDTO
{
    /// <summary>
    /// Número de regras novas aprendidas
    /// </summary>
    public int RegrasNovas { get; set; }

    /// <summary>
    /// Número de regras atualizadas
    /// </summary>
    public int RegrasAtualizadas { get; set; }

    /// <summary>
    /// Transações analisadas
    /// </summary>
    public int TransacoesAnalisadas { get; set; }

    /// <summary>
    /// Data do treinamento
    /// </summary>
    public DateTime DataTreinamento { get; set; }

    /// <summary>
    /// Mensagens de log do treinamento
    /// </summary>
    public List<string> Mensagens { get; set; } = new();
}

/// <summary>
/// DTO de resposta em preview em lote
/// </summary>
public class CategorizacaoBulkPreviewDTO
{
    /// <summary>
    /// ID da movimentação
    /// </summary>
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }

    /// <summary>
    /// Descrição
    /// </summary>
    public string Descricao { get; set; } = string.Empty;

    /// <summary>
    /// Categoria atual (pode ser nula)
    /// </summary>
    public short? CategoriaAtual { get; set; }

    /// <summary>
    /// Nome da categoria atual
    /// </summary>
    public string? CategoriaAtualNome { get; set; }

    /// <summary>
    /// Categoria sugerida
    /// </summary>
    public short CategoriaSugerida { get; set; }

    /// <summary>
    /// Nome da categoria sugerida
    /// </summary>
    public string CategoriaSugeridaNome { get; set; } = string.Empty;

    /// <summary>
    /// Confiança da sugestão
    /// </summary>
    public decimal Confianca { get; set; }

    /// <summary>
    /// Razão
    /// </summary>
    public string Razao { get; set; } = string.Empty;
}

/// <summary>
/// DTO para estatísticas de categorização
/// </summary>
public class CategorizacaoStatsDTO
{
    /// <summary>
    /// Total de regras aprendidas
    /// </summary>
    public int TotalRegras { get; set; }

    /// <summary>
    /// Regras ativas
    /// </summary>
    public int RegrasAtivas { get; set; }

    /// <summary>
    /// Média de confiança das regras
    /// </summary>
    public decimal ConfiancaMedia { get; set; }

    /// <summary>
    /// Total de aplicações de regras
    /// </summary>
    public int TotalAplicacoes { get; set; }

    /// <summary>
    /// Taxa de acerto geral (%)
    /// </summary>
    public decimal TaxaAcertoGeral { get; set; }

    /// <summary>
    /// Último treinamento
    /// </summary>
    public DateTime? UltimoTreinamento { get; set; }

    /// <summary>
    /// Conflitos: mesma descrição com categorias diferentes
    /// </summary>
    public List<CategorizacaoConflictDTO> Conflitos { get; set; } = new();

    // ---- Diagnóstico estrutural ----------------------------------------

    /// <summary>
    /// Regras com conflito (mesmo padrão → categorias diferentes entre usuários).
    /// Contabiliza regras envolvidas, não grupos de padrões.
    /// </summary>
    public int RegrasEmConflito { get; set; }

    /// <summary>
    /// Regras com TotalAplicacoes == 0 (candidatas a cleanup).
    /// </summary>
    public int RegrasSemUso { get; set; }

    /// <summary>
    /// Regras aplicadas exatamente 1 vez (streak de acerto/erro insuficiente).
    /// </summary>
    public int RegrasUsoUnico { get; set; }

    /// <summary>
    /// Regras com Confianca &lt; 50 (abaixo do limiar seguro).
    /// </summary>
    public int RegrasBaixaConfianca { get; set; }

    /// <summary>
    /// Regras com Confianca &gt;= 95 (absolutamente estáveis).
    /// </summary>
    public int RegrasAltaConfianca { get; set; }

    /// <summary>
    /// Total de confirmações acumuladas em todas as regras (valor = acertos do sistema).
    /// </summary>
    public int TotalConfirmacoes { get; set; }

    /// <summary>
    /// Total de rejeições/erros acumulados em todas as regras.
    /// </summary>
    public int TotalRejeicoes { get; set; }

    /// <summary>
    /// Número de usuários distintos com pelo menos 1 regra ativa.
    /// </summary>
    public int TotalUsuariosComRegras { get; set; }

    /// <summary>
    /// Movimentações sem categoria.
    /// </summary>
    public int TransacoesSemCategoria { get; set; }

    /// <summary>
    /// Distribuição de regras por tipo de padrão: Keyword, Regex, ValueRange.
    /// </summary>
    public Dictionary<string, int> DistribuicaoTipo { get; set; } = new();

    /// <summary>
    /// Padrões mais aplicados.
    /// </summary>
    public List<CategorizacaoTopPatternDTO> TopPatterns { get; set; } = [];
}

/// <summary>
/// DTO para conflitos de categorização
/// </summary>
public class CategorizacaoConflictDTO
{
    /// <summary>
    /// Padrão com conflito
    /// </summary>
    public string Padrao { get; set; } = string.Empty;

    /// <summary>
    /// Categorias conflitantes
    /// </summary>
    public List<string> CategoriasConflitantes { get; set; } = new();

    /// <summary>
    /// Número de ocorrências
    /// </summary>
    public int TotalRegras { get; set; }
}

/// <summary>
/// Item do Top Patterns (visão de "saúde" da autocategorização).
/// </summary>
public class CategorizacaoTopPatternDTO
{
    /// <summary>
    /// Pattern text of the rule, as used for matching.
    /// </summary>
    public string Padrao { get; set; } = string.Empty;
    public string CategoriaNome { get; set; } = string.Empty;
    public int TotalAplicacoes { get; set; }
    /// <summary>
    /// Confianca and TaxaAcerto are both percentages from 0 to 100, but confidence belongs to the
    /// rule, while the hit rate comes from confirmations against applications.
    /// </summary>
    public decimal Confianca { get; set; }
    public decimal TaxaAcerto { get; set; }
}
