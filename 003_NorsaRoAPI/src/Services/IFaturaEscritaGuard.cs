using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Guard único de escrita em fatura de cartão paga. As migrações gravam mesAno
    /// imutável em vez de método, por isso não migram sozinhas; o guard corre nos caminhos
    /// de escrita via SDK que carregam AMBAS as datas, e é o único detector.
    ///
    /// No WRITE nunca relança nem recalcula: ou o mesAno informado permite escrita
    /// (devolvido), ou o chamador recebe um <see cref="DomainException"/> com o
    /// mesAno sugerido. O guard SÓ lê e lança bloqueio — ele não explica o porquê
    /// nem o como corrigir.
    /// </summary>
    public interface IFaturaEscritaGuard
    {
        /// <summary>
        /// WRITE (criar/editar transação manual). mesAno null = navegação (sempre
        /// permitido); informado = o caller fechou o segundo da pergunta. Lança
        /// <c>DomainException</c> se informado aponta pra fatura paga.
        /// </summary>
        Task<int?> ResolverParaEscritaAsync(
            short usuarioId, Conta conta, DateTime data, int? escolhaDoUsuario = null, CancellationToken ct = default);

        /// <summary>FATURA_PAGAMENTO paga = fatura selada (editar/excluir bloqueados).</summary>
        Task<bool> EstaPagaAsync(
            short usuarioId, short contaId, int mesAno, CancellationToken ct = default);

        /// <summary>
        /// Sync: cutoff É a pergunta do app — mesAno derivado (= o que o
        /// app computaria) sempre prevalece; o conflito é a BAIXA capturada
        /// (mesAno = carimbo, data &lt; cutoff) pousando numa fatura já paga: move pra
        /// aberta e NÃO quita de novo (fatura duradoura; regravar o mesmo já-paga
        /// cobra duplicata — pegadinha do Pluggy). App desatualizado (carimbo de um
        /// ciclo já sem baixa) também é corrigido na origem. Não é o recálculo nem o
        /// carimbo no servidor — este método É a pergunta do CLIENTE. Nunca lança.
        /// </summary>
        Task<int?> ResolverParaSyncAsync(
            short usuarioId, Conta conta, DateTime data, int? carimboDoApp, CancellationToken ct = default);
    }
}
