/*
 * Applies client-sent sync changes to the EF Core context for goals (metas), goal deposits and two
 * carne-leão record kinds, always scoped to one user, and builds change lists for investment
 * product rules, reference rates, the progressive IRPF table and the user's monthly carne-leão
 * rows. Each Process method deserializes the payload with _jsonOptions and finds an existing row
 * by SyncId plus user. It turns client SyncIds of referenced rows into server integer ids and
 * checks that those rows belong to the user, then updates or inserts. The meta and deposit
 * handlers save on their own, but the two carne-leão handlers only stage changes, so the caller
 * must call SaveChangesAsync. The Get methods return rows whose UpdatedAt is strictly greater than
 * lastSync.
 */
using System.Net.Http;
using System.Text.Json;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using ExcelDataReader;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace NorsaRo.API.Controllers
{
    public partial class SyncController : ControllerBase
    {
        // ==================== PROCESS META CHANGE ====================
        private async Task ProcessMetaChange(EntityChange change, short usuarioId)
        {
            // A payload of JSON null yields a null dto and the change is skipped without error,
            // while malformed JSON makes JsonSerializer throw out of this method.
            var dto = JsonSerializer.Deserialize<MetaSyncDTO>(change.Payload, _jsonOptions);
            if (dto == null) return;

            // Without a SyncId the change always becomes an insert with a fresh Guid. The user
            // filter means a SyncId owned by another user is not matched, so such a change also
            // becomes a new row for this user.
            var existing = dto.SyncId.HasValue
                ? await _context.Metas.FirstOrDefaultAsync(m => m.SyncId == dto.SyncId && m.UsuarioId == usuarioId)
                : null;

            // Resolve MetaContaDestinoId from MetaContaDestinoSyncId
            short? realContaDestinoId = dto.MetaContaDestinoId;
            // A resolvable SyncId overrides the raw id sent by the client, e.g. MetaContaDestinoId
            // 5 with a SyncId that maps to conta 12 gives 12. An unknown SyncId leaves the raw id
            // 5 in place, and the ownership check below then validates it.
            if (dto.MetaContaDestinoSyncId != null && dto.MetaContaDestinoSyncId != Guid.Empty)
            {
                // Matching on both SyncId and UsuarioId keeps another user's account from being
                // picked up through a shared SyncId.
                var contaDest = await _context.Conta.FirstOrDefaultAsync(x => x.SyncId == dto.MetaContaDestinoSyncId && x.UsuarioId == usuarioId);
                if (contaDest != null)
                {
                    realContaDestinoId = contaDest.ContaId;
                }
            }

            // Resolve MetaContaOrigemId from MetaContaOrigemSyncId
            short? realContaOrigemId = dto.MetaContaOrigemId;
            // Same resolution as the destination account: the SyncId wins when found, and the raw
            // MetaContaOrigemId is the fallback.
            if (dto.MetaContaOrigemSyncId != null && dto.MetaContaOrigemSyncId != Guid.Empty)
            {
                var contaOrig = await _context.Conta.FirstOrDefaultAsync(x => x.SyncId == dto.MetaContaOrigemSyncId && x.UsuarioId == usuarioId);
                if (contaOrig != null)
                {
                    realContaOrigemId = contaOrig.ContaId;
                }
            }

            // Contas referenciadas devem pertencer ao usuário
            if (realContaDestinoId.HasValue)
            {
                var contaDestinoId = realContaDestinoId.Value;
                // The local copy is used in the lambda so EF translates a plain short parameter.
                // An account not owned by the user clears the reference to null instead of
                // rejecting the whole goal.
                if (!await _context.Conta.AnyAsync(x => x.ContaId == contaDestinoId && x.UsuarioId == usuarioId))
                {
                    realContaDestinoId = null;
                }
            }

            if (realContaOrigemId.HasValue)
            {
                var contaOrigemId = realContaOrigemId.Value;
                // Same ownership rule for the origin account: a foreign or missing account id
                // becomes null and the rest of the goal is still saved.
                if (!await _context.Conta.AnyAsync(x => x.ContaId == contaOrigemId && x.UsuarioId == usuarioId))
                {
                    realContaOrigemId = null;
                }
            }

            // The update overwrites every field with the client's values, including MetaValorAtual
            // and MetaConcluida. A later deposit change recomputes both from the deposits.
            if (existing != null)
            {
                existing.MetaNome = dto.MetaNome;
                existing.MetaValorAlvo = dto.MetaValorAlvo;
                existing.MetaValorAtual = dto.MetaValorAtual;
                existing.MetaDataInicio = dto.MetaDataInicio;
                existing.MetaDataMeta = dto.MetaDataMeta;
                existing.MetaIcone = dto.MetaIcone;
                existing.MetaCor = dto.MetaCor;
                existing.MetaStatus = dto.MetaStatus;
                existing.MetaConcluida = dto.MetaConcluida;
                existing.MetaObs = dto.MetaObs;
                existing.MetaContaDestinoId = realContaDestinoId;
                existing.MetaContaOrigemId = realContaOrigemId;
                existing.MetaValorMensal = dto.MetaValorMensal;
                existing.MetaDespFixaTemplateId = dto.MetaDespFixaTemplateId;
                // Deletion is soft: IsDeleted is copied from the client, and the row stays so that
                // other devices can receive the deletion.
                existing.IsDeleted = dto.IsDeleted;
                // UpdatedAt is server time in Unix milliseconds, the same scale the Get methods
                // compare against lastSync.
                existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else
            {
                // The new goal is tied to the authenticated usuarioId, never to a user id from the
                // payload.
                var newItem = new Meta
                {
                    UsuarioId = usuarioId,
                    MetaNome = dto.MetaNome,
                    MetaValorAlvo = dto.MetaValorAlvo,
                    MetaValorAtual = dto.MetaValorAtual,
                    MetaDataInicio = dto.MetaDataInicio,
                    MetaDataMeta = dto.MetaDataMeta,
                    MetaIcone = dto.MetaIcone,
                    MetaCor = dto.MetaCor,
                    MetaStatus = dto.MetaStatus,
                    MetaConcluida = dto.MetaConcluida,
                    MetaObs = dto.MetaObs,
                    MetaContaDestinoId = realContaDestinoId,
                    MetaContaOrigemId = realContaOrigemId,
                    MetaValorMensal = dto.MetaValorMensal,
                    MetaDespFixaTemplateId = dto.MetaDespFixaTemplateId,
                    SyncId = dto.SyncId ?? Guid.NewGuid(),
                    IsDeleted = dto.IsDeleted,
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                _context.Metas.Add(newItem);
            }
            // Saved per change, so each goal is visible to later changes in the same batch, such
            // as a deposit that resolves it by MetaSyncId.
            await _context.SaveChangesAsync();
        }

        // ==================== PROCESS META_DEPOSITO CHANGE ====================
        private async Task ProcessMetaDepositoChange(EntityChange change, short usuarioId)
        {
            // A null dto skips the change, as in the goal handler.
            var dto = JsonSerializer.Deserialize<MetaDepositoSyncDTO>(change.Payload, _jsonOptions);
            if (dto == null) return;

            // The existing deposit is looked up by SyncId and user; without a SyncId the change is
            // an insert.
            var existing = dto.SyncId.HasValue
                ? await _context.MetaDepositos.FirstOrDefaultAsync(d => d.SyncId == dto.SyncId && d.UsuarioId == usuarioId)
                : null;

            // Resolve MetaId from MetaSyncId
            int metaId = dto.MetaId;
            // The goal is resolved through its SyncId first, which lets a client reference a goal
            // whose server id it does not know yet. If the lookup finds nothing, dto.MetaId is
            // used as sent.
            if (dto.MetaSyncId.HasValue)
            {
                var meta = await _context.Metas.FirstOrDefaultAsync(m => m.SyncId == dto.MetaSyncId && m.UsuarioId == usuarioId);
                if (meta != null)
                {
                    metaId = meta.MetaId;
                }
            }

            // A meta referenciada deve pertencer ao usuário
            if (!await _context.Metas.AnyAsync(m => m.MetaId == metaId && m.UsuarioId == usuarioId))
                return;

            // When the goal above is not owned by the user, the change is dropped silently, unlike
            // the goal handler, which only nulls a foreign account reference.
            if (existing != null)
            {
                // An update may move the deposit to another goal. The recalculation below covers
                // only the goal identified by metaId.
                existing.MetaId = metaId;
                existing.DepositoValor = dto.DepositoValor;
                existing.DepositoData = dto.DepositoData;
                existing.DepositoObs = dto.DepositoObs;
                existing.IsDeleted = dto.IsDeleted;
                existing.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            }
            else
            {
                // The new deposit records both MetaId and UsuarioId, and the sum query below
                // filters on both.
                var newItem = new MetaDeposito
                {
                    MetaId = metaId,
                    UsuarioId = usuarioId,
                    DepositoValor = dto.DepositoValor,
                    DepositoData = dto.DepositoData,
                    DepositoObs = dto.DepositoObs,
                    SyncId = dto.SyncId ?? Guid.NewGuid(),
                    IsDeleted = dto.IsDeleted,
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                _context.MetaDepositos.Add(newItem);
            }
            // This save has to come before the sum, because SumAsync runs in the database and
            // would not include a deposit that is only staged.
            await _context.SaveChangesAsync();

            // Recalcular MetaValorAtual e MetaConcluida automaticamente na Meta correspondente no backend
            var targetMeta = await _context.Metas.FirstOrDefaultAsync(m => m.MetaId == metaId && m.UsuarioId == usuarioId);
            if (targetMeta != null)
            {
                // The current value is rebuilt from all non-deleted deposits of this goal and
                // user, e.g. deposits 300 and -50 plus a deleted 100 give 250. This replaces
                // whatever the client sent for the goal.
                targetMeta.MetaValorAtual = await _context.MetaDepositos
                    .Where(d => d.MetaId == metaId && d.UsuarioId == usuarioId && !d.IsDeleted)
                    .SumAsync(d => d.DepositoValor);

                // A negative total is clamped, e.g. deposits summing to -80 leave MetaValorAtual
                // at 0.
                if (targetMeta.MetaValorAtual < 0)
                {
                    targetMeta.MetaValorAtual = 0;
                }

                // Completion is derived, e.g. alvo 1000 with a total of 1000 gives true and 999.99
                // gives false. A target of 0 or less always counts as reached, since the value was
                // clamped to at least 0.
                targetMeta.MetaConcluida = targetMeta.MetaValorAtual >= targetMeta.MetaValorAlvo;

                // A second save is needed because the goal was changed after the first save.
                await _context.SaveChangesAsync();
            }
        }

        // ==================== GET INVESTIMENTO PRODUTO-REGRAS CHANGES ====================
        private async Task<List<InvestimentoProdutoRegraSyncDTO>> GetInvestimentoProdutoRegrasChanges(long lastSync)
        {
            // Product rules are not filtered by user, so every client receives the same rows.
            // Deleted rows are included so that clients can remove them. The projection runs in
            // the query, so only these columns are selected.
            return await _context.InvestimentoProdutoRegras
                .Where(p => p.UpdatedAt > lastSync)
                .Select(p => new InvestimentoProdutoRegraSyncDTO
                {
                    ProdutoRegraId = p.ProdutoRegraId,
                    ProdutoCodigo = p.ProdutoCodigo,
                    ProdutoNome = p.ProdutoNome,
                    ProdutoGrupo = p.ProdutoGrupo,
                    IndexadoresPermitidos = p.IndexadoresPermitidos,
                    IndexadorPadrao = p.IndexadorPadrao,
                    IRTipo = p.IRTipo,
                    IRAliquotaFixa = p.IRAliquotaFixa,
                    IRTabelaRegressiva = p.IRTabelaRegressiva,
                    IOFAplicavel = p.IOFAplicavel,
                    IOFDiasIsencao = p.IOFDiasIsencao,
                    ComeCotasAplicavel = p.ComeCotasAplicavel,
                    ComeCotasAliquota = p.ComeCotasAliquota,
                    ComeCotasPeriodo = p.ComeCotasPeriodo,
                    GarantiaFGC = p.GarantiaFGC,
                    GarantiaLimite = p.GarantiaLimite,
                    LiquidezPadrao = p.LiquidezPadrao,
                    CarenciaMinDias = p.CarenciaMinDias,
                    IRPFGrupo = p.IRPFGrupo,
                    IRPFCodigo = p.IRPFCodigo,
                    IRPFRendTipo = p.IRPFRendTipo,
                    IRPFRendCodigo = p.IRPFRendCodigo,
                    Emoji = p.Emoji,
                    CorHex = p.CorHex,
                    Ordem = p.Ordem,
                    Ativo = p.Ativo,
                    DataAtualizacao = p.DataAtualizacao,
                    UpdatedAt = p.UpdatedAt,
                    IsDeleted = p.IsDeleted,
                    SyncId = p.SyncId
                })
                .ToListAsync();
        }

        // ==================== GET INVESTIMENTO TAXAS REFERENCIA CHANGES ====================
        private async Task<List<InvestimentoTaxaReferenciaSyncDTO>> GetInvestimentoTaxasReferenciaChanges(long lastSync)
        {
            // Reference rates are shared by all users and use the same strict UpdatedAt > lastSync
            // test, so a row stamped exactly at lastSync is not sent again.
            return await _context.InvestimentoTaxasReferencia
                .Where(t => t.UpdatedAt > lastSync)
                .Select(t => new InvestimentoTaxaReferenciaSyncDTO
                {
                    TaxaId = t.TaxaId,
                    TaxaIndexador = t.TaxaIndexador,
                    TaxaMesAno = t.TaxaMesAno,
                    TaxaAnual = t.TaxaAnual,
                    TaxaMensal = t.TaxaMensal,
                    TaxaDiaria = t.TaxaDiaria,
                    DataAtualizacao = t.DataAtualizacao,
                    UpdatedAt = t.UpdatedAt,
                    IsDeleted = t.IsDeleted,
                    SyncId = t.SyncId
                })
                .ToListAsync();
        }

        // ==================== GET IRPF TABELA PROGRESSIVA CHANGES ====================
        private async Task<List<IRPFTabelaProgressivaSyncDTO>> GetIRPFTabelaProgressivaChanges(long lastSync)
        {
            // Progressive table bands are also shared by all users and come back in database
            // order, because no ordering is applied.
            return await _context.IRPFTabelaProgressiva
                .Where(f => f.UpdatedAt > lastSync)
                .Select(f => new IRPFTabelaProgressivaSyncDTO
                {
                    FaixaId = f.FaixaId,
                    AnoVigencia = f.AnoVigencia,
                    FaixaOrdem = f.FaixaOrdem,
                    LimiteInferior = f.LimiteInferior,
                    LimiteSuperior = f.LimiteSuperior,
                    Aliquota = f.Aliquota,
                    ParcelaDeduzir = f.ParcelaDeduzir,
                    UpdatedAt = f.UpdatedAt,
                    IsDeleted = f.IsDeleted,
                    SyncId = f.SyncId
                })
                .ToListAsync();
        }

        // ==================== GET CARNE LEÃO MENSÁL CHANGES ====================
        private async Task<List<CarneLeoMensalSyncDTO>> GetCarneLeoMensalChanges(short usuarioId, long lastSync)
        {
            // Of these Get methods, only this one filters by user, because monthly carne-leão rows
            // are per user.
            return await _context.CarneLeoMensal
                .Where(c => c.UsuarioId == usuarioId && c.UpdatedAt > lastSync)
                .Select(c => new CarneLeoMensalSyncDTO
                {
                    CarneLeoId = c.CarneLeoId,
                    UsuarioId = c.UsuarioId,
                    MesAno = c.MesAno,
                    ReceitaTotal = c.ReceitaTotal,
                    DeducaoTotal = c.DeducaoTotal,
                    BaseCalculo = c.BaseCalculo,
                    AliquotaAplicada = c.AliquotaAplicada,
                    IRCalculado = c.IRCalculado,
                    DARFCodigo = c.DARFCodigo,
                    DARFVencimento = c.DARFVencimento,
                    Pago = c.Pago,
                    DataPagamento = c.DataPagamento,
                    MultaJuros = c.MultaJuros,
                    UpdatedAt = c.UpdatedAt,
                    IsDeleted = c.IsDeleted,
                    SyncId = c.SyncId
                })
                .ToListAsync();
        }

        // ==================== PROCESS CARNE LEÃO MENSAL CHANGE ====================
        private async Task ProcessCarneLeoMensalChange(EntityChange change, short usuarioId)
        {
            // A null dto skips the change, as in the other handlers.
            var dto = JsonSerializer.Deserialize<CarneLeoMensalSyncDTO>(change.Payload, _jsonOptions);
            if (dto == null) return;

            // A missing or empty SyncId is replaced before the lookup, so the lookup cannot match
            // and the change becomes an insert under the new Guid.
            if (dto.SyncId == null || dto.SyncId == Guid.Empty)
                dto.SyncId = Guid.NewGuid();

            // The lookup includes the user, so a SyncId owned by another user is not matched here.
            var existing = await _context.CarneLeoMensal
                .FirstOrDefaultAsync(c => c.SyncId == dto.SyncId && c.UsuarioId == usuarioId);

            // The action text is compared exactly, so only the uppercase "DELETE" takes this path.
            // A delete for an unknown SyncId does nothing.
            if (change.Action == "DELETE")
            {
                if (existing != null)
                {
                    // A delete only sets the flag, and nothing is saved here. The caller's
                    // SaveChangesAsync makes it persistent.
                    existing.IsDeleted = true;
                }
                return;
            }

            // Every other action, whatever its text, is treated as an upsert from the payload.
            if (existing != null)
            {
                existing.MesAno = dto.MesAno;
                existing.ReceitaTotal = dto.ReceitaTotal;
                existing.DeducaoTotal = dto.DeducaoTotal;
                existing.BaseCalculo = dto.BaseCalculo;
                existing.AliquotaAplicada = dto.AliquotaAplicada;
                existing.IRCalculado = dto.IRCalculado;
                existing.DARFCodigo = dto.DARFCodigo;
                existing.DARFVencimento = dto.DARFVencimento;
                existing.Pago = dto.Pago;
                existing.DataPagamento = dto.DataPagamento;
                existing.MultaJuros = dto.MultaJuros;
                existing.IsDeleted = dto.IsDeleted;
            }
            else
            {
                // The new row is tied to the authenticated user. Its SyncId is the one set above
                // when the client sent none.
                var newItem = new CarneLeoMensal
                {
                    UsuarioId = usuarioId,
                    MesAno = dto.MesAno,
                    ReceitaTotal = dto.ReceitaTotal,
                    DeducaoTotal = dto.DeducaoTotal,
                    BaseCalculo = dto.BaseCalculo,
                    AliquotaAplicada = dto.AliquotaAplicada,
                    IRCalculado = dto.IRCalculado,
                    DARFCodigo = dto.DARFCodigo,
                    DARFVencimento = dto.DARFVencimento,
                    Pago = dto.Pago,
                    DataPagamento = dto.DataPagamento,
                    MultaJuros = dto.MultaJuros,
                    SyncId = dto.SyncId ?? Guid.NewGuid(),
                    IsDeleted = dto.IsDeleted
                };
                // Staged only, with no save, unlike the goal handlers, so it is written when the
                // caller saves.
                _context.CarneLeoMensal.Add(newItem);
            }
        }

        // ==================== PROCESS CARNE LEÃO DEDUÇÃO VÍNCULO CHANGE ====================
        private async Task ProcessCarneLeoDeducaoVinculoChange(EntityChange change, short usuarioId)
        {
            // The link handler follows the same deserialize, SyncId fallback and DELETE rules as
            // the monthly handler.
            var dto = JsonSerializer.Deserialize<CarneLeoDeducaoVinculoSyncDTO>(change.Payload, _jsonOptions);
            if (dto == null) return;

            // An empty or missing SyncId gets a fresh Guid before the lookup, so such a change
            // always inserts.
            if (dto.SyncId == null || dto.SyncId == Guid.Empty)
                dto.SyncId = Guid.NewGuid();

            var existing = await _context.CarneLeoDeducaoVinculos
                .FirstOrDefaultAsync(v => v.SyncId == dto.SyncId && v.UsuarioId == usuarioId);

            // A delete marks an existing link as deleted and skips the category resolution and
            // checks below.
            if (change.Action == "DELETE")
            {
                if (existing != null)
                {
                    existing.IsDeleted = true;
                }
                return;
            }

            // Resolver CategoriaReceitaId via CategoriaReceitaSyncId
            short realCategoriaReceitaId = dto.CategoriaReceitaId;
            // The revenue category SyncId overrides the raw CategoriaReceitaId when found, and
            // otherwise the raw id stays for the ownership check.
            if (dto.CategoriaReceitaSyncId != null && dto.CategoriaReceitaSyncId != Guid.Empty)
            {
                var cat = await _context.Categoria.FirstOrDefaultAsync(x => x.SyncId == dto.CategoriaReceitaSyncId && x.UsuarioId == usuarioId);
                if (cat != null) realCategoriaReceitaId = cat.CategoriaId;
            }

            // Resolver CategoriaDeducaoId via CategoriaDeducaoSyncId
            short realCategoriaDeducaoId = dto.CategoriaDeducaoId;
            // The deduction category is resolved the same way, independently of the revenue
            // category.
            if (dto.CategoriaDeducaoSyncId != null && dto.CategoriaDeducaoSyncId != Guid.Empty)
            {
                var cat = await _context.Categoria.FirstOrDefaultAsync(x => x.SyncId == dto.CategoriaDeducaoSyncId && x.UsuarioId == usuarioId);
                if (cat != null) realCategoriaDeducaoId = cat.CategoriaId;
            }

            // As categorias referenciadas devem pertencer ao usuário
            if (!await _context.Categoria.AnyAsync(x => x.CategoriaId == realCategoriaReceitaId && x.UsuarioId == usuarioId))
                return;
            // The revenue category must be owned by the user, and this deduction category too. If
            // either check fails, the whole change is discarded with nothing staged.
            if (!await _context.Categoria.AnyAsync(x => x.CategoriaId == realCategoriaDeducaoId && x.UsuarioId == usuarioId))
                return;

            if (existing != null)
            {
                existing.CategoriaReceitaId = realCategoriaReceitaId;
                // Subcategory ids are copied as sent, without SyncId translation.
                existing.SubcategoriaReceitaId = dto.SubcategoriaReceitaId;
                existing.CategoriaDeducaoId = realCategoriaDeducaoId;
                existing.SubcategoriaDeducaoId = dto.SubcategoriaDeducaoId;
                existing.IsDeleted = dto.IsDeleted;
            }
            else
            {
                // Insert path for a new link, using the resolved and checked category ids.
                var newItem = new CarneLeoDeducaoVinculo
                {
                    UsuarioId = usuarioId,
                    CategoriaReceitaId = realCategoriaReceitaId,
                    SubcategoriaReceitaId = dto.SubcategoriaReceitaId,
                    CategoriaDeducaoId = realCategoriaDeducaoId,
                    SubcategoriaDeducaoId = dto.SubcategoriaDeducaoId,
                    SyncId = dto.SyncId ?? Guid.NewGuid(),
                    IsDeleted = dto.IsDeleted
                };
                // Staged only. The caller's SaveChangesAsync writes it along with the rest of the
                // batch.
                _context.CarneLeoDeducaoVinculos.Add(newItem);
            }
        }
    }
}
