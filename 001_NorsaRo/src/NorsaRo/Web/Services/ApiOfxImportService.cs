using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using NorsaRo.Web.Models.DTOs;

namespace NorsaRo.API.Services.OfxImport;

/// <summary>
/// O IOfxImportService da Web: cada operação vai à API com o token do usuário, como faz o
/// ReconciliationController (rotas api/OFX; o pagamento de fatura por api/Cartoes PagarComOFX).
/// </summary>
public class ApiOfxImportService(IHttpClientFactory httpClientFactory, IHttpContextAccessor httpContextAccessor,
    ILogger<ApiOfxImportService> logger) : IOfxImportService
{
    private HttpClient Client()
    {
        // Each CreateClient call returns a new HttpClient, so the header set below affects only
        // this instance, not other requests.
        var client = httpClientFactory.CreateClient("API");
        var token = httpContextAccessor.HttpContext?.User.FindFirst("AccessToken")?.Value;
        // Without a token the call goes out with no Authorization header, and the API decides the
        // outcome.
        if (!string.IsNullOrEmpty(token))
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>
    /// Keeps only the digits, e.g. "12.345-6" becomes "123456"; null becomes an empty string.
    /// </summary>
    private static string Digitos(string? s) => new((s ?? "").Where(char.IsDigit).ToArray());

    /// <summary>
    /// Envia o extrato para api/OFX/Upload na conta do usuário que o extrato indica (&lt;ACCTID&gt;):
    /// a de mesmo número, ou o cartão cujo final o número termina.
    /// </summary>
    public async Task<OfxUploadResultDTO> ImportAsync(string userId, Stream conteudo, string nomeArquivo)
    {
        // The stream is read once into memory because the same bytes are both inspected as text
        // and uploaded.
        using var ms = new MemoryStream();
        await conteudo.CopyToAsync(ms);
        var bytes = ms.ToArray();
        // Latin-1 maps every byte to a character, so decoding never fails, whatever encoding the
        // file really uses.
        var texto = Encoding.Latin1.GetString(bytes);
        if (!texto.Contains("OFXHEADER", StringComparison.OrdinalIgnoreCase) && !texto.Contains("<OFX>", StringComparison.OrdinalIgnoreCase))
            throw new OfxHeaderNotRecognizedException("O arquivo não tem o cabeçalho de um extrato OFX.");

        // With no ACCTID tag the group is empty, the digit string is empty and the lookup below
        // gives no account.
        var acctId = Regex.Match(texto, @"<ACCTID>\s*([^<\r\n]+)", RegexOptions.IgnoreCase).Groups[1].Value.Trim();
        var numero = Digitos(acctId);
        var client = Client();
        // Shared accounts are left out, so an extract is only matched to one of the user's own
        // accounts.
        var contas = (await client.GetFromJsonAsync<List<ContaDTO>>("api/Contas?activeOnly=true") ?? []).Where(c => !c.IsShared).ToList();
        // An exact match on the account number wins; otherwise a card whose final digits (at least
        // 4) end the ACCTID. E.g. ACCTID "0001 2345 6789 1234" gives "0001234567891234", which
        // matches a card ending in "1234".
        var conta = numero.Length == 0 ? null
            : contas.FirstOrDefault(c => Digitos(c.ContaNum) == numero)
              ?? contas.FirstOrDefault(c => Digitos(c.ContaCartaoFinalnum) is { Length: >= 4 } final && numero.EndsWith(final));
        if (conta == null)
            throw new OfxHeaderNotRecognizedException($"Nenhuma conta cadastrada tem o número {acctId} do extrato.");

        using var form = new MultipartFormDataContent();
        var arquivo = new ByteArrayContent(bytes);
        arquivo.Headers.ContentType = new MediaTypeHeaderValue("application/x-ofx");
        form.Add(arquivo, "file", nomeArquivo);
        form.Add(new StringContent(conta.ContaId.ToString()), "contaId");
        using var resp = await client.PostAsync("api/OFX/Upload", form);
        // A 400 is turned into a parse error carrying the API's message; any other failure status
        // throws from EnsureSuccessStatusCode.
        if (resp.StatusCode == HttpStatusCode.BadRequest)
            throw new OfxParseException(await resp.Content.ReadAsStringAsync());
        resp.EnsureSuccessStatusCode();
        logger.LogInformation("OFX {Arquivo} importado na conta {ContaId} UserId={UserId}", nomeArquivo, conta.ContaId, userId);
        return (await resp.Content.ReadFromJsonAsync<OfxUploadResultDTO>())!;
    }

    /// <summary>
    /// As linhas das importações do usuário (api/OFX/Review de cada uma). A API marca como
    /// conciliadas tanto as lançadas quanto as descartadas, então qualquer um dos dois filtros
    /// traz as linhas já resolvidas.
    /// </summary>
    public async Task<List<OfxTransactionDTO>> GetInboxAsync(string userId, bool showReconciled, bool showIgnored)
    {
        var client = Client();
        // Either flag brings back all rows, because the API marks both posted and discarded rows
        // as reconciled.
        var todas = showReconciled || showIgnored;
        var imports = await client.GetFromJsonAsync<List<OfxImportDTO>>("api/OFX/Imports") ?? [];
        var itens = new List<OfxTransactionDTO>();
        // Imports whose rows are all reconciled are skipped unless resolved rows were asked for;
        // each remaining import costs one Review request.
        foreach (var imp in imports.Where(i => todas || i.ReconciledCount < i.TotalTransactions))
        {
            var review = await client.GetFromJsonAsync<OfxUploadResultDTO>($"api/OFX/Review/{imp.OfxImportId}");
            itens.AddRange(review?.Transactions.Where(t => todas || !t.IsReconciled) ?? []);
        }
        return itens;
    }

    /// <summary>Concilia as linhas pendentes que já têm lançamento de mesma data e valor (api/OFX/Reconcile).</summary>
    public async Task<OfxOperacaoResultado> ReconcileStaleAsync(string userId)
    {
        var client = Client();
        var conciliadas = 0;
        // Only pending rows that the API already paired with an existing entry (DuplicateMatchId)
        // are sent.
        foreach (var t in (await GetInboxAsync(userId, false, false)).Where(t => t.DuplicateMatchId != null))
        {
            using var resp = await client.PostAsJsonAsync("api/OFX/Reconcile", new { OfxTransactionId = t.OfxTransactionPk, MovimentacaoId = t.DuplicateMatchId });
            // Failed calls are not counted and do not stop the loop; the result is reported as
            // successful with the count that worked.
            if (resp.IsSuccessStatusCode) conciliadas++;
        }
        return new OfxOperacaoResultado { Success = true, Message = $"{conciliadas} transação(ões) conciliada(s) com lançamentos existentes." };
    }

    public async Task<OfxOperacaoResultado> QuickReconcileAsync(string userId, int ofxTransactionId, QuickReconcileOptions options)
    {
        using var resp = await Client().PostAsJsonAsync("api/OFX/QuickReconcile", new
        {
            OfxTransactionId = ofxTransactionId,
            options.CategoriaId,
            options.SubcategoriaId,
            options.ForceCreate,
            options.Descricao,
            options.Obs,
            options.Tag,
            options.Data,
            options.Valor,
            options.Parcelas,
            options.Fixa,
            options.DataFinalFixa
        });
        return await ResultadoAsync(resp, ofxTransactionId, "Transação lançada e conciliada.");
    }

    public async Task<OfxOperacaoResultado> IgnoreTransactionAsync(string userId, int ofxTransactionId, string? reason)
    {
        using var resp = await Client().PostAsJsonAsync("api/OFX/Discard", new { OfxTransactionId = ofxTransactionId, Reason = reason });
        return await ResultadoAsync(resp, ofxTransactionId, "Transação descartada.");
    }

    public async Task<OfxOperacaoResultado> ReconcileAsInvoicePaymentAsync(string userId, int ofxTransactionId, short cartaoId, int faturaMesAno)
    {
        // The card id and invoice month are sent both in the route and in the body.
        using var resp = await Client().PostAsJsonAsync($"api/Cartoes/{cartaoId}/Faturas/{faturaMesAno}/PagarComOFX", new
        {
            ContaCartaoId = cartaoId,
            MesAno = faturaMesAno,
            OfxTransactionId = ofxTransactionId,
            Obs = "Conciliado via OFX"
        });
        return await ResultadoAsync(resp, ofxTransactionId, "Pagamento de fatura conciliado.");
    }

    /// <summary>
    /// On failure the API's response body becomes the message shown to the user.
    /// </summary>
    private static async Task<OfxOperacaoResultado> ResultadoAsync(HttpResponseMessage resp, int ofxTransactionId, string mensagemOk) => new()
    {
        Success = resp.IsSuccessStatusCode,
        OfxTransactionId = ofxTransactionId,
        Message = resp.IsSuccessStatusCode ? mensagemOk : await resp.Content.ReadAsStringAsync()
    };
}
