/*
 * Turns imported Open Finance transactions that are still PENDING into Movimentacao ledger
 * entries, choosing a category for each and learning from that choice. AutoConfirmAllPendingAsync
 * first fills in missing Pluggy-category mappings. For each pending transaction it then asks
 * GetSuggestionsForTransaction for candidates: merchant profile by CNPJ, description rules, and a
 * Pluggy category mapping or hierarchy match. It keeps the best candidate whose direction matches,
 * or falls back to an "Outros" category. It builds the entry with
 * BuildMovimentacaoFromPluggyAsync, records a description rule, a category mapping and a merchant
 * default, marks the transaction ACCEPTED and saves. Because each transaction is saved before the
 * next, rules and mappings learned early in a run feed the suggestions for later transactions in
 * the same run.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

/// <summary>
/// Service for automatic categorization of Pluggy imported transactions (Open Finance).
/// Uses a 3-tier suggestion + auto-confirm pipeline:
/// 1. MerchantProfile lookup (CNPJ → existing profile)
/// 2. Smart categorization rules (CategorizacaoRegra — exact, keyword, merchant)
/// 3. Pluggy-to-user category mapping (PluggyCategoryMapping)
/// </summary>
public class PluggyAutoConfirmService
{
    /// <summary>
    /// Shared EF Core context. The learning helpers only add or edit tracked entities on it.
    /// SaveChangesAsync is called only by AutoConfirmAllPendingAsync,
    /// GetOrCreateFallbackCategoryAsync and AutoCreateCategoryMappingsInternalAsync.
    /// </summary>
    private readonly AlvaVanContext _context;
    private readonly ILogger<PluggyAutoConfirmService> _logger;
    /// <summary>
    /// Resolves the value stored in MovimentacaoFaturaMesano on each built entry, from the user,
    /// the account and the transaction date.
    /// </summary>
    private readonly IFaturaEscritaGuard _faturaGuard;

    public PluggyAutoConfirmService(AlvaVanContext context, ILogger<PluggyAutoConfirmService> logger, IFaturaEscritaGuard faturaGuard)
    {
        _context = context;
        _logger = logger;
        _faturaGuard = faturaGuard;
    }

    /// <summary>
    /// Auto-confirm all PENDING transactions for a user.
    /// Called automatically after sync completes.
    /// </summary>
    public async Task<PluggyAutoConfirmResultDTO> AutoConfirmAllPendingAsync(short usuarioId)
    {
        // First, auto-create missing category mappings for the user's transactions
        await AutoCreateCategoryMappingsInternalAsync(usuarioId);

        // Only transactions whose account mapping points to a local Conta are loaded. Pending ones
        // without an account stay PENDING and are not counted as failed. This also keeps the later
        // ContaId!.Value dereference valid.
        var pendingTransactions = await _context.PluggyTransactions
            .Include(t => t.PluggyAccountMapping)
            .Where(t => t.UsuarioId == usuarioId
                     && t.Status == "PENDING"
                     && t.PluggyAccountMapping != null
                     && t.PluggyAccountMapping.ContaId != null)
            .ToListAsync();

        // Each loaded transaction ends in exactly one of these counters, so confirmed plus failed
        // equals the number loaded.
        int confirmed = 0, failed = 0;
        // Movimentacao ids are per user and assigned here in memory: the highest existing id plus
        // one, then incremented for each transaction. With ids up to 120 the first new entry gets
        // 121; with no entries it gets 1. A transaction that fails has still taken its number, so
        // ids can skip.
        decimal nextId = (await _context.Movimentacaos.Where(m => m.UsuarioId == usuarioId).MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0) + 1;
        // The two fallback category ids are looked up or created at most once per run, then reused
        // for every later transaction that has no usable suggestion.
        short? fallbackExpenseCatId = null;
        short? fallbackReceitaCatId = null;

        foreach (var tx in pendingTransactions)
        {
            try
            {
                // Only Type "CREDIT" counts as income. Any other value, including null, is treated
                // as an expense here and in the fallback branch below.
                var expectedReceita = tx.Type == "CREDIT";
                
                // FILTER: Only accept suggestions that match the transaction type!
                // Suggestions without a category type are accepted as they are.
                var suggestions = (await GetSuggestionsForTransaction(
                    usuarioId,
                    tx.Description ?? "",
                    tx.PluggyCategoryId,
                    tx.PluggyCategoryDesc,
                    tx.MerchantCnpj))
                .Where(s => 
                {
                    // Raw Pluggy suggestions (CategoriaId 0, no tipo) name no local category, so
                    // they are dropped. An empty or null CategoriaTipo matches either direction.
                    if (s.CategoriaId == 0) return false;
                    // The tipo is trimmed and upper-cased before comparison, so " e " counts as
                    // income.
                    var sCatTipo = (s.CategoriaTipo ?? "").Trim().ToUpper();
                    if (string.IsNullOrEmpty(sCatTipo)) return true;
                    // "E" and "R" mean income; any other non-empty tipo, such as "S" or "D", means
                    // expense and is kept only for non-CREDIT transactions.
                    var isSugReceita = sCatTipo == "E" || sCatTipo == "R";
                    // Of the suggestions kept, the highest Confianca wins. Ties go to
                    // MERCHANT_CNPJ first, then SMART_CAT, then any other source. For example, a
                    // rule at 95 and a merchant profile at 95 both survive the filter, and the
                    // merchant one is chosen.
                    return isSugReceita == expectedReceita;
                })
                .OrderByDescending(s => s.Confianca)
                .ThenByDescending(s => s.Source == "MERCHANT_CNPJ" ? 3 : (s.Source == "SMART_CAT" ? 2 : 1))
                .FirstOrDefault();

                // These four values are set on both branches below, then drive the new entry, the
                // learning steps and the status fields written back to tx.
                short categoriaId;
                short? subcategoriaId;
                string suggestionSource;
                decimal suggestionConfidence;

                if (suggestions != null)
                {
                    categoriaId = suggestions.CategoriaId;
                    subcategoriaId = suggestions.SubcategoriaId;
                    suggestionSource = suggestions.Source;
                    suggestionConfidence = suggestions.Confianca;

                    // Verify that the subcategory exists and belongs to the user
                    if (subcategoriaId.HasValue)
                    {
                        // A suggested subcategory is kept only if the user has it under the chosen
                        // category; otherwise the entry is filed at category level only.
                        var subcatExists = await _context.Subcategoria
                            .AnyAsync(s => s.UsuarioId == usuarioId 
                                        && s.CategoriaId == categoriaId 
                                        && s.SubcategoriaId == subcategoriaId.Value);
                            
                        if (!subcatExists)
                        {
                            subcategoriaId = null;
                        }
                    }
                }
                else
                {
                    // Reached when no suggestion survives the direction filter, including when the
                    // only candidate was a raw Pluggy suggestion with CategoriaId 0.
                    var isExpenseTx = tx.Type != "CREDIT";
                    if (isExpenseTx)
                    {
                        // GetOrCreateFallbackCategoryAsync saves a new category immediately. At
                        // this point nothing from the current transaction has been added yet.
                        if (!fallbackExpenseCatId.HasValue)
                            fallbackExpenseCatId = await GetOrCreateFallbackCategoryAsync(usuarioId, "S");
                        categoriaId = fallbackExpenseCatId.Value;
                    }
                    else
                    {
                        if (!fallbackReceitaCatId.HasValue)
                            fallbackReceitaCatId = await GetOrCreateFallbackCategoryAsync(usuarioId, "E");
                        categoriaId = fallbackReceitaCatId.Value;
                    }
                    // Fallback entries get no subcategory and confidence 0. The FALLBACK source
                    // also stops the Pluggy mapping from being learned below.
                    subcategoriaId = null;
                    suggestionSource = "FALLBACK";
                    suggestionConfidence = 0;
                }

                // Create the Movimentacao
                var contaId = tx.PluggyAccountMapping!.ContaId!.Value;
                // Post-increment: this transaction takes the current number and the next one gets
                // the following number.
                var movId = nextId++;
                // Passing a null description override lets the builder pick ResolvedName or
                // Description. The builder also decides the sign of the amount from the account
                // and category types.
                var movimentacao = await BuildMovimentacaoFromPluggyAsync(usuarioId, movId, tx, contaId, categoriaId, subcategoriaId, null);
                // Only tracked here; the per-transaction save below writes it together with the
                // status change on tx.
                _context.Movimentacaos.Add(movimentacao);

                // Auto-learn categorization rule
                if (!string.IsNullOrEmpty(tx.Description))
                {
                    // Runs for every accepted transaction with a description, fallback ones
                    // included. An "Outros" choice therefore also creates or strengthens a KEYWORD
                    // rule for that description.
                    await LearnFromPluggyTransactionAsync(usuarioId, tx.Description, categoriaId, subcategoriaId);
                }

                // Auto-learn Pluggy category mapping
                if (!string.IsNullOrEmpty(tx.PluggyCategoryId) && suggestionSource != "FALLBACK")
                {
                    // Only non-fallback choices update the user's mapping. Each update raises
                    // TimesUsed, which raises that mapping's confidence the next time it is
                    // suggested.
                    await UpsertPluggyCategoryMappingAsync(usuarioId, tx.PluggyCategoryId, tx.PluggyCategoryDesc ?? "", categoriaId, subcategoriaId);
                }

                // Auto-learn MerchantProfile from CNPJ
                if (!string.IsNullOrEmpty(tx.MerchantCnpj))
                {
                    // Merchant profiles are looked up by CNPJ alone, with no user filter.
                    var existingMerchant = await _context.MerchantProfiles
                        .FirstOrDefaultAsync(mp => mp.Cnpj == tx.MerchantCnpj);
                    // Only the first category confirmed for a CNPJ is written. A profile that
                    // already has a default keeps it, and no profile is created when none exists.
                    if (existingMerchant != null && !existingMerchant.DefaultCategoriaId.HasValue)
                    {
                        existingMerchant.DefaultCategoriaId = categoriaId;
                        existingMerchant.DefaultSubcategoriaId = subcategoriaId;
                        existingMerchant.UpdatedAt = DateTimeHelper.Now;
                    }
                }

                // Update PluggyTransaction status
                tx.Status = "ACCEPTED";
                // tx is the tracked entity loaded above, so these assignments are saved by the
                // same SaveChangesAsync call that inserts the new entry.
                tx.CategoriaId = categoriaId;
                tx.SubcategoriaId = subcategoriaId;
                tx.MovimentacaoId = movId;
                tx.SuggestionSource = suggestionSource;
                tx.SuggestionConfidence = suggestionConfidence;
                tx.ProcessedAt = DateTimeHelper.Now;

                // Each transaction is saved on its own, so the catch below can discard the
                // unsaved changes of a failing transaction without touching the others.
                await _context.SaveChangesAsync();
                // Counted only after the save succeeds, so a failure during the save itself lands
                // in the catch.
                confirmed++;
            }
            catch (Exception ex)
            {
                // Every Added or Modified entry is detached. This drops the unsaved entry, rule,
                // mapping and merchant changes of this transaction, including its ACCEPTED status,
                // so the row stays PENDING in the database. Rows already saved, such as a fallback
                // category or earlier transactions, are not affected.
                failed++;
                foreach (var e in _context.ChangeTracker.Entries().Where(e => e.State == EntityState.Added || e.State == EntityState.Modified).ToList())
                    e.State = EntityState.Detached;
                _logger.LogError(ex, "[PLUGGY AUTO-CONFIRM] Error processing transaction {TxId} for user {UserId}. Skipping.",
                    tx.PluggyTransactionId, usuarioId);
            }
        }

        // Final save
        await _context.SaveChangesAsync();

        // total is the number of pending transactions loaded with an account, not every PENDING
        // row of the user.
        _logger.LogInformation("[PLUGGY AUTO-CONFIRM] User {UserId}: confirmed={Confirmed}, failed={Failed}, total={Total}",
            usuarioId, confirmed, failed, pendingTransactions.Count);

        // This method never skips a transaction, so Skipped is always 0 here.
        return new PluggyAutoConfirmResultDTO
        {
            Confirmed = confirmed,
            Skipped = 0,
            Failed = failed
        };
    }

    /// <summary>
    /// Finds the user's non-deleted "Outros" category of the given tipo. The caller passes "S" for
    /// expenses and "E" for income. If none exists, it creates one and saves it at once, so the
    /// returned id is persisted before the caller caches and reuses it.
    /// </summary>
    private async Task<short> GetOrCreateFallbackCategoryAsync(short usuarioId, string categoriaTipo)
    {
        var outrosCat = await _context.Categoria
            .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && !c.IsDeleted
                && c.CategoriaDes == "Outros" && c.CategoriaTipo == categoriaTipo);

        if (outrosCat == null)
        {
            // The next id is the highest CategoriaId over all of the user's categories, deleted
            // ones included, plus one: 14 gives 15, and no categories gives 1.
            var maxId = await _context.Categoria
                .Where(c => c.UsuarioId == usuarioId)
                .MaxAsync(c => (short?)c.CategoriaId) ?? (short)0;

            outrosCat = new Categoria
            {
                UsuarioId = usuarioId,
                CategoriaId = (short)(maxId + 1),
                CategoriaDes = "Outros",
                CategoriaTipo = categoriaTipo,
                CategoriaIcoGxi = "bi-three-dots",
                IsDeleted = false,
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SyncId = Guid.NewGuid()
            };
            _context.Categoria.Add(outrosCat);
            await _context.SaveChangesAsync();
        }

        return outrosCat.CategoriaId;
    }

    /// <summary>
    /// Merchant-Centric Pipeline:
    /// Priority: 1) MerchantProfile CNPJ → 2) Smart Categorization → 3) Pluggy-to-user mapping
    /// </summary>
    public async Task<List<PluggySuggestionDTO>> GetSuggestionsForTransaction(
        short usuarioId, string description, string? pluggyCategoryId, string? pluggyCategoryDesc, string? merchantCnpj = null)
    {
        // Suggestions are appended in tier order and may hold several entries. This method does
        // not rank them, so callers choose by Confianca and Source.
        var suggestions = new List<PluggySuggestionDTO>();
        // Used only for display text in Razao. It starts as the raw Pluggy description and is
        // replaced by the catalogue entry when one exists.
        var pluggyCategoryDescPtBr = pluggyCategoryDesc; // fallback to raw EN

        // Translate Pluggy category description to PT-BR (used across all pipeline tiers)
        if (!string.IsNullOrEmpty(pluggyCategoryId))
        {
            var pluggyCat = await _context.PluggyCategories
                .FirstOrDefaultAsync(pc => pc.PluggyCategoryId == pluggyCategoryId);
            if (pluggyCat != null)
            {
                // The translated description is preferred, with the original catalogue description
                // as the fallback.
                pluggyCategoryDescPtBr = pluggyCat.DescriptionTranslated ?? pluggyCat.Description;
            }
        }

        // Tier 0 (highest priority): MerchantProfile by CNPJ — strongest signal
        // A known CNPJ with a default category gives 95% confidence
        if (!string.IsNullOrEmpty(merchantCnpj))
        {
            // Only profiles that already have a default category qualify. The profile is global by
            // CNPJ, but its category id is looked up among this user's categories below, so the
            // suggestion appears only if the user has a Categoria with that id.
            var merchantProfile = await _context.MerchantProfiles
                .FirstOrDefaultAsync(mp => mp.Cnpj == merchantCnpj && mp.DefaultCategoriaId.HasValue);

            if (merchantProfile != null)
            {
                var cat = await _context.Categoria
                    .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.CategoriaId == merchantProfile.DefaultCategoriaId);
                if (cat != null)
                {
                    SubCategoria? subcat = null;
                    // If the profile's subcategory is not found for this user, SubcategoriaId is
                    // still copied and only the name is null. The auto-confirm caller re-checks
                    // the id before using it.
                    if (merchantProfile.DefaultSubcategoriaId.HasValue)
                    {
                        subcat = await _context.Subcategoria
                            .FirstOrDefaultAsync(s => s.UsuarioId == usuarioId
                                && s.CategoriaId == merchantProfile.DefaultCategoriaId
                                && s.SubcategoriaId == merchantProfile.DefaultSubcategoriaId);
                    }

                    suggestions.Add(new PluggySuggestionDTO
                    {
                        CategoriaId = merchantProfile.DefaultCategoriaId.Value,
                        CategoriaNome = cat.CategoriaDes ?? "",
                        CategoriaTipo = cat.CategoriaTipo,
                        SubcategoriaId = merchantProfile.DefaultSubcategoriaId,
                        SubcategoriaNome = subcat?.SubcategoriaDes,
                        Confianca = 95m,
                        Razao = $"🏪 {merchantProfile.Name} (CNPJ: {merchantProfile.Cnpj})",
                        Source = "MERCHANT_CNPJ"
                    });
                }
            }
        }

        // Tier 1: Smart Categorization rules based on description
        var descricaoLower = description.ToLower().Trim();
        // At most 50 active rules are scanned, in order of Prioridade and then Confianca. A
        // matching rule ranked below the first 50 is never tried.
        var rules = await _context.CategorizacaoRegras
            .Include(r => r.Categoria)
            .Include(r => r.Subcategoria)
            .Where(r => r.UsuarioId == usuarioId && r.Ativo)
            .OrderByDescending(r => r.Prioridade)
            .ThenByDescending(r => r.Confianca)
            .Take(50)
            .ToListAsync();

        foreach (var rule in rules)
        {
            // Both sides are lower-cased and trimmed, so matching ignores case.
            var padrao = rule.Padrao.ToLower().Trim();
            // Example with description "Posto Centro 123", lowered to "posto centro 123": KEYWORD
            // "posto" matches and EXACT "posto" does not. MERCHANT "posto centro 123 ltda" matches
            // because the pattern contains the description. An empty description matches every
            // MERCHANT rule, since any pattern contains "". An unknown TipoPadrao never matches.
            bool matches = rule.TipoPadrao.ToUpper() switch
            {
                "EXACT" => descricaoLower == padrao,
                "KEYWORD" => descricaoLower.Contains(padrao),
                "MERCHANT" => descricaoLower.Contains(padrao) || padrao.Contains(descricaoLower),
                _ => false
            };

            // A rule whose Categoria did not load is ignored even if its pattern matches.
            if (matches && rule.Categoria != null)
            {
                suggestions.Add(new PluggySuggestionDTO
                {
                    CategoriaId = rule.CategoriaId,
                    CategoriaNome = rule.Categoria.CategoriaDes ?? "",
                    CategoriaTipo = rule.Categoria.CategoriaTipo,
                    SubcategoriaId = rule.SubcategoriaId,
                    SubcategoriaNome = rule.Subcategoria?.SubcategoriaDes,
                    Confianca = rule.Confianca,
                    Razao = $"🧠 Categorização Inteligente: {rule.Padrao}",
                    Source = "SMART_CAT"
                });

                // The cap counts every suggestion so far, including a merchant one. With a
                // merchant suggestion at most one rule is added; without it, up to two.
                if (suggestions.Count >= 2) break;
            }
        }

        // Tier 2: PluggyCategoryMapping (Pluggy category → user category/subcategory)
        if (!string.IsNullOrEmpty(pluggyCategoryId))
        {
            // A user-specific mapping takes precedence; the global row with UsuarioId 0 is read
            // only when the user has none.
            var mapping = await _context.PluggyCategoryMappings
                .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && m.PluggyCategoryId == pluggyCategoryId);

            if (mapping == null)
            {
                mapping = await _context.PluggyCategoryMappings
                    .FirstOrDefaultAsync(m => m.UsuarioId == 0 && m.PluggyCategoryId == pluggyCategoryId);
            }

            if (mapping != null)
            {
                // For a global mapping the CategoriaId is looked up among the current user's
                // categories. A global mapping therefore yields a suggestion only if the user has
                // a Categoria with that id.
                var targetUsuarioId = mapping.UsuarioId == 0 ? usuarioId : mapping.UsuarioId;
                
                var cat = await _context.Categoria
                    .FirstOrDefaultAsync(c => c.UsuarioId == targetUsuarioId && c.CategoriaId == mapping.CategoriaId);

                if (cat != null)
                {
                    // Skipped when an earlier tier already suggested the same category and
                    // subcategory pair.
                    if (!suggestions.Any(s =>
                        s.CategoriaId == mapping.CategoriaId &&
                        s.SubcategoriaId == mapping.SubcategoriaId))
                    {
                        SubCategoria? subcat = null;
                        if (mapping.SubcategoriaId != null)
                        {
                            subcat = await _context.Subcategoria
                                .FirstOrDefaultAsync(s => s.UsuarioId == targetUsuarioId
                                    && s.CategoriaId == mapping.CategoriaId
                                    && s.SubcategoriaId == mapping.SubcategoriaId);
                        }

                        // Confidence is 50 for a global mapping. A user mapping gets 60 plus 5 per
                        // recorded use, capped at 90: TimesUsed 0 gives 60, 3 gives 75, and 6 or
                        // more gives 90.
                        var isGlobal = mapping.UsuarioId == 0;
                        suggestions.Add(new PluggySuggestionDTO
                        {
                            CategoriaId = mapping.CategoriaId,
                            CategoriaNome = cat.CategoriaDes ?? "",
                            CategoriaTipo = cat.CategoriaTipo,
                            SubcategoriaId = mapping.SubcategoriaId,
                            SubcategoriaNome = subcat?.SubcategoriaDes,
                            Confianca = isGlobal ? 50m : Math.Min(90, 60 + mapping.TimesUsed * 5),
                            Razao = isGlobal
                                ? $"🌐 Padrão: {pluggyCategoryDescPtBr}"
                                : $"⚡ Open Finance: {pluggyCategoryDescPtBr} (usado {mapping.TimesUsed}x)",
                            Source = isGlobal ? "PLUGGY_CAT_DEFAULT" : "PLUGGY_CAT"
                        });
                    }
                }
            }
            else
            {
                // Hierarchical fallback: find user Subcategoria/Categoria linked to a related PluggyCategoryId
                var foundHierarchical = false;

                // Build a list of related Pluggy IDs: exact match + children + parent + siblings
                var relatedPluggyIds = new List<string> { pluggyCategoryId };

                // Add children of this category (e.g., Restaurant → fast-food, food-delivery)
                var childIds = await _context.PluggyCategories
                    .Where(pc => pc.ParentId == pluggyCategoryId)
                    .Select(pc => pc.PluggyCategoryId)
                    .ToListAsync();
                // Pluggy ids are collected so that a user category linked to a nearby node of the
                // Pluggy hierarchy can still match.
                relatedPluggyIds.AddRange(childIds);

                // Get the Pluggy category and its parent for broader matching
                var pluggyCatFull = await _context.PluggyCategories
                    .FirstOrDefaultAsync(pc => pc.PluggyCategoryId == pluggyCategoryId);

                if (pluggyCatFull?.ParentId != null)
                {
                    // For a category C with parent P, the list becomes C, then C's children, then
                    // P, then P's other children. A top-level or uncatalogued id keeps only itself
                    // and its children.
                    relatedPluggyIds.Add(pluggyCatFull.ParentId);
                    // Also add sibling categories from the same parent
                    var siblingIds = await _context.PluggyCategories
                        .Where(pc => pc.ParentId == pluggyCatFull.ParentId && pc.PluggyCategoryId != pluggyCategoryId)
                        .Select(pc => pc.PluggyCategoryId)
                        .ToListAsync();
                    relatedPluggyIds.AddRange(siblingIds);
                }

                // Try matching user's own Subcategoria by any of the related PluggyCategoryIds
                var userSubcatMatch = await _context.Subcategoria
                    .Include(s => s.Categoria)
                    .Where(s => s.UsuarioId == usuarioId
                        && s.PluggyCategoryId != null
                        && relatedPluggyIds.Contains(s.PluggyCategoryId)
                        && !s.IsDeleted)
                    .FirstOrDefaultAsync();

                // The query applies no ordering, so when several of the user's subcategories match
                // one of the related ids, which one is returned is decided by the database.
                if (userSubcatMatch != null && userSubcatMatch.Categoria != null)
                {
                    // Get the matched Pluggy category name for display
                    var matchedPluggyCat = await _context.PluggyCategories
                        .FirstOrDefaultAsync(pc => pc.PluggyCategoryId == userSubcatMatch.PluggyCategoryId);
                    // The display name comes from the Pluggy node the subcategory is linked to,
                    // which may be a parent, child or sibling, not the transaction's own category.
                    var matchedPluggyCatName = matchedPluggyCat?.DescriptionTranslated
                        ?? matchedPluggyCat?.Description ?? pluggyCategoryDescPtBr;

                    // If this pair was already suggested, foundHierarchical stays false and the
                    // category-level match below is still tried.
                    if (!suggestions.Any(s =>
                        s.CategoriaId == userSubcatMatch.CategoriaId &&
                        s.SubcategoriaId == userSubcatMatch.SubcategoriaId))
                    {
                        suggestions.Add(new PluggySuggestionDTO
                        {
                            CategoriaId = userSubcatMatch.CategoriaId,
                            CategoriaNome = userSubcatMatch.Categoria.CategoriaDes ?? "",
                            CategoriaTipo = userSubcatMatch.Categoria.CategoriaTipo,
                            SubcategoriaId = userSubcatMatch.SubcategoriaId,
                            SubcategoriaNome = userSubcatMatch.SubcategoriaDes,
                            Confianca = 75m,
                            Razao = $"🔗 Seu mapeamento: {matchedPluggyCatName} → {userSubcatMatch.SubcategoriaDes}",
                            Source = "USER_PLUGGY_MAP"
                        });
                        foundHierarchical = true;
                    }
                }

                // If no subcategory match, fallback to user Categoria-level matching (broader)
                if (!foundHierarchical)
                {
                    // This broader match gives only a category, with no subcategory, at confidence
                    // 65.
                    var userCatMatch = await _context.Categoria
                        .Where(c => c.UsuarioId == usuarioId
                            && c.PluggyCategoryId != null
                            && relatedPluggyIds.Contains(c.PluggyCategoryId)
                            && !c.IsDeleted)
                        .FirstOrDefaultAsync();

                    if (userCatMatch != null)
                    {
                        // Duplicates are checked by category only, so any earlier suggestion for
                        // the same category blocks this one.
                        if (!suggestions.Any(s => s.CategoriaId == userCatMatch.CategoriaId))
                        {
                            suggestions.Add(new PluggySuggestionDTO
                            {
                                CategoriaId = userCatMatch.CategoriaId,
                                CategoriaNome = userCatMatch.CategoriaDes ?? "",
                                CategoriaTipo = userCatMatch.CategoriaTipo,
                                Confianca = 65m,
                                Razao = $"🔗 Sua categoria: {pluggyCategoryDescPtBr}",
                                Source = "USER_PLUGGY_MAP"
                            });
                            foundHierarchical = true;
                        }
                    }
                }

                // Last resort: show the Pluggy category name as a non-mapped suggestion
                if (!foundHierarchical && !string.IsNullOrEmpty(pluggyCategoryDescPtBr))
                {
                    // This raw suggestion has CategoriaId 0 and no CategoriaTipo, so it names no
                    // local category and the auto-confirm filter discards it. It is added only
                    // when a description is available.
                    suggestions.Add(new PluggySuggestionDTO
                    {
                        CategoriaId = 0,
                        CategoriaNome = $"📡 {pluggyCategoryDescPtBr}",
                        Confianca = 40m,
                        Razao = "Categoria automática Open Finance (sem mapeamento local)",
                        Source = "PLUGGY_CAT_RAW"
                    });
                }
            }
        }

        // The list is empty when no merchant profile, rule or Pluggy category gives a match, for
        // example when pluggyCategoryId is null and nothing else matches.
        return suggestions;
    }

    /// <summary>
    /// Build a Movimentacao entity from a PluggyTransaction.
    /// </summary>
    public async Task<Movimentacao> BuildMovimentacaoFromPluggyAsync(
        short usuarioId, decimal newMovId, PluggyTransaction pluggyTrans,
        short contaId, short? categoriaId, short? subcategoriaId, string? descriptionOverride)
    {
        // Lookups are scoped to the user. A null or unknown categoriaId leaves categoria null,
        // which leaves the category name empty and the sign not forced below.
        var categoria = categoriaId != null
            ? await _context.Set<Categoria>().FirstOrDefaultAsync(c => c.CategoriaId == categoriaId && c.UsuarioId == usuarioId)
            : null;

        // The subcategory is looked up only under the given category, so a subcategory id without
        // a category is ignored for naming.
        var subcategoria = (subcategoriaId != null && categoriaId != null)
            ? await _context.Set<SubCategoria>().FirstOrDefaultAsync(s => s.SubcategoriaId == subcategoriaId && s.UsuarioId == usuarioId && s.CategoriaId == categoriaId)
            : null;

        // conta can be null. In that case the account name is stored empty, no sign inversion
        // happens, and the fatura guard receives null.
        var conta = await _context.Conta.FirstOrDefaultAsync(c => c.ContaId == contaId && c.UsuarioId == usuarioId);

        // Precedence: the non-blank override, then ResolvedName, then Description, then the
        // literal default. Each choice is trimmed.
        var desc = !string.IsNullOrWhiteSpace(descriptionOverride)
            ? descriptionOverride.Trim()
            : !string.IsNullOrWhiteSpace(pluggyTrans.ResolvedName)
                ? pluggyTrans.ResolvedName.Trim()
                : (pluggyTrans.Description ?? "Open Finance Import").Trim();

        var rawPluggyValue = pluggyTrans.Amount;

        // Inverte o valor se a conta for do tipo 'R' (como Cartão de Crédito)
        // pois os provedores de CC na Pluggy normalmente expressam Débito como positivo (ex: 50.0)
        // e Crédito/Estorno como negativo (ex: -50.0), enquanto o NorsaRo requer Débito negativo (-50.0) e Crédito positivo (50.0).
        var contaTipo = (conta?.ContaTipo ?? "").Trim().ToUpper();
        if (contaTipo == "R")
        {
            rawPluggyValue = -rawPluggyValue;
            _logger.LogDebug("[PLUGGY CC SIGN BUILD] TxId={TxId} base inverted for ContaTipo=R: {Raw} → {Inverted}", 
                pluggyTrans.PluggyTransactionId, pluggyTrans.Amount, rawPluggyValue);
        }

        decimal valorFinal = rawPluggyValue;

        // When the category has a tipo, it overrides the raw sign. For example, on a type R
        // account a Pluggy amount of 50 becomes -50, stays -50 for a tipo S category and becomes
        // 50 for tipo E. Any other tipo keeps the value left after the account inversion.
        if (categoria != null && !string.IsNullOrEmpty(categoria.CategoriaTipo))
        {
            var absValue = Math.Abs(rawPluggyValue);
            var tipo = categoria.CategoriaTipo.Trim().ToUpper();
            if (tipo == "S" || tipo == "D")      // Saída / Despesa
            {
                valorFinal = -absValue;
            }
            else if (tipo == "E" || tipo == "R") // Entrada / Receita
            {
                valorFinal = absValue;
            }
        }

        // The import value is always the negation of the stored value: -50 gives 50.
        decimal valorImport = -valorFinal;

        _logger.LogInformation("[PLUGGY SIGN LOGIC] TxId={TxId} Base={Base} CatType={CatType} Final={Final} Import={Import}",
            pluggyTrans.PluggyTransactionId, rawPluggyValue, categoria?.CategoriaTipo ?? "NULL", valorFinal, valorImport);

        var faturaMesano = await _faturaGuard.ResolverParaEscritaAsync(usuarioId, conta, pluggyTrans.TransactionDate);
        // The hash takes the absolute amount, so a debit and a credit with the same date, amount,
        // description and account produce the same hash.
        var hash = GenerateTransactionHash(pluggyTrans.TransactionDate, Math.Abs(valorFinal), desc, contaId);

        // Each import is stored as a reconciled single installment with origin "PLUGGY", and the
        // transaction date fills every date field. MovimentacaoDescOriginal prefers the trimmed
        // DescriptionRaw over Description.
        return new Movimentacao
        {
            UsuarioId = usuarioId,
            MovimentacaoId = newMovId,
            ContaId = contaId,
            CategoriaId = categoriaId,
            SubcategoriaId = subcategoriaId,
            MovimentacaoData = pluggyTrans.TransactionDate,
            MovimentacaoDesc = desc,
            MovimentacaoDescOriginal = (pluggyTrans.DescriptionRaw?.Trim() ?? pluggyTrans.Description ?? ""),
            MovimentacaoValor = valorFinal,
            MovimentacaoValorImport = valorImport,
            MovimentacaoCategoria = categoria?.CategoriaDes ?? "",
            MovimentacaoSubcategoria = subcategoria?.SubcategoriaDes ?? "",
            MovimentacaoConta = conta?.ContaDes ?? "",
            MovimentacaoConciliada = true,
            MovimentacaoPosicao = "C",
            MovimentacaoObs = "Importado via Open Finance (Pluggy)",
            MovimentacaoTag = "",
            MovimentacaoImpId = "PLUGGY",
            MovimentacaoDataGasto = pluggyTrans.TransactionDate,
            MovimentacaoDataPagto = pluggyTrans.TransactionDate,
            MovimentacaoDataOriginal = pluggyTrans.TransactionDate,
            MovimentacaoParcTot = 1,
            MovimentacaoParcatual = 1,
            MovimentacaoTrfContaOrigemId = 0,
            MovimentacaoOrigemId = 0,
            MovimentacaoPagtoCart = 0,
            MovimentacaoDespfixa = false,
            MovimentacaoFaturaMesano = faturaMesano,
            TransactionHash = hash,
            // Canonical Sync Columns
            SyncId = Guid.NewGuid(),
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };
    }

    /// <summary>
    /// Auto-populate PluggyCategoryMappings for the user's transactions whose Pluggy categories don't yet have mappings.
    /// Creates user categories/subcategories if they don't exist yet.
    /// Checks: 1) SubcategoriaBase by PluggyCategoryId, 2) PluggyCategory name match to user categories.
    /// </summary>
    public async Task<PluggyCategoryMappingResultDTO> AutoCreateCategoryMappingsInternalAsync(short usuarioId)
    {
        // Mapped counts mappings to categories the user already had, Created counts mappings made
        // after creating or reusing a category by Pluggy name, and Skipped counts ids already
        // mapped or missing from the Pluggy catalogue.
        var result = new PluggyCategoryMappingResultDTO();

        // Get all existing PluggyCategoryMappingIds for this user
        var existingMappings = (await _context.PluggyCategoryMappings
            .Where(m => m.UsuarioId == usuarioId)
            .Select(m => m.PluggyCategoryId)
            .ToListAsync()).ToHashSet();

        // 1. Auto-map SubcategoriaBase entries that have a PluggyCategoryId
        var subcatBasesWithPluggy = await _context.SubcategoriaBases
            .Include(s => s.CategoriaBase)
            .Where(sb => sb.PluggyCategoryId != null && sb.SubcategoriaBaseStatus)
            .ToListAsync();

        // Step 1 maps active base subcategories that carry a Pluggy id. A mapping is added only
        // when the user has a non-deleted category whose name equals the base category name
        // exactly; otherwise the entry is neither mapped nor counted.
        foreach (var scBase in subcatBasesWithPluggy)
        {
            if (existingMappings.Contains(scBase.PluggyCategoryId!))
            {
                result.Skipped++;
                continue;
            }

            // Find matching user category
            var userCat = await _context.Categoria
                .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && !c.IsDeleted 
                    && c.CategoriaDes == scBase.CategoriaBase!.CategoriaBaseDes);

            // If no subcategory with the base subcategory name exists under it, the mapping is
            // kept at category level with a null SubcategoriaId.
            if (userCat != null)
            {
                // Find matching user subcategory
                var userSubcat = await _context.Subcategoria
                    .FirstOrDefaultAsync(sc => sc.UsuarioId == usuarioId && !sc.IsDeleted
                        && sc.CategoriaId == userCat.CategoriaId
                        && sc.SubcategoriaDes == scBase.SubcategoriaBaseDes);

                // Fetch PT-BR translation for the Pluggy category
                var pluggyCat = await _context.PluggyCategories
                    .FirstOrDefaultAsync(pc => pc.PluggyCategoryId == scBase.PluggyCategoryId);

                // TimesUsed 0 means this mapping is first suggested at confidence 60.
                _context.PluggyCategoryMappings.Add(new PluggyCategoryMapping
                {
                    UsuarioId = usuarioId,
                    PluggyCategoryId = scBase.PluggyCategoryId!,
                    PluggyCategoryDesc = pluggyCat?.DescriptionTranslated ?? pluggyCat?.Description ?? scBase.SubcategoriaBaseDes,
                    CategoriaId = userCat.CategoriaId,
                    SubcategoriaId = userSubcat?.SubcategoriaId,
                    TimesUsed = 0,
                    CreatedAt = DateTimeHelper.Now,
                    UpdatedAt = DateTimeHelper.Now
                });
                // Recording the id here makes later base rows and step 2 skip it, so each Pluggy
                // id gets at most one new mapping per run.
                existingMappings.Add(scBase.PluggyCategoryId!);
                result.Mapped++;
            }
        }

        // 2. Auto-map the user's transactions with unmapped PluggyCategoryIds
        var pendingPluggyCats = await _context.PluggyTransactions
            .Where(t => t.UsuarioId == usuarioId
                     && t.PluggyCategoryId != null
                     && !existingMappings.Contains(t.PluggyCategoryId!))
            .Select(t => t.PluggyCategoryId!)
            .Distinct()
            .ToListAsync();

        // Step 2 takes the distinct Pluggy category ids found on any of the user's transactions,
        // whatever their status, that still had no mapping when the query ran.
        foreach (var pluggyCatId in pendingPluggyCats)
        {
            if (existingMappings.Contains(pluggyCatId))
            {
                result.Skipped++;
                continue;
            }

            var pluggyCat = await _context.PluggyCategories
                .FirstOrDefaultAsync(pc => pc.PluggyCategoryId == pluggyCatId);
            // Ids missing from the Pluggy catalogue get no mapping and are counted as skipped.
            if (pluggyCat == null) { result.Skipped++; continue; }

            // Use pre-translated description (PT-BR), fallback to EN
            var catName = pluggyCat.DescriptionTranslated ?? pluggyCat.Description;

            // Try exact name match first, then parent name match
            var userCat = await _context.Categoria
                .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && !c.IsDeleted 
                    && c.CategoriaDes.ToLower() == catName.ToLower());

            // The name match is case-insensitive. When the Pluggy category's own name finds
            // nothing, its parent's name is tried next.
            if (userCat == null && pluggyCat.ParentId != null)
            {
                var parentCat = await _context.PluggyCategories
                    .FirstOrDefaultAsync(pc => pc.PluggyCategoryId == pluggyCat.ParentId);
                if (parentCat != null)
                {
                    var parentName = parentCat.DescriptionTranslated ?? parentCat.Description;
                    userCat = await _context.Categoria
                        .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && !c.IsDeleted 
                            && c.CategoriaDes.ToLower() == parentName.ToLower());
                }
            }

            short? subcatId = null;
            // When a category is found, a subcategory under it is used only if its name equals the
            // Pluggy name, ignoring case.
            if (userCat != null)
            {
                var userSubcat = await _context.Subcategoria
                    .FirstOrDefaultAsync(sc => sc.UsuarioId == usuarioId && !sc.IsDeleted
                        && sc.CategoriaId == userCat.CategoriaId && sc.SubcategoriaDes.ToLower() == catName.ToLower());
                subcatId = userSubcat?.SubcategoriaId;
                result.Mapped++;
            }
            else
            {
                // Create user Categoria from Pluggy category (ALWAYS create top-level Categoria from Pluggy parent)
                var parentPluggy = pluggyCat.ParentId != null
                    ? await _context.PluggyCategories.FirstOrDefaultAsync(pc => pc.PluggyCategoryId == pluggyCat.ParentId)
                    : pluggyCat;
                
                // For a child Pluggy category the new category takes the parent's name; for a
                // top-level one it takes its own name.
                var newCatName = parentPluggy?.DescriptionTranslated ?? parentPluggy?.Description ?? catName; // PT-BR with fallback

                var existingCat = await _context.Categoria
                    .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && !c.IsDeleted 
                        && c.CategoriaDes.ToLower() == newCatName.ToLower());

                // A category with that name, ignoring case, is reused rather than duplicated, and
                // the result still counts as Created.
                if (existingCat != null)
                {
                    userCat = existingCat;
                }
                else
                {
                    // Determine category tipo from first transaction
                    var sampleTx = await _context.PluggyTransactions
                        .FirstOrDefaultAsync(t => t.UsuarioId == usuarioId && t.PluggyCategoryId == pluggyCatId);
                    // The tipo comes from one transaction of this Pluggy category, returned
                    // without any ordering: "E" if it is a CREDIT, otherwise "S".
                    var categoriaTipo = sampleTx?.Type == "CREDIT" ? "E" : "S";

                    // The new id is the user's highest CategoriaId plus one. Saving right after is
                    // what lets the next iteration's MaxAsync see this id; without it, two new
                    // categories would get the same id.
                    var maxCatId = await _context.Categoria
                        .Where(c => c.UsuarioId == usuarioId)
                        .MaxAsync(c => (short?)c.CategoriaId) ?? 0;

                    userCat = new Categoria
                    {
                        UsuarioId = usuarioId,
                        CategoriaId = (short)(maxCatId + 1),
                        CategoriaDes = newCatName,
                        CategoriaTipo = categoriaTipo,
                        CategoriaIcoGxi = "bi-tag",
                        PluggyCategoryId = parentPluggy?.PluggyCategoryId, // Link directly to Pluggy parent!
                        IsDeleted = false,
                        UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                        SyncId = Guid.NewGuid()
                    };
                    // The save also writes any mappings added earlier in this method.
                    _context.Categoria.Add(userCat);
                    await _context.SaveChangesAsync();
                }

                // Create user SubCategoria from Pluggy category (ALWAYS create subcategory for sub-levels)
                if (pluggyCat.ParentId != null)
                {
                    // Check if child subcategory already exists under this parent user category
                    var existingSub = await _context.Subcategoria
                        .FirstOrDefaultAsync(sc => sc.UsuarioId == usuarioId 
                            && sc.CategoriaId == userCat.CategoriaId
                            && sc.SubcategoriaDes == catName && !sc.IsDeleted);

                    // This block runs only for child Pluggy categories. It reuses a subcategory
                    // named exactly like the Pluggy child under the chosen category, or creates
                    // one below.
                    if (existingSub != null)
                    {
                        subcatId = existingSub.SubcategoriaId;
                    }
                    else
                    {
                        // Create new Subcategoria using the Pluggy child description
                        var maxSubcatId = await _context.Subcategoria
                            .Where(sc => sc.UsuarioId == usuarioId && sc.CategoriaId == userCat.CategoriaId)
                            .MaxAsync(sc => (short?)sc.SubcategoriaId) ?? 0;

                        // Subcategory ids are numbered per user and category: the highest existing
                        // id plus one, or 1 when there are none.
                        var userSubcat = new SubCategoria
                        {
                            UsuarioId = usuarioId,
                            CategoriaId = userCat.CategoriaId,
                            SubcategoriaId = (short)(maxSubcatId + 1),
                            SubcategoriaDes = catName, // PT-BR from Pluggy child sub-level!
                            PluggyCategoryId = pluggyCatId, // Link directly to Pluggy child!
                            IsDeleted = false,
                            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                            SyncId = Guid.NewGuid()
                        };
                        _context.Subcategoria.Add(userSubcat);
                        // Saved at once for the same reason as new categories: the next MaxAsync
                        // must see this id.
                        await _context.SaveChangesAsync();
                        subcatId = userSubcat.SubcategoriaId;
                    }
                }
                // Counted for both newly created and reused-by-name categories.
                result.Created++;
            }

            // Create the mapping
            _context.PluggyCategoryMappings.Add(new PluggyCategoryMapping
            {
                UsuarioId = usuarioId,
                PluggyCategoryId = pluggyCatId,
                PluggyCategoryDesc = catName,
                CategoriaId = userCat.CategoriaId,
                SubcategoriaId = subcatId,
                TimesUsed = 0,
                CreatedAt = DateTimeHelper.Now,
                UpdatedAt = DateTimeHelper.Now
            });
            // Kept in step with the added mapping so that a repeated id later in the loop is
            // skipped.
            existingMappings.Add(pluggyCatId);
        }

        // Writes any mappings still pending; some may already have been written by the saves made
        // when categories or subcategories were created.
        await _context.SaveChangesAsync();
        return result;
    }

    /// <summary>
    /// Normalize description for rule matching (uppercase, trim, remove common prefixes)
    /// </summary>
    public static string NormalizeDescription(string? description)
    {
        // Null, empty or whitespace-only input is returned as given.
        if (string.IsNullOrWhiteSpace(description)) return description!;
        var normalized = description.ToUpper().Trim();

        // Remove common bank prefixes
        string[] prefixesToRemove = { "PAY ", "PIX TRANSF ", "PIX ", "PAG BOLETO ", "PAG ", "PAGAMENTO ",
                                       "SISPAG ", "TED ", "DOC ", "TRANSF ", "TRANSFERENCIA " };
        // Only the first matching prefix is removed, so the list order matters: "PIX TRANSF " is
        // tried before "PIX " and "PAG BOLETO " before "PAG ". For example, "PIX TRANSF MERCADO"
        // becomes "MERCADO".
        foreach (var prefix in prefixesToRemove)
        {
            if (normalized.StartsWith(prefix))
            {
                normalized = normalized[prefix.Length..];
                break;
            }
        }

        // Remove installment patterns like "XX/YY" or "PARC XX/YY"
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\b\d{1,2}\s*/?\s*\d{1,2}\b", "");
        // These patterns remove "PARC" or "PARCELA" followed by a one- or two-digit number, such
        // as "PARC3", which the earlier pattern leaves alone because there is no word boundary
        // inside it.
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\bPARC\s*\d{1,2}\b", "");
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\bPARCELA\s*\d{1,2}\b", "");

        // Remove trailing numbers like installment suffixes "2 3" at end
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+\d+\s*$", "");

        // Collapse repeated whitespace
        normalized = System.Text.RegularExpressions.Regex.Replace(normalized, @"\s+", " ");

        // Example: "PAG BOLETO ENERGIA 02/10" loses its prefix, giving "ENERGIA 02/10". The
        // installment pattern then drops "02/10", and the trim leaves "ENERGIA". "LOJA 12345" is
        // too long for the installment pattern, so the trailing-number pattern reduces it to
        // "LOJA".
        return normalized.Trim();
    }

    /// <summary>
    /// Generate hash to prevent duplicates
    /// </summary>
    public static string GenerateTransactionHash(DateTime date, decimal amount, string? description, short accountId)
        => TransactionHashHelper.Generate(date, amount, description, accountId);

    /// <summary>
    /// After a Pluggy transaction is confirmed,
    /// creates or reinforces a CategorizacaoRegra for future auto-categorization.
    /// </summary>
    public async Task LearnFromPluggyTransactionAsync(short usuarioId, string description, short categoriaId, short? subcategoriaId)
    {
        // Any exception is logged and swallowed at the end, so a failed lookup here does not fail
        // the confirmation of the transaction.
        try
        {
            var normalized = NormalizeDescription(description);
            // Example: "PIX 12" loses its prefix, giving "12". The installment pattern removes
            // "12", leaving an empty string, so no rule is learned.
            if (normalized.Length < 4) return; // Skip very short descriptions

            // A rule is reinforced only when pattern, category and subcategory all match exactly.
            // The same text filed under another category produces a separate rule.
            var existingRule = await _context.CategorizacaoRegras
                .FirstOrDefaultAsync(r => r.UsuarioId == usuarioId && r.Padrao == normalized && r.CategoriaId == categoriaId && r.SubcategoriaId == subcategoriaId);

            if (existingRule != null)
            {
                // Each reinforcement adds 5, capped at 100: a new rule at 50 reaches 55 on its
                // second use and 100 after ten reinforcements.
                existingRule.Confianca = Math.Min(100, existingRule.Confianca + 5);
                existingRule.TotalAplicacoes++;
                existingRule.UltimaAplicacao = DateTimeHelper.Now;
                // Changes made here are only tracked; the caller's SaveChangesAsync writes them.
                existingRule.DataAtualizacao = DateTimeHelper.Now;
            }
            else
            {
                // Validate category exists
                var categoriaExists = await _context.Categoria.AnyAsync(c => c.UsuarioId == usuarioId && c.CategoriaId == categoriaId && !c.IsDeleted);
                // No new rule is created for a category the user does not have or has deleted.
                if (!categoriaExists)
                {
                    _logger.LogWarning("[PLUGGY] Auto-learn skipped: Categoria {CategoriaId} not found for user {UserId} (padrão='{Padrao}')", categoriaId, usuarioId, normalized);
                    return;
                }

                // Validate subcategory exists (if provided)
                if (subcategoriaId.HasValue)
                {
                    // An unknown subcategory is dropped, and the new rule points to the category
                    // alone.
                    var subcatExists = await _context.Subcategoria.AnyAsync(s => s.UsuarioId == usuarioId && s.CategoriaId == categoriaId && s.SubcategoriaId == subcategoriaId.Value);
                    if (!subcatExists)
                    {
                        // Clear invalid subcategory ID but still create the rule with just categoria
                        subcategoriaId = null;
                    }
                }

                // Use KEYWORD type so it matches any transaction CONTAINING this normalized text
                _context.CategorizacaoRegras.Add(new CategorizacaoRegra
                {
                    UsuarioId = usuarioId,
                    Padrao = normalized,
                    TipoPadrao = "KEYWORD",
                    CategoriaId = categoriaId,
                    SubcategoriaId = subcategoriaId,
                    Confianca = 50,
                    Ativo = true,
                    Prioridade = 0,
                    TotalAplicacoes = 1,
                    UltimaAplicacao = DateTimeHelper.Now
                });
            }
        }
        catch (Exception ex)
        {
            // Logs the raw description, not the normalized pattern.
            _logger.LogError(ex, "[PLUGGY] Error in auto-learn for '{Description}'", description);
        }
    }

    /// <summary>
    /// Upserts a PluggyCategoryMapping: Pluggy category → user category/subcategory.
    /// The UsuarioId links to the user who confirmed this transaction,
    /// allowing user-specific mappings to override the global defaults (usuarioId=0).
    /// </summary>
    public async Task UpsertPluggyCategoryMappingAsync(short usuarioId, string pluggyCategoryId, string pluggyCategoryDesc, short categoriaId, short? subcategoriaId)
    {
        // Only the user's own row is read or written; the global row with UsuarioId 0 is never
        // changed here.
        var existing = await _context.PluggyCategoryMappings
            .FirstOrDefaultAsync(m => m.UsuarioId == usuarioId && m.PluggyCategoryId == pluggyCategoryId);

        if (existing != null)
        {
            // The latest confirmation overwrites the target category while TimesUsed keeps
            // growing, so the confidence derived from TimesUsed reflects how often the mapping was
            // used, not whether the choices agreed.
            existing.CategoriaId = categoriaId;
            existing.SubcategoriaId = subcategoriaId;
            existing.TimesUsed++;
            existing.UpdatedAt = DateTimeHelper.Now;
        }
        else
        {
            // A new mapping starts at TimesUsed 1, so its next suggestion has confidence 65. Like
            // an update, it is only tracked until the caller saves.
            _context.PluggyCategoryMappings.Add(new PluggyCategoryMapping
            {
                UsuarioId = usuarioId,
                PluggyCategoryId = pluggyCategoryId,
                PluggyCategoryDesc = pluggyCategoryDesc,
                CategoriaId = categoriaId,
                SubcategoriaId = subcategoriaId,
                TimesUsed = 1,
                CreatedAt = DateTimeHelper.Now,
                UpdatedAt = DateTimeHelper.Now
            });
        }
    }
}
