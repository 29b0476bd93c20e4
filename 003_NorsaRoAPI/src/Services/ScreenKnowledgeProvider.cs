/*
 * Loads a table of screen descriptions from an embedded JSON resource once, at construction, and
 * answers two kinds of lookup against it. SearchHelp normalizes a user's question, scores screens
 * by synonym hits and keyword overlap, and returns the best matches. When nothing scores, it falls
 * back to a plain list of screen names. BuildScreenContext turns one known screen into a block of
 * prompt text. Both read the same dictionary, which stays empty if the resource is missing or
 * fails to parse; SearchHelp then returns an empty list and BuildScreenContext returns null.
 */
using System.Text.Json;

namespace NorsaRo.API.Services;

/// <summary>
/// Base de conhecimento de telas (recurso embutido "ai-screen-knowledge.json").
/// </summary>
public class ScreenKnowledgeProvider : IScreenKnowledgeProvider
{
    // sinônimos (usuário fala diferente da tela) -> slug canônico
    private static readonly (string[] Termos, string Slug)[] _synonyms =
    {
        (new[] { "open finance", "openfinance", "conectar banco", "conexao bancaria", "sincroniz", "pluggy", "integra" }, "open-finance"),
        (new[] { "cancelar", "assinatura", "premium", "plano", "pagar", "upgrade", "comprar" }, "planos"),
        (new[] { "carne", "leao", "leão", "imposto de renda", "irpf mensal", "tributavel" }, "carne-leao"),
        (new[] { "despesa fixa", "receita fixa", "recorrente", "agendar", "agendamento", "aluguel", "mensalidade" }, "agendamentos"),
        (new[] { "transferir", "transferencia", "entre contas" }, "transferencias"),
        (new[] { "importar", "ofx", "extrato bancario", "reconcili" }, "importar-extrato"),
        (new[] { "compartilhar conta", "compartilhada", "casal", "convidar" }, "conta-compartilhada"),
        (new[] { "emprestimo", "empréstimo", "amigo", "dever", "devolver", "cobrar" }, "entre-amigos"),
        (new[] { "senha", "2fa", "verificacao", "pin", "seguranca", "dispositivo", "perfil" }, "protecao-conta"),
        (new[] { "tema", "escuro", "claro", "moeda", "notificacao", "configurac", "preferencia" }, "preferencias"),
        (new[] { "ajuste de saldo", "calibrar", "corrigir saldo" }, "ajustes"),
        (new[] { "fatura", "cartao", "cartão", "limite", "fechamento", "vencimento" }, "cartao"),
        (new[] { "orcamento", "envelope", "planejamento" }, "orcamento"),
        (new[] { "meta", "objetivo", "guardar", "economizar" }, "metas"),
        (new[] { "investiment", "aporte", "resgate", "rendimento", "cdb", "tesouro" }, "investimentos"),
        (new[] { "exportar", "exportacao", "baixar dados", "csv" }, "relatorios"),
    };

    private readonly ILogger<ScreenKnowledgeProvider> _logger;
    /// <summary>
    /// Keyed by each top-level JSON property name, compared ignoring case, and never replaced after
    /// the constructor runs.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ScreenEntry> _entries;

    public ScreenKnowledgeProvider(ILogger<ScreenKnowledgeProvider> logger)
    {
        _logger = logger;
        _entries = LoadEntries();
    }

    private sealed class ScreenEntry
    {
        public string Nome { get; set; } = "";
        public string Resumo { get; set; } = "";
        public List<string> Acoes { get; set; } = new();
    }

    /// <summary>
    /// Takes the first manifest resource whose name ends with the file name, so the assembly's
    /// namespace prefix does not matter. Any exception is logged and the entries read so far are
    /// returned, so a malformed file gives a partial or empty table instead of failing
    /// construction.
    /// </summary>
    private Dictionary<string, ScreenEntry> LoadEntries()
    {
        var dict = new Dictionary<string, ScreenEntry>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var asm = typeof(ScreenKnowledgeProvider).Assembly;
            var name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("ai-screen-knowledge.json", StringComparison.OrdinalIgnoreCase));
            if (name == null)
            {
                _logger.LogWarning("[SCREEN_KNOWLEDGE] Recurso ai-screen-knowledge.json não encontrado no assembly.");
                return dict;
            }

            using var stream = asm.GetManifestResourceStream(name);
            if (stream == null) return dict;

