/*
 * Serves in-app announcements: admins create, edit, delete and inspect them, and each signed-in
 * user gets the ones aimed at them and not yet seen. The user is always identified by the
 * "UsuarioId" claim of the token, never by the request body or route. The user feed loads active,
 * in-date announcements and the user's viewed ids from the database, then filters in memory by
 * platform header, signup date, first-access state and days since last login. Marking an
 * announcement as viewed adds a NovidadeVisualizacao row, which removes it from later feeds and
 * feeds the view and click statistics.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller because of the class-level Authorize; the admin
    /// actions add a Roles = "Admin" check on top of it.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class NovidadesController : ControllerBase
    {
        /// <summary>
        /// All reads and writes go through this context, and nothing is stored until an action
        /// calls SaveChangesAsync on it.
        /// </summary>
        private readonly AlvaVanContext _context;

        public NovidadesController(AlvaVanContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns null when the claim is missing, is not numeric or does not fit a short (for
        /// example "40000"), and each caller turns that null into 401.
        /// </summary>
        private short? GetAuthenticatedUsuarioId()
        {
            var usuarioIdClaim = User.FindFirst("UsuarioId")?.Value;
            return short.TryParse(usuarioIdClaim, out var usuarioId) ? usuarioId : null;
        }

        // GET: api/novidades/para-usuario/{usuarioId}
        // Retorna novidades relevantes para o usuário
        [HttpGet("para-usuario/{usuarioId}")]
        public async Task<ActionResult<List<NovidadeAnuncioDTO>>> GetAnunciosParaUsuario(short usuarioId)
        {
            // The token decides whose feed this is.
            var authenticatedUserId = GetAuthenticatedUsuarioId();
            if (authenticatedUserId == null)
                return Unauthorized();

            // The route value is overwritten, so any number in the URL yields the caller's own
            // feed and never another user's.
            usuarioId = authenticatedUserId.Value;

            // Buscar dados do usuário
            var usuario = await _context.Usuarios
                .FirstOrDefaultAsync(u => u.UsuarioId == usuarioId);

            // The claim can name a user id that has no row in Usuarios, so this guards the later
            // reads of usuario's fields.
            if (usuario == null)
                return NotFound("Usuário não encontrado");

            // Calcular dias desde o último login
            var agora = Helpers.DateTimeHelper.Now;
            // TotalDays is fractional: a last login 10.5 days before agora gives 10.5, not 10, and
            // the absence thresholds below compare against that value.
            var diasDesdeUltimoLogin = usuario.LastAppLogin.HasValue
                ? (agora - usuario.LastAppLogin.Value).TotalDays
                : 999; // Se nunca logou, consideramos muitos dias

            // Verificar se é novo usuário (primeira vez logando ou flag de primeiro acesso)
            var ehNovoUsuario = !usuario.LastAppLogin.HasValue || (usuario.UsuarioPrimeiroAcesso ?? false);

            // Buscar anúncios ativos dentro do período válido
            var anunciosDisponiveis = await _context.NovidadeAnuncios
                .Where(a => a.Ativo)
                .Where(a => !a.DataInicio.HasValue || a.DataInicio.Value <= agora)
                .Where(a => !a.DataFim.HasValue || a.DataFim.Value >= agora)
                .OrderBy(a => a.Ordem)
                .ToListAsync();

            // Buscar visualizações do usuário para filtrar
            var visualizados = await _context.Set<NovidadeVisualizacao>()
                .Where(v => v.UsuarioId == usuarioId)
                .Select(v => v.NovidadeAnuncioId)
                .ToListAsync();

            // Detectar plataforma pelo header X-Platform
            var platform = Request.Headers["X-Platform"].ToString()?.Trim().ToLowerInvariant();
            // The header is trimmed and lower-cased first, so " Android " counts as android; a
            // missing header becomes an empty string.
            var isAndroid = platform == "android";
            var isIOS = platform == "ios";
            // Web is the fallback for any value other than android or ios, including an empty or
            // absent header.
            var isWeb = !isAndroid && !isIOS;

            // Filtrar anúncios relevantes para o usuário
            var anunciosRelevantes = anunciosDisponiveis
                .Where(a => !visualizados.Contains(a.NovidadeAnuncioId)) // Ainda não visualizado
                .Where(a =>
                {
                    // Filtrar por plataforma
                    if (isAndroid && !a.ExibirAndroid) return false;
                    // A platform flag set to false hides the announcement on that platform even if
                    // one of the audience rules below would match.
                    if (isIOS && !a.ExibirIOS) return false;
                    if (isWeb && !a.ExibirWeb) return false;

                    // Usuário antigo: só exibe se foi criado ANTES do anúncio
                    if (a.ApenasUsuariosAntigos)
                    {
                        // Se o usuário foi criado depois do anúncio, não exibe
                        if (usuario.UsuarioDataCriacao.HasValue && a.DataInicio.HasValue)
                        {
                            // A user created on or after the announcement's DataInicio is
                            // excluded. If either date is missing nothing is excluded here, and a
                            // passing announcement still needs one of the audience rules below.
                            if (usuario.UsuarioDataCriacao.Value >= a.DataInicio.Value)
                                return false;
                        }
                    }

                    // Exibir para todos
                    if (a.ExibirParaTodos) return true;

                    // Exibir para novos usuários
                    if (a.ExibirParaNovos && ehNovoUsuario) return true;

                    // Exibir para usuários frequentes (não usa há X dias)
                    if (a.DiasMaximoAusenciaFrequente.HasValue && !ehNovoUsuario)
                    {
                        // Worked case: with DiasMaximoAusenciaFrequente 7, a user last seen 3.2
                        // days ago matches (3.2 <= 7), but one last seen 10.5 days ago does not
                        // and falls through to the inactive rule.
                        if (diasDesdeUltimoLogin <= a.DiasMaximoAusenciaFrequente.Value)
                            return true;
                    }

                    // Exibir para usuários inativos (não usa há Y dias)
                    if (a.DiasMinimoAusenciaInativo.HasValue && !ehNovoUsuario)
                    {
                        // Worked case: with DiasMinimoAusenciaInativo 10, a user absent 10.5 days
                        // matches (10.5 >= 10). New users skip both day rules because of the
                        // !ehNovoUsuario test.
                        if (diasDesdeUltimoLogin >= a.DiasMinimoAusenciaInativo.Value)
                            return true;
                    }

                    // An announcement with none of the audience rules set, or whose rules don't
                    // fit this user, is not shown.
                    return false;
                })
                .Select(a => new NovidadeAnuncioDTO
                {
                    NovidadeAnuncioId = a.NovidadeAnuncioId,
                    Titulo = a.Titulo,
                    Descricao = a.Descricao,
                    DescricaoCurta = a.DescricaoCurta,
                    ImagemUrl = a.ImagemUrl,
                    IconeBootstrap = a.IconeBootstrap,
                    CorTema = a.CorTema,
                    Ordem = a.Ordem,
                    LinkAcao = a.LinkAcao,
                    TextoBotaoAcao = a.TextoBotaoAcao
                })
                .ToList();

            // Where and Select keep the Ordem sort from the database query, so the client gets the
            // list in display order.
            return Ok(anunciosRelevantes);
        }

        // POST: api/novidades/marcar-visualizado
        // Marca um anúncio como visualizado pelo usuário
        [HttpPost("marcar-visualizado")]
        public async Task<IActionResult> MarcarComoVisualizado([FromBody] MarcarVisualizadoRequest request)
        {
            // The user comes from the token claim; the request body supplies only the announcement
            // id and the click flag.
            var usuarioId = GetAuthenticatedUsuarioId();
            if (usuarioId == null)
                return Unauthorized();

            // Verificar se já foi visualizado
            var jaVisualizado = await _context.Set<NovidadeVisualizacao>()
                .AnyAsync(v => v.UsuarioId == usuarioId.Value &&
                              v.NovidadeAnuncioId == request.NovidadeAnuncioId);

            // A repeat call returns 200 rather than an error, and it leaves the stored row
            // unchanged, including its CliqueAcao value.
            if (jaVisualizado)
                return Ok(new { message = "Já marcado como visualizado" });

            // DataVisualizacao is the time of the first recorded view, taken from the same clock
            // the feed uses for its date checks.
            var visualizacao = new NovidadeVisualizacao
            {
                UsuarioId = usuarioId.Value,
                NovidadeAnuncioId = request.NovidadeAnuncioId,
                DataVisualizacao = Helpers.DateTimeHelper.Now,
                CliqueAcao = request.CliqueAcao
            };

            _context.Set<NovidadeVisualizacao>().Add(visualizacao);
            // Once this commits, GetAnunciosParaUsuario leaves the announcement out for this user,
            // because it appears in that user's viewed ids.
            await _context.SaveChangesAsync();

            return Ok(new { message = "Visualização registrada com sucesso" });
        }

        // GET: api/novidades/admin/listar
        // Lista todos os anúncios (apenas admin)
        [HttpGet("admin/listar")]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<List<NovidadeAnuncioAdminDTO>>> ListarTodos()
        {
            // Inactive and out-of-date announcements are included too. The Visualizacoes.Count in
            // the projection is computed by the query for each announcement, without loading the
            // view rows.
            var anuncios = await _context.NovidadeAnuncios
                .OrderBy(a => a.Ordem)
                .Select(a => new NovidadeAnuncioAdminDTO
                {
                    NovidadeAnuncioId = a.NovidadeAnuncioId,
                    Titulo = a.Titulo,
                    Descricao = a.Descricao,
                    DescricaoCurta = a.DescricaoCurta,
                    ImagemUrl = a.ImagemUrl,
                    IconeBootstrap = a.IconeBootstrap,
                    CorTema = a.CorTema,
                    Ordem = a.Ordem,
                    Ativo = a.Ativo,
                    DataCriacao = a.DataCriacao,
                    DataInicio = a.DataInicio,
                    DataFim = a.DataFim,
                    ExibirParaNovos = a.ExibirParaNovos,
                    DiasMaximoAusenciaFrequente = a.DiasMaximoAusenciaFrequente,
                    DiasMinimoAusenciaInativo = a.DiasMinimoAusenciaInativo,
                    ExibirParaTodos = a.ExibirParaTodos,
                    ApenasUsuariosAntigos = a.ApenasUsuariosAntigos,
                    ExibirWeb = a.ExibirWeb,
                    ExibirAndroid = a.ExibirAndroid,
                    ExibirIOS = a.ExibirIOS,
                    LinkAcao = a.LinkAcao,
                    TextoBotaoAcao = a.TextoBotaoAcao,
                    TotalVisualizacoes = a.Visualizacoes.Count
                })
                .ToListAsync();

            // An empty table gives 200 with an empty list, not 404.
            return Ok(anuncios);
        }

        // GET: api/novidades/admin/{id}
        [HttpGet("admin/{id}")]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<NovidadeAnuncioAdminDTO>> ObterPorId(int id)
        {
            // The same projection as ListarTodos, limited to one id, so both admin reads return
            // the same shape and view count.
            var anuncio = await _context.NovidadeAnuncios
                .Where(a => a.NovidadeAnuncioId == id)
                .Select(a => new NovidadeAnuncioAdminDTO
                {
                    NovidadeAnuncioId = a.NovidadeAnuncioId,
                    Titulo = a.Titulo,
                    Descricao = a.Descricao,
                    DescricaoCurta = a.DescricaoCurta,
                    ImagemUrl = a.ImagemUrl,
                    IconeBootstrap = a.IconeBootstrap,
                    CorTema = a.CorTema,
                    Ordem = a.Ordem,
                    Ativo = a.Ativo,
                    DataCriacao = a.DataCriacao,
                    DataInicio = a.DataInicio,
                    DataFim = a.DataFim,
                    ExibirParaNovos = a.ExibirParaNovos,
                    DiasMaximoAusenciaFrequente = a.DiasMaximoAusenciaFrequente,
                    DiasMinimoAusenciaInativo = a.DiasMinimoAusenciaInativo,
                    ExibirParaTodos = a.ExibirParaTodos,
                    ApenasUsuariosAntigos = a.ApenasUsuariosAntigos,
                    ExibirWeb = a.ExibirWeb,
                    ExibirAndroid = a.ExibirAndroid,
                    ExibirIOS = a.ExibirIOS,
                    LinkAcao = a.LinkAcao,
                    TextoBotaoAcao = a.TextoBotaoAcao,
                    TotalVisualizacoes = a.Visualizacoes.Count
                })
                .FirstOrDefaultAsync();

            if (anuncio == null)
                return NotFound();

            // 404 is returned only when no announcement has this id; inactive or expired ones are
            // still returned.
            return Ok(anuncio);
        }

        // POST: api/novidades/admin/criar
        [HttpPost("admin/criar")]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<NovidadeAnuncio>> Criar([FromBody] NovidadeAnuncioCreateDTO dto)
        {
            // DataCriacao is set by the server because the create DTO has no such field. Fields
            // the client leaves out keep the DTO defaults: active and visible on all three
            // platforms, with every audience flag false.
            var anuncio = new NovidadeAnuncio
            {
                Titulo = dto.Titulo,
                Descricao = dto.Descricao,
                DescricaoCurta = dto.DescricaoCurta,
                ImagemUrl = dto.ImagemUrl,
                IconeBootstrap = dto.IconeBootstrap,
                CorTema = dto.CorTema,
                Ordem = dto.Ordem,
                Ativo = dto.Ativo,
                DataCriacao = Helpers.DateTimeHelper.Now,
                DataInicio = dto.DataInicio,
                DataFim = dto.DataFim,
                ExibirParaNovos = dto.ExibirParaNovos,
                DiasMaximoAusenciaFrequente = dto.DiasMaximoAusenciaFrequente,
                DiasMinimoAusenciaInativo = dto.DiasMinimoAusenciaInativo,
                ExibirParaTodos = dto.ExibirParaTodos,
                ApenasUsuariosAntigos = dto.ApenasUsuariosAntigos,
                ExibirWeb = dto.ExibirWeb,
                ExibirAndroid = dto.ExibirAndroid,
                ExibirIOS = dto.ExibirIOS,
                LinkAcao = dto.LinkAcao,
                TextoBotaoAcao = dto.TextoBotaoAcao
            };

            // The key is read from anuncio only after SaveChangesAsync, which is where a key
            // generated by the database is filled in.
            _context.NovidadeAnuncios.Add(anuncio);
            await _context.SaveChangesAsync();

            // The Location header points at ObterPorId for the new id, and the body is the saved
            // entity itself rather than a DTO.
            return CreatedAtAction(nameof(ObterPorId), new { id = anuncio.NovidadeAnuncioId }, anuncio);
        }

        // PUT: api/novidades/admin/{id}
        [HttpPut("admin/{id}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Atualizar(int id, [FromBody] NovidadeAnuncioCreateDTO dto)
        {
            // FindAsync looks the entity up by primary key and returns null for an unknown id,
            // which becomes 404.
            var anuncio = await _context.NovidadeAnuncios.FindAsync(id);
            if (anuncio == null)
                return NotFound();

            // Every field is replaced from the DTO. A property left out of the JSON becomes its
            // DTO default or null, not its old value; only DataCriacao and the key are kept.
            anuncio.Titulo = dto.Titulo;
            anuncio.Descricao = dto.Descricao;
            anuncio.DescricaoCurta = dto.DescricaoCurta;
            anuncio.ImagemUrl = dto.ImagemUrl;
            anuncio.IconeBootstrap = dto.IconeBootstrap;
            anuncio.CorTema = dto.CorTema;
            anuncio.Ordem = dto.Ordem;
            anuncio.Ativo = dto.Ativo;
            anuncio.DataInicio = dto.DataInicio;
            anuncio.DataFim = dto.DataFim;
            anuncio.ExibirParaNovos = dto.ExibirParaNovos;
            anuncio.DiasMaximoAusenciaFrequente = dto.DiasMaximoAusenciaFrequente;
            anuncio.DiasMinimoAusenciaInativo = dto.DiasMinimoAusenciaInativo;
            anuncio.ExibirParaTodos = dto.ExibirParaTodos;
            anuncio.ApenasUsuariosAntigos = dto.ApenasUsuariosAntigos;
            anuncio.ExibirWeb = dto.ExibirWeb;
            anuncio.ExibirAndroid = dto.ExibirAndroid;
            anuncio.ExibirIOS = dto.ExibirIOS;
            anuncio.LinkAcao = dto.LinkAcao;
            anuncio.TextoBotaoAcao = dto.TextoBotaoAcao;

            // The entity returned by FindAsync is tracked, so setting its properties is enough for
            // SaveChangesAsync to write them.
            await _context.SaveChangesAsync();
            return Ok(anuncio);
        }

        // DELETE: api/novidades/admin/{id}
        [HttpDelete("admin/{id}")]
        [Authorize(Roles = "Admin")]
        public async Task<IActionResult> Deletar(int id)
        {
            var anuncio = await _context.NovidadeAnuncios.FindAsync(id);
            if (anuncio == null)
                return NotFound();

            // Only the announcement itself is removed here.
            _context.NovidadeAnuncios.Remove(anuncio);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        // GET: api/novidades/admin/{id}/estatisticas
        [HttpGet("admin/{id}/estatisticas")]
        [Authorize(Roles = "Admin")]
        public async Task<ActionResult<object>> ObterEstatisticas(int id)
        {
            // Include loads every view row of this announcement into memory, because the counts
            // and the latest date below are computed in C#.
            var anuncio = await _context.NovidadeAnuncios
                .Include(a => a.Visualizacoes)
                .FirstOrDefaultAsync(a => a.NovidadeAnuncioId == id);

            if (anuncio == null)
                return NotFound();

            var totalVisualizacoes = anuncio.Visualizacoes.Count;
            // A null CliqueAcao counts as no click, and so does false.
            var totalCliquesAcao = anuncio.Visualizacoes.Count(v => v.CliqueAcao == true);
            // Worked case: 3 clicks out of 8 views gives 3 / 8 * 100 = 37.5. With no views the
            // rate is 0, which avoids dividing by zero.
            var taxaClique = totalVisualizacoes > 0 ? (double)totalCliquesAcao / totalVisualizacoes * 100 : 0;

            // The result is an anonymous object, so its JSON property names come from the names
            // used here.
            return Ok(new
            {
                anuncioId = anuncio.NovidadeAnuncioId,
                titulo = anuncio.Titulo,
                totalVisualizacoes,
                totalCliques = totalCliquesAcao,
                taxaClique = Math.Round(taxaClique, 2),
                ultimaVisualizacao = anuncio.Visualizacoes.Any()
                    ? anuncio.Visualizacoes.Max(v => v.DataVisualizacao)
                    : (DateTime?)null
            });
        }
    }

    // DTOs
    public class NovidadeAnuncioDTO
    {
        /// <summary>
        /// Public view of an announcement, returned by GetAnunciosParaUsuario; it carries none of
        /// the targeting fields or dates used by the filter.
        /// </summary>
        public int NovidadeAnuncioId { get; set; }
        public string Titulo { get; set; }
        public string Descricao { get; set; }
        public string DescricaoCurta { get; set; }
        public string ImagemUrl { get; set; }
        public string IconeBootstrap { get; set; }
        public string CorTema { get; set; }
        public int Ordem { get; set; }
        public string LinkAcao { get; set; }
        public string TextoBotaoAcao { get; set; }
    }

    /// <summary>
    /// Used by both Criar and Atualizar, so on update these defaults also apply to any property the
    /// client leaves out.
    /// </summary>
    public class NovidadeAnuncioCreateDTO
    {
        public string Titulo { get; set; }
        public string Descricao { get; set; }
        public string DescricaoCurta { get; set; }
        public string ImagemUrl { get; set; }
        public string IconeBootstrap { get; set; }
        public string CorTema { get; set; }
        public int Ordem { get; set; }
        /// <summary>
        /// A client that omits Ativo creates, or updates to, an active announcement.
        /// </summary>
        public bool Ativo { get; set; } = true;
        public DateTime? DataInicio { get; set; }
        public DateTime? DataFim { get; set; }
        public bool ExibirParaNovos { get; set; }
        public int? DiasMaximoAusenciaFrequente { get; set; }
        public int? DiasMinimoAusenciaInativo { get; set; }
        public bool ExibirParaTodos { get; set; }
        public bool ApenasUsuariosAntigos { get; set; }
        /// <summary>
        /// Visibility defaults to all three platforms unless the client sets a flag to false.
        /// </summary>
        public bool ExibirWeb { get; set; } = true;
        public bool ExibirAndroid { get; set; } = true;
        public bool ExibirIOS { get; set; } = true;
        public string LinkAcao { get; set; }
        public string TextoBotaoAcao { get; set; }
    }

    /// <summary>
    /// Request body for MarcarComoVisualizado.
    /// </summary>
    public class MarcarVisualizadoRequest
    {
        public short UsuarioId { get; set; }
        public int NovidadeAnuncioId { get; set; }
        /// <summary>
        /// Stored unchanged on the view row; ObterEstatisticas counts a click only when it is true.
        /// </summary>
        public bool? CliqueAcao { get; set; }
    }

    /// <summary>
    /// Admin view of an announcement, filled by ListarTodos and ObterPorId with every stored field
    /// plus a view count.
    /// </summary>
    public class NovidadeAnuncioAdminDTO
    {
        public int NovidadeAnuncioId { get; set; }
        public string Titulo { get; set; }
        public string Descricao { get; set; }
        public string DescricaoCurta { get; set; }
        public string ImagemUrl { get; set; }
        public string IconeBootstrap { get; set; }
        public string CorTema { get; set; }
        public int Ordem { get; set; }
        public bool Ativo { get; set; }
        public DateTime DataCriacao { get; set; }
        public DateTime? DataInicio { get; set; }
        public DateTime? DataFim { get; set; }
        public bool ExibirParaNovos { get; set; }
        public int? DiasMaximoAusenciaFrequente { get; set; }
        public int? DiasMinimoAusenciaInativo { get; set; }
        public bool ExibirParaTodos { get; set; }
        public bool ApenasUsuariosAntigos { get; set; }
        /// <summary>
        /// These defaults are always overwritten by the query projections that fill this DTO.
        /// </summary>
        public bool ExibirWeb { get; set; } = true;
        public bool ExibirAndroid { get; set; } = true;
        public bool ExibirIOS { get; set; } = true;
        public string LinkAcao { get; set; }
        public string TextoBotaoAcao { get; set; }
        /// <summary>
        /// Number of view rows for the announcement, computed by the query, not stored on it.
        /// </summary>
        public int TotalVisualizacoes { get; set; }
    }
}
