using System.Net.Http.Json;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.Web.Helpers;

/// <summary>
/// Oferta de assinatura exibida nos diálogos de upgrade: os dados do plano no catálogo
/// mais o selo calculado sobre a lista inteira.
/// </summary>
public sealed class PlanoOferta
{
    public short BillId { get; init; }
    public string Nome { get; init; } = "Premium";
    public decimal Preco { get; init; }
    /// <summary>Contas que desbloqueiam: 2 no Premium, 5/10 no add-on.</summary>
    public int MaxBancos { get; init; }
    public bool IsAddOn { get; init; }
    /// <summary>Rótulo calculado na lista: "Mais barato", "Mais bancos" ou null.</summary>
    public string? Selo { get; init; }
}

public static class PlanosOfertaHelper
{
    // Catálogo local: se a busca falhar, o upgrade continua vendável com estes preços.
    private static readonly List<PlanoOferta> Fallback =
    [
        new() { BillId = 1, Nome = "Premium Mensal",        Preco = 19.90m, MaxBancos = 2,  IsAddOn = false },
        new() { BillId = 3, Nome = "Premium+ Open Finance 5",  Preco = 54.90m, MaxBancos = 5,  IsAddOn = true },
        new() { BillId = 4, Nome = "Premium+ Open Finance 10", Preco = 99.90m, MaxBancos = 10, IsAddOn = true },
    ];

    /// <summary>
    /// Busca as ofertas vendáveis em <c>/api/Billing/Ofertas</c>, ordenadas por preço; se a
    /// busca falhar ou vier vazia, usa o catálogo local. Depois aplica os selos.
    /// </summary>
    public static async Task<List<PlanoOferta>> CarregarAsync(
        HttpClient client,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        List<PlanoOferta> ofertas;
        try
        {
            // A failed status or an empty list uses the catalogue just like an exception does.
            var resp = await client.GetAsync("api/Billing/Ofertas");
            var lista = resp.IsSuccessStatusCode
                ? await resp.Content.ReadFromJsonAsync<List<OfertaPlanoDTO>>()
                : null;
            ofertas = lista is { Count: > 0 }
                ? lista.OrderBy(o => o.Preco)
                    .Select(o => new PlanoOferta
                    {
                        BillId = o.BillId,
                        Nome = o.Nome,
                        Preco = o.Preco,
                        MaxBancos = o.MaxBancos,
                        IsAddOn = o.IsAddOn,
                    })
                    .ToList()
                : [.. Fallback];
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "Falha ao carregar ofertas de assinatura; usando catalogo local");
            ofertas = [.. Fallback];
        }

        // Badges are always recalculated, so any Selo from elsewhere is discarded.
        return Selar(ofertas);
    }

    /// <summary>A lista vem ordenada por preço: o primeiro ganha "Mais barato" e, se o maior número de bancos supera o do primeiro, as ofertas com esse número ganham "Mais bancos".</summary>
    private static List<PlanoOferta> Selar(List<PlanoOferta> ofertas)
    {
        // Com um plano só, não há escolha a orientar: sem selo.
        if (ofertas.Count < 2) return ofertas;

        var maior = ofertas.Max(o => o.MaxBancos);
        var selado = new List<PlanoOferta>(ofertas.Count);
        for (int i = 0; i < ofertas.Count; i++)
        {
            var o = ofertas[i];
            var selo = i == 0
                ? "Mais barato"
                : (o.MaxBancos == maior && maior > ofertas[0].MaxBancos ? "Mais bancos" : null);
            // New objects are built because the properties are init-only, which keeps the input
            // items unchanged.
            selado.Add(new PlanoOferta
            {
                BillId = o.BillId,
                Nome = o.Nome,
                Preco = o.Preco,
                MaxBancos = o.MaxBancos,
                IsAddOn = o.IsAddOn,
                Selo = selo,
            });
        }
        return selado;
    }
}
