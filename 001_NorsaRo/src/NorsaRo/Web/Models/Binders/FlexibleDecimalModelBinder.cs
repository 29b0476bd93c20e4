using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace NorsaRo.Web.Models.Binders
{
    /// <summary>
    /// Binder de decimal tolerante a formatos numericos variados.
    /// Entrada vazia retorna <c>0</c>, ou <c>null</c> se o tipo for nullable.
    /// Em caso de parse invalido, registra erro no <c>ModelState</c> e NAO lanca --
    /// o controller recebe o erro normal de validacao.
    /// </summary>
    public sealed partial class FlexibleDecimalModelBinder : IModelBinder
    {
        /// <summary>
        /// Binds a decimal without throwing: a missing value leaves the result unset, and a blank
        /// value binds to 0 or null.
        /// </summary>
        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            ArgumentNullException.ThrowIfNull(bindingContext);

            var modelName = bindingContext.ModelName;
            var valueProviderResult = bindingContext.ValueProvider.GetValue(modelName);
            // No value was sent, so the result stays unset and the default applies.
            if (valueProviderResult == ValueProviderResult.None)
                return Task.CompletedTask;

            // Keeps the raw value in ModelState so the form can show again what the user typed
            // when there is an error.
            bindingContext.ModelState.SetModelValue(modelName, valueProviderResult);

            var raw = valueProviderResult.FirstValue;
            // Nullable decimal binds an empty value to null; plain decimal binds it to 0.
            var isNullable = Nullable.GetUnderlyingType(bindingContext.ModelType) is not null;

            if (string.IsNullOrWhiteSpace(raw))
            {
                bindingContext.Result = isNullable
                    ? ModelBindingResult.Success(null)
                    : ModelBindingResult.Success(0m);
                return Task.CompletedTask;
            }

            // TryParseFlexible is defined in the other part of this partial class.
            if (TryParseFlexible(raw, out var parsed))
            {
                bindingContext.Result = ModelBindingResult.Success(parsed);
                return Task.CompletedTask;
            }

            // Registra o erro no ModelState em vez de lançar FormatException.
            bindingContext.ModelState.TryAddModelError(modelName,
                $"Valor decimal inválido: '{raw}'.");
            return Task.CompletedTask;
        }
    }
}
