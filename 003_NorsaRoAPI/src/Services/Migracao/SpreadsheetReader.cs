using System.Data;
using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using ExcelDataReader;

namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Leitura de planilhas .xlsx / .xls / .csv usando ExcelDataReader, com
/// streaming do binario cru. O caminho CSV eh implementado com CsvHelper,
/// que trata aspas, quebras de linha internas e delimitador detectado.
/// </summary>
public sealed class SpreadsheetReader : ISpreadsheetReader
{
    private static readonly string[] Extensoes = { ".xlsx", ".xls", ".csv", ".txt" };

    static SpreadsheetReader()
    {
        // Permite Windows-1252 e outras codepages antigas que o ExcelDataReader
        // usa em arquivos .xls gerados em locales brasileiros.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public bool Suporta(string extensao) =>
        Extensoes.Contains((extensao ?? "").ToLowerInvariant());

    private static bool EhCsv(string extensao)
    {
        var ext = (extensao ?? "").ToLowerInvariant();
        return ext is ".csv" or ".txt";
    }

    public List<string> ListarAbas(Stream stream, string extensao)
    {
        if (EhCsv(extensao))
        {
            return new List<string> { "CSV" };
        }

        stream.Position = 0;
        using var reader = ExcelReaderFactory.CreateReader(stream, NovaConfig());
        var nomes = new List<string>();
        do
        {
            // Unnamed sheets get a 1-based positional name, e.g. the third sheet becomes
            // Planilha3; EnumerarExcel names them plain "Planilha" instead, so such a name will
            // not match as a target.
            nomes.Add(reader.Name ?? $"Planilha{nomes.Count + 1}");
        } while (reader.NextResult());
        return nomes;
    }

    public List<PlanilhaAbaAmostra> LerAmostra(Stream stream, string extensao,
        int maxLinhas = 60, int maxColunas = 40)
    {
        if (!EhCsv(extensao))
        {
            return LerAmostraExcel(stream, maxLinhas, maxColunas);
        }

        return LerAmostraCsv(stream, maxLinhas, maxColunas);
    }

    private List<PlanilhaAbaAmostra> LerAmostraExcel(Stream stream, int maxLinhas, int maxColunas)
    {
        stream.Position = 0;
        using var reader = ExcelReaderFactory.CreateReader(stream, NovaConfig());
        var abas = new List<PlanilhaAbaAmostra>();
        do
        {
            var aba = new PlanilhaAbaAmostra
            {
                Nome = reader.Name ?? $"Planilha{abas.Count + 1}",
                TotalLinhas = reader.RowCount,
                TotalColunas = Math.Min(reader.FieldCount, maxColunas),
            };
            var i = 0;
            // Read runs before the count check, so reaching maxLinhas consumes one row that is
            // never added; harmless because the sheet is abandoned right after.
            while (reader.Read() && aba.Linhas.Count < maxLinhas)
            {
                aba.Linhas.Add(LinhaDoReader(reader, aba.Nome, i, maxColunas));
                i++;
            }
            abas.Add(aba);
        } while (reader.NextResult());
        return abas;
    }

    private List<PlanilhaAbaAmostra> LerAmostraCsv(Stream stream, int maxLinhas, int maxColunas)
    {
        var aba = new PlanilhaAbaAmostra { Nome = "CSV" };
        var lido = 0;
        foreach (var linha in EnumerarCsv(stream, "CSV", maxLinhas))
        {
            aba.Linhas.Add(linha);
            aba.TotalColunas = Math.Max(aba.TotalColunas, Math.Min(linha.Celulas.Count, maxColunas));
            lido++;
        }
        // For CSV the total is only the rows read, at most maxLinhas, not the file's real length.
        aba.TotalLinhas = lido;
        return new List<PlanilhaAbaAmostra> { aba };
    }

    public IEnumerable<PlanilhaLinha> Enumerar(Stream stream, string extensao,
        string? aba = null, int maxLinhas = 50000)
    {
        if (!EhCsv(extensao))
        {
            return EnumerarExcel(stream, aba, maxLinhas);
        }
        return EnumerarCsv(stream, aba ?? "CSV", maxLinhas);
    }

    private IEnumerable<PlanilhaLinha> EnumerarExcel(Stream stream, string? abaAlvo, int maxLinhas)
    {
        stream.Position = 0;
        using var reader = ExcelReaderFactory.CreateReader(stream, NovaConfig());
        var lidas = 0;
        do
        {
            var nomeAba = reader.Name ?? "Planilha";
            if (abaAlvo is not null && !string.Equals(nomeAba, abaAlvo, StringComparison.OrdinalIgnoreCase))
            {
                // Inside a do/while, continue jumps to the NextResult condition, so skipped sheets
                // are advanced past rather than looped on.
                continue;
            }
            var i = 0;
            while (reader.Read())
            {
                // The limit counts rows across every sheet read, not per sheet: with no target
                // sheet and a limit of 50000, a first sheet of 40000 rows leaves 10000 for the
                // rest.
                if (lidas >= maxLinhas) yield break;
                // Full enumeration passes int.MaxValue so no column is dropped; only the sample
                // path caps columns.
                yield return LinhaDoReader(reader, nomeAba, i, int.MaxValue);
                i++;
                lidas++;
            }
        } while (reader.NextResult());
    }

    private static PlanilhaLinha LinhaDoReader(IExcelDataReader reader, string aba, int indice, int maxColunas)
    {
        var colunas = Math.Min(reader.FieldCount, maxColunas);
        var celulas = new List<Celula>(colunas);
        for (var c = 0; c < colunas; c++)
        {
            // ExcelDataReader ja tipa numeros, datas (DateTime) e bools.
            var valor = reader.IsDBNull(c) ? null : reader.GetValue(c);
            celulas.Add(Celula.De(valor));
        }
        return new PlanilhaLinha { Aba = aba, Indice = indice, Celulas = celulas };
    }

    /// <summary>
    /// CSV via CsvHelper. Detecta delimitador (ponto-e-vírgula, vírgula,
    /// tab ou barra vertical) e encoding (UTF-8 BOM, UTF-16, ou fallback
    /// Windows-1252 — comum em .csv gerados por sistemas brasileiros).
    /// Cada campo eh convertido em <see cref="Celula"/> a partir do texto.
    /// </summary>
    private IEnumerable<PlanilhaLinha> EnumerarCsv(Stream stream, string aba, int maxLinhas)
    {
        stream.Position = 0;
        var encoding = DetectarEncoding(stream);
        // Delimiter detection runs on the bytes already classified, so a Windows-1252 file is
        // scanned as 1252 text and its separators are counted correctly; both helpers restore
        // Position, so the next line still rewinds explicitly.
        var delimitador = DetectarDelimitador(stream, encoding);

        stream.Position = 0;
        var config = new CsvConfiguration(CultureInfo.InvariantCulture)
        {
            Delimiter = delimitador.ToString(),
            HasHeaderRecord = false,
            // Mantem comportamento tolerante a linhas longas e aspas faltantes.
            BadDataFound = null,
            MissingFieldFound = null,
            IgnoreBlankLines = false,
            DetectColumnCountChanges = false,
            TrimOptions = TrimOptions.Trim,
        };

        // Usa um StreamReader com leaveOpen para nao fechar nosso Stream original.
        using var textReader = new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks: true,
            bufferSize: 8192, leaveOpen: true);
        using var csv = new CsvReader(textReader, config);

        var i = 0;
        while (csv.Read())
        {
            // The limit is checked after Read, so one extra record is parsed before stopping; with
            // maxLinhas 0 the loop yields nothing but still reads the first record.
            if (i >= maxLinhas) yield break;

            // Parser.Count is taken per record, so CSV rows may have different cell counts; the
            // sample keeps the widest count, capped at maxColunas.
            var colunas = csv.Parser.Count;
            var celulas = new List<Celula>(colunas);
            for (var c = 0; c < colunas; c++)
            {
                celulas.Add(Celula.DeTexto(csv.Parser[c]));
            }

            yield return new PlanilhaLinha { Aba = aba, Indice = i, Celulas = celulas };
            i++;
        }
    }

