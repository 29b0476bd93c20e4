/*
 * Serves report-builder data for the signed-in user, identified through the "UsuarioId" claim read
 * by GetUsuarioId. Query loads that user's movements for a period, narrows them by account,
 * category, subcategories, status and flow direction, and caps the result at 5000 rows. It then
 * builds one dictionary per movement holding only the fields that ParseFields accepted from the
 * whitelist in _allowedFields, and computes the totals from those same loaded rows. Metadata
 * returns the user's accounts, non-deleted categories, the static field definitions and the
 * aggregation options.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models.DTOs;
using System.Security.Claims;

namespace NorsaRo.API.Controllers;

// =============================================================================
// REPORT DATA CONTROLLER - Endpoint genérico para o Report Builder
// =============================================================================
// Retorna dados crus (flat rows) para pivot/group-by no frontend.
// O frontend faz toda a agregação dinâmica com base na configuração do usuário.
// =============================================================================

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class ReportDataController : ControllerBase
{
    /// <summary>
    /// Every query below is filtered by the caller's user id, so one user never reads another's
    /// rows through this context.
    /// </summary>
    private readonly AlvaVanContext _context;
    private readonly ILogger<ReportDataController> _logger;

    public ReportDataController(AlvaVanContext context, ILogger<ReportDataController> logger)
    {
        _context = context;
        _logger = logger;
    }

    /// <summary>
    /// A missing or empty claim throws UnauthorizedAccessException, and short.Parse throws if the
    /// claim is not a whole number within short range (for example "40000").
    /// </summary>
    private short GetUsuarioId()
    {
        var usuarioId = User.FindFirst("UsuarioId")?.Value;
        if (string.IsNullOrEmpty(usuarioId))
            throw new UnauthorizedAccessException("UsuarioId não encontrado no token JWT");
        return short.Parse(usuarioId);
    }

    /// <summary>
    /// Retorna dados crus de movimentações para pivot no frontend.
    /// Suporta campos dinâmicos, filtros e limite de linhas.
    /// </summary>
    [HttpGet("Query")]
    public async Task<ActionResult<ReportDataResultDTO>> Query(
        DateTime? dataInicio,
        DateTime? dataFim,
        short? contaId,
        short? categoriaId,
        [FromQuery] List<short>? subcategoriaIds,
        string? tipoFluxo,
        bool somenteEfetivados = false,
        bool includeTransfers = false,
        string? fields = null,
        int maxRows = 5000)
    {
        // Resolved before any query so that an invalid token stops the request before the database
        // is touched.
        var usuarioId = GetUsuarioId();

        var now = DateTime.Now;
        var start = dataInicio ?? new DateTime(now.Year, now.Month, 1);
        // With no dates, the period is the current month in server local time: on 15 March, start
        // is 1 March 00:00 and end is 1 April minus one tick, so the inclusive <= covers all of 31
        // March. A caller-supplied dataFim is used unchanged, so a midnight value includes nothing
        // later that day.
        var end = dataFim ?? new DateTime(now.Year, now.Month, 1).AddMonths(1).AddTicks(-1);

        _logger.LogInformation("[REPORT-DATA] Query: User={UserId}, Period={Start}-{End}", usuarioId, start.ToString("yyyy-MM-dd"), end.ToString("yyyy-MM-dd"));

        // Parse requested fields
        var requestedFields = ParseFields(fields);

        // === BASE QUERY ===
        var query = _context.Movimentacaos
            .Include(m => m.Categoria)
            .Include(m => m.SubCategoria)
            .Include(m => m.Conta)
            .Where(m => m.UsuarioId == usuarioId
                     && m.MovimentacaoData >= start
                     && m.MovimentacaoData <= end
                     && !m.IsDeleted
                     && !m.MovimentacaoControle); // Exclui cabeçalhos de fatura (Pai)

        // By default, transfers, balance adjustments and rows whose stored category text is
        // "Ajuste de Saldo" are hidden; includeTransfers=true keeps them.
        if (!includeTransfers)
        {
            query = query.Where(m => m.MovimentacaoTag != "TRANSFERENCIA" && m.MovimentacaoTag != "AJUSTE" && m.MovimentacaoCategoria != "Ajuste de Saldo");
        }

        if (contaId.HasValue)
        {
            query = query.Where(m => m.ContaId == contaId.Value);
        }

        if (categoriaId.HasValue)
        {
            query = query.Where(m => m.CategoriaId == categoriaId.Value);
        }

        // A null or empty list applies no filter, but any non-empty list also drops movements that
        // have no subcategory.
        if (subcategoriaIds != null && subcategoriaIds.Any())
        {
            query = query.Where(m => m.SubcategoriaId.HasValue && subcategoriaIds.Contains(m.SubcategoriaId.Value));
        }

        if (somenteEfetivados)
        {
            // "C" marks a consolidated (effective) movement, matching the "posicao" and "status"
            // labels built below.
            query = query.Where(m => m.MovimentacaoPosicao == "C");
        }

        // RECEITA keeps only values > 0 and DESPESA only values < 0, so zero-value movements match
        // neither; any other text adds no filter.
        if (!string.IsNullOrEmpty(tipoFluxo) && tipoFluxo != "ALL")
        {
            if (tipoFluxo == "RECEITA")
                query = query.Where(m => m.MovimentacaoValor > 0);
            else if (tipoFluxo == "DESPESA")
                query = query.Where(m => m.MovimentacaoValor < 0);
        }

        // Newest first, with the id as a tie-break so the cut made by Take is stable between
        // calls; a maxRows above 5000 is reduced to 5000.
        var rawData = await query
            .OrderByDescending(m => m.MovimentacaoData)
            .ThenByDescending(m => m.MovimentacaoId)
            .Take(Math.Min(maxRows, 5000))  // Safety cap
            .ToListAsync();

        // === BUILD FLAT ROWS ===
        var rows = new List<Dictionary<string, object?>>(rawData.Count);

        foreach (var m in rawData)
        {
            // One dictionary per movement, with keys in the order the fields were requested.
            var row = new Dictionary<string, object?>();

            // ParseFields keeps the caller's spelling, but the switch below compares exactly, so a
            // key sent as "VALOR" passes the whitelist yet falls to the default arm and is stored
            // as null.
            foreach (var field in requestedFields)
            {
                // Names fall back from the linked entity to the text stored on the movement, then
                // to a placeholder. "tipo" treats zero as Receita. "semanaDoMes" is (day-1)/7+1,
                // so day 15 gives 3 and day 29 gives 5. "parcela" becomes, for example, "2/10"
                // only when the total is above 1, and is null otherwise.
                row[field] = field switch
                {
                    "id"            => m.MovimentacaoId,
                    "data"          => m.MovimentacaoData.ToString("yyyy-MM-dd"),
                    "valor"         => m.MovimentacaoValor,
                    "valorAbsoluto" => Math.Abs(m.MovimentacaoValor),
                    "descricao"     => m.MovimentacaoDesc?.Trim(),
                    "categoria"     => m.Categoria?.CategoriaDes?.Trim() ?? m.MovimentacaoCategoria?.Trim() ?? "Sem Categoria",
                    "categoriaId"   => m.CategoriaId,
                    "subcategoria"  => m.SubCategoria?.SubcategoriaDes?.Trim() ?? m.MovimentacaoSubcategoria?.Trim(),
                    "subcategoriaId" => m.SubcategoriaId,
                    "conta"         => m.Conta?.ContaDes?.Trim() ?? m.MovimentacaoConta?.Trim() ?? "Sem Conta",
                    "contaId"       => m.ContaId,
                    "contaTipo"     => m.Conta?.ContaTipo?.Trim(),
                    "tipo"          => m.MovimentacaoValor >= 0 ? "Receita" : "Despesa",
                    "posicao"       => m.MovimentacaoPosicao?.Trim() == "C" ? "Consolidado" : "Pendente",
                    "tag"           => m.MovimentacaoTag?.Trim(),
                    "despesaFixa"   => m.MovimentacaoDespfixa,
                    "mesAno"        => m.MovimentacaoData.ToString("MMM/yyyy", _ptBR),
                    "diaSemana"     => _diasSemana[(int)m.MovimentacaoData.DayOfWeek],
                    "semanaDoMes"   => (m.MovimentacaoData.Day - 1) / 7 + 1,
                    "parcela"       => m.MovimentacaoParcTot > 1 ? $"{m.MovimentacaoParcatual}/{m.MovimentacaoParcTot}" : null,
                    "status"        => m.MovimentacaoPosicao?.Trim() == "C" ? "Efetivado" : "Pendente",
                    _               => null
                };
            }

            // Rows line up one-to-one with rawData, so the summary below describes exactly the
            // rows returned.
            rows.Add(row);
        }

        // === SUMMARY ===
        var summary = new ReportSummaryDTO
        {
            TotalReceitas   = rawData.Where(m => m.MovimentacaoValor > 0).Sum(m => m.MovimentacaoValor),
            TotalDespesas   = Math.Abs(rawData.Where(m => m.MovimentacaoValor < 0).Sum(m => m.MovimentacaoValor)),
            QtdMovimentacoes = rawData.Count,
            QtdCategorias   = rawData.Where(m => m.CategoriaId.HasValue).Select(m => m.CategoriaId).Distinct().Count(),
            QtdContas       = rawData.Where(m => m.ContaId.HasValue).Select(m => m.ContaId).Distinct().Count()
        };
        // Totals come from the capped rawData, not the whole period. Expenses are stored as
        // positive amounts, so +1000, -300 and -200 give receitas 1000, despesas 500 and saldo
        // 500. Zero values are counted in QtdMovimentacoes but in neither total.
        summary.SaldoPeriodo = summary.TotalReceitas - summary.TotalDespesas;

        // TotalRows equals Rows.Count, which is after the 5000 cap has been applied.
        return new ReportDataResultDTO
        {
            Fields    = requestedFields,
            Rows      = rows,
            Summary   = summary,
            TotalRows = rawData.Count
        };
    }

    /// <summary>
    /// Retorna metadados disponíveis para o Report Builder (campos, categorias, contas, etc.)
    /// </summary>
    [HttpGet("Metadata")]
    public async Task<ActionResult<ReportMetadataDTO>> Metadata()
    {
        var usuarioId = GetUsuarioId();

        // Accounts are not filtered on IsDeleted, unlike the categories below, and are returned
        // sorted by description.
        var contas = await _context.Conta
            .Where(c => c.UsuarioId == usuarioId)
            .OrderBy(c => c.ContaDes)
            .Select(c => new OptionDTO { Id = c.ContaId, Label = c.ContaDes, Tipo = c.ContaTipo })
            .ToListAsync();

        var categorias = await _context.Categoria
            .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted)
            .OrderBy(c => c.CategoriaDes)
            .Select(c => new OptionDTO { Id = c.CategoriaId, Label = c.CategoriaDes })
            .ToListAsync();

        // These five aggregation keys are the only ones advertised. Query itself returns
        // unaggregated rows and applies none of them.
        return new ReportMetadataDTO
        {
            AvailableFields = GetFieldDefinitions(),
            Contas          = contas,
            Categorias      = categorias,
            Aggregations    = new List<AggregationOptionDTO>
            {
                new() { Key = "sum",   Label = "Soma",       Icon = "bi-calculator" },
                new() { Key = "avg",   Label = "Média",      Icon = "bi-dash-lg" },
                new() { Key = "count", Label = "Contagem",   Icon = "bi-hash" },
                new() { Key = "min",   Label = "Mínimo",     Icon = "bi-arrow-down" },
                new() { Key = "max",   Label = "Máximo",     Icon = "bi-arrow-up" },
            }
        };
    }

    // =========================================================================
    // HELPERS
    // =========================================================================

    private static readonly System.Globalization.CultureInfo _ptBR = new("pt-BR");
    /// <summary>
    /// Indexed by (int)DayOfWeek, where Sunday is 0, so the order must stay Sunday through
    /// Saturday.
    /// </summary>
    private static readonly string[] _diasSemana = { "Domingo", "Segunda", "Terça", "Quarta", "Quinta", "Sexta", "Sábado" };
    /// <summary>
    /// Case-insensitive whitelist for ParseFields. A key added here also needs an arm in the Query
    /// switch, or it will always come back as null.
    /// </summary>
    private static readonly HashSet<string> _allowedFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "data", "valor", "valorAbsoluto", "descricao", "categoria", "categoriaId",
        "subcategoria", "subcategoriaId", "conta", "contaId", "contaTipo",
        "tipo", "posicao", "tag", "despesaFixa", "mesAno", "diaSemana", "semanaDoMes",
        "parcela", "status", "id"
    };

    /// <summary>
    /// Blank input yields ten default fields. Otherwise the text is split on commas, entries are
    /// trimmed, unknown keys are dropped, and duplicates are removed ignoring case with the first
    /// spelling kept. For example, "valor, Data ,x,VALOR" becomes ["valor","Data"]. If every entry
    /// is unknown, the list is empty and each row is an empty dictionary.
    /// </summary>
    private List<string> ParseFields(string? fieldsParam)
    {
        if (string.IsNullOrWhiteSpace(fieldsParam))
        {
            // Default fields
            return new List<string>
            {
                "data", "valor", "valorAbsoluto", "descricao", "categoria",
                "subcategoria", "conta", "tipo", "posicao", "mesAno"
            };
        }

        return fieldsParam
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(f => _allowedFields.Contains(f))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Describes 15 of the 21 whitelisted keys. id, categoriaId, subcategoriaId, contaId, parcela
    /// and status are still accepted by Query but are not listed here. Only the two metric fields
    /// are marked CanAggregate.
    /// </summary>
    private static List<FieldMetadataDTO> GetFieldDefinitions()
    {
        return new List<FieldMetadataDTO>
        {
            // === Dimensões Temporais ===
            new() { Key = "data",   Label = "Data",      Type = "date",   Group = "Tempo", Icon = "bi-calendar3",      CanGroupBy = true, CanFilter = true  },
            new() { Key = "mesAno", Label = "Mês/Ano",   Type = "string", Group = "Tempo", Icon = "bi-calendar-month", CanGroupBy = true, CanFilter = true  },
            new() { Key = "diaSemana",    Label = "Dia da Semana",  Type = "string", Group = "Tempo", Icon = "bi-calendar-day",   CanGroupBy = true },
            new() { Key = "semanaDoMes",  Label = "Semana do Mês",  Type = "number", Group = "Tempo", Icon = "bi-calendar-week",  CanGroupBy = true },

            // === Dimensões de Classificação ===
            new() { Key = "categoria",    Label = "Categoria",    Type = "string", Group = "Dimensão", Icon = "bi-tag",           CanGroupBy = true, CanFilter = true  },
            new() { Key = "subcategoria", Label = "Subcategoria", Type = "string", Group = "Dimensão", Icon = "bi-tags",          CanGroupBy = true, CanFilter = true  },
            new() { Key = "conta",        Label = "Conta",        Type = "string", Group = "Dimensão", Icon = "bi-wallet2",       CanGroupBy = true, CanFilter = true  },
            new() { Key = "contaTipo",    Label = "Tipo de Conta", Type = "string", Group = "Dimensão", Icon = "bi-bank",         CanGroupBy = true },
            new() { Key = "tipo",         Label = "Tipo (R/D)",   Type = "string", Group = "Dimensão", Icon = "bi-arrow-left-right", CanGroupBy = true, CanFilter = true },
            new() { Key = "posicao",      Label = "Status",       Type = "string", Group = "Dimensão", Icon = "bi-check-circle",  CanGroupBy = true, CanFilter = true },
            new() { Key = "despesaFixa",  Label = "Despesa Fixa?", Type = "boolean", Group = "Dimensão", Icon = "bi-pin-angle",   CanGroupBy = true },
            new() { Key = "tag",          Label = "Tag",          Type = "string", Group = "Dimensão", Icon = "bi-bookmark",     CanGroupBy = true },
            new() { Key = "descricao",    Label = "Descrição",    Type = "string", Group = "Dimensão", Icon = "bi-card-text" },

            // === Métricas ===
            new() { Key = "valor",         Label = "Valor",          Type = "number", Group = "Métrica", Icon = "bi-currency-dollar", CanAggregate = true },
            new() { Key = "valorAbsoluto", Label = "Valor Absoluto", Type = "number", Group = "Métrica", Icon = "bi-cash-stack",     CanAggregate = true },
        };
    }
}
