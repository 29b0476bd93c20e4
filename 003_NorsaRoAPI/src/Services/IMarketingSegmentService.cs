/*
 * Declares segment summaries, the users of a segment key with a push-only flag, and filtering of a
 * set of user ids into a returned list.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services
{
    public interface IMarketingSegmentService
    {
        Task<List<MarketingSegmentSummaryDTO>> GetSegmentSummariesAsync();
        Task<List<MarketingSegmentUserDTO>> GetSegmentUsersAsync(string key, bool hasPushOnly);
        Task<List<short>> FilterEligibleAsync(IEnumerable<short> userIds);
    }
}
