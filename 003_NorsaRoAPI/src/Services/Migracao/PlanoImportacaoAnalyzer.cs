/*
 * Builds an import plan from sampled spreadsheet tabs. Each tab is analysed on its own: the header
 * row is found, each column's data types are profiled, columns are mapped to roles by header
 * vocabulary and by content, the two mappings are merged, a tabular or matrix layout is chosen and
 * a confidence is scored. Analisar keeps the column mapping of the first usable tab, then runs
 * plan-wide passes in a fixed order: date ambiguity, sign convention, ignore rules, per-tab
 * accounts, averaged confidence, saved-profile overrides, warnings and summary. Later passes read
 * the columns, the Usar flags and the data start rows that earlier steps set on the shared
 * PlanoImportacao.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Lê a amostra uniforme da planilha (<see cref="PlanilhaAbaAmostra"/>) e produz o plano de importação da
/// sessão. Não sabe o que é .xlsx nem .ofx — é o motor genérico.
///
/// Decide com sinais INDEPENDENTES e converge entre eles:
///   - posição (pontuação das primeiras linhas para achar o cabeçalho)
///   - dicionário em PT-BR/ES/EN com pesos (cabeçalho casado pontua, não decide sozinho)
///   - perfil de tipo de dado por coluna (data, número, texto, monótona, cardinalidade)
///   - âncoras (coluna Tipo com receita/despesa, colunas separadas de entrada/saída)
///
/// Ambiguidade real não é resolvida aqui — vira aviso para o usuário conferir.
/// Modelo salvo (perfil) é hipótese de partida, nunca verdade.
/// </summary>
public sealed class PlanoImportacaoAnalyzer : IPlanoImportacaoAnalyzer
{
    // ---------------- dicionário ----------------

    // (papel, termo, peso). Quanto mais específico o termo, maior o peso.
    private static readonly (string Papel, string Termo, int Peso)[] Dicionario =
    [
        ("saldo", "saldo acumulado", 130), ("saldo", "saldo atual", 125), ("saldo", "acumulado", 115),
        ("saldo", "saldo", 110), ("saldo", "balance", 110), ("saldo", "running balance", 130),

        ("data", "data lancamento", 105), ("data", "data da compra", 105), ("data", "data pagamento", 100),
        ("data", "competencia", 95), ("data", "vencimento", 95), ("data", "data", 90), ("data", "date", 90),
        ("data", "dia", 70), ("data", "emissao", 80), ("data", "dt", 60),

        ("descricao", "estabelecimento", 100), ("descricao", "historico", 95), ("descricao", "descricao", 95),
        ("descricao", "description", 95), ("descricao", "payee", 90), ("descricao", "beneficiario", 85),
        ("descricao", "favorecido", 85), ("descricao", "lancamento", 80), ("descricao", "memo", 75),
        ("descricao", "detalhe", 70), ("descricao", "titulo", 65), ("descricao", "item", 60), ("descricao", "nome", 55),

        ("saida", "outflow", 110), ("saida", "debito", 100), ("saida", "despesa", 100), ("saida", "saida", 95),
        ("saida", "gasto", 95), ("saida", "pagamento", 80), ("saida", "debit", 100),
        ("entrada", "inflow", 110), ("entrada", "credito", 100), ("entrada", "receita", 100),
        ("entrada", "entrada", 95), ("entrada", "ganho", 90), ("entrada", "recebimento", 90),
        ("entrada", "deposito", 85), ("entrada", "credit", 100),

        ("valor", "valor", 90), ("valor", "amount", 90), ("valor", "montante", 85), ("valor", "quantia", 80),
        ("valor", "vlr", 75), ("valor", "value", 75), ("valor", "total", 55),

        ("subcategoria", "subcategoria", 120), ("subcategoria", "sub categoria", 120), ("subcategoria", "subgrupo", 105),
        ("subcategoria", "subclass", 105), ("subcategoria", "subcat", 110),
        ("categoria", "categoria", 100), ("categoria", "category", 100), ("categoria", "classificacao", 95),
        ("categoria", "rubrica", 90), ("categoria", "grupo", 70),

        ("conta", "conta", 95), ("conta", "account", 95), ("conta", "cartao", 90), ("conta", "carteira", 85),
        ("conta", "banco", 75),

        ("tipo", "natureza", 95), ("tipo", "tipo", 85), ("tipo", "type", 85), ("tipo", "operacao", 75),
        ("tipo", "movimento", 70),
    ];

    /// <summary>
    /// Copied into plano.Sinal.TextosDespesa with ToList on every analysis, so later changes to the
    /// plan's list leave this array untouched; it includes single-character tokens such as "d" and
    /// "-".
    /// </summary>
    private static readonly string[] TextosDespesaPadrao =
    ["despesa", "debito", "saida", "gasto", "pagamento", "expense", "debit", "d", "-", "pago"];

    /// <summary>
    /// Income counterpart of TextosDespesaPadrao, copied into plano.Sinal.TextosReceita the same
    /// way on every call.
    /// </summary>
    private static readonly string[] TextosReceitaPadrao =
    ["receita", "credito", "entrada", "ganho", "recebimento", "income", "credit", "c", "+", "recebido"];

    /// <summary>
    /// Joined with "|" into the Valor of the "totalizador" ignore rule; "acumulado" also appears in
    /// the dictionary as a balance header term.
    /// </summary>
    private static readonly string[] MarcadoresTotalizador =
    ["total", "subtotal", "soma", "totais", "acumulado", "saldo final", "saldo inicial", "resumo"];

    /// <summary>
    /// PareceMes matches these as prefixes of the normalized tab name or after a space, so a tab
    /// named "jan fechamento" matches through "jan", and "setembro" already matches through "set".
    /// </summary>
    private static readonly string[] Meses =
    ["jan", "fev", "mar", "abr", "mai", "jun", "jul", "ago", "set", "out", "nov", "dez",
     "feb", "apr", "may", "aug", "sep", "oct", "dec", "janeiro", "fevereiro", "marco", "abril",
     "maio", "junho", "julho", "agosto", "setembro", "outubro", "novembro", "dezembro",
     "trimestre", "semestre", "1t", "2t", "3t", "4t"];

    // ---------------- entrada ----------------

    public PlanoImportacao Analisar(List<PlanilhaAbaAmostra> abas, string formato, PerfilImportacao? perfil = null)
    {
        // PerfilKey stays null when no saved profile is passed.
        var plano = new PlanoImportacao { Formato = formato, PerfilKey = perfil?.Id };

        // With no tabs the plan returns early: no columns, no ignore rules, confidence 0, and only
        // this warning.
        if (abas == null || abas.Count == 0)
        {
            plano.Avisos.Add("Não foi possível ler nenhuma aba deste arquivo.");
            plano.Confianca = 0m;
            plano.Resumo = "Arquivo vazio ou ilegível.";
            return plano;
        }

        // Holds the confidence of usable tabs only, so a discarded tab scoring 0.1 does not pull
        // the average down; usable tabs at 0.9 and 0.5 give 0.7.
        var contribuicao = new List<decimal>();
        // Only the first usable tab's mapping is kept; the later passes apply its column indexes
        // to every usable tab.
        PlanoColunas? colunasPredominantes = null;

        foreach (var aba in abas)
        {
            var (planoAba, colunas, conf) = AnalisarAba(aba, perfil);
            plano.Abas.Add(planoAba);
            if (planoAba.Usar)
            {
                contribuicao.Add(conf);
                if (colunasPredominantes == null) colunasPredominantes = colunas;
            }
        }

        // With no usable tab the plan gets an all-null column set, so the format and sign passes
        // fall back to their defaults.
        plano.Colunas = colunasPredominantes ?? new PlanoColunas();

        // These passes read plano.Colunas and each PlanoAba's Usar and LinhaInicioDados, so they
        // must run after the per-tab loop.
        DetectarFormatos(plano, abas);
        DetectarConvencaoSinal(plano, abas, perfil);
        MontarRegrasIgnorar(plano);
        DetectarContaPorNomeDeAba(plano, abas);

        // Rounded to three decimals; 0 when no tab was usable.
        plano.Confianca = contribuicao.Count > 0 ? Math.Round(contribuicao.Average(), 3) : 0m;

        // Runs after detection so that a saved profile's format and sign settings override the
        // detected ones; warnings already added by detection stay in the list.
        AplicarPerfil(plano, perfil);
        // Must follow the confidence assignment because the low-confidence warning reads
        // plano.Confianca.
        AdicionarAvisos(plano);
        plano.Resumo = MontarResumo(plano);

        return plano;
    }

    // ---------------- por aba ----------------

    private (PlanoAba, PlanoColunas, decimal) AnalisarAba(PlanilhaAbaAmostra aba, PerfilImportacao? perfil)
    {
        // Analyses one tab and returns its plan, its column mapping and a confidence from 0 to 1.
        var planoAba = new PlanoAba
        {
            Nome = aba.Nome,
            TotalLinhas = aba.TotalLinhas,
            TotalColunas = aba.TotalColunas
        };

        var linhas = aba.Linhas;
        // A tab with no sampled rows is marked unusable with zero confidence and an empty mapping.
        if (linhas.Count == 0)
        {
            planoAba.Usar = false;
            planoAba.Layout = "ignorar";
            return (planoAba, new PlanoColunas(), 0m);
        }

        // When no header is found the index is -1, so data starts at row 0 and Cabecalhos is
        // empty.
        var idxCabecalho = DetectarLinhaCabecalho(linhas);
        planoAba.LinhaCabecalho = idxCabecalho;
        planoAba.LinhaInicioDados = idxCabecalho + 1;
        planoAba.Cabecalhos = idxCabecalho >= 0 ? linhas[idxCabecalho].Celulas.Select(c => c.Texto).ToList() : [];

        // Blank rows are dropped before profiling, so they do not lower the density or the
        // percentages of any column.
        var dados = linhas.Skip(planoAba.LinhaInicioDados).Where(l => !l.EhVazia).ToList();
        if (dados.Count == 0)
        {
            planoAba.Usar = false;
            planoAba.Layout = "ignorar";
            return (planoAba, new PlanoColunas(), 0m);
        }

        // Taking the widest data row as well lets columns with data but no header cell still be
        // profiled; dados is non-empty here, so Max cannot throw.
        var nCols = Math.Max(planoAba.Cabecalhos.Count, dados.Max(d => d.Celulas.Count));

        // perfil de tipo de dado por coluna
        var perfis = Enumerable.Range(0, nCols).Select(i => PerfilarColuna(dados, i)).ToList();

        // mapeamento por cabeçalho, mapeamento por tipo de dado, e fusão dos dois
        var porNome = MapearPorCabecalho(planoAba.Cabecalhos, nCols);
        // Content-based mapping, used by Fundir only where the header mapping leaves a role empty.
        var porTipo = MapearPorTipoDeDado(perfis);
        // Convergencia ranges from 0 to 1 and feeds up to 0.10 into the tab's confidence.
        var (colunas, convergencia) = Fundir(porNome, porTipo, perfis);

        // layout: tabular ou matriz cruzada (datas nas linhas, categorias nas colunas)
        var matriz = DetectarMatriz(colunas, perfis, planoAba.Cabecalhos);
        // In a matrix, the category columns are the columns other than the date and balance
        // columns that are at least 90% numeric among their filled cells and have a non-blank
        // header.
        if (matriz)
        {
            planoAba.Layout = "matriz";
            planoAba.MatrizColunaData = colunas.Data;
            planoAba.MatrizColunasCategoria = perfis
                .Where(p => p.Indice != colunas.Data && p.Indice != colunas.SaldoAcumulado && p.Preenchidas > 0 && p.PctNumericaPreenchida >= 0.9)
                .Where(p => !string.IsNullOrWhiteSpace(Cabecalho(planoAba.Cabecalhos, p.Indice)))
                .Select(p => p.Indice).ToList();
        }
        else
        {
            // Tabular is the default whenever DetectarMatriz rejects the matrix layout.
            planoAba.Layout = "tabular";
        }

        // confiança na aba: estrutura encontrada + evidências que convergem
        var conf = CalcularConfianca(colunas, perfis, convergencia, planoAba.Layout, idxCabecalho);
        // Strictly above 0.15: a tab with only a header and neutral convergence scores 0.10 + 0.05
        // = 0.15 and is discarded.
        planoAba.Usar = conf > 0.15m;

        return (planoAba, colunas, conf);
    }

    // ---------------- cabeçalho ----------------

    private static int DetectarLinhaCabecalho(List<PlanilhaLinha> linhas)
    {
        // Only the first 20 rows are scanned, so a header sitting lower is not found.
        var scanMax = Math.Min(linhas.Count, 20);
        var melhorIdx = -1;
        // Starting at 0 means a row scoring zero or less can never be chosen.
        var melhorScore = 0;

        for (var i = 0; i < scanMax; i++)
        {
            var linha = linhas[i];
            if (linha.EhVazia) continue;

            var score = 0;
            var textos = 0;
            foreach (var c in linha.Celulas)
            {
                if (c.EhVazia) continue;
                textos++;

                // A date cell costs 6 and a number costs 4; the date check runs first, so a cell
                // that parses as both is scored as a date.
                if (MigracaoParsers.TentarData(c) != null) score -= 6;
                else if (MigracaoParsers.TentarDecimal(c) != null) score -= 4;
                else
                {
                    var norm = MigracaoParsers.Normalizar(c.Texto);
                    // Uses the highest-weight dictionary term matching the cell; text that matches
                    // no term adds nothing apart from the bonus below.
                    var melhorPeso = Dicionario.Where(d => Casa(norm, d.Termo)).Select(d => d.Peso).DefaultIfEmpty(0).Max();
                    // Integer division: "historico" (95) adds 10 + 9 = 19, so a row such as "data
                    // | historico | valor" scores 19 + 19 + 19 + 1 = 58, while a row with a date,
                    // a shop name and 12.5 scores -6 - 4 + 1 = -9.
                    if (melhorPeso > 0) score += 10 + melhorPeso / 10;
                }
            }
            // The count includes every non-empty cell, numeric or not.
            if (textos >= 2) score += 1; // linha textual tende a ser cabeçalho

            // A strict comparison keeps the earlier row when two rows tie.
            if (score > melhorScore)
            {
                melhorScore = score;
                melhorIdx = i;
            }
        }

        // A score of 10 is reached by a single matching header cell, since every match adds at
        // least 10.
        if (melhorIdx >= 0 && melhorScore >= 10) return melhorIdx;

        // fallback: primeira linha com ≥2 células que não sejam data nem número
        for (var i = 0; i < scanMax; i++)
        {
            var linha = linhas[i];
            if (linha.EhVazia) continue;
            // A cell counts here only if it parses neither as a number nor as a date.
            var textosNaoDado = linha.Celulas.Count(c => !c.EhVazia && MigracaoParsers.TentarDecimal(c) == null && MigracaoParsers.TentarData(c) == null);
            if (textosNaoDado >= 2) return i;
        }

        return -1;
    }

    /// <summary>
    /// Terms shorter than five characters need an exact match or space boundaries, so "dia" matches
    /// "dia util" but not "media"; longer terms match anywhere, so "credito" matches "cartao de
    /// credito".
    /// </summary>
    private static bool Casa(string cabecalhoNormalizado, string termo)
    {
        // casa termo isolado como palavra (ou palavra-chave contida), não como substring cega:
        // "debito em conta" não casa "conta" porque exigimos fronteira de palavra.
        return cabecalhoNormalizado == termo
            || cabecalhoNormalizado.StartsWith(termo + " ", StringComparison.Ordinal)
            || cabecalhoNormalizado.EndsWith(" " + termo, StringComparison.Ordinal)
            || cabecalhoNormalizado.Contains(" " + termo + " ", StringComparison.Ordinal)
            || (termo.Length >= 5 && cabecalhoNormalizado.Contains(termo, StringComparison.Ordinal));
    }

    /// <summary>
    /// An index past the header list yields an empty string, which the callers treat as no header.
    /// </summary>
    private static string Cabecalho(List<string> cabecalhos, int i)
        => i >= 0 && i < cabecalhos.Count ? cabecalhos[i] : string.Empty;

    /// <summary>
    /// Maps each role to a single column index together with the weight of the term that won it.
    /// </summary>
    private static Dictionary<string, (int Indice, int Peso)> MapearPorCabecalho(List<string> cabecalhos, int nCols)
    {
        var mapa = new Dictionary<string, (int Indice, int Peso)>();
        for (var i = 0; i < nCols; i++)
        {
            var norm = MigracaoParsers.Normalizar(Cabecalho(cabecalhos, i));
            if (norm.Length == 0) continue;

            // Each column takes the role of its heaviest matching term; on equal weights
            // OrderByDescending keeps dictionary order.
            var melhor = Dicionario
                .Where(d => Casa(norm, d.Termo))
                .OrderByDescending(d => d.Peso)
                .Select(d => (d.Papel, d.Peso))
                .FirstOrDefault();

            // FirstOrDefault on the tuple yields a null Papel when no term matched.
            if (melhor.Papel == null) continue;

            // não pisa um papel já definido por coluna com peso maior
            if (!mapa.TryGetValue(melhor.Papel, out var atual) || melhor.Peso > atual.Peso)
                mapa[melhor.Papel] = (i, melhor.Peso);
        }
        return mapa;
    }

    // ---------------- perfil de tipo de dado ----------------

    private sealed class ColunaPerfil
    {
        /// <summary>
        /// Position of the column in the row; each profile describes one column over the data rows.
        /// </summary>
        public int Indice;
        /// <summary>
        /// Preenchidas counts non-empty cells, while Total also counts empty ones; Datas, Numeros
        /// and Textos are exclusive counts that add up to Preenchidas.
        /// </summary>
        public int Preenchidas;
        public int Datas;
        public int Numeros;
        public int ComDecimais;
        public int Textos;
        public int ValoresDistintos;
        public int Total;
        /// <summary>
        /// Set only when the column has at least five numbers.
        /// </summary>
        public bool Monotonica;
        public bool TemNegativos;

        /// <summary>
        /// Ratios over Total include empty cells, ratios over Preenchidas do not. For 10 rows, 8
        /// filled and 6 numbers: PctNumerica 0.6, PctNumericaPreenchida 0.75, Densidade 0.8.
        /// </summary>
        public double PctData => Total == 0 ? 0 : (double)Datas / Total;
        public double PctNumerica => Total == 0 ? 0 : (double)Numeros / Total;
        public double PctNumericaPreenchida => Preenchidas == 0 ? 0 : (double)Numeros / Preenchidas;
        public double PctTexto => Total == 0 ? 0 : (double)Textos / Total;
        /// <summary>
        /// Cardinality is distinct texts over filled cells: 4 distinct categories in 20 filled
        /// cells give 0.2.
        /// </summary>
        public double Cardinalidade => Preenchidas == 0 ? 0 : (double)ValoresDistintos / Preenchidas;
        public double Densidade => Total == 0 ? 0 : (double)Preenchidas / Total;
    }

    private static ColunaPerfil PerfilarColuna(List<PlanilhaLinha> dados, int i)
    {
        var p = new ColunaPerfil { Indice = i };
        // Distinctness is compared on the raw text, ignoring case.
        var distintos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var numeros = new List<decimal>();

        foreach (var linha in dados)
        {
            var c = linha.Em(i);
            p.Total++;
            if (c.EhVazia) continue;
            p.Preenchidas++;
            distintos.Add(c.Texto);

            // Dates are tested before decimals, so a cell that parses as both is counted only as a
            // date.
            if (MigracaoParsers.TentarData(c) != null)
            {
                p.Datas++;
                continue;
            }
            var n = MigracaoParsers.TentarDecimal(c);
            if (n != null)
            {
                p.Numeros++;
                numeros.Add(n.Value);
                // Counts values with a fractional part; 12.00 and -30 do not count.
                if (n.Value != Math.Truncate(n.Value)) p.ComDecimais++;
                if (n.Value < 0) p.TemNegativos = true;
                continue;
            }
            p.Textos++;
        }

        p.ValoresDistintos = distintos.Count;

        // monotonicidade: saldo acumulado cresce ou decresce quase sempre em passo monotônico
        if (numeros.Count >= 5)
        {
            var crescente = 0;
            var decrescente = 0;
            for (var k = 1; k < numeros.Count; k++)
            {
                if (numeros[k] > numeros[k - 1]) crescente++;
                else if (numeros[k] < numeros[k - 1]) decrescente++;
            }
            // The floor of 1 avoids dividing by zero when all values are equal; the ratio is then
            // 0, so the column is not monotonic.
            var passos = Math.Max(1, crescente + decrescente);
            p.Monotonica = (double)Math.Max(crescente, decrescente) / passos > 0.85;
        }

        return p;
    }

    /// <summary>
    /// Assigns roles greedily in the order date, value, balance, description, category, and never
    /// gives one column two roles.
    /// </summary>
    private static Dictionary<string, int> MapearPorTipoDeDado(List<ColunaPerfil> perfis)
    {
        var porTipo = new Dictionary<string, int>();
        var usadas = new HashSet<int>();

        // data = coluna com maior proporção de datas entre as células preenchidas
        var melhorData = perfis.Where(p => p.Preenchidas > 0 && (double)p.Datas / p.Preenchidas > 0.80)
            .OrderByDescending(p => p.Datas).FirstOrDefault();
        // The date column needs more than 80% dates among its filled cells; the column with the
        // most dates wins.
        if (melhorData != null) { porTipo["data"] = melhorData.Indice; usadas.Add(melhorData.Indice); }

        // valor = numérica não monótona com decimais/negativos (cuidado: pode ser saldo)
        var candidatoValor = perfis
            .Where(p => !usadas.Contains(p.Indice) && p.Preenchidas > 0 && p.PctNumerica > 0.7 && !p.Monotonica)
            .OrderByDescending(p => p.TemNegativos ? 1 : 0).ThenByDescending(p => p.ComDecimais)
            .FirstOrDefault();
        // The value candidate must be over 70% numeric across all rows and not monotonic; columns
        // with negatives come first, then those with more fractional values, and the leftmost wins
        // ties.
        if (candidatoValor != null) { porTipo["valor"] = candidatoValor.Indice; usadas.Add(candidatoValor.Indice); }

        // numérica monótona = saldo acumulado
        var candidatoSaldo = perfis.FirstOrDefault(p => !usadas.Contains(p.Indice) && p.PctNumerica > 0.7 && p.Monotonica);
        // Only monotonic columns are taken as the balance, so a value column with a steady trend
        // can land here instead.
        if (candidatoSaldo != null) { porTipo["saldo"] = candidatoSaldo.Indice; usadas.Add(candidatoSaldo.Indice); }

        // descrição: texto de alta cardinalidade
        var candidatoDesc = perfis
            .Where(p => !usadas.Contains(p.Indice) && p.PctTexto > 0.6 && p.Cardinalidade > 0.5)
            .OrderByDescending(p => p.Cardinalidade).FirstOrDefault();
        // Text in over 60% of rows with mostly distinct values; the most varied column wins.
        if (candidatoDesc != null) { porTipo["descricao"] = candidatoDesc.Indice; usadas.Add(candidatoDesc.Indice); }

        // categoria: texto de baixa cardinalidade (poucos valores repetidos)
        var candidatoCat = perfis
            .Where(p => !usadas.Contains(p.Indice) && p.PctTexto > 0.6 && p.Cardinalidade <= 0.5 && p.ValoresDistintos >= 2)
            .OrderBy(p => p.Cardinalidade).FirstOrDefault();
        // Repetitive text with at least two distinct values; the least varied column wins.
        if (candidatoCat != null) { porTipo["categoria"] = candidatoCat.Indice; usadas.Add(candidatoCat.Indice); }

        return porTipo;
    }

    private static (PlanoColunas Colunas, decimal Convergencia) Fundir(
        Dictionary<string, (int Indice, int Peso)> porNome,
        Dictionary<string, int> porTipo,
        List<ColunaPerfil> perfis)
    {
        // Protagonista: o cabeçalho declarado. O perfil de tipo só COMPLETA lacunas
        // — nunca rejeita o que o cabeçalho afirmou. A convergência mede a
        // concordância entre as duas evidências.
        var col = new PlanoColunas();
        // Header mapping first, content mapping second, null when neither has the role.
        int? Nue(string papel)
        {
            if (porNome.TryGetValue(papel, out var d)) return d.Indice;
            if (porTipo.TryGetValue(papel, out var t)) return t;
            return null;
        }

        col.Data = Nue("data");
        col.Descricao = Nue("descricao");
        col.Valor = Nue("valor");
        // Outflow, inflow, subcategory, account and type come only from headers, because the
        // content profile never proposes them.
        col.Saida = porNome.TryGetValue("saida", out var s) ? s.Indice : null;
        col.Entrada = porNome.TryGetValue("entrada", out var e) ? e.Indice : null;
        col.Categoria = Nue("categoria");
        col.Subcategoria = porNome.TryGetValue("subcategoria", out var sc) ? sc.Indice : null;
        col.Conta = porNome.TryGetValue("conta", out var ct) ? ct.Indice : null;
        col.Tipo = porNome.TryGetValue("tipo", out var tp) ? tp.Indice : null;
        col.SaldoAcumulado = Nue("saldo");

        // colunas separadas de entrada/saída substituem a coluna única de valor
        if (col.Saida != null && col.Entrada != null) col.Valor = null;

        // saldo nunca é o valor quando há outra candidata
        if (col.Valor != null && col.Valor == col.SaldoAcumulado)
        {
            // Example: a header "valor" on a steadily rising column 2 has no header for the
            // balance, so the profile sets the balance to 2 as well; the value then moves to the
            // first other non-monotonic numeric column, or becomes null.
            var alt = perfis.FirstOrDefault(p => p.Indice != col.SaldoAcumulado && p.PctNumerica > 0.7 && !p.Monotonica);
            col.Valor = alt?.Indice;
        }
        // descrição nunca é categoria e vice-versa
        if (col.Descricao != null && col.Descricao == col.Categoria) col.Categoria = null;
        // conta e tipo também nunca são categoria
        if (col.Categoria != null && (col.Categoria == col.Conta || col.Categoria == col.Tipo)) col.Categoria = null;

        // convergência: entre os papéis essenciais apontados tanto pelo cabeçalho quanto
        // pelo perfil do conteúdo, a fração em que ambos indicam a mesma coluna.
        // Sem nenhum papel comparável, fica neutra (0.5).
        var papeis = new[] { "data", "valor", "descricao", "categoria" };
        // Only roles present in both mappings count. If header and content agree on data and
        // disagree on valor, convergence is 1/2 = 0.5.
        var decididos = 0; var sustentados = 0;
        foreach (var papel in papeis)
        {
            var temNome = porNome.TryGetValue(papel, out var dn);
            var temTipo = porTipo.TryGetValue(papel, out var dt);
            if (!temNome || !temTipo) continue;
            decididos++;
            if (dn.Indice == dt) sustentados++;
        }
        var convergencia = decididos == 0 ? 0.5m : (decimal)sustentados / decididos;

        return (col, convergencia);
    }

    /// <summary>
    /// A matrix needs a date column plus at least three numeric columns that have real headers, no
    /// narrative description column, and sparse filling in those columns.
    /// </summary>
    private static bool DetectarMatriz(PlanoColunas col, List<ColunaPerfil> perfis, List<string> cabecalhos)
    {
        if (col.Data == null) return false;

        // Candidate category columns: at least 90% numeric among filled cells, excluding the date
        // and balance columns.
        var datas = perfis.Where(p => p.Indice != col.Data && p.Indice != col.SaldoAcumulado && p.Preenchidas > 0 && p.PctNumericaPreenchida >= 0.90).ToList();
        if (datas.Count < 3) return false;

        // as colunas numéricas precisam ter nome de verdade no cabeçalho (não só dígitos);
        // se a coluna de descrição for texto narrativo, a planilha é tabular.
        var comNome = datas.Count(p => { var n = MigracaoParsers.Normalizar(Cabecalho(cabecalhos, p.Indice)); return n.Length >= 3 && !n.All(char.IsDigit); });
        // A header qualifies only with at least three characters that are not all digits, so
        // headers like "2023" do not count.
        if (comNome < 3) return false;

        // A description column with over 60% text and mostly distinct values marks the sheet as
        // tabular.
        var descTexto = col.Descricao != null && perfis.Any(p => p.Indice == col.Descricao && p.Cardinalidade > 0.5 && p.PctTexto > 0.6);
        if (descTexto) return false;

        // Example: "mercado", "aluguel" and "lazer" filled at 40%, 10% and 30% average 0.27, so
        // the sheet is a matrix; columns filled in every row point to tabular.
        return datas.Average(p => p.Densidade) < 0.85; // preenchimento espalhado por várias colunas
    }

    // ---------------- detecções complementares ----------------

    private static void DetectarFormatos(PlanoImportacao plano, List<PlanilhaAbaAmostra> abas)
    {
        // Without a date column there is nothing to test, and DataAmbigua keeps its default.
        if (plano.Colunas.Data == null) return;
        int idxData = plano.Colunas.Data.Value;
        var amostras = new List<string>();

        foreach (var aba in abas)
        {
            // Tabs are paired with their plans by name, so the first plan with a duplicated name
            // is used.
            var planoAba = plano.Abas.FirstOrDefault(a => a.Nome == aba.Nome);
            if (planoAba == null || !planoAba.Usar) continue;

            foreach (var linha in aba.Linhas.Skip(planoAba.LinhaInicioDados))
            {
                var c = linha.Em(idxData);
                // A single native DateTime cell in any usable tab ends the pass, leaving
                // DataAmbigua at its default and adding no warning.
                if (c.Valor is DateTime) return; // data já nativa do xlsx — formato sem ambiguidade
                if (!c.EhVazia) amostras.Add(c.Texto);
            }
        }

        plano.Formatos.DataAmbigua = MigracaoParsers.DatasSaoAmbiguas(amostras);
        if (plano.Formatos.DataAmbigua)
            plano.Avisos.Add("As datas deste arquivo podem ser lidas de duas formas (03/04 pode ser 3 de abril ou 4 de março). Confirme o formato antes de importar.");
    }

    private static void DetectarConvencaoSinal(PlanoImportacao plano, List<PlanilhaAbaAmostra> abas, PerfilImportacao? perfil)
    {
        // The default token lists are set before any early return, so every convention carries
        // them.
        plano.Sinal.TextosDespesa = TextosDespesaPadrao.ToList();
        plano.Sinal.TextosReceita = TextosReceitaPadrao.ToList();

        // Priority order: separate inflow and outflow columns, then a type column, then a missing
        // value column; only when none applies are the actual numbers inspected.
        if (plano.Colunas.Saida != null && plano.Colunas.Entrada != null)
        {
            plano.Sinal.Convencao = "colunasSeparadas";
            return;
        }
        if (plano.Colunas.Tipo != null)
        {
            plano.Sinal.Convencao = "colunaTipo";
            return;
        }
        if (plano.Colunas.Valor == null)
        {
            plano.Sinal.Convencao = "valorAssinado";
            return;
        }

        // todos os valores não-nulos positivos ⇒ provável convenção "tudo despesa"
        var idxValor = plano.Colunas.Valor.Value;
        var negativos = 0;
        var positivos = 0;
        foreach (var aba in abas)
        {
            var planoAba = plano.Abas.FirstOrDefault(a => a.Nome == aba.Nome);
            if (planoAba == null || !planoAba.Usar) continue;

            foreach (var linha in aba.Linhas.Skip(planoAba.LinhaInicioDados))
            {
                // Cells that do not parse, or that parse as zero, are left out of both counts.
                var n = MigracaoParsers.TentarDecimal(linha.Em(idxValor));
                if (n == null || n == 0) continue;
                if (n < 0) negativos++; else positivos++;
            }
        }

        var total = negativos + positivos;
        // Example: 40 positive amounts and no negatives give "tudoDespesa" with a warning; one
        // negative, or no numbers at all, gives "valorAssinado".
        if (total > 0 && negativos == 0)
        {
            plano.Sinal.Convencao = "tudoDespesa";
            plano.Avisos.Add("Todos os valores estão positivos. Assumimos que são despesas — confira no resumo antes de confirmar.");
            return;
        }

        plano.Sinal.Convencao = "valorAssinado";
    }

    private static void MontarRegrasIgnorar(PlanoImportacao plano)
    {
        // The first four rules are added on every call; the balance rule is added only when a
        // balance column was found.
        plano.Ignorar.Add(new PlanoRegraIgnorar { Tipo = "vazia", Descricao = "Linhas em branco" });
        plano.Ignorar.Add(new PlanoRegraIgnorar { Tipo = "cabecalhoRepetido", Descricao = "Cabeçalho repetido no meio da planilha" });
        plano.Ignorar.Add(new PlanoRegraIgnorar
        {
            Tipo = "totalizador",
            Valor = string.Join("|", MarcadoresTotalizador),
            Descricao = "Linhas de total e subtotal"
        });
        plano.Ignorar.Add(new PlanoRegraIgnorar { Tipo = "semData", Descricao = "Linhas sem data válida" });

        if (plano.Colunas.SaldoAcumulado != null)
        {
            // The balance column index is stored as text in Valor.
            plano.Ignorar.Add(new PlanoRegraIgnorar
            {
                Tipo = "saldo",
                Valor = plano.Colunas.SaldoAcumulado.ToString(),
                Descricao = "Coluna de saldo acumulado (não é lançamento)"
            });
            plano.Avisos.Add("Encontramos uma coluna de saldo acumulado. Ela não vira lançamento — é só o acompanhamento do seu saldo.");
        }
    }

    private static void DetectarContaPorNomeDeAba(PlanoImportacao plano, List<PlanilhaAbaAmostra> abas)
    {
        // Single-tab plans get neither the monthly note nor per-tab accounts.
        var usaveis = plano.Abas.Where(a => a.Usar).ToList();
        if (usaveis.Count < 2) return;
        // All tabs but one may fail the month test: 11 month tabs plus a "resumo" tab give 11 ≥
        // 11, so the file is treated as monthly and no per-tab accounts are set.
        if (usaveis.Count(a => PareceMes(a.Nome)) >= usaveis.Count - 1)
        {
            plano.Avisos.Add($"Encontramos {usaveis.Count} abas mensais. Vamos juntar todas numa importação só.");
            return;
        }
        // An account column in the data takes precedence over tab names.
        if (plano.Colunas.Conta != null) return;

        foreach (var aba in usaveis)
            aba.ContaDaAba = aba.Nome.Trim();
        plano.Avisos.Add($"Cada aba parece ser uma conta diferente ({string.Join(", ", usaveis.Select(a => a.Nome))}).");
    }

    private static bool PareceMes(string nome)
    {
        var n = MigracaoParsers.Normalizar(nome);
        // Also matches quarter tags such as "1t" and month abbreviations after a space, as in
        // "fechamento jan".
        return Meses.Any(m => n.StartsWith(m, StringComparison.Ordinal) || n.Contains(" " + m, StringComparison.Ordinal));
    }

    private static void AplicarPerfil(PlanoImportacao plano, PerfilImportacao? perfil)
    {
        if (perfil == null) return;

        // Only non-empty profile values replace the detected ones; a null Formatos or Sinal leaves
        // the plan as detected.
        if (!string.IsNullOrEmpty(perfil.Formatos?.Data)) plano.Formatos.Data = perfil.Formatos.Data!;
        if (!string.IsNullOrEmpty(perfil.Formatos?.Decimal)) plano.Formatos.Decimal = perfil.Formatos.Decimal!;
        var convencao = perfil.Sinal?.Convencao;
        // "auto" keeps the detected sign convention; any other non-empty value replaces it.
        if (!string.IsNullOrEmpty(convencao) && convencao != "auto") plano.Sinal.Convencao = convencao!;

        // perfil não validado gera aviso para revisão
        if (!perfil.Validado)
            plano.Avisos.Add($"O modelo \"{perfil.Nome}\" ainda não foi conferido contra um arquivo real deste aplicativo. Revise o resumo com atenção antes de confirmar.");
    }

    // ---------------- confiança ----------------

    private static decimal CalcularConfianca(PlanoColunas col, List<ColunaPerfil> perfis, decimal convergencia, string layout, int idxCabecalho)
    {
        // Weights: date 0.30, value 0.30, layout share 0.15 (description 0.15 plus category 0.05
        // when tabular), header 0.10 and convergence up to 0.10, for a maximum of 1.00 tabular or
        // 0.95 matrix.
        decimal conf = 0;

        // pilares mínimos da estrutura
        if (col.Data != null) conf += 0.30m;
        // A lone outflow or inflow column earns nothing here; both are needed.
        if (col.Valor != null || (col.Saida != null && col.Entrada != null)) conf += 0.30m;
        if (layout == "matriz") conf += 0.15m;   // matriz dispensa descrição única
        else
        {
            if (col.Descricao != null) conf += 0.15m;
            if (col.Categoria != null) conf += 0.05m;
        }
        // Example: a tabular tab with date, value, description, a header and full convergence
        // scores 0.30 + 0.30 + 0.15 + 0.10 + 0.10 = 0.95.
        if (idxCabecalho >= 0) conf += 0.10m;

        // concordância entre evidências soma
        conf += convergencia * 0.10m;

        // coluna de data sem cara de data pesa contra
        var perfilData = col.Data != null ? perfis.FirstOrDefault(p => p.Indice == col.Data) : null;
        // PctData is taken over all rows, so a sparse date column also halves the score: 0.95
        // becomes 0.475.
        if (perfilData != null && perfilData.PctData < 0.60) conf *= 0.5m;

        // Clamped to 0..1 and rounded to three decimals.
        return decimal.Round(Math.Clamp(conf, 0m, 1m), 3);
    }

    private static void AdicionarAvisos(PlanoImportacao plano)
    {
        if (plano.Colunas.Data == null)
            plano.Avisos.Add("Não identificamos a coluna de data. Escolha manualmente no passo de lançamentos.");

        // Any outflow column, even without an inflow column, or any tab with matrix layout,
        // including a discarded one, suppresses this warning.
        if (plano.Colunas.Valor == null && plano.Colunas.Saida == null && !plano.Abas.Any(a => a.Layout == "matriz"))
            plano.Avisos.Add("Não identificamos a coluna de valor. Escolha manualmente no passo de lançamentos.");

        // Compares against the averaged plan confidence, not against individual tabs.
        if (plano.Confianca < 0.6m)
            plano.Avisos.Add("Não temos certeza de como esta planilha está organizada. Confira cada passo com calma.");
    }

    private static string MontarResumo(PlanoImportacao plano)
    {
        var usaveis = plano.Abas.Where(a => a.Usar).ToList();
        // Example result: "2 abas. uma linha por lançamento. cada aba é uma conta."
        var partes = new List<string> { usaveis.Count == 0 ? "Nenhuma aba utilizável" : usaveis.Count == 1 ? "1 aba" : $"{usaveis.Count} abas" };

        // A single usable matrix tab makes the whole summary describe the matrix layout.
        if (usaveis.Any(a => a.Layout == "matriz")) partes.Add("as linhas são datas e as colunas são categorias");
        else partes.Add("uma linha por lançamento");

        if (usaveis.Any(a => a.ContaDaAba != null)) partes.Add("cada aba é uma conta");

        return string.Join(". ", partes) + ".";
    }
}
