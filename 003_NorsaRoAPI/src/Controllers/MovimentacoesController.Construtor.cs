using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.SharedAccount;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Dependências e auxiliares comuns das partes do MovimentacoesController.
/// </summary>
public partial class MovimentacoesController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly ILogger<MovimentacoesController> _logger;
    private readonly ISharedAccountResolver _sharedResolver;
    private readonly IAppAuditLogger _audit;
    private readonly IFaturaEscritaGuard _faturaGuard;
    private readonly IAttachmentStorage _minioStorage;
    private readonly IConfiguration _configuration;
    private readonly ITransactionMatchingService _matchingService;

    public MovimentacoesController(AlvaVanContext context, ILogger<MovimentacoesController> logger,
        ISharedAccountResolver sharedResolver, IAppAuditLogger audit, IFaturaEscritaGuard faturaGuard,
        IAttachmentStorage minioStorage, IConfiguration configuration, ITransactionMatchingService matchingService)
    {
        _context = context;
        _logger = logger;
        _sharedResolver = sharedResolver;
        _audit = audit;
        _faturaGuard = faturaGuard;
        _minioStorage = minioStorage;
        _configuration = configuration;
        _matchingService = matchingService;
    }

    /// <summary>UsuarioId do token; 0 quando ausente ou inválido.</summary>
    private short GetUsuarioId()
    {
        var claim = User.Claims.FirstOrDefault(c => c.Type == "UsuarioId");
        return short.TryParse(claim?.Value, out short userId) ? userId : (short)0;
    }

    /// <summary>
    /// Dono efetivo de uma escrita: o próprio usuário, ou o titular informado quando o usuário é
    /// Collaborator na conta dele. Null = sem permissão.
    /// </summary>
    private async Task<short?> ResolveWriteOwnerAsync(short me, short? ownerUsuarioId, short? contaId)
    {
        if (ownerUsuarioId is null or 0 || ownerUsuarioId == me) return me;
        var role = await _sharedResolver.ResolveRoleAsync(me, ownerUsuarioId.Value, contaId ?? 0);
        return role == AccessRole.Collaborator ? ownerUsuarioId.Value : null;
    }

    /// <summary>
    /// Lançamento do colaborador na conta do titular: a categoria/subcategoria enviadas são do
    /// colaborador; devolve nome e tipo delas (ou o erro a responder).
    /// </summary>
    private async Task<(ActionResult? erro, string? categoria, string? subcategoria, string? tipo)> ResolveCollaboratorCategoryAsync(
        short ownerUsuarioId, short colaboradorId, short categoriaId, short? subcategoriaId)
    {
        if (categoriaId <= 0) return (null, null, null, null);
        var cat = await _context.Categoria.AsNoTracking()
            .FirstOrDefaultAsync(c => c.UsuarioId == colaboradorId && c.CategoriaId == categoriaId && !c.IsDeleted);
        if (cat == null)
            return (BadRequest(new { message = "Categoria não encontrada." }), null, null, null);
        string? sub = null;
        if (subcategoriaId.GetValueOrDefault() > 0)
            sub = await _context.Subcategoria.AsNoTracking()
                .Where(s => s.UsuarioId == colaboradorId && s.CategoriaId == categoriaId && s.SubcategoriaId == subcategoriaId)
                .Select(s => s.SubcategoriaDes).FirstOrDefaultAsync();
        return (null, cat.CategoriaDes, sub, cat.CategoriaTipo);
    }

    /// <summary>Marca os registros alterados para o sync (UpdatedAt em epoch ms).</summary>
    private static void UpdateLastModified(List<object> records)
    {
        var agora = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var m in records.OfType<Movimentacao>()) m.UpdatedAt = agora;
    }
}
