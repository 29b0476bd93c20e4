/*
 * Declares reservation of per-user values from a count: the movement method returns a decimal,
 * while the account, category and subcategory methods return a short. Subcategory reservation also
 * takes a category id.
 */
using NorsaRo.API.Data;
using Npgsql;

namespace NorsaRo.API.Helpers;

public interface IUserIdAllocator
{
    Task<decimal> ReservarMovimentacaoAsync(short usuarioId, int quantidade, CancellationToken ct = default);
    Task<short> ReservarContaAsync(short usuarioId, int quantidade, CancellationToken ct = default);
    Task<short> ReservarCategoriaAsync(short usuarioId, int quantidade, CancellationToken ct = default);
    Task<short> ReservarSubcategoriaAsync(short usuarioId, short categoriaId, int quantidade, CancellationToken ct = default);
}
