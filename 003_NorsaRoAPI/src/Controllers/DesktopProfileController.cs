/*
 * Manages the person profiles of a local desktop install: one database holds the rows of every
 * profile, while IProfileRegistry keeps the registered profile ids and which one is active. Each
 * endpoint answers 404 outside the Local edition. SignIn, Criar and Trocar settle the active
 * profile in the registry and return a LocalProfileResponse carrying a JWT from EmitirToken, whose
 * UsuarioId claim is what endpoints such as DesktopOpenFinanceController read back. Apagar removes
 * an inactive profile's rows from every mapped table with a UsuarioId column inside one
 * transaction, then drops its stored cloud account and notifies the cloud.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Desktop;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Text.Json;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Perfis de pessoa da instalação desktop (1 banco, N perfis lógicos).
/// Sem login próprio: os endpoints são AllowAnonymous e só respondem na edição Local.
/// </summary>
[ApiController]
[Route("api/Desktop/profile")]
public class DesktopProfileController : ControllerBase
{
    private readonly AlvaVanContext _context;
    private readonly IEditionService _edition;
    private readonly IConfiguration _configuration;
    private readonly ILogger<DesktopProfileController> _logger;
    /// <summary>
    /// The registry decides which profiles belong to this install; database rows are checked
    /// against it, and Trocar prunes entries whose row is gone.
    /// </summary>
    private readonly IProfileRegistry _registry;
    private readonly INuvemEndpoints _nuvem;
    private readonly IContaNuvemStore _contas;
    private readonly IHttpClientFactory _http;
    public DesktopProfileController(
        AlvaVanContext context, IEditionService edition, IConfiguration configuration,
        ILogger<DesktopProfileController> logger, IProfileRegistry registry,
        INuvemEndpoints nuvem, IContaNuvemStore contas, IHttpClientFactory http)
    {
        _http = http;
        _context = context;
        _edition = edition;
        _configuration = configuration;
        _logger = logger;
        _registry = registry;
        _nuvem = nuvem;
        _contas = contas;
    }

    /// <summary>Perfil em uso. Sem perfil ativo: entra no primeiro perfil registrado presente
    /// no banco; se nenhum estiver presente, exige escolha (Conflict).</summary>
    [HttpPost("signin")]
    [AllowAnonymous]
    public async Task<ActionResult<LocalProfileResponse>> SignIn()
    {
        if (!_edition.IsLocal) return NotFound();

        Usuario? usuario = null;

        // Perfil que o desktop já estava usando (continua de onde parou).
        short? ativo = _registry.ActiveId;
        // A stored active id whose user row is missing or soft-deleted is ignored, and control
        // falls through to the registry scan below.
        if (ativo.HasValue)
            usuario = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == ativo.Value && !u.IsDeleted);

        bool primeiroAcesso = false;

        if (usuario == null)
        {
            // When several profiles are registered, the order of this list decides which one is
            // picked.
            var registrados = _registry.List();

            if (registrados.Count > 0)
            {
                // Registro em disco: entra no primeiro perfil registrado que existe no banco.
                // Aqui não tem "primeiro perfil".
                foreach (var p in registrados)
                {
                    usuario = await _context.Usuarios
                        .FirstOrDefaultAsync(u => u.UsuarioId == p.UsuarioId && !u.IsDeleted);
                    if (usuario != null) break;
                }
                // Registered profiles exist but none has a live row, so the call answers 409 and
                // leaves both registry and database untouched instead of guessing or creating a
                // profile.
                if (usuario == null)
                {
                    _logger.LogError(
                        "[DESKTOP] registro tem {N} perfil(is), nenhum presente no banco", registrados.Count);
                    return Conflict(new { mensagem = "O registro de perfis não corresponde aos dados deste computador. Nenhum dado foi alterado. Abra a tela de Perfis para escolher." });
                }
                _registry.SetActive(usuario.UsuarioId);
            }
            else
            {
                // Sem registro (1ª execução, ou registro perdido): reusa o legado se houver.
                // Sem legado e com vínculo obrigatório, vai para a tela de vínculo em vez
                // de criar o perfil "Eu".
                usuario = await _context.Usuarios
                    .Where(u => !u.IsDeleted).OrderBy(u => u.UsuarioId).FirstOrDefaultAsync();

                // Here there is no registry and no live user: the database is empty or every user
                // is soft-deleted.
                if (usuario == null)
                {
                    if (_nuvem.VinculoObrigatorio)
                    {
                        _logger.LogInformation("[DESKTOP] primeiro acesso sem perfil: exigindo vinculo com conta");
                        // This response carries only PrecisaVincular; Token is empty, UsuarioId is
                        // 0 and nothing is registered.
                        return Ok(new LocalProfileResponse { PrecisaVincular = true });
                    }
                    usuario = await CriarPerfilLocalAsync("Eu");
                    primeiroAcesso = true;
                    _logger.LogInformation("[DESKTOP] perfil local criado (UsuarioId={Id})", usuario!.UsuarioId);
                }
                // The reused or newly created user is registered under its trimmed name, falling
                // back to Eu, and made active, so later sign-ins take the first branch.
                _registry.Register(usuario.UsuarioId, (usuario.UsuarioNome ?? "Eu").Trim());
                _registry.SetActive(usuario.UsuarioId);
            }
        }

        // Marca o perfil como acessado agora.
        _registry.TouchAccess(usuario.UsuarioId);

        // PrimeiroAcesso is true only when this call created the Eu profile.
        return Ok(new LocalProfileResponse
        {
            UsuarioId = usuario.UsuarioId,
            Nome = (usuario.UsuarioNome ?? "Eu").Trim(),
            Token = EmitirToken(usuario),
            PrimeiroAcesso = primeiroAcesso
        });
    }

    /// <summary>Dados do perfil para a tela de apagar: nome, se pode ser apagado (não é o
    /// ativo nem o único), contagens do que será removido e o que permanece.</summary>
    [HttpGet("{usuarioId}/resumo")]
    [AllowAnonymous]
    public async Task<ActionResult<object>> Resumo(short usuarioId)
    {
        if (!_edition.IsLocal) return NotFound();
        // Only registered ids are summarized; an id that is registered but absent from the
        // database still answers, with an empty name.
        if (!_registry.IsRegistered(usuarioId))
            return NotFound(new { mensagem = "Esse perfil não existe nesta instalação." });

        var usuario = await _context.Usuarios.AsNoTracking().FirstOrDefaultAsync(u => u.UsuarioId == usuarioId);
        var movs = _context.Movimentacaos.AsNoTracking().Where(m => m.UsuarioId == usuarioId);
        int lancamentos = await movs.CountAsync();
        DateTime? primeiro = null, ultimo = null;
        // Min and Max run only when the count is positive, so a profile with no entries reports
        // null first and last dates.
        if (lancamentos > 0)
        {
            primeiro = await movs.MinAsync(m => m.MovimentacaoData);
            ultimo = await movs.MaxAsync(m => m.MovimentacaoData);
        }

        short? ativo = _registry.ActiveId;
        bool ehAtivo = ativo.HasValue && ativo.Value == usuarioId;
        bool ehUnico = _registry.List().Count <= 1;
        // The active-profile message takes precedence. ehUnico tests for at most one entry, so it
        // also holds when the registry is empty.
        string? bloqueio = ehAtivo ? "Este é o perfil em uso. Troque de perfil antes de apagá-lo."
            : ehUnico ? "É o único perfil da instalação — apagar deixaria o aplicativo sem ninguém para entrar."
            : null;

        // These counts and the lists below are informational; Apagar itself deletes from every
        // table with a UsuarioId column, not only these.
        int contas = await _context.Conta.AsNoTracking().CountAsync(c => c.UsuarioId == usuarioId);
        int cats = await _context.Categoria.AsNoTracking().CountAsync(c => c.UsuarioId == usuarioId);
        int planejamentos = await _context.Planejamentos.AsNoTracking().CountAsync(p => p.UsuarioId == usuarioId);
        int metas = await _context.Metas.AsNoTracking().CountAsync(m => m.UsuarioId == usuarioId);

        return Ok(new
        {
            usuarioId,
            nome = (usuario?.UsuarioNome ?? "").Trim(),
            permitido = bloqueio == null,
            mensagem = bloqueio,
            contas,
            lancamentos,
            categorias = cats,
            planejamentos,
            metas,
            primeiroLancamento = primeiro,
            ultimoLancamento = ultimo,
            // O que apagar o perfil remove.
            apagaria = DesktopBackupController.BackupInclui,
            // O que segue no aplicativo.
            permaneceNoAplicativo = DesktopBackupController.BackupNaoInclui
        });
    }

    /// <summary>Perfis desta instalação.</summary>
    [HttpGet("list")]
    [AllowAnonymous]
    public ActionResult<object> Listar()
    {
        if (!_edition.IsLocal) return NotFound();
        // Returns the registry's view only, without checking which listed ids still exist in the
        // database.
        return Ok(new { ativoId = _registry.ActiveId, perfis = _registry.List() });
    }

    [HttpPost("create")]
    [AllowAnonymous]
    public async Task<ActionResult<LocalProfileResponse>> Criar([FromBody] NovoPerfilRequest req)
    {
        if (!_edition.IsLocal) return NotFound();
        // A missing body or a blank name becomes "Novo perfil"; names are not checked for
        // duplicates.
        string nome = string.IsNullOrWhiteSpace(req?.Nome) ? "Novo perfil" : req!.Nome.Trim();

        // The profile is created, registered and made active in one call, so it is the one in use
        // afterwards, and PrimeiroAcesso is always true.
        var usuario = await CriarPerfilLocalAsync(nome);
        _registry.Register(usuario.UsuarioId, nome);
        _registry.SetActive(usuario.UsuarioId);
        _logger.LogInformation("[DESKTOP] perfil criado (UsuarioId={Id})", usuario.UsuarioId);

        return Ok(new LocalProfileResponse
        {
            UsuarioId = usuario.UsuarioId,
            Nome = nome,
            Token = EmitirToken(usuario),
            PrimeiroAcesso = true
        });
    }

    [HttpPost("switch/{usuarioId}")]
    [AllowAnonymous]
    public async Task<ActionResult<LocalProfileResponse>> Trocar(short usuarioId)
    {
        if (!_edition.IsLocal) return NotFound();
        // Unlike Resumo, an unknown id here gives 400 rather than 404.
        if (!_registry.IsRegistered(usuarioId))
            return BadRequest(new { mensagem = "Esse perfil não existe nesta instalação." });

        var usuario = await _context.Usuarios
            .FirstOrDefaultAsync(u => u.UsuarioId == usuarioId && !u.IsDeleted);
        if (usuario == null)
        {
            // Registrado mas sumiu do banco — poda do registro.
            _registry.Remove(usuarioId);
            return BadRequest(new { mensagem = "Esse perfil não existe mais no banco." });
        }

        // Only a profile confirmed live in the database becomes active.
        _registry.SetActive(usuarioId);
        // Marca o perfil como acessado agora.
        _registry.TouchAccess(usuarioId);
        return Ok(new LocalProfileResponse
        {
            UsuarioId = usuario.UsuarioId,
            Nome = (usuario.UsuarioNome ?? "Eu").Trim(),
            Token = EmitirToken(usuario),
            PrimeiroAcesso = false
        });
    }

    /// <summary>Apaga um perfil e TODOS os dados dele nesta instalação. Varre toda entidade
    /// do modelo com coluna UsuarioId — nada fica órfão.</summary>
    [HttpDelete("{usuarioId}")]
    [AllowAnonymous]
    public async Task<IActionResult> Apagar(short usuarioId, [FromBody] ApagarPerfilRequest req)
    {
        if (!_edition.IsLocal) return NotFound();
        // The guards run in order: unknown id, then active profile, then last remaining profile.
        // Each answers 400 before anything is read from the database.
        if (!_registry.IsRegistered(usuarioId))
            return BadRequest(new { mensagem = "Esse perfil não existe nesta instalação." });
        if (_registry.ActiveId == usuarioId)
            return BadRequest(new { mensagem = "Não dá para apagar o perfil em uso. Troque de perfil primeiro." });
        if (_registry.List().Count <= 1)
            return BadRequest(new { mensagem = "É o único perfil da instalação." });

        var usuario = await _context.Usuarios.FirstOrDefaultAsync(u => u.UsuarioId == usuarioId);
        string nome = (usuario?.UsuarioNome ?? "").Trim();
        // The typed confirmation must equal the stored name exactly, case included, after both are
        // trimmed. If the user row is missing, the stored name is empty, so a blank confirmation
        // passes.
        if (!string.Equals((req?.ConfirmarNome ?? "").Trim(), nome, StringComparison.Ordinal))
            return BadRequest(new { mensagem = "Digite o nome do perfil exatamente como aparece." });

        int apagadas = 0;
        // One transaction covers every raw delete and the user removal, so a failure in any table
        // rolls all of them back.
        await using var transacao = await _context.Database.BeginTransactionAsync();
        // As chaves estrangeiras só são conferidas no commit, então a ordem das tabelas não importa.
        await _context.Database.ExecuteSqlRawAsync("PRAGMA defer_foreign_keys = ON");
        // Tables come from the EF model rather than a fixed list, so every mapped entity with a
        // UsuarioId property is swept.
        foreach (var entidade in _context.Model.GetEntityTypes())
        {
            // Owned types live in their owner's table, so only the owner is considered.
            if (entidade.IsOwned()) continue;
            string? tabela = entidade.GetTableName();
            // Entities without a table or a primary key are skipped.
            if (string.IsNullOrEmpty(tabela) || entidade.FindPrimaryKey() == null) continue;
            // The Usuario row is removed after the loop through the tracked entity, not by raw
            // SQL.
            if (string.Equals(tabela, "Usuario", StringComparison.OrdinalIgnoreCase)) continue;

            // The column is found by property name, ignoring case, and then mapped to its real
            // column name below.
            var prop = entidade.GetProperties().FirstOrDefault(p =>
                p.Name.Equals("UsuarioId", StringComparison.OrdinalIgnoreCase));
            if (prop == null) continue;

            try
            {
                // Table and column names come from model metadata and are quoted into the SQL,
                // while the profile id is passed as parameter {0}. apagadas sums the affected rows
                // across all tables.
                apagadas += await _context.Database.ExecuteSqlRawAsync(
                    $"DELETE FROM \"{tabela}\" WHERE \"{prop.GetColumnName()}\" = {{0}}", usuarioId);
            }
            catch (Exception ex)
            {
                // Falha ao limpar a tabela: registra e desfaz toda a remoção.
                _logger.LogWarning("[DESKTOP] limpeza de {Tabela} falhou: {Erro}",
                    tabela, ex.GetBaseException().Message);
                // The failing table and error are logged, the transaction is rolled back and 500
                // is returned, leaving the registry and cloud account as they were.
                await transacao.RollbackAsync();
                return StatusCode(500, new { mensagem = "Não foi possível apagar o perfil. Nenhum dado foi alterado." });
            }
        }

        // If the user row was already gone, only its dependent rows are deleted.
        if (usuario != null)
        {
            _context.Usuarios.Remove(usuario);
            await _context.SaveChangesAsync();
        }
        await transacao.CommitAsync();

        // Se o perfil era vinculado à nuvem, avisa a nuvem para desfazer o vínculo.
        var contaNuvem = _contas.Ler(usuarioId);
        // The cloud account is read first to keep its refresh token, then deleted locally whether
        // or not the notice below succeeds.
        _contas.Apagar(usuarioId);
        // The cloud is notified only when a refresh token was stored and cloud endpoints are
        // configured.
        if (!string.IsNullOrWhiteSpace(contaNuvem?.RefreshToken) && _nuvem.Configurado)
        {
            try
            {
                var cliente = _http.CreateClient();
                cliente.Timeout = TimeSpan.FromSeconds(10);
                // The response status is not inspected. Only an exception, such as the ten-second
                // timeout, is logged, and the deletion still reports success.
                await cliente.PostAsJsonAsync(
                    _nuvem.ApiUrl + "/api/Desktop/vinculo/desvincular",
                    new { refreshToken = contaNuvem!.RefreshToken });
            }
            catch (Exception ex)
            {
                _logger.LogInformation("[DESKTOP] nao consegui avisar a nuvem do perfil {Id} apagado: {Erro}",
                    usuarioId, ex.GetBaseException().Message);
            }
        }

        // The registry entry is removed last; linhasRemovidas counts raw-deleted rows and excludes
        // the Usuario row.
        _registry.Remove(usuarioId);
        _logger.LogInformation("[DESKTOP] perfil {Id} apagado ({Linhas} linhas)", usuarioId, apagadas);
        return Ok(new { usuarioId, linhasRemovidas = apagadas });
    }

    /// <summary>
    /// Every profile created by this controller goes through LocalProfileFactory on the shared
    /// context.
    /// </summary>
    private Task<Usuario> CriarPerfilLocalAsync(string nome = "Eu")
        => new LocalProfileFactory(_context).CriarAsync(nome, true);

    private string EmitirToken(Usuario usuario)
    {
        // A missing Jwt:Key throws, so no token is issued without it.
        var jwtKey = _configuration["Jwt:Key"]
            ?? throw new InvalidOperationException("Jwt:Key ausente no ambiente Desktop.");

        var creds = new SigningCredentials(
            new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey)), SecurityAlgorithms.HmacSha256);

        // A null UsuarioPrimeiroAcesso becomes "false" and a missing role becomes User. The jti is
        // a fresh GUID, so two calls for the same user never produce the same token.
        var claims = new List<Claim>
        {
            new("sub", usuario.UsuarioEmail),
            new("UsuarioId", usuario.UsuarioId.ToString()),
            new("UsuarioPrimeiroAcesso", (usuario.UsuarioPrimeiroAcesso ?? false).ToString().ToLower()),
            new(ClaimTypes.Role, usuario.UsuarioRole ?? "User"),
            new("jti", Guid.NewGuid().ToString())
        };

        // Issuer and audience fall back to fixed defaults when unset; the token expires 365 days
        // after DateTimeHelper.Now and is signed with HMAC-SHA256.
        var token = new JwtSecurityToken(
            issuer: _configuration["Jwt:Issuer"] ?? "moneygenie.local",
            audience: _configuration["Jwt:Audience"] ?? "moneygenie-desktop",
            claims: claims,
            expires: DateTimeHelper.Now.AddDays(365),
            signingCredentials: creds);

        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
