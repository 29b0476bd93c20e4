/*
 * Exposes Admin-role HTTP endpoints that read and maintain four tables through one EF Core
 * context: reference rates, progressive IR bands, monthly IR reducers and product cost rules. Each
 * table follows the same pattern. GET lists rows not flagged IsDeleted, POST zeroes the key and
 * stamps a fresh SyncId before inserting, PUT loads by id and copies chosen fields onto the
 * tracked entity, and DELETE only sets IsDeleted. Rate writes also pass through AutoCalculateRates
 * before saving, so the stored monthly and daily rates are derived from the annual one. Each write
 * action persists its changes with SaveChangesAsync before returning.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Controllers;

/// <summary>
/// Admin-only CRUD for investment reference rates, IR progressive table, and cost/product rules.
/// </summary>
[ApiController]
[Route("api/Admin/Investimentos")]
[Authorize(Roles = "Admin")]
public class InvestimentoAdminController : ControllerBase
{
    /// <summary>
    /// Database context used by every endpoint; each write action calls SaveChangesAsync on it
    /// before responding.
    /// </summary>
    private readonly AlvaVanContext _context;
    private readonly ILogger<InvestimentoAdminController> _logger;

    public InvestimentoAdminController(AlvaVanContext context, ILogger<InvestimentoAdminController> logger)
    {
        _context = context;
        _logger = logger;
    }

    // =========================================================================
    // RATES ADMIN
    // =========================================================================

    [HttpGet("TaxasReferencia")]
    public async Task<IActionResult> GetTaxas([FromQuery] string? indexador, [FromQuery] int? limit)
    {
        // Newest period first, then by indexer within a period; the optional indexer filter below
        // is added after ordering and still runs as one query.
        var query = _context.InvestimentoTaxasReferencia
            .Where(t => !t.IsDeleted)
            .OrderByDescending(t => t.TaxaMesAno)
            .ThenBy(t => t.TaxaIndexador)
            .AsQueryable();

        if (!string.IsNullOrEmpty(indexador))
        {
            query = query.Where(t => t.TaxaIndexador == indexador);
        }

        // A missing limit falls back to 100 rows; the cap applies after filtering, so with an
        // indexer it returns that indexer's most recent periods.
        return Ok(await query.Take(limit ?? 100).ToListAsync());
    }

    [HttpPost("TaxasReferencia")]
    public async Task<IActionResult> CreateTaxa([FromBody] InvestimentoTaxaReferencia taxa)
    {
        // Uniqueness is checked per indexer and period among rows that are not soft-deleted, so a
        // deleted rate for the same pair does not block re-creating it; a match returns 409.
        var exists = await _context.InvestimentoTaxasReferencia
            .AnyAsync(t => t.TaxaIndexador == taxa.TaxaIndexador
                        && t.TaxaMesAno == taxa.TaxaMesAno
                        && !t.IsDeleted);

        if (exists)
            return Conflict($"Já existe uma taxa {taxa.TaxaIndexador} para o período {taxa.TaxaMesAno}.");

        // Zeroing the key discards any id sent by the client so EF Core treats the row as new.
        taxa.TaxaId = 0;
        // Two timestamps are kept, DataAtualizacao as a UTC DateTime and UpdatedAt as Unix
        // milliseconds; the new SyncId gives the row an identity separate from the database key.
        taxa.DataAtualizacao = DateTime.UtcNow;
        taxa.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        taxa.SyncId = Guid.NewGuid();

        // Must run before Add and SaveChangesAsync so the derived monthly and daily rates are the
        // ones stored, logged and returned.
        AutoCalculateRates(taxa);

        _context.InvestimentoTaxasReferencia.Add(taxa);
        await _context.SaveChangesAsync();

        _logger.LogInformation("[ADMIN] Created rate {Indexer} {MesAno} (Anual={Anual}%, Mensal={Mensal}%)",
            taxa.TaxaIndexador, taxa.TaxaMesAno, taxa.TaxaAnual, taxa.TaxaMensal);

        return Ok(taxa);
    }

    [HttpPut("TaxasReferencia/{id}")]
    public async Task<IActionResult> UpdateTaxa(int id, [FromBody] InvestimentoTaxaReferencia dto)
    {
        // FindAsync looks up by key only and does not check IsDeleted, so a soft-deleted rate is
        // still found and updated here.
        var taxa = await _context.InvestimentoTaxasReferencia.FindAsync(id);
        if (taxa == null) return NotFound();

        // Only these fields come from the body; TaxaId, SyncId and IsDeleted keep their stored
        // values. Because TaxaDiaria is copied before AutoCalculateRates runs, a non-zero daily
        // rate in the body survives, while null or 0 is recomputed.
        taxa.TaxaIndexador = dto.TaxaIndexador;
        taxa.TaxaMesAno = dto.TaxaMesAno;
        taxa.TaxaAnual = dto.TaxaAnual;
        taxa.TaxaMensal = dto.TaxaMensal;
        taxa.TaxaDiaria = dto.TaxaDiaria;
        taxa.DataAtualizacao = DateTime.UtcNow;
        taxa.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        AutoCalculateRates(taxa);

        await _context.SaveChangesAsync();

        _logger.LogInformation("[ADMIN] Updated rate {Indexer} {MesAno} (Anual={Anual}%, Mensal={Mensal}%)",
            taxa.TaxaIndexador, taxa.TaxaMesAno, taxa.TaxaAnual, taxa.TaxaMensal);

        return Ok(taxa);
    }

    /// <summary>
    /// Derives equivalent compound rates from the annual percentage a. Monthly is ((1 +
    /// a/100)^(1/12) - 1) * 100, rounded to 4 places, so a = 12 gives 0.9489. Daily uses 252
    /// periods a year, so a = 12 gives ((1.12)^(1/252) - 1) * 100 ≈ 0.044982 at 6 places.
    /// </summary>
    private static void AutoCalculateRates(InvestimentoTaxaReferencia taxa)
    {
        // With an annual rate of zero or below nothing is derived, and the monthly and daily
        // values supplied are stored unchanged.
        if (taxa.TaxaAnual > 0)
        {
            // The power is computed in double because decimal has no Pow, and the result is cast
            // back to decimal. Any monthly rate supplied by the caller is overwritten here.
            var calcMensal = (decimal)(Math.Pow((double)(1 + taxa.TaxaAnual / 100m), 1.0 / 12.0) - 1) * 100m;
            taxa.TaxaMensal = Math.Round(calcMensal, 4);

            // Unlike the monthly rate, an explicit daily rate is kept; only a missing or zero one
            // is filled in.
            if (taxa.TaxaDiaria == null || taxa.TaxaDiaria == 0)
            {
                var calcDiaria = (decimal)(Math.Pow((double)(1 + taxa.TaxaAnual / 100m), 1.0 / 252.0) - 1) * 100m;
                taxa.TaxaDiaria = Math.Round(calcDiaria, 6);
            }
        }
    }

    /// <summary>
    /// Soft delete: the row stays in the table and is only hidden from the list endpoint by its
    /// IsDeleted filter. Calling this again on the same id still returns 200.
    /// </summary>
    [HttpDelete("TaxasReferencia/{id}")]
    public async Task<IActionResult> DeleteTaxa(int id)
    {
        var taxa = await _context.InvestimentoTaxasReferencia.FindAsync(id);
        if (taxa == null) return NotFound();

        taxa.IsDeleted = true;

        await _context.SaveChangesAsync();
        return Ok();
    }

    // =========================================================================
    // IR PROGRESSIVE TABLE CRUD
    // =========================================================================

    [HttpGet("TabelaIR")]
    public async Task<IActionResult> GetTabelaIR([FromQuery] int? ano)
    {
        // Orders by year descending, then band order. With no year given, the response holds the
        // bands of every year, newest year first and each year's bands in sequence.
        var query = _context.IRPFTabelaProgressiva
            .Where(t => !t.IsDeleted)
            .OrderByDescending(t => t.AnoVigencia)
            .ThenBy(t => t.FaixaOrdem)
            .AsQueryable();

        // Filtrar por ano se fornecido (sem fallback)
        if (ano.HasValue)
        {
            query = query.Where(t => t.AnoVigencia == ano.Value);
        }

        var items = await query.ToListAsync();
        return Ok(items);
    }

    [HttpPost("TabelaIR")]
    public async Task<IActionResult> CreateFaixa([FromBody] IRPFTabelaProgressiva faixa)
    {
        // Apart from the zeroed key and the new SyncId, the band is inserted exactly as sent; no
        // duplicate lookup is made, unlike rate creation.
        faixa.FaixaId = 0;
        faixa.SyncId = Guid.NewGuid();
        _context.IRPFTabelaProgressiva.Add(faixa);
        await _context.SaveChangesAsync();

        _logger.LogInformation("[ADMIN] Created IR faixa {Ano} order {Ordem}", faixa.AnoVigencia, faixa.FaixaOrdem);
        return Ok(faixa);
    }

    [HttpPut("TabelaIR/{id}")]
    public async Task<IActionResult> UpdateFaixa(int id, [FromBody] IRPFTabelaProgressiva dto)
    {
        var faixa = await _context.IRPFTabelaProgressiva.FindAsync(id);
        if (faixa == null) return NotFound();

        // Copies the bounds, rate and deduction from the body; SyncId and IsDeleted keep their
        // stored values.
        faixa.AnoVigencia = dto.AnoVigencia;
        faixa.FaixaOrdem = dto.FaixaOrdem;
        faixa.LimiteInferior = dto.LimiteInferior;
        faixa.LimiteSuperior = dto.LimiteSuperior;
        faixa.Aliquota = dto.Aliquota;
        faixa.ParcelaDeduzir = dto.ParcelaDeduzir;
        await _context.SaveChangesAsync();

        return Ok(faixa);
    }

    [HttpDelete("TabelaIR/{id}")]
    public async Task<IActionResult> DeleteFaixa(int id)
    {
        var faixa = await _context.IRPFTabelaProgressiva.FindAsync(id);
        if (faixa == null) return NotFound();
        faixa.IsDeleted = true;

        await _context.SaveChangesAsync();
        return Ok();
    }

    // =========================================================================
    // IR REDUTOR MENSAL CRUD
    // =========================================================================

    [HttpGet("RedutorIR")]
    public async Task<IActionResult> GetRedutores([FromQuery] int? ano)
    {
        // Same listing rule as the IR table: rows not deleted, newest year first, then band order,
        // optionally limited to one year.
        var query = _context.IRPFRedutorMensal
            .Where(r => !r.IsDeleted)
            .OrderByDescending(r => r.AnoVigencia)
            .ThenBy(r => r.FaixaOrdem)
            .AsQueryable();

        if (ano.HasValue)
        {
            query = query.Where(r => r.AnoVigencia == ano.Value);
        }

        var items = await query.ToListAsync();
        return Ok(items);
    }

    [HttpPost("RedutorIR")]
    public async Task<IActionResult> CreateRedutor([FromBody] IRPFRedutorMensal redutor)
    {
        // Same insert pattern as the IR bands: the client key is discarded, a new SyncId is
        // assigned, and nothing else is checked.
        redutor.RedutorId = 0;
        redutor.SyncId = Guid.NewGuid();
        _context.IRPFRedutorMensal.Add(redutor);
        await _context.SaveChangesAsync();

        _logger.LogInformation("[ADMIN] Created redutor {Ano} faixa {Ordem} type {Tipo}",
            redutor.AnoVigencia, redutor.FaixaOrdem, redutor.RedutorTipo);
        return Ok(redutor);
    }

    [HttpPut("RedutorIR/{id}")]
    public async Task<IActionResult> UpdateRedutor(int id, [FromBody] IRPFRedutorMensal dto)
    {
        var redutor = await _context.IRPFRedutorMensal.FindAsync(id);
        if (redutor == null) return NotFound();

        // Every editable field, including the type, fixed amount, both coefficients and the
        // description, is replaced, so a field left out of the body overwrites the stored value
        // with whatever the model binds by default.
        redutor.AnoVigencia = dto.AnoVigencia;
        redutor.FaixaOrdem = dto.FaixaOrdem;
        redutor.LimiteInferior = dto.LimiteInferior;
        redutor.LimiteSuperior = dto.LimiteSuperior;
        redutor.RedutorTipo = dto.RedutorTipo;
        redutor.RedutorFixo = dto.RedutorFixo;
        redutor.RedutorCoefA = dto.RedutorCoefA;
        redutor.RedutorCoefB = dto.RedutorCoefB;
        redutor.Descricao = dto.Descricao;
        await _context.SaveChangesAsync();

        return Ok(redutor);
    }

    [HttpDelete("RedutorIR/{id}")]
    public async Task<IActionResult> DeleteRedutor(int id)
    {
        var redutor = await _context.IRPFRedutorMensal.FindAsync(id);
        if (redutor == null) return NotFound();
        redutor.IsDeleted = true;

        await _context.SaveChangesAsync();
        return Ok();
    }

    // =========================================================================
    // PRODUCTS (Regras de Custos) ADMIN CRUD
    // =========================================================================

    [HttpGet("Produtos")]
    public async Task<IActionResult> GetProdutos()
    {
        // Sorted by Ordem. Only IsDeleted filters the list, so rows with Ativo set to false are
        // still returned.
        var produtos = await _context.InvestimentoProdutoRegras
            .Where(p => !p.IsDeleted)
            .OrderBy(p => p.Ordem)
            .ToListAsync();
        return Ok(produtos);
    }

    [HttpPost("Produtos")]
    public async Task<IActionResult> CreateProduto([FromBody] InvestimentoProdutoRegra produto)
    {
        // Products get a DataAtualizacao stamp on create but, unlike rates, no UpdatedAt value.
        produto.ProdutoRegraId = 0;
        produto.DataAtualizacao = DateTime.UtcNow;
        produto.SyncId = Guid.NewGuid();

        _context.InvestimentoProdutoRegras.Add(produto);
        await _context.SaveChangesAsync();

        _logger.LogInformation("[ADMIN] Created product {Code} ({Name})", produto.ProdutoCodigo, produto.ProdutoNome);
        return Ok(produto);
    }

    [HttpPut("Produtos/{id}")]
    public async Task<IActionResult> UpdateProduto(int id, [FromBody] InvestimentoProdutoRegra dto)
    {
        var produto = await _context.InvestimentoProdutoRegras.FindAsync(id);
        if (produto == null) return NotFound();

        // Every rule field, including Ativo and Ordem, is taken from the body. Ativo is a separate
        // switch from the IsDeleted flag that DELETE sets.
        produto.ProdutoCodigo = dto.ProdutoCodigo;
        produto.ProdutoNome = dto.ProdutoNome;
        produto.ProdutoGrupo = dto.ProdutoGrupo;
        produto.IndexadoresPermitidos = dto.IndexadoresPermitidos;
        produto.IndexadorPadrao = dto.IndexadorPadrao;
        produto.IRTipo = dto.IRTipo;
        produto.IRAliquotaFixa = dto.IRAliquotaFixa;
        produto.IOFAplicavel = dto.IOFAplicavel;
        produto.ComeCotasAplicavel = dto.ComeCotasAplicavel;
        produto.GarantiaFGC = dto.GarantiaFGC;
        produto.LiquidezPadrao = dto.LiquidezPadrao;
        produto.Emoji = dto.Emoji;
        produto.CorHex = dto.CorHex;
        produto.Ordem = dto.Ordem;
        produto.Ativo = dto.Ativo;
        produto.DataAtualizacao = DateTime.UtcNow;

        await _context.SaveChangesAsync();
        return Ok(produto);
    }

    [HttpDelete("Produtos/{id}")]
    public async Task<IActionResult> DeleteProduto(int id)
    {
        // Same soft delete as the other tables: only IsDeleted changes, and GetProdutos stops
        // listing the row.
        var produto = await _context.InvestimentoProdutoRegras.FindAsync(id);
        if (produto == null) return NotFound();
        produto.IsDeleted = true;

        await _context.SaveChangesAsync();
        return Ok();
    }

}
