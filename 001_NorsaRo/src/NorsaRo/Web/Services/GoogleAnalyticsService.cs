namespace NorsaRo.Web.Services;

/// <summary>
/// Stand-in do serviço de métricas do Google Analytics (GA4 Data API), cujo pacote não está
/// disponível: não consulta nada e devolve uma lista vazia, para que a página de analytics do
/// admin abra só com os dados vindos da API.
/// </summary>
public class GoogleAnalyticsService
{
    public class MetricData
    {
        public string Date { get; set; } = string.Empty;
        public int ActiveUsers { get; set; }
    }

    public Task<List<MetricData>> GetActiveUsersAsync(string startDate, string endDate)
        => Task.FromResult(new List<MetricData>());
}
