namespace NorsaRo.API.Services.SharedAccount;

/// <summary>
/// Helpers para aplicar mask de cross-owner em DTOs de resposta. Nao acessa banco nem
/// HTTP — funcoes 100% puras, testaveis isoladamente.
/// </summary>
public static class SharedAccountMasking
{
    /// <summary>
    /// Composite key of owner and account. Example: owner 3, account 42 gives 300042. Must match
    /// the formula in SharedAccountResolver.GetSharedKeysAsync, or lookups miss.
    /// </summary>
    public static long Key(short ownerUsuarioId, int contaId)
        => (long)ownerUsuarioId * 100000L + contaId;

    /// <summary>
    /// Decide se a contraparte (trfContaOrigemId) deve ser ocultada num item de
    /// movimentacao da conta POST-like. Regra:
    /// <list type="bullet">
    /// <item>So TRANSFERENCIA (outras tags nao carregam contraparte).</item>
    /// <item>So quando a conta do item eh compartilhada E a contraparte NAO eh
    /// tambem uma conta acessivel (mesma propriedade ou compartilhamento) — caso
    /// contrario revela interna da conta compartilhada pra outro usuario.</item>
    /// </list>
    /// </summary>
    public static bool ShouldMaskCounterparty(
        bool isShared,
        string? tag,
        int? trfContaOrigemId,
        short ownerUsuarioId,
        IReadOnlyCollection<long> sharedKeys)
    {
        if (!isShared) return false;
        // Tag is compared trimmed and case-insensitive, so " transferencia " also counts as a
        // transfer.
        if (!string.Equals(tag?.Trim(), "TRANSFERENCIA", StringComparison.OrdinalIgnoreCase)) return false;
        // A null or zero counterpart id means no counterpart to hide.
        if (!trfContaOrigemId.HasValue || trfContaOrigemId.Value == 0) return false;
        // The counterpart is assumed to share the item's owner; it stays visible only when that
        // pair is among the caller's shared keys.
        return !sharedKeys.Contains(Key(ownerUsuarioId, trfContaOrigemId.Value));
    }

    /// <summary>
    /// Mascara nao-PII para a descricao: troca tudo antes do primeiro " - " por
    /// "Transferência" e mantem o resto. Sem " - " retorna apenas "Transferência".
    /// </summary>
    public static string MaskDescription(string? desc)
    {
        var raw = desc ?? string.Empty;
        var commaIdx = raw.IndexOf(" - ", StringComparison.Ordinal);
        // A separator at index 0 also yields the bare label, since nothing precedes it to replace.
        if (commaIdx <= 0) return "Transferência";
        // Keeps the separator itself. Example: "Ana - aluguel" becomes "Transferência - aluguel".
        return "Transferência" + raw[commaIdx..];
    }
}
