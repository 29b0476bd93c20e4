using System.Net.Http.Json;
using NorsaRo.Web.Models.ViewModels;
using Microsoft.Extensions.Logging;

namespace NorsaRo.Web.Helpers;

/// <summary>
/// Auxiliar para carregar a lista de categorias Pluggy (parents/children).
/// Centraliza a lógica de parse do JSON da API em um único lugar.
/// </summary>
public static class PluggyCategoryHelper
{
    /// <summary>
    /// Carrega categorias da Pluggy via API e retorna uma lista plana de <see cref="PluggyCategorySelectItem"/>.
    /// Retorna lista vazia em caso de erro (graceful degradation).
    /// </summary>
    public static async Task<List<PluggyCategorySelectItem>> LoadPluggyCategoriesAsync(
        HttpClient client,
        ILogger? logger = null)
    {
        // Any exception, including a missing "id" or "description" property or a non-array
        // "parents"/"children", discards every item already parsed and yields an empty list.
        try
        {
            var response = await client.GetAsync("api/pluggy/categories");
            // A non-success status returns an empty list without logging, unlike the exception
            // path.
            if (!response.IsSuccessStatusCode)
                return new List<PluggyCategorySelectItem>();

            var json = await response.Content.ReadAsStringAsync();
            // The document is disposed when the method returns; every string is copied out with
            // GetString before that happens.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            var root = doc.RootElement;
            var items = new List<PluggyCategorySelectItem>();

            // Adiciona categorias parent
            if (root.TryGetProperty("categories", out var parents))
            {
                // Parents are added before children, so in the flat list all parents come first
                // and keep the API's order.
                foreach (var p in parents.EnumerateArray())
                {
                    items.Add(new PluggyCategorySelectItem
                    {
                        Id = p.GetProperty("pluggyCategoryId").GetString()!,
                        Description = p.GetProperty("description").GetString()!,
                        DescriptionTranslated = p.TryGetProperty("descriptionTranslated", out var dt) ? dt.GetString() : null,
                        ParentId = null
                    });
                }
            }

            // Adiciona categorias child
            if (root.TryGetProperty("subcategories", out var children))
            {
                // Children keep their parentId as sent, with no check that a matching parent was
                // loaded.
                foreach (var c in children.EnumerateArray())
                {
                    items.Add(new PluggyCategorySelectItem
                    {
                        Id = c.GetProperty("pluggyCategoryId").GetString()!,
                        Description = c.GetProperty("description").GetString()!,
                        DescriptionTranslated = c.TryGetProperty("descriptionTranslated", out var dt) ? dt.GetString() : null,
                        ParentId = c.TryGetProperty("parentId", out var pid) ? pid.GetString() : null,
                        ParentDescription = c.TryGetProperty("parentDescription", out var pdesc) ? pdesc.GetString() : null
                    });
                }
            }

            return items;
        }
        catch (Exception ex)
        {
            // Graceful degradation: se a API falhar, retorna lista vazia
            logger?.LogWarning(ex, "Não foi possível carregar categorias Pluggy para o formulário");
            return new List<PluggyCategorySelectItem>();
        }
    }
}
