namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Leitor de QIF: blocos "!Account" (N nome, T tipo), "!Type:Cat" (N "Cat:Sub", E/I) e
/// "!Type:Bank|Cash|CCard|..." com as transações (D data, T/U valor, P favorecido, M memo,
/// L categoria ou [conta] de transferência), cada registro terminado por "^".
/// </summary>
public sealed class QifParser : IQifParser
{
    public QifResultado Parse(string texto)
    {
        var resultado = new QifResultado();
        var linhas = (texto ?? string.Empty).Replace("\r\n", "\n").Split('\n');

        string secao = string.Empty;
        string? contaAtual = null;
        string tipoContaAtual = "C";
        var campos = new Dictionary<char, string>();
        var inicioRegistro = 1;
        var semData = 0;

        for (var i = 0; i < linhas.Length; i++)
        {
            var linha = linhas[i].TrimEnd();
            if (linha.Length == 0) continue;

            if (linha[0] == '!')
            {
                var cab = linha.ToUpperInvariant();
                if (cab.StartsWith("!OPTION") || cab.StartsWith("!CLEAR")) continue;
                secao = cab;
                if (cab.StartsWith("!TYPE:"))
                    tipoContaAtual = TipoConta(cab[6..]);
                campos.Clear();
                inicioRegistro = i + 2;
                continue;
            }

            if (linha[0] != '^')
            {
                if (campos.Count == 0) inicioRegistro = i + 1;
                var chave = char.ToUpperInvariant(linha[0]);
                // campos repetidos (splits "S"/"$") ficam com o primeiro valor
                campos.TryAdd(chave, linha[1..].Trim());
                continue;
            }

            // fim do registro
            if (secao == "!ACCOUNT")
            {
                if (campos.TryGetValue('N', out var nome) && nome.Length > 0)
                {
                    contaAtual = nome;
                    var tipo = campos.TryGetValue('T', out var t) ? TipoConta(t.ToUpperInvariant()) : "C";
                    if (!resultado.Contas.Any(c => string.Equals(c.Nome, nome, StringComparison.OrdinalIgnoreCase)))
                        resultado.Contas.Add(new QifConta { Nome = nome, ContaTipo = tipo });
                }
            }
            else if (secao == "!TYPE:CAT")
            {
                if (campos.TryGetValue('N', out var nome) && nome.Length > 0)
                {
                    var (cat, sub) = Dividir(nome);
                    resultado.Categorias.Add(new QifCategoria { Nome = cat, Subcategoria = sub, Tipo = campos.ContainsKey('I') ? "E" : "S" });
                }
            }
            else if (secao.StartsWith("!TYPE:"))
            {
                resultado.Transacoes.Add(Transacao(campos, contaAtual, inicioRegistro, resultado, ref semData));
            }
            campos.Clear();
        }

        if (semData > 0)
            resultado.Avisos.Add($"{semData} lançamento(s) sem data válida serão ignorados.");
        return resultado;
    }

    private static QifTransacao Transacao(Dictionary<char, string> campos, string? conta, int linhaOrigem,
        QifResultado resultado, ref int semData)
    {
        var t = new QifTransacao { Conta = conta, LinhaOrigem = linhaOrigem };

        if (campos.TryGetValue('D', out var d))
            t.Data = MigracaoParsers.TentarData(Celula.DeTexto(d.Replace('\'', '/').Replace(' ', '/')));
        if (t.Data == null) semData++;

        var valorTxt = campos.TryGetValue('T', out var v) ? v : campos.TryGetValue('U', out var u) ? u : null;
        t.Valor = valorTxt == null ? 0m : MigracaoParsers.TentarDecimal(Celula.DeTexto(valorTxt)) ?? 0m;

        t.Descricao = campos.TryGetValue('P', out var p) ? p : null;
        t.Memo = campos.TryGetValue('M', out var m) ? m : null;

        if (campos.TryGetValue('L', out var l) && l.Length > 0)
        {
            if (l.StartsWith('[') && l.EndsWith(']'))
                t.ContaTransferencia = l[1..^1].Trim();
            else
            {
                var (cat, sub) = Dividir(l);
                t.Categoria = cat;
                t.Subcategoria = sub;
                if (!resultado.Categorias.Any(c => string.Equals(c.Nome, cat, StringComparison.OrdinalIgnoreCase)
                                                 && string.Equals(c.Subcategoria, sub, StringComparison.OrdinalIgnoreCase)))
                    resultado.Categorias.Add(new QifCategoria { Nome = cat, Subcategoria = sub, Tipo = t.Valor >= 0 ? "E" : "S" });
            }
        }
        return t;
    }

    private static (string cat, string? sub) Dividir(string nome)
    {
        var partes = nome.Split(':', 2);
        var sub = partes.Length > 1 ? partes[1].Trim() : null;
        return (partes[0].Trim(), string.IsNullOrEmpty(sub) ? null : sub);
    }

    private static string TipoConta(string tipo) => tipo.Trim() switch
    {
        var x when x.StartsWith("CCARD") || x.StartsWith("CREDIT") => "R",
        var x when x.StartsWith("OTH A") || x.StartsWith("INVST") => "P",
        _ => "C",
    };
}