    /// <summary>
    /// Heuristica de encoding:
    /// 1. BOM UTF-8 / UTF-16 LE/BE → respeita.
    /// 2. UTF-8 valido → UTF-8.
    /// 3. Caso contrario → cp1252 (latin-1 estendido).
    /// </summary>
    private static Encoding DetectarEncoding(Stream stream)
    {
        var posOriginal = stream.Position;
        try
        {
            stream.Position = 0;
            Span<byte> head = stackalloc byte[3];
            var lidos = stream.Read(head);
            // Fewer than 2 bytes cannot hold a BOM; the 3-byte UTF-8 BOM additionally needs lidos
            // == 3.
            if (lidos >= 2)
            {
                // BOM UTF-8: EF BB BF
                if (head[0] == 0xEF && lidos == 3 && head[1] == 0xBB && head[2] == 0xBF)
                    return Encoding.UTF8;
                // UTF-16 LE: FF FE
                if (head[0] == 0xFF && head[1] == 0xFE)
                    return Encoding.Unicode;
                // UTF-16 BE: FE FF
                if (head[0] == 0xFE && head[1] == 0xFF)
                    return Encoding.BigEndianUnicode;
            }

            // Lê o conteudo inteiro pra decidir UTF-8 vs Windows-1252.
            stream.Position = 0;
            using var ms = new MemoryStream();
            // The whole stream is buffered in memory to validate UTF-8, so memory use grows with
            // file size.
            stream.CopyTo(ms);
            // GetBuffer can be larger than the written data, so the span is cut to Length.
            var bytes = ms.GetBuffer().AsSpan(0, (int)ms.Length);

            var utf8Estrito = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            try
            {
                // The strict decoder throws on the first invalid byte sequence; pure ASCII decodes
                // fine and is treated as UTF-8.
                _ = utf8Estrito.GetString(bytes);
                return Encoding.UTF8;
            }
            catch (DecoderFallbackException)
            {
                // Code page 1252 is only available because the static constructor registered the
                // CodePages provider.
                return Encoding.GetEncoding(1252);
            }
        }
        finally
        {
            stream.Position = posOriginal;
        }
    }

