/*
 * Holds admin dashboard figures: user and transaction counts with recent logins, plus an LLM usage
 * panel. AdminLlmPainelDTO is built from the other AdminLlm types: a summary, a per-day series,
 * per-resource, per-model and per-plan slices, top users, price rows and alert strings, all
 * bounded by De and Ate. None of these classes compute anything, so every value comes from
 * whatever code fills them.
 */
namespace NorsaRo.API.Models.DTOs
{
    public class AdminDashboardDTO
    {
        public int TotalUsers { get; set; }
        public int ActiveUsers { get; set; }
        public int NewUsersMonth { get; set; }
        public int TotalTransactions { get; set; }
        public DateTime? LastSystemLogin { get; set; }
        /// <summary>
        /// Collection properties here and in the classes below start as new() lists, so a fresh
        /// object serializes empty lists rather than null.
        /// </summary>
        public List<RecentLoginDTO> RecentLogins { get; set; } = new();
    }

    /// <summary>Métricas do painel de uso do seu próprio assistente de IA.</summary>
    public class AdminLlmPainelDTO
    {
        public AdminLlmResumoDTO Resumo { get; set; } = new();
        public List<AdminLlmDiaDTO> PorDia { get; set; } = new();
        public List<AdminLlmFatiaDTO> PorRecurso { get; set; } = new();
        public List<AdminLlmFatiaDTO> PorModelo { get; set; } = new();
        public List<AdminLlmFatiaDTO> PorPlano { get; set; } = new();
        public List<AdminLlmUsuarioDTO> TopUsuarios { get; set; } = new();
        public List<AdminLlmPrecoDTO> Precos { get; set; } = new();
        public List<string> Alertas { get; set; } = new();
        /// <summary>
        /// De and Ate have no initializer, so they read DateTime.MinValue until set.
        /// </summary>
        public DateTime De { get; set; }
        public DateTime Ate { get; set; }
        /// <summary>
        /// UsdBrl is carried beside the Usd-suffixed amounts, and nothing in these classes applies
        /// it to them.
        /// </summary>
        public decimal UsdBrl { get; set; }
    }

    public class AdminLlmResumoDTO
    {
        public int Chamadas { get; set; }
        public int UsuariosDistintos { get; set; }
        /// <summary>
        /// Token totals are long, so sums can pass int's 2,147,483,647 limit.
        /// </summary>
        public long TokensEntrada { get; set; }
        public long TokensSaida { get; set; }
        public decimal CustoUsd { get; set; }
        public decimal CustoMesUsd { get; set; }
        public decimal TetoMensalUsd { get; set; }
        public decimal ProjecaoMesUsd { get; set; }
        public decimal CustoMedioPorChamadaUsd { get; set; }
        public decimal MedianaPorUsuarioUsd { get; set; }
    }

    public class AdminLlmDiaDTO
    {
        public DateTime Dia { get; set; }
        public int Chamadas { get; set; }
        public decimal CustoUsd { get; set; }
    }

    public class AdminLlmUsuarioDTO
    {
        /// <summary>
        /// short, matching Usuario.UsuarioId.
        /// </summary>
        public short UsuarioId { get; set; }
        public string UsuarioNome { get; set; } = "";
        public string UsuarioEmail { get; set; } = "";
        public string Plano { get; set; } = "";
        public int Chamadas { get; set; }
        public long TokensEntrada { get; set; }
        public long TokensSaida { get; set; }
        public decimal CustoUsd { get; set; }
        public DateTime UltimoUso { get; set; }
        public string RecursoPrincipal { get; set; } = "";
        public bool Outlier { get; set; }
    }

    public class AdminLlmPrecoDTO
    {
        public string Modelo { get; set; } = "";
        public decimal InputPor1M { get; set; }
        public decimal OutputPor1M { get; set; }
        public bool DeConfig { get; set; }
    }
}
