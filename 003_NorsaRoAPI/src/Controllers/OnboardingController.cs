/*
 * Serves the onboarding flow. Two public GET actions list the default active banks and the active
 * base categories with their subcategories nested inside. An authorized POST copies the user's
 * chosen accounts and base categories into per-user rows, numbering each new ID from that user's
 * current maximum plus one and skipping entries whose names already exist. It also stores the
 * referral source and marks onboarding complete. Categories must be saved before their
 * subcategories are cloned, and a final SaveChangesAsync persists whatever is still pending. Every
 * action logs failures and answers 500.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers
{

    /// <summary>
    /// Routes resolve under api/onboarding. Within this class only InitializeUserData carries
    /// [Authorize], and it is the only action that reads claims.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    public class OnboardingController : ControllerBase
    {
        /// <summary>
        /// Shared by all three actions. The POST relies on this context tracking added entities and
        /// the loaded user across several SaveChangesAsync calls within one request.
        /// </summary>
        private readonly AlvaVanContext _context;
        private readonly ILogger<OnboardingController> _logger;

        public OnboardingController(AlvaVanContext context, ILogger<OnboardingController> logger)
        {
            _context = context;
            _logger = logger;
        }

        // GET: api/onboarding/banks
        [HttpGet("banks")]
        public async Task<IActionResult> GetBanks()
        {
            // Any exception, including database errors, is logged and turned into a 500 with a
            // fixed Portuguese message, so callers never see the exception itself.
            try
            {
                // Only the BancoPadrao filter is sent to the database, and sorting by BancoNome is
                // also done there.
                var banks = await _context.Bancos
                    .Where(b => b.BancoPadrao)
                    .OrderBy(b => b.BancoNome)
                    .ToListAsync();

                // The status filter runs in memory after loading, so inactive default banks are
                // fetched and then discarded. The alphabetical order from the query is kept.
                var activeBanks = banks.Where(b => b.BancoStatus).ToList();

                // Projects each bank to an anonymous object with camelCase names, so only these
                // four fields reach the client.
                var banksWithIcons = activeBanks.Select(b => new
                {
                    bancoId = b.BancoId,
                    bancoNome = b.BancoNome,
                    logoUrl = b.LogoUrl,
                    bancoIconeGxi = b.BancoIconeGxi
                }).ToList();

                return Ok(banksWithIcons);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching banks for onboarding");
                return StatusCode(500, new { message = "Erro ao buscar bancos" });
            }
        }

        // GET: api/onboarding/base-categories
        [HttpGet("base-categories")]
        public async Task<IActionResult> GetBaseCategories()
        {
            try
            {
                // Categories and subcategories are loaded in two queries and joined in memory,
                // rather than running one subcategory query per category.
                var categories = await _context.CategoriaBases
                    .Where(c => c.CategoriaBaseStatus)
                    .OrderBy(c => c.CategoriaBaseDes)
                    .ToListAsync();

                // Active subcategories whose parent category is inactive are loaded here but never
                // attached to any entry below.
                var allSubcategorias = await _context.SubcategoriaBases
                    .Where(s => s.SubcategoriaBaseStatus)
                    .OrderBy(s => s.SubcategoriaBaseDes)
                    .ToListAsync();

                // IDs are cast to int for the JSON, and a null Icone becomes "". Each category
                // scans the full subcategory list, and the subcategories keep the alphabetical
                // order of the query. A category with no active subcategories gets an empty list.
                var categoriesWithSubcategories = categories.Select(c => new
                {
                    categoriaBaseId = (int)c.CategoriaBaseId,
                    categoriaBaseDes = c.CategoriaBaseDes,
                    categoriaBaseTipo = c.CategoriaBaseTipo,
                    iconId = c.IconId,
                    icone = c.Icone ?? "",
                    subcategorias = allSubcategorias
                        .Where(s => s.CategoriaBaseId == c.CategoriaBaseId)
                        .Select(s => new
                        {
                            subcategoriaBaseId = (int)s.SubcategoriaBaseId,
                            subcategoriaBaseDes = s.SubcategoriaBaseDes,
                            icone = s.Icone ?? "",
                            pluggyCategoryId = s.PluggyCategoryId
                        })
                        .ToList()
                }).ToList();

                return Ok(categoriesWithSubcategories);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error fetching base categories for onboarding");
                return StatusCode(500, new { message = "Erro ao buscar categorias base" });
            }
        }

        // POST: api/onboarding/initialize-user-data
        [HttpPost("initialize-user-data")]
        [Authorize]
        public async Task<IActionResult> InitializeUserData([FromBody] InitializeUserDataRequest request)
        {
            try
            {
                _logger.LogInformation("=== InitializeUserData START ===");

                // The claim must parse as a short. A missing claim, a value of "abc" or an
                // out-of-range value such as "40000" all lead to 401.
                var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
                _logger.LogInformation("UsuarioId from token: {UsuarioId}", usuarioIdClaim);

                if (string.IsNullOrEmpty(usuarioIdClaim) || !short.TryParse(usuarioIdClaim, out var userId))
                {
                    _logger.LogWarning("Unauthorized - invalid userId");
                    return Unauthorized();
                }

                // The user entity is tracked by the context, so the later changes to
                // ReferralSource and OnboardingCompleted are written by the final SaveChangesAsync
                // without an explicit Update.
                var user = await _context.Usuarios.FindAsync(userId);
                if (user == null)
                {
                    _logger.LogWarning("User not found: {UserId}", userId);
                    return NotFound();
                }

                _logger.LogInformation("User found: {UserId}", userId);
                // Both lists in the request are optional; a null list is logged as 0 and its step
                // is skipped.
                _logger.LogInformation("Accounts to create: {AccountCount}", request.Accounts?.Count ?? 0);
                _logger.LogInformation("Categories to select: {CategoryCount}", request.SelectedCategoryIds?.Count ?? 0);

                // Step 1: Create user's accounts
                _logger.LogInformation("Step 1: Creating accounts...");
                if (request.Accounts != null && request.Accounts.Any())
                {
                    // Get the next ContaId for this user
                    int maxContaId = (await _context.Conta
                        .Where(c => c.UsuarioId == userId)
                        .Select(c => (int?)c.ContaId)
                        .MaxAsync()) ?? 0;
                    // The maximum is taken over all of the user's accounts, including deleted
                    // ones, so IDs are not reused. For example, existing ContaIds 1, 2 and 5 give
                    // a next ID of 6.
                    int nextContaId = maxContaId + 1;
                    _logger.LogInformation("Next ContaId: {NextContaId}", nextContaId);

                    // SELECT ContaDes + ContaTipo only — materialized server-side, then
                    // HashSet lookup avoids one SELECT per account in the loop below.
                    var existingContaKeys = await _context.Conta
                        .Where(c => c.UsuarioId == userId && !c.IsDeleted)
                        .Select(c => new { c.ContaDes, c.ContaTipo })
                        .ToListAsync();
                    // The duplicate key is the trimmed lowercase name plus "|" plus the trimmed
                    // type, and the type keeps its case. For example, name " Nubank " with type
                    // "Corrente" gives "nubank|Corrente". A null name contributes an empty string.
                    // Only non-deleted accounts count, so a deleted account's name can be created
                    // again.
                    var existingAccountNames = existingContaKeys
                        .Select(k => k.ContaDes?.Trim().ToLower() + "|" + k.ContaTipo?.Trim())
                        .ToHashSet();

                    foreach (var accountData in request.Accounts)
                    {
                        var key = accountData.ContaDes?.Trim().ToLower() + "|" + accountData.ContaTipo?.Trim();
                        if (existingAccountNames.Contains(key))
                        {
                            _logger.LogInformation("Skipping duplicate account '{AccountName}' ({AccountType}) - already exists for user {UserId}",
                                accountData.ContaDes, accountData.ContaTipo, userId);
                            continue;
                        }
                        // Adding the key here means a repeated name and type within the same
                        // request is also skipped; the first occurrence wins.
                        existingAccountNames.Add(key);

                        _logger.LogInformation("Creating account: {AccountName} with ContaId: {ContaId}", accountData.ContaDes, nextContaId);

                        // The current balance starts equal to the initial balance. A missing
                        // balance or BancoId becomes 0, and UpdatedAt is stored as Unix
                        // milliseconds.
                        var account = new Conta
                        {
                            ContaId = (short)nextContaId++,
                            UsuarioId = userId,
                            ContaDes = accountData.ContaDes,
                            ContaTipo = accountData.ContaTipo,
                            ContaSaldoInicial = (decimal)(accountData.ContaSaldoInicial ?? 0),
                            ContaSaldoAtual = (decimal)(accountData.ContaSaldoInicial ?? 0),
                            IsDeleted = false,
                            BancoId = (short)(accountData.BancoId ?? 0),
                            ContaVencimentoFatura = (short?)accountData.ContaVencimentoFatura,
                            ContaFechamentofatura = FaturaRules.SanitizarDiaDaFatura(accountData.ContaFechamentofatura),
                            SyncId = Guid.NewGuid(),
                            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        };

                        // Add only tracks the entity. It is written at the first later
                        // SaveChangesAsync, which is the category save if categories were selected
                        // and otherwise the final save.
                        _context.Conta.Add(account);
                        _logger.LogInformation("Account added: {AccountName} (ID: {ContaId})", accountData.ContaDes, account.ContaId);
                    }

                    _logger.LogInformation("All accounts added");
                }
                else
                {
                    _logger.LogInformation("No accounts to create");
                }

                // Step 2: Copy selected base categories and their subcategories
                _logger.LogInformation("Step 2: Copying categories and subcategories...");
                if (request.SelectedCategoryIds != null && request.SelectedCategoryIds.Any())
                {
                    _logger.LogInformation("Fetching {CategoryCount} base categories from CategoriaBase...",
                        request.SelectedCategoryIds.Count);

                    // Convert to short for database query (CategoriaBaseId is short)
                    var selectedIdsShort = request.SelectedCategoryIds.Select(id => (short)id).ToList();

                    // Selected IDs that match no base category are ignored. Unlike the GET action,
                    // no status filter is applied to categories here, while the subcategories
                    // below must be active.
                    var baseCategories = await _context.CategoriaBases
                        .Where(c => selectedIdsShort.Contains(c.CategoriaBaseId))
                        .OrderBy(c => c.CategoriaBaseDes)
                        .ToListAsync();

                    var allBaseSubcategorias = await _context.SubcategoriaBases
                        .Where(s => selectedIdsShort.Contains(s.CategoriaBaseId)
                            && s.SubcategoriaBaseStatus)
                        .ToListAsync();

                    _logger.LogInformation("Found {BaseCatCount} base categories and {BaseSubCount} base subcategories",
                        baseCategories.Count, allBaseSubcategorias.Count);

                    // Names are lowercased but not trimmed in this query. The check below compares
                    // them with the trimmed, lowercased base name.
                    var existingCategoryNames = await _context.Categoria
                        .Where(c => c.UsuarioId == userId && !c.IsDeleted)
                        .Select(c => c.CategoriaDes.ToLower())
                        .ToListAsync();

                    // Get the starting CategoriaId for this user
                    int maxCategoriaId = (await _context.Categoria
                        .Where(c => c.UsuarioId == userId)
                        .Select(c => (int?)c.CategoriaId)
                        .MaxAsync()) ?? 0;
                    int nextCategoriaId = maxCategoriaId + 1;

                    _logger.LogInformation("Next CategoriaId: {NextCategoriaId}", nextCategoriaId);

                    // Dictionary to map CategoriaBaseId -> new CategoriaId
                    var categoryIdMap = new Dictionary<short, short>();

                    // Copy selected categories first
                    foreach (var baseCat in baseCategories)
                    {
                        if (existingCategoryNames.Contains(baseCat.CategoriaBaseDes.Trim().ToLower()))
                        {
                            _logger.LogInformation("Skipping base category '{BaseCatDes}' - already exists for user {UserId}",
                                baseCat.CategoriaBaseDes, userId);
                            continue;
                        }

                        var newCategoriaId = (short)nextCategoriaId++;

                        var category = new Categoria
                        {
                            UsuarioId = userId,
                            CategoriaId = newCategoriaId,
                            CategoriaDes = baseCat.CategoriaBaseDes,
                            CategoriaTipo = baseCat.CategoriaBaseTipo,
                            IsDeleted = false,
                            IconId = baseCat.IconId,
                            CategoriaIcoGxi = baseCat.Icone,
                            PluggyCategoryId = baseCat.PluggyCategoryId,
                            SyncId = Guid.NewGuid(),
                            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                        };

                        _context.Categoria.Add(category);
                        // Recording the name prevents two selected base categories with the same
                        // name from both being copied in one request.
                        existingCategoryNames.Add(baseCat.CategoriaBaseDes.ToLower());
                        categoryIdMap[baseCat.CategoriaBaseId] = newCategoriaId;
                    }

                    // Save categories first so we have valid FK references
                    await _context.SaveChangesAsync();
                    _logger.LogInformation("All categories saved. Now cloning subcategories...");

                    // Clone the subcategories of each newly created category
                    int clonedSubcategoriaCount = 0;
                    // Loops once per newly created category, pairing its base ID with the new
                    // user-specific ID.
                    foreach (var kvp in categoryIdMap)
                    {
                        var baseCatId = kvp.Key;
                        var newCatId = kvp.Value;

                        var subcatsForCategory = allBaseSubcategorias.Where(s => s.CategoriaBaseId == baseCatId).ToList();
                        if (!subcatsForCategory.Any())
                            continue;

                        // Get the starting SubcategoriaId for this specific category
                        var maxSubcategoriaIdForCat = (await _context.Subcategoria
                            .Where(s => s.UsuarioId == userId && s.CategoriaId == newCatId)
                            .Select(s => (int?)s.SubcategoriaId)
                            .MaxAsync()) ?? 0;
                        int nextSubcategoriaIdForCat = maxSubcategoriaIdForCat + 1;

                        // Create subcategories for this selected category
                        foreach (var subcat in subcatsForCategory)
                        {
                            var newSubcategoria = new SubCategoria
                            {
                                UsuarioId = userId,
                                CategoriaId = newCatId,
                                SubcategoriaId = (short)nextSubcategoriaIdForCat++,
                                SubcategoriaDes = subcat.SubcategoriaBaseDes,
                                IsDeleted = false,
                                SubcategoriaIcoGxi = subcat.Icone,
                                PluggyCategoryId = subcat.PluggyCategoryId,
                                SyncId = Guid.NewGuid(),
                                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                            };

                            _context.Subcategoria.Add(newSubcategoria);
                            clonedSubcategoriaCount++;
                        }
                    }

                    // The second save is skipped when no subcategory was cloned.
                    if (clonedSubcategoriaCount > 0)
                    {
                        await _context.SaveChangesAsync();
                    }

                    _logger.LogInformation("Cloned {SubcategoriaCount} subcategories for user {UserId}",
                        clonedSubcategoriaCount, userId);
                }

                // Step 3: Save referral source (if provided)
                if (!string.IsNullOrWhiteSpace(request.ReferralSource))
                {
                    // Only a non-blank value overwrites the field; a blank or missing value keeps
                    // whatever was stored before.
                    user.ReferralSource = request.ReferralSource;
                    _logger.LogInformation("Referral source saved: {ReferralSource}", request.ReferralSource);
                }

                // Step 4: Mark onboarding as completed
                _logger.LogInformation("Step 4: Marking onboarding as complete");
                // The user is flagged as completed even if nothing was created, for example when
                // both lists are empty or every entry was a duplicate.
                user.OnboardingCompleted = true;

                // Save all changes
                _logger.LogInformation("Saving all changes to database...");
                // Saves the user changes, plus the accounts when no categories were selected. Rows
                // from earlier saves are already stored, so if this call throws, the method
                // returns 500 with those rows in place and the flag unset. Calling again then
                // skips them as duplicates by name.
                await _context.SaveChangesAsync();
                _logger.LogInformation("Changes saved successfully");

                _logger.LogInformation("=== InitializeUserData SUCCESS ===");
                return Ok(new { message = "Dados inicializados com sucesso" });
            }
            catch (Exception ex)
            {
                // The exception is logged whole, and then its message, stack trace and inner
                // message are logged as separate entries.
                _logger.LogError(ex, "=== ERROR in InitializeUserData ===");
                _logger.LogError("Error message: {ErrorMessage}", ex.Message);
                _logger.LogError("Stack trace: {StackTrace}", ex.StackTrace);
                if (ex.InnerException != null)
                {
                    _logger.LogError("Inner exception: {InnerException}", ex.InnerException.Message);
                }
                // Unlike the GET actions, the 500 body here also carries the exception message in
                // an error field.
                return StatusCode(500, new { message = "Erro ao inicializar dados do usuário", error = ex.Message });
            }
        }
    }
}
