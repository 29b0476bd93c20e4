using System.Net.Http.Headers;
using System.Net.Http.Json;
using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.Web.Services;

/// <summary>
/// Carteira de investimentos vinda de api/Investimentos/Summary; HasProdutos diz se há algum ativo.
/// </summary>
public class CarteiraInvestimentosViewModel
{
    /// <summary>
    /// Never null: a null API body is replaced by an empty summary.
    /// </summary>
    public InvestmentSummaryDTO Resumo { get; set; } = new();
    /// <summary>
    /// False when the summary has no items, which drives the empty-portfolio state.
    /// </summary>
    public bool HasProdutos => Resumo.Items.Count > 0;
}

/// <summary>
/// Conta oferecida como origem/destino de aporte e resgate; o ícone do banco vem em base64.
/// </summary>
public class ContaTransferenciaDTO
{
    public int ContaId { get; set; }
    public string ContaDes { get; set; } = string.Empty;
    public string ContaTipo { get; set; } = string.Empty;
    public string? LogoUrl { get; set; }
    public BancoResumoDTO? Banco { get; set; }
}

public class BancoResumoDTO
{
    public string BancoNome { get; set; } = string.Empty;
    public string? BancoIcone { get; set; }
}

/// <summary>
/// Operações da tela de Investimentos V2, com as mesmas chamadas à API que o InvestimentosController faz.
/// O usuário é o do token (claim AccessToken) da requisição atual.
/// </summary>
public interface IInvestimentosService
{
    Task<CarteiraInvestimentosViewModel> GetCarteiraAsync(int usuarioId);
    Task<InvestmentItemDTO?> GetDetalheAsync(int usuarioId, int contaId);
    Task<InvestmentProductRegraDTO?> GetRegraProdutoAsync(string? produto);
    Task<List<ContaTransferenciaDTO>> GetContasParaTransferenciaAsync(int usuarioId);
    Task<List<MovimentacaoDTO>> GetMovimentacoesByContaAsync(int usuarioId, int contaId);
    Task<object> ProcessarAporteAsync(int usuarioId, Controllers.AporteRequestDTO request);
    Task<object> ProcessarResgateAsync(int usuarioId, Controllers.ResgateRequestDTO request);
}

