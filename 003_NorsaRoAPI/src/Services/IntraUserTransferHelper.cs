/*
 * Records a transfer between two accounts of the same user as a linked pair of movements: a
 * negative exit on the origin and a positive entry on the destination. It rejects equal origin and
 * destination ids. It takes the next two ids after the user's current highest movement id and
 * resolves each account's invoice through IFaturaEscritaGuard. Both entities are added to the
 * shared context and written by one SaveChangesAsync call, so nothing is persisted if the method
 * throws before that point. Each movement points to the other through its id and to the other
 * account through its account id.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services;

/// <summary>
/// Input para criar um par de movimentações intra-usuário (transferência).
/// </summary>
public sealed class IntraUserTransferInput
{
    public required short UsuarioId { get; init; }
    public required Conta ContaOrigem { get; init; }
    public required Conta ContaDestino { get; init; }
    public required decimal Valor { get; init; }   // o helper usa o valor absoluto e aplica sinal negativo na saída
    public required DateTime Data { get; init; }
    public required string Descricao { get; init; }
    /// <summary>
    /// Copied unchanged onto both movements, so the pair shares the same import id.
    /// </summary>
    public required string ImpId { get; init; }
    public string? DescricaoOriginal { get; init; }
    public string? Obs { get; init; }
    public short? CategoriaId { get; init; }
    public string? CategoriaNome { get; init; }
}

/// <summary>
/// Output do helper: IDs das movimentações criadas.
/// </summary>
public sealed class IntraUserTransferResult
{
    /// <summary>
    /// Ids are decimal to match Movimentacao.MovimentacaoId, which is computed and stored as
    /// decimal.
    /// </summary>
    public required decimal MovSaidaId { get; init; }
    public required decimal MovEntradaId { get; init; }
}

/// <summary>
/// Helper reutilizável para criar par de movimentações intra-usuário
/// (transferência entre contas do mesmo usuário).
/// </summary>
public sealed class IntraUserTransferHelper : IIntraUserTransferHelper
{
    private readonly AlvaVanContext _context;
    /// <summary>
    /// Resolves the invoice month to write onto each movement for a given user, account and date;
    /// it may be null.
    /// </summary>
    private readonly IFaturaEscritaGuard _faturaGuard;

    public IntraUserTransferHelper(AlvaVanContext context, IFaturaEscritaGuard faturaGuard)
    {
        _context = context;
        _faturaGuard = faturaGuard;
    }

    /// <summary>
    /// Cria par de movimentações intra-usuário (saída origem + entrada destino).
    /// Retorna IDs das duas movimentações criadas.
    /// </summary>
    public async Task<IntraUserTransferResult> CreateAsync(IntraUserTransferInput input)
    {
        // Validação: origem != destino
        if (input.ContaOrigem.ContaId == input.ContaDestino.ContaId)
            throw new InvalidOperationException("Conta origem e destino não podem ser a mesma.");

        // Gerar IDs a partir do maior ID existente do usuário.
        decimal maxExistingId = await _context.Movimentacaos
            .Where(m => m.UsuarioId == input.UsuarioId)
            .MaxAsync(m => (decimal?)m.MovimentacaoId) ?? 0;

        // If the user's highest id is 41, the exit gets 42 and the entry 43. A user with no
        // movements gets 1 and 2 because the null max becomes 0.
        decimal idSaida = maxExistingId + 1;
        decimal idEntrada = maxExistingId + 2;

        // Preparar valores para ambas as movs.
        decimal absValor = Math.Abs(input.Valor);
        // One timestamp, in Unix milliseconds, is shared by both movements so their UpdatedAt
        // values match.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // When no original description is given, the display description is reused.
        string descOriginal = input.DescricaoOriginal ?? input.Descricao;
        // The category name defaults to "Transferência". CategoriaId is copied as given, so it may
        // be null while the name is set.
        string catNome = input.CategoriaNome ?? "Transferência";
        string obs = input.Obs ?? "Transferência intra-usuário detectada";

        // A fatura é resolvida por conta, independentemente.
        int? faturaOrigem = await _faturaGuard.ResolverParaEscritaAsync(
            input.UsuarioId, input.ContaOrigem, input.Data);

        // === 2 movimentações (saída + entrada) ===
        var movSaida = new Movimentacao
        {
            UsuarioId = input.UsuarioId,
            MovimentacaoId = idSaida,
            ContaId = input.ContaOrigem.ContaId,
            CategoriaId = input.CategoriaId,
            MovimentacaoDesc = input.Descricao,
            MovimentacaoDescOriginal = descOriginal,
            MovimentacaoData = input.Data,
            MovimentacaoDataGasto = input.Data,
            MovimentacaoDataPagto = input.Data,
            MovimentacaoDataOriginal = input.Data,
            MovimentacaoValor = -absValor,  // ★ SEMPRE negativa — é a SAÍDA da origem
            MovimentacaoValorImport = absValor,
            MovimentacaoPosicao = "C",
            MovimentacaoConciliada = true,
            MovimentacaoFaturaMesano = faturaOrigem,
            MovimentacaoCategoria = catNome,
            MovimentacaoSubcategoria = "",
            MovimentacaoConta = input.ContaOrigem.ContaDes,
            MovimentacaoObs = obs,
            MovimentacaoImpId = input.ImpId,
            MovimentacaoTag = "TRANSFERENCIA",
            MovimentacaoParcTot = 1,
            MovimentacaoParcatual = 1,
            MovimentacaoPagtoCart = 0,
            MovimentacaoDespfixa = false,
            TransactionHash = Guid.NewGuid().ToString(),
            SyncId = Guid.NewGuid(),
            UpdatedAt = now,
            MovimentacaoTrfContaOrigemId = input.ContaDestino.ContaId,
            MovimentacaoOrigemId = idEntrada
        };

        // Only tracked here. The row is not written until SaveChangesAsync below, after the
        // destination invoice is resolved.
        _context.Movimentacaos.Add(movSaida);

        // Resolved separately because the destination account may belong to a different invoice
        // than the origin for the same date.
        int? faturaDestino = await _faturaGuard.ResolverParaEscritaAsync(
            input.UsuarioId, input.ContaDestino, input.Data);

        // Mirrors the exit. Value and import value are sign-flipped: for an input of -150 or 150,
        // the exit has -150/150 and the entry 150/-150. MovimentacaoTrfContaOrigemId and
        // MovimentacaoOrigemId point back to the origin account and the exit id.
        var movEntrada = new Movimentacao
        {
            UsuarioId = input.UsuarioId,
            MovimentacaoId = idEntrada,
            ContaId = input.ContaDestino.ContaId,
            CategoriaId = input.CategoriaId,
            MovimentacaoDesc = input.Descricao,
            MovimentacaoDescOriginal = descOriginal,
            MovimentacaoData = input.Data,
            MovimentacaoDataGasto = input.Data,
            MovimentacaoDataPagto = input.Data,
            MovimentacaoDataOriginal = input.Data,
            MovimentacaoValor = absValor,  // ★ SEMPRE positiva — é a ENTRADA no destino
            MovimentacaoValorImport = -absValor,
            MovimentacaoPosicao = "C",
            MovimentacaoConciliada = true,
            MovimentacaoFaturaMesano = faturaDestino,
            MovimentacaoCategoria = catNome,
            MovimentacaoSubcategoria = "",
            MovimentacaoConta = input.ContaDestino.ContaDes,
            MovimentacaoObs = obs,
            MovimentacaoImpId = input.ImpId,
            MovimentacaoTag = "TRANSFERENCIA",
            MovimentacaoParcTot = 1,
            MovimentacaoParcatual = 1,
            MovimentacaoPagtoCart = 0,
            MovimentacaoDespfixa = false,
            TransactionHash = Guid.NewGuid().ToString(),
            SyncId = Guid.NewGuid(),
            UpdatedAt = now,
            MovimentacaoTrfContaOrigemId = input.ContaOrigem.ContaId,
            MovimentacaoOrigemId = idSaida
        };

        _context.Movimentacaos.Add(movEntrada);
        // A single save writes both rows. If it throws, neither id is returned.
        await _context.SaveChangesAsync();

        // Returns the ids computed above, not values read back from the database.
        return new IntraUserTransferResult
        {
            MovSaidaId = idSaida,
            MovEntradaId = idEntrada
        };
    }
}
