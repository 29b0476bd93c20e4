/*
 * Carries the sign-up payload and declares its validation rules as data annotations, which model
 * validation checks before the values are used, and each failed rule yields its Portuguese
 * message. Only the name, email and password are required. The remaining fields fall back to their
 * initializer defaults when the client omits them.
 */
using System.ComponentModel.DataAnnotations;
using NorsaRo.API.Helpers;

namespace NorsaRo.API.Controllers;

public class RegisterRequest
{
    // =========================
    // DADOS DO CADASTRO
    // =========================

    [Required(ErrorMessage = "Nome é obrigatório.")]
    [StringLength(150, ErrorMessage = "Nome muito longo (máx 150 caracteres).")]
    [SafeDisplayName(ErrorMessage = "Nome inválido (não use links ou símbolos).")]
    public string UsuarioNome { get; set; } = null!;

    /// <summary>
    /// This field is not required, so an omitted surname stays the empty string. It is still
    /// subject to the 150-character limit and SafeDisplayName.
    /// </summary>
    [StringLength(150, ErrorMessage = "Sobrenome muito longo (máx 150 caracteres).")]
    [SafeDisplayName(ErrorMessage = "Sobrenome inválido (não use links ou símbolos).")]
    public string UsuarioSobrenome { get; set; } = "";

    [Required(ErrorMessage = "Email é obrigatório.")]
    [EmailAddress(ErrorMessage = "Email inválido.")]
    [StringLength(254, ErrorMessage = "Email muito longo (máx 254 caracteres).")]
    public string UsuarioEmail { get; set; } = null!;

    /// <summary>
    /// Length is counted in characters: a 5-character password fails, while 6 through 200
    /// characters pass.
    /// </summary>
    [Required(ErrorMessage = "Senha é obrigatória.")]
    [StringLength(200, MinimumLength = 6, ErrorMessage = "Senha deve ter entre 6 e 200 caracteres.")]
    public string UsuarioSenha { get; set; } = null!;

    [StringLength(256, ErrorMessage = "CPF muito longo.")]
    public string UsuarioCpf { get; set; } = "00000000000";

    /// <summary>
    /// Kept as a string and checked only for length, so any text up to 64 characters passes here.
    /// The default is a fixed ISO-style timestamp string.
    /// </summary>
    [StringLength(64, ErrorMessage = "Data de nascimento inválida.")]
    public string UsuarioDataNascimento { get; set; } = "2000-01-01T00:00:00";

    [StringLength(30, ErrorMessage = "Gênero inválido.")]
    public string UsuarioGenero { get; set; } = "O";

    [StringLength(32, ErrorMessage = "Telefone muito longo (máx 32 caracteres).")]
    public string UsuarioTelefone { get; set; } = "";

    [StringLength(32, ErrorMessage = "Celular muito longo (máx 32 caracteres).")]
    public string UsuarioCelular { get; set; } = "";

    [StringLength(40, ErrorMessage = "GamGuid inválido.")]
    public string UsuarioGamGuid { get; set; } = "";

    // =========================
    // ORIGEM DA ADESÃO
    // =========================
    [StringLength(20, ErrorMessage = "Origem inválida.")]
    public string? RegistrationSource { get; set; }

    [StringLength(50, ErrorMessage = "ReferralSource muito longo.")]
    public string? ReferralSource { get; set; }
}
