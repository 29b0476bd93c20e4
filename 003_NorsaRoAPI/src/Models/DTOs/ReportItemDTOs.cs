namespace NorsaRo.API.Models.DTOs;

// Itens das listas dos relatórios (ReportDTO.cs). Os que nenhum código da API preenche ficam sem
// campos; os campos são os que quem monta os relatórios atribui.

/// <summary>Categoria do Top 5 do dashboard de relatórios.</summary>
public class CategoriaGastoDTO
{
}

/// <summary>Categoria do relatório de gastos por categoria.</summary>
public class CategoriaDetalhadaDTO
{
}

/// <summary>Mês da evolução mensal.</summary>
public class MesEvolucaoDTO
{
}

/// <summary>Indicador da saúde financeira.</summary>
public class IndicadorSaudeDTO
{
}

/// <summary>Conta a pagar ou a receber.</summary>
public class ItemPendenciaDTO
{
}

/// <summary>Resumo de um mês no comparativo mensal.</summary>
public class ResumoMesDTO
{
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
