/*
 * Backs the marketing screen: it carries the user list and available templates for display, the
 * composer's current selections and text, and the search and status filters. Unlike the dispatch
 * request, every text field here defaults to an empty string rather than null, and Channel starts
 * as "email".
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.Web.Models.DTOs;

public class MarketingViewModel
{
    public MarketingTemplateType TemplateType { get; set; }
    public List<AdminUserSummaryDTO> Users { get; set; } = new();
    public List<MarketingTemplateDTO> AvailableTemplates { get; set; } = new();

    // Selection State
    public List<short> SelectedUserIds { get; set; } = new();
    public string Subject { get; set; } = string.Empty;
    public string BodyContent { get; set; } = string.Empty;
    public string ActionUrl { get; set; } = string.Empty;
    public string ActionText { get; set; } = string.Empty;
    public string Channel { get; set; } = "email";
    public string PushTitle { get; set; } = string.Empty;
    public string PushMessage { get; set; } = string.Empty;
    public string PushAction { get; set; } = string.Empty;
    public string PushContentUrl { get; set; } = string.Empty;
    public string SegmentKey { get; set; } = string.Empty;
    public string SegmentLabel { get; set; } = string.Empty;

    // Filter State
    public string SearchTerm { get; set; } = string.Empty;
    public string StatusFilter { get; set; } = "all"; // all, premium, free, pending_verify
}
