/*
 * Carries the fields a client posts to describe a schedule: account, schedule type, total value,
 * installment count, first due date and a negative-installment flag.
 */
namespace NorsaRo.Web.Controllers
{
	/// <summary>
	/// Corpo de requisicao de um cronograma.
	/// </summary>
	public sealed class CronogramaRequest
	{
		#region Propriedades

		public short ContaId { get; set; }
		public string ContaDes { get; set; }

		public string TipoCronograma { get; set; }

		public decimal ValorTotal { get; set; }
		/// <summary>
		/// Defaults to 1 when the body omits it, so a single installment is assumed.
		/// </summary>
		public int NumParcelas { get; set; } = 1;
		public DateTime PrimeiroVencimento { get; set; }
		public bool ParcelaNegativa { get; set; }

		#endregion
	}
}
