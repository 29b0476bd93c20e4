namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Modelo de importação de um aplicativo conhecido (linha de MigracaoPerfil, com a configuração
/// vinda do ConfigJson). É hipótese de partida para o analisador, nunca verdade.
/// </summary>
public sealed class PerfilImportacao
{
    public string Id { get; set; } = string.Empty;
    public string Nome { get; set; } = string.Empty;
    public string? Descricao { get; set; }
    public string? Icone { get; set; }
    public int Ordem { get; set; } = 100;
    public bool Validado { get; set; }

    public PerfilFormatos? Formatos { get; set; }
    public PerfilSinal? Sinal { get; set; }

    /// <summary>Nome normalizado da categoria do arquivo → nome da categoria no NorsaRo.</summary>
    public Dictionary<string, string> MapaCategorias { get; set; } = new();

    /// <summary>Extensões aceitas (".xlsx", ".csv"...); vazia = qualquer uma.</summary>
    public List<string> Extensoes { get; set; } = new();

    /// <summary>Cabeçalhos que o arquivo do aplicativo sempre traz: assinatura para a detecção.</summary>
    public List<string> Cabecalhos { get; set; } = new();
}

public sealed class PerfilFormatos
{
    public string? Data { get; set; }
    public string? Decimal { get; set; }
}

public sealed class PerfilSinal
{
    /// <summary>"auto" ou vazio mantém a convenção detectada.</summary>
    public string? Convencao { get; set; }
}
