/*
 * Adds Pluggy import endpoints to the controller and a per-account import routine. The POST action
 * hands the import to a new ApiRotinasService and maps its result to an HTTP response. The GET
 * action reads logged rows from dbo.TransacoesPluggy, with optional filters. ImportarPorConta
 * loads every user that has an API key together with their accounts, skips users already imported
 * today, decrypts each key and fetches that account's transactions. It then writes one "Control
 * API" log row per account through the same service, whether the fetch succeeded or failed.
 */
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Net.Http;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Dapper;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using NorsaRo.API.Data;
using NorsaRo.API.Services;

namespace NorsaRo.API.Controllers;

public partial class PluggyController : ControllerBase
{
    /// <summary>
    /// Importa para as movimentações as transações que vieram da Pluggy.
    /// </summary>
    [HttpPost("importar-transacoes")]
    public async Task<IActionResult> ImportarTransacoesParaMovimentacoes(CancellationToken ct)
    {
        // A new service is built on every request from the controller's configuration, decryptor,
        // routine name and HTTP client factory, so no import state is carried between calls.
        var (ok, msg, data) = await new ApiRotinasService(_config,_descriptografar, RotinaAppMovimentacoes, _httpClientFactory)
            .ImportarTransacoesPluggyParaMovimentacoesAsync(ct);
        // The failure path reads title and status from data.Value, so a failing result must carry
        // them.
        if (!ok)
            return Problem(detail: msg, title: data.Value.title, statusCode: data.Value.status);

        // On success the whole returned tuple is echoed back next to the message.
        return Ok(new { mensagem = msg, data });
    }

    [HttpGet("transacoes")]
    public async Task<ActionResult<object>> GetLogTransacoes([FromQuery] string? status,
            [FromQuery] DateTime? desde, [FromQuery] int limite = 500)
    {
        // The connection is disposed asynchronously when the action returns, after Dapper has
        // materialized the rows.
        await using var cn = new SqlConnection(_connectionString);
        // A null status or desde turns its WHERE clause into a no-op. desde is compared against
        // the date part only, so desde=2024-03-05 also matches a transaction at 2024-03-05 23:59.
        // TOP (@limite) is applied after the ORDER BY, so the newest rows are kept.
        var sql = @"
          SELECT TOP (@limite) * FROM dbo.TransacoesPluggy
          WHERE (@status IS NULL OR status=@status)
          AND (@desde   IS NULL OR CONVERT(date, data_transacao)>=@desde)
          ORDER BY data_transacao_tratada DESC";

        return new { dados = await cn.QueryAsync(sql, new { status, desde, limite }) };
    }

/// <summary>
/// The tuple returns a success flag, a message, the count of user/account rows the query read and a
/// lote_id.
/// </summary>
private async Task<(bool sucesso, string mensagem, int processadas, int? lote_id)>
    ImportarPorConta(PluggyServiceConta srv, CancellationToken ct)
    {
        // Reload usuarios already imported today
        List<string> usuariosJaImportados = new(await srv.GetContasJaImportadasHojeAsync(ct));

        await using var cn = new SqlConnection(_connectionString);

        // The LEFT JOIN yields one row per account. A user with no accounts still yields one row,
        // with null account columns.
        var sql = 
            @"SELECT u.apelido AS usuario, u.id AS id_usuario, u.chave_api, c.banco, c.tipo, c.subtipo, c.id AS id_conta, c.id_conta_pluggy
             FROM dbo.Usuarios u 
             LEFT JOIN dbo.ContasUsuario c ON u.id = c.id_usuario 
             WHERE u.chave_api IS NOT NULL
             ";

        var usuariosContas = await cn.QueryAsync(sql);

// Taken once per run, this becomes the start stamp on every log row and on every TransacoesPluggy
// built below.
var iniciou = DateTime.Now;

        foreach (var usuarioConta in usuariosContas)
        {
            var usuario = usuarioConta.usuario;
            var id_usuario = usuarioConta.id_usuario;
            var banco = usuarioConta.banco;
            var tipo = usuarioConta.tipo;
            var subTipo = usuarioConta.subtipo;
            var idConta = usuarioConta.id_conta;
            var id_conta_pluggy = usuarioConta.id_conta_pluggy;

            // The match is on the apelido value, so once a user is in today's list, all of that
            // user's accounts are skipped.
            if (usuariosJaImportados.Contains(usuario))
                continue;

            // These are the rows produced by the LEFT JOIN for users without accounts.
            if (idConta == null)
                continue;

            // If decryption fails, the account is skipped silently, and no log row is written for
            // it.
            var (sucessoDescriptografado, chaveApiDescriptografada, mensagemDescriptografada) = await ObterChaveApiDescriptografada((string)usuarioConta.chave_api, ct);

            if (!sucessoDescriptografado)
                continue;

            // When the decrypted result has length 1, the stored chave_api is used as-is instead.
            string chaveApiTratada = chaveApiDescriptografada.Length == 1 ? usuarioConta.chave_api : chaveApiDescriptografada;

            var (obterTransacoes, mensagemObtidas, transacoesData) = await srv.ObterTransacoesPorConta(chaveApiTratada);

            // A failed call, a null payload or any JSON that is not an array each lead to a single
            // log row carrying the service message and -1, and then the loop moves to the next
            // account.
            if (!obterTransacoes || transacoesData is null || transacoesData.Type != JsonValueKind.Array)
            {
                await srv.RegistrarTransacaoLogTaskListInternal(
                    usuario,
                    usuarioConta.chave_api,
                    chaveApiTratada,
                    new List<iy<int,int,short?,string,string,DateTime?,string,string,int?,DateTime,DateTime>>
                    {
                        new(
                            new ValueTuple<int, int, short?, string, string, DateTime?, string, string, int?, DateTime, DateTime>(
                                idConta, 
                                id_usuario, 
                                null, // codigo
                                "Control API", 
                                mensagemObtidas, 
                                null, // data_transacao
                                iniciou.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), 
                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), 
                                -1,
                                iniciou, 
                                iniciou)
                        )
                    },
                    ct);
                continue;
            }

