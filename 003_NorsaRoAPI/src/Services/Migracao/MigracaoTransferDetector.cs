using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using System.Text.RegularExpressions;

namespace NorsaRo.API.Services.Migracao;

/// <summary>
/// Detector de transferências recíprocas.
///
/// Etapas:
///
///   1. <b>Casamento declarado</b>: para cada linha com conta destino informada,
///      procura a contraparte na conta destino (valor com sinal oposto
///      ±0,01, data dentro da janela, destino da outra vazio ou igual a esta conta).
///   2. <b>Casamento espelhado</b>: linhas de mesmo valor absoluto e sinais
///      opostos em contas diferentes, pontuadas de 0..100.
///      Score &lt; 70 NÃO casa automaticamente.
///   3. <b>Marcas</b>: cada par vira <c>transferencia_grupo</c> N. Trackeia
///      linhas casadas pra evitar casar duas vezes.
///   4. <b>Perna única sintetizada</b>: linha com destino informado cuja
///      contraparte não foi encontrada gera linha nova com
///      <c>sintetizada=true</c>.
///
/// Modo de operação:
///   - Bypass total se <c>plano.Transferencias.Detectar=false</c>.
///   - Janela de ±<c>plano.Transferencias.JanelaDias</c> dias (clamp [0, 10]).
/// </summary>
public sealed class MigracaoTransferDetector : IMigracaoTransferDetector
{
    // Palavras-chave que aumentam score.
    private static readonly Regex RxTransferencia = new(
        @"(?i)\b(transf|transferencia|transferência|pix|ted|doc|envio|enviado|recebido|resgate|aplicacao|aplicação|deposito|depósito)\b",
        RegexOptions.Compiled);

    // Pontuação mínima pra casar automaticamente.
    private const int PontuacaoMinima = 70;

    private const int TamanhoChunk = 500;

    // Tolerância de valor com sinal oposto, em R$ (0.01 = 1 centavo).
    private const decimal Tolerancia = 0.01m;

    private readonly AlvaVanContext _context;
    private readonly ILogger<MigracaoTransferDetector> _logger;

