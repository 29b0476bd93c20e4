namespace NorsaRo.API.Services;

/// <summary>
/// Resultado do matching de uma transação com o pagamento da fatura de um cartão.
/// </summary>
/// <param name="TransactionId">Id da transação.</param>
/// <param name="ContaPagadoraId">Conta pagadora.</param>
/// <param name="ContaCartaoId">Conta do cartão.</param>
/// <param name="ContaCartaoNome">Nome do cartão.</param>
/// <param name="MesAno">Mês da fatura.</param>
/// <param name="ValorFatura">Valor da fatura.</param>
/// <param name="Score">Confiança do match.</param>
/// <param name="Estrategia">Regra usada.</param>
/// <param name="Razao">Explicação curta do matching.</param>
public sealed record BillPaymentMatch(
    long TransactionId,
    short ContaPagadoraId,
    short ContaCartaoId,
    string ContaCartaoNome,
    int MesAno,
    decimal ValorFatura,
    int Score,
    string Estrategia,
    string Razao
);
