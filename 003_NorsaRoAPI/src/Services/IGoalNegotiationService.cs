/*
 * Declares goal negotiation for a parsed goal, and a separate apply call that takes an apply DTO
 * and returns its own result DTO.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Data;
using NorsaRo.API.Helpers;
using NorsaRo.API.Models;
using NorsaRo.API.Models.DTOs;

namespace NorsaRo.API.Services;

public interface IGoalNegotiationService
{
    Task<GoalNegotiationResultDTO> NegotiateAsync(short usuarioId, GoalParseDTO meta);
    Task<NegotiateGoalApplyResultDTO> ApplyAsync(short usuarioId, NegotiateGoalApplyDTO apply);
}
