namespace NorsaRo.Web.Models.ViewModels;

public class FixedExpensesListViewModel
{
    // Totais Financeiros — despesas/receitas fixas cujo vencimento cai nos respectivos meses
    public decimal TotalMensalAtual { get; set; }
    public decimal TotalProximoMes { get; set; }

    // Desmembramento por tipo (Receita vs Despesa) para fins de clareza na UI
    public decimal TotalReceitasMensalAtual { get; set; }
    public decimal TotalDespesasMensalAtual { get; set; }
    public decimal TotalReceitasProximoMes { get; set; }
    public decimal TotalDespesasProximoMes { get; set; }

    // Indica se existem fixas compartilhadas na lista (controla a exibição do toggle/coluna Dono)
    public bool HasShared { get; set; }

    // Flag de UI que reflete o toggle "Sou Eu e Meus Familiares" do chamador
    public bool IncluirCompartilhadas { get; set; }

    public List<FixedExpenseItem> Items { get; set; } = new();

    // -- Contadores e totais dos cards de resumo --
    public int CountTransferencias => Items.Count(i => i.IsTransferencia);
    /// <summary>
    /// Zero counts as income here and not as an expense, so an entry of value 0 raises
    /// CountReceitas.
    /// </summary>
    public int CountDespesas => Items.Count(i => !i.IsTransferencia && i.MovimentacaoValor < 0);
    public int CountReceitas => Items.Count(i => !i.IsTransferencia && i.MovimentacaoValor >= 0);
    /// <summary>
    /// Unlike the counts above, this total is set by the caller and is not derived from Items.
    /// </summary>
    public decimal TotalTransferenciasMensal { get; set; }
}

public class FixedExpenseItem
{
    /// <summary>
    /// The id is a decimal that passes through a custom JSON converter, so reading and writing it
    /// in JSON depends on that converter rather than the default decimal handling.
    /// </summary>
    [System.Text.Json.Serialization.JsonConverter(typeof(NorsaRo.API.Services.Json.IdentificadorDecimalJsonConverter))]
    public decimal MovimentacaoId { get; set; }
    public DateTime MovimentacaoData { get; set; }
    public string MovimentacaoDesc { get; set; } = string.Empty;
    public decimal MovimentacaoValor { get; set; }
    public DateTime? MovimentacaoDataFinalDespFixa { get; set; }
    public short? ContaId { get; set; }
    public string? MovimentacaoConta { get; set; }
    public short? CategoriaId { get; set; }
    public string? MovimentacaoCategoria { get; set; }
    public short? SubcategoriaId { get; set; }
    public string? MovimentacaoSubcategoria { get; set; }
    public string? MovimentacaoObs { get; set; }
    public DateTime ProximoVencimento { get; set; }
    public bool AtivaProximoMes { get; set; }

    // -- NOVAS PROPRIEDADES PARA UI/BADGES E TRANSFERÊNCIAS --
    public int OcorrenciasGeradas { get; set; }
    public bool TemPagamentoPendente { get; set; }
    public string? MovimentacaoTag { get; set; }

    /// <summary>
    /// The comparison is exact and case-sensitive; any other spelling or a null tag counts as a
    /// plain income or expense.
    /// </summary>
    public bool IsTransferencia => MovimentacaoTag == "TRANSFERENCIA";
    public short? ContaDestinoId { get; set; }
    public string? MovimentacaoContaDestino { get; set; }
    /// <summary>
    /// These three labels share one rule: a transfer first, then value &gt;= 0 as income, otherwise
    /// expense.
    /// </summary>
    public string TipoLabel => IsTransferencia ? "Transferência" : (MovimentacaoValor >= 0 ? "Receita" : "Despesa");
    public string TipoBadgeClass => IsTransferencia ? "bg-primary" : (MovimentacaoValor >= 0 ? "bg-success" : "bg-danger");
    public string TipoIcon => IsTransferencia ? "bi-arrow-left-right" : (MovimentacaoValor >= 0 ? "bi-arrow-up-circle" : "bi-arrow-down-circle");

    // Dono/Compartilhamento — permite indicar se a fixa é própria ou de outro usuário (familiar)
    public bool IsShared { get; set; }
    public short OwnerUsuarioId { get; set; }
    public string? OwnerNome { get; set; }

    // -- Propriedades para integração com metas --
    public bool IsLinkedToMeta => !string.IsNullOrEmpty(MovimentacaoObs) && MovimentacaoObs.Contains("META-");
    public int? LinkedMetaId
    {
        get
        {
            if (string.IsNullOrEmpty(MovimentacaoObs)) return null;
            // Only the first "META-" followed by digits counts. "paga META-12 e META-7" gives 12.
            var match = System.Text.RegularExpressions.Regex.Match(MovimentacaoObs, @"META-(\d+)");
            // Digits too long for an int fail TryParse and give null instead of throwing.
            return match.Success && int.TryParse(match.Groups[1].Value, out var id) ? id : null;
        }
    }
}
