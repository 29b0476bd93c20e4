using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Conversores de célula (valor já tipado pelo leitor de planilha + texto bruto) para os
/// tipos canônicos do NorsaRo (decimal, DateTime), com cultura explícita.
/// </summary>
public static class MigracaoParsers
{
    private static readonly CultureInfo PtBr = new("pt-BR");
    private static readonly CultureInfo EnUs = new("en-US");

    // Formatos ISO primeiro (determinísticos); "dd/MM/yyyy" antes de "MM/dd/yyyy" (brasileiro = padrão).
    public static readonly string[] FormatosData = new[]
    {
        "yyyy-MM-dd", "yyyy/MM/dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss",
        "dd/MM/yyyy", "dd-MM-yyyy", "dd.MM.yyyy", "dd/MM/yy", "dd-MM-yy",
        "MM/dd/yyyy", "MM-dd-yyyy", "MM/dd/yy",
        "dd/MM/yyyy HH:mm", "dd/MM/yyyy HH:mm:ss", "MM/dd/yyyy HH:mm:ss",
        "d/M/yyyy", "M/d/yyyy", "d-M-yyyy",
    };

    // Somente dígitos e separadores de data — qualquer outra coisa é rejeitada antes do DateTime.Parse.
    private static readonly Regex RxSoDigitosESeparadores = new(@"^[\d\s/.\-:]+$", RegexOptions.Compiled);

    /// <summary>
    /// Célula → data (sem hora). Aceita DateTime já tipado, número serial do Excel (entre 20000 e 80000)
    /// ou texto só com dígitos e separadores (6 a 32 caracteres); um formato explícito tem prioridade.
    /// Com diaPrimeiro falso, os formatos que começam pelo mês são tentados antes. Retorna null se não houver como parsear.
    /// </summary>
    public static DateTime? TentarData(Celula celula, string? formato = null, bool diaPrimeiro = true)
    {
        if (celula.Valor is DateTime dt) return dt.Date;
        // The 20000–80000 range keeps small amounts or counts typed as double from being read as
        // dates. It covers roughly the years 1954 to 2119.
        if (celula.Valor is double serial && serial > 20000d && serial < 80000d)
        {
            try
            {
                // FromOADate throws ArgumentException for values it cannot convert. The catch lets
                // such a cell still be tried as text.
                return DateTime.FromOADate(serial).Date;
            }
            catch
            {
                // serial inválido: segue para o texto
            }
        }

        var txt = celula.Texto;
        if (string.IsNullOrWhiteSpace(txt)) return null;
        // Fewer than 6 characters cannot hold a day, a month and a year with separators. This
        // check also rejects short numeric text before it reaches the free parse.
        if (txt.Length < 6 || txt.Length > 32) return null;
        if (!RxSoDigitosESeparadores.IsMatch(txt)) return null;

        if (!string.IsNullOrWhiteSpace(formato) &&
            DateTime.TryParseExact(txt, formato, CultureInfo.InvariantCulture, DateTimeStyles.None, out var exata))
            return exata.Date;

        var formatos = diaPrimeiro
            ? FormatosData
            : FormatosData.OrderBy(f => f.StartsWith("MM") || f.StartsWith("M/") ? 0 : 1).ToArray();
        foreach (var f in formatos)
        {
            // The first format that parses wins. If its year is implausible the method returns
            // null and does not try later formats or the culture-based fallback.
            if (DateTime.TryParseExact(txt, f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d))
                return PlausivelComoLancamento(d) ? d.Date : null;
        }

        // The free parse runs only after every explicit format has failed. The culture follows
        // diaPrimeiro so that the order stays consistent with the format list.
        var culturaData = diaPrimeiro ? PtBr : EnUs;
        if (DateTime.TryParse(txt, culturaData, DateTimeStyles.None, out var livre))
            return PlausivelComoLancamento(livre) ? livre.Date : null;
        return null;
    }

