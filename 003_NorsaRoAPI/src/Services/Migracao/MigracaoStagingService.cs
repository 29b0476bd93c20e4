/*
 * Stages an approved import plan: it turns the stored file into MigracaoLinha rows and saves them
 * to MigracaoLinhas, then recomputes the job's counters and the plan's detected accounts and
 * categories from what was saved. EstagiarAsync first deletes earlier rows for the same job and
 * user. It then picks either the QIF path or the spreadsheet path; both are lazy iterators, so no
 * parsing happens until GravarEmChunksAsync enumerates them and saves 500 rows at a time. After
 * saving, the transfer detector runs, and AtualizarAgregados queries the database last, so its
 * numbers reflect everything persisted by then.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Executa o plano aprovado e grava o que é lançamento REAL em MigracaoLinhas,
/// em chunks, sem segurar mais do que algumas centenas de linhas por vez.
/// </summary>
public sealed class MigracaoStagingService : IMigracaoStagingService
{
    /// <summary>
    /// Rows per SaveChangesAsync call in GravarEmChunksAsync; the final chunk may be smaller.
    /// </summary>
    private const int TamanhoChunk = 500;

    /// <summary>Trava dura contra arquivo gigante estourando memória/disco.</summary>
    public const int MaxLinhas = 50000;

    /// <summary>
    /// One context is shared by the delete, the chunked inserts and the aggregate queries;
    /// GravarEmChunksAsync changes its change-tracker settings for a while.
    /// </summary>
    private readonly AlvaVanContext _context;
    private readonly ISpreadsheetReader _reader;
    private readonly IQifParser _qif;
    /// <summary>
    /// Runs only after all staged rows are saved; its Sintetizadas count is added to the total
    /// returned by EstagiarAsync.
    /// </summary>
    private readonly IMigracaoTransferDetector _transferencias;
    private readonly ILogger<MigracaoStagingService> _logger;

    public MigracaoStagingService(
        AlvaVanContext context,
        ISpreadsheetReader reader,
        IQifParser qif,
        IMigracaoTransferDetector transferencias,
        ILogger<MigracaoStagingService> logger)
    {
        _context = context;
        _reader = reader;
        _qif = qif;
        _transferencias = transferencias;
        _logger = logger;
    }

    /// <returns>Total de linhas importadas de fato.</returns>
    public async Task<int> EstagiarAsync(
        MigracaoImportacao job,
        PlanoImportacao plano,
        CancellationToken ct = default)
    {
        // The raw bytes must still be on the job, because both staging paths read ArquivoConteudo
        // again from the start.
        if (job.ArquivoConteudo == null || job.ArquivoConteudo.Length == 0)
            throw new InvalidOperationException("O arquivo original deste job não está mais disponível.");

        // Re-execução recomeça do zero — evita duplicar se o admin aprovar duas vezes.
        await _context.MigracaoLinhas
            .Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.UsuarioId == job.UsuarioId)
            .ExecuteDeleteAsync(ct);

        // Only ".qif", in any letter case, takes the QIF path; every other extension goes through
        // the spreadsheet reader.
        var linhasImportadas = job.Extensao.Equals(".qif", StringComparison.OrdinalIgnoreCase)
            ? EstagiarQif(job, plano)
            : EstagiarPlanilha(job, plano);

        // The returned count includes rows marked IGNORADA, because every yielded row is saved,
        // not only the valid ones.
        var total = await GravarEmChunksAsync(linhasImportadas, ct);

        var deteccao = await _transferencias.DetectarAsync(job, plano, ct);
        total += deteccao.Sintetizadas;

        // Uses synchronous queries, and must run after both the inserts and the detector so the
        // counts include every row written for this job.
        AtualizarAgregados(job, plano);
        return total;
    }

    // ---------------- Planilha / delimitado ----------------

    private IEnumerable<MigracaoLinha> EstagiarPlanilha(MigracaoImportacao job, PlanoImportacao plano)
    {
        var col = plano.Colunas;
        // Day comes first unless the date format starts with "MM": null or "dd/MM/yyyy" gives
        // day-first, "MM/dd/yyyy" gives month-first.
        var diaPrimeiro = plano.Formatos.Data == null
            || !plano.Formatos.Data.StartsWith("MM", StringComparison.Ordinal);

        // Only tabs marked for use and not laid out as "ignorar" are read, in the order the plan
        // lists them.
        foreach (var planoAba in plano.Abas.Where(a => a.Usar && a.Layout != "ignorar"))
        {
            // Each tab gets its own read-only stream over the same bytes, because the reader
            // consumes the stream; it is disposed when that tab's loop ends or when the
            // enumeration is stopped.
            using var stream = new MemoryStream(job.ArquivoConteudo!, writable: false);

            // Header signature: the normalized cells joined with "|", compared below against each
            // data row built the same way.
            var cabecalhosVistos = MigracaoParsers.Normalizar(string.Join("|", planoAba.Cabecalhos));
            // Counts entries emitted for this tab only, so the cap below applies per tab.
            var emitidas = 0;

            foreach (var linha in _reader.Enumerar(stream, job.Extensao, AbaAlvo(job, planoAba), MaxLinhas))
            {
                // LinhaFimDados below zero means the tab has no end row; otherwise rows after it
                // stop this tab.
                if (linha.Indice < planoAba.LinhaInicioDados) continue;
                if (planoAba.LinhaFimDados >= 0 && linha.Indice > planoAba.LinhaFimDados) break;
                // yield break stops the whole enumeration, so any later tabs are not read either.
                if (emitidas >= MaxLinhas) yield break;
                if (linha.EhVazia) continue;

                // O cabeçalho real pode repetir várias vezes no arquivo (planilha exportada em
                // vários meses seguidos) — ignora qualquer linha que for igual ao próprio cabeçalho.
                if (planoAba.Cabecalhos.Count > 0
                    && MigracaoParsers.Normalizar(string.Join("|", linha.Celulas.Select(c => c.Texto))) == cabecalhosVistos)
                    continue;

                // A matrix row can yield several entries, and the cap is checked only at the next
                // row, so one wide row can push the count past MaxLinhas.
                if (planoAba.Layout == "matriz")
                {
                    foreach (var m in Desempilhar(job, plano, planoAba, linha, diaPrimeiro))
                    {
                        emitidas++;
                        yield return m;
                    }
                    continue;
                }

                // IGNORADA rows are counted and yielded too, so they take up space under the cap.
                var marcada = MontarTabular(job, plano, planoAba, linha, col, diaPrimeiro);
                if (marcada == null) continue;
                emitidas++;
                yield return marcada;
            }
        }
    }

    /// <summary>
    /// Delimited files have a single unnamed sheet, so no tab name is passed for ".csv" or ".txt";
    /// the comparison is exact, so the extension's letter case matters.
    /// </summary>
    private static string? AbaAlvo(MigracaoImportacao job, PlanoAba planoAba)
        => job.Extensao is ".csv" or ".txt" ? null : planoAba.Nome; // CSV tem uma aba virtual só

    /// <summary>
    /// The checks run in a fixed order (totals row, date, value, zero), and the first one that
    /// fails returns the row as IGNORADA with its reason, so each rejected row keeps one reason.
    /// </summary>
    private MigracaoLinha? MontarTabular(
        MigracaoImportacao job,
        PlanoImportacao plano,
        PlanoAba planoAba,
        PlanilhaLinha linha,
        PlanoColunas col,
        bool diaPrimeiro)
    {
        // With no description column mapped, the description starts empty and may fall back to the
        // category later.
        var descricao = col.Descricao is { } i1 ? linha.Em(i1).Texto : string.Empty;

        // LinhaOrigem stores Indice + 1, so the reader's index 0 is recorded as row 1; RawJson
        // keeps the first cells for auditing.
        var marcada = new MigracaoLinha
        {
            MigracaoImportacaoId = job.MigracaoImportacaoId,
            UsuarioId = job.UsuarioId,
            AbaOrigem = planoAba.Nome,
            LinhaOrigem = linha.Indice + 1,
            Descricao = Truncar(descricao, 500),
            RawJson = SerializarRaw(linha),
        };

        // Totalizador 1.º — senão "Total 01/2025 R$ 1.234,56" vira lançamento fantasma
        // de mesmo valor/data (comum em planilhas manuais de controle mensal).
        if (EhTotalizador(plano, descricao, linha, col))
        {
            marcada.Situacao = "IGNORADA";
            marcada.Motivo = "Linha de total ou subtotal";
            return marcada;
        }

        // Fails when no date column is mapped or when the cell does not parse with the plan's
        // format and day or month order.
        if (col.Data is not { } iData || MigracaoParsers.TentarData(linha.Em(iData), plano.Formatos.Data, diaPrimeiro) is not { } data)
        {
            marcada.Situacao = "IGNORADA";
            marcada.Motivo = "Sem data válida";
            return marcada;
        }
        marcada.Data = data;

        var valor = CalcularValor(plano, linha, col);
        if (valor == null)
        {
            marcada.Situacao = "IGNORADA";
            marcada.Motivo = "Sem valor válido";
            return marcada;
        }
        // Zero amounts are rejected separately from unparsable ones; with separate columns, both
        // cells empty gives 0 and lands here.
        if (valor == 0m)
        {
            marcada.Situacao = "IGNORADA";
            marcada.Motivo = "Valor zero";
            return marcada;
        }
        marcada.Valor = valor.Value;

        // Truncar turns an empty cell into "", so a mapped but blank column stores an empty string
        // rather than null.
        marcada.CategoriaTexto = col.Categoria is { } iCat ? Truncar(linha.Em(iCat).Texto, 200) : null;
        marcada.SubcategoriaTexto = col.Subcategoria is { } iSub ? Truncar(linha.Em(iSub).Texto, 200) : null;

        // Aba matriz/debitos/creditos pode já ter definido a conta pelo nome da sheet.
        marcada.ContaTexto = planoAba.ContaDaAba
            ?? (col.Conta is { } iConta ? Truncar(linha.Em(iConta).Texto, 200) : null);

        // A blank description falls back to the category text, or to a fixed placeholder when
        // there is no category.
        if (string.IsNullOrWhiteSpace(marcada.Descricao))
            marcada.Descricao = Truncar(marcada.CategoriaTexto ?? "Lançamento importado", 500);

        marcada.Situacao = "VALIDA";
        return marcada;
    }

    /// <summary>
    /// Unpivots one matrix row: the date comes from a single column, and each non-empty, non-zero
    /// category column becomes its own entry named after that column's header. For example, date
    /// 05/01 with Mercado=120, Luz blank and Aluguel=0 yields one entry, "Mercado", with the signed
    /// value 120.
    /// </summary>
    private IEnumerable<MigracaoLinha> Desempilhar(
        MigracaoImportacao job,
        PlanoImportacao plano,
        PlanoAba planoAba,
        PlanilhaLinha linha,
        bool diaPrimeiro)
    {
        // A tab-specific date column takes precedence over the plan-wide one; with neither, or
        // with an unparsable date, the row yields nothing and no IGNORADA trace is kept.
        var colunaData = planoAba.MatrizColunaData ?? plano.Colunas.Data;
        if (colunaData == null) yield break;

        if (MigracaoParsers.TentarData(linha.Em(colunaData.Value), plano.Formatos.Data, diaPrimeiro) is not { } data)
            yield break;

        foreach (var c in planoAba.MatrizColunasCategoria)
        {
            var celula = linha.Em(c);
            if (celula.EhVazia) continue;

            var valor = MigracaoParsers.TentarDecimal(celula, plano.Formatos.Decimal);
            if (valor == null || valor == 0m) continue;

            // Headers past the known list get a 1-based placeholder name, e.g. index 7 gives
            // "Coluna 8".
            var categoria = c < planoAba.Cabecalhos.Count ? planoAba.Cabecalhos[c].Trim() : $"Coluna {c + 1}";

            // Convenção de sinal do plano, sem coluna de tipo.
            var valorComSinal = AplicarConvencaoSinal(plano, valor.Value, null);

            // Matrix entries are always VALIDA and keep no raw JSON; the tab's account, if any, is
            // used as is.
            yield return new MigracaoLinha
            {
                MigracaoImportacaoId = job.MigracaoImportacaoId,
                UsuarioId = job.UsuarioId,
                AbaOrigem = planoAba.Nome,
                LinhaOrigem = linha.Indice + 1,
                Data = data,
                Descricao = Truncar(categoria, 500),
                Valor = valorComSinal,
                CategoriaTexto = Truncar(categoria, 200),
                ContaTexto = planoAba.ContaDaAba,
                Situacao = "VALIDA",
                RawJson = null,
            };
        }
    }

    /// <summary>
    /// Decodes the whole file as UTF-8 and parses it at once, so unlike the spreadsheet path the
    /// file is fully in memory; only the emission is lazy.
    /// </summary>
    private IEnumerable<MigracaoLinha> EstagiarQif(MigracaoImportacao job, PlanoImportacao plano)
    {
        var texto = System.Text.Encoding.UTF8.GetString(job.ArquivoConteudo!);
        var resultado = _qif.Parse(texto);

        var emitidas = 0;
        foreach (var t in resultado.Transacoes)
        {
            // Post-increment: transactions 0 through MaxLinhas - 1 are yielded, and the next one
            // stops the loop.
            if (emitidas++ >= MaxLinhas) break;

            // Only the plan's Inverter flag changes the sign here; the sign convention is not
            // applied to QIF amounts.
            var marcada = new MigracaoLinha
            {
                MigracaoImportacaoId = job.MigracaoImportacaoId,
                UsuarioId = job.UsuarioId,
                AbaOrigem = t.Conta,
                LinhaOrigem = t.LinhaOrigem,
                Data = t.Data,
                Descricao = Truncar(!string.IsNullOrWhiteSpace(t.Descricao) ? t.Descricao : t.Memo ?? "Lançamento importado", 500),
                Valor = plano.Sinal.Inverter ? -t.Valor : t.Valor,
                CategoriaTexto = Truncar(t.Categoria, 200),
                SubcategoriaTexto = Truncar(t.Subcategoria, 200),
                ContaTexto = Truncar(t.Conta, 200),
                ContaDestinoTexto = string.IsNullOrWhiteSpace(t.ContaTransferencia) ? null : Truncar(t.ContaTransferencia, 200),
                Situacao = t.Data == null ? "IGNORADA" : "VALIDA",
                Motivo = t.Data == null ? "Sem data válida" : null,
            };

            yield return marcada;
        }
    }

    // ---------------- Valor / sinal ----------------

    private static decimal? CalcularValor(PlanoImportacao plano, PlanilhaLinha linha, PlanoColunas col)
    {
        // Yields null when there is no usable value, which MontarTabular reports as "Sem valor
        // válido".
        string? tipoTexto = null;
        decimal valor;

        switch (plano.Sinal.Convencao)
        {
            // Income minus expense by magnitude; a missing or unparsable cell counts as 0. For
            // example, saída "150,00" with entrada empty gives 0 - 150 = -150, or 150 with
            // Inverter set.
            case "colunasSeparadas":
                if (col.Saida != null && col.Entrada != null)
                {
                    var saida = MigracaoParsers.TentarDecimal(linha.Em(col.Saida.Value), plano.Formatos.Decimal) ?? 0m;
                    var entrada = MigracaoParsers.TentarDecimal(linha.Em(col.Entrada.Value), plano.Formatos.Decimal) ?? 0m;
                    valor = Math.Abs(entrada) - Math.Abs(saida);
                    return plano.Sinal.Inverter ? -valor : valor;
                }
                // If either column is not mapped, it falls back to the single value column, where
                // AplicarConvencaoSinal keeps the sign as read.
                break;
        }

        // No value column, or a cell that does not parse, yields null.
        if (col.Valor is not { } iValor) return null;
        var bruto = MigracaoParsers.TentarDecimal(linha.Em(iValor), plano.Formatos.Decimal);
        if (bruto == null) return null;

        if (col.Tipo is { } iTipo) tipoTexto = linha.Em(iTipo).Texto;

        return AplicarConvencaoSinal(plano, bruto.Value, tipoTexto);
    }

    private static decimal AplicarConvencaoSinal(PlanoImportacao plano, decimal bruto, string? tipoTexto)
    {
        // Example: tudoDespesa turns 80 or -80 into -80; colunaTipo keeps the magnitude and takes
        // the sign from the type text.
        decimal resultado = plano.Sinal.Convencao switch
        {
            "tudoDespesa" => -Math.Abs(bruto),
            "tudoReceita" => Math.Abs(bruto),
            "colunaTipo" => Math.Abs(bruto) * SinalPorTipo(plano, tipoTexto, bruto),
            _ => bruto, // demais convenções: valor como veio
        };

        // Inverter is applied after the convention, so tudoDespesa with Inverter set produces
        // positive amounts.
        return plano.Sinal.Inverter ? -resultado : resultado;
    }

    private static int SinalPorTipo(PlanoImportacao plano, string? tipoTexto, decimal bruto)
    {
        var t = MigracaoParsers.Normalizar(tipoTexto);
        // With an empty type cell, the sign of the number itself decides.
        if (t.Length == 0) return bruto < 0 ? -1 : +1;

        // Casa com qualquer token do conjunto, não igualdade exata.
        bool CasaAlgum(List<string> tokens) => tokens.Any(x => t == x || t.StartsWith(x + ' ', StringComparison.Ordinal));
        // Expense tokens are checked first, so text that matches both lists counts as expense. A
        // token matches the whole text or a leading word: "debito" matches "debito automatico" but
        // not "debitos".
        if (CasaAlgum(plano.Sinal.TextosDespesa)) return -1;
        if (CasaAlgum(plano.Sinal.TextosReceita)) return +1;
        return bruto < 0 ? -1 : +1; // desconhecido: usa o sinal do próprio valor
    }

    /// <summary>
    /// Sem isso o próprio "TOTAIS" entra como lançamento fantasma com o mesmo valor das células.
    /// </summary>
    private static bool EhTotalizador(PlanoImportacao plano, string descricao, PlanilhaLinha linha, PlanoColunas col)
    {
        // Active only when the plan has an ignore rule of type "totalizador" with non-empty Valor;
        // only the first such rule is used.
        if (plano.Ignorar.FirstOrDefault(r => r.Tipo == "totalizador")?.Valor is not { Length: > 0 } regra)
            return false;

        var d = MigracaoParsers.Normalizar(descricao);
        // Without text, a row counts as a total when its value parses but its date does not; both
        // parse with default formats here, not the plan's.
        if (d.Length == 0)
        {
            // Linha sem texto: é totalizador se tem valor mas não tem data.
            var data = col.Data is { } iData && MigracaoParsers.TentarData(linha.Em(iData), null, true) != null;
            var valor = col.Valor is { } iValor && MigracaoParsers.TentarDecimal(linha.Em(iValor), null) != null;
            return !data && valor;
        }

        // The rule is a "|"-separated list of terms. A term matches the whole description, its
        // first word or its last word: with "total|subtotal", "total 01/2025" matches by prefix
        // and "saldo total" by suffix, while "totalizador" matches neither.
        foreach (var p in regra.Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var prefixo = MigracaoParsers.Normalizar(p);
            if (prefixo.Length == 0) continue;
            if (d == prefixo || d.StartsWith(prefixo + ' ', StringComparison.Ordinal) ||
                d.EndsWith(" " + prefixo, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    // ---------------- Persistência em chunks ----------------

    private async Task<int> GravarEmChunksAsync(IEnumerable<MigracaoLinha> linhas, CancellationToken ct)
    {
        // Automatic change detection is turned off for the write loop, and the finally block
        // restores the previous setting even on failure or cancellation.
        var autoDetectAnterior = _context.ChangeTracker.AutoDetectChangesEnabled;
        _context.ChangeTracker.AutoDetectChangesEnabled = false; // chunks de 500 muito mais rápido sem varredura total a cada AddRange
        try
        {
            var buffer = new List<MigracaoLinha>(TamanhoChunk);
            var total = 0;

            // Enumerating is what drives parsing, so a read error or cancellation comes up here,
            // after earlier chunks may already be saved.
            foreach (var linha in linhas)
            {
                buffer.Add(linha);
                if (buffer.Count < TamanhoChunk) continue;

                await FlushAsync(buffer, ct);
                total += buffer.Count;
                buffer.Clear();
            }

            // Writes the last partial chunk: 1,234 rows are written as 500, 500 and 234.
            if (buffer.Count > 0)
            {
                await FlushAsync(buffer, ct);
                total += buffer.Count;
            }

            return total;
        }
        finally
        {
            _context.ChangeTracker.AutoDetectChangesEnabled = autoDetectAnterior;
        }
    }

    private async Task FlushAsync(List<MigracaoLinha> buffer, CancellationToken ct)
    {
        // AddRange marks each buffered row as Added even with automatic detection off, so this
        // save inserts this chunk.
        _context.MigracaoLinhas.AddRange(buffer);
        await _context.SaveChangesAsync(ct);
        _context.Detach<MigracaoLinha>(); // chunk mais antigo não pode ser re-salvo na próxima volta
    }

    /// <summary>
    /// Derives job and plan summaries from the saved rows with synchronous database queries; the
    /// counts cover every row for the job and user, including rows added by the transfer detector.
    /// </summary>
    private void AtualizarAgregados(MigracaoImportacao job, PlanoImportacao plano)
    {
        // Valid rows for this job and user; it is a composed query, run again by each aggregate
        // below.
        var inscrito = _context.MigracaoLinhas.AsNoTracking()
            .Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.UsuarioId == job.UsuarioId && l.Situacao == "VALIDA");

        job.TotalLinhas = _context.MigracaoLinhas.Count(l =>
            l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.UsuarioId == job.UsuarioId);
        job.LinhasValidas = inscrito.Count();
        job.LinhasIgnoradas = _context.MigracaoLinhas.Count(l =>
            l.MigracaoImportacaoId == job.MigracaoImportacaoId && l.UsuarioId == job.UsuarioId && l.Situacao == "IGNORADA");

        // Rows in a transfer group are left out of income and expense totals and category stats,
        // but they still count toward the period dates.
        var validas = inscrito.Where(l => l.TransferenciaGrupo == null);
        // With no valid rows, the job's period and totals keep whatever values they had before.
        if (job.LinhasValidas > 0)
        {
            job.PeriodoInicio = inscrito.Min(l => l.Data);
            job.PeriodoFim = inscrito.Max(l => l.Data);
            job.TotalReceitas = validas.Where(l => l.Valor > 0).Sum(l => (decimal?)l.Valor) ?? 0m;
            job.TotalDespesas = Math.Abs(validas.Where(l => l.Valor < 0).Sum(l => (decimal?)l.Valor) ?? 0m);
            job.QtdReceitas = validas.Count(l => l.Valor > 0);
            job.QtdDespesas = validas.Count(l => l.Valor < 0);
        }

        // The plan's period is always overwritten with the job's, including null bounds.
        plano.Periodo = new PlanoPeriodo { Inicio = job.PeriodoInicio, Fim = job.PeriodoFim };

        // Contas: agrupamento por ContaTexto no banco
        var contasPorOcorrencia = inscrito
            .Where(l => l.ContaTexto != null && l.ContaTexto != "")
            .GroupBy(l => l.ContaTexto)
            .Select(g => new { Nome = g.Key!, Qtd = g.Count() })
            .OrderByDescending(x => x.Qtd)
            .Take(100)
            .ToList();

        // Accounts are merged case-insensitively. Existing entries are reset to 0 first, so an
        // account no longer found stays in the list with 0 occurrences.
        var mapaContas = new Dictionary<string, PlanoContaDetectada>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in plano.ContasDetectadas)
        {
            c.Ocorrencias = 0;
            mapaContas[c.Nome] = c;
        }
        foreach (var c in contasPorOcorrencia)
        {
            if (!mapaContas.TryGetValue(c.Nome, out var det))
            {
                // New accounts get type "R" when the name looks like a card and "C" otherwise;
                // existing entries keep their action and type.
                det = new PlanoContaDetectada { Nome = c.Nome, Ocorrencias = c.Qtd, Acao = "criar", TipoSugerido = ParecerCartao(c.Nome) ? "R" : "C" };
                mapaContas[c.Nome] = det;
            }
            det.Ocorrencias = c.Qtd;
        }
        plano.ContasDetectadas = mapaContas.Values.OrderByDescending(c => c.Ocorrencias).ThenBy(c => c.Nome).ToList();

        // Categorias: agrupamento por CategoriaTexto no banco
        var categoriasPorOcorrencia = (from l in validas
                                       where l.CategoriaTexto != null && l.CategoriaTexto != ""
                                       group l by l.CategoriaTexto into g
                                       select new
                                       {
                                           Nome = g.Key!,
                                           Qtd = g.Count(),
                                           Saidas = g.Count(x => x.Valor < 0),
                                           Entradas = g.Count(x => x.Valor > 0),
                                           Soma = g.Sum(x => x.Valor),
                                       })
            .OrderByDescending(x => x.Qtd)
            .Take(300)
            .ToList();

        var mapaCategorias = new Dictionary<string, PlanoCategoriaDetectada>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in plano.CategoriasDetectadas)
        {
            c.Ocorrencias = 0;
            c.SomaValores = 0m;
            mapaCategorias[c.Nome] = c;
        }
        foreach (var c in categoriasPorOcorrencia)
        {
            // Mixed-use measure: with 8 outflows and 2 inflows, 2 / 10 = 0.2 > 0.10, so both types
            // are suggested, and Tipo is "S" because outflows win ties. Max(1, …) avoids dividing
            // by zero when every value in the group is zero.
            var total = Math.Max(1, c.Saidas + c.Entradas);
            var razao = (double)Math.Min(c.Saidas, c.Entradas) / total;

            if (!mapaCategorias.TryGetValue(c.Nome, out var det))
            {
                det = new PlanoCategoriaDetectada { Nome = c.Nome, Acao = "criar" };
                mapaCategorias[c.Nome] = det;
            }
            det.Ocorrencias = c.Qtd;
            det.SomaValores = c.Soma;
            det.Tipo = c.Saidas >= c.Entradas ? "S" : "E";
            det.CriarAmbosTipos = razao > 0.10;
        }
        plano.CategoriasDetectadas = mapaCategorias.Values.OrderByDescending(c => c.Ocorrencias).ThenBy(c => c.Nome).ToList();

        // Only adds a warning; the list is not cut to 150 here.
        if (plano.CategoriasDetectadas.Count > 150)
            plano.Avisos.Add($"Encontramos {plano.CategoriasDetectadas.Count} categorias diferentes. " +
                             "Vamos criar no máximo 150 — reveja a lista e junte as parecidas.");
    }

    /// <summary>
    /// Matches by substring after normalization, so "fatura mensal" or "cartao principal" is
    /// suggested as a card account.
    /// </summary>
    private static bool ParecerCartao(string nome)
    {
        var d = MigracaoParsers.Normalizar(nome);
        return d.Contains("cartao", StringComparison.Ordinal) || d.Contains("credito", StringComparison.Ordinal)
            || d.Contains("card", StringComparison.Ordinal) || d.Contains("fatura", StringComparison.Ordinal);
    }

    /// <summary>
    /// Never returns null: null or empty gives "", and the text is trimmed before its length is
    /// checked against max.
    /// </summary>
    private static string Truncar(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        s = s.Trim();
        return s.Length <= max ? s : s[..max];
    }

    /// <summary>
    /// Stores the text of at most the first 12 cells as a JSON array; any serialization error gives
    /// null instead of stopping the import.
    /// </summary>
    private static string? SerializarRaw(PlanilhaLinha linha)
    {
        try
        {
            var nomes = linha.Celulas.Take(12).Select(c => c.Texto).ToList();
            return System.Text.Json.JsonSerializer.Serialize(nomes);
        }
        catch
        {
            return null;
        }
    }
}
