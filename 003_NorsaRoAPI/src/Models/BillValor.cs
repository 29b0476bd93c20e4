/*
 * Pairs a Bill with a dated amount and a status flag; the Bill navigation here is nullable.
 */
namespace NorsaRo.API.Models;

public class BillValor
{
    public short BillId { get; set; }
    public DateTime BillValorData { get; set; }
    public decimal BillValorRs { get; set; }
    public bool BillValorStatus { get; set; }

    public virtual Bill? Bill { get; set; }
}
