/*
 * Creates a financial movement from the web form. The form is validated first. Account, category
 * and subcategory names are looked up from the API, and an anonymous JSON payload is posted to
 * api/Movimentacoes. When more than one installment is requested, the id of the created record is
 * read back, and installments 2..N are posted one month apart, each linked to the first through
 * movimentacaoOrigemId. Conflict (409) and 428 responses re-render the form with extra ViewBag
 * state. PopulateLists refills the dropdown lists whenever the view is returned. Extrato2 only
 * stores a cookie and redirects to Index.
 */
using Microsoft.AspNetCore.Mvc;
using NorsaRo.Web.Models.DTOs;
using NorsaRo.Web.Models.ViewModels;
using System.Net.Http.Headers;
using System.Net;
using System.Text.Json;
using System.IO;
using System.Text;
using NorsaRo.API.Services;

namespace NorsaRo.Web.Controllers
{
    public partial class MovimentacoesController : Controller
    {
        /// <summary>
        /// Writes cookie "mz_ui" with value "v2" for one year, then redirects. IsEssential lets
        /// ASP.NET Core write it even when no cookie consent has been given. SameSite Lax still
        /// sends it on top-level navigations from other sites.
        /// </summary>
        [HttpGet]
        public IActionResult Extrato2()
        {
            Response.Cookies.Append("mz_ui", "v2", new CookieOptions
            {
                Expires = DateTimeOffset.UtcNow.AddYears(1),
                IsEssential = true,
                SameSite = SameSiteMode.Lax
            });
            return RedirectToAction(nameof(Index));
        }

