/*
 * Data shapes for the admin dashboard and its LLM usage panel, filled elsewhere and read by views.
 * AdminDashboardDTO pairs user and transaction counts with a feed of RecentLoginDTO rows.
 * AdminLlmPainelDTO bundles a period (De to Ate), an exchange rate, one AdminLlmResumoDTO summary,
 * a per-day series, three breakdowns that share the AdminLlmFatiaDTO shape, a user ranking, a
 * price table and alert texts. Every list starts empty rather than null, so a view can loop over
 * it before any data arrives. AdminLlmUsageDTO is a flat row with nullable text fields, kept
 * alongside the panel in LlmUsageViewModel.
 */
using System;
using System.Collections.Generic;

namespace NorsaRo.Web.Models.DTOs
{
    public class AdminDashboardDTO
    {
        public int TotalUsers { get; set; }
        public int ActiveUsers { get; set; }
        public int NewUsersMonth { get; set; }
        public int TotalTransactions { get; set; }
        /// <summary>
        /// Nullable, so it stays null when no login time is supplied and views must handle a
        /// missing value.
        /// </summary>
        public DateTime? LastSystemLogin { get; set; }

        // Feed de atividades
        public List<RecentLoginDTO> RecentLogins { get; set; } = new();
    }

    public class RecentLoginDTO
    {
        public DateTime DataHora { get; set; }
        public string UsuarioNome { get; set; } = string.Empty;
        public string UsuarioEmail { get; set; } = string.Empty;
    }

    /// <summary>Fatia agregada por recurso/modelo/plano — base do gráfico de pizza e das barras.</summary>
    public class AdminLlmFatiaDTO
    {
        public string Rotulo { get; set; } = "";
        public int Chamadas { get; set; }
        /// <summary>
        /// Token totals are long, so sums above int.MaxValue (2,147,483,647) still fit; the same
        /// holds in the per-user and summary shapes.
        /// </summary>
        public long TokensEntrada { get; set; }
        public long TokensSaida { get; set; }
        /// <summary>
        /// Costs use decimal, which keeps base-ten amounts such as 0.10 exact when added together.
        /// </summary>
        public decimal CustoUsd { get; set; }
    }

    public class AdminLlmDiaDTO
    {
        public DateTime Dia { get; set; }
        public int Chamadas { get; set; }
        public decimal CustoUsd { get; set; }
    }

    public class AdminLlmUsuarioDTO
    {
        public short UsuarioId { get; set; }
        public string UsuarioNome { get; set; } = "";
        public string UsuarioEmail { get; set; } = "";
        public string Plano { get; set; } = "";
        public int Chamadas { get; set; }
        public long TokensEntrada { get; set; }
        public long TokensSaida { get; set; }
        public decimal CustoUsd { get; set; }
        public string RecursoPrincipal { get; set; } = "";
        /// <summary>
        /// Not nullable, so a row with no usage time set carries DateTime.MinValue.
        /// </summary>
        public DateTime UltimoUso { get; set; }
        /// <summary>True quando o custo deste usuário está acima do teto de uso justo do plano (alto usuário).</summary>
        public bool Outlier { get; set; }
    }

    public class AdminLlmResumoDTO
    {
        public int Chamadas { get; set; }
        public int UsuariosDistintos { get; set; }
        public long TokensEntrada { get; set; }
        public long TokensSaida { get; set; }
        public decimal CustoUsd { get; set; }

        /// <summary>Custo acumulado desde o início do mês de hoje (independe do filtro de período).</summary>
        public decimal CustoMesUsd { get; set; }
        public decimal TetoMensalUsd { get; set; }
        public decimal ProjecaoMesUsd { get; set; }
        public decimal CustoMedioPorChamadaUsd { get; set; }
        /// <summary>Mediana do custo por usuário ativo no período — referência de "usuário típico" vs. média.</summary>
        public decimal MedianaPorUsuarioUsd { get; set; }
    }

    public class AdminLlmPrecoDTO
    {
        public string Modelo { get; set; } = "";
        public decimal InputPor1M { get; set; }
        public decimal OutputPor1M { get; set; }
        public bool DeConfig { get; set; }
    }

    public class AdminLlmPainelDTO
    {
        public DateTime De { get; set; }
        public DateTime Ate { get; set; }
        /// <summary>
        /// Multiplier read by LlmUsageViewModel.EmReais: with UsdBrl at 5.00, a cost of 2.50
        /// becomes 12.50.
        /// </summary>
        public decimal UsdBrl { get; set; }
        public AdminLlmResumoDTO Resumo { get; set; } = new();
        public List<AdminLlmDiaDTO> PorDia { get; set; } = new();
        public List<AdminLlmFatiaDTO> PorRecurso { get; set; } = new();
        public List<AdminLlmFatiaDTO> PorModelo { get; set; } = new();
        public List<AdminLlmFatiaDTO> PorPlano { get; set; } = new();
        public List<AdminLlmUsuarioDTO> TopUsuarios { get; set; } = new();
        public List<AdminLlmPrecoDTO> Precos { get; set; } = new();
        /// <summary>
        /// Free-text messages; an empty list means no alerts, not a missing list.
        /// </summary>
        public List<string> Alertas { get; set; } = new();
    }

    // ==== DTO antigo (tabela) ====
    public class AdminLlmUsageDTO
    {
        public short UsuarioId { get; set; }
        public string? UsuarioNome { get; set; }
        public string? UsuarioEmail { get; set; }
        public string? Provider { get; set; }
        public string? Model { get; set; }
        public int TotalRequests { get; set; }
        public long TotalInputTokens { get; set; }
        public long TotalOutputTokens { get; set; }
        public decimal TotalCost { get; set; }
        public DateTime LastUsage { get; set; }
    }
}