    public MigracaoTransferDetector(AlvaVanContext context, ILogger<MigracaoTransferDetector> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<TransferenciaDeteccaoResultado> DetectarAsync(
        MigracaoImportacao job,
        PlanoImportacao plano,
        CancellationToken ct = default)
    {
        if (plano.Transferencias == null)
            plano.Transferencias = new PlanoTransferencias();
        // Counters are reset before the bypass check so a plan reused across runs never reports
        // stale totals when detection is off.
        plano.Transferencias.ParesDetectados = 0;
        plano.Transferencias.PernasSintetizadas = 0;

        // Bypass total — Detectar=false não toca em marcas de transferência.
        if (!plano.Transferencias.Detectar)
        {
            _logger.LogInformation(
                "[MIGRACAO] Job {Job}: detecção de transferências desativada (Detectar=false).",
                job.MigracaoImportacaoId);
            return new TransferenciaDeteccaoResultado(0, 0);
        }

        // Negative windows become 0 (same day only) and anything above 10 is capped; e.g.
        // JanelaDias = 15 gives ±10 days.
        var janela = Math.Clamp(plano.Transferencias.JanelaDias, 0, 10);

        // Carrega todas as linhas VALIDAS do job de uma vez.
        var linhas = await _context.MigracaoLinhas
            .AsNoTracking()
            .Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId
                     && l.UsuarioId == job.UsuarioId
                     && l.Situacao == "VALIDA"
                     && l.Data != null
                     && l.Valor != 0)
            .OrderBy(l => l.MigracaoLinhaId)
            .Select(l => new
            {
                l.MigracaoLinhaId,
                l.Data,
                l.Valor,
                l.ContaTexto,
                l.ContaDestinoTexto,
                l.Descricao,
                l.CategoriaTexto
            })
            .ToListAsync(ct);

        if (linhas.Count == 0)
            return new TransferenciaDeteccaoResultado(0, 0);

        // Conta is normalized for comparison while ContaOriginal keeps the trimmed spreadsheet
        // text, which is what gets written as the counterpart account.
        var candidatas = linhas.Select(l => new Candidata
        {
            Id = l.MigracaoLinhaId,
            Data = l.Data!.Value,
            Valor = l.Valor,
            ContaOriginal = (l.ContaTexto ?? string.Empty).Trim(),
            Conta = MigracaoParsers.Normalizar(l.ContaTexto),
            DestinoOriginal = l.ContaDestinoTexto?.Trim(),
            Destino = string.IsNullOrWhiteSpace(l.ContaDestinoTexto)
                ? null
                : MigracaoParsers.Normalizar(l.ContaDestinoTexto),
            Descricao = l.Descricao ?? string.Empty,
            Categoria = l.CategoriaTexto
        }).ToList();

        var grupoCounter = 0;
        var marcas = new Dictionary<long, (int Grupo, string Papel, string? Espelho)>();
        var pernasSintetizar = new List<(Candidata Origem, int GrupoId)>();

        // 1. Faz casamento por contraparte declarada (destino preenchido).
        grupoCounter = CasarDeclaradas(candidatas, janela, grupoCounter, marcas, pernasSintetizar);

        // 2. Casamento entre linhas restantes, dentro da janela, valores opostos
        //    (espelhamento puro). Cobre transferências sem "destino" na
        //    planilha mas identificáveis pelo par invertido. Ex.: dois
        //    lançamentos no mesmo dia, mesmo valor absoluto, sinais opostos,
        //    em contas diferentes — quase certamente uma transferência real.
        grupoCounter = CasarEspelhadas(candidatas, janela, grupoCounter, marcas);

        // When no group was created there are no marks and no legs, so the database is not
        // touched; ParesDetectados and PernasSintetizadas stay at the zero set above.
        if (grupoCounter == 0)
            return new TransferenciaDeteccaoResultado(0, 0);

        // 3. Aplica marcas (grupo, papel, espelho) nas linhas originais que casaram.
        await GravarMarcasAsync(job, marcas, ct);

        // 4. Gera pernas sintetizadas pra linhas com destino declarado mas
        //    sem contraparte casada.
        var pernasSintetizadas = await GravarSintetizadasAsync(job, pernasSintetizar, ct);

        plano.Transferencias.ParesDetectados = grupoCounter;
        plano.Transferencias.PernasSintetizadas = pernasSintetizadas;
        _logger.LogInformation(
            "[MIGRACAO] Job {Job}: {Pares} transferência(s) detectada(s), {Sint} perna(s) gerada(s)",
            job.MigracaoImportacaoId, grupoCounter, pernasSintetizadas);

        return new TransferenciaDeteccaoResultado(grupoCounter, pernasSintetizadas);
    }

    /// <summary>
    /// Casamento guiado pelo que o arquivo declarou (Destino preenchido).
    /// Mutuamente exclusivo: cada linha participa de no máximo UM par.
    ///
    /// A busca é feita num índice hash (conta normalizada → linhas daquela
    /// conta) e fica com a primeira candidata não usada de sinal oposto,
    /// valor igual (±<see cref="Tolerancia"/>), dentro da janela e cujo
    /// destino seja vazio ou igual à conta da origem. Sem contraparte, a
    /// origem entra na lista de pernas a sintetizar.
    /// </summary>
    private static int CasarDeclaradas(
        List<Candidata> linhas,
        int janela,
        int grupo,
        Dictionary<long, (int Grupo, string Papel, string? Espelho)> marcas,
        List<(Candidata Origem, int GrupoId)> sintetizar)
    {
        // Índice (Conta normalizada → candidatas com aquela conta).
        // Lookup O(1) em vez de varrer a lista inteira por linha.
        var porDestino = linhas
            .Where(l => l.Conta.Length > 0)
            .GroupBy(l => l.Conta)
            .ToDictionary(g => g.Key, g => g.ToList());

        foreach (var origem in linhas.Where(l => !string.IsNullOrEmpty(l.Destino)))
        {
            // A line whose destination normalizes to its own account cannot be a transfer, so it
            // gets no group and no synthesized leg.
            if (origem.Usada || origem.Destino == origem.Conta)
            {
                continue; // já casada ou destino inválido (mesma conta) — ignora
            }

            Candidata? melhor = null;
            if (porDestino.TryGetValue(origem.Destino!, out var candidatasDaConta))
            {
                // FirstOrDefault takes the earliest-loaded row (by MigracaoLinhaId order) that
                // qualifies, not the closest date; the destination check rejects a row that
                // declares a third account.
                melhor = candidatasDaConta.FirstOrDefault(v =>
                    !v.Usada
                    && v.Id != origem.Id
                    && Math.Sign(v.Valor) != Math.Sign(origem.Valor)
                    && Math.Abs(Math.Abs(v.Valor) - Math.Abs(origem.Valor)) <= Tolerancia
                    && Math.Abs((v.Data - origem.Data).Days) <= janela
                    && (v.Destino == null || v.Destino == origem.Conta));
            }

            // The group number is consumed whether or not a counterpart is found, so every
            // declared origin gets its own group, including those that will only be paired with a
            // synthesized leg.
            grupo++;
            if (melhor != null)
            {
                melhor.Usada = true;
                origem.Usada = true;
                Marcar(marcas, origem, melhor, grupo);
            }
            else
            {
                // Marking the origin as used keeps the mirrored pass from pairing it later, which
                // would give one row two groups.
                origem.Usada = true;
                // Perna única sintetizada = contraparte que o arquivo
                // declarou sem trazer.
                marcas[origem.Id] = (grupo, Papel(origem.Valor), origem.DestinoOriginal);
                sintetizar.Add((origem, grupo));
            }
        }

        return grupo;
    }

