/*
 * Runs the EF Core context on SQLite, the way the desktop edition uses it. Each test instance
 * opens an in-memory connection, registers the collation and builds the schema from the model.
 * Every context built by Contexto shares that connection, so data outlives a single context while
 * each context has its own change tracker. xUnit creates a new instance for every test, so each
 * one starts with an empty database, and Dispose closes the connection.
 */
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
    /// <summary>
    /// An in-memory database lives only as long as its connection, so the connection stays open for
    /// the whole test.
    /// </summary>
    private readonly SqliteConnection _conn = new("Data Source=:memory:");
    /// <summary>
    /// Keys of the ephemeral provider exist only in memory. Values it protected can be read back
    /// only through this same protector.
    /// </summary>
    private readonly SensitiveDataProtector _protector = new(new EphemeralDataProtectionProvider());

    public AlvaVanContextTests()
    {
        _conn.Open();
        // The collation is registered before EnsureCreated, so the schema that uses it can be
        // created.
        SqliteCollation.Register(_conn);
        using var db = Contexto();
        db.Database.EnsureCreated();
    }

    /// <summary>
    /// Each call builds a fresh context on the shared connection, so reads go to the database and
    /// not to entities still tracked from writes.
    /// </summary>
    private AlvaVanContext Contexto() =>
        new(new DbContextOptionsBuilder<AlvaVanContext>().UseSqlite(_conn).Options, _protector);

    /// <summary>A user with account 1 and transaction 1, ids numbered per user as the API does.</summary>
    private async Task<short> CriarUsuarioComContaEMovimentacaoAsync(string email)
    {
        using var db = Contexto();
        var banco = new Banco { BancoNome = "Banco Teste" };
        var usuario = new Usuario { UsuarioNome = "Ana", UsuarioEmail = email, UsuarioStatus = true };
        db.AddRange(banco, usuario);
        // Saving first gives banco and usuario their generated ids, which the account and
        // transaction below need.
        await db.SaveChangesAsync();

        // Only what the API's account form sends: agency, number and card digits stay null.
        db.Conta.Add(new Conta { ContaId = 1, UsuarioId = usuario.UsuarioId, BancoId = banco.BancoId, ContaDes = "Corrente", ContaTipo = "C" });
        db.Movimentacaos.Add(new Movimentacao
        {
            UsuarioId = usuario.UsuarioId, MovimentacaoId = 1, ContaId = 1,
            MovimentacaoData = new DateTime(2026, 3, 10), MovimentacaoDesc = "Mercado", MovimentacaoValor = -123.45m,
        });
        await db.SaveChangesAsync();
        return usuario.UsuarioId;
    }

    [Fact]
    public async Task Usuario_com_conta_e_movimentacao_grava_e_volta_com_campos_de_sync()
    {
        var usuarioId = await CriarUsuarioComContaEMovimentacaoAsync("ana@teste.com.br");

        using var db = Contexto();
        var mov = await db.Movimentacaos.Include(m => m.Usuario).Include(m => m.Conta).SingleAsync(m => m.UsuarioId == usuarioId);
        Assert.Equal("ana@teste.com.br", mov.Usuario.UsuarioEmail);
        Assert.Equal("Corrente", mov.Conta.ContaDes);
        Assert.Equal(-123.45m, mov.MovimentacaoValor);
        // Stamped by the context on save: Unix ms and a new SyncId.
        Assert.True(mov.UpdatedAt > 1_700_000_000_000);
        // The `?? Guid.Empty` fallback makes a null SyncId fail the assertion as well.
        Assert.NotEqual(Guid.Empty, mov.SyncId ?? Guid.Empty);
    }

    [Fact]
    public async Task Contas_e_movimentacoes_sao_numeradas_por_usuario()
    {
        var a = await CriarUsuarioComContaEMovimentacaoAsync("a@teste.com.br");
        var b = await CriarUsuarioComContaEMovimentacaoAsync("b@teste.com.br");

        using var db = Contexto();
        Assert.NotEqual(a, b);
        // Both users hold account 1 and transaction 1, which is only possible if the keys include
        // the user.
        Assert.Equal(2, await db.Conta.CountAsync(c => c.ContaId == 1));
        Assert.Equal(2, await db.Movimentacaos.CountAsync(m => m.MovimentacaoId == 1));
    }

    [Fact]
    public async Task Identificador_do_Pluggy_fica_cifrado_no_banco_e_volta_legivel()
    {
        var usuarioId = await CriarUsuarioComContaEMovimentacaoAsync("ana@teste.com.br");
        using (var db = Contexto())
        {
            db.PluggyConnections.Add(new PluggyConnection { UsuarioId = usuarioId, PluggyItemId = "item-123", PluggyConnectorId = 201 });
            await db.SaveChangesAsync();
        }

        using (var cmd = _conn.CreateCommand())
        {
            // Raw SQL bypasses the context, so this reads the stored value and not the one shown
            // to the program.
            cmd.CommandText = "SELECT \"PluggyItemId\" FROM \"PluggyConnection\"";
            var gravado = (string)cmd.ExecuteScalar()!;
            Assert.True(_protector.IsProtected(gravado));
            Assert.DoesNotContain("item-123", gravado);
        }

        using (var db = Contexto())
            Assert.Equal("item-123", (await db.PluggyConnections.SingleAsync()).PluggyItemId);
    }

    [Fact]
    public async Task Desktop_sem_semente_cria_o_banco_pelo_modelo_e_ele_aceita_dados()
    {
        var pasta = Directory.CreateTempSubdirectory("norsaro-data-").FullName;
        var caminho = Path.Combine(pasta, "moneygenie.db");

        // Builds the database file from the model in an empty temp folder.
        NorsaRo.API.Services.Desktop.DesktopDatabaseBootstrap.Garantir(caminho, pasta);

        var opcoes = new DbContextOptionsBuilder<AlvaVanContext>()
            .UseSqlite($"Data Source={caminho};Pooling=False").AddInterceptors(new SqliteCollationInterceptor()).Options;
        using (var db = new AlvaVanContext(opcoes, _protector))
        {
            db.Usuarios.Add(new Usuario { UsuarioNome = "Ana", UsuarioEmail = "ana@teste.com.br" });
            await db.SaveChangesAsync();
        }
        // Text columns compare without case (MZ_CI collation, registered on every open).
        using (var db = new AlvaVanContext(opcoes, _protector))
            Assert.Equal("ana@teste.com.br", (await db.Usuarios.SingleAsync(u => u.UsuarioNome == "ana")).UsuarioEmail);
        Directory.Delete(pasta, true);
    }

    public void Dispose() => _conn.Dispose();
}