            // The list is rebuilt for each account, so rows never mix between accounts.
            var transacoesList = new List<iz<int,int,string,string,string,string,short?, bool, decimal?, string, DateTime?, decimal?, decimal?, decimal?, string, DateTime>>();

            // One timestamp per account is shared by all of its transactions.
            DateTime providerTimestamp = DateTime.Now;

            foreach (var t in transacoesData.EnumerateArray())
            {
                 TransacoesPluggy transaction = new TransacoesPluggy(
                    banco,
                    tipo,
                    subTipo,
                    idConta,
                    id_conta_pluggy,
                    id_usuario,
                    usuario,
                    iniciou,
                    providerTimestamp,
                    t); 

                // Null id and text fields are replaced with 0 or an empty string, while STATUS,
                // amounts and dates stay nullable.
                transacoesList.Add(
                    new iz<int, int, string, string, string, string, short?, bool, decimal?, string, DateTime?, decimal?, decimal?, decimal?, string, DateTime>(
                        transaction.ID_CONTA ?? 0,
transaction.ID_USUARIO ?? 0,
transaction.ID_CONTA_PLUGGY ?? "",
transaction.ID_TRANSACAO_PLUGGY ?? "",
transaction.TITULO ?? "",
transaction.DESCRICAO ?? "",
transaction.STATUS,
transaction.FL_CONTRATADO,
transaction.VL_TRANSACAO,
transaction.TIPO,
transaction.DATA_TRANSACAO,
transaction.VL_DESCRICAO,
transaction.VL_TAXATIPOOPERACAO,
transaction.VL_TAXAMULTA,
transaction.DATA_COMPET_TRANS,
                        providerTimestamp)
                );
            }

            // An empty array writes no log row for this account.
            if (transacoesList.Count == 0) // No records found for the user
                continue;

            // Insert log to TransacoesPluggy

            var outputConsTransacoes = await srv.ObterConsultaTransacoesUltimaDataPorContaAsync(idConta, cancellationToken: ct);

            // The message from the last-date lookup becomes the text of this account's log row.
            var mensagemOutputControl = outputConsTransacoes.mensagem;

            // Unlike the failure path, this call passes the stored chave_api as both key
            // arguments.
            await srv.RegistrarTransacaoLogTaskListInternal(
                    usuarioAtual: usuario,
                    CHAVE_PLUGGY: usuarioConta.chave_api,
                    chaveApi: usuarioConta.chave_api,
                    listArray: new List<iy<int,int,short?,string,string?,DateTime?,string?,string?,int?,DateTime,DateTime>> {
                            new(
                            new ValueTuple<int, int, short?, string, string?, DateTime?, string?, string?, int?, DateTime, DateTime>(
                                idConta,
                                id_usuario,
                                null, // code
                                "Control API", 
                                mensagemOutputControl,
                                null, // data_transacao
                                iniciou.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), 
                                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                                -1, 
                                iniciou, 
                                iniciou)
                           )
                    },
                    ct: ct);
        }
        

        // The flag is true whenever the loop finishes, and processadas counts every row the query
        // returned, skipped ones included. lote_id comes from iniciou.Millisecond, so it is always
        // between 0 and 999.
        return (true, "✅ A busca na pluggy foi processada com sucesso", usuariosContas.Count(), iniciou.Millisecond);
    }


}