    /// <summary>
    /// Segundo passo: linhas ainda não casadas com valor absoluto idêntico em
    /// sinais opostos, em contas diferentes, dentro da janela. Pontua via
    /// <see cref="Pontuar"/> e exige score &gt;= <see cref="PontuacaoMinima"/>
    /// para casar, ficando com o maior score.
    ///
    /// Índice hash por valor absoluto em centavos agrupa candidatas com valor
    /// idêntico. Por bucket, ordena ascendente por data e varre forward só
    /// enquanto (u.Data - origem.Data).Days &lt;= janela; o filtro fino
    /// <c>Math.Abs(|u.Valor| - |origem.Valor|) &lt;= Tolerancia</c> é aplicado
    /// dentro do bucket.
    /// </summary>
    private static int CasarEspelhadas(
        List<Candidata> linhas,
        int janela,
        int grupo,
        Dictionary<long, (int Grupo, string Papel, string? Espelho)> marcas)
    {
        // Bucket por valor absoluto em centavos (long chave).
        var porValor = new Dictionary<long, List<Candidata>>();
        foreach (var l in linhas)
        {
            // Rows without an account cannot be told apart from their mirror by account, so they
            // are left out of the mirrored pass.
            if (l.Usada || l.Conta.Length == 0) continue;
            // Key in cents, rounded away from zero: 10.005 and -10.005 both map to 1001, so
            // opposite signs of the same amount share a bucket.
            var chaveCentavos = (long)Math.Round(
                Math.Abs(l.Valor) * 100m,
                MidpointRounding.AwayFromZero);
            if (!porValor.TryGetValue(chaveCentavos, out var bucket))
            {
                bucket = new List<Candidata>();
                porValor[chaveCentavos] = bucket;
            }
            bucket.Add(l);
        }

        foreach (var bucket in porValor.Values)
        {
            if (bucket.Count < 2) continue;
            // Sorting by date lets the inner loop stop at the first row beyond the window; rows
            // earlier than the origin were already visited as origins themselves.
            bucket.Sort((a, b) => a.Data.CompareTo(b.Data));
            for (var k = 0; k < bucket.Count; k++)
            {
                var origem = bucket[k];
                if (origem.Usada) continue;
                Candidata? melhor = null;
                var melhorScore = 0;
                for (var m = k + 1; m < bucket.Count; m++)
                {
                    var u = bucket[m];
                    // Break instead of continue is valid only because the bucket is sorted
                    // ascending by date.
                    if ((u.Data - origem.Data).Days > janela) break;
                    if (u.Usada) continue;
                    if (u.Conta == origem.Conta) continue;
                    if (Math.Sign(u.Valor) == Math.Sign(origem.Valor)) continue;
                    // O arredondamento da chave pode juntar valores distintos;
                    // o filtro fino é o principal.
                    if (Math.Abs(Math.Abs(u.Valor) - Math.Abs(origem.Valor)) > Tolerancia) continue;
                    var score = Pontuar(origem, u);
                    // Strictly greater keeps the earliest candidate among equal scores.
                    if (score >= PontuacaoMinima && score > melhorScore)
                    {
                        melhor = u;
                        melhorScore = score;
                    }
                }
                if (melhor != null)
                {
                    origem.Usada = true;
                    melhor.Usada = true;
                    grupo++;
                    Marcar(marcas, origem, melhor, grupo);
                }
            }
        }
        return grupo;
    }

