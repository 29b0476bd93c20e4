using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;

namespace NorsaRo.API.Helpers;

/// <summary>
/// Devolve o próximo id livre dentro do espaço de um utilizador, de forma
/// que dois imports a acontecer ao mesmo tempo não repitam o mesmo número.
/// 
/// O MAX sozinho não basta: entre "leio o maior" e "insiro o meu", outro
/// pedido lê exatamente o mesmo maior. O que protege é uma trava por utilizador:
/// quem chega segundo espera o primeiro commitar e só então lê o MAX.
///
/// A trava é por utilizador de propósito — imports de gente diferente não
/// se atrapalham. Ela é solta no fim da transação corrente.
/// </summary>
public sealed class UserIdAllocator : IUserIdAllocator
{
    // Desloca o número do recurso para uma faixa própria de chaves de
    // advisory lock do Postgres.
    private const int LockNamespace = 1_297_743_873;

    private readonly AlvaVanContext _context;

    public UserIdAllocator(AlvaVanContext context) => _context = context;

    private bool EhPostgres =>
        _context.Database.ProviderName?.Contains("Npgsql", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// SQLite (edição desktop) não tem sp_getapplock nem advisory lock; ali o próprio banco só
    /// aceita um escritor por vez, e TravarAsync não trava nada.
    /// </summary>
    private bool EhSqlite =>
        _context.Database.ProviderName?.Contains("Sqlite", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Trava exclusiva para [UsuarioId, recurso] até o commit da transação
    /// corrente. O banco espera o dono anterior terminar antes de liberar.
    /// </summary>
    private async Task TravarAsync(short usuarioId, int recurso, CancellationToken ct)
    {
        // Both branches release the lock when the transaction ends, so they only serialize callers
        // that are inside an open transaction.
        if (EhPostgres)
        {
            // pg_advisory_xact_lock aceita dois inteiros de 32 bits: o
            // marcador do recurso + a chave do utilizador.
            await _context.Database.ExecuteSqlRawAsync(
                "SELECT pg_advisory_xact_lock({0}, {1})",
                [LockNamespace + recurso, (int)usuarioId],
                ct);
        }
        else if (!EhSqlite)
        {
            // LockOwner = Transaction: a liberação acontece no commit/rollback
            // da transação corrente. O LockTimeout de 15s evita pendurar o
            // pedido para sempre.
            await _context.Database.ExecuteSqlRawAsync(
                "DECLARE @r int; EXEC @r = sp_getapplock @Resource = {0}, @LockMode = 'Exclusive', @LockOwner = 'Transaction', @LockTimeout = 15000; " +
                "IF @r < 0 THROW 50000, 'Não foi possível obter a trava de ids do usuário.', 1;",
                [$"mz_ids_{recurso}_{usuarioId}"],
                ct);
        }
    }

    public async Task<decimal> ReservarMovimentacaoAsync(short usuarioId, int quantidade, CancellationToken ct = default)
    {
        // Rejects zero or negative counts before taking the lock, so an invalid request never
        // blocks other imports for this user.
        if (quantidade <= 0) throw new ArgumentOutOfRangeException(nameof(quantidade));

        // The lock must be taken before reading MAX; reading first would let two concurrent
        // requests see the same maximum and hand out the same id.
        await TravarAsync(usuarioId, recurso: 1, ct);

        // A user with no transactions yet yields null, which becomes 0, so the first id returned
        // is 1.
        var maxAtual = await _context.Movimentacaos
            .Where(m => m.UsuarioId == usuarioId)
            .MaxAsync(m => (decimal?)m.MovimentacaoId, ct) ?? 0m;

        // O extremo do bloco que se pede precisa caber no teto da chave.
        if (maxAtual + quantidade > DOMINIO_MOVIMENTACAO)
            throw new IdSpaceExhaustedException(
                "O número de lançamentos deste usuário chegou ao limite do sistema.");

        // Only the first id of the block is returned; the caller uses ids from this value up to
        // value + quantidade - 1, and must insert them in this same transaction before the lock is
        // released.
        return maxAtual + 1;
    }

    /// <summary>Maior id de movimentação aceito: 10^10 - 1.</summary>
    private const decimal DOMINIO_MOVIMENTACAO = 9_999_999_999m;

    public async Task<short> ReservarContaAsync(short usuarioId, int quantidade, CancellationToken ct = default)
    {
        if (quantidade <= 0) throw new ArgumentOutOfRangeException(nameof(quantidade));

        // Each resource has its own number, so account, category and subcategory allocations for
        // the same user do not wait on each other.
        await TravarAsync(usuarioId, recurso: 2, ct);

        // `int?` e não `short?`: o tipo maior evita estourar na soma quando
        // o usuário já está perto do teto.
        var maxAtual = await _context.Conta
            .Where(c => c.UsuarioId == usuarioId)
            .MaxAsync(c => (int?)c.ContaId, ct) ?? 0;

        // Example: with max 32760 and quantidade 8, 32768 exceeds 32767, so the call throws
        // instead of wrapping around to a negative id.
        GarantirCabeEmShort(maxAtual, quantidade, "contas");
        return (short)(maxAtual + 1);
    }

    public async Task<short> ReservarCategoriaAsync(short usuarioId, int quantidade, CancellationToken ct = default)
    {
        if (quantidade <= 0) throw new ArgumentOutOfRangeException(nameof(quantidade));

        // Resource 3 keeps category allocation separate from accounts (2) and transactions (1).
        await TravarAsync(usuarioId, recurso: 3, ct);

        var maxAtual = await _context.Categoria
            .Where(c => c.UsuarioId == usuarioId)
            .MaxAsync(c => (int?)c.CategoriaId, ct) ?? 0;

        GarantirCabeEmShort(maxAtual, quantidade, "categorias");
        return (short)(maxAtual + 1);
    }

    public async Task<short> ReservarSubcategoriaAsync(short usuarioId, short categoriaId, int quantidade, CancellationToken ct = default)
    {
        if (quantidade <= 0) throw new ArgumentOutOfRangeException(nameof(quantidade));

        // The lock covers the whole user rather than one category, so subcategory allocations
        // under different categories of the same user also wait for each other.
        await TravarAsync(usuarioId, recurso: 4, ct);

        // Subcategory ids are numbered within each category, so two categories can both have
        // subcategory 1.
        var maxAtual = await _context.Subcategoria
            .Where(s => s.UsuarioId == usuarioId && s.CategoriaId == categoriaId)
            .MaxAsync(s => (int?)s.SubcategoriaId, ct) ?? 0;

        GarantirCabeEmShort(maxAtual, quantidade, "subcategorias");
        return (short)(maxAtual + 1);
    }

    /// <summary>
    /// Both operands are int, so max + quantidade cannot overflow when max is at most 32767 and
    /// quantidade is a reasonable batch size.
    /// </summary>
    private static void GarantirCabeEmShort(int max, int quantidade, string oQue)
    {
        if (max + quantidade > short.MaxValue)
            throw new IdSpaceExhaustedException(
                $"Esta importação criaria mais {oQue} do que o sistema comporta " +
                $"({max} já existem, limite {short.MaxValue}). Junte as parecidas antes de importar.");
    }
}
