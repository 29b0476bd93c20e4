/*
 * Help topic data whose strings and list start empty, so only ManualUrl may be null.
 */
using System.Text.Json;

namespace NorsaRo.API.Services;

public class HelpTopicResult
{
    public string Slug { get; set; } = "";
    public string Nome { get; set; } = "";
    public string Resumo { get; set; } = "";
    public List<string> Acoes { get; set; } = new();
    public string? ManualUrl { get; set; }
}
