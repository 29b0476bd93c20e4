using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Security;

namespace NorsaRo.Tests.Api.Data;

/// <summary>
/// The data layer on SQLite the way the desktop edition builds it: the schema comes from the model
/// (EnsureCreated) and the context runs with the sensitive-data protector.
/// </summary>
public class AlvaVanContextTests : IDisposable
{
    private readonly SqliteConnection _conn = new("Data Source=:memory:");
    private readonly SensitiveDataProtector _protector = new(new EphemeralDataProtectionProvider());

    public AlvaVanContextTests()
    {
        _conn.Open();
        SqliteCollation.Register(_conn);
        using var db = Contexto();
        db.Database.EnsureCreated();
    }

    private AlvaVanContext Contexto() =>
        new(new DbContextOptionsBuilder<AlvaVanContext>().UseSqlite(_conn).Options, _protector);

    private static Usuario NovoUsuario() => new()
    {
        UsuarioNome = "Ana",
        UsuarioSobrenome = "Souza",
        UsuarioEmail = "ana@teste.com.br",
        UsuarioStatus = true,
    };

    [Fact]
    public async Task Usuario_com_conta_e_movimentacao_grava_e_volta_com_campos_de_sync()
    {
        short usuarioId;
        using (var db = Contexto())
        {
            var banco = new Banco { BancoNome = "Banco Teste" };
            var usuario = NovoUsuario();
            db.AddRange(banco, usuario);
            await db.SaveChangesAsync();
            usuarioId = usuario.UsuarioId;

            db.Conta.Add(new Conta { ContaId = 1, UsuarioId = usuarioId, BancoId = banco.BancoId, ContaDes = "Corrente", ContaTipo = "C", ContaAg = "", ContaNum = "", ContaCartaoFinalnum = "" });
            await db.SaveChangesAsync();
            db.Movimentacaos.Add(new Movimentacao
            {
                UsuarioId = usuarioId, MovimentacaoId = 1, ContaId = 1,
                MovimentacaoData = new DateTime(2026, 3, 10), MovimentacaoDesc = "Mercado", MovimentacaoValor = -123.45m,
            });
            await db.SaveChangesAsync();
        }

        using (var db = Contexto())
        {
            var mov = await db.Movimentacaos.Include(m => m.Usuario).SingleAsync(m => m.UsuarioId == usuarioId);
            var conta = await db.Conta.SingleAsync(c => c.UsuarioId == usuarioId);
            Assert.Equal("Ana", mov.Usuario.UsuarioNome);
            Assert.Equal(-123.45m, mov.MovimentacaoValor);
            Assert.Equal("Corrente", conta.ContaDes);
            // Stamped by the context on save: Unix ms and a new SyncId.
            Assert.True(mov.UpdatedAt > 1_700_000_000_000);
            Assert.NotEqual(Guid.Empty, mov.SyncId ?? Guid.Empty);
            Assert.True(conta.UpdatedAt > 0);
        }
    }

    [Fact]
    public async Task Identificador_do_Pluggy_fica_cifrado_no_banco_e_volta_legivel()
    {
        using (var db = Contexto())
        {
            var usuario = NovoUsuario();
            db.Usuarios.Add(usuario);
            await db.SaveChangesAsync();
            db.PluggyConnections.Add(new PluggyConnection { UsuarioId = usuario.UsuarioId, PluggyItemId = "item-123", PluggyConnectorId = 201 });
            await db.SaveChangesAsync();
        }

        using (var cmd = _conn.CreateCommand())
        {
            cmd.CommandText = "SELECT \"PluggyItemId\" FROM \"PluggyConnection\"";
            var gravado = (string)cmd.ExecuteScalar()!;
            Assert.True(_protector.IsProtected(gravado));
            Assert.DoesNotContain("item-123", gravado);
        }

        using (var db = Contexto())
            Assert.Equal("item-123", (await db.PluggyConnections.SingleAsync()).PluggyItemId);
    }

    public void Dispose() => _conn.Dispose();
}
