/*
 * Declares history preview and import for a user's connection over a number of days; both calls
 * take the same three arguments.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using System.Text.Json;

namespace NorsaRo.API.Services;

public interface IPluggyHistoryImporter
{
    Task<HistoryPreviewResult> PreviewAsync(short usuarioId, int connectionId, int days);
    Task<HistoryImportResult> ImportAsync(short usuarioId, int connectionId, int days);
}
