/*
 * Contract turning sampled sheets, a format and an optional profile into a plan.
 */
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services.Migracao;

public interface IPlanoImportacaoAnalyzer
{
    PlanoImportacao Analisar(List<PlanilhaAbaAmostra> abas, string formato, PerfilImportacao? perfil = null);
}
