/*
 * Creates a financial movement (movimentacao) for the effective owner through an authorized POST
 * and persists it with a per-owner sequential id. The request is first resolved to an owner and
 * checked for an existing replicated copy in the same month. The category, subcategory and account
 * are then validated, the value's sign is normalized, and near-identical entries are rejected.
 * After the insert, a business hash is added and categorization is learned from the entry, both as
 * non-fatal follow-up steps. A primary-key collision on insert is retried with a fresh id, and
 * authorship is stamped last.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;
using NorsaRo.API.Services;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Security.Claims;

namespace NorsaRo.API.Controllers;

[Route("api/[controller]")]
[ApiController]
[Authorize]

public partial class MovimentacoesController : ControllerBase
{
    [HttpPost]
    public async Task<ActionResult<Movimentacao>> PostMovimentacao(CreateMovimentacaoDTO createDto)
    {
        // A result of 0 means no usable user id was read from the caller, so the request is
        // answered with 401.
        var userId = GetUsuarioId();
        if (userId == 0) return Unauthorized();
        // Resolve o dono efetivo do lançamento (o próprio usuário ou o titular para quem ele colabora).
        var effective = await ResolveWriteOwnerAsync(userId, createDto.OwnerUsuarioId, createDto.ContaId);
        // A null owner means the caller may not write for the requested owner or account, which
        // gives 403 rather than 401.
        if (effective == null) return Forbid();
        var usuarioId = effective.Value;
        // The client-sent UsuarioId is overwritten, so every later query, validation and the
        // stored row are scoped to the resolved owner.
        createDto.UsuarioId = usuarioId;
        _logger.LogInformation("PostMovimentacao: Usuario={UserId}", createDto.UsuarioId);

        // Resolve qual movimentação "origem" usar: templateId (despesas fixas) ou movimentacaoId (parceladas).
        var templateRef = createDto.MovimentacaoOrigemTemplateId ?? (createDto.MovimentacaoOrigemId > 0 ? createDto.MovimentacaoOrigemId : null);

        // A null templateRef makes the lifted comparison false, so plain entries skip this lookup,
        // and transfers never take part in clone deduplication.
        if (templateRef > 0 && createDto.MovimentacaoTag != "TRANSFERENCIA")
        {
            // A copy counts as existing when it belongs to the same owner, is not deleted, falls
            // in the same year and month, and points at the same origin, either through its
            // template id or, when that is null, through its origin id. The lowest id wins.
            var existingClone = await _context.Movimentacaos
                .Where(m => m.UsuarioId == createDto.UsuarioId && !m.IsDeleted &&
                           (m.MovimentacaoOrigemTemplateId == templateRef ||
                           (m.MovimentacaoOrigemTemplateId == null &&
                           m.MovimentacaoOrigemId == templateRef)) &&
                           m.MovimentacaoData.Year == createDto.MovimentacaoData.Year &&
                           m.MovimentacaoData.Month == createDto.MovimentacaoData.Month)
                .OrderBy(m => m.MovimentacaoId).FirstOrDefaultAsync();

            if (existingClone != null)
            {
                _logger.LogInformation("[POST] Clone deduplication: returning existing {Id}", existingClone.MovimentacaoId);
                // This answers 200 with the existing row instead of inserting, so replaying the
                // same replication for a month does not create a second copy.
                return Ok(existingClone);
            }
        }

        // Ids are numbered per owner rather than globally. For example, if the owner's highest id
        // is 41, the new row gets 42, and an owner with no rows starts at 1.
        var lastClienteId = await _context.Movimentacaos
            .Where(m => m.UsuarioId == createDto.UsuarioId)
            .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0;
        var newId = lastClienteId + 1;
        _logger.LogInformation("PostMovimentacao: new user-specific PK={Id}", newId);

        // The caller is a collaborator when the resolved owner differs from the authenticated
        // user.
        var isCollaborator = usuarioId != userId;
        var isReplicacao = createDto.MovimentacaoOrigemTemplateId.GetValueOrDefault() > 0 ||
                           createDto.MovimentacaoOrigemId.GetValueOrDefault() > 0;
        // Only collaborator writes that are not replications of an existing entry take the
        // collaborator category path.
        var EColaborador = isCollaborator && !isReplicacao;

        Categoria? categoria = null;
        string? templTipoEnrich = null;
        string? templCatEnrich = null;
        string? templSubcatEnrich = null;

        // ---- Colaborador: categoria/subcategoria resolvidas a partir das categorias do colaborador. ----
        if (EColaborador)
        {
            // The helper returns an error result or the resolved names and category type. The ids
            // are then nulled, so the saved row carries only the names.
            var (catError, catNome, subcatNome, catTipo) = await ResolveCollaboratorCategoryAsync(usuarioId, userId, createDto.CategoriaId.GetValueOrDefault(), createDto.SubcategoriaId);
            if (catError != null) return catError;
            templCatEnrich = catNome;
            templSubcatEnrich = subcatNome;
            templTipoEnrich = catTipo;
            createDto.CategoriaId = null;
            createDto.SubcategoriaId = null;
        }
        else
        {
            categoria = await _context.Categoria
                .FirstOrDefaultAsync(c => c.UsuarioId == createDto.UsuarioId && c.CategoriaId == createDto.CategoriaId);
            // A missing category is rejected only when a positive id was sent by the owner. Null
            // or zero ids, and collaborator replications, continue with categoria left null.
            if (categoria == null && createDto.CategoriaId > 0 && !isCollaborator)
            {
                _logger.LogWarning("[POST] CategoriaId {CatId} not found for user {UserId}", createDto.CategoriaId, createDto.UsuarioId);
                return BadRequest(new { message = "Categoria não encontrada" });
            }
        }

        // The account check runs only for a positive ContaId and must match the owner's accounts.
        if (createDto.ContaId.HasValue && createDto.ContaId.Value > 0)
        {
            var contaExiste = await _context.Conta
                .AnyAsync(c => c.UsuarioId == createDto.UsuarioId && c.ContaId == createDto.ContaId.Value);
            if (!contaExiste)
            {
                _logger.LogWarning("[POST] ContaId {ContaId} not found for user {UserId}", createDto.ContaId.Value, createDto.UsuarioId);
                return BadRequest(new { message = "Conta não encontrada" });
            }
        }

        // These defaults are kept when neither a transfer nor a category type applies.
        decimal valorFinal = createDto.MovimentacaoValor;
        decimal valorImportFinal = createDto.MovimentacaoValorImport.GetValueOrDefault();
        // Transfers are normalized by their incoming sign alone. For example, -50 stays -50 with
        // an import value of 50, and 50 stays 50 with an import value of -50.
        if (createDto.MovimentacaoTag == "TRANSFERENCIA")
        {
            _logger.LogInformation("[POST] Normalizando transferencia: assumindo despesa por padrao.");
            var valorAbsoluto = Math.Abs(createDto.MovimentacaoValor);
            if (createDto.MovimentacaoValor < 0)
            {
                valorFinal = -valorAbsoluto;
                valorImportFinal = valorAbsoluto;
                _logger.LogInformation("Normalização Transferência: valor negativo {Orig} convertido para despesa {Final}", createDto.MovimentacaoValor, valorFinal);
            }
            else
            {
                valorFinal = valorAbsoluto;
                valorImportFinal = -valorAbsoluto;
                _logger.LogInformation("Normalização Transferência: valor positivo {Orig} convertido para despesa {Final}", createDto.MovimentacaoValor, valorFinal);
            }
        }
        else if (categoria != null || templTipoEnrich != null)
        {
            // Normaliza o sinal a partir da categoria para garantir saldo correto no Dashboard/Waterfall.
            var valorAbsoluto = Math.Abs(createDto.MovimentacaoValor);
            // A category type is trimmed and upper-cased. The collaborator's type is used as
            // returned. Any type other than S, E or R leaves the value unchanged.
            var tipoEfetivo = categoria?.CategoriaTipo?.Trim().ToUpper() ?? templTipoEnrich;
            _logger.LogInformation("Normalizacao: Desc={Desc}, Valor={Val}, TipoCategoria={Tipo}, CatId={CatId}",
                createDto.MovimentacaoDesc, createDto.MovimentacaoValor, tipoEfetivo, createDto.CategoriaId);
            // An expense of 80 becomes -80, with an import value of 80.
            if (tipoEfetivo == "S") // Saída/Despesa
            {
                valorFinal = -valorAbsoluto;
                valorImportFinal = valorAbsoluto; // Positivo pois é um despesa no sistema
            }
            else if (tipoEfetivo == "E" || tipoEfetivo == "R") // Entrada/Receita
            {
                valorFinal = valorAbsoluto;
                valorImportFinal = -valorAbsoluto; // Negativo para refletir a conta corretamente (Receita)
            }
        }
        else
        {
            _logger.LogInformation("Normalizacao: Sem categoria/template, mantendo valor original {Val}", createDto.MovimentacaoValor);
        }

        // ---- Duplicate detection (only for non-transfer, non-cloned, non-parceled) ----
        _logger.LogInformation("[POST] MovimentacaoTag={Tag}, Origem={Origem}, Template={Template}",
            createDto.MovimentacaoTag, createDto.MovimentacaoOrigemId, createDto.MovimentacaoOrigemTemplateId);

        var templateId = createDto.MovimentacaoOrigemTemplateId.GetValueOrDefault();
        var origemId = createDto.MovimentacaoOrigemId.GetValueOrDefault();
        // A missing current installment counts as 1, so unparceled entries pass the duplicate
        // gate.
        var parcAtual = createDto.MovimentacaoParcatual.GetValueOrDefault(1);

        // The duplicate check is skipped when the client forces creation, for later installments,
        // for transfers, and for anything tied to an origin or template.
        if (!createDto.ForceCreate &&
            parcAtual <= 1 &&
            createDto.MovimentacaoTag != "TRANSFERENCIA" &&
            origemId == 0 &&
            templateId == 0)
        {
            // The window covers two days on either side, inclusive. For example, an entry dated
            // the 10th is compared with entries from the 8th through the 12th.
            var candidatesInit = new { dataInicio = createDto.MovimentacaoData.AddDays(-2), dataFim = createDto.MovimentacaoData.AddDays(2) };
            
            // The match uses the already normalized signed value, so -80 and 80 are not treated as
            // duplicates. Rows flagged as fixed expenses are excluded.
            var dupe = await _context.Movimentacaos
                .Where(m => m.UsuarioId == createDto.UsuarioId && !m.IsDeleted &&
                           m.MovimentacaoData >= candidatesInit.dataInicio &&
                           m.MovimentacaoData <= candidatesInit.dataFim &&
                           m.MovimentacaoValor == valorFinal &&
                           m.MovimentacaoDespfixa != true)
                .FirstOrDefaultAsync();

            if (dupe != null)
            {
                _logger.LogInformation("[POST] Duplicata detectada para user {UserId}. ID Existente: {Id}", createDto.UsuarioId, dupe.MovimentacaoId);
                // The 409 carries existingId so the client can show the match or resend with
                // ForceCreate.
                return Conflict(new { message = $"Possível duplicata encontrada: '{dupe.MovimentacaoDesc}' de {dupe.MovimentacaoValor:C} em {dupe.MovimentacaoData:dd/MM}.", existingId = dupe.MovimentacaoId });
            }
        }

        // The account is looked up by its composite key of account and owner. It can be null when
        // no account was given.
        var conta = await _context.Conta.FindAsync(createDto.ContaId, createDto.UsuarioId);
        // Cartão com fechamento ainda desconhecido -> bloqueia (fail-closed).
        if (FaturaRules.EhCartaoCredito(conta) && !FaturaRules.TemFechamentoDefinido(conta.ContaFechamentofatura)) return NorsaRo.API.Helpers.CartaoFechamentoGate.Exigir(conta);
        // The guard's invoice month-year replaces the client's value before the row is built.
        createDto.MovimentacaoFaturaMesano = await _faturaGuard.ResolverParaEscritaAsync(createDto.UsuarioId, conta, createDto.MovimentacaoData, createDto.MovimentacaoFaturaMesano);
        // The import value sent by the client takes precedence over the normalized
        // valorImportFinal. Collaborator rows take their category names from the resolved
        // category, and a non-positive subcategory id is stored as null.
        var movimentacao = new Movimentacao
        {
            UsuarioId = createDto.UsuarioId,
            MovimentacaoId = newId,
            MovimentacaoData = createDto.MovimentacaoData,
            MovimentacaoDesc = createDto.MovimentacaoDesc,
            MovimentacaoValor = valorFinal,
            ContaId = createDto.ContaId,
            MovimentacaoConta = createDto.MovimentacaoConta ?? "",
            CategoriaId = createDto.CategoriaId,
            // Colaborador: os nomes de categoria/subcat vêm da categoria CORRESPONDENTE (não do
            // nome enviado pelo cliente, que o servidor NUNCA confia). Demais casos: do DTO.
            MovimentacaoCategoria = EColaborador ? (templCatEnrich ?? "") : (createDto.MovimentacaoCategoria ?? ""),
            SubcategoriaId = (decimal?)createDto.SubcategoriaId > 0 ? createDto.SubcategoriaId : null,
            MovimentacaoSubcategoria = EColaborador ? (templSubcatEnrich ?? "") : (createDto.MovimentacaoSubcategoria ?? ""),
            MovimentacaoFaturaMesano = createDto.MovimentacaoFaturaMesano,
            MovimentacaoObs = createDto.MovimentacaoObs ?? "",
            MovimentacaoParcTot = createDto.MovimentacaoParcTot ?? 1,
            MovimentacaoParcatual = createDto.MovimentacaoParcatual ?? 1,
            MovimentacaoDespfixa = createDto.MovimentacaoDespfixa,
            MovimentacaoDataFinalDespFixa = createDto.MovimentacaoDataFinalDespFixa,
            MovimentacaoTag = createDto.MovimentacaoTag ?? "",
            MovimentacaoPosicao = createDto.MovimentacaoPosicao ?? "",
            MovimentacaoTrfContaOrigemId = createDto.MovimentacaoTrfContaOrigemId ?? 0,
            MovimentacaoPagtoCart = createDto.MovimentacaoPagtoCart ?? 0,
            MovimentacaoValorImport = createDto.MovimentacaoValorImport ?? valorImportFinal,
            MovimentacaoOrigemId = createDto.MovimentacaoOrigemId ?? 0,
            MovimentacaoOrigemTemplateId = createDto.MovimentacaoOrigemTemplateId,
            MovimentacaoImpId = createDto.MovimentacaoImpId ?? "",
            MovimentacaoDescOriginal = createDto.MovimentacaoDescOriginal ?? "",
            MovimentacaoDataGasto = createDto.MovimentacaoDataGasto ?? createDto.MovimentacaoData,
            MovimentacaoDataPagto = createDto.MovimentacaoDataPagto ?? new DateTime(1753, 1, 1),
            MovimentacaoDataOriginal = createDto.MovimentacaoDataOriginal ?? createDto.MovimentacaoData,
            MovimentacaoControle = createDto.MovimentacaoControle,
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            SyncId = Guid.NewGuid()
        };

        _context.Movimentacaos.Add(movimentacao);

        try
        {
            _logger.LogInformation("PostMovimentacao: SaveChangesAsync Id={Id}", movimentacao.MovimentacaoId);
            // The first save inserts the row. Everything up to the outer catch counts as success
            // once this returns.
            await _context.SaveChangesAsync();
            _logger.LogInformation("PostMovimentacao: SaveChangesAsync OK");
            try
            {
                // The hash is computed from the values as saved and written in a second save. If
                // it fails, only a warning is logged and the inserted row remains.
                movimentacao.TransactionHash = GenerateTransactionHash(movimentacao.MovimentacaoData, movimentacao.MovimentacaoValor, movimentacao.MovimentacaoDesc, movimentacao.ContaId ?? 0);
                await _context.SaveChangesAsync();
                _logger.LogInformation("PostMovimentacao: InferPositionAsync OK (Position={Pos})", movimentacao.MovimentacaoPosicao);
            }
            catch (Exception phEx)
            {
                _logger.LogWarning(phEx, "PostMovimentacao: falha ao calcular/salvar hash-de-negócio de posição (non-fatal)");
            }
            try
            {
                // Learning uses the DTO's ids, which are null on the collaborator path. A failure
                // here does not affect the response.
                await LearnFromTransactionAsync(createDto.UsuarioId, createDto.MovimentacaoDesc, createDto.CategoriaId, createDto.SubcategoriaId);
            }
            catch (Exception lfEx)
            {
                _logger.LogWarning(lfEx, "PostMovimentacao: LearnFromTransactionAsync falhou (non-fatal)");
            }
        }
        catch (DbUpdateException ex)
        {
            // This handler also catches failures of the first save that are not key collisions.
            // The loop below tells them apart.
            _logger.LogError(ex, "[POST] DbUpdateException saving movimentacao for user {UserId}", createDto.UsuarioId);

            // PK duplicada: tenta novamente com o próximo Id livre do usuário.
            const int maxInsertAttempts = 3;
            bool inserted = false;

            // There are up to three retries, and each one takes a fresh maximum so that rows
            // inserted concurrently are accounted for.
            for (int attempt = 1; attempt <= maxInsertAttempts && !inserted; attempt++)
            {
                // If no row already holds this id, the failure was not a key collision, so
                // retrying is pointless.
                if (!MovimentacaoExists(movimentacao.UsuarioId, movimentacao.MovimentacaoId)) break;
                try
                {
                    var maxId = await _context.Movimentacaos
                        .Where(m => m.UsuarioId == usuarioId)
                        .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0;
                    // If another request took 42 meanwhile and the max is now 42, the tracked
                    // entity is retried as 43.
                    movimentacao.MovimentacaoId = maxId + 1;
                    movimentacao.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    await _context.SaveChangesAsync();
                    inserted = true;
                    _logger.LogWarning("[POST] PK collision resolvida no retry #{Attempt} (novo MovimentacaoId={Id})", attempt, movimentacao.MovimentacaoId);
                }
                catch (DbUpdateException)
                {
                }
            }

            if (!inserted)
            {
                // Exhausted retries on an id that is still taken give 409. Any other failure
                // rethrows the original exception.
                if (MovimentacaoExists(movimentacao.UsuarioId, movimentacao.MovimentacaoId)) return Conflict();
                throw;
            }
        }

        try
        {
            // Authorship links the owner's row to the authenticated caller. A failure is only
            // logged, since the movement is already saved.
            await StampAutoriaAsync(usuarioId, movimentacao.MovimentacaoId, userId, false);
        }
        catch (Exception autEx)
        {
            _logger.LogWarning(autEx, "StampAutoria (create) falhou (não-fatal).");
        }

        // The location points at GetMovimentacao with both parts of the key, owner and per-owner
        // id.
        return CreatedAtAction("GetMovimentacao", new { userId = movimentacao.UsuarioId, movimentacaoId = movimentacao.MovimentacaoId }, movimentacao);
    }
}