    /// <summary>
    /// Conta as ocorrências de cada delimitador nas primeiras 8 linhas e
    /// retorna o que aparece com mais frequência. Sempre devolve o mínimo
    /// de um delimitador (vírgula como fallback).
    /// </summary>
    private static char DetectarDelimitador(Stream stream, Encoding encoding)
    {
        var posOriginal = stream.Position;
        try
        {
            stream.Position = 0;
            using var sr = new StreamReader(stream, encoding, detectEncodingFromByteOrderMarks: true,
                bufferSize: 4096, leaveOpen: true);
            const char Csv = ',';
            const char PtVirgula = ';';
            const char Tab = '\t';
            const char Barra = '|';
            var delims = new[] { PtVirgula, Csv, Tab, Barra };
            var contagem = new Dictionary<char, int>(capacity: delims.Length);
            foreach (var d in delims) contagem[d] = 0;

            for (var i = 0; i < 8; i++)
            {
                var linha = sr.ReadLine();
                if (linha is null) break;
                // Ignora ocorrências dentro de aspas para não enganar a contagem
                // quando o CSV tem campos com vírgula ("Nome, com vírgula").
                var dentroAspas = false;
                foreach (var ch in linha)
                {
                    // A quote toggles state, so an escaped "" pair toggles twice and leaves the
                    // state unchanged.
                    if (ch == '"') { dentroAspas = !dentroAspas; continue; }
                    if (!dentroAspas && contagem.ContainsKey(ch)) contagem[ch]++;
                }
            }
            // On a tie, OrderByDescending is stable and keeps insertion order, so semicolon beats
            // comma, then tab, then pipe.
            var vencedor = contagem.OrderByDescending(kv => kv.Value).First();
            // With no delimiter found outside quotes, such as a single-column file, comma is used.
            return vencedor.Value > 0 ? vencedor.Key : Csv;
        }
        finally
        {
            stream.Position = posOriginal;
        }
    }

    private static ExcelReaderConfiguration NovaConfig() =>
        new()
        {
            FallbackEncoding = Encoding.GetEncoding(1252),
        };
}
