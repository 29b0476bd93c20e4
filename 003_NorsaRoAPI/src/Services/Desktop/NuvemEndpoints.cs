using NorsaRo.Licensing;

namespace NorsaRo.API.Services.Desktop;

// Onde a Nuvem atende. Sem estes dois endereços o aparelho não tem para onde
// ligar. Dois endereços, não um, porque o navegador faz o aceite na página web,
// e a URL da API no ar carrega só a porta, sem caminho.
//
// A configuração vem primeiro: é ela que permite apontar desenvolvimento,
// homologação ou uma nuvem própria sem soltar uma versão nova. Depois recai na
// estampa do que está sendo compilado.
//
// A estampa não é a fonte primária, e sim o fallback, por um motivo que a
// configuração permite e a estampa não: estampar exige recompilar do código, e
// desenvolvimento, homologação e produção são builds distintas, cada uma com
// dados próprios da plataforma.
//
// Configurado, o aparelho exige o vínculo.
public sealed class NuvemEndpoints : INuvemEndpoints
{
    public NuvemEndpoints(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Order of precedence: the new key, then the legacy alias, then the build stamp. A value
        // that is present but not a valid http(s) URL does not win; the lookup falls through to
        // the next source.
        ApiUrl = Resolver(configuration, "Nuvem:ApiUrl", "Importacao:NuvemApiUrl", BuildStamp.NuvemApiUrl);
        WebUrl = Resolver(configuration, "Nuvem:WebUrl", "Importacao:NuvemWebUrl", BuildStamp.NuvemWebUrl);
    }

    public string ApiUrl { get; }

    public string WebUrl { get; }

    /// <summary>
    /// Both addresses must resolve; with only one of them set, the device counts as unconfigured
    /// and binding is not required.
    /// </summary>
    public bool Configurado => ApiUrl.Length > 0 && WebUrl.Length > 0;

    public bool VinculoObrigatorio => Configurado;

    private static string Resolver(
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        string chave,
        string aliasLegado,
        string daEstampa)
    {
        foreach (string bruto in new[] { configuration[chave], configuration[aliasLegado], daEstampa })
        {
            if (string.IsNullOrWhiteSpace(bruto)) continue;

            string limpo = bruto.Trim().TrimEnd('/');

            // Só vale endereço absoluto em http ou https; o resto passa para a
            // próxima fonte.
            if (Uri.TryCreate(limpo, UriKind.Absolute, out Uri? endereco) &&
                (endereco.Scheme == Uri.UriSchemeHttp || endereco.Scheme == Uri.UriSchemeHttps))
            {
                return limpo;
            }
        }

        // An empty string, not null, means no source had a usable address; Configurado relies on
        // the length check.
        return "";
    }
}