    // Ano de lançamento plausível: de 1980 até cinco anos à frente do ano atual.
    public static bool PlausivelComoLancamento(DateTime d) => d.Year >= 1980 && d.Year <= DateTime.UtcNow.Year + 5;

    /// <summary>
    /// Indica se as datas da coluna são ambíguas entre DD/MM e MM/DD: verdadeiro quando há ao menos uma data
    /// no formato "dia/mês/ano" solto e nenhuma delas traz um dos dois primeiros números acima de 12.
    /// Um valor acima de 12 desambigua a coluna (falso); sem datas nesse formato, também falso.
    /// </summary>
    public static bool DatasSaoAmbiguas(IEnumerable<string?> textos)
    {
        var achouFormatoAmbiguo = false;
        foreach (var t in textos)
        {
            if (string.IsNullOrWhiteSpace(t)) continue;
            var m = Regex.Match(t.Trim(), @"^(\d{1,2})[/\-.](\d{1,2})[/\-.]\d{2,4}");
            if (!m.Success) continue;
            achouFormatoAmbiguo = true;
            int um = int.Parse(m.Groups[1].Value), dois = int.Parse(m.Groups[2].Value);
            if (um > 12 || dois > 12)
            {
                // One value above 12 is enough to settle the whole column, so the method returns
                // at once without reading the remaining texts.
                return false; // ex.: "08/13/2025" ou "13/08/2025" — só um dos dois padrões é possível
            }
        }
        return achouFormatoAmbiguo;
    }

    /// <summary>
    /// Texto bruto → decimal canônico. Aceita numérico direto (o leitor já tipou como double/decimal/int/long),
    /// ou texto com separadores misturados, símbolo de moeda, parênteses e sufixo D/C.
    /// Retorna null se não houver como parsear — nunca chuta.
    /// </summary>
    public static decimal? TentarDecimal(Celula celula, string? cultura = null)
    {
        if (celula.Valor is double dv) return SafeDecimal(dv);
        if (celula.Valor is decimal dm) return dm;
        if (celula.Valor is int iv) return iv;
        if (celula.Valor is long lv) return lv;
        var txt = celula.Texto;
        if (string.IsNullOrWhiteSpace(txt)) return null;

        // Convenção contábil "(100,50)" = negativo, verificada antes de qualquer limpeza que remova os parênteses.
        var parenteses = txt.Contains('(') && txt.Contains(')');
        var signo = 0;  // -1 = débito (sufixo D), +1 = crédito (sufixo C), 0 = sem sufixo.
        var trimmed = txt.Trim();
        // The lazy group with the anchor takes only the last letter, so "1.000,00 D" gives
        // v="1.000,00". A bare "D" leaves v empty, and the check that follows returns null for it.
        var mLetraCD = Regex.Match(trimmed, @"^(?<v>.*?)\s*(?<n>[DC])$", RegexOptions.IgnoreCase);
        if (mLetraCD.Success)
        {
            signo = mLetraCD.Groups["n"].Value.Equals("D", StringComparison.OrdinalIgnoreCase) ? -1 : 1;
            trimmed = mLetraCD.Groups["v"].Value;
        }
        // The text passes if it matches RxNumero or contains any digit. Text without digits, such
        // as "N/A", is rejected here.
        if (!RxNumero.IsMatch(trimmed) && !trimmed.Any(char.IsDigit)) return null;

        var limpo = trimmed
            .Replace("R$", "").Replace("US$", "").Replace("$", "").Replace("€", "")
            .Replace("(", "").Replace(")", "").Replace("\u00A0", "").Replace(" ", "").Trim();
        if (limpo.Length == 0) return null;

        // A minus sign is honored only when it comes first after cleanup, and parentheses count
        // wherever they appear in the original text.
        var negativo = limpo.StartsWith('-') || parenteses;
        limpo = limpo.TrimStart('+', '-');

        var fmt = InferirFormatoNumerico(limpo, cultura);
        if (!decimal.TryParse(limpo, NumberStyles.Number, fmt, out var v)) return null;
        if (negativo) v = -v;
        // The D/C suffix overrides any minus sign or parentheses: "(100,50) D" and "100,50D" both
        // give -100.50, and "-5C" gives +5.
        if (signo != 0) v = Math.Abs(v) * signo; // D é sempre débito (negativo) e C é sempre crédito (positivo)
        return v;
    }

