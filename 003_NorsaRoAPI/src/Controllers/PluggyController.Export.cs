/*
 * Serves an incremental export of one user's imported Pluggy data. It resolves the caller, gates
 * access through CheckPluggyAccessAsync, and then runs three queries scoped to that user:
 * connections, account mappings, and a page of transactions. Only the transactions are paged and
 * filtered, so every call returns the full set of connections and mappings. The response carries a
 * timestamp cursor that the client sends back as desde on its next call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Controllers;

public partial class PluggyController
{
    /// <summary>
    /// Sincronização incremental dos dados importados da Pluggy: conexões, contas de integração e
    /// transações do usuário. Com <c>desde</c>, só vêm transações criadas a partir dele;
    /// <c>mostRecentTs</c> é o cursor para a próxima chamada e <c>moreAvailable</c> indica que a
    /// página veio cheia.
    /// </summary>
    [HttpGet("export")]
    [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
    [ProducesResponseType(StatusCodes.Status401Unauthorized)]
    public async Task<ActionResult<object>> GetPendingTransactions(
        [FromQuery] string? status,
        [FromQuery] DateTime? desde,
        [FromQuery] int limite = 2000)
    {
        var usuarioId = GetUsuarioId();
        // A user id of 0 is treated as no authenticated caller, and the request stops before any
        // query runs.
        if (usuarioId == 0)
            return Unauthorized();

        // The fourth tuple element is discarded; message and earlyAdopterPrice are reused both in
        // the 402 body and in the successful response.
        var (allowed, message, earlyAdopterPrice, _) = await CheckPluggyAccessAsync(usuarioId);
        if (!allowed)
        {
            // A denied user gets 402 with the message and price rather than 403, so the client can
            // tell a plan restriction apart from an authentication failure.
            return StatusCode(402, new
            {
                error = "OPEN_FINANCE_NOT_ALLOWED",
                message,
                earlyAdopterPrice,
            });
        }

        // Out-of-range values fall back to the default instead of being capped: limite 0, -5 or
        // 6000 becomes 2000, while 5000 is kept.
        if (limite <= 0 || limite > 5000)
            limite = 2000;

        var connections = await _context.PluggyConnections
            .Where(c => c.UsuarioId == usuarioId)
            .Select(c => new
            {
                c.PluggyConnectionId,
                c.PluggyConnectorId,
                c.BancoId,
                c.Status,
                c.StatusDetail,
                c.LastSyncAt,
                c.ConnectorName,
                c.ConnectorImageUrl,
                c.HistoryImportedDays,
                c.CreatedAt,
                c.UpdatedAt,
            })
            .ToListAsync();

        var mappings = await _context.PluggyAccountMappings
            .Where(m => m.UsuarioId == usuarioId)
            .Select(m => new
            {
                m.PluggyAccountMappingId,
                m.PluggyConnectionId,
                m.PluggyAccountType,
                m.PluggyAccountSubtype,
                m.PluggyAccountName,
                m.PluggyAccountNumber,
                m.ContaId,
                m.AutoMatched,
                m.PluggyBalance,
                m.PluggyCurrencyCode,
                m.PluggyBalanceUpdatedAt,
                m.PluggyCreditLimit,
                m.PluggyAvailableLimit,
                m.PluggyMinimumPayment,
                m.PluggyBrand,
                m.CreatedAt,
            })
            .ToListAsync();

        // Every query filters on usuarioId, so one user's export never includes another user's
        // rows.
        var query = _context.PluggyTransactions
            .Where(t => t.UsuarioId == usuarioId);
        // A null, blank or "*" status means no status filter, so transactions in every state are
        // returned.
        if (!string.IsNullOrWhiteSpace(status) && status != "*")
            query = query.Where(t => t.Status == status);
        // The comparison is inclusive, so rows whose CreatedAt equals the cursor come back on the
        // next call and can be deduplicated by PluggyTransactionId.
        if (desde.HasValue)
            query = query.Where(t => t.CreatedAt >= desde.Value);

        // Mais antiga primeiro: o cursor mostRecentTs avança página a página sem pular linhas.
        var txs = await query
            .OrderBy(t => t.CreatedAt)
            .ThenBy(t => t.PluggyTransactionId)
            .Take(limite)
            .Select(t => new
            {
                t.PluggyTransactionId,
                t.PluggyAccountMappingId,
                t.PluggyExternalId,
                t.TransactionDate,
                t.Description,
                t.DescriptionRaw,
                t.Amount,
                t.Type,
                t.PluggyCategoryId,
                t.PluggyCategoryDesc,
                t.Status,
                t.CategoriaId,
                t.SubcategoriaId,
                t.SuggestionSource,
                t.SuggestionConfidence,
                t.ProcessedAt,
                t.DiscardReason,
                t.CreatedAt,
                t.MerchantName,
                t.MerchantBusinessName,
                t.MerchantCnpj,
                t.MerchantCategory,
                t.CounterpartName,
                t.CounterpartDocument,
                t.CounterpartDocType,
                t.PaymentMethod,
                t.PaymentReason,
                t.ResolvedName,
                t.NotTransferSuggestion,
                t.PluggyBillId,
                t.NotBillPayment,
            })
            .ToListAsync();

        // When the page is empty the cursor echoes desde, which may be null, so the client stays
        // where it was.
        DateTime? mostRecentTs = txs.Count > 0 ? txs.Max(t => t.CreatedAt) : desde;

        // Take never yields more than limite rows, so moreAvailable is true only when the page is
        // exactly full: limite 2000 with 2000 rows gives true, and 1500 rows gives false.
        return Ok(new
        {
            conexoes = connections,
            contas = mappings,
            lancamentos = txs,
            mostRecentTs,
            moreAvailable = txs.Count >= limite,
            message,
            earlyAdopterPrice,
        });
    }
}
