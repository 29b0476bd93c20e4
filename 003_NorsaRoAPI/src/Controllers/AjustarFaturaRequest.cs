namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// Request para ajustar fatura manualmente.
    /// </summary>
    public class AjustarFaturaRequest
    {
        /// <summary>
        /// Same month/year integer format as the bill being adjusted.
        /// </summary>
        public int MesAno { get; set; }
        public decimal ValorDiferenca { get; set; }
        public string? Observacao { get; set; }
    }
}
