/*
 * Declares campaign dispatch, campaign listing, per-campaign stats and analytics. Dispatch takes a
 * nullable sender user id, and both listing and analytics default take to 50.
 */
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    public interface IMarketingDispatchService
    {
        Task<MarketingCampaign> DispatchAsync(MarketingDispatchRequest req, short? sentByUsuarioId);
        Task<List<MarketingCampaignSummaryDTO>> ListCampaignsAsync(int take = 50);
        Task<MarketingCampaignStatsDTO> GetStatsAsync(int campaignId);
        Task<MarketingAnalyticsDTO> GetAnalyticsAsync(int take = 50);
    }
}
