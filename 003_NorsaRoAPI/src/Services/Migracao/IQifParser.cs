namespace NorsaRo.API.Services.Migracao;

public interface IQifParser
{
    QifResultado Parse(string texto);
}

/// <summary>Conteúdo de um arquivo QIF (Microsoft Money / Quicken).</summary>
public sealed class QifResultado
{
    public List<QifConta> Contas { get; } = new();
    public List<QifCategoria> Categorias { get; } = new();
    public List<QifTransacao> Transacoes { get; } = new();
    public List<string> Avisos { get; } = new();
}

public sealed class QifConta
{
    public string Nome { get; set; } = string.Empty;
    /// <summary>"C" corrente, "P" poupança, "R" cartão de crédito.</summary>
    public string ContaTipo { get; set; } = "C";
}

public sealed class QifCategoria
{
    public string Nome { get; set; } = string.Empty;
    public string? Subcategoria { get; set; }
    /// <summary>"E" receita, "S" despesa.</summary>
    public string Tipo { get; set; } = "S";
}

public sealed class QifTransacao
{
    public string? Conta { get; set; }
    /// <summary>Linha (base 1) do arquivo onde a transação começa.</summary>
    public int LinhaOrigem { get; set; }
    public DateTime? Data { get; set; }
    public decimal Valor { get; set; }
    public string? Descricao { get; set; }
    public string? Memo { get; set; }
    public string? Categoria { get; set; }
    public string? Subcategoria { get; set; }
    /// <summary>Conta de destino quando a categoria é "[Conta]" (transferência).</summary>
    public string? ContaTransferencia { get; set; }
}
