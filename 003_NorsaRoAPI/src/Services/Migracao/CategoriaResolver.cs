using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao
{
    /// <summary>
    /// Resolve, em lote, as categorias/subcategorias de um conjunto de lançamentos
    /// legados (um batch), reduzindo a N+1 de 4+ consultas por lançamento para poucas
    /// consultas por batch. Em caso de movimentação com subcategoria, casa por texto
    /// com as subcategorias já existentes da categoria resolvida.
    /// Se não achar o par, abandona a subcategoria.
    /// </summary>
    public sealed class CategoriaResolver : ICategoriaResolver
    {
        /// <summary>Similaridade mínima (Levenshtein) para consolidar com categoria já existente.</summary>
        private const double LimiarSimilaridade = 0.9;

        /// <summary>
        /// Teto de categorias NOVAS criadas por importação: o que excede esse limite
        /// não é criado e fica marcado com origem "limite".
        /// </summary>
        public const int MaxCategoriasNovas = 150;

        private readonly AlvaVanContext _context;

        public CategoriaResolver(AlvaVanContext context)
        {
            _context = context;
        }

        public async Task<Dictionary<string, ResolucaoCategoria>> ResolverAsync(
            short usuarioId, IEnumerable<PlanoCategoriaDetectada> detectadas,
            PerfilImportacao? perfil = null, CancellationToken ct = default)
        {
            var lista = detectadas?.ToList() ?? new List<PlanoCategoriaDetectada>();
            var resultado = new Dictionary<string, ResolucaoCategoria>(StringComparer.Ordinal);
            // A null or empty input returns an empty map without querying the database.
            if (lista.Count == 0) return resultado;

            // -- Carrega o estado necessário para a resolução (1 consulta por tabela) --
            var categorias = await _context.Categoria.AsNoTracking()
                .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted)
                .Select(c => new { c.CategoriaId, c.CategoriaDes, c.CategoriaTipo })
                .ToListAsync(ct);

            var subs = await _context.Subcategoria.AsNoTracking()
                .Where(s => s.UsuarioId == usuarioId && !s.IsDeleted)
                .Select(s => new { s.CategoriaId, s.SubcategoriaId, s.SubcategoriaDes })
                .ToListAsync(ct);

            var catMap = categorias
                .GroupBy(c => MigracaoParsers.Normalizar(c.CategoriaDes) + "|" + (c.CategoriaTipo ?? "").Trim().ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            var basesList = await _context.CategoriaBases.AsNoTracking()
                .Select(c => new { c.CategoriaBaseDes, c.CategoriaBaseTipo })
                .ToListAsync(ct);

            var basesMap = basesList
                .GroupBy(c => MigracaoParsers.Normalizar(c.CategoriaBaseDes) + "|" + (c.CategoriaBaseTipo ?? "").Trim().ToUpperInvariant())
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            var mapaManual = perfil?.MapaCategorias ?? new Dictionary<string, string>();

            int novas = 0;

            foreach (var d in lista)
            {
                // A missing type or any value other than "E" is treated as "S".
                var tipo = (d.Tipo ?? "S").Trim().ToUpperInvariant() == "E" ? "E" : "S";
                var chave = ICategoriaResolver.Chave(d.Nome, d.Subcategoria, tipo);
                // Entries sharing name, subcategory and type resolve once, and the first
                // occurrence's action and ids win.
                if (resultado.ContainsKey(chave)) continue;

                var r = new ResolucaoCategoria { NomeLegado = d.Nome, SubcategoriaLegada = d.Subcategoria, Tipo = tipo };

                // 1) Decisão explícita do usuário (relatório de plano de categorias)
                if (d.Acao == "vincular" && d.CategoriaId.HasValue
                    && categorias.Any(c => c.CategoriaId == d.CategoriaId.Value))
                {
                    r.CategoriaId = d.CategoriaId.Value;
                    // A linked subcategory is kept only when it belongs to the chosen category;
                    // otherwise the category is kept without it.
                    r.SubcategoriaId = d.SubcategoriaId.HasValue
                        && subs.Any(s => s.CategoriaId == d.CategoriaId.Value && s.SubcategoriaId == d.SubcategoriaId.Value)
                        ? d.SubcategoriaId
                        : null;
                    r.Origem = "usuario";
                    resultado[chave] = r;
                    continue;
                }
                if (d.Acao == "ignorar")
                {
                    // sem categoria, sem duplicar
                    r.Origem = "ignorar";
                    resultado[chave] = r;
                    continue;
                }

                // 2) Mapeamento salvo no perfil (decisão anterior consolidada)
                string nomeAlvo = d.Nome;
                // The lookup uses the normalised legacy name, and a blank saved value counts as no
                // mapping.
                if (mapaManual.TryGetValue(MigracaoParsers.Normalizar(d.Nome), out var manual) && !string.IsNullOrWhiteSpace(manual))
                {
                    nomeAlvo = manual;
                    r.Origem = "perfil";
                }

                // 3) Igualdade exata com uma categoria já existente
                var chaveAlvo = MigracaoParsers.Normalizar(nomeAlvo) + "|" + tipo;
                if (catMap.TryGetValue(chaveAlvo, out var ex))
                {
                    r.CategoriaId = ex.CategoriaId;
                    // Only a still-default origin becomes "exato", so a match reached through the
                    // profile map keeps "perfil".
                    if (r.Origem == "nova") r.Origem = "exato";
                    r.SubcategoriaId = ResolverSub(subs, ex.CategoriaId, d.Subcategoria);
                    resultado[chave] = r;
                    continue;
                }

                // 4) Existe na base padrão → criada para o usuário (limitado por MaxCategoriasNovas)
                if (basesMap.ContainsKey(chaveAlvo))
                {
                    r.Origem = "base";
                    r.PrecisaCriar = true;
                    // The counter is shared by base-list and brand-new categories and keeps rising
                    // past the cap, so every entry after the 150th of either kind is marked
                    // "limite" and not created.
                    if (++novas > MaxCategoriasNovas)
                    {
                        r.PrecisaCriar = false;
                        r.Origem = "limite";
                    }
                    resultado[chave] = r;
                    continue;
                }

                // 5) Similaridade alta → consolida com a existente mais parecida
                var (melhor, sim) = MaisParecida(catMap.Keys, chaveAlvo);
                // With no candidate passing the pre-filter, melhor is empty and sim is 0, so this
                // step is skipped.
                if (sim >= LimiarSimilaridade && catMap.TryGetValue(melhor, out var parecida))
                {
                    r.CategoriaId = parecida.CategoriaId;
                    r.Origem = "similar";
                    r.SugestaoConsolidacao = parecida.CategoriaDes?.Trim();
                    r.SubcategoriaId = ResolverSub(subs, parecida.CategoriaId, d.Subcategoria);
                    resultado[chave] = r;
                    continue;
                }

                // 6) Nova categoria → marcada para criação (limitado por MaxCategoriasNovas)
                r.PrecisaCriar = true;
                if (++novas > MaxCategoriasNovas)
                {
                    r.PrecisaCriar = false;
                    r.Origem = "limite";
                }
                resultado[chave] = r;
            }

            return resultado;
        }

        /// <summary>Resolve a subcategoria apenas quando o nome casar por texto sob a categoria.</summary>
        private static short? ResolverSub(
            IEnumerable<dynamic> subs, short categoriaId, string? subcategoriaTexto)
        {
            if (string.IsNullOrWhiteSpace(subcategoriaTexto)) return null;
            var nome = MigracaoParsers.Normalizar(subcategoriaTexto);
            foreach (var s in subs)
                if ((short)s.CategoriaId == categoriaId && MigracaoParsers.Normalizar((string)s.SubcategoriaDes) == nome)
                    return (short)s.SubcategoriaId;
            return null;
        }

        private static (string melhor, double sim) MaisParecida(IEnumerable<string> candidatos, string alvo)
        {
            string melhor = string.Empty;
            double melhorSim = 0;
            foreach (var c in candidatos)
            {
                // Pré-filtro: similaridades altas exigem mesma extremidade (sufixo),
                // evitando comparações O(n*m) de Levenshtein desnecessárias.
                if (c.Length < 2 || alvo.Length < 2 || c[c.Length - 1] != alvo[alvo.Length - 1])
                    continue;

                var sim = Similaridade(c, alvo);
                if (sim > melhorSim) { melhor = c; melhorSim = sim; }
            }
            return (melhor, melhorSim);
        }

        private static double Similaridade(string a, string b)
        {
            if (a == b) return 1.0;
            if (a.Length == 0 || b.Length == 0) return 0.0;
            var dist = Levenshtein(a, b);
            // For example, "mercado|S" against "mercados|S" has distance 1 over length 10, giving
            // 0.9, which just reaches the threshold.
            return 1.0 - (double)dist / Math.Max(a.Length, b.Length);
        }

        private static int Levenshtein(string a, string b)
        {
            var v0 = new int[b.Length + 1];
            var v1 = new int[b.Length + 1];
            // Row 0 is the cost of building each prefix of b from an empty string.
            for (int i = 0; i <= b.Length; i++) v0[i] = i;
            for (int i = 1; i <= a.Length; i++)
            {
                v1[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int custo = a[i - 1] == b[j - 1] ? 0 : 1;
                    v1[j] = Math.Min(Math.Min(v1[j - 1] + 1, v0[j] + 1), v0[j - 1] + custo);
                }
                // Swapping the rows leaves the latest row in v0, which is why the result is read
                // from v0; an empty a returns b.Length.
                var tmp = v0; v0 = v1; v1 = tmp;
            }
            return v0[b.Length];
        }
    }
}
