/*
 * Declares balance anchoring per user and account. It sets an anchor at a date with a target
 * amount, origin and description, re-anchors one or many accounts, or returns a reason string.
 */
namespace NorsaRo.API.Services
{
    public interface IBalanceAnchorService
    {
        Task<AnchorResult> SetAnchorAsync(short usuarioId, short contaId, DateTime asOf, decimal target, string origem, string descricao);
        Task<AnchorResult> ReanchorAsync(short usuarioId, short contaId);
        Task ReanchorManyAsync(short usuarioId, IEnumerable<short> contaIds);
        Task<string> GetIneligibilityReasonAsync(short usuarioId, short contaId);
    }
}
