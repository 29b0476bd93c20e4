using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Services.Json;

/// <summary>
/// Trata <see cref="decimal"/> como <i>identificador</i> — e não como dinheiro.
/// <b>Nunca converta valor monetário através deste tipo.</b>
///
/// <para>Leitura: aceita o valor como string ou como número JSON e descarta a
/// parte fracionária. Uma string que não for número vira 0.</para>
///
/// <para>Escrita: valores integrais dentro da faixa de <see cref="long"/> saem
/// como número inteiro; os demais saem como o decimal original.</para>
/// </summary>
public sealed class IdentificadorDecimalJsonConverter : JsonConverter<decimal>
{
    public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.String)
        {
            var texto = reader.GetString();
            // Truncate corta em direção a zero: "12.9" vira 12 e "-3.7" vira -3. Texto vazio ou
            // nulo também vira 0.
            return decimal.TryParse(texto, NumberStyles.Any, CultureInfo.InvariantCulture, out var v)
                ? decimal.Truncate(v)
                : 0;
        }

        // Número cru.
        return decimal.Truncate(reader.GetDecimal());
    }

    public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
    {
        // Truncar antes de comparar o inteiro, em vez de converter o original.
        var inteiro = decimal.Truncate(value);
        // A faixa de long é verificada antes do cast; sem ela, um decimal integral como 1e20
        // lançaria OverflowException.
        if (inteiro == value && value >= long.MinValue && value <= long.MaxValue)
        {
            writer.WriteNumberValue((long)inteiro);
            return;
        }

        // Valor fracionário ou fora de long sai como número decimal, preservando a escala
        // original.
        writer.WriteNumberValue(value);
    }
}