        /// <summary>
        /// The validation blocks only add ModelState errors, and the API is called only when none
        /// were added. Every failure path that does not return early falls through to the final
        /// PopulateLists and View, so the form is shown again with its messages. returnUrl is
        /// honoured only when it is a local URL.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create(MovimentacaoCreateViewModel viewModel, string? returnUrl = null)
        {
            // Validation for Fixed Expense
            // Validar data final obrigatória
            if (viewModel.MovimentacaoDespfixa)
            {
                // A fixed expense must have a recurrence end date. Without one, the minimum-gap
                // check below is skipped and only this error is recorded.
                if (!viewModel.MovimentacaoDataFinalDespFixa.HasValue)
                {
                    ModelState.AddModelError(nameof(viewModel.MovimentacaoDataFinalDespFixa), "Favor informar a Data Final da recorrência.");
                }
                else
                {
                    // Validar diferença mínima de 1 mês entre Data inicial e Data final
                    var dataInicial = viewModel.MovimentacaoData.Date;
                    // .Date drops the time of day, so only calendar days are compared.
                    var dataFinal = viewModel.MovimentacaoDataFinalDespFixa.Value.Date;

                    // minDate = Data inicial + 1 mês
                    var minDate = dataInicial.AddMonths(1);

                    // The end must be at least one calendar month after the start. For example, a
                    // start on day 15 gives a minimum of day 15 of the next month, so day 14 is
                    // rejected. AddMonths clamps to the last day of a shorter month, so a start on
                    // the 31st can allow an end on the 28th, 29th or 30th.
                    if (dataFinal < minDate)
                    {
                        ModelState.AddModelError(nameof(viewModel.MovimentacaoDataFinalDespFixa), "A Data Final deve ser pelo menos 1 mês após a data da movimentação para despesas fixas.");
                    }
                }
            }

            // Validate CategoriaId manually since it comes from a select
            if (viewModel.CategoriaId <= 0 && viewModel.TipoMovimentacao != "T")
            {
                // A category id of zero or less is an error, except for type "T" movements, which
                // are accepted without a category.
                ModelState.AddModelError(nameof(viewModel.CategoriaId), "A categoria é obrigatória.");
            }

            // Validar regra de Despesa Fixa vs Parcelada (Recurrence & Installments)
            if (viewModel.MovimentacaoDespfixa && viewModel.MovimentacaoParcTot > 1)
            {
                // Errors keyed with string.Empty appear in the validation summary, not next to a
                // field. A fixed expense with a total of 1 installment still passes; only totals
                // above 1 conflict.
                ModelState.AddModelError(string.Empty, "Inconsistência: Uma despesa não pode ser Fixa e Parcelada ao mesmo tempo. Escolha apenas uma opção.");
            }

            if (ModelState.IsValid)
            {
                try
                {
                    // Uses the named "API" client. The bearer token comes from the AccessToken
                    // claim, and without that claim the requests are sent with no Authorization
                    // header.
                    var client = _httpClientFactory.CreateClient("API");
                    var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
                    if (accessToken != null)
                    {
                        client.DefaultRequestHeaders.Authorization =
                            new AuthenticationHeaderValue("Bearer", accessToken.Value);

                    }

                    var usuarioIdValue = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
                    // A missing UsuarioId claim becomes 0 and is rejected further down. A value
                    // that is not a valid short makes Parse throw, which the outer catch turns
                    // into the connection error message.
                    var usuarioId = short.Parse(usuarioIdValue?.Value ?? "0");

                    // The three lookups run one after another. Their status codes are not checked
                    // here, because the lists serve only to copy descriptive names into the
                    // payload.
                    var contasResponse = await client.GetAsync("api/Contas?activeOnly=true");
                    var categoriasResponse = await client.GetAsync("api/Categorias?activeOnly=true");
                    var subcategoriasResponse = await client.GetAsync("api/Subcategorias?activeOnly=true");

                    // A null deserialization result becomes an empty list, so a missing item
                    // yields an empty name string rather than an exception.
                    var contas = await contasResponse.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new();
                    var categorias = await categoriasResponse.Content.ReadFromJsonAsync<List<CategoriaDTO>>() ?? new();
                    var subcategorias = await subcategoriasResponse.Content.ReadFromJsonAsync<List<SubcategoriaDTO>>() ?? new();

                    var conta = contas.FirstOrDefault(c => c.ContaId == viewModel.ContaId);
                    var categoria = categorias.FirstOrDefault(c => c.CategoriaId == viewModel.CategoriaId);
                    // The subcategory must also belong to the selected category. Otherwise its
                    // name is sent as an empty string, although its id is still sent.
                    var subcategoria = subcategorias.FirstOrDefault(c => c.SubcategoriaId == viewModel.SubcategoriaId && c.CategoriaId == viewModel.CategoriaId);

                    var isStatusConfirmed = viewModel.MovimentacaoStatus;
                    // A confirmed movement is sent with position "C" and its own date as the
                    // effective date. An unconfirmed one gets "A" and the fixed date 1753-01-01.
                    var statusStr = isStatusConfirmed ? "C" : "A";
                    var dataEfetiva = isStatusConfirmed
                        ? viewModel.MovimentacaoData
                        : new DateTime(1753, 1, 1);

                    // The description without the installment suffix is kept in descBase. It is
                    // reused for every later installment and also sent as movimentacaoDescBase.
                    var descBase = viewModel.MovimentacaoDesc ?? "";

                    var descParcela = descBase;
                    // Example: description "TV" with 3 installments becomes "TV (Parcela 1 de 3)".
                    // With one installment the description is left unchanged.
                    if (viewModel.MovimentacaoParcTot > 1)
                    {
                        descParcela = $"{descBase} (Parcela 1 de {viewModel.MovimentacaoParcTot})";
                    }
                    // Property names are written exactly as the API expects them. Type "S" always
                    // sends a negative value and any other type a positive one, so 50 or -50
                    // becomes -50 for "S". A subcategory id of 0 becomes null, and FaturaMesAno is
                    // sent only when it is above 0.
                    var movimentacao = new
                    {
                        usuarioId = usuarioId,
                        ownerUsuarioId = viewModel.OwnerUsuarioId,
                        movimentacaoData = viewModel.MovimentacaoData,
                        movimentacaoDesc = descParcela,
                        movimentacaoValor = viewModel.TipoMovimentacao == "S" ? -Math.Abs(viewModel.MovimentacaoValor) : Math.Abs(viewModel.MovimentacaoValor),
                        contaId = viewModel.ContaId,
                        movimentacaoConta = conta?.ContaDes ?? "",
                        categoriaId = viewModel.CategoriaId,
                        movimentacaoCategoria = categoria?.CategoriaDes ?? "",
                        subcategoriaId = viewModel.SubcategoriaId == 0 ? null : viewModel.SubcategoriaId,
                        movimentacaoSubcategoria = subcategoria?.SubcategoriaDes ?? "",
                        movimentacaoFaturaMesano = viewModel.FaturaMesAno.HasValue && viewModel.FaturaMesAno > 0 ? viewModel.FaturaMesAno : null,
                        movimentacaoObs = viewModel.MovimentacaoObs ?? "",
                        movimentacaoParcTot = viewModel.MovimentacaoParcTot,
                        movimentacaoParcatual = 1,
                        movimentacaoAtiva = true,
                        movimentacaoDespfixa = viewModel.MovimentacaoDespfixa,
                        movimentacaoDataFinalDespFixa = viewModel.MovimentacaoDataFinalDespFixa,
                        avulso = "",
                        movimentacaoStatus = isStatusConfirmed, movimentacaoPosicao = statusStr,
                        movimentacaoFechada = 0,
                        movimentacaoFatura = 0,
                        statusDataEfetiva = 0,
                        movimentacaoOrigemId = viewModel.MovimentacaoOrigemId,
                        movimentacaoOrigemTemplateId = viewModel.MovimentacaoOrigemTemplateId,
                        movimentacaoOrigemtemplateDes = "",
                        movimentacaoDescBase = viewModel.MovimentacaoDesc ?? "",
                        movimentacaoDataFatura = viewModel.MovimentacaoData,
                        movimentacaoDataEfetiva = dataEfetiva,
                        movimentacaoDataRealizacao = viewModel.MovimentacaoData,
                        forceCreate = viewModel.ForceCreate
                    };

                    // The session check runs after the lookups but before the POST, so no movement
                    // is created for user id 0.
                    if (usuarioId == 0)
                    {
                        ModelState.AddModelError(string.Empty, "Sessão inválida (UsuarioId=0). Faça Logout e Login novamente.");
                        await PopulateLists(viewModel);
                        return View(viewModel);
                    }

                    // Only this first record carries owner, end-date and template fields. Later
                    // installments are built separately.
                    var response = await client.PostAsJsonAsync("api/Movimentacoes", movimentacao);

                    if (response.IsSuccessStatusCode)
                    {
                        // AUTO-LEARN: Populate dictionary from this transaction (non-blocking)
                        try
                        {
                            // Learning runs before any further installments are posted. If it
                            // throws, only a warning is logged and creation continues.
                            await LearnFromTransaction(client, movimentacao.movimentacaoDesc, movimentacao.categoriaId, movimentacao.subcategoriaId);
                        }
                        catch (Exception learnEx)
                        {
                            _logger.LogWarning(learnEx, "[AUTO-LEARN] Failed to learn from transaction, but movimentação was created successfully");
                        }
                        // createdId stays null unless the response body can be read as a
                        // MovimentacaoDTO.
                        decimal? createdId = null;
                        if (viewModel.MovimentacaoParcTot > 1)
                        {
                            // The first record's id links every later installment back to it.
                            var createdMov = await response.Content.ReadFromJsonAsync<MovimentacaoDTO>();
                            if (createdMov != null)
                            {
                                createdId = createdMov.MovimentacaoId;
                                decimal origemId = createdMov.MovimentacaoId;

                                // The branch below computes each installment's invoice month,
                                // encoded as yyyyMM.
                                bool isCreditCard = FaturaRules.EhCartaoCredito(conta?.ContaTipo);
                                for (int i = 2; i <= viewModel.MovimentacaoParcTot; i++)
                                {
                                    // Installment i falls i-1 months after the original date. For
                                    // example, i = 3 adds 2 months, with the same day clamping as
                                    // AddMonths.
                                    var parcDate = viewModel.MovimentacaoData.AddMonths(i - 1);

                                    // Debit card / cash account: preserve manually selected fatura
                                    int? parcFatura;
                                    if (isCreditCard)
                                    {
                                        // For credit-card accounts the invoice month always comes
                                        // from FaturaRules, using the account's closing day and
                                        // the installment date, even if one was chosen on the
                                        // form.
                                        parcFatura = FaturaRules.CalcularFaturaMesAno(conta?.ContaTipo, conta?.ContaFechamentoFatura, parcDate);
                                    }
                                    else
                                    {
                                        // Non-credit account: increment the manually selected fatura per parcela
                                        if (viewModel.FaturaMesAno.HasValue && viewModel.FaturaMesAno > 0)
                                        {
                                            // Parse YYYYMM and add (i-1) months
                                            var baseFatura = DateTime.ParseExact(((int)viewModel.FaturaMesAno).ToString(), "yyyyMM", null);
                                            // The manually chosen invoice month shifts with each
                                            // installment. Example: a base month of 11 with i = 3
                                            // adds 2 months and rolls over to month 1 of the next
                                            // year.
                                            var parcFaturaDate = baseFatura.AddMonths(i - 1);
                                            // The date is converted back to the integer yyyyMM
                                            // form, Year*100+Month, which is the form the API
                                            // receives.
                                            parcFatura = parcFaturaDate.Year * 100 + parcFaturaDate.Month;
                                        }
                                        else
                                        {
                                            // With no manual choice, the same FaturaRules
                                            // calculation is used as for credit cards.
                                            parcFatura = FaturaRules.CalcularFaturaMesAno(conta?.ContaTipo, conta?.ContaFechamentoFatura, parcDate);
                                        }
                                    }

                                    // The suffix uses descBase, so the first installment's suffix
                                    // is never repeated.
                                    var parcDesc = $"{descBase} (Parcela {i} de {viewModel.MovimentacaoParcTot})";


                                    // Later installments are always sent as open ("A", status
                                    // false, effective date 1753-01-01), whatever the first
                                    // record's status was. movimentacaoOrigemTemplateId is sent as
                                    // an empty string, and forceCreate is not sent.
                                    var subMov = new
                                    {
                                        usuarioId = usuarioId,
                                        movimentacaoData = parcDate,
                                        movimentacaoDesc = parcDesc,
                                        movimentacaoValor = viewModel.TipoMovimentacao == "S" ? -Math.Abs(viewModel.MovimentacaoValor) : Math.Abs(viewModel.MovimentacaoValor),
                                        contaId = viewModel.ContaId,
                                        movimentacaoConta = conta?.ContaDes ?? "",
                                        categoriaId = viewModel.CategoriaId,
                                        movimentacaoCategoria = categoria?.CategoriaDes ?? "",
                                        subcategoriaId = viewModel.SubcategoriaId == 0 ? null : viewModel.SubcategoriaId,
                                        movimentacaoSubcategoria = subcategoria?.SubcategoriaDes ?? "",
                                        movimentacaoFaturaMesano = parcFatura,
                                        movimentacaoObs = viewModel.MovimentacaoObs ?? "",
                                        movimentacaoParcTot = viewModel.MovimentacaoParcTot,
                                        movimentacaoParcatual = i,
                                        movimentacaoAtiva = true,
                                        movimentacaoDespfixa = viewModel.MovimentacaoDespfixa,
                                        avulso = "",
                                        movimentacaoStatus = false, movimentacaoPosicao = "A",
                                        movimentacaoFechada = 0,
                                        movimentacaoFatura = 0,
                                        statusDataEfetiva = 0,
                                        movimentacaoOrigemId = origemId,
                                        movimentacaoOrigemTemplateId = "",
                                        movimentacaoDescBase = descBase,
                                        movimentacaoDataFatura = parcDate,
                                        movimentacaoDataEfetiva = new DateTime(1753, 1, 1),
                                        movimentacaoDataRealizacao = parcDate
                                    };
                                    // The response is not inspected, and the loop goes on to the
                                    // next installment either way.
                                    await client.PostAsJsonAsync("api/Movimentacoes", subMov);
                                }
                            }
                        }
                        else
                        {
                            // Single or recurring transaction - capture ID for UI feedback
                            try
                            {
                                // For single or recurring movements the id is read on a
                                // best-effort basis. The empty catch means a body that cannot be
                                // parsed still ends in a redirect.
                                var createdMov = await response.Content.ReadFromJsonAsync<MovimentacaoDTO>();
                                createdId = createdMov?.MovimentacaoId;
                            }
                            catch { }
                        }

                        // Check for AJAX request (X-Requested-With header) with a known created ID
                        if (Request.Headers.ContainsKey("X-Requested-With") && createdId.HasValue)
                        {
                            // The JSON reply is sent only when both the X-Requested-With header
                            // and an id are present. An AJAX request without an id falls through
                            // to the redirects below. The redirectUrl applies the same local-URL
                            // rule as the normal redirect.
                            return Json(new { success = true, id = createdId.Value, redirectUrl = !string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl) ? returnUrl : Url.Action("Index") });
                        }

                        // IsLocalUrl limits redirects to paths within this site; any other
                        // returnUrl goes to Index.
                        if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
                        {
                            return Redirect(returnUrl);
                        }

                        return RedirectToAction(nameof(Index));

                    }
                    else
                    {
                        // A 409 from the API means a possible duplicate. The message is taken from
                        // the body's "message" property when the body is JSON, and the default
                        // text is kept otherwise.
                        if (response.StatusCode == HttpStatusCode.Conflict)
                        {
                            var body = await response.Content.ReadAsStringAsync();
                            var msg = "Possível duplicata encontrada. Deseja criar mesmo assim?";
                            try
                            {
                                var doc = JsonDocument.Parse(body);
                                if (doc.RootElement.TryGetProperty("message", out var m)) msg = m.GetString() ?? msg;
                            }
                            catch { }

                            ModelState.AddModelError(string.Empty, "ATENÇÃO: " + msg);
                            ViewBag.ConfirmDuplicate = true; // Trigger Modal
                            // Removing the posted ForceCreate entry lets the view render the new
                            // true value instead of the submitted one. Confirming in the modal
                            // then resubmits with forceCreate set, which bypasses the duplicate
                            // check.
                            ModelState.Remove(nameof(MovimentacaoCreateViewModel.ForceCreate));
                            viewModel.ForceCreate = true;
                            await PopulateLists(viewModel);
                            GenerateFaturaOptions(viewModel); // Crucial for preserving UI state
                            return View(viewModel);
                        }
                        else if (response.StatusCode == HttpStatusCode.PreconditionRequired)
                        {
                            var body = await response.Content.ReadAsStringAsync();
                            // 428 means the card's closing day is needed. The raw body is passed
                            // to the view in ViewBag.ExigeFechamentoJson, and the user sees the
                            // API message or a default text.
                            var msg = ExtractApiMessage(body) ?? "Informe o dia de fechamento do cartao para continuar.";

                            ModelState.AddModelError(string.Empty, msg);
                            ViewBag.ExigeFechamentoJson = body;
                            await PopulateLists(viewModel);
                            GenerateFaturaOptions(viewModel);
                            return View(viewModel);
                        }
                        else
                        {
                            // For any other status the error is logged with the raw body, and that
                            // body is shown to the user. The method then falls through to the
                            // final re-render.
                            var error = await response.Content.ReadAsStringAsync();
                            _logger.LogError("Error creating movimentacao: {StatusCode} {Content}", response.StatusCode, error);
                            ModelState.AddModelError(string.Empty, $"Erro API: {error}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from anywhere in the try block land here, including
                    // deserialization and DateTime.ParseExact failures. This can happen after some
                    // records were already created.
                    _logger.LogError(ex, "Exception creating movimentacao");
                    ModelState.AddModelError(string.Empty, "Erro de conexão ao salvar.");
                }
            }

            // Regenerate options if failed
            await PopulateLists(viewModel);
            // This final return covers validation failures, other API errors and exceptions.
            // Unlike the 409 and 428 paths, it does not call GenerateFaturaOptions.
            return View(viewModel);
        }

        /// <summary>
        /// Refills the three dropdown lists on the view model, using its own API client and bearer
        /// token. When a request fails, the matching list keeps whatever value it already had.
        /// </summary>
        private async Task PopulateLists(MovimentacaoCreateViewModel viewModel, bool includeInactive = false)
        {
            var client = _httpClientFactory.CreateClient("API");
            var accessToken = User.Claims.FirstOrDefault(c => c.Type == "AccessToken");
            if (accessToken != null)
            {
                client.DefaultRequestHeaders.Authorization =
                    new AuthenticationHeaderValue("Bearer", accessToken.Value);

            }

            var usuarioIdValue = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
            var usuarioId = short.Parse(usuarioIdValue?.Value ?? "0");

            try
            {
                // includeInactive removes the active-only filter for accounts only. Categories and
                // subcategories are always active-only.
                var contasUrl = includeInactive ? "api/Contas" : "api/Contas?activeOnly=true";
                var contasResponse = await client.GetAsync(contasUrl);
                if (contasResponse.IsSuccessStatusCode)
                {
                    // Account types are compared after Trim and ToUpper, so " i" is excluded too.
                    // Accounts with a null type are kept.
                    var contas = await contasResponse.Content.ReadFromJsonAsync<List<ContaDTO>>() ?? new();
                    // User Request: Do not show "Investimento" (Tipo "I") in manual movement list
                    viewModel.Contas = contas.Where(c => (c.ContaTipo ?? "").Trim().ToUpper() != "I").ToList();
                }

                var categoriasResponse = await client.GetAsync("api/Categorias?activeOnly=true");
                if (categoriasResponse.IsSuccessStatusCode)
                {
                    var categorias = await categoriasResponse.Content.ReadFromJsonAsync<List<CategoriaDTO>>() ?? new();
                    if (!string.IsNullOrEmpty(viewModel.TipoMovimentacao))
                    {
                        // Type "E" shows only "E" categories, and any other non-empty type,
                        // including "T", shows only "S" categories. An empty type shows every
                        // category.
                        bool isReceita = viewModel.TipoMovimentacao == "E";
                        viewModel.Categorias = categorias
                            .Where(c => isReceita ? c.CategoriaTipo == "E" : c.CategoriaTipo == "S")
                            .ToList();
                    }
                    else
                    {
                        viewModel.Categorias = categorias;
                    }
                }

                var subcategoriasResponse = await client.GetAsync("api/Subcategorias?activeOnly=true");
                if (subcategoriasResponse.IsSuccessStatusCode)
                {
                    // Subcategories are not filtered by category here.
                    viewModel.Subcategorias = await subcategoriasResponse.Content.ReadFromJsonAsync<List<SubcategoriaDTO>>() ?? new();
                }
            }
            catch (Exception ex)
            {
                // An exception partway through leaves the lists filled before it in place. The
                // error is logged and not shown to the user.
                _logger.LogError(ex, "Error populating lists");
            }
        }
    }
}