            using var doc = JsonDocument.Parse(stream);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Name.StartsWith("_")) continue; // chaves de metadado
                if (prop.Value.ValueKind != JsonValueKind.Object) continue;

                var entry = new ScreenEntry();
                // Missing fields keep their empty defaults and a JSON null becomes "". A
                // non-string value makes GetString throw, which ends loading with only the earlier
                // entries kept.
                if (prop.Value.TryGetProperty("nome", out var n)) entry.Nome = n.GetString() ?? "";
                if (prop.Value.TryGetProperty("resumo", out var r)) entry.Resumo = r.GetString() ?? "";
                if (prop.Value.TryGetProperty("acoes", out var a) && a.ValueKind == JsonValueKind.Array)
                    foreach (var act in a.EnumerateArray())
                    {
                        var s = act.GetString();
                        if (s != null) entry.Acoes.Add(s);
                    }
                // If two keys differ only by case, the later one overwrites the earlier under the
                // case-insensitive comparer.
                dict[prop.Name] = entry;
            }

            _logger.LogInformation("[SCREEN_KNOWLEDGE] {Count} telas carregadas.", dict.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[SCREEN_KNOWLEDGE] Falha ao carregar base de conhecimento de telas.");
        }
        return dict;
    }

    /// <summary>
    /// Lowercases, then folds only the listed accented letters, so "Cartão" becomes "cartao" while
    /// letters such as "à" stay as they are. Null becomes "".
    /// </summary>
    private static string Norm(string s) =>
        (s ?? "").ToLowerInvariant()
            .Replace("á", "a").Replace("ã", "a").Replace("â", "a").Replace("é", "e").Replace("ê", "e")
            .Replace("í", "i").Replace("ó", "o").Replace("ô", "o").Replace("õ", "o").Replace("ú", "u").Replace("ç", "c");

    /// <summary>Busca lexical com sinônimos. Sem match claro devolve as telas principais.</summary>
    public IReadOnlyList<HelpTopicResult> SearchHelp(string query, int max = 3, bool includeUrl = true)
    {
        var q = Norm(query ?? "").Trim();
        if (_entries.Count == 0) return new List<HelpTopicResult>();

        var scores = new Dictionary<string, int>();
        void Add(string slug, int pts)
        {
            scores[slug] = (scores.TryGetValue(slug, out var cur) ? cur : 0) + pts;
        }

        if (q.Length > 0)
        {
            // Matching is by substring, so "sincroniz" also hits "sincronizar". The break adds 5
            // at most once per group. For example, "como pagar a fatura do cartão?" gives planos
            // +5 via "pagar" and cartao +5 via "fatura".
            foreach (var (termos, slug) in _synonyms)
                foreach (var t in termos)
                    if (q.Contains(Norm(t))) { Add(slug, 5); break; }

            // Only distinct tokens of four or more characters count, which drops short words like
            // "a" or "do". Each token adds 1 to every screen whose key, name, summary or actions
            // contain it.
            var tokens = q.Split(new[] { ' ', ',', '.', '?', '!', ';', ':' }, StringSplitOptions.RemoveEmptyEntries)
                          .Where(t => t.Length >= 4).Distinct().ToArray();
            foreach (var kv in _entries)
            {
                var hay = Norm(kv.Key + " " + kv.Value.Nome + " " + kv.Value.Resumo + " " + string.Join(" ", kv.Value.Acoes));
                foreach (var tk in tokens)
                    if (hay.Contains(tk)) Add(kv.Key, 1);
            }
        }

        // The manual link is built only when includeUrl is true. The returned Acoes is the same
        // list object held in the table.
        HelpTopicResult Mk(string slug, ScreenEntry e) => new()
        {
            Slug = slug,
            Nome = e.Nome,
            Resumo = e.Resumo,
            Acoes = e.Acoes,
            ManualUrl = includeUrl ? $"https://finance-help.example/ajuda/{slug}" : null
        };

        // Take(max) runs before the existence check, so a slot taken by a slug absent from the
        // table is dropped rather than refilled, and fewer than max results can come back.
        var top = scores.Where(s => s.Value > 0).OrderByDescending(s => s.Value).Take(max)
            .Where(s => _entries.ContainsKey(s.Key))
            .Select(s => Mk(s.Key, _entries[s.Key]))
            .ToList();

        // A blank query or zero scores leads here, returning up to 24 entries in dictionary order
        // with summary and actions left empty.
        if (top.Count > 0) return top;

        // nenhum match (ou pergunta vaga) — principais telas para a IA navegar
        return _entries.Take(24).Select(kv => new HelpTopicResult
        {
            Slug = kv.Key,
            Nome = kv.Value.Nome,
            Resumo = "",
            Acoes = new List<string>(),
            ManualUrl = includeUrl ? $"https://finance-help.example/ajuda/{kv.Key}" : null
        }).ToList();
    }

    /// <summary>
    /// Returns null for a blank slug or one not in the table. The lookup trims the slug and ignores
    /// case. The manual line is added only when isMobile is false.
    /// </summary>
    public string? BuildScreenContext(string? screenSlug, string? screenPath = null, bool isMobile = false)
    {
        if (string.IsNullOrWhiteSpace(screenSlug)) return null;
        if (!_entries.TryGetValue(screenSlug.Trim(), out var e)) return null;

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("TELA ATUAL DO USUÁRIO (use para responder \"como faço isso aqui\" e contextualizar):");
        sb.Append("- Tela: ").AppendLine(e.Nome);
        if (!string.IsNullOrWhiteSpace(e.Resumo)) sb.Append("- O que é: ").AppendLine(e.Resumo);
        if (e.Acoes.Count > 0) sb.Append("- Ações disponíveis aqui: ").AppendLine(string.Join("; ", e.Acoes));
        if (!isMobile && !string.IsNullOrWhiteSpace(screenSlug))
            sb.Append("- Manual desta tela: https://finance-help.example/ajuda/").AppendLine(screenSlug.Trim());
        sb.AppendLine("Quando a pergunta for vaga (\"como funciona isso?\", \"o que faço aqui?\"), assuma que se refere a esta tela.");
        return sb.ToString();
    }
}
