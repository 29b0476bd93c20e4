namespace NorsaRo.API.Controllers
{
    /// <summary>
    /// Request para pagar fatura usando transação OFX.
    /// </summary>
    public class PagarFaturaComOfxRequest
    {
        /// <summary>Conta cartão.</summary>
        public short ContaCartaoId { get; set; }
        
        /// <summary>Mês/ano da fatura a pagar.</summary>
        public int MesAno { get; set; }
        
        /// <summary>ID da transação OFX.</summary>
        public int OfxTransactionId { get; set; }
        
        /// <summary>Observação opcional.</summary>
        public string? Obs { get; set; }
    }
}
