using System.Globalization;

namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Uma célula lida da planilha: o valor já tipado pelo leitor (double, DateTime, bool...) e o texto.
/// </summary>
public sealed class Celula
{
    public static readonly Celula Vazia = new(null, string.Empty);

    public object? Valor { get; }
    public string Texto { get; }
    public bool EhVazia => Texto.Length == 0;

    private Celula(object? valor, string texto)
    {
        Valor = valor;
        Texto = texto;
    }

    /// <summary>Valor tipado (ExcelDataReader). Texto é a forma invariante, aparado.</summary>
    public static Celula De(object? valor) => valor switch
    {
        null or DBNull => Vazia,
        string s => DeTexto(s),
        DateTime d => new Celula(d, d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
        IFormattable f => new Celula(valor, f.ToString(null, CultureInfo.InvariantCulture).Trim()),
        _ => new Celula(valor, valor.ToString()?.Trim() ?? string.Empty),
    };

    /// <summary>Texto cru (CSV): o valor fica sendo o próprio texto.</summary>
    public static Celula DeTexto(string? texto)
    {
        var t = texto?.Trim() ?? string.Empty;
        return t.Length == 0 ? Vazia : new Celula(t, t);
    }
}

/// <summary>Uma linha da planilha, com o índice base 0 dentro da aba.</summary>
public sealed class PlanilhaLinha
{
    public string Aba { get; set; } = string.Empty;
    public int Indice { get; set; }
    public List<Celula> Celulas { get; set; } = new();

    public bool EhVazia => Celulas.All(c => c.EhVazia);

    /// <summary>Célula da coluna <paramref name="coluna"/>; fora da linha é vazia.</summary>
    public Celula Em(int coluna) => coluna >= 0 && coluna < Celulas.Count ? Celulas[coluna] : Celula.Vazia;
}

/// <summary>Amostra das primeiras linhas de uma aba, para o analisador.</summary>
public sealed class PlanilhaAbaAmostra
{
    public string Nome { get; set; } = string.Empty;
    public int TotalLinhas { get; set; }
    public int TotalColunas { get; set; }
    public List<PlanilhaLinha> Linhas { get; set; } = new();
}
