/*
 * Admin-only HTTP endpoints manage premium products and their price history, manual user
 * subscriptions, and read-only views of subscriptions, payments and a derived event feed, all
 * through the injected AlvaVanContext. A product's prices are BillValor rows, and the current ones
 * carry BillValorStatus true; repricing deactivates the active rows and adds a new one, so older
 * rows remain as history. Subscriptions are BillUsuario rows looked up by the user and bill pair,
 * and creating or updating one can also change the user's MaxPluggyBancos. The event feed reads
 * payments, cancellations and billing audit entries, classifies and merges them in memory, then
 * adds user and bill names. Every action catches exceptions, logs them and returns 500 with a
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorsaRo.API.Data;
using NorsaRo.API.Services;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// The Admin role requirement is set once here at class level, so it applies to every action
    /// below.
    /// </summary>
    [Route("api/[controller]")]
    [ApiController]
    [Authorize(Roles = "Admin")]
    public class PremiumController : ControllerBase
    {
        private readonly AlvaVanContext _context;
        private readonly ILogger<PremiumController> _logger;
        /// <summary>
        /// Used only by CreateSubscription, after its save; a failure there is logged and does not
        /// change the response.
        /// </summary>
        private readonly IDiscordNotificationService _discordService;

        public PremiumController(AlvaVanContext context, ILogger<PremiumController> logger, IDiscordNotificationService discordService)
        {
            _context = context;
            _logger = logger;
            _discordService = discordService;
        }

        // GET: api/Premium/Products
        [HttpGet("Products")]
        public async Task<ActionResult<IEnumerable<Bill>>> GetProducts()
        {
            try
            {
                // Returns only active products, and the filtered Include loads only their active
                // price rows, so a product whose prices are all inactive comes back with an empty
                // BillValores list.
                var products = await _context.Bills
                    .Include(b => b.BillValores.Where(bv => bv.BillValorStatus))
                    .Where(b => b.BillStatus)
                    .OrderBy(b => b.BillId)
                    .ToListAsync();

                return Ok(products);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar produtos");
                return StatusCode(500, new { message = "Erro ao buscar produtos" });
            }
        }

        // POST: api/Premium/CreateProduct
        [HttpPost("CreateProduct")]
        public async Task<IActionResult> CreateProduct([FromBody] CreateProductRequest request)
        {
            try
            {
                // Icon falls back to "star" when the request sends null, and a new product always
                // starts active.
                var product = new Bill
                {
                    BillNombre = request.Name,
                    GoogleProductId = request.GoogleProductId,
                    BillIcone = request.Icon ?? "star",
                    BillStatus = true
                };

                _context.Bills.Add(product);
                // This first save assigns product.BillId, which the price row below needs as its
                // foreign key. The two saves are separate, so if the second one throws, the
                // product from the first stays stored and the caller still gets 500.
                await _context.SaveChangesAsync();

                // Adicionar preço inicial
                var billValor = new BillValor
                {
                    BillId = product.BillId,
                    BillValorRs = request.Price,
                    BillValorData = DateTime.UtcNow.AddHours(-3),
                    BillValorStatus = true
                };

                // BillValorData holds UTC shifted back three hours, whereas the subscription
                // CreatedAt and UpdatedAt stamps further down use plain UtcNow.
                _context.BillValores.Add(billValor);
                await _context.SaveChangesAsync();

                _logger.LogInformation($"Produto criado: {product.BillNombre} (ID: {product.BillId})");

                return Ok(new { message = "Produto criado com sucesso", billId = product.BillId });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao criar produto");
                return StatusCode(500, new { message = "Erro ao criar produto" });
            }
        }

        // PUT: api/Premium/UpdateProduct/5
        [HttpPut("UpdateProduct/{id}")]
        public async Task<IActionResult> UpdateProduct(short id, [FromBody] UpdateProductRequest request)
        {
            try
            {
                // FindAsync looks the product up by primary key; BillId is a short, so the route
                // id is one as well.
                var product = await _context.Bills.FindAsync(id);
                if (product == null)
                {
                    return NotFound(new { message = "Produto não encontrado" });
                }

                // Name and GoogleProductId are always replaced by the request values, while Icon
                // keeps its current value when the request sends null.
                product.BillNombre = request.Name;
                product.GoogleProductId = request.GoogleProductId;
                product.BillIcone = request.Icon ?? product.BillIcone;

                // Se o preço mudou, atualizar
                if (request.Price.HasValue)
                {
                    // Desativar preços antigos
                    var oldPrices = await _context.BillValores
                        .Where(bv => bv.BillId == id && bv.BillValorStatus)
                        .ToListAsync();

                    // Every active price is marked inactive before the new one is added, so the
                    // filtered Includes in GetProducts and CreateSubscription afterwards see only
                    // the new price. When Price is omitted, no price rows are touched.
                    foreach (var oldPrice in oldPrices)
                    {
                        oldPrice.BillValorStatus = false;
                    }

                    // Criar novo preço
                    var newPrice = new BillValor
                    {
                        BillId = id,
                        BillValorRs = request.Price.Value,
                        BillValorData = DateTime.UtcNow.AddHours(-3),
                        BillValorStatus = true
                    };

                    _context.BillValores.Add(newPrice);
                }

                // A single SaveChangesAsync call commits the product fields, the deactivated
                // prices and the new price together.
                await _context.SaveChangesAsync();

                _logger.LogInformation($"Produto atualizado: {product.BillNombre} (ID: {id})");

                return Ok(new { message = "Produto atualizado com sucesso" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao atualizar produto");
                return StatusCode(500, new { message = "Erro ao atualizar produto" });
            }
        }

        // POST: api/Premium/ToggleProduct/5
        [HttpPost("ToggleProduct/{id}")]
        public async Task<IActionResult> ToggleProduct(short id)
        {
            try
            {
                var product = await _context.Bills.FindAsync(id);
                if (product == null)
                {
                    return NotFound(new { message = "Produto não encontrado" });
                }

                // Flipping BillStatus removes the product from GetProducts or brings it back; its
                // price rows and subscriptions are left as they are.
                product.BillStatus = !product.BillStatus;
                await _context.SaveChangesAsync();

                _logger.LogInformation($"Produto {(product.BillStatus ? "ativado" : "desativado")}: {product.BillNombre} (ID: {id})");

                return Ok(new { message = $"Produto {(product.BillStatus ? "ativado" : "desativado")} com sucesso", status = product.BillStatus });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao alternar status do produto");
                return StatusCode(500, new { message = "Erro ao alternar status" });
            }
        }

        // GET: api/Premium/Subscriptions
        [HttpGet("Subscriptions")]
        public async Task<ActionResult<IEnumerable<SubscriptionListItemDTO>>> GetSubscriptions(
            string? search,
            bool? activeOnly,
            string? provider,           // GOOGLE_PLAY, MERCADO_PAGO, NONE
            string? lifecycleStatus,    // ACTIVE, IN_GRACE, ON_HOLD, PAUSED, CANCELED, EXPIRED
            bool? autoRenew,
            string? expira,             // 7d, 30d, expired, lifetime
            int take = 200)
        {
            try
            {
                // Results are only projected for reading, so tracking is off. Each filter below is
                // added to the same query, and all of them run in the database at ToListAsync.
                var query = _context.BillUsuarios.AsNoTracking().AsQueryable();

                // A subscription counts as active when its status is true and it either has no
                // ExpirationDate or one still in the future.
                if (activeOnly == true)
                    query = query.Where(bu => bu.BillUsuarioStatus
                        && (bu.ExpirationDate == null || bu.ExpirationDate > DateTime.UtcNow));

                if (!string.IsNullOrEmpty(provider))
                {
                    // NONE matches rows whose Provider is null or empty; any other value must
                    // match exactly.
                    if (provider == "NONE")
                        query = query.Where(bu => bu.Provider == null || bu.Provider == "");
                    else
                        query = query.Where(bu => bu.Provider == provider);
                }

                if (!string.IsNullOrEmpty(lifecycleStatus))
                    query = query.Where(bu => bu.LifecycleStatus == lifecycleStatus);

                if (autoRenew.HasValue)
                    query = query.Where(bu => bu.AutoRenew == autoRenew.Value);

                if (!string.IsNullOrEmpty(expira))
                {
                    var now = DateTime.UtcNow;
                    // All windows are measured from the single captured now. 7d keeps expirations
                    // after now and no more than seven days ahead, 30d does the same for thirty
                    // days, expired keeps those at or before now, and lifetime keeps a null
                    // ExpirationDate. Any other value matches no case and leaves the query
                    // unfiltered.
                    switch (expira)
                    {
                        case "7d":
                            query = query.Where(bu => bu.ExpirationDate != null
                                && bu.ExpirationDate > now
                                && bu.ExpirationDate <= now.AddDays(7));
                            break;
                        case "30d":
                            query = query.Where(bu => bu.ExpirationDate != null
                                && bu.ExpirationDate > now
                                && bu.ExpirationDate <= now.AddDays(30));
                            break;
                        case "expired":
                            query = query.Where(bu => bu.ExpirationDate != null && bu.ExpirationDate <= now);
                            break;
                        case "lifetime":
                            query = query.Where(bu => bu.ExpirationDate == null);
                            break;
                    }
                }

                if (!string.IsNullOrEmpty(search))
                {
                    var s = search;
                    // The search text is matched against user name, user email and four provider
                    // identifiers, and each nullable identifier is checked for null first. Whether
                    // Contains ignores case depends on the database collation.
                    query = query.Where(bu =>
                        bu.Usuario.UsuarioNome.Contains(s) ||
                        bu.Usuario.UsuarioEmail.Contains(s) ||
                        (bu.OrderId != null && bu.OrderId.Contains(s)) ||
                        (bu.PurchaseToken != null && bu.PurchaseToken.Contains(s)) ||
                        (bu.ProviderSubscriptionId != null && bu.ProviderSubscriptionId.Contains(s)) ||
                        (bu.ProviderPreferenceId != null && bu.ProviderPreferenceId.Contains(s)));
                }

                // Clamps take to the range 10 to 500: take 1000 becomes 500, 0 or a negative value
                // becomes 10, and 200 stays 200.
                var safeTake = take > 500 ? 500 : take < 10 ? 10 : take;

                // Sorts newest first by CreatedAt and applies Take before the projection, so at
                // most safeTake rows are read. User and bill fields come through navigation
                // properties.
                var subscriptions = await query
                    .OrderByDescending(bu => bu.CreatedAt)
                    .Take(safeTake)
                    .Select(bu => new SubscriptionListItemDTO
                    {
                        UsuarioId = bu.UsuarioId,
                        BillId = bu.BillId,
                        UsuarioNome = bu.Usuario.UsuarioNome,
                        UsuarioEmail = bu.Usuario.UsuarioEmail,
                        MaxPluggyBancos = bu.Usuario.MaxPluggyBancos,
                        BillNombre = bu.Bill.BillNombre,
                        BillUsuarioDescricao = bu.BillUsuarioDescricao,
                        BillUsuarioValor = bu.BillUsuarioValor,
                        BillUsuarioStatus = bu.BillUsuarioStatus,
                        ExpirationDate = bu.ExpirationDate,
                        AutoRenew = bu.AutoRenew,
                        PurchaseToken = bu.PurchaseToken,
                        OrderId = bu.OrderId,
                        UpdatedAt = bu.UpdatedAt,
                        Provider = bu.Provider,
                        ProviderSubscriptionId = bu.ProviderSubscriptionId,
                        MetodoPagamento = bu.MetodoPagamento,
                        LifecycleStatus = bu.LifecycleStatus
                    })
                    .ToListAsync();

                return Ok(subscriptions);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar assinaturas");
                return StatusCode(500, new { message = "Erro ao buscar assinaturas" });
            }
        }

        // GET: api/Premium/Pagamentos — pagamentos canônicos (BillPagamento)
        [HttpGet("Pagamentos")]
        public async Task<ActionResult<IEnumerable<PagamentoListItemDTO>>> GetPagamentos(
            string? search, string? provider, string? status,
            DateTime? dateFrom, DateTime? dateTo, int take = 200)
        {
            try
            {
                // Inner joins leave out any payment whose user or bill row cannot be found.
                var query = from p in _context.BillPagamentos
                            join u in _context.Usuarios on p.UsuarioId equals u.UsuarioId
                            join b in _context.Bills on p.BillId equals b.BillId
                            select new { p, u, b };

                if (!string.IsNullOrEmpty(provider)) query = query.Where(x => x.p.Provider == provider);
                if (!string.IsNullOrEmpty(status)) query = query.Where(x => x.p.Status == status);
                // Dates are compared on PagoEm, falling back to CreatedAt when there is none.
                // dateFrom is cut to midnight and dateTo becomes an exclusive bound at the
                // following midnight, so passing the same day for both returns that whole day.
                if (dateFrom.HasValue) { var from = dateFrom.Value.Date; query = query.Where(x => (x.p.PagoEm ?? x.p.CreatedAt) >= from); }
                if (dateTo.HasValue) { var to = dateTo.Value.Date.AddDays(1); query = query.Where(x => (x.p.PagoEm ?? x.p.CreatedAt) < to); }
                if (!string.IsNullOrEmpty(search))
                {
                    var s = search;
                    query = query.Where(x => x.u.UsuarioNome.Contains(s) || x.u.UsuarioEmail.Contains(s) || x.p.ProviderPaymentId.Contains(s));
                }

                // The same 10 to 500 clamp as in GetSubscriptions.
                var safeTake = take > 500 ? 500 : take < 10 ? 10 : take;

                // Newest first by payment time, or by creation time when the payment was never
                // marked paid.
                var pagamentos = await query
                    .OrderByDescending(x => x.p.PagoEm ?? x.p.CreatedAt)
                    .Take(safeTake)
                    .Select(x => new PagamentoListItemDTO
                    {
                        BillPagamentoId = x.p.BillPagamentoId,
                        UsuarioId = x.p.UsuarioId,
                        UsuarioNome = x.u.UsuarioNome,
                        UsuarioEmail = x.u.UsuarioEmail,
                        BillId = x.p.BillId,
                        BillNombre = x.b.BillNombre,
                        Provider = x.p.Provider,
                        ProviderPaymentId = x.p.ProviderPaymentId,
                        ProviderRawType = x.p.ProviderRawType,
                        ValorBruto = x.p.ValorBruto,
                        TaxaProvider = x.p.TaxaProvider,
                        ValorLiquido = x.p.ValorLiquido,
                        Moeda = x.p.Moeda,
                        Status = x.p.Status,
                        StatusDetail = x.p.StatusDetail,
                        MetodoPagamento = x.p.MetodoPagamento,
                        PagoEm = x.p.PagoEm,
                        ReembolsadoEm = x.p.ReembolsadoEm,
                        ValorReembolsado = x.p.ValorReembolsado,
                        ChargebackEm = x.p.ChargebackEm,
                        CreatedAt = x.p.CreatedAt
                    })
                    .ToListAsync();

                return Ok(pagamentos);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao buscar pagamentos");
                return StatusCode(500, new { message = "Erro ao buscar pagamentos" });
            }
        }

        // GET: api/Premium/Eventos — feed temporal de assinaturas (eventos derivados)
        // tipos: ASSINOU | RENOVOU | TROCOU_PROVIDER | EXPIROU | CANCELOU | REJEITADO | REEMBOLSO | CHARGEBACK | SAUDE
        [HttpGet("Eventos")]
        public async Task<ActionResult<IEnumerable<SubscriptionEventDTO>>> GetEventos(
            short? userId, short? billId, string? search, int days = 30, int take = 300)
        {
            try
            {
                // A date window applies unless both userId and billId are given. With both, since
                // is DateTime.MinValue and that user's whole history for the plan is returned.
                var hasEntityFilter = userId.HasValue && billId.HasValue;
                // days is clamped to 1 to 730, so days=0 covers the last day and days=1000 covers
                // 730 days.
                var since = hasEntityFilter ? DateTime.MinValue : DateTime.UtcNow.AddDays(-Math.Clamp(days, 1, 730));

                var eventos = new List<SubscriptionEventDTO>();

                // 1) Pagamentos (a espinha: cada transação do provider)
                var pagQuery = _context.BillPagamentos.AsQueryable();
                // A payment passes this first query when its payment, refund or chargeback time
                // falls in the window. The result is used only to find which users are involved.
                if (userId.HasValue) pagQuery = pagQuery.Where(p => p.UsuarioId == userId.Value);
                if (billId.HasValue) pagQuery = pagQuery.Where(p => p.BillId == billId.Value);
                pagQuery = pagQuery.Where(p => (p.PagoEm ?? p.CreatedAt) >= since
                    || (p.ReembolsadoEm != null && p.ReembolsadoEm >= since)
                    || (p.ChargebackEm != null && p.ChargebackEm >= since));

                var pagamentos = await pagQuery.ToListAsync();
                var userIds = pagamentos.Select(p => p.UsuarioId).Distinct().ToList();

                // All payments of the matched users are reloaded, ignoring the window, because
                // classifying a payment as first, renewal or provider switch needs the earlier
                // approved payments too. This reload keeps the billId filter, so only the
                // requested plan is classified when one is given.
                var porUsuario = await _context.BillPagamentos
                    .Where(p => userIds.Contains(p.UsuarioId))
                    .Where(p => !billId.HasValue || p.BillId == billId.Value)
                    .ToListAsync();

                // Por (usuario, bill): classifica assinou/renovou/troca de provider
                foreach (var grupo in porUsuario.GroupBy(p => new { p.UsuarioId, p.BillId }))
                {
                    // anterior holds the most recent approved payment in time order across the
                    // whole history. It is updated even by approved payments outside the window,
                    // so a payment in the window that follows an old first payment is labelled
                    // RENOVOU, not ASSINOU.
                    BillPagamento? anterior = null;
                    foreach (var p in grupo.OrderBy(p => p.PagoEm ?? p.CreatedAt))
                    {
                        var quando = p.PagoEm ?? p.CreatedAt;
                        var noPeriodo = quando >= since;

                        // Approved payments from providers A, A and then B give ASSINOU, RENOVOU
                        // and TROCOU_PROVIDER. Rejected payments never become anterior, so they do
                        // not break this chain. Payments with other statuses produce no event of
                        // their own.
                        if (p.Status == "approved")
                        {
                            if (noPeriodo)
                            {
                                string tipo, detalhe;
                                // The detail is MetodoPagamento when present and Provider
                                // otherwise; for a provider switch it shows the old and new
                                // provider.
                                if (anterior == null) { tipo = "ASSINOU"; detalhe = p.MetodoPagamento ?? p.Provider; }
                                else if (anterior.Provider != p.Provider) { tipo = "TROCOU_PROVIDER"; detalhe = anterior.Provider + " → " + p.Provider; }
                                else { tipo = "RENOVOU"; detalhe = p.MetodoPagamento ?? p.Provider; }
                                eventos.Add(BuildEvent(p, quando, tipo, detalhe));
                            }
                            anterior = p;
                        }
                        else if (p.Status == "rejected" && noPeriodo)
                        {
                            // A rejected payment is reported only when it falls in the window.
                            // StatusDetail is used when present, and fixed text otherwise.
                            eventos.Add(BuildEvent(p, quando, "REJEITADO", p.StatusDetail ?? "pagamento recusado"));
                        }

                        // Refunds and chargebacks are checked on every payment, whatever its
                        // status, and are dated by their own timestamps. A payment made before the
                        // window but refunded inside it therefore still produces a REEMBOLSO
                        // event, with the refunded amount formatted to two decimals.
                        if (p.ReembolsadoEm.HasValue && p.ReembolsadoEm.Value >= since)
                            eventos.Add(BuildEvent(p, p.ReembolsadoEm.Value, "REEMBOLSO", p.ValorReembolsado.HasValue ? $"R$ {p.ValorReembolsado:N2}" : null));
                        if (p.ChargebackEm.HasValue && p.ChargebackEm.Value >= since)
                            eventos.Add(BuildEvent(p, p.ChargebackEm.Value, "CHARGEBACK", p.StatusDetail));
                    }
                }

                // 2) Cancelamentos
                var canceladosQ = _context.BillUsuarios
                    .Where(b => b.CanceledAt != null && b.CanceledAt >= since);
                // Cancellations come from the subscription rows themselves and use the same user,
                // bill and window filters.
                if (userId.HasValue) canceladosQ = canceladosQ.Where(b => b.UsuarioId == userId.Value);
                if (billId.HasValue) canceladosQ = canceladosQ.Where(b => b.BillId == billId.Value);
                var cancelados = await canceladosQ.ToListAsync();
                // Detalhe falls back to fixed text when CancelReason is null or empty. Valor is
                // the subscription's stored BillUsuarioValor, not a payment amount.
                eventos.AddRange(cancelados.Select(b => new SubscriptionEventDTO
                {
                    Quando = b.CanceledAt!.Value, UsuarioId = b.UsuarioId, BillId = b.BillId,
                    Tipo = "CANCELOU", Provider = b.Provider,
                    Detalhe = string.IsNullOrEmpty(b.CancelReason) ? "sem motivo informado" : b.CancelReason,
                    Valor = b.BillUsuarioValor
                }));

                // 3) BillingAudit — saúde/falhas (não movimentações)
                var audQuery = _context.AppAuditLogs.Where(a => a.Source == "BILLING" && a.Timestamp >= since);
                // Only audit entries from the BILLING source are read. billId is matched against
                // the entry's EntityId.
                if (userId.HasValue) audQuery = audQuery.Where(a => a.UsuarioId == userId.Value);
                if (billId.HasValue) audQuery = audQuery.Where(a => a.EntityId == billId.Value);
                // At most the 500 newest audit entries are read, and entries without a UsuarioId
                // are dropped afterwards, so fewer than 500 SAUDE events can result.
                var auditos = await audQuery.OrderByDescending(a => a.Timestamp).Take(500).ToListAsync();
                // A missing EntityId becomes BillId 0. Such an event gets a bill name below only
                // if a bill with id 0 exists.
                eventos.AddRange(auditos.Where(a => a.UsuarioId.HasValue).Select(a => new SubscriptionEventDTO
                {
                    Quando = a.Timestamp, UsuarioId = a.UsuarioId!.Value, BillId = (short)(a.EntityId ?? 0),
                    Tipo = "SAUDE", Provider = null, Detalhe = a.Operation + " (" + a.Status + ")"
                }));

                // Enriquecimento
                var evUserIds = eventos.Select(e => e.UsuarioId).Distinct().ToList();
                // Names for all the users in the events are fetched in one query. The bill lookup
                // loads the id and name of every bill, without a filter.
                var users = await _context.Usuarios.Where(u => evUserIds.Contains(u.UsuarioId))
                    .Select(u => new { u.UsuarioId, u.UsuarioNome, u.UsuarioEmail })
                    .ToDictionaryAsync(u => u.UsuarioId);
                var bills = await _context.Bills.Select(b => new { b.BillId, b.BillNombre })
                    .ToDictionaryAsync(b => b.BillId);
                foreach (var e in eventos)
                {
                    // An event whose user or bill is not found in these lookups gets no names set
                    // here.
                    if (users.TryGetValue(e.UsuarioId, out var u)) { e.UsuarioNome = u.UsuarioNome; e.UsuarioEmail = u.UsuarioEmail; }
                    if (bills.TryGetValue(e.BillId, out var b)) e.BillNombre = b.BillNombre;
                }

                // This search runs in memory after enrichment and ignores case. It checks only
                // name and email, unlike the database-side searches in GetSubscriptions and
                // GetPagamentos.
                if (!string.IsNullOrEmpty(search))
                    eventos = eventos.Where(e => (e.UsuarioNome ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)
                        || (e.UsuarioEmail ?? "").Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();

                // take is clamped to 10 to 1000 and applied after all three sources are merged, so
                // the result is the newest safeTake events across all of them.
                var safeTake = Math.Clamp(take, 10, 1000);
                return Ok(eventos.OrderByDescending(e => e.Quando).Take(safeTake).ToList());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao montar feed de eventos de assinatura");
                return StatusCode(500, new { message = "Erro ao montar eventos" });
            }
        }

        /// <summary>
        /// Builds every payment-derived event. Valor is always the gross ValorBruto, even for a
        /// refund event whose detail shows the refunded amount.
        /// </summary>
        private static SubscriptionEventDTO BuildEvent(BillPagamento p, DateTime quando, string tipo, string? detalhe)
            => new SubscriptionEventDTO
            {
                Quando = quando, UsuarioId = p.UsuarioId, BillId = p.BillId,
                Tipo = tipo, Provider = p.Provider, Detalhe = detalhe, Valor = p.ValorBruto
            };

        // POST: api/Premium/ToggleSubscription
        [HttpPost("ToggleSubscription")]
        public async Task<IActionResult> ToggleSubscription(short userId, short billId)
        {
            try
            {
                // userId and billId are plain simple parameters that are not in the route
                // template, so they are read from the query string. CreateSubscription rejects
                // duplicates, so normally at most one row matches this pair.
                var subscription = await _context.BillUsuarios
                    .FirstOrDefaultAsync(bu => bu.UsuarioId == userId && bu.BillId == billId);

                if (subscription == null)
                {
                    return NotFound(new { message = "Assinatura não encontrada" });
                }

                // Only BillUsuarioStatus and UpdatedAt change; ExpirationDate, LifecycleStatus and
                // the user's MaxPluggyBancos stay as they are.
                subscription.BillUsuarioStatus = !subscription.BillUsuarioStatus;
                subscription.UpdatedAt = DateTime.UtcNow;

                await _context.SaveChangesAsync();

                _logger.LogInformation($"Assinatura {(subscription.BillUsuarioStatus ? "ativada" : "desativada")}: User {userId}, Bill {billId}");

                return Ok(new { message = $"Assinatura {(subscription.BillUsuarioStatus ? "ativada" : "desativada")} com sucesso!", status = subscription.BillUsuarioStatus });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao atualizar assinatura");
                return StatusCode(500, new { message = "Erro ao atualizar assinatura" });
            }
        }

        // POST: api/Premium/CreateSubscription
        [HttpPost("CreateSubscription")]
        public async Task<IActionResult> CreateSubscription([FromBody] CreateSubscriptionRequest request)
        {
            try
            {
                // Checks that the user exists before anything is written. The tracked user is
                // loaded further down.
                var user = await _context.Usuarios.AnyAsync(u => u.UsuarioId == request.UserId);
                if (!user)
                {
                    return NotFound(new { message = "Usuário não encontrado" });
                }

                // Loads the plan with only its active prices, which supply the default value
                // below.
                var bill = await _context.Bills
                    .Include(b => b.BillValores.Where(bv => bv.BillValorStatus))
                    .FirstOrDefaultAsync(b => b.BillId == request.BillId);
                if (bill == null)
                {
                    return NotFound(new { message = "Plano não encontrado" });
                }

                // Verificar se já existe assinatura
                var existing = await _context.BillUsuarios
                    .FirstOrDefaultAsync(bu => bu.UsuarioId == request.UserId && bu.BillId == request.BillId);
                // One subscription is allowed per user and plan pair; a second attempt returns 400
                // and does not replace the existing row.
                if (existing != null)
                {
                    return BadRequest(new { message = "Este usuário já possui uma assinatura para este plano. Edite a assinatura existente." });
                }

                // Valor falls back to the first active price and then to 0. With no Valor and an
                // active price of 19.90, 19.90 is stored; with no active price, 0 is stored.
                var valor = request.Valor ?? (bill.BillValores.FirstOrDefault()?.BillValorRs ?? 0);

                var billUsuario = new BillUsuario
                {
                    UsuarioId = request.UserId,
                    BillId = request.BillId,
                    BillUsuarioDescricao = $"Assinatura Manual - {bill.BillNombre}",
                    BillUsuarioValor = valor,
                    BillUsuarioStatus = true,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow,
                    ExpirationDate = request.ExpirationDate
                };

                // The new row is only added here; it is written by the single SaveChangesAsync
                // below, together with any change to the user.
                _context.BillUsuarios.Add(billUsuario);

                // Atualizar limite de contas bancárias se informado
                var usuario = await _context.Usuarios.FindAsync(request.UserId);
                if (usuario != null)
                {
                    // An explicit MaxPluggyBancos from the request always wins. Otherwise a user
                    // who has no limit yet gets 2, and an existing limit is kept.
                    if (request.MaxPluggyBancos.HasValue)
                        usuario.MaxPluggyBancos = request.MaxPluggyBancos.Value;
                    else if (!usuario.MaxPluggyBancos.HasValue)
                        usuario.MaxPluggyBancos = 2;
                }

                await _context.SaveChangesAsync();
                _logger.LogInformation($"Assinatura criada: User {request.UserId}, Bill {request.BillId}, MaxPluggyBancos={usuario?.MaxPluggyBancos}");

                // Discord notification para admin
                try
                {
                    // The notification is sent only after the save succeeds. Its exceptions are
                    // caught here, so a failed notification still leaves the response at 200.
                    if (usuario != null)
                        await _discordService.SendNewPremiumNotificationAsync(
                            usuario.UsuarioNome, usuario.UsuarioEmail,
                            bill?.BillNombre ?? "Premium", "Admin Manual");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to send admin premium notification for user {UserId}", request.UserId);
                }

                return Ok(new { message = "Assinatura criada com sucesso" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao criar assinatura");
                return StatusCode(500, new { message = "Erro ao criar assinatura" });
            }
        }

        // PUT: api/Premium/UpdateSubscription/5/2
        [HttpPut("UpdateSubscription/{userId}/{billId}")]
        public async Task<IActionResult> UpdateSubscription(short userId, short billId, [FromBody] UpdateSubscriptionRequest request)
        {
            try
            {
                var subscription = await _context.BillUsuarios
                    .FirstOrDefaultAsync(bu => bu.UsuarioId == userId && bu.BillId == billId);

                if (subscription == null)
                {
                    return NotFound(new { message = "Assinatura não encontrada" });
                }

                // Valor, ExpirationDate and Status are always replaced with the request values,
                // not merged with the stored ones.
                subscription.BillUsuarioValor = request.Valor;
                subscription.ExpirationDate = request.ExpirationDate;
                subscription.BillUsuarioStatus = request.Status;
                subscription.UpdatedAt = DateTime.UtcNow;

                // Atualizar limite de contas bancárias se informado
                if (request.MaxPluggyBancos.HasValue)
                {
                    // Unlike CreateSubscription, this applies no default of 2; the limit changes
                    // only when the request provides one.
                    var usuario = await _context.Usuarios.FindAsync(userId);
                    if (usuario != null)
                    {
                        usuario.MaxPluggyBancos = request.MaxPluggyBancos.Value;
                    }
                }

                // One save commits the subscription fields and any change to the user's limit
                // together.
                await _context.SaveChangesAsync();

                _logger.LogInformation($"Assinatura atualizada: User {userId}, Bill {billId}, MaxPluggyBancos={request.MaxPluggyBancos}");

                return Ok(new { message = "Assinatura atualizada com sucesso" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erro ao atualizar assinatura");
                return StatusCode(500, new { message = "Erro ao atualizar assinatura" });
            }
        }
    }
}
