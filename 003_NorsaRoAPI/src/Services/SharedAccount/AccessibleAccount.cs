/*
 * Account a user can reach: owner, role, sharing and totals flags.
 */
namespace NorsaRo.API.Services.SharedAccount;

public sealed record AccessibleAccount(
    short ContaId,
    short OwnerUsuarioId,
    AccessRole Role,
    bool IsShared,
    string? OwnerNome,
    bool IncluirNosTotais = false);