    /// <summary>
    /// Heurística 0..100.
    ///
    ///   +25  valor idêntico absoluto (já garantido pelo casamento)
    ///   +25  mesma data (delta = 0 dias); +18 data ±1 dia; +10 demais
    ///   +25  palavra-chave de transferência nas duas linhas; +12 em só uma
    ///   +15  categoria contém "transfer" em alguma das duas
    ///   +10  conta-texto de uma aparece no texto normalizado da outra
    /// </summary>
    private static int Pontuar(Candidata a, Candidata b)
    {
        // The base 25 relies on callers passing only pairs within Tolerancia; together with the
        // date points every pair starts at 35 to 50, so keywords, category or account mentions are
        // needed to reach 70.
        var score = 25; // valor exato garantido pelo casamento

        // TimeSpan.Days truncates, so times within a day do not change the delta; only the
        // absolute value is used.
        var deltaDias = (a.Data - b.Data).Days;
        score += Math.Abs(deltaDias) switch
        {
            0 => 25,
            1 => 18,
            _ => 10
        };

        var keyA = $"{a.Descricao} {a.Categoria}";
        var keyB = $"{b.Descricao} {b.Categoria}";

        var matchA = RxTransferencia.IsMatch(keyA);
        var matchB = RxTransferencia.IsMatch(keyB);
        if (matchA && matchB)
        {
            score += 25;
        }
        else if (matchA || matchB)
        {
            score += 12;
        }

        // Categoria "transferência" / "transfer" em alguma das duas.
        var catA = MigracaoParsers.Normalizar(a.Categoria);
        var catB = MigracaoParsers.Normalizar(b.Categoria);
        // Categories are normalized first, so "Transferência" and "transfer" both contain
        // "transfer".
        if (catA.Contains("transfer", StringComparison.Ordinal) ||
            catB.Contains("transfer", StringComparison.Ordinal))
        {
            score += 15;
        }

        // Conta-texto da outra no texto da própria descrição.
        if (a.Conta.Length >= 4 &&
            MigracaoParsers.Normalizar(keyB).Contains(a.Conta, StringComparison.Ordinal))
        {
            score += 10;
        }
        else if (b.Conta.Length >= 4 &&
                 MigracaoParsers.Normalizar(keyA).Contains(b.Conta, StringComparison.Ordinal))
        {
            score += 10;
        }

        // The maximum possible is 25+25+25+15+10 = 100, so the cap only guards later additions to
        // the sum.
        return Math.Min(score, 100);
    }

    private static void Marcar(
        Dictionary<long, (int Grupo, string Papel, string? Espelho)> marcas,
        Candidata x,
        Candidata y,
        int grupo)
    {
        // Each side records the other's original account text as its mirror.
        marcas[x.Id] = (grupo, Papel(x.Valor), y.ContaOriginal);
        marcas[y.Id] = (grupo, Papel(y.Valor), x.ContaOriginal);
    }

    /// <summary>
    /// Negative amounts are exits ("S"), positive are entries ("E"); zero never arrives since the
    /// query excludes it.
    /// </summary>
    private static string Papel(decimal valor) => valor < 0 ? "S" : "E";

