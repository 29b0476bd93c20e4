using System.Globalization;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace NorsaRo.Web.Models.Binders
{
    public sealed partial class FlexibleDecimalModelBinder
    {
        /// <summary>
        /// Aceita "15,42", "15.42", "1.234,56" e "1,234.56": quando os dois separadores aparecem,
        /// o último é o decimal; um separador sozinho é sempre o decimal.
        /// </summary>
        internal static bool TryParseFlexible(string raw, out decimal value)
        {
            var s = raw.Trim().Replace("R$", "").Replace(" ", "");
            int virgula = s.LastIndexOf(','), ponto = s.LastIndexOf('.');
            if (virgula >= 0 && ponto >= 0)
                s = virgula > ponto ? s.Replace(".", "").Replace(',', '.') : s.Replace(",", "");
            else if (virgula >= 0)
                s = s.Replace(',', '.');
            return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>
    /// Entrega o <see cref="FlexibleDecimalModelBinder"/> para decimal e decimal?.
    /// </summary>
    public sealed class FlexibleDecimalModelBinderProvider : IModelBinderProvider
    {
        public IModelBinder? GetBinder(ModelBinderProviderContext context)
        {
            ArgumentNullException.ThrowIfNull(context);
            var tipo = Nullable.GetUnderlyingType(context.Metadata.ModelType) ?? context.Metadata.ModelType;
            return tipo == typeof(decimal) ? new FlexibleDecimalModelBinder() : null;
        }
    }
}
