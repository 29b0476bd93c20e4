using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Desktop;

// A primeira conta do desktop nasce aqui, com os defaults que o Usuario exige.
// Senha vazia: a conta nao tem ponto de entrada e nunca pode ser a identidade
// exposta por uma API nova. A conta nasce ja verificada: a identidade local nao
// passa pelo 2FA nem pelo e-mail, e nasceria bloqueada sem isto.
public sealed class LocalProfileFactory
{
    private readonly AlvaVanContext _context;

    public LocalProfileFactory(AlvaVanContext context)
    {
        _context = context;
    }

    public async Task<Usuario> CriarAsync(
        string nome = "Eu",
        bool primeiroAcesso = true,
        IdentidadeNuvem? identidade = null)
    {
        // The next id is the current maximum plus one, and 1 on an empty table; a gap left by a
        // deleted row is never reused. Two creations running at once could read the same maximum.
        short proximoId = await _context.Usuarios.AnyAsync()
            ? (short)(await _context.Usuarios.MaxAsync(u => u.UsuarioId) + 1)
            : (short)1;

        // O instante e as datas do perfil nascem daqui: local, no relogio do
        // proprio aparelho e no dia do proprio aparelho. O relogio da nuvem nao
        // entra no perfil, e DateTime.Today seria o dia do servidor.
        DateTime agora = DateTimeHelper.Now;

        var usuario = new Usuario
        {
            UsuarioId = proximoId,
            UsuarioNome = string.IsNullOrWhiteSpace(identidade?.Nome) ? nome : identidade.Nome,
            UsuarioSobrenome = identidade?.Sobrenome ?? "",
            UsuarioEmail = string.IsNullOrWhiteSpace(identidade?.Email)
                ? $"local-{proximoId}@moneygenie.invalid"
                : identidade.Email,
            UsuarioCpf = "00000000000",
            UsuarioDataCriacao = agora,
            UsuarioGamGuid = Guid.NewGuid().ToString(),
            UsuarioDataNascimento = agora.Date,
            UsuarioFoto = Array.Empty<byte>(),
            UsuarioFotoGxi = "",
            UsuarioGenero = "",
            UsuarioTelefone = "",
            UsuarioCelular = "",
            UsuarioStatus = true,
            EmailVerificado = true,
            TwoFactorEnabled = false,
            PasswordResetAttempts = 0,
            PluggyAutoCreateAccounts = false,
            PluggyAutoCategorizeTx = false,
            UsuarioPrimeiroAcesso = primeiroAcesso,
            UsuarioRole = "User",
            IsDeleted = false,
            UpdatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
        };

        // The id is assigned here rather than by the database, so the returned Usuario already
        // carries the number used in the e-mail.
        _context.Usuarios.Add(usuario);
        await _context.SaveChangesAsync();

        return usuario;
    }
}
