/*
 * Collects sign-up wizard input in three steps: personal data, chosen banks with a short-keyed
 * name map, and chosen base categories, plus referral and premium fields.
 */
using NorsaRo.Web.Models.DTOs;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace NorsaRo.Web.Models.ViewModels;

public class WizardViewModel
{
    public short UsuarioId { get; set; }
    
    // Passo 1: Dados Pessoais
    [Required(ErrorMessage = "O nome é obrigatório")]
    public string Nome { get; set; }
    
    /// <summary>
    /// Like Nome above, required for validation and without an initializer, so it starts null.
    /// </summary>
    [Required(ErrorMessage = "O sobrenome é obrigatório")]
    public string Sobrenome { get; set; }

    /// <summary>
    /// Defaults to 1 January 1990 rather than DateTime.MinValue.
    /// </summary>
    [DataType(DataType.Date)]
    public DateTime DataNascimento { get; set; } = new DateTime(1990, 1, 1);

    public string? Telefone { get; set; }
    public string? Celular { get; set; }

    public bool TwoFactorEnabled { get; set; }

    // Passo 2: Contas/Bancos
    public List<short> SelectedBankIds { get; set; } = new();
    public List<BancoDTO> AvailableBancos { get; set; } = new();
    /// <summary>
    /// Maps a short key to a name string; starts empty like the other lists.
    /// </summary>
    public Dictionary<short, string> BankAccountNames { get; set; } = new();

    // Passo 3: Seleção de Categorias Base
    public List<short> SelectedCategoryBaseIds { get; set; } = new();
    public List<CategoriaBaseDTO> AvailableCategoriesBase { get; set; } = new();

    // Telemetria/Referral
    public bool IsPremium { get; set; }
    public string? ReferralSource { get; set; }
}