    /// <summary>
    /// Aplica as marcas (transferencia_grupo, transferencia_papel,
    /// conta espelho em ContaDestinoTexto) nas linhas do job, em chunks de
    /// <see cref="TamanhoChunk"/> ids.
    /// </summary>
    private async Task GravarMarcasAsync(
        MigracaoImportacao job,
        Dictionary<long, (int Grupo, string Papel, string? Espelho)> marcas,
        CancellationToken ct)
    {
        // Chunking bounds the size of the IN list sent for the id filter.
        foreach (var chunk in marcas.Keys.Chunk(TamanhoChunk))
        {
            var linhasChunk = await _context.MigracaoLinhas
                .Where(l => l.MigracaoImportacaoId == job.MigracaoImportacaoId &&
                            l.UsuarioId == job.UsuarioId &&
                            chunk.Contains(l.MigracaoLinhaId))
                .ToListAsync(ct);

            foreach (var linha in linhasChunk)
            {
                // Every loaded id came from marcas.Keys, so the indexer cannot miss.
                var marca = marcas[linha.MigracaoLinhaId];
                linha.TransferenciaGrupo = marca.Grupo;
                linha.TransferenciaPapel = marca.Papel;
                linha.ContaDestinoTexto = marca.Espelho ?? linha.ContaDestinoTexto;
            }

            await _context.SaveChangesAsync(ct);
            // Detaching after each save keeps the change tracker from growing across chunks.
            _context.Detach<MigracaoLinha>();
        }
    }

    /// <summary>
    /// Insere as pernas sintetizadas em chunks de <see cref="TamanhoChunk"/>.
    /// DbContext.AutoDetectChangesEnabled fica desabilitado durante o bloco;
    /// o estado anterior é restaurado via try/finally.
    /// </summary>
    private async Task<int> GravarSintetizadasAsync(
        MigracaoImportacao job,
        List<(Candidata Origem, int GrupoId)> sintetizar,
        CancellationToken ct)
    {
        if (sintetizar.Count == 0) return 0;
        var autoDetect = _context.ChangeTracker.AutoDetectChangesEnabled;
        // With automatic detection off, AddRange still tracks the new entities as Added, so
        // SaveChanges inserts them without scanning the tracker.
        _context.ChangeTracker.AutoDetectChangesEnabled = false;
        try
        {
            var total = 0;
            foreach (var chunk in sintetizar.Chunk(TamanhoChunk))
            {
                var novas = chunk.Select(x => new MigracaoLinha
                {
                    MigracaoImportacaoId = job.MigracaoImportacaoId,
                    UsuarioId = job.UsuarioId,
                    AbaOrigem = x.Origem.DestinoOriginal,
                    LinhaOrigem = 0, // sem origem física — perna sintética
                    Data = x.Origem.Data,
                    Descricao = Truncar(x.Origem.Descricao, TamanhoChunk),
                    Valor = -x.Origem.Valor, // espelha o sinal pra criar transferência
                    ContaTexto = Truncar(x.Origem.DestinoOriginal, 200),
                    ContaDestinoTexto = Truncar(x.Origem.ContaOriginal, 200),
                    CategoriaTexto = null,
                    SubcategoriaTexto = null,
                    TransferenciaGrupo = x.GrupoId,
                    TransferenciaPapel = Papel(-x.Origem.Valor),
                    Sintetizada = true,
                    Situacao = "VALIDA",
                    Motivo = "Perna gerada: o arquivo declarou a transferência, mas não trouxe o outro lado"
                }).ToList();

                _context.MigracaoLinhas.AddRange(novas);
                await _context.SaveChangesAsync(ct);
                _context.Detach<MigracaoLinha>();
                total += novas.Count;
            }
            return total;
        }
        finally
        {
            _context.ChangeTracker.AutoDetectChangesEnabled = autoDetect;
        }
    }

    private static string? Truncar(string? s, int max)
    {
        // Empty or null input becomes null rather than an empty string.
        if (string.IsNullOrEmpty(s)) return null;
        s = s.Trim();
        return s.Length > max ? s[..max] : s;
    }

    private sealed class Candidata
    {
        public long Id;
        public DateTime Data;
        public decimal Valor;
        public string Conta = string.Empty;
        public string ContaOriginal = string.Empty;
        public string? Destino;
        public string? DestinoOriginal;
        public string Descricao = string.Empty;
        public string? Categoria;
        public bool Usada;
    }
}
