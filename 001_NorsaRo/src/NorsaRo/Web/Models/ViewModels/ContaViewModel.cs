/*
 * Form model for creating or editing an account, holding base fields, card and branch details,
 * investment terms, fields prefixed ContaPluggy or Pluggy, and two SelectList sources for
 * dropdowns. New instances start with ContaTipo "C" and ContaStatus true.
 */
using Microsoft.AspNetCore.Mvc.Rendering;

namespace NorsaRo.Web.Models.ViewModels
{
    public class ContaViewModel
    {
        // ---- Campos-base ----
        public short ContaId { get; set; }

        public string? ContaDes { get; set; }

        public string? ContaTipo { get; set; } = "C";

        public bool ContaStatus { get; set; } = true;

        public decimal? ContaSaldoInicial { get; set; }

        public short BancoId { get; set; }

        // ---- NOVOS CAMPOS ADICIONADOS ----
        public short? ContaVencimentoFatura { get; set; }

        /// <summary>
        /// Vencimento and Fechamento are nullable shorts, so a blank value stays null rather than
        /// becoming 0.
        /// </summary>
        public short? ContaFechamentoFatura { get; set; }

        public string? ContaAg { get; set; }

        public string? ContaNum { get; set; }

        public string? ContaCartaoFinalnum { get; set; }

        public decimal? ContaLimite { get; set; }

        public string? ContaSenhaDesbloqueioExtrato { get; set; }


        // ---- Campos de Suporte ----
        public string? InvestimentoIndexador { get; set; }
        public decimal? InvestimentoTaxaPct { get; set; }
        public decimal? InvestimentoTaxaPre { get; set; }
        public string? InvestimentoProduto { get; set; }
        public DateTime? InvestimentoVencimento { get; set; }
        public DateTime? InvestimentoDataInicio { get; set; }
        public string? ContaPluggyId { get; set; }
        public DateTime? ContaPluggyUltimaAtualizacao { get; set; }
        public short? ContaPluggySts { get; set; }
        public string? ContaPluggyItemId { get; set; }
        public decimal? PluggyCreditLimit { get; set; }


        // Listas para selects
        public SelectList? BancosList { get; set; }
        /// <summary>
        /// Both select lists stay null until the code building the view assigns them.
        /// </summary>
        public SelectList? TiposList { get; set; }
    }
}
