/*
 * Extension on ApiFactory that writes an account row straight into the database, for service tests
 * that need an account without going through the HTTP API.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.Tests.Api.Services;

/// <summary>Rows the service tests start from, written straight to the API's database.</summary>
public static class ServicosData
{
    /// <summary>A user's account; "C" = checking account, "R" = credit card.</summary>
    public static async Task<short> ContaAsync(this ApiFactory api, short usuarioId, string nome, string tipo = "C")
    {
        using var scope = api.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();
        // Reuses the bank with the lowest id, and adds bank 1 only when the table is empty.
        var banco = await db.Bancos.OrderBy(b => b.BancoId).FirstOrDefaultAsync();
        if (banco == null)
        {
            banco = new Banco { BancoId = 1, BancoNome = "Banco Teste", BancoStatus = true };
            db.Bancos.Add(banco);
            await db.SaveChangesAsync();
        }
        // The next id is the user's highest ContaId plus 1, so accounts 1 and 2 lead to 3. The
        // nullable cast makes MaxAsync give null, and so 1, for a user with no accounts.
        var id = (short)((await db.Conta.Where(c => c.UsuarioId == usuarioId).MaxAsync(c => (short?)c.ContaId) ?? 0) + 1);
        db.Conta.Add(new Conta
        {
            UsuarioId = usuarioId, ContaId = id, ContaDes = nome, ContaTipo = tipo, BancoId = banco.BancoId,
            ContaAg = "", ContaNum = "", ContaCartaoFinalnum = "", ContaFechamentofatura = 5, ContaVencimentoFatura = 12,
        });
        await db.SaveChangesAsync();
        return id;
    }
}
