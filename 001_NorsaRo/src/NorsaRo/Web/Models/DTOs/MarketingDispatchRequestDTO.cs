/*
 * Request body for sending a marketing message to chosen users. Channel defaults to "email", the
 * user list starts empty, and the action and push fields are nullable, so they can stay empty.
 */
namespace NorsaRo.Web.Models.DTOs;

public class MarketingDispatchRequestDTO
{
    public string Channel { get; set; } = "email";
    public List<short> UserIds { get; set; } = new();
    public string Subject { get; set; } = string.Empty;
    public string BodyContent { get; set; } = string.Empty;
    public MarketingTemplateType TemplateType { get; set; }
    public string? ActionUrl { get; set; }
    public string? ActionText { get; set; }
    public string? PushTitle { get; set; }
    public string? PushMessage { get; set; }
    public string? PushAction { get; set; }
    public string? PushContentUrl { get; set; }
    /// <summary>
    /// Both segment values are non-nullable and start as empty strings.
    /// </summary>
    public string SegmentKey { get; set; } = string.Empty;
    public string SegmentLabel { get; set; } = string.Empty;
}
