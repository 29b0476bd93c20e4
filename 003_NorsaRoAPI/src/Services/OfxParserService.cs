using System.Globalization;
using System.Xml.Linq;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services;

/// <summary>
/// Statement payload parsed out of a single OFX file. Besides the transaction list we also surface
/// the issuer-declared closing balance (LEDGERBAL) so balances can be anchored on the declared
/// snapshot rather than being inferred from base amount + transaction sum.
/// </summary>
public class OfxStatementDTO
{
    /// <summary>Issuer-declared balance from &lt;LEDGERBAL&gt;/&lt;BALAMT&gt; (or &lt;AVAILBAL&gt;/&lt;BALAMT&gt; as fallback).</summary>
    public decimal? LedgerBalance { get; set; }

    /// <summary>Balance snapshot timestamp from &lt;LEDGERBAL&gt;/&lt;DTASOF&gt;.</summary>
    public DateTime? LedgerBalanceAsOf { get; set; }

    /// <summary>True when the statement carried both BALAMT and DTASOF — the only case safe to anchor balances on.</summary>
    public bool HasDeclaredBalance => LedgerBalance != null && LedgerBalanceAsOf != null;

    /// <summary>Transactions parsed from the STMTTRN records, excluding balance entries.</summary>
    public List<OfxTransactionDTO> Transactions { get; set; } = new();
}

/// <summary>
/// Parses OFX statements by converting SGML to XML before reading balances and STMTTRN records. Any
/// failure inside parsing surfaces as InvalidOperationException with the original exception as
/// inner.
/// </summary>
public class OfxParserService : IOfxParserService
{
    private readonly ILogger<OfxParserService> _logger;

