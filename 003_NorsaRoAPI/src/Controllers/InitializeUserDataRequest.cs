/*
 * Holds the request data for setting up a user: an optional account list, selected category ids
 * and a referral source, each of which may be null.
 */
namespace NorsaRo.API.Controllers;

public class InitializeUserDataRequest
{
    public List<AccountData>? Accounts { get; set; }
    public List<int>? SelectedCategoryIds { get; set; }
    public string? ReferralSource { get; set; }
}

/// <summary>
/// One element of Accounts, in which every property may be null.
/// </summary>
public class AccountData
{
    public string? ContaDes { get; set; }
    public string? ContaTipo { get; set; }
    public double? ContaSaldoInicial { get; set; }
    public int? BancoId { get; set; }
    public int? ContaVencimentoFatura { get; set; }
    public int? ContaFechamentofatura { get; set; }
}
