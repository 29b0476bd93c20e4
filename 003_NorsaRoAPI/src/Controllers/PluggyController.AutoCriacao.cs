/*
 * Creates accounts in one request for every Pluggy account mapping of the caller that still has no
 * ContaId, handing each one to the per-account creation routine in the order PorDisputaDeVaga
 * returns. The plan, limits and subscription flag are read once and passed unchanged to every
 * call. Each mapping ends either in the created list or in the blocked list with a reason code,
 * unless an exception turns the whole request into a 500. Bank ids resolved along the way are
 * written onto the connections and stored by the final SaveChangesAsync.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.DTOs;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// auto-create-account para todas as contas Pluggy do usuário ainda sem Conta, na ordem de
    /// disputa de vaga e com os mesmos tetos do plano que process-connection aplica: cada uma é
    /// criada ou volta como bloqueada, com o motivo.
    /// </summary>
    [HttpPost("auto-create-all-unmapped")]
    public async Task<IActionResult> AutoCreateAllUnmapped()
    {
        var usuarioId = GetUsuarioId();
        // A zero id is answered with 401 before anything is read.
        if (usuarioId == 0) return Unauthorized();

        try
        {
            // The connection is loaded because the bank lookup below reads its BancoId and
            // connector id. When nothing is found, the loop is skipped and the response reports
            // zero of everything.
            var unmapped = await _context.PluggyAccountMappings
                .Include(m => m.PluggyConnection)
                .Where(m => m.UsuarioId == usuarioId && m.ContaId == null)
                .ToListAsync();

            // Read once, so every mapping in the loop is judged with the same plan, limits and
            // subscription flag.
            var (planoAtual, limits, hasActiveBill) = await PlanoETetosAsync(usuarioId);

            int transactionsImported = 0;
            var autoCreatedAccounts = new List<PluggyAutoCreatedAccountDTO>();
            var blockedAccounts = new List<PluggyBlockedAccountDTO>();

            foreach (var mapping in PorDisputaDeVaga(unmapped))
            {
                var connection = mapping.PluggyConnection;
                // Same bank lookup as auto-create-account: the connection's bank, else its connector's.
                var banco = connection.BancoId is short id and > 0
                    ? await _context.Bancos.FirstOrDefaultAsync(b => b.BancoId == id)
                    : await _context.Bancos.FirstOrDefaultAsync(b => b.PluggyConnectorId == connection.PluggyConnectorId
                                                                  || b.PluggyConnectorIdPJ == connection.PluggyConnectorId);
                if (banco == null)
                {
                    blockedAccounts.Add(DescreverBloqueio(mapping, "BANCO_NAO_RECONHECIDO", planoAtual));
                    continue;
                }
                // Writing the bank back means a connector-matched bank is kept on the connection
                // by the save below, even if creation is then blocked.
                connection.BancoId = banco.BancoId;

                var (success, error, conta, imported) = await AutoCreateAccountInternalAsync(
                    mapping, usuarioId, banco.BancoId, banco.BancoNome, hasActiveBill, planoAtual, limits);
                if (success && conta != null)
                {
                    transactionsImported += imported;
                    autoCreatedAccounts.Add(new PluggyAutoCreatedAccountDTO
                    {
                        ContaId = conta.ContaId,
                        ContaDes = conta.ContaDes,
                        ContaTipo = conta.ContaTipo,
                        BancoNome = banco.BancoNome
                    });
                }
                else
                    blockedAccounts.Add(DescreverBloqueio(mapping, error!, planoAtual));
            }
            await _context.SaveChangesAsync();

            return Ok(new
            {
                success = true,
                autoCreated = autoCreatedAccounts.Count,
                limitBlocked = blockedAccounts.Count,
                transactionsImported,
                autoCreatedAccounts,
                blockedAccounts
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[PLUGGY] Error auto-creating accounts for user {UserId}", usuarioId);
            return StatusCode(500, "Erro ao criar contas automaticamente");
        }
    }
}
