namespace NorsaRo.API.Services.SharedAccount;

/// <summary>Contas que o usuário acessa (próprias e compartilhadas com ele) e o papel em cada uma.</summary>
public interface ISharedAccountResolver
{
    bool Enabled { get; }
    Task<IReadOnlyList<AccessibleAccount>> GetSharedWithMeAsync(short me);
    Task<IReadOnlyList<AccessibleAccount>> GetAccessibleAccountsAsync(short me);
    Task<IReadOnlyList<long>> GetSharedKeysAsync(short me, bool onlyIncludedInTotals = false);
    Task<AccessRole?> ResolveRoleAsync(short me, short ownerUsuarioId, short contaId);
}
