using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Controllers;

public partial class PluggyController
{
    // O que auto-create-account pesa para dar vaga a uma conta: o plano (trial/premium), os tetos e
    // se há assinatura ativa (vínculo e Bill ativos, expiração ausente ou ainda futura, em UTC).
    private async Task<(string Plano, PluggyLimitsConfig Limits, bool AssinaturaAtiva)> PlanoETetosAsync(short usuarioId)
    {
        var (_, plano, _, _) = await CheckPluggyAccessAsync(usuarioId);
        var limits = await GetPluggyLimitsAsync();
        var assinaturaAtiva = await _context.BillUsuarios
            .Include(bu => bu.Bill)
            .AnyAsync(bu => bu.UsuarioId == usuarioId
                && bu.BillUsuarioStatus
                && bu.Bill.BillStatus
                && (bu.ExpirationDate == null || bu.ExpirationDate > DateTime.UtcNow));
        return (plano, limits, assinaturaAtiva);
    }

    // Lê os limites do Open Finance da tabela Parametros, com as mesmas chaves que
    // SaveAdminLimits grava; chave ausente ou não numérica vale 0 (sem teto de parâmetro).
    private async Task<PluggyLimitsConfig> GetPluggyLimitsAsync()
    {
        var ids = new[]
        {
            "PLUGGY_LMT_BK_FREE", "PLUGGY_LMT_CC_FREE", "PLUGGY_LMT_BK_PREM", "PLUGGY_LMT_CC_PREM",
            "PLUGGY_CONN_FREE", "PLUGGY_CONN_PREMIUM", "PLUGGY_CONN_PLUS", "PLUGGY_CONN_PRO",
            "PLG_HIDE_CONN_BTN", "PLG_WEBHOOK_MON"
        };
        var valores = await _context.Parametros.AsNoTracking()
            .Where(p => ids.Contains(p.ParametroId))
            .ToDictionaryAsync(p => p.ParametroId, p => p.ParametroValor);

        int Num(string id) => valores.TryGetValue(id, out var v) && int.TryParse(v, out var n) ? n : 0;

        var limits = new PluggyLimitsConfig
        {
            BankFree = Num("PLUGGY_LMT_BK_FREE"),
            CcFree = Num("PLUGGY_LMT_CC_FREE"),
            BankPremium = Num("PLUGGY_LMT_BK_PREM"),
            CcPremium = Num("PLUGGY_LMT_CC_PREM"),
            ConnFree = Num("PLUGGY_CONN_FREE"),
            ConnPremium = Num("PLUGGY_CONN_PREMIUM"),
            ConnPremiumPlus = Num("PLUGGY_CONN_PLUS"),
            ConnPro = Num("PLUGGY_CONN_PRO")
        };
        if (valores.TryGetValue("PLG_HIDE_CONN_BTN", out var hide) && hide != null) limits.HideConnectBtn = hide;
        if (valores.TryGetValue("PLG_WEBHOOK_MON", out var mon) && mon != null) limits.WebhookMonitor = mon;
        return limits;
    }
}
