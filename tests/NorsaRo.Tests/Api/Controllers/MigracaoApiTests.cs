/*
 * Uploads a three-line semicolon CSV to the migration endpoints and runs the analyse, dry-run and
 * commit steps in that order. It then checks the resulting account balance and the subcategory
 * saved on each imported line.
 */
using System.Net.Http.Headers;
using System.Text;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.Tests.Api;

/// <summary>Spreadsheet migration through api/Migracao: upload, analyse, dry run, commit.</summary>
public class MigracaoApiTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public MigracaoApiTests(ApiFactory api) => _api = api;

    [Fact]
    public async Task Planilha_importada_move_o_saldo_e_guarda_a_subcategoria_de_cada_linha()
    {
        var c = await _api.CreateUserClientAsync();
        var uid = _api.UltimoUsuarioId;
        // Values use a decimal comma and dates are day first; the account receives -150 - 20 +
        // 3000 = 2830.
        var csv = "Data;Descrição;Valor;Categoria;Subcategoria;Conta\n" +
                  "05/01/2025;Sacolão;-150,00;Mercado;Hortifruti;Conta Principal\n" +
                  "06/01/2025;Padaria da esquina;-20,00;Mercado;Padaria;Conta Principal\n" +
                  "10/01/2025;Salário;3000,00;Salário;;Conta Principal\n";
        var form = new MultipartFormDataContent();
        var arquivo = new ByteArrayContent(Encoding.UTF8.GetBytes(csv));
        arquivo.Headers.ContentType = new MediaTypeHeaderValue("text/csv");
        form.Add(arquivo, "file", "minha.csv");
        var id = (await (await c.PostAsync("/api/Migracao/upload", form)).ReadJsonAsync()).GetProperty("migracaoImportacaoId").GetInt32();
        // Each step uses the id returned by upload, and each response is read before the next step
        // starts.
        foreach (var passo in new[] { "analisar", "dry-run", "commit" })
            await (await c.PostAsync($"/api/Migracao/{id}/{passo}", null)).ReadJsonAsync();

        var conta = (await (await c.GetAsync("/api/Contas")).ReadJsonAsync()).EnumerateArray()
            .Single(x => x.GetProperty("contaDes").GetString() == "Conta Principal").GetProperty("contaId").GetInt16();
        Assert.Equal(2830m, (await (await c.GetAsync($"/api/Contas/{conta}/saldo-atual")).ReadJsonAsync()).GetDecimal());

        // The inner join on user, category and subcategory drops the salary line, whose
        // subcategory is empty, and ordering by value puts -150 before -20.
        var subs = await _api.WithDbAsync(db => (from m in db.Movimentacaos
                                                 join s in db.Subcategoria on new { m.UsuarioId, C = m.CategoriaId, S = m.SubcategoriaId }
                                                     equals new { s.UsuarioId, C = (short?)s.CategoriaId, S = (short?)s.SubcategoriaId }
                                                 where m.UsuarioId == uid
                                                 orderby m.MovimentacaoValor
                                                 select m.MovimentacaoDesc + "/" + s.SubcategoriaDes).ToListAsync());
        Assert.Equal(new[] { "Sacolão/Hortifruti", "Padaria da esquina/Padaria" }, subs);
    }
}
