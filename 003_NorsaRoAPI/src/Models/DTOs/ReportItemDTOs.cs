using System.Text.Json.Serialization;
using NorsaRo.API.Services.Json;

namespace NorsaRo.API.Models.DTOs;

// Itens das listas dos relatórios (ReportDTO.cs); os campos são os que quem monta os relatórios atribui.

/// <summary>Categoria do Top 5 do dashboard de relatórios.</summary>
public class CategoriaGastoDTO
{
    public short CategoriaId { get; set; }
    public string CategoriaNome { get; set; } = "";
    public decimal Total { get; set; }
    public decimal Percentual { get; set; }
}

/// <summary>Categoria do relatório de gastos por categoria.</summary>
public class CategoriaDetalhadaDTO
{
    public short CategoriaId { get; set; }
    public string CategoriaNome { get; set; } = "";
    public decimal Total { get; set; }
    public decimal Percentual { get; set; }
    public int Quantidade { get; set; }
    public List<SubcategoriaDetalhadaDTO> Subcategorias { get; set; } = new();
}

/// <summary>Mês da evolução mensal.</summary>
public class MesEvolucaoDTO
{
    public int Ano { get; set; }
    public int Mes { get; set; }
    public string MesNome { get; set; } = "";
    public decimal Entradas { get; set; }
    public decimal Saidas { get; set; }
    public decimal Resultado { get; set; }
}

/// <summary>Indicador da saúde financeira.</summary>
public class IndicadorSaudeDTO
{
    public string Nome { get; set; } = "";
    public decimal Valor { get; set; }
    public string Status { get; set; } = "";
    public string Descricao { get; set; } = "";
}

/// <summary>Conta a pagar ou a receber.</summary>
public class ItemPendenciaDTO
{
    [JsonConverter(typeof(IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    public string Descricao { get; set; } = "";
    public decimal Valor { get; set; }
    public DateTime Data { get; set; }
    /// <summary>PAGAR ou RECEBER.</summary>
    public string Tipo { get; set; } = "";
    public string ContaNome { get; set; } = "";
    public string CategoriaNome { get; set; } = "";
}

/// <summary>Resumo de um mês no comparativo mensal.</summary>
public class ResumoMesDTO
{
    public int Ano { get; set; }
    public int Mes { get; set; }
    public string MesNome { get; set; } = "";
    public decimal Entradas { get; set; }
    public decimal Saidas { get; set; }
    public decimal Resultado { get; set; }
    public int QuantidadeMovimentacoes { get; set; }
}

/// <summary>Campo oferecido ao construtor de relatórios.</summary>
public class FieldMetadataDTO
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    /// <summary>date, string, number ou boolean.</summary>
    public string Type { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public bool CanGroupBy { get; set; }
    public bool CanFilter { get; set; }
    public bool CanAggregate { get; set; }
}

/// <summary>Agregação oferecida ao construtor de relatórios (sum, avg, count, min, max).</summary>
public class AggregationOptionDTO
{
    public string Key { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
}

/// <summary>Usuário sem sessão nos últimos 30 dias (analytics de retenção).</summary>
public class InactiveUserItem
{
    public short UsuarioId { get; set; }
    public string Nome { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public DateTime? UltimaSessao { get; set; }
    /// <summary>999 quando o usuário nunca teve sessão.</summary>
    public int DiasInativo { get; set; }
    public string Plataforma { get; set; } = string.Empty;
    public int TotalMovimentacoes { get; set; }
}