    public OfxParserService(ILogger<OfxParserService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Convenience wrapper that drops the declared balance and returns only the transaction list.
    /// </summary>
    public async Task<List<OfxTransactionDTO>> ParseOfxFile(Stream fileStream)
    {
        var statement = await ParseOfxStatement(fileStream);
        return statement.Transactions;
    }

    /// <inheritdoc />
    public async Task<OfxStatementDTO> ParseOfxStatement(Stream fileStream)
    {
        // The transaction list is taken by reference, so adding to it fills the returned statement
        // directly.
        var statement = new OfxStatementDTO();
        var transactions = statement.Transactions;
        try
        {
            _logger.LogInformation("[OFX PARSER] Starting OFX file parsing");

            // Read the entire file content
            string ofxContent;
            // Disposing the reader also closes the caller's stream, so the stream cannot be reused
            // after this call.
            using (var reader = new StreamReader(fileStream))
            {
                ofxContent = await reader.ReadToEndAsync();
            }

            _logger.LogInformation($"[OFX PARSER] File read successfully, {ofxContent.Length} characters");

            // Remove BOM and other invisible characters
            ofxContent = ofxContent.TrimStart('\uFEFF', '\u200B', '\uFFFE');

            // Log the first 500 characters to understand the format
            var preview = ofxContent.Length > 500 ? ofxContent.Substring(0, 500) : ofxContent;
            _logger.LogInformation("[OFX PARSER] File preview: {Preview}", preview);

            // Find the <OFX> tag (case insensitive)
            var ofxTagIndex = ofxContent.IndexOf("<OFX>", StringComparison.OrdinalIgnoreCase);

            if (ofxTagIndex == -1)
            {
                _logger.LogError("[OFX PARSER] <OFX> tag not found in file. Length={Length}, First100Chars={Chars}",
                    ofxContent.Length,
                    ofxContent.Length > 100 ? ofxContent.Substring(0, 100) : ofxContent);
                throw new InvalidOperationException("Invalid OFX file: <OFX> tag not found");
            }

            // Extract from <OFX> onwards
            var ofxData = ofxContent.Substring(ofxTagIndex);

            _logger.LogInformation($"[OFX PARSER] OFX data extracted, {ofxData.Length} characters");

            // Convert OFX to XML-compatible format
            ofxData = ConvertOfxToXml(ofxData);

            _logger.LogInformation("[OFX PARSER] SGML to XML conversion completed");

            // Parse as XML
            var xmlSettings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 0
            };

            XDocument doc;
            using (var stringReader = new StringReader(ofxData))
            using (var xmlReader = System.Xml.XmlReader.Create(stringReader, xmlSettings))
            {
                doc = XDocument.Load(xmlReader);
            }

            _logger.LogInformation("[OFX PARSER] XML parsed successfully");

            // Extract the issuer-declared closing balance before the transaction scan. LEDGERBAL is the
            // preferred anchor; AVAILBAL is the fallback when the statement omits LEDGERBAL.
            // Both carry a BALAMT + DTASOF pair.
            var bal = doc.Descendants("LEDGERBAL").FirstOrDefault()
                      ?? doc.Descendants("AVAILBAL").FirstOrDefault();
            if (bal != null)
            {
                var balAmt = bal.Element("BALAMT")?.Value;
                var dtAsOf = bal.Element("DTASOF")?.Value;
                var balNumberStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
                // Invariant culture is tried first so "1234.56" keeps its dot as decimal. pt-BR is
                // tried second for comma decimals such as "1234,56". Thousands separators are not
                // allowed in either.
                if (!string.IsNullOrWhiteSpace(balAmt)
                    && (decimal.TryParse(balAmt, balNumberStyles, CultureInfo.InvariantCulture, out var decimalValue)
                        || decimal.TryParse(balAmt, balNumberStyles, new CultureInfo("pt-BR"), out decimalValue)))
                {
                    statement.LedgerBalance = decimalValue;
                    statement.LedgerBalanceAsOf = !string.IsNullOrWhiteSpace(dtAsOf)
                        ? ParseOfxDate(dtAsOf)
                        : null;
                    _logger.LogInformation("[OFX PARSER] Declared balance {Bal} as of {AsOf:yyyy-MM-dd}",
                        decimalValue, statement.LedgerBalanceAsOf);
                }
                else
                {
                    _logger.LogInformation("[OFX PARSER] Balance element present but BALAMT unparseable: '{Raw}'", balAmt);
                }
            }

            // Find all transactions (STMTTRN elements)
            var stmtTrns = doc.Descendants("STMTTRN");
            var transactionCount = stmtTrns.Count();
            _logger.LogInformation($"[OFX PARSER] Found {transactionCount} transaction elements");

            foreach (var trn in stmtTrns)
            {
                // A failure in one record is logged and skipped, so one bad record never aborts
                // the whole file.
                try
                {
                    var trnType = trn.Element("TRNTYPE")?.Value ?? "OTHER";
                    var dtPosted = trn.Element("DTPOSTED")?.Value;
                    var trnAmt = trn.Element("TRNAMT")?.Value;
                    var fitId = trn.Element("FITID")?.Value;
                    var name = trn.Element("NAME")?.Value ?? "";
                    var memo = trn.Element("MEMO")?.Value ?? "";
                    
                    // Skip records without date or amount
                    if (string.IsNullOrEmpty(dtPosted) || string.IsNullOrEmpty(trnAmt))
                    {
                        continue;
                    }
                    
                    // Skip balance entries (various forms OFX uses for balance lines)
                    if (name.Contains("Saldo do dia", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("Saldo Anterior", StringComparison.OrdinalIgnoreCase) ||
                        name.Contains("S A L D O", StringComparison.OrdinalIgnoreCase) ||
                        memo.Contains("Saldo Anterior", StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogInformation($"[OFX PARSER] Skipping balance entry: Name='{name}', Memo='{memo}'");
                        continue;
                    }
                    
                    // Parse values
                    var date = ParseOfxDate(dtPosted);
                    var numberStyles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | 
                                      NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;
                    
                    // A record whose amount parses in neither culture is dropped silently, without
                    // a log entry.
                    if (!decimal.TryParse(trnAmt, numberStyles, CultureInfo.InvariantCulture, out var amount))
                    {
                        if (!decimal.TryParse(trnAmt, numberStyles, new CultureInfo("pt-BR"), out amount))
                            continue;
                    }

                    // We want the most human-friendly description we can find:
                    // 1. Use MEMO by default
                    // 2. Use NAME if MEMO is empty or generic (like "PIX - RECEBIDO")
                    
                    var originalNAME = name.Trim();
                    var originalMEMO = memo.Trim();
                    
                    // Decide primary field (Description) vs secondary (Memo)
                    // Avoid populating Memo with duplicate text from Description
                    string finalDescription = originalMEMO;
                    string finalMemo = originalNAME;
                    
                    // If MEMO is empty, Description should be the NAME
                    if (string.IsNullOrWhiteSpace(finalDescription))
                    {
                        finalDescription = originalNAME;
                        finalMemo = "";
                    }
                    // If the MEMO is generic (like "PIX - RECEBIDO"), prefer NAME
                    else if (IsGenericDescription(finalDescription) && !string.IsNullOrWhiteSpace(originalNAME) && originalNAME.Length > 3)
                    {
                        finalDescription = originalNAME;
                        finalMemo = originalMEMO;
                    }

                    // Clean up the description to remove Brazilian bank OFX transaction metadata
                    // (dates, times, account numbers and transaction codes)
                    var cleanedDescription = CleanOfxDescription(finalDescription);

                    transactions.Add(new OfxTransactionDTO
                    {
                        TransactionId = fitId ?? Guid.NewGuid().ToString(),
                        Date = date,
                        Amount = amount,
                        Description = cleanedDescription,
                        Memo = finalMemo,
                        Type = string.IsNullOrEmpty(trnType) ? "O" : trnType.Substring(0, 1),
                        IsReconciled = false
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "[OFX PARSER] Error parsing transaction");
                    // Continue processing other transactions
                }
            }
            
            _logger.LogInformation($"[OFX PARSER] Successfully parsed {transactions.Count} transactions");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "[OFX PARSER] Malformed OFX input");
            throw new InvalidOperationException("Failed to parse OFX file. Please ensure the file is in valid OFX format.", ex);
        }

        return statement;
    }

    private bool IsGenericDescription(string desc)
    {
        if (string.IsNullOrWhiteSpace(desc)) return true;
        // ToUpper uses the current culture. Accented input such as "TRANSFERÊNCIA" does not match
        // "TRANSFERENCIA".
        var d = desc.ToUpper();
        // Includes other's bank transaction description as well
        return d.Contains("PIX - RECEBIDO") || 
               d.Contains("PIX - ENVIADO") || 
               d.Contains("PIX TRANSF") ||
               d.StartsWith("PIX ") ||
               d.Contains("TRANSFERENCIA") ||
               d.Contains("COMPRA CARTAO") ||
               d.Contains("COMPRA NO DEBITO") ||
               d.Contains("PAGAMENTO BOLETO") ||
               d == "PIX" ||
               d == "TED" ||
               d == "DOC";
    }

    /// <summary>
    /// Conversion rule: a tag followed by non-blank text is a leaf and closes immediately. A tag
    /// followed only by whitespace is a container pushed on the stack when a matching close tag
    /// appears later, otherwise an empty leaf. Unclosed containers are
    /// closed in reverse order at the end.
    /// </summary>
    private string ConvertOfxToXml(string ofxData)
    {
        // OFX (SGML) dos bancos: tags folha sem fechamento. A conversão é feita por tokens <TAG>/</TAG>:
        // tags folha recebem fechamento, containers são balanceados por pilha e o texto é escapado.

        try
        {
            // 1) Remove o metadata `[-3:BRT]` colado aos valores de data.
            ofxData = CleanOfxSpecialChars(ofxData);

            // 2) Tokens <TAG> ou </TAG> formam o eixo da conversão; todo o resto é texto literal.
            var sb = new System.Text.StringBuilder(ofxData.Length + 512);
            var fila = new Stack<string>();
            int i = 0;
            while (i < ofxData.Length)
            {
                // Text before the first recognised tag is never emitted.
                int abre = ProximaTag(ofxData, i);
                if (abre < 0)
                {
                    // Sem mais <TAG> válida, o restante é descartado.
                    break;
                }
                int fecha = ofxData.IndexOf('>', abre + 1);
                if (fecha < 0)
                {
                    break;
                }

                var interior = ofxData.Substring(abre + 1, fecha - abre - 1).Trim();
                i = fecha + 1;
                if (interior.Length == 0)
                {
                    continue;
                }

                if (interior[0] == '/')
                {
                    // Tag de fechamento explícita: fecha até encontrar a abertura correspondente
                    // na própria fila. Se a tag não está na pilha (close espúrio), só ignoramos.
                    var nomeFecho = interior.Substring(1).Trim();
                    // A close tag pops and closes every container opened after its match, which
                    // balances leaf-style tags the SGML left open. Example: stack [OFX,
                    // BANKTRANLIST, STMTTRN] plus "</BANKTRANLIST>" emits
                    // "</STMTTRN></BANKTRANLIST>".
                    if (nomeFecho.Length > 0 && fila.Contains(nomeFecho))
                    {
                        while (fila.Count > 0)
                        {
                            var topo = fila.Pop();
                            sb.Append("</").Append(topo).Append('>');
                            if (topo == nomeFecho)
                            {
                                break;
                            }
                        }
                    }
                    continue;
                }

                int corteAtributo = interior.IndexOf(' ');
                // Only the name before the first space is kept; attributes are discarded.
                var nomeTag = (corteAtributo > 0 ? interior.Substring(0, corteAtributo) : interior).Trim();
                // Processing instructions and declarations such as "<?xml" or "<!DOCTYPE" are
                // dropped so the XML reader with DTD prohibited does not reject them.
                if (nomeTag.Length == 0 || nomeTag[0] == '?' || nomeTag[0] == '!')
                {
                    continue;
                }

                int aberturaSeguinte = ProximaTag(ofxData, i);
                var textoCru = aberturaSeguinte < 0
                    ? ofxData.Substring(i)
                    : ofxData.Substring(i, aberturaSeguinte - i);
                // Trimming makes a tag followed by whitespace-only text count as a container when
                // a matching close tag appears later, or when it is the root; otherwise it is an
                // empty leaf.
                var textoFolha = textoCru.Trim();

                if (textoFolha.Length > 0
                    || (fila.Count > 0 && ofxData.IndexOf("</" + nomeTag + ">", i, StringComparison.Ordinal) < 0))
                {
                    // Tag folha: emite <TAG>texto</TAG> escapado. Não entra na fila.
                    sb.Append('<').Append(nomeTag).Append('>')
                      .Append(EscaparTexto(textoFolha))
                      .Append("</").Append(nomeTag).Append('>');
                    i = aberturaSeguinte < 0 ? ofxData.Length : aberturaSeguinte;
                }
                else
                {
                    // Tag de container (sem texto adjacente): emite abertura e guarda a tag para um
                    // fechamento balanceado por um </TAG> ou no final da conversão.
                    sb.Append('<').Append(nomeTag).Append('>');
                    fila.Push(nomeTag);
                    // aberturaSeguinte can't be 0 here because it is found at or after i, which is
                    // past a tag. When no tag follows, i already points past the closing '>'.
                    if (aberturaSeguinte > 0)
                    {
                        // Continua a partir do início da próxima tag.
                        i = aberturaSeguinte;
                    }
                }
            }

            while (fila.Count > 0)
            {
                sb.Append("</").Append(fila.Pop()).Append('>');
            }

            _logger.LogInformation(
                "[OFX PARSER] SGML convertido em XML por token ({Len} chars)",
                sb.Length);
            return sb.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[OFX PARSER] Error converting SGML to XML");
            throw;
        }
    }

    /// <summary>Posição da próxima tag iniciada por '&lt;' própria de OFX SGML.</summary>
    private static int ProximaTag(string s, int desde)
    {
        for (int k = desde; k < s.Length; k++)
        {
            if (s[k] != '<')
            {
                continue;
            }
            if (k + 1 >= s.Length)
            {
                return -1;
            }
            var marca = s[k + 1];
            // A '<' not followed by a letter, '/', '?' or '!' (e.g. "a < b") stays part of the
            // text and is escaped later.
            if (marca == '/' || char.IsLetter(marca) || marca == '?' || marca == '!')
            {
                return k;
            }
        }
        return -1;
    }

    /// <summary>Mapeia &amp;, &lt; e &gt; apenas (suficiente para XML 1.0); preserva o restante do texto.</summary>
    private static string EscaparTexto(string valor)
    {
        // Quotes need no escaping because text is only written as element content, never inside
        // attributes.
        if (valor.IndexOfAny(new[] { '&', '<', '>' }) < 0)
        {
            return valor;
        }
        var sb = new System.Text.StringBuilder(valor.Length + 16);
        foreach (var ch in valor)
        {
            switch (ch)
            {
                case '&':
                    sb.Append("&amp;");
                    break;
                case '<':
                    sb.Append("&lt;");
                    break;
                case '>':
                    sb.Append("&gt;");
                    break;
                default:
                    sb.Append(ch);
                    break;
            }
        }
        return sb.ToString();
    }

    private string CleanOfxSpecialChars(string ofxData)
    {
        // O OFX dos bancos BR cola `[-3:BRT]` (timezone) diretamente a valores de data com 8 a 14 dígitos,
        // como `<DTPOSTED>20231119000000[-3:BRT]`. Remove apenas esse sufixo, mantendo os dígitos.
        var cleaned = System.Text.RegularExpressions.Regex.Replace(
            ofxData,
            @"(\d{8,14})\[.*?\]",
            "$1");
        _logger.LogDebug("[OFX PARSER] Cleaned special characters from OFX data");
        return cleaned;
    }

    private DateTime ParseOfxDate(string ofxDate)
    {
        // OFX date format: YYYYMMDD or YYYYMMDDHHMMSS
        // First validate that we have at least enough characters
        if (ofxDate.Length >= 8)
        {
            var datePart = ofxDate.Substring(0, 8);
            if (DateTime.TryParseExact(datePart, "yyyyMMdd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None,
                out var result))
            {
                // Validate the year is within SQL Server datetime range (1753-9999)
                if (result.Year >= 1753 && result.Year <= 9999)
                {
                    return result;
                }
                else
                {
                    _logger.LogWarning($"[OFX PARSER] Invalid date year: {result.Year} (must be between 1753-9999). Using today instead.");
                    return DateTimeHelper.Today;
                }
            }
        }

        // If parsing fails, return current date
        _logger.LogWarning($"[OFX PARSER] Failed to parse date: {ofxDate}. Using today instead.");
        return DateTimeHelper.Today;
    }
    

    private string CleanOfxDescription(string description)
    {
        if (string.IsNullOrWhiteSpace(description))
            return description;

        // Brazilian bank OFX format (Itaú, Bradesco, etc.):
        // "MM/dd HH:mm Pix recebido - NAME <account or key digits> Dep.Out PIX"
        // We have to keep the transaction but clean up this metadata

        var cleaned = description.Trim();

        // Remove date/time patterns at the beginning (e.g., "19/11 04:26 ")
        cleaned = System.Text.RegularExpressions.Regex.Replace(
            cleaned,
            @"^\d{2}/\d{2}\s+\d{2}:\d{2}\s*",
            "");

        // Remove just day/month at the beginning (e.g., "19/11 ")
        cleaned = System.Text.RegularExpressions.Regex.Replace(
            cleaned,
            @"^\d{2}/\d{2}\s*",
            "");
            
        // Remove day/month with time at the beginning (1 or 2 digits, e.g. "7/11 1:21 ")
        cleaned = System.Text.RegularExpressions.Regex.Replace(
            cleaned,
            @"^\d{1,2}/\d{1,2}\s+\d{1,2}:\d{1,2}\s*",
            "");
        
        // Remove day/month at the beginning (1 or 2 digits, e.g. "7/11 ")
        cleaned = System.Text.RegularExpressions.Regex.Replace(
            cleaned,
            @"^\d{1,2}/\d{1,2}\s*",
            "");        

        // Remove long numeric sequences (account numbers, IDs, PIX keys) - 10+ digits
        cleaned = System.Text.RegularExpressions.Regex.Replace(
            cleaned,
            @"\b\d{10,}\b\s*",
            "");

        // Remove transaction code sequences (common OFX metadata)
        cleaned = System.Text.RegularExpressions.Regex.Replace(
            cleaned,
            @"\b\d{2,4}\s+\d{3,5}\s+\d{3,8}\b\s*",
            "");
        
        // Remove leading colons or dashes from names
        cleaned = cleaned.TrimStart(':', ' ', '-');
        
        // Collapse multiple spaces into single space
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", " ").Trim();

        return cleaned;
    }
}
