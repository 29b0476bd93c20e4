/*
 * Computes a user's monthly income tax from their recorded movements and stores one record per
 * user and month. The rules are income from taxable subcategories, minus expenses matched by
 * deduction links, run through a progressive band table and a monthly reducer table. The other
 * methods manage the inputs and outputs of that calculation: the taxable flags and deduction links
 * it reads, the history it writes, and payment marking. A paid record makes later calculations
 * leave the stored figures alone unless forced. Every mutating method works on the injected
 * context and commits with SaveChangesAsync before returning.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services
{
    public class CarneLeoService : ICarneLeoService
    {
        private readonly AlvaVanContext _context;
        private readonly ILogger<CarneLeoService> _logger;

        public CarneLeoService(AlvaVanContext context, ILogger<CarneLeoService> logger)
        {
            _context = context;
            _logger = logger;
        }

        /// <summary>
        /// mesAno is read as yyyyMM, so 202403 gives year 2024 and month 3; a month outside 1 to 12
        /// makes the DateTime constructor throw before any query runs.
        /// </summary>
        public async Task<CarneLeoCalculationResultDTO> CalculateMonthAsync(short usuarioId, int mesAno, bool forceRecalculate = false)
        {
            var year = mesAno / 100;
            var month = mesAno % 100;
            
            var startDate = new DateTime(year, month, 1);
            // endDate is midnight of the next month's first day, for example 2024-04-01 00:00 for March,
            // so every time on the month's last day falls before it.
            var endDate = startDate.AddMonths(1);

            //  1. Buscar Receitas Tributáveis
            var receitasTributaveis = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId 
                         && m.MovimentacaoData >= startDate 
                         && m.MovimentacaoData < endDate
                         && m.Categoria.CategoriaTipo == "E" 
                         && m.IsDeleted == false
                         && m.SubCategoria.TributavelPF == true)
                .Select(m => new CarneLeoItemDTO {
                    Data = m.MovimentacaoData,
                    Descricao = m.MovimentacaoDesc,
                    Valor = m.MovimentacaoValor,
                    Categoria = m.SubCategoria.SubcategoriaDes
                })
                .ToListAsync();

            //  2. Buscar Despesas Dedutíveis (seguindo os Vínculos Mapeados)
            var vinculos = await _context.CarneLeoDeducaoVinculos
                .Where(v => v.UsuarioId == usuarioId && !v.IsDeleted)
                .ToListAsync();

            // Category ids come from links that name no subcategory (the whole category); links
            // that name one match that category and subcategory pair (cat * 1000 + sub).
            var catIds = vinculos
                .Where(v => v.SubcategoriaDeducaoId == null)
                .Select(v => v.CategoriaDeducaoId)
                .Distinct()
                .ToList();
                
            // Pairs are packed into one integer so the database can test them with a single
            // Contains; category 12 with subcategory 5 becomes 12005, and the packing stays
            // unambiguous only while subcategory ids are below 1000.
            var subIds = vinculos
                .Where(v => v.SubcategoriaDeducaoId != null)
                .Select(v => v.CategoriaDeducaoId * 1000 + v.SubcategoriaDeducaoId!.Value)
                .Distinct()
                .ToList();

            // An expense counts if its category has a whole-category link or its exact pair has a
            // link; a null CategoriaId becomes 0 on both sides. Duplicate links cannot
            // double-count a movement, because each movement is tested once.
            var despesas = await _context.Movimentacaos
                .Where(m => m.UsuarioId == usuarioId 
                         && m.MovimentacaoData >= startDate 
                         && m.MovimentacaoData < endDate
                         && m.Categoria.CategoriaTipo == "S" 
                         && m.IsDeleted == false
                         && (catIds.Contains(m.CategoriaId ?? 0)
                             || (m.SubcategoriaId != null && subIds.Contains((m.CategoriaId ?? 0) * 1000 + m.SubcategoriaId.Value))))
                .Select(m => new CarneLeoItemDTO {
                    Data = m.MovimentacaoData,
                    Descricao = m.MovimentacaoDesc,
                    Valor = m.MovimentacaoValor,
                    Categoria = m.SubCategoria.SubcategoriaDes
                })
                .ToListAsync();

            // Worked example: income 5000 and expenses totalling -1200 give a deduction of 1200
            // and a base of 3800. When deductions exceed income, the base is clamped to 0 rather
            // than going negative.
            var receitaTributavel = receitasTributaveis.Sum(r => r.Valor);
            // Despesas são gravadas negativas: a dedução é o valor positivo delas.
            var deducaoTotal = -despesas.Sum(d => d.Valor);

            //  3. Base de Cálculo
            decimal baseCalculo = Math.Max(0, receitaTributavel - deducaoTotal);

            //  4. Calcular IRPF
            var faixas = await _context.IRPFTabelaProgressiva
                .Where(t => t.AnoVigencia == year && !t.IsDeleted)
                .OrderBy(t => t.FaixaOrdem)
                .ToListAsync();

            // With no bands for the year, the latest year that has bands is used. If the table
            // holds no live rows at all, maxYear falls back to the same year, the list stays
            // empty, and both tax and rate remain 0.
            if (!faixas.Any())
            {
                // Projecting to int? makes MaxAsync return null on an empty set instead of
                // throwing.
                var maxYear = await _context.IRPFTabelaProgressiva.Where(t => !t.IsDeleted).MaxAsync(t => (int?)t.AnoVigencia) ?? year;
                faixas = await _context.IRPFTabelaProgressiva
                    .Where(t => t.AnoVigencia == maxYear && !t.IsDeleted)
                    .OrderBy(t => t.FaixaOrdem)
                    .ToListAsync();
            }

            decimal irCalculado = 0;
            decimal aliquota = 0;

            // Bands are walked in FaixaOrdem order and the first one whose upper limit covers the
            // base wins. A limit of 999999 or more is taken as the open top band. For example,
            // with base 3000, rate 15 and ParcelaDeduzir 300, the tax is 450 - 300 = 150.
            foreach (var f in faixas)
            {
                if (baseCalculo <= f.LimiteSuperior || f.LimiteSuperior >= 999999)
                {
                    irCalculado = (baseCalculo * (f.Aliquota / 100)) - f.ParcelaDeduzir;
                    aliquota = f.Aliquota;
                    break;
                }
            }
            // A deduction portion larger than base times rate would go negative, so it is clamped
            // to zero.
            irCalculado = Math.Max(0, irCalculado);

            //  5. Redutor Mensal
            if (irCalculado > 0)
            {
                // Reducers are only fetched when tax is due, and only for the exact year; unlike
                // the bands, there is no fallback to another year.
                var redutores = await _context.IRPFRedutorMensal
                    .Where(r => r.AnoVigencia == year && !r.IsDeleted)
                    .OrderBy(r => r.FaixaOrdem)
                    .ToListAsync();

                foreach (var red in redutores)
                {
                    // Both limits are inclusive, and only the first matching range in FaixaOrdem
                    // order is applied.
                    if (baseCalculo >= red.LimiteInferior && baseCalculo <= red.LimiteSuperior)
                    {
                        decimal deducaoRedutor = 0;
                        // FIXO subtracts the fixed amount, capped at the tax. FORMULA subtracts A
                        // - B × base, floored at 0; for example, A=900, B=0.1 and base 5000 give
                        // 400. Any other type subtracts nothing.
                        if (red.RedutorTipo == "FIXO")
                        {
                            deducaoRedutor = Math.Min(red.RedutorFixo ?? 0, irCalculado);
                        }
                        else if (red.RedutorTipo == "FORMULA")
                        {
                            var cfg = Math.Max(0, (red.RedutorCoefA ?? 0) - ((red.RedutorCoefB ?? 0) * baseCalculo));
                            deducaoRedutor = cfg;
                        }
                        
                        // Clamping keeps a FORMULA reduction larger than the tax from producing a
                        // negative amount.
                        irCalculado = Math.Max(0, irCalculado - deducaoRedutor);
                        break;
                    }
                }
            }

            //  6. Persistir / Atualizar Carne-Leão Mensal
            var registro = await _context.CarneLeoMensal
                .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.MesAno == mesAno);

            // A paid record keeps its stored figures unless forceRecalculate is set, but the
            // returned DTO still carries the fresh numbers. Updating also clears IsDeleted, so a
            // soft-deleted month comes back.
            if (registro == null)
            {
                // DARFVencimento is the 20th of the following month (March 2024 gives 2024-04-20)
                // and is set only when the record is created. UpdatedAt holds Unix milliseconds.
                registro = new CarneLeoMensal
                {
                    UsuarioId = usuarioId,
                    MesAno = mesAno,
                    ReceitaTotal = receitaTributavel,
                    DeducaoTotal = deducaoTotal,
                    BaseCalculo = baseCalculo,
                    AliquotaAplicada = aliquota,
                    IRCalculado = irCalculado,
                    DARFVencimento = new DateTime(year, month, 1).AddMonths(1).AddDays(19),
                    Pago = false,
                    SyncId = Guid.NewGuid(),
                    UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                };
                _context.CarneLeoMensal.Add(registro);
            }
            else if (!registro.Pago || forceRecalculate)
            {
                registro.ReceitaTotal = receitaTributavel;
                registro.DeducaoTotal = deducaoTotal;
                registro.BaseCalculo = baseCalculo;
                registro.AliquotaAplicada = aliquota;
                registro.IRCalculado = irCalculado;
                registro.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                registro.IsDeleted = false;
            }

            // Saves even when the paid branch changed nothing; in that case no update is issued
            // for the record.
            await _context.SaveChangesAsync();

            return new CarneLeoCalculationResultDTO {
                MesAno = mesAno,
                ReceitaTributavel = receitaTributavel,
                DeducaoTotal = deducaoTotal,
                BaseCalculo = baseCalculo,
                Aliquota = aliquota,
                IRDevido = irCalculado,
                VencimentoDARF = registro.DARFVencimento,
                Pago = registro.Pago,
                DataPagamento = registro.DataPagamento,
                ItensReceita = receitasTributaveis,
                ItensDeducao = despesas
            };
        }

        /// <summary>
        /// Because mesAno is yyyyMM, descending numeric order lists the newest month first.
        /// </summary>
        public async Task<List<CarneLeoMensal>> GetHistoryAsync(short usuarioId)
        {
            return await _context.CarneLeoMensal
                .Where(c => c.UsuarioId == usuarioId && !c.IsDeleted)
                .OrderByDescending(c => c.MesAno)
                .ToListAsync();
        }

        /// <summary>
        /// Finds the record by primary key alone; the overload below also requires the owner to
        /// match. Marking twice overwrites the payment date and movement.
        /// </summary>
        public async Task<bool> MarkAsPaidAsync(int carneLeoId, decimal movimentacaoId)
        {
            var record = await _context.CarneLeoMensal.FindAsync(carneLeoId);
            if (record == null) return false;

            record.Pago = true;
            record.DataPagamento = DateTime.Today;
            record.MovimentacaoPagId = movimentacaoId;
            record.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            
            await _context.SaveChangesAsync();
            return true;
        }

        public async Task<bool> MarkAsPaidAsync(short usuarioId, int carneLeoId, decimal movimentacaoId)
        {
            var record = await _context.CarneLeoMensal
                .FirstOrDefaultAsync(c => c.CarneLeoId == carneLeoId && c.UsuarioId == usuarioId);
            if (record == null) return false;

            record.Pago = true;
            record.DataPagamento = DateTime.Today;
            record.MovimentacaoPagId = movimentacaoId;
            record.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Unlike the overloads above, this leaves MovimentacaoPagId unchanged and finds the record
        /// through the same user-and-month pair that CalculateMonthAsync uses.
        /// </summary>
        public async Task<bool> MarkAsPaidByMesAnoAsync(short usuarioId, int mesAno)
        {
            var record = await _context.CarneLeoMensal
                .FirstOrDefaultAsync(c => c.UsuarioId == usuarioId && c.MesAno == mesAno);
            if (record == null) return false;

            record.Pago = true;
            record.DataPagamento = DateTime.Today;
            record.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Lists every live subcategory of the user under a live category, with its taxable flag
        /// (null counts as false) and whether a deduction link names it. A link with a null
        /// subcategory matches none of these rows, even though the calculation counts it for the
        /// whole category.
        /// </summary>
        public async Task<List<CarneLeoConfigDTO>> GetConfigurationAsync(short usuarioId)
        {
            var query = from s in _context.Subcategoria
                        where s.UsuarioId == usuarioId && !s.IsDeleted && !s.Categoria.IsDeleted
                        select new CarneLeoConfigDTO
                        {
                            CategoriaId = s.CategoriaId,
                            SubcategoriaId = s.SubcategoriaId,
                            CategoriaNome = s.Categoria.CategoriaDes,
                            SubcategoriaNome = s.SubcategoriaDes,
                            IsTributavel = s.TributavelPF ?? false,
                            IsDeducao = _context.CarneLeoDeducaoVinculos.Any(v => v.UsuarioId == usuarioId 
                                                                               && !v.IsDeleted 
                                                                               && v.CategoriaDeducaoId == s.CategoriaId 
                                                                               && v.SubcategoriaDeducaoId == s.SubcategoriaId)
                        };
            return await query.OrderBy(c => c.CategoriaNome).ThenBy(c => c.SubcategoriaNome).ToListAsync();
        }

        public async Task<bool> ToggleTributavelAsync(short usuarioId, short categoriaId, short subcategoriaId, bool isTributavel)
        {
            // The key values follow the composite key order of Subcategoria: user, category,
            // subcategory. A missing row returns false without saving.
            var sub = await _context.Subcategoria.FindAsync(usuarioId, categoriaId, subcategoriaId);
            if (sub == null) return false;

            sub.TributavelPF = isTributavel;
            sub.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// Inserts without checking for an existing identical link, so duplicates can coexist. The
        /// calculation filters only on the deduction side, so it does not sum their movements
        /// twice. Always returns true once the save succeeds.
        /// </summary>
        public async Task<bool> AddVinculoAsync(short usuarioId, short catRec, short? subRec, short catDed, short? subDed)
        {
            var v = new CarneLeoDeducaoVinculo
            {
                UsuarioId = usuarioId,
                CategoriaReceitaId = catRec,
                SubcategoriaReceitaId = subRec,
                CategoriaDeducaoId = catDed,
                SubcategoriaDeducaoId = subDed,
                UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                SyncId = Guid.NewGuid()
            };
            _context.CarneLeoDeducaoVinculos.Add(v);
            await _context.SaveChangesAsync();
            return true;
        }

        /// <summary>
        /// A soft delete scoped to the owner; the calculation and configuration queries both skip
        /// links with IsDeleted set.
        /// </summary>
        public async Task<bool> DeleteVinculoAsync(short usuarioId, int vinculoId)
        {
            var v = await _context.CarneLeoDeducaoVinculos.FirstOrDefaultAsync(x => x.VinculoId == vinculoId && x.UsuarioId == usuarioId);
            if (v == null) return false;
            v.IsDeleted = true;
            v.UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            await _context.SaveChangesAsync();
            return true;
        }
    }
}
