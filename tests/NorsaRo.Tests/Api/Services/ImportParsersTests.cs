/*
 * Feeds in-memory statements to the OFX and CSV parsers resolved from the API container, one scope
 * per test. The OFX cases cover a full SGML statement with a ledger balance, and a file with an
 * empty tag before NAME and no closing OFX tag. The CSV cases cover Brazilian dates and amounts
 * with a layout, rows with a time, a type column that sets the sign, and a call with no layout.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using NorsaRo.API.Services;

namespace NorsaRo.Tests.Api.Services;

/// <summary>OFX and CSV statements read through the parsers the API registers.</summary>
public class ImportParsersTests : IClassFixture<ApiFactory>
{
    private readonly ApiFactory _api;
    public ImportParsersTests(ApiFactory api) => _api = api;

    /// <summary>
    /// Each call builds a new stream over the UTF-8 bytes, so the parser reads from the start.
    /// </summary>
    private static MemoryStream Arquivo(string texto) => new(Encoding.UTF8.GetBytes(texto));

    [Fact]
    public async Task Ofx_traz_lancamentos_e_saldo_declarado()
    {
        const string ofx = """
            OFXHEADER:100
            DATA:OFXSGML
            VERSION:102

            <OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><CURDEF>BRL
            <BANKTRANLIST><DTSTART>20250101<DTEND>20250131
            <STMTTRN><TRNTYPE>DEBIT<DTPOSTED>20250105120000[-3:BRT]<TRNAMT>-150.25<FITID>A1<MEMO>SUPERMERCADO BOM PRECO</STMTTRN>
            <STMTTRN><TRNTYPE>CREDIT<DTPOSTED>20250110<TRNAMT>3000.00<FITID>A2<MEMO>SALARIO EMPRESA</STMTTRN>
            </BANKTRANLIST>
            <LEDGERBAL><BALAMT>2849.75<DTASOF>20250131</LEDGERBAL>
            </STMTRS></STMTTRNRS></BANKMSGSRSV1></OFX>
            """;
        using var scope = _api.Services.CreateScope();
        var parser = scope.ServiceProvider.GetRequiredService<IOfxParserService>();

        var extrato = await parser.ParseOfxStatement(Arquivo(ofx));

        Assert.Equal(2, extrato.Transactions.Count);
        var compra = extrato.Transactions.Single(t => t.TransactionId == "A1");
        Assert.Equal(-150.25m, compra.Amount);
        // Only the date part is compared, so the time and zone suffix on the first DTPOSTED do not
        // matter.
        Assert.Equal(new DateTime(2025, 1, 5), compra.Date.Date);
        // Description and Memo are joined, so the check passes whichever field receives the MEMO
        // text.
        Assert.Contains("SUPERMERCADO", compra.Description + compra.Memo);
        Assert.Equal(3000m, extrato.Transactions.Single(t => t.TransactionId == "A2").Amount);
        // The declared LEDGERBAL is read as given; it equals 3000 - 150.25 here.
        Assert.Equal(2849.75m, extrato.LedgerBalance);
    }

    [Fact]
    public async Task Ofx_com_tag_vazia_antes_do_nome_e_sem_fechar_OFX_traz_nome_e_memo()
    {
        // Newline-separated tags, an empty CHECKNUM right before NAME, and no closing OFX tag at
        // the end.
        const string ofx = "OFXHEADER:100\nDATA:OFXSGML\n\n<OFX><BANKMSGSRSV1><STMTTRNRS><STMTRS><BANKTRANLIST>\n" +
            "<STMTTRN>\n<TRNTYPE>DEBIT\n<DTPOSTED>20250105\n<TRNAMT>-10.00\n<FITID>A1\n<CHECKNUM>\n<NAME>PADARIA BOM PAO\n<MEMO>COMPRA CARTAO\n</STMTTRN>\n" +
            "</BANKTRANLIST></STMTRS></STMTTRNRS></BANKMSGSRSV1>\n";
        using var scope = _api.Services.CreateScope();
        var parser = scope.ServiceProvider.GetRequiredService<IOfxParserService>();

        var compra = Assert.Single((await parser.ParseOfxStatement(Arquivo(ofx))).Transactions);

        // NAME feeds Description and MEMO feeds Memo, even after the empty tag.
        Assert.Equal("PADARIA BOM PAO", compra.Description);
        Assert.Equal("COMPRA CARTAO", compra.Memo);
    }

    [Fact]
    public async Task Csv_com_layout_le_data_descricao_e_valor_brasileiros()
    {
        // Semicolon-separated, with day/month/year dates, a comma for decimals and a dot for
        // thousands, so "3.000,00" reads as 3000.
        const string csv = "Data;Descricao;Valor\n05/01/2025;Supermercado;-150,25\n10/01/2025;Salario;3.000,00\n";
        using var scope = _api.Services.CreateScope();
        var parser = scope.ServiceProvider.GetRequiredService<ICsvParserService>();

        // The layout string names the columns in file order.
        var lidos = await parser.ParseCsvFile(Arquivo(csv), "Data;Descricao;Valor");

        Assert.Equal(2, lidos.Count);
        Assert.Equal(new DateTime(2025, 1, 5), lidos[0].Date.Date);
        Assert.Equal("Supermercado", lidos[0].Description);
        Assert.Equal(-150.25m, lidos[0].Amount);
        Assert.Equal(3000m, lidos[1].Amount);
    }

    [Fact]
    public async Task Csv_sem_cabecalho_nao_descarta_linha_com_data_e_hora()
    {
        const string csv = "05/01/2025;Padaria;-10,00\n06/01/2025 10:30;Mercado;-20,00\n";
        using var scope = _api.Services.CreateScope();
        var parser = scope.ServiceProvider.GetRequiredService<ICsvParserService>();

        var lidos = await parser.ParseCsvFile(Arquivo(csv), "Data;Descricao;Valor");

        // Both rows are kept in file order, including the one whose date carries a time.
        Assert.Equal(new[] { "Padaria", "Mercado" }, lidos.Select(l => l.Description));
    }

    [Fact]
    public async Task Csv_com_coluna_de_tipo_debito_grava_despesa_negativa_ou_positiva_como_despesa()
    {
        const string csv = "Data;Descricao;Valor;Tipo\n05/01/2025;Padaria;-10,00;Débito\n06/01/2025;Mercado;20,00;Débito\n07/01/2025;Salario;100,00;Crédito\n";
        using var scope = _api.Services.CreateScope();
        var parser = scope.ServiceProvider.GetRequiredService<ICsvParserService>();

        // With AUTO and a type column, Débito rows come out negative whatever their sign (-10
        // stays -10, 20 becomes -20), and the Crédito row stays 100.
        var lidos = await parser.ParseCsvFile(Arquivo(csv), "Data;Descricao;Valor;Tipo", csvSignConvention: "AUTO");

        Assert.Equal(new[] { -10m, -20m, 100m }, lidos.Select(l => l.Amount));
    }

    [Fact]
    public async Task Csv_sem_layout_de_conta_corrente_mantem_sinal_e_le_milhar_brasileiro()
    {
        const string csv = "Data;Descricao;Valor\n09/12/2026;Padaria;-12,50\n10/12/2026;Uber;-1.234,56\n";
        using var scope = _api.Services.CreateScope();
        var parser = scope.ServiceProvider.GetRequiredService<ICsvParserService>();

        // No layout is passed, yet signs are kept and "-1.234,56" reads as -1234.56.
        var lidos = await parser.ParseCsvFile(Arquivo(csv));

        Assert.Equal(new[] { -12.5m, -1234.56m }, lidos.Select(l => l.Amount));
    }
}
