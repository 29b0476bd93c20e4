/*
 * Turns a bank-statement CSV stream into a list of OfxTransactionDTO records, one for each data
 * row that parses. ParseCsvFile first picks a delimiter from the layout string or from a peek at
 * the first line. When a layout header string is given, it maps column roles (date, amount, type,
 * description, memo) by matching keywords in the lowercased column names. Each row is split on
 * delimiters outside double quotes, then takes one of two paths: the layout path, which reads
 * fields by those indexes and sets the amount's sign from a convention, a flag, a type column or
 * description keywords; or, with no layout, a positional date;description;amount path. Every kept
 * row gets an ID from GenerateHash over its date, amount and description, and rows that fail to
 * parse are skipped rather than stopping the file.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using NorsaRo.API.Models.DTOs;

using NorsaRo.API.Helpers;

namespace NorsaRo.API.Services;

/// <summary>
/// Holds no state apart from the injected logger; all per-call state lives in locals of
/// ParseCsvFile.
/// </summary>
public class CsvParserService : ICsvParserService
{
    private readonly ILogger<CsvParserService> _logger;

    public CsvParserService(ILogger<CsvParserService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Reads the stream to its end and returns the parsed rows in file order. A non-blank layout is
    /// header text, separated by the delimiter, used only to find column positions by name.
    /// invertSign and csvSignConvention steer the sign rules further down.
    /// </summary>
    public async Task<List<OfxTransactionDTO>> ParseCsvFile(Stream stream, string? layout = null, bool invertSign = false, string? csvSignConvention = null)
    {
        var transactions = new List<OfxTransactionDTO>();
        
        // Normalizar csvSignConvention (default: AUTO)
        csvSignConvention = csvSignConvention ?? "AUTO";
        
        // --- SMART DELIMITER DETECTION ---
        char delimiter = ','; // Default to comma
        
        // 1. Peek first line to detect delimiter (Heuristic: semicolon is common in PT-BR direct bank exports)
        string? firstLine = null;
        // Only seekable streams get the peek. For other streams firstLine stays null, and the
        // delimiter stays a comma unless the layout contains a semicolon.
        if (stream.CanSeek) 
        {
            stream.Position = 0;
            // leaveOpen is true so disposing the peek reader keeps the stream usable; the true
            // argument lets a byte-order mark choose the encoding.
            using(var peekReader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
            {
                firstLine = await peekReader.ReadLineAsync();
                // The peek reader buffers up to 1024 bytes ahead, so without this rewind the main
                // reader would start mid-file.
                stream.Position = 0; // Reset for actual reading
            }
        }

        // Simple heuristic for delimiter
        if (!string.IsNullOrWhiteSpace(layout) && layout.Contains(';'))
        {
             // A semicolon anywhere in the layout wins over the first-line count.
             delimiter = ';';
        }
        else if (!string.IsNullOrWhiteSpace(firstLine))
        {
             int semicolonCount = firstLine.Count(c => c == ';');
             int commaCount = firstLine.Count(c => c == ',');
             // Ties keep the comma. For example, "05/03/2024;Mercado;10,50" has 2 semicolons
             // against 1 comma, so ';' is chosen, while "a;b,c" stays ','.
             if (semicolonCount > commaCount)
             {
                 delimiter = ';';
             }
        }
        
        _logger.LogInformation($"[CSV PARSER] Detected delimiter: '{delimiter}', InvertSign: {invertSign}, SignConvention: '{csvSignConvention}'");

        // --- LAYOUT MAPPING ---
        // Indexes based on user layout: "Data Lançamento;Histórico;Descrição;Valor (US$);Valor (R$)"
        int idxDate = -1;
        int idxDesc = -1; // Main description field (prioritize column 3)
        int idxAmount = -1;
        int idxMemo = -1; // Secondary fields
        int idxType = -1; // Column with transaction type (debit/credit)
        // Every index starts at -1, meaning "column not found". The row code checks each index
        // against parts.Length before using it, so a missing column leaves that field at its
        // default.
        bool useLayout = !string.IsNullOrWhiteSpace(layout);

        if (useLayout)
        {
            // Determine separator for layout
            char splitChar = layout!.Contains(delimiter) ? delimiter : (layout.Contains(';') ? ';' : ',');
            
            // The layout is split with the detected delimiter when it contains it, otherwise with
            // ';' if present, else ','. Names are trimmed and lowercased so the keyword tests
            // below ignore case.
            var headers = layout.Split(splitChar).Select(h => h.Trim().ToLowerInvariant()).ToArray();
            _logger.LogInformation($"[CSV PARSER] Processing layout: '{layout}' with {headers.Length} columns");
            
            // Track description priority (higher priority wins)
            int descPriority = -1;
            
            // Worked example for "Data Lançamento;Histórico;Descrição;Valor (US$);Valor (R$)":
            // column 0 becomes the date. Columns 0, 1 and 2 are description candidates with
            // priorities 60, 70 and 80, so index 2 wins. Both value columns match amount, so the
            // later index 4 is kept. For date, amount, type and memo the last matching column
            // wins, and one column may take several roles.
            for (int i = 0; i < headers.Length; i++)
            {
                var h = headers[i];
                _logger.LogInformation($"[CSV PARSER] Column {i}: '{h}'");
                
                // Plain substring tests: any name containing "data" or "date", such as "data
                // lançamento", sets the date index.
                if (h.Contains("data") || h.Contains("date") || h.Contains("hora") && h.Contains("data")) 
                {
                    idxDate = i;
                    _logger.LogInformation($"[CSV PARSER]   → Detected as DATE (index {i})");
                }
                // Prioritize "Valor (R$)" over other value columns
                // Exclude "saldo/balance" column - it's not a transaction amount
                if (h.Contains("valor") || h.Contains("amount") || h.Contains("value")) 
                {
                    // Skip balance columns - they indicate account balance, not transaction amount
                    if (h.Contains("saldo") || h.Contains("balance"))
                    {
                        // So "saldo" or "valor saldo" never becomes the amount column, even though
                        // the latter contains "valor".
                        _logger.LogInformation($"[CSV PARSER]   → SKIPPED: Column '{h}' contains 'saldo/balance' - ignoring (balance is not transaction value)");
                    }
                    else
                    {
                        idxAmount = i;
                        _logger.LogInformation($"[CSV PARSER]   → Detected as AMOUNT (index {i})");
                    }
                }
                
                // Detect transaction type column (Tipo, Type, Natureza, Operação)
                // Also recognize "Entrada", "Saída" as type indicators
                if (h.Contains("tipo") || h.Contains("type") || h.Contains("natureza") || h.Contains("nature") ||
                    h.Contains("operacao") || h.Contains("operação") || 
                    h.Contains("entrada") || h.Contains("saida") || h.Contains("saída") ||
                    h.Contains("debito") || h.Contains("débito") || h.Contains("credito") || h.Contains("crédito"))
                {
                    // Credit and debit words also mark a type column. The description test below
                    // skips the column just set here.
                    idxType = i;
                    _logger.LogInformation($"[CSV PARSER]   → Detected as TYPE (index {i})");
                }
                
                // Detect description with priority (higher number = higher priority)
                if (idxType != i && (h.Contains("desc") || h.Contains("hist") || h.Contains("lancamento") || 
                    h.Contains("lançamento") || h.Contains("estabelecimento") || h.Contains("portador") ||
                    h.Contains("comerciante") || h.Contains("merchant") || h.Contains("beneficiario") || 
                    h.Contains("beneficiário") || h.Contains("favorecido") || h.Contains("transacao") ||
                    h.Contains("transação") || h.Contains("transaction") || h.Contains("detalh") || 
                    h.Contains("details") || h.Contains("nome") || h.Contains("name")))
                {
                    // The first matching rule in this chain fixes the priority. Every keyword that
                    // admitted the column has its own rule, so the priority ends up at least 10.
                    int priority = 0;
                    
                    // Highest priority: establishment/merchant/vendor
                    if (h.Contains("estabelecimento")) priority = 100;
                    else if (h.Contains("comerciante") || h.Contains("merchant")) priority = 90;
                    // High priority: description
                    else if (h.Contains("desc")) priority = 80;
                    // Medium-high priority: history/launch
                    else if (h.Contains("hist")) priority = 70;
                    else if (h.Contains("lancamento") || h.Contains("lançamento")) priority = 60;
                    // Medium priority: beneficiary/payee
                    else if (h.Contains("beneficiario") || h.Contains("beneficiário") || h.Contains("favorecido")) priority = 50;
                    else if (h.Contains("transacao") || h.Contains("transação") || h.Contains("transaction")) priority = 40;
                    // Lower priority: details/name
                    else if (h.Contains("detalh") || h.Contains("details")) priority = 30;
                    else if (h.Contains("nome") || h.Contains("name")) priority = 20;
                    // Lowest priority: cardholder
                    else if (h.Contains("portador")) priority = 10;
                    
                    _logger.LogInformation($"[CSV PARSER]   → Detected as DESCRIPTION candidate (priority: {priority})");
                    
                    // Strict greater-than means that among equal priorities the leftmost column
                    // stays.
                    if (priority > descPriority)
                    {
                        idxDesc = i;
                        descPriority = priority;
                        _logger.LogInformation($"[CSV PARSER]   → NEW BEST DESCRIPTION: index {i}, priority {priority}");
                    }
                }
                
                if (h.Contains("obs") || h.Contains("memo") || h.Contains("complemento") || 
                    h.Contains("observacao") || h.Contains("observação") || h.Contains("nota"))
                {
                    // Memo has no priority: the last column whose name contains any of these words
                    // is used.
                    idxMemo = i;
                    _logger.LogInformation($"[CSV PARSER]   → Detected as MEMO (index {i})");
                }
            }
            _logger.LogInformation($"[CSV PARSER] FINAL Layout Indices -> Date: {idxDate}, Amount: {idxAmount}, Desc: {idxDesc}, Memo: {idxMemo}");
        }

        // This reader is created without leaveOpen, so it disposes the caller's stream when the
        // method returns. For seekable streams it starts at position 0, left there by the peek.
        using var reader = new StreamReader(stream, Encoding.UTF8);
        string? line;
        bool isFirstLine = true;
        // Regex pattern adjusts based on delimiter detection
        var regexPattern = Regex.Escape(delimiter.ToString()) + "(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)";

        // The split pattern matches the delimiter only when an even number of double quotes
        // follows it up to the end of the line, that is, outside a quoted field. For example,
        // 05/03/2024;"Loja; Centro";10,00 yields three fields.
        while ((line = await reader.ReadLineAsync()) != null)
        {
            // Blank lines are skipped without clearing isFirstLine, so a header after leading
            // blank lines is still recognized.
            if (string.IsNullOrWhiteSpace(line)) continue;

            try 
            {
                // Split handling quotes
                var parts = Regex.Split(line, regexPattern);
                // Each field is trimmed and then loses its leading and trailing quote characters,
                // so "Loja; Centro" becomes Loja; Centro.
                for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim().TrimStart('"').TrimEnd('"');

                if (useLayout)
                {
                    // Skip header if it matches layout exactly (simple check)
                    if (isFirstLine && parts.Length > 0 && layout!.ToLowerInvariant().Contains(parts[0].ToLowerInvariant()))
                    {
                        // The first row counts as the header when its lowercased first field
                        // appears inside the lowercased layout text. For example, the first field
                        // "Data Lançamento" is found inside the example layout.
                        isFirstLine = false;
                        continue;
                    }

                    // Rows without a usable date column get the value of DateTimeHelper.Today.
                    var date = DateTimeHelper.Today;
                    // Stays 0 when no amount column is mapped, which later gives the row Type
                    // CREDIT.
                    decimal amount = 0;
                    // This placeholder stays when no description column is mapped or the row is
                    // too short to reach it.
                    string desc = "Sem Descrição";
                    string memo = "";
                    string txType = ""; // Transaction type from CSV (Débito/Crédito)

                    // Parse Date
                    if (idxDate >= 0 && idxDate < parts.Length)
                    {
                        var dStr = parts[idxDate].Trim();
                        // Exact formats are tried in this order, so day-first wins on ambiguous
                        // input. "03/04/2024" becomes 3 April, while "04/13/2024" fails every
                        // day-first form and parses as 13 April through MM/dd/yyyy.
                        var formats = new[] { "dd/MM/yyyy", "dd/MM/yy", "d/M/yyyy", "d/M/yy", "yyyy-MM-dd", "dd-MM-yyyy", "yyyyMMdd", "MM/dd/yyyy", "MM/dd/yy", "M/d/yyyy", "M/d/yy" };
                        // If the first row fails every exact format, it is treated as the header
                        // and skipped. Later rows fall back to pt-BR and then en-US culture
                        // parsing, and a row that still fails is logged and dropped.
                        if (!DateTime.TryParseExact(dStr, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                        {
                             // Retry with loose parsing if format fails (fallback)
                             if (isFirstLine) { isFirstLine = false; continue; } // Exclude header
                             
                             // Try PT-BR and English fallback
                             if (!DateTime.TryParse(dStr, new CultureInfo("pt-BR"), DateTimeStyles.None, out date)) // Handles "27/11/2025"
                             {
                                  if (!DateTime.TryParse(dStr, new CultureInfo("en-US"), DateTimeStyles.None, out date)) // Handles "2025-11-27"
                                  {
                                     _logger.LogWarning($"[CSV PARSER] Invalid date on line: {line}");
                                     continue;
                                 }
                             }
                        }
                    }

                    // Any row that gets this far ends header detection, whether or not a date
                    // column exists.
                    isFirstLine = false;

                    // Parse Type (Débito/Crédito) - BEFORE Amount so we can use it for sign determination
                    if (idxType >= 0 && idxType < parts.Length)
                    {
                        // Lowercased here so the debit keyword checks further down match values
                        // such as "Débito".
                        txType = parts[idxType].Trim().ToLowerInvariant();
                        _logger.LogInformation($"[CSV PARSER] Transaction type from CSV: '{txType}'");
                    }

                    // Parse Amount
                    if (idxAmount >= 0 && idxAmount < parts.Length)
                    {
                        var aStr = parts[idxAmount].Trim();
                        // The R$ test runs on the raw text because the next line strips the
                        // symbol.
                        var isBrl = aStr.Contains("R$");
                        
                        // Robust cleaning
                        var cleanAmount = aStr.Replace("R$", "").Replace("US$", "").Replace(" ", "").Trim(); 
                        
                        // The separator that appears last is read as the decimal mark. R$ or a
                        // lone comma selects pt-BR. Examples: "R$ 1.234,56" gives 1234.56 via
                        // pt-BR. In "1,234.56" the last comma (index 1) comes before the last dot
                        // (index 5), so it stays invariant and gives 1234.56. "12,5" uses pt-BR
                        // and gives 12.5.
                        System.Globalization.NumberFormatInfo provider = CultureInfo.InvariantCulture.NumberFormat;
                        if (isBrl)
                        {
                            provider = new CultureInfo("pt-BR").NumberFormat;
                        }
                        else if (cleanAmount.Contains(",") && !cleanAmount.Contains(".")) 
                        {
                            provider = new CultureInfo("pt-BR").NumberFormat;
                        }
                        else if (cleanAmount.Contains(".") && cleanAmount.Contains(","))
                        {
                            var lastDotIdx = cleanAmount.LastIndexOf('.');
                            var lastCommaIdx = cleanAmount.LastIndexOf(',');
                            if (lastCommaIdx > lastDotIdx) provider = new CultureInfo("pt-BR").NumberFormat;
                        }

                        // NumberStyles.Any also accepts signs, parentheses and thousands
                        // separators. A row whose amount still fails is dropped without a log
                        // entry.
                        if (!decimal.TryParse(cleanAmount, NumberStyles.Any, provider, out amount))
                        {
                            continue;
                        }
                        
                        _logger.LogInformation($"[CSV PARSER] Parsed amount from CSV: {amount} (raw: '{aStr}')");
                    }

                    // Get description and memo
                    if (idxDesc >= 0 && idxDesc < parts.Length) desc = parts[idxDesc].Trim();
                    if (idxMemo >= 0 && idxMemo < parts.Length) memo = parts[idxMemo].Trim();
                    
                    _logger.LogInformation($"[CSV PARSER] Extracted -> Desc: '{desc}' (from index {idxDesc}), Memo: '{memo}'");
                    
                    // If description is empty but memo is not, swap them
                    if (string.IsNullOrWhiteSpace(desc) && !string.IsNullOrWhiteSpace(memo))
                    {
                        // This only happens when the description column exists but is blank. The
                        // default "Sem Descrição" is not blank, so the memo never replaces it.
                        desc = memo;
                        memo = "";
                    }
                    
                    // --- SIGN INVERSION LOGIC ---
                    // Determine if amount should be inverted based on:
                    // 1. Explicit invertSign flag
                    // 2. csvSignConvention setting
                    // 3. Transaction type from CSV "Tipo" column (Débito, Crédito, Débit, Credit, Saída, Entrada, etc.)
                    // 4. Description keywords (legacy heuristic - fallback)
                    
                    bool shouldInvert = false;
                    
                    // Priority 1: Explicit convention setting
                    if (csvSignConvention == "POSITIVE_EXPENSE") 
                    {
                        // The comparisons are exact and case-sensitive, so "positive_expense"
                        // falls through to the later rules. The first rule that applies decides,
                        // and later ones are not consulted.
                        shouldInvert = true;
                        _logger.LogInformation($"[CSV PARSER] Sign inversion: TRUE (CsvSignConvention=POSITIVE_EXPENSE - inverting all amounts)");
                    }
                    else if (csvSignConvention == "NEGATIVE_EXPENSE") 
                    {
                        // NEGATIVE_EXPENSE turns off every later rule, invertSign included, so
                        // amounts keep their sign from the file.
                        shouldInvert = false;
                        _logger.LogInformation($"[CSV PARSER] Sign inversion: FALSE (CsvSignConvention=NEGATIVE_EXPENSE)");
                    }
                    // Priority 2: Explicit invertSign flag (param)
                    else if (invertSign) 
                    {
                        shouldInvert = true;
                        _logger.LogInformation($"[CSV PARSER] Sign inversion: TRUE (explicit invertSign flag)");
                    }
                    // Priority 3: Use Type column from CSV (more reliable than description keywords)
                    else if (!string.IsNullOrEmpty(txType))
                    {
                        // Check if type indicates expense/debit
                        bool isDebit = txType.Contains("debito") || txType.Contains("débito") || 
                                       txType.Contains("debit") || txType.Contains("saida") || 
                                       txType.Contains("saída") || txType.Contains("expense") ||
                                       txType.Contains("pagamento") || txType.Contains("payment");
                        
                        // If it's debit, invert; otherwise treat as credit and don't invert
                        if (isDebit)
                        {
                            // For example, "débito" or "pix saída" matches here, while "crédito"
                            // or "entrada" does not and leaves the amount as it is.
                            shouldInvert = true;
                            _logger.LogInformation($"[CSV PARSER] Sign inversion: TRUE (type column indicates debit: '{txType}')");
                        }
                        else
                        {
                            _logger.LogInformation($"[CSV PARSER] Sign inversion: FALSE (type column indicates credit: '{txType}')");
                        }
                    }
                    // Priority 4: Fallback to description keywords (legacy heuristic)
                    else
                    {
                        // Used only when no convention, no invertSign and no non-empty type value
                        // apply, which includes layouts without a type column.
                        var descLower = desc.ToLowerInvariant();
                        var negativeKeywords = new[] { 
                            "pix enviado", "pix env", "pagamento", "payment", "débito", "debito", 
                            "ted enviada", "ted env", "doc enviado", "doc env", "saque", "withdrawal", 
                            "transferência enviada", "transferencia enviada", "compra", "purchase",
                            "tarifa", "fee", "iof", "anuidade"
                        };
                        
                        // Substring matching where the first hit wins. "Compra Mercado" matches
                        // "compra", while "Pix recebido" matches nothing and stays positive.
                        foreach (var keyword in negativeKeywords)
                        {
                            if (descLower.Contains(keyword))
                            {
                                shouldInvert = true;
                                _logger.LogInformation($"[CSV PARSER] Sign inversion: TRUE (description contains expense keyword: '{keyword}')");
                                break;
                            }
                        }
                        
                        if (!shouldInvert)
                        {
                            _logger.LogInformation($"[CSV PARSER] Sign inversion: FALSE (no expense indicators found)");
                        }
                    }
                    
                    // The type and keyword rules flip only positive amounts: 50.00 becomes -50.00,
                    // while -50.00 stays -50.00. POSITIVE_EXPENSE and invertSign flip every
                    // amount, so a -20.00 refund becomes 20.00. Zero stays zero either way.
                    if (shouldInvert && (amount > 0 || csvSignConvention == "POSITIVE_EXPENSE" || invertSign))
                    {
                        var original = amount;
                        amount *= -1;
                        _logger.LogInformation($"[CSV PARSER] Sign inverted: {original} -> {amount}");
                    }
                    else
                    {
                        _logger.LogInformation($"[CSV PARSER] No sign change needed, keeping: {amount}");
                    }

                    // Type follows the final sign, so zero amounts are recorded as CREDIT.
                    transactions.Add(new OfxTransactionDTO
                    {
                        Date = date,
                        Amount = amount,
                        Description = desc,
                        Memo = memo,
                        Type = amount < 0 ? "DEBIT" : "CREDIT",
                        TransactionId = GenerateHash(date, amount, desc) 
                    });
                    
                    continue; // Next line
                }

                // Fallback: Legacy positional format (if no layout provided)
                if (parts.Length < 3) continue;
                // Positional format: field 0 is the date, field 1 the description and field 2 the
                // amount; rows with fewer than three fields were dropped just above. The header
                // test runs only while isFirstLine is true.
                if (isFirstLine) 
                { 
                    // Skip header keywords
                    if (parts[0].ToLower().Contains("data") || parts[1].ToLower().Contains("desc")) { isFirstLine = false; continue; } 
                }

                DateTime dateFallback;
                // Uses the same exact formats as the layout path, then pt-BR and en-US parsing. A
                // row that fails all three is ignored without a log entry.
                if (DateTime.TryParseExact(parts[0], new[] { "dd/MM/yyyy", "dd/MM/yy", "d/M/yyyy", "d/M/yy", "yyyy-MM-dd", "dd-MM-yyyy", "yyyyMMdd", "MM/dd/yyyy", "MM/dd/yy", "M/d/yyyy", "M/d/yy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateFallback) ||
                    DateTime.TryParse(parts[0], new CultureInfo("pt-BR"), DateTimeStyles.None, out dateFallback) ||
                    DateTime.TryParse(parts[0], new CultureInfo("en-US"), DateTimeStyles.None, out dateFallback))
                {
                    // Installments ("03/10"): shift the date by the installment number
                    string descFallback = parts[1].Trim().TrimEnd('-', ' ');
                    // Installment example: "LOJA X 03/10" gives current 3 and total 10, so the
                    // date moves forward 2 months. "01/10" and "11/10" leave the date unchanged.
                    // Only the first two-digit pair in the description is read.
                    var matchFallback = Regex.Match(descFallback, @"(\d{2})/(\d{2})");
                    if (matchFallback.Success)
                    {
                        int current = int.Parse(matchFallback.Groups[1].Value);
                        int total = int.Parse(matchFallback.Groups[2].Value);
                        if (current > 1 && current <= total) 
                        {
                            dateFallback = dateFallback.AddMonths(current - 1);
                        }
                    }

                    // Unlike the layout path, only R$ and spaces are removed here. Example: in
                    // "1.234,56" the last comma comes after the last dot, so pt-BR gives 1234.56.
                    var amtStr = parts[2].Trim();
                    var amtStrClean = amtStr.Replace("R$", "").Replace(" ", "");
                    NumberFormatInfo provider = CultureInfo.InvariantCulture.NumberFormat;
                    // As in the layout path, the separator appearing last is the decimal mark.
                    if (amtStr.Contains("R$") || amtStrClean.LastIndexOf(',') > amtStrClean.LastIndexOf('.'))
                    {
                        provider = new CultureInfo("pt-BR").NumberFormat;
                    }
                    if (!decimal.TryParse(amtStrClean, NumberStyles.Any, provider, out var amountFallback)) continue;
                    
                    // [SIGN CORRECTION]
                    // If the CSV comes from a Credit Card (like Visa), expenses are usually POSITIVE numbers in the CSV.
                    // We must invert them to be NEGATIVE in the app.
                    if (invertSign) amountFallback = amountFallback * -1;

                    // Here only invertSign affects the sign, and it flips every amount.
                    // csvSignConvention and the type and keyword rules are not applied, and Memo
                    // is left unset.
                    transactions.Add(new OfxTransactionDTO
                    {
                        Date = dateFallback,
                        Amount = amountFallback,
                        Description = descFallback, 
                        Type = amountFallback < 0 ? "DEBIT" : "CREDIT", 
                        TransactionId = GenerateHash(dateFallback, amountFallback, descFallback)
                    });
                }

                // Reached after a positional row whose date failed or which was added, which ends
                // header detection. Rows dropped by a continue above (short rows, the header, a
                // bad amount) skip this line.
                isFirstLine = false;
            }
            catch (Exception ex)
            {
                // An exception on one line is logged and that line is skipped; later lines are
                // still read.
                _logger.LogWarning(ex, $"[CSV PARSER] Error on line: {line}");
            }
        }

        return transactions;
    }

    /// <summary>
    /// The ID depends only on the date (to the day), the signed amount to two decimals and the
    /// trimmed description, so identical rows get identical IDs. Under an invariant-style culture,
    /// 5 March 2024, -50 and "Mercado" hash the text "20240305-50.00Mercado". The amount text
    /// follows the current culture. The SHA-256 digest is returned as 64 lowercase hex characters.
    /// </summary>
    private string GenerateHash(DateTime date, decimal amount, string description)
    {
        var raw = $"{date:yyyyMMdd}{amount:F2}{description.Trim()}";
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(raw));
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
    }
}
