/*
 * Picks the credit-card bill, encoded as year*100+month, that a transaction belongs to. A bill
 * counts as paid when it already has a payment entry. Manual writes go through
 * ResolverParaEscritaAsync, which throws DomainException with the next open bill when the chosen
 * one is paid. Sync goes through ResolverParaSyncAsync, which moves to the next open bill without
 * raising an error. Both depend on EstaPagaAsync, and ProximaAbertaAsync finds the next open bill.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services
{
    /// <summary>Regra de negócio recusada; traz o mesAno que o chamador pode usar no lugar.</summary>
    public class DomainException : Exception
    {
        /// <summary>
        /// Bill offered to the caller in place of the refused one; it is null when none is given.
        /// </summary>
        public int? MesAnoSugerido { get; }

        public DomainException(string message, int? mesAnoSugerido = null) : base(message)
        {
            MesAnoSugerido = mesAnoSugerido;
        }
    }

    /// <summary>
    /// Fatura paga = existe lançamento de pagamento (MovimentacaoPagtoCart = 1) marcado com aquele
    /// mesAno no cartão. Escrita manual numa fatura paga é recusada; o sync leva a baixa para a
    /// próxima fatura aberta.
    /// </summary>
    public class FaturaEscritaGuard : IFaturaEscritaGuard
    {
        /// <summary>Quantas faturas à frente o sync procura uma aberta.</summary>
        private const int MaxFaturasAFrente = 24;

        private readonly AlvaVanContext _context;

        public FaturaEscritaGuard(AlvaVanContext context)
        {
            _context = context;
        }

        public async Task<int?> ResolverParaEscritaAsync(
            short usuarioId, Conta conta, DateTime data, int? escolhaDoUsuario = null, CancellationToken ct = default)
        {
            // Non-card accounts have no bill, so the user's choice passes through untouched. When
            // there is no choice, the bill is derived from the account and the date.
            if (!FaturaRules.EhCartaoCredito(conta)) return escolhaDoUsuario;
            if (escolhaDoUsuario is not { } mesAno) return FaturaRules.CalcularFaturaMesAno(conta, data);

            if (await EstaPagaAsync(usuarioId, conta.ContaId, mesAno, ct))
            {
                var aberta = await ProximaAbertaAsync(usuarioId, conta.ContaId, mesAno, ct);
                // Choosing 202403 when that bill is paid produces the message for 03/2024 and
                // suggests the first unpaid bill after it.
                throw new DomainException(
                    $"A fatura {mesAno % 100:D2}/{mesAno / 100} deste cartão já está paga.", aberta);
            }
            return mesAno;
        }

        public Task<bool> EstaPagaAsync(short usuarioId, short contaId, int mesAno, CancellationToken ct = default) =>
            _context.Movimentacaos.AsNoTracking()
                .Where(FaturaRules.EhPagamentoDeFatura)
                .AnyAsync(m => m.UsuarioId == usuarioId && m.ContaId == contaId && !m.IsDeleted
                               && m.MovimentacaoFaturaMesano == mesAno, ct);

        public async Task<int?> ResolverParaSyncAsync(
            short usuarioId, Conta conta, DateTime data, int? carimboDoApp, CancellationToken ct = default)
        {
            if (!FaturaRules.EhCartaoCredito(conta)) return carimboDoApp;
            // The date-derived bill wins over the app's stamp; the stamp is used only when no bill
            // can be derived.
            var derivado = FaturaRules.CalcularFaturaMesAno(conta, data) ?? carimboDoApp;
            if (derivado is not { } mesAno) return carimboDoApp;

            return await EstaPagaAsync(usuarioId, conta.ContaId, mesAno, ct)
                ? await ProximaAbertaAsync(usuarioId, conta.ContaId, mesAno, ct)
                : mesAno;
        }

        private async Task<int> ProximaAbertaAsync(short usuarioId, short contaId, int mesAnoPago, CancellationToken ct)
        {
            var mesAno = FaturaRules.ProximoMesAno(mesAnoPago);
            // Checks up to 24 months after the paid bill. If every one of them is paid, it returns
            // the following month without checking it.
            for (var i = 0; i < MaxFaturasAFrente && await EstaPagaAsync(usuarioId, contaId, mesAno, ct); i++)
                mesAno = FaturaRules.ProximoMesAno(mesAno);
            return mesAno;
        }
    }
}
