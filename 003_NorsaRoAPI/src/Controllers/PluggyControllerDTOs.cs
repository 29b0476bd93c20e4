/*
 * Holds the data shapes for the Pluggy controller: an internal record pairing a bank name with
 * optional PfId and PjId connector ids, and the request body the desktop sends listing the
 * transaction ids it wants to claim.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Controllers;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

// ─── Records de resposta ──────────────────────────────────────────────────────

internal sealed record BancoConnectorInfo(
    string Nome,
    int?   PfId,
    int?   PjId
);

/// <summary>
/// Request para o desktop requisitar claim atomico de transacoes.
/// </summary>
public sealed class ClaimDesktopRequest
{
    /// <summary>
    /// This has no initializer, so it stays null when the request body omits it.
    /// </summary>
    public List<long> PluggyTransactionIds { get; set; }
}
