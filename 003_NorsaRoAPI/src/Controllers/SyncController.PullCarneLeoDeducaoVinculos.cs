using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using NorsaRo.API.Data;
using NorsaRo.API.Services;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using System.Security.Claims;

namespace NorsaRo.API.Controllers
{
#if OUTRO_MODELO // endpoints escritos para outro modelo (Moedas, TipoSituacaos, Salarios, Lancamentos, ItemContas...); ficam fora do build
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public partial class SyncController(AlvaVanContext context, IWebHostEnvironment env) : ControllerBase
    {
        private readonly AlvaVanContext _context = context;

        [HttpGet("tipoSituacao")]
        public async Task<ActionResult<List<TipoSituacaoSyncDTO>>> GetTipoSituacao([FromQuery] long lastSync)
        {
            // lastSync is compared with a strict greater-than, so a row whose UpdatedAt equals the
            // device's last sync value is not sent again. If the query parameter is absent it
            // binds to 0, which returns every row with a positive UpdatedAt and acts as a full
            // sync.
            var query = _context.TipoSituacaos.Where(t => t.UpdatedAt > lastSync);
            var data = await query.Select(t => new TipoSituacaoSyncDTO
            {
                TipoSituacaoId = t.TipoSituacaoId,
                Name = t.Name,
                Description = t.Description,
                AtivaSn = t.AtivaSn,
                UpdatedAt = t.UpdatedAt,
                IsDeleted = t.IsDeleted,
                SyncId = t.SyncId
            }).ToListAsync();
            // Rows flagged IsDeleted are still returned, so the device can learn about deletions.
            // There is no OrderBy, so the row order is whatever the database yields. The whole
            // result is loaded in one list, with no paging.
            return Ok(data);
        }

        [HttpGet("moedas")]
        public async Task<ActionResult<List<MoedaSyncDTO>>> GetMoedas([FromQuery] long lastSync)
        {
            var query = _context.Moedas.Where(m => m.UpdatedAt > lastSync);
            var data = await query.Select(m => new MoedaSyncDTO
            {
                ItemMoedaId = m.ItemMoedaId,
                Nome = m.Nome,
                Simbolo = m.Simbolo,
                CodigoIso = m.CodigoIso,
                Ativo = m.Ativo,
                Ppp = m.Ppp,
                AliquotaImpostoConversao = m.AliquotaImpostoConversao,
                UpdatedAt = m.UpdatedAt,
                IsDeleted = m.IsDeleted,
                SyncId = m.SyncId
            }).ToListAsync();
            return Ok(data);
        }

        [HttpGet("tipoProcessamento")]
        public async Task<ActionResult<List<TipoProcessamentoSyncDTO>>> GetTipoProcessamento([FromQuery] long lastSync)
        {
            // This table carries a UsuarioId, but the query filters only on UpdatedAt, so rows for
            // all users are returned.
            var query = _context.TipoProcessamentos.Where(t => t.UpdatedAt > lastSync);
            var data = await query.Select(t => new TipoProcessamentoSyncDTO
            {
                TipoProcessamentoId = t.TipoProcessamentoId,
                Plataforma = t.Plataforma,
                UsuarioId = t.UsuarioId,
                Name = t.Name,
                DiretorioProcessamento = t.DiretorioProcessamento,
                Pendente = t.Pendente,
                UpdatedAt = t.UpdatedAt,
                IsDeleted = t.IsDeleted,
                SyncId = t.SyncId
            }).ToListAsync();
            return Ok(data);
        }

        [HttpGet("tipoStatus")]
        public async Task<ActionResult<List<TipoStatusSyncDTO>>> GetTipoStatus([FromQuery] long lastSync)
        {
            var query = _context.TipoStatuses.Where(t => t.UpdatedAt > lastSync);
            var data = await query.Select(t => new TipoStatusSyncDTO
            {
                TipoStatusId = t.TipoStatusId,
                Plataforma = t.Plataforma,
                Nome = t.Nome,
                DescricaoStatus = t.DescricaoStatus,
                UpdatedAt = t.UpdatedAt,
                IsDeleted = t.IsDeleted,
                SyncId = t.SyncId
            }).ToListAsync();
            return Ok(data);
        }

        [HttpGet("itemContaSaldoMoeda")]
        public async Task<ActionResult<List<ItemContaSaldoMoedaSyncDTO>>> GetItemContaSaldoMoeda([FromQuery] long lastSync)
        {
            var usuarioId = GetUsuarioId();
            // Per-user tables pair the user filter with the lastSync filter, so a change made by
            // one user never appears in another user's delta.
            var query = _context.ItemContaSaldoMoedas.Where(v => v.UsuarioId == usuarioId && v.UpdatedAt > lastSync);
            // Unlike the other DTOs, this projection sets no SyncId, so the device must match
            // these rows some other way.
            var data = await query.Select(v => new ItemContaSaldoMoedaSyncDTO
            {
                ItemContaSaldoId = v.ItemContaSaldoId,
                ItemContaId = v.ItemContaId,
                MoedaId = v.MoedaId,
                UsuarioId = v.UsuarioId,
                CodigoMoeda = v.CodigoMoeda,
                DataSaldo = v.DataSaldo,
                DataSaldoUtc = v.DataSaldoUtc,
                DataSaldoTimezone = v.DataSaldoTimezone,
                TaxaVolatilidade = v.TaxaVolatilidade,
                LimiteMinimoAceitavel = v.LimiteMinimoAceitavel,
                ValorDepois = v.ValorDepois,
                EfetivaSn = v.EfetivaSn,
                LancamentoId = v.LancamentoId,
                ValidSaldo = v.ValidSaldo,
                UpdatedAt = v.UpdatedAt,
                IsDeleted = v.IsDeleted
            }).ToListAsync();
            return Ok(data);
        }

        [HttpGet("salarios")]
        public async Task<ActionResult<List<SalarioSyncDTO>>> GetSalarios([FromQuery] long lastSync)
        {
            var usuarioId = GetUsuarioId();
            var query = _context.Salarios.Where(s => s.UsuarioId == usuarioId && s.UpdatedAt > lastSync);
            var data = await query.Select(s => new SalarioSyncDTO
            {
                SalarioId = s.SalarioId,
                UsuarioId = s.UsuarioId,
                EmpresaNome = s.EmpresaNome,
                EmpresaCodigo = s.EmpresaCodigo,
                EmpresaEndereco = s.EmpresaEndereco,
                SalarioNumeroTelefone = s.SalarioNumeroTelefone,
                SalarioEmail = s.SalarioEmail,
                SalarioWebsite = s.SalarioWebsite,
                SalarioImagem = s.SalarioImagem,
                Matricula = s.Matricula,
                SalarioBruto = s.SalarioBruto,
                DescontoIR = s.DescontoIR,
                DescontoINSS = s.DescontoINSS,
                OutrosDescontos = s.OutrosDescontos,
                ValeRefeicao = s.ValeRefeicao,
                ValeAlimentacao = s.ValeAlimentacao,
                ValeTransporte = s.ValeTransporte,
                AssistenciaMedica = s.AssistenciaMedica,
                AssistenciaOdontologica = s.AssistenciaOdontologica,
                PlanoPrevidenciaPrivada = s.PlanoPrevidenciaPrivada,
                Bonificacoes = s.Bonificacoes,
                UpdatedAt = s.UpdatedAt,
                IsDeleted = s.IsDeleted,
                SyncId = s.SyncId
            }).ToListAsync();
            return Ok(data);
        }

        [HttpGet("orcamentoItems")]
        public async Task<ActionResult<List<OrcamentoItemSyncDTO>>> GetOrcamentoItems([FromQuery] long lastSync)
        {
            var usuarioId = GetUsuarioId();
            var query = _context.OrcamentoItems.Where(o => o.UsuarioId == usuarioId && o.UpdatedAt > lastSync);
            // The Select is translated to SQL. Each nested lookup below becomes a correlated
            // subquery evaluated for every returned row.
            var data = await query.Select(o => new OrcamentoItemSyncDTO
            {
                OrcamentoItemId = o.OrcamentoItemId,
                UsuarioId = o.UsuarioId,
                CategoriaId = o.CategoriaId,
                MoedaId = o.MoedaId,
                Nome = o.Nome,
                OrcamentoMensal = o.OrcamentoMensal,
                OrcamentoSalario = o.OrcamentoSalario,
                TempoOrcamento = o.TempoOrcamento,
                Observacao = o.Observacao,
                Ativo = o.Ativo,
                UpdatedAt = o.UpdatedAt,
                IsDeleted = o.IsDeleted,
                SyncId = o.SyncId,
                CategoriaSyncId = _context.Categoria.Where(c => c.UsuarioId == o.UsuarioId && c.CategoriaId == o.CategoriaId).Select(c => c.SyncId).FirstOrDefault(),
                MoedaSyncId = _context.Moedas.Where(c => c.ItemMoedaId == o.MoedaId).Select(c => c.SyncId).FirstOrDefault()
            }).ToListAsync();
            return Ok(data);
        }

        [HttpGet("contaLancamentoProgramado")]
        public async Task<ActionResult<List<ContaLancamentoProgramadoSyncDTO>>> GetContaLancamentoProgramado([FromQuery] long lastSync)
        {
            var usuarioId = GetUsuarioId();
            // Scheduled entries have no user column of their own here. Ownership is taken through
            // the Item navigation, which EF Core translates to a join on Items.
            var query = _context.ContaLancamentoProgramados
                .Where(c => c.Item.UsuarioId == usuarioId && c.UpdatedAt > lastSync);

            // ItemSyncId is resolved by ItemId alone, with no user condition. The outer filter
            // already restricts results to items owned by this user.
            var data = await query.Select(c => new ContaLancamentoProgramadoSyncDTO
            {
                ContaLancamentoProgramadoId = c.ContaLancamentoProgramadoId,
                ItemId = c.ItemId,
                TransacaoTemplateDataJson = c.TransacaoTemplateDataJson,
                DataInicio = c.DataInicio,
                Aviso = c.Aviso,
                Periodicidade = c.Periodicidade,
                QuantidadeRecorrencia = c.QuantidadeRecorrencia,
                QuantidadeExecucoes = c.QuantidadeExecucoes,
                StatusSn = c.StatusSn,
                LancamosDataProgramada = c.LancamosDataProgramada,
                UpdatedAt = c.UpdatedAt,
                IsDeleted = c.IsDeleted,
                SyncId = c.SyncId,
                ItemSyncId = _context.Items.Where(i => i.ItemId == c.ItemId).Select(i => i.SyncId).FirstOrDefault()
            }).ToListAsync();
            return Ok(data);
        }

        [HttpGet("contaLancamentoExecutado")]
        public async Task<ActionResult<List<ContaLancamentoExecutadoSyncDTO>>> GetContaLancamentoExecutado([FromQuery] long lastSync)
        {
            var usuarioId = GetUsuarioId();
            // Ownership is checked through the Item join, as for scheduled entries. The linked
            // scheduled entry and the linked Lancamento are resolved by id only and are not
            // checked against the user.
            var query = _context.ContaLancamentoExecutados
                .Where(c => c.Item.UsuarioId == usuarioId && c.UpdatedAt > lastSync);

            // If ContaLancamentoProgramadoId or LancamentoId has no matching row, the
            // corresponding SyncId gets its default value. The executed entry itself is still
            // returned.
            var data = await query.Select(c => new ContaLancamentoExecutadoSyncDTO
            {
                ContaLancamentoExecutadoId = c.ContaLancamentoExecutadoId,
                ContaLancamentoProgramadoId = c.ContaLancamentoProgramadoId,
                ItemId = c.ItemId,
                LancamentoId = c.LancamentoId,
                UpdatedAt = c.UpdatedAt,
                IsDeleted = c.IsDeleted,
                SyncId = c.SyncId,
                ContaLancamentoProgramadoSyncId = _context.ContaLancamentoProgramados.Where(p => p.ContaLancamentoProgramadoId == c.ContaLancamentoProgramadoId).Select(p => p.SyncId).FirstOrDefault(),
                ItemSyncId = _context.Items.Where(i => i.ItemId == c.ItemId).Select(i => i.SyncId).FirstOrDefault(),
                LancamentoSyncId = _context.Lancamentos.Where(l => l.LancamentoId == c.LancamentoId).Select(l => l.SyncId).FirstOrDefault()
            }).ToListAsync();
            return Ok(data);
        }

        [HttpGet("carneLeoProgressao")]
        public async Task<ActionResult<List<CarneLeoProgressaoSyncDTO>>> GetCarneLeoProgressao([FromQuery] long lastSync)
        {
            var usuarioId = GetUsuarioId();
            var query = _context.CarneLeoProgressaos.Where(c => c.UsuarioId == usuarioId && c.UpdatedAt > lastSync);
            var data = await query.Select(c => new CarneLeoProgressaoSyncDTO
            {
                ProgressaoId = c.ProgressaoId,
                UsuarioId = c.UsuarioId,
                AnoBase = c.AnoBase,
                DataReferencia = c.DataReferencia,
                TipoRenda = c.TipoRenda,
                EmpregadorCnpjCpf = c.EmpregadorCnpjCpf,
                RendimentoTributavel = c.RendimentoTributavel,
                DescontoInss = c.DescontoInss,
                ImpostoRetidoFonte = c.ImpostoRetidoFonte,
                PrevidenciaOficial = c.PrevidenciaOficial,
                PensaoAlimenticia = c.PensaoAlimenticia,
                CarneLeoImpostoPago = c.CarneLeoImpostoPago,
                CriadoEm = c.CriadoEm,
                AtualizadoEm = c.AtualizadoEm,
                UpdatedAt = c.UpdatedAt,
                IsDeleted = c.IsDeleted,
                SyncId = c.SyncId
            }).ToListAsync();
            return Ok(data);
        }

        [HttpGet("carneLeoDespesaMedica")]
        public async Task<ActionResult<List<CarneLeoDespesaMedicaSyncDTO>>> GetCarneLeoDespesaMedica([FromQuery] long lastSync)
        {
            var usuarioId = GetUsuarioId();
            var query = _context.CarneLeoDespesaMedicas.Where(d => d.UsuarioId == usuarioId && d.UpdatedAt > lastSync);
            // The medical expense can point to a Lancamento. LancamentoSyncId is resolved by id,
            // and it takes its default value when there is no match.
            var data = await query.Select(d => new CarneLeoDespesaMedicaSyncDTO
            {
                DespesaMedicaId = d.DespesaMedicaId,
                UsuarioId = d.UsuarioId,
                LancamentoId = d.LancamentoId,
                TipoDespesa = d.TipoDespesa,
                DataDespesa = d.DataDespesa,
                PessoaCpfServico = d.PessoaCpfServico,
                PessoaNomeServico = d.PessoaNomeServico,
                Valor = d.Valor,
                ValorReembolsado = d.ValorReembolsado,
                CarneLeoImpostoPago = d.CarneLeoImpostoPago,
                MesFiscal = d.MesFiscal,
                Observacao = d.Observacao,
                CriadoEm = d.CriadoEm,
                AtualizadoEm = d.AtualizadoEm,
                UpdatedAt = d.UpdatedAt,
                IsDeleted = d.IsDeleted,
                SyncId = d.SyncId,
                LancamentoSyncId = _context.Lancamentos.Where(l => l.LancamentoId == d.LancamentoId).Select(l => l.SyncId).FirstOrDefault()
            }).ToListAsync();
            return Ok(data);
        }

#else
    public partial class SyncController : ControllerBase
    {
#endif
        /// <summary>
        /// The caller must supply the user id, because this helper reads no claims itself.
        /// </summary>
        private async Task<List<CarneLeoDeducaoVinculoSyncDTO>> GetCarneLeoDeducaoVinculo(short usuarioId, long lastSync)
        {
            var query = _context.CarneLeoDeducaoVinculos.Where(v => v.UsuarioId == usuarioId && v.UpdatedAt > lastSync);
            // Both category SyncIds are cast to Guid? before FirstOrDefault. A missing category
            // therefore comes out as null, unlike the other lookups, which yield the non-nullable
            // default.
            return await query.Select(v => new CarneLeoDeducaoVinculoSyncDTO
            {
                VinculoId = v.VinculoId,
                UsuarioId = v.UsuarioId,
                CategoriaReceitaId = v.CategoriaReceitaId,
                SubcategoriaReceitaId = v.SubcategoriaReceitaId,
                CategoriaDeducaoId = v.CategoriaDeducaoId,
                SubcategoriaDeducaoId = v.SubcategoriaDeducaoId,
                CategoriaReceitaSyncId = _context.Categoria.Where(c => c.UsuarioId == v.UsuarioId && c.CategoriaId == v.CategoriaReceitaId).Select(c => (Guid?)c.SyncId).FirstOrDefault(),
                CategoriaDeducaoSyncId = _context.Categoria.Where(c => c.UsuarioId == v.UsuarioId && c.CategoriaId == v.CategoriaDeducaoId).Select(c => (Guid?)c.SyncId).FirstOrDefault(),
                UpdatedAt = v.UpdatedAt,
                IsDeleted = v.IsDeleted,
                SyncId = v.SyncId
            }).ToListAsync();
        }

#if OUTRO_MODELO // outro modelo (CategorizacaoRegra.UpdatedAt/TipoTermo/TextoBusca); a cópia do modelo atual é GetCategorizacaoRegrasChanges (SyncController.PullQueries.cs)
        private async Task<List<CategorizacaoRegraSyncDTO>> GetCategorizacaoRegras(short usuarioId, long lastSync)
        {
            var query = _context.CategorizacaoRegras.Where(r => r.UsuarioId == usuarioId && r.UpdatedAt > lastSync);
            // A subcategory is looked up in the same Categoria table as a category, by the same
            // user and id rule. SubcategoriaSyncId therefore follows the same no-match default.
            var data = await query.Select(r => new CategorizacaoRegraSyncDTO
            {
                RegraId = r.RegraId,
                UsuarioId = r.UsuarioId,
                CategoriaId = r.CategoriaId,
                SubcategoriaId = r.SubcategoriaId,
                TipoTermo = r.TipoTermo,
                TextoBusca = r.TextoBusca,
                ValidaEm = r.ValidaEm,
                UpdatedAt = r.UpdatedAt,
                IsDeleted = r.IsDeleted,
                SyncId = r.SyncId,
                CategoriaSyncId = _context.Categoria.Where(c => c.UsuarioId == r.UsuarioId && c.CategoriaId == r.CategoriaId).Select(c => c.SyncId).FirstOrDefault(),
                SubcategoriaSyncId = _context.Categoria.Where(c => c.UsuarioId == r.UsuarioId && c.CategoriaId == r.SubcategoriaId).Select(c => c.SyncId).FirstOrDefault()
            }).ToListAsync();
            return data;
        }
#endif

#if OUTRO_MODELO // outro modelo (UsuarioIdSeray, ItemContas); a cópia do modelo atual é DownloadContaCompartilhamentosAsync (SyncController.PullContaCompartilhamentos.cs)
        private async Task<List<ContaCompartilhamentoSyncDTO>> GetContaCompartilhamentos(short usuarioId, long lastSync)
        {
            // Only shares where this user is UsuarioIdSeray are returned. Shares where the user
            // appears only as UsuarioIdPara are not included in this delta.
            var query = _context.ContaCompartilhamentos.Where(c => c.UsuarioIdSeray == usuarioId && c.UpdatedAt > lastSync);
            // ItemContaSyncId is resolved by ItemContaId alone, without a user condition.
            var data = await query.Select(c => new ContaCompartilhamentoSyncDTO
            {
                ContaCompartilhamentoId = c.ContaCompartilhamentoId,
                UsuarioIdSeray = c.UsuarioIdSeray,
                UsuarioIdPara = c.UsuarioIdPara,
                ItemContaId = c.ItemContaId,
                NomeCompartilhamento = c.NomeCompartilhamento,
                Cor = c.Cor,
                StatusSn = c.StatusSn,
                UpdatedAt = c.UpdatedAt,
                IsDeleted = c.IsDeleted,
                SyncId = c.SyncId,
                ItemContaSyncId = _context.ItemContas.Where(i => i.ItemContaId == c.ItemContaId).Select(i => i.SyncId).FirstOrDefault()
            }).ToListAsync();
            return data;
        }
#endif
    }
}