public class InvestimentosService : IInvestimentosService
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<InvestimentosService> _logger;

    public InvestimentosService(IHttpClientFactory httpClientFactory, IHttpContextAccessor httpContextAccessor, ILogger<InvestimentosService> logger)
    {
        _httpClientFactory = httpClientFactory;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    /// <summary>
    /// Each call creates a new client; the bearer token comes from the current request's
    /// AccessToken claim.
    /// </summary>
    private HttpClient GetClient()
    {
        var client = _httpClientFactory.CreateClient("API");
        var token = _httpContextAccessor.HttpContext?.User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
        if (token != null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public async Task<CarteiraInvestimentosViewModel> GetCarteiraAsync(int usuarioId)
    {
        // GetFromJsonAsync throws on a non-success status, unlike the other reads here that return
        // empty results.
        var resumo = await GetClient().GetFromJsonAsync<InvestmentSummaryDTO>("api/Investimentos/Summary");
        return new CarteiraInvestimentosViewModel { Resumo = resumo ?? new() };
    }

    public async Task<InvestmentItemDTO?> GetDetalheAsync(int usuarioId, int contaId)
    {
        var response = await GetClient().GetAsync($"api/Investimentos/Asset/{contaId}");
        // Any non-success status, including an unknown account, comes back as null.
        return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<InvestmentItemDTO>() : null;
    }

    /// <summary>
    /// All rules are fetched on every call and filtered here; the code comparison ignores case.
    /// </summary>
    public async Task<InvestmentProductRegraDTO?> GetRegraProdutoAsync(string? produto)
    {
        var regras = await GetClient().GetFromJsonAsync<List<InvestmentProductRegraDTO>>("api/Investimentos/ProdutoRegras") ?? new();
        // A null product matches only a rule whose code is also null.
        return regras.FirstOrDefault(r => string.Equals(r.ProdutoCodigo, produto, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Reads the same account list as the accounts endpoint, keeping only the fields needed for
    /// picking transfer accounts.
    /// </summary>
    public async Task<List<ContaTransferenciaDTO>> GetContasParaTransferenciaAsync(int usuarioId)
    {
        var response = await GetClient().GetAsync("api/Contas?activeOnly=true");
        // A failed call yields an empty list, so the picker just shows no accounts.
        if (!response.IsSuccessStatusCode) return new();
        return await response.Content.ReadFromJsonAsync<List<ContaTransferenciaDTO>>() ?? new();
    }

    public async Task<List<MovimentacaoDTO>> GetMovimentacoesByContaAsync(int usuarioId, int contaId)
    {
        var response = await GetClient().GetAsync($"api/Movimentacoes?ContaId={contaId}");
        if (!response.IsSuccessStatusCode) return new();
        return await response.Content.ReadFromJsonAsync<List<MovimentacaoDTO>>() ?? new();
    }

    /// <summary>
    /// Returns an anonymous object with success and message, serialized as is for the caller.
    /// </summary>
    public async Task<object> ProcessarAporteAsync(int usuarioId, Controllers.AporteRequestDTO request)
    {
        // A contribution is recorded as a plain transfer from the source account into the
        // investment account.
        var response = await GetClient().PostAsJsonAsync("api/Movimentacoes/Transferencia", new
        {
            request.ContaOrigemId,
            request.ContaDestinoId,
            DataTransferencia = DateTime.Parse(request.Data),
            request.Valor,
            Descricao = request.Descricao ?? "Aporte",
            Observacao = "Aporte em investimento"
        });
        if (response.IsSuccessStatusCode)
            return new { success = true, message = "Aporte registrado com sucesso!" };
        var error = await response.Content.ReadAsStringAsync();
        _logger.LogError("[APORTE] API Error: {Status} {Content}", response.StatusCode, error);
        return new { success = false, message = "Erro ao registrar aporte: " + error };
    }

    /// <summary>
    /// A redemption is a transfer of the net amount, followed on a full redemption by the gain or
    /// loss and the taxes as separate entries.
    /// </summary>
    public async Task<object> ProcessarResgateAsync(int usuarioId, Controllers.ResgateRequestDTO request)
    {
        var client = GetClient();
        // Parsed once so the transfer and both follow-up entries share the same date.
        var dataResgate = DateTime.Parse(request.Data);
        // Unlike the contribution, an empty description also falls back to the default.
        var descricao = string.IsNullOrEmpty(request.Descricao) ? "Resgate" : request.Descricao;
        var response = await client.PostAsJsonAsync("api/Movimentacoes/Transferencia", new
        {
            request.ContaOrigemId,
            request.ContaDestinoId,
            DataTransferencia = dataResgate,
            Valor = request.ValorLiquidoDeposito,
            Descricao = descricao,
            Observacao = request.IsTotal
                ? $"Resgate de investimento | Rendimento: {request.RendimentoBruto:C} | IR: {request.IRDesconto:C} | IOF: {request.IOFDesconto:C}"
                : "Resgate parcial de investimento"
        });
        // If the transfer fails, nothing else is posted.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError("[RESGATE] Transfer API Error: {Status} {Content}", response.StatusCode, error);
            return new { success = false, message = "Erro ao registrar transferência: " + error };
        }

        // No resgate total, o rendimento e os impostos viram lançamentos realizados ("C") na conta do investimento.
        if (request.IsTotal && request.RendimentoBruto != 0)
            await client.PostAsJsonAsync("api/Movimentacoes", new
            {
                MovimentacaoData = dataResgate,
                MovimentacaoDesc = (request.RendimentoBruto > 0 ? "Rendimento — " : "Prejuízo — ") + descricao,
                MovimentacaoValor = request.RendimentoBruto,
                ContaId = request.ContaOrigemId,
                MovimentacaoCategoria = request.RendimentoBruto > 0 ? "Rendimento" : "Prejuízo",
                MovimentacaoPosicao = "C",
                MovimentacaoObs = "Rendimento bruto do resgate de investimento",
                MovimentacaoStatus = true
            });
        // E.g. IR 22.50 and IOF 0 give a 22.50 entry posted as −22.50, while a gross gain of 150
        // posts as +150.
        var impostos = request.IRDesconto + request.IOFDesconto;
        // Taxes are posted only on a full redemption and only when their total is positive.
        if (request.IsTotal && impostos > 0)
            await client.PostAsJsonAsync("api/Movimentacoes", new
            {
                MovimentacaoData = dataResgate,
                MovimentacaoDesc = "IR/IOF — " + descricao,
                MovimentacaoValor = -impostos,
                ContaId = request.ContaOrigemId,
                MovimentacaoCategoria = "Impostos",
                MovimentacaoPosicao = "C",
                MovimentacaoObs = $"IR: {request.IRDesconto:C} | IOF: {request.IOFDesconto:C}",
                MovimentacaoStatus = true
            });
        // The result depends only on the transfer; the responses of the two follow-up posts are
        // not checked.
        return new { success = true, message = "Resgate registrado com sucesso!" };
    }
}
