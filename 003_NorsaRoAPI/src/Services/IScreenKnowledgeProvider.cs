/*
 * Declares building screen context by slug, and help search where max defaults to 3 and URLs are
 * included by default.
 */
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

public interface IScreenKnowledgeProvider
{
    string BuildScreenContext(string screenSlug, string? screenPath = null, bool isMobile = false);
    IReadOnlyList<HelpTopicResult> SearchHelp(string query, int max = 3, bool includeUrl = true);
}
