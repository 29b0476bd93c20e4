/*
 * Request bodies for adding and changing a product, each holding a name, a Google product id, a
 * price and an optional icon.
 */
namespace NorsaRo.API.Controllers;

// ---------------------------------------------------------------------------
// Request models
// ---------------------------------------------------------------------------

public class CreateProductRequest
{
    public string Name { get; set; } = string.Empty;
    public string GoogleProductId { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public string? Icon { get; set; }
}

public class UpdateProductRequest
{
    public string Name { get; set; } = string.Empty;
    public string GoogleProductId { get; set; } = string.Empty;

    /// <summary>
    /// Price is nullable only here: an update body without a price binds null, while a create body
    /// without one gets 0.
    /// </summary>
    public decimal? Price { get; set; }
    public string? Icon { get; set; }
}
