/*
 * Exports the user's movements as a downloadable semicolon-separated CSV file. Filter and sort
 * arguments are normalized into a query string and forwarded to the backend API. The request
 * carries the caller's bearer token, and each returned item becomes one row under a fixed header.
 * If the API call fails, the file still downloads with only the header line.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Authorization;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;

namespace NorsaRo.Web.Controllers
{
    [Authorize]
    public partial class MovimentacoesController : Controller
    {
        [HttpGet]
        public async Task<IActionResult> ExportCsv(
            string? dataInicio,
            string? dataFim,
            string? descricao,
            short? categoriaId,
            short? contaId,
            short? ownerUsuarioId,
            bool? status,
            bool? excluirTransferencias,
            bool? mostrarDetalhesCartao,
            bool? somenteTransferencias,
            string? sortColumn,
            string? sortDirection)
        {
            // Dates stay null when absent or unparseable, so a malformed date silently drops that
            // bound instead of failing the request.
            DateTime? inicio = null;
            DateTime? fim = null;
            if (!string.IsNullOrEmpty(dataInicio))
            {
                // pt-BR parsing runs first and reads day before month, as in dd/MM/yyyy; ISO
                // yyyy-MM-dd is the fallback when that fails.
                if (DateTime.TryParse(dataInicio, new System.Globalization.CultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out var di))
                    inicio = di;
                else if (DateTime.TryParseExact(dataInicio, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var diIso))
                    inicio = diIso;
            }

            if (!string.IsNullOrEmpty(dataFim))
            {
                if (DateTime.TryParse(dataFim, new System.Globalization.CultureInfo("pt-BR"), System.Globalization.DateTimeStyles.None, out var df))
                    fim = df;
                else if (DateTime.TryParseExact(dataFim, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dfIso))
                    fim = dfIso;
            }

            // Parsed dates are re-emitted as yyyy-MM-dd, so the API receives one format whichever
            // format the caller used.
            var query = new List<string>();
            if (inicio.HasValue) query.Add($"dataInicio={inicio.Value:yyyy-MM-dd}");
            if (fim.HasValue) query.Add($"dataFim={fim.Value:yyyy-MM-dd}");
            if (!string.IsNullOrEmpty(descricao)) query.Add($"descricao={Uri.EscapeDataString(descricao)}");
            if (categoriaId.HasValue) query.Add($"categoriaId={categoriaId.Value}");
            if (contaId.HasValue) query.Add($"contaId={contaId.Value}");
            if (ownerUsuarioId.HasValue) query.Add($"ownerUsuarioId={ownerUsuarioId.Value}");
            // bool.ToString gives "True" or "False"; lowering it yields the "true"/"false" query
            // form, and only a null status is omitted.
            if (status.HasValue) query.Add($"status={status.Value.ToString().ToLower()}");
            // These three flags are forwarded only when true, so false and null both leave the
            // API's default in place.
            if (excluirTransferencias == true) query.Add("excluirTransferencias=true");
            if (mostrarDetalhesCartao == true) query.Add("mostrarDetalhesCartao=true");
            if (somenteTransferencias == true) query.Add("somenteTransferencias=true");
            if (!string.IsNullOrEmpty(sortColumn)) query.Add($"sortColumn={sortColumn}");
            if (!string.IsNullOrEmpty(sortDirection)) query.Add($"sortDirection={sortDirection}");

            var queryString = string.Join("&", query);
            var url = $"api/Movimentacoes?{queryString}";

            var client = _httpClientFactory.CreateClient("API");
            // Without an AccessToken claim no Authorization header is set and the call goes out
            // unauthenticated.
            var token = User.Claims.FirstOrDefault(c => c.Type == "AccessToken")?.Value;
            if (token != null)
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            var response = await client.GetAsync(url);
            var items = new List<MovimentacaoDTO>();
            // A non-success status leaves items empty, so the export still succeeds with just the
            // header row.
            if (response.IsSuccessStatusCode)
            {
                var loaded = await response.Content.ReadFromJsonAsync<List<MovimentacaoDTO>>();
                items = loaded ?? new List<MovimentacaoDTO>();
            }

            var csv = new System.Text.StringBuilder();
            csv.AppendLine("Data;Descrição;Conta;Categoria;Subcategoria;Valor;Status;Obs");

            foreach (var m in items)
            {
                var valor = m.MovimentacaoValor;
                // Only the value "C" maps to Confirmado; any other value, including null, is
                // written as Pendente.
                var statusText = m.MovimentacaoPosicao == "C" ? "Confirmado" : "Pendente";

                // The account and category columns prefer the flat field and fall back to the
                // nested object's description; valor uses N2 in the server's current culture.
                csv.AppendLine($"{m.MovimentacaoData:dd/MM/yyyy};{SanitizeCsvField(m.MovimentacaoDesc)};{SanitizeCsvField(m.MovimentacaoConta ?? m.Conta?.ContaDes)};{SanitizeCsvField(m.MovimentacaoCategoria ?? m.Categoria?.CategoriaDes)};{SanitizeCsvField(m.MovimentacaoSubcategoria)};{valor.ToString("N2")};{statusText};{SanitizeCsvField(m.MovimentacaoObs)}");
            }

            // The UTF-8 preamble is prepended so spreadsheet programs detect the encoding of
            // accented text such as the header's Descrição.
            var bytes = System.Text.Encoding.UTF8.GetPreamble().Concat(System.Text.Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
            // The file name is stamped with the server's local time to the minute.
            return File(bytes, "text/csv", $"movimentacoes_{DateTime.Now:yyyyMMdd_HHmm}.csv");
        }
    }
}
