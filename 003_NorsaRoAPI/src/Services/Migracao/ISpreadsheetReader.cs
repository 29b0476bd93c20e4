/*
 * Contract for reading spreadsheet streams by extension: list sheets, sample rows within size
 * limits, or enumerate rows up to a cap.
 */
namespace NorsaRo.API.Services.Migracao;

public interface ISpreadsheetReader
{
    bool Suporta(string extensao);
    List<string> ListarAbas(Stream stream, string extensao);
    List<PlanilhaAbaAmostra> LerAmostra(Stream stream, string extensao, int maxLinhas = 60, int maxColunas = 40);
    IEnumerable<PlanilhaLinha> Enumerar(Stream stream, string extensao, string? aba = null, int maxLinhas = 50000);
}
