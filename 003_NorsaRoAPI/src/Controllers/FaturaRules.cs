using System.Linq.Expressions;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services;

/// <summary>
/// Regras puras da fatura de cartão de crédito (conta tipo "R"): dias de fechamento/vencimento,
/// período (AAAAMM) e quais lançamentos compõem o valor da fatura.
/// </summary>
public static class FaturaRules
{
    /// <summary>Dia de fechamento vindo do usuário/banco: fora de 1..31 vira null; acima de 31, 31.</summary>
    public static short? SanitizarDiaDaFatura(int? dia) => dia switch
    {
        null or <= 0 => null,
        > 31 => 31,
        _ => (short)dia.Value
    };

    public static bool TemFechamentoDefinido(short? fechamento) => fechamento is >= 1 and <= 31;

    /// <summary>Fechamento sem dia definido fecha no fim do mês (fatura = mês civil).</summary>
    public static int NormalizarFechamento(short? fechamento) => TemFechamentoDefinido(fechamento) ? fechamento!.Value : 31;

    /// <summary>Vencimento sem dia definido: dia 10.</summary>
    public static int NormalizarVencimento(short? vencimento) => vencimento is >= 1 and <= 31 ? vencimento.Value : 10;

    public static bool EhCartaoCredito(Conta? conta) => conta != null && EhCartaoCredito(conta.ContaTipo);

    public static bool EhCartaoCredito(string? contaTipo) => contaTipo?.Trim() == "R";

    /// <summary>
    /// Período da fatura AAAAMM: do dia seguinte ao fechamento do mês anterior até o fechamento
    /// do mês (dia limitado ao tamanho do mês), ambos os dias inteiros.
    /// </summary>
    public static (DateTime Inicio, DateTime Fim) GetPeriodo(int mesAno, int diaFechamento)
    {
        int ano = mesAno / 100, mes = mesAno % 100;
        var fim = new DateTime(ano, mes, Math.Min(diaFechamento, DateTime.DaysInMonth(ano, mes)), 23, 59, 59);
        var anterior = fim.AddMonths(-1);
        var inicio = new DateTime(anterior.Year, anterior.Month, Math.Min(diaFechamento, DateTime.DaysInMonth(anterior.Year, anterior.Month))).AddDays(1);
        return (inicio, fim);
    }

    public static (DateTime Inicio, DateTime Fim) GetPeriodoFatura(int mesAno, int diaFechamento) => GetPeriodo(mesAno, diaFechamento);

    public static (DateTime Inicio, DateTime Fim) GetPeriodoFaturaDaConta(int mesAno, short? fechamento) => GetPeriodo(mesAno, NormalizarFechamento(fechamento));

    public static int ProximoMesAno(int mesAno) => mesAno % 100 == 12 ? (mesAno / 100 + 1) * 100 + 1 : mesAno + 1;

    /// <summary>Fatura (AAAAMM) de uma compra no cartão: após o fechamento cai na do mês seguinte. Null se a conta não é cartão.</summary>
    public static int? CalcularFaturaMesAno(Conta? conta, DateTime data) =>
        conta == null ? null : CalcularFaturaMesAno(conta.ContaTipo, conta.ContaFechamentofatura, data);

    public static int? CalcularFaturaMesAno(string? contaTipo, short? fechamentoDia, DateTime data)
    {
        if (!EhCartaoCredito(contaTipo)) return null;
        var fechamento = Math.Min(NormalizarFechamento(fechamentoDia), DateTime.DaysInMonth(data.Year, data.Month));
        var mesAno = data.Year * 100 + data.Month;
        return data.Day > fechamento ? ProximoMesAno(mesAno) : mesAno;
    }

    /// <summary>Data em que fecha a fatura AAAAMM.</summary>
    public static DateTime CalcularPrevisaoFechamento(int mesAno, int diaFechamento) => GetPeriodo(mesAno, diaFechamento).Fim.Date;

    /// <summary>Vencimento da fatura AAAAMM: no próprio mês se o dia de vencimento vem depois do fechamento, senão no mês seguinte.</summary>
    public static DateTime CalcularPrevisaoVencimento(int mesAno, int diaVencimento, int? diaFechamento = null)
    {
        var alvo = diaFechamento.HasValue && diaVencimento > diaFechamento.Value ? mesAno : ProximoMesAno(mesAno);
        int ano = alvo / 100, mes = alvo % 100;
        return new DateTime(ano, mes, Math.Min(diaVencimento, DateTime.DaysInMonth(ano, mes)));
    }

    /// <summary>Lançamento da fatura AAAAMM: marcado com ela, ou sem marca e datado dentro do período.</summary>
    public static Expression<Func<Movimentacao, bool>> PertenceAFatura(int mesAno, DateTime inicio, DateTime fim) =>
        m => m.MovimentacaoFaturaMesano == mesAno
             || (m.MovimentacaoFaturaMesano == null && m.MovimentacaoData >= inicio && m.MovimentacaoData <= fim);

    /// <summary>
    /// Compõe o valor da fatura: fora modelos de despesa fixa (entram pelas ocorrências), ajustes (tag AJUSTE/AJUSTE_FATURA, categoria "Ajuste de Saldo")
    /// e entradas de transferência (tag TRANSFERENCIA, categoria com "Transfer" ou CategoriaTipo T, valor positivo).
    /// </summary>
    public static readonly Expression<Func<Movimentacao, bool>> ComporFatura = m =>
        !m.MovimentacaoDespfixa
        && m.MovimentacaoTag != "AJUSTE"
        && m.MovimentacaoTag != "AJUSTE_FATURA"
        && m.MovimentacaoCategoria != "Ajuste de Saldo"
        && !((m.MovimentacaoTag == "TRANSFERENCIA"
              || (m.MovimentacaoCategoria != null && m.MovimentacaoCategoria.Contains("Transfer"))
              || (m.Categoria != null && m.Categoria.CategoriaTipo == "T"))
             && m.MovimentacaoValor > 0);

    /// <summary>A mesma regra de <see cref="ComporFatura"/> sobre o DTO de resposta.</summary>
    public static bool ComporFaturaDto(MovimentacaoResponseDTO m) =>
        m.MovimentacaoTag?.Trim() != "AJUSTE"
        && m.MovimentacaoTag?.Trim() != "AJUSTE_FATURA"
        && m.MovimentacaoCategoria?.Trim() != "Ajuste de Saldo"
        && !((m.MovimentacaoTag?.Trim() == "TRANSFERENCIA"
              || (m.MovimentacaoCategoria?.Contains("Transfer") ?? false)
              || m.Categoria?.CategoriaTipo == "T")
             && m.MovimentacaoValor > 0);

    /// <summary>Pagamento de fatura lançado no cartão (entrada marcada com MovimentacaoPagtoCart = 1).</summary>
    public static readonly Expression<Func<Movimentacao, bool>> EhPagamentoDeFatura = m => m.MovimentacaoPagtoCart == 1;
}
