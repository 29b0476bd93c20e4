/*
 * Declares a Pluggy API client covering several areas. It fetches access and connect tokens, and
 * gets, refreshes and deletes items. It reads accounts per item and transactions per account
 * within a from/to range, and lists items, connectors and categories.
 */
using NorsaRo.API.DTOs;
using System.Net.Http.Json;
using System.Text.Json;

namespace NorsaRo.API.Services;

public interface IPluggyApiClient
{
    Task<string> GetAccessTokenAsync();
    Task<string> CreateConnectTokenAsync(short usuarioId);
    Task<PluggyItemResponseDTO> GetItemAsync(string itemId);
    Task<List<PluggyAccountResponseDTO>> GetAccountsAsync(string itemId);
    Task<List<PluggyTransactionResponseDTO>> GetTransactionsAsync(string accountId, DateTime from, DateTime to);
    Task DeleteItemAsync(string itemId);
    Task<PluggyItemResponseDTO> RefreshItemAsync(string itemId);
    Task<List<PluggyItemSummaryDTO>> GetAllItemsAsync();
    Task<List<PluggyConnectorListItemDTO>> GetConnectorsAsync();
    Task<List<PluggyCategoryResponseDTO>> GetCategoriesAsync();
}
