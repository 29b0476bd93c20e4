/*
 * Gives a new user two accounts of type "R" and maps both to one Pluggy connection. It records a
 * -500 debit, a +500 credit and an unrelated +80 credit, all by PIX today. The detection service,
 * run in a fresh scope, must return one pair: 500 from the first account to the second, with a
 * score of at least 70.
 */
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.Tests.Api.Services;

/// <summary>A debit and a credit of the same amount between two of the user's own accounts.</summary>
public class TransferDetectionTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public TransferDetectionTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Debito_e_credito_iguais_entre_duas_contas_proprias_viram_par()
    {
        await _api.CreateUserClientAsync();
        var uid = _api.UltimoUsuarioId;
        // The detector pairs only accounts of type "R" (see TransferDetectionService).
        var origem = await _api.ContaAsync(uid, "Banco A", "R");
        var destino = await _api.ContaAsync(uid, "Banco B", "R");
        var hoje = DateTimeHelper.Today;

        // Setup uses its own scope, and that context is disposed before detection reads through a
        // new one.
        using (var scope = _api.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AlvaVanContext>();
            var conexao = new PluggyConnection { UsuarioId = uid, PluggyItemId = Guid.NewGuid().ToString(), CreatedAt = hoje, UpdatedAt = hoje };
            db.PluggyConnections.Add(conexao);
            // Saved first so the generated PluggyConnectionId is set before the mappings use it.
            await db.SaveChangesAsync();
            PluggyAccountMapping Mapa(short conta) => new()
            {
                PluggyConnectionId = conexao.PluggyConnectionId, UsuarioId = uid, ContaId = conta,
                PluggyAccountId = Guid.NewGuid().ToString(), PluggyAccountType = "BANK", CreatedAt = hoje
            };
            var (mA, mB) = (Mapa(origem), Mapa(destino));
            db.PluggyAccountMappings.AddRange(mA, mB);
            // Saved again so both mapping ids exist before the transactions refer to them.
            await db.SaveChangesAsync();
            PluggyTransaction Tx(PluggyAccountMapping m, decimal valor, string tipo, string desc) => new()
            {
                PluggyAccountMappingId = m.PluggyAccountMappingId, UsuarioId = uid, PluggyExternalId = Guid.NewGuid().ToString(),
                TransactionDate = hoje, Amount = valor, Type = tipo, Description = desc, PaymentMethod = "PIX", CreatedAt = hoje
            };
            // The 80 credit has no debit of the same amount, so it must not form a pair.
            db.PluggyTransactions.AddRange(
                Tx(mA, -500m, "DEBIT", "Pix enviado"),
                Tx(mB, 500m, "CREDIT", "Pix recebido"),
                Tx(mB, 80m, "CREDIT", "Estorno loja"));
            await db.SaveChangesAsync();
        }

        using var s = _api.Services.CreateScope();
        var pares = await s.ServiceProvider.GetRequiredService<ITransferDetectionService>().DetectAsync(uid);

        var par = Assert.Single(pares);
        Assert.Equal(500m, par.Amount);
        Assert.Equal(origem, par.DebitContaId);
        Assert.Equal(destino, par.CreditContaId);
        // Only a lower bound on the score is asserted.
        Assert.True(par.Score >= 70);
    }
}
