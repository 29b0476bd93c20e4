/*
 * Immutable positional record holding two integer counts, Pares and Sintetizadas, with value
 * equality.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;

namespace NorsaRo.API.Services.Migracao;

public sealed record TransferenciaDeteccaoResultado(int Pares, int Sintetizadas);
