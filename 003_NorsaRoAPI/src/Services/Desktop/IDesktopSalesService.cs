namespace NorsaRo.API.Services.Desktop;

/// <summary>Venda direta do Desktop: checkout e conclusão com emissão de licença.</summary>
public interface IDesktopSalesService
{
    (decimal Preco, int Parcelas, string Nome) Produto { get; }
    Task<InicioCompra> IniciarAsync(string userCode, string email, string nome, CancellationToken ct = default);
    Task ConcluirAsync(string externalRef, string paymentId, decimal valorPago, string emailPagador, CancellationToken ct = default);
}
