/*
 * Contract for reading an OFX stream into transactions alone or a whole statement.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    public interface IOfxParserService
    {
        Task<List<OfxTransactionDTO>> ParseOfxFile(Stream fileStream);
        Task<OfxStatementDTO> ParseOfxStatement(Stream fileStream);
    }
}