    private static decimal? SafeDecimal(double d)
    {
        if (double.IsNaN(d) || double.IsInfinity(d)) return null;
        // A finite double outside the decimal range would make the cast throw OverflowException,
        // so the method returns null instead.
        if (d > (double)decimal.MaxValue || d < (double)decimal.MinValue) return null;
        return (decimal)d;
    }

    // Heurística de "1.234,56" (BR) vs "1,234.56" (US): com os dois separadores, o último é o decimal.
    // Com só vírgula: pt-BR, exceto quando há mais de uma vírgula e 3 dígitos depois da última (milhar US).
    // Com só ponto: pt-BR (milhar) quando há 3 dígitos depois do último e o texto tem mais de 4 caracteres; senão en-US.
    private static NumberFormatInfo InferirFormatoNumerico(string limpo, string? cultura)
    {
        if (cultura == "pt-BR") return PtBr.NumberFormat;
        if (cultura == "en-US") return EnUs.NumberFormat;
        var temPonto = limpo.Contains('.');
        var temVirgula = limpo.Contains(',');
        if (temPonto && temVirgula)
        {
            // With both separators the rightmost one is the decimal mark: "1.234,56" gives pt-BR
            // and "1,234.56" gives en-US.
            return limpo.LastIndexOf(',') > limpo.LastIndexOf('.') ? PtBr.NumberFormat : EnUs.NumberFormat;
        }
        if (temVirgula)
        {
            var depoisVirgula = limpo.Length - limpo.LastIndexOf(',') - 1;
            // A single comma is always read as the decimal mark, so "1,234" becomes 1.234. Only
            // "1,234,567", with several commas and three digits after the last, falls through to
            // en-US.
            if (depoisVirgula != 3 || limpo.Count(c => c == ',') <= 1) return PtBr.NumberFormat;
        }
        if (temPonto)
        {
            var depoisPonto = limpo.Length - limpo.LastIndexOf('.') - 1;
            // One dot followed by three digits is read as a thousands separator once the text
            // exceeds 4 characters: "12.345" gives 12345, while "1.234" has exactly 4 characters
            // and stays 1.234 under en-US.
            if (depoisPonto == 3 && limpo.Count(c => c == '.') >= 1 && limpo.Length > 4) return PtBr.NumberFormat;
        }
        return EnUs.NumberFormat;
    }

    /// <summary>
    /// Texto → chave normalizada (minúsculas, sem acentos, pontuação trocada por espaço, espaços colapsados),
    /// comparável entre textos que diferem só em capitalização/separadores.
    /// </summary>
    public static string Normalizar(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        // FormD splits accented letters into a base letter and a combining mark, and the loop then
        // drops the mark: "Ção" becomes "cao".
        var baixo = s.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(baixo.Length);
        foreach (var c in baixo)
        {
            var cat = CharUnicodeInfo.GetUnicodeCategory(c);
            if (cat == UnicodeCategory.NonSpacingMark) continue; // acento isolado
            if (char.IsLetterOrDigit(c) || char.IsWhiteSpace(c)) sb.Append(c);
            else sb.Append(' ');
        }
        // Hyphens and slashes are first replaced by spaces and then collapsed, so "Conta-Corrente"
        // and "conta  corrente" give the same key.
        return Regex.Replace(sb.ToString(), @"\s+", " ").Trim().Normalize(NormalizationForm.FormC);
    }

    // Texto com cara de número: sinal ou parêntese opcional, símbolo de moeda opcional, dígitos e separadores —
    // evita que "DIV/0" ou "N/A" passem como valor.
    private static readonly Regex RxNumero = new(@"^[\s]*[-+(]?\s*(R\$|US\$|\$|€)?\s*[\d.,\s]+\)?[\s]*$", RegexOptions.Compiled);
}
