/*
 * Plain data shapes for a license state and the purchase offer attached to it. The license state
 * nests one offer, which holds a main product item and a list of add-on items, each with its own
 * price, currency and recurrence. There is no logic here; other code fills the values.
 */
namespace NorsaRo.API.Controllers;

// Oferta comercial: serviço assinado e complementos separados do período base.
public sealed class ItemComercialDTO
{
    public string Codigo { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Descricao { get; set; } = "";
    public decimal Preco { get; set; }
    public string Moeda { get; set; } = "BRL";
    public string Recorrencia { get; set; } = "unica";
    public bool PorUnidade { get; set; }
    public string? UnidadeNome { get; set; }
    public int ParcelasMax { get; set; }
    public string PrecoFormatado { get; set; } = "";
    public string? PrecoDetalhe { get; set; }
}

public sealed class OfertaDTO
{
    /// <summary>
    /// Initialized to null with null! to silence the nullable warning, so it must be assigned
    /// before any reader dereferences Produto.
    /// </summary>
    public ItemComercialDTO Produto { get; set; } = null!;
    public List<ItemComercialDTO> AddOns { get; set; } = new();
    public string? UrlCompra { get; set; }
    public bool CompraDisponivel { get; set; }
    public string Moeda { get; set; } = "BRL";
}

public sealed class EstadoLicencaDTO
{
    public bool PodeUsar { get; set; }
    public string Titulo { get; set; } = "";
    public string Explicacao { get; set; } = "";
    public string Situacao { get; set; } = "";
    public int DiasDeTrialRestantes { get; set; }
    public string? Chave { get; set; }
    public string? Titular { get; set; }
    public DateTime? AtualizacoesAte { get; set; }
    public int? MaxDispositivos { get; set; }
    public bool ParDeTeste { get; set; }
    public OfertaDTO Oferta { get; set; } = new();
}
