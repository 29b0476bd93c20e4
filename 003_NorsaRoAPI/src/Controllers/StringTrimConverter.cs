using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorsaRo.API.Services.Json;

/// <summary>Tira espaços das pontas de toda string lida das requisições; a escrita não muda.</summary>
public sealed class StringTrimConverter : JsonConverter<string>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.GetString()?.Trim();

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        => writer.WriteStringValue(value);
}
