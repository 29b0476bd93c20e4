using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services;

public interface ITransactionMatchingService
{
    /// <summary>
    /// This method is synchronous, unlike most services here.
    /// </summary>
    List<MovimentacaoMatchDTO> FindMatches(
        OfxTransactionDTO ofxTrans,
        short usuarioId,
        short? contaId = null);

    /// <summary>
    /// Direção inversa: dado um template (MESCLADO ou CONSOLIDADO), retorna as MOVIMENTACAO
    /// que provavelmente o explicam. Usado em "Justificar divergência" sem depender da IA —
    /// funciona igual no planejado e no executado.
    ///
    /// Filtros opcionais:
    ///  - <paramref name="year"/> / <paramref name="month"/>: janela ± 7 dias do mês inteiro;
    ///    sem ambos, janela de ± 14 dias da data diária do template.
    /// </summary>
    List<MovimentacaoMatchDTO> FindReverseMatches(
        decimal templateId,
        short usuarioId,
        int? year = null,
        int? month = null);
}
