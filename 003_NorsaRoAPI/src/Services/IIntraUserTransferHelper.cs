using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

public interface IIntraUserTransferHelper
{
    /// <summary>
    /// Cria o par DESPESA + RECEITA com co-tag. Caller decide <c>SaveChanges</c> e transaction.
    /// </summary>
    Task<IntraUserTransferResult> CreateAsync(IntraUserTransferInput input);
}
