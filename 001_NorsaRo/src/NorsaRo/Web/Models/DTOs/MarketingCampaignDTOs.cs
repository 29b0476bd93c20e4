/*
 * Three read models for marketing campaigns: a summary for listing, with flags for whether email
 * or push stats exist; a per-campaign breakdown of delivered, failed and clicked counts by
 * channel; and an analytics aggregate that embeds those per-campaign rows. No figures are computed
 * here, so totals and click-through rates hold whatever the producer set.
 */
namespace NorsaRo.Web.Models.DTOs;

public class MarketingCampaignSummaryDTO
{
    public int Id { get; set; }
    public string Channel { get; set; } = string.Empty;
    public int RecipientCount { get; set; }
    /// <summary>
    /// The summary keeps a separate push recipient count beside RecipientCount, which the stats
    /// class lacks.
    /// </summary>
    public int PushRecipientCount { get; set; }
    public string? EmailSubject { get; set; }
    public string? PushTitle { get; set; }
    public string SegmentLabel { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool HasEmailStats { get; set; }
    public bool HasPushStats { get; set; }
}

public class MarketingCampaignStatsDTO
{
    public int Id { get; set; }
    public string Channel { get; set; } = string.Empty;
    public int RecipientCount { get; set; }
    public string? EmailSubject { get; set; }
    public string? PushTitle { get; set; }
    public string SegmentLabel { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public int EmailDelivered { get; set; }
    public int EmailFailed { get; set; }
    public int EmailClicked { get; set; }
    public int PushDelivered { get; set; }
    public int PushFailed { get; set; }
    public int PushClicked { get; set; }
}

public class MarketingAnalyticsDTO
{
    public int TotalCampaigns { get; set; }
    public int TotalRecipients { get; set; }
    public int EmailDelivered { get; set; }
    public int EmailClicked { get; set; }
    public int PushDelivered { get; set; }
    public int PushClicked { get; set; }
    /// <summary>
    /// The rates are doubles while the counts are ints; 30 clicks over 600 delivered is 0.05 as a
    /// fraction or 5 as a percent, and nothing here fixes which.
    /// </summary>
    public double EmailCtr { get; set; }
    public double PushCtr { get; set; }
    public List<MarketingCampaignStatsDTO> Campaigns { get; set; } = new();
}
