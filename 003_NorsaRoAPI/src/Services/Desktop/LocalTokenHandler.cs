namespace NorsaRo.API.Services.Desktop;

/// <summary>
/// Acrescenta o token do boot em toda requisição que o próprio app faz para a API
/// local, para o <see cref="LocalOnlyMiddleware"/> distinguir o app de um site qualquer.
/// </summary>
public sealed class LocalTokenHandler : DelegatingHandler
{
    private readonly string _token;

    public LocalTokenHandler(Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        _token = LocalBootToken.Resolve(configuration);
    }

    protected override Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // A token the caller has already set is kept as it is rather than overwritten.
        if (!request.Headers.Contains(LocalBootToken.HeaderName))
            request.Headers.Add(LocalBootToken.HeaderName, _token);

        return base.SendAsync(request, cancellationToken);
    }
}
