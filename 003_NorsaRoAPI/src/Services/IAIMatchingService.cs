/*
 * Declares one AI matching call taking an OFX transaction, the user id and an optional account id
 * that defaults to null.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    public interface IAIMatchingService
    {
        Task<AIMatchResultDTO> TryAIMatchAsync(OfxTransactionDTO ofxTrans, short usuarioId, short? contaId = null);
    }
}
