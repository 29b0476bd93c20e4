/*
 * Declares CSV parsing from a stream into OFX transaction DTOs, with an optional layout, a
 * sign-inversion flag and a sign convention string.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;
using ExcelDataReader;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services;

public interface ICsvParserService
{
    Task<List<OfxTransactionDTO>> ParseCsvFile(Stream stream, string? layout = null, bool invertSign = false, string? csvSignConvention = null);
}
