using NorsaRo.API.Data;
using NorsaRo.API.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace NorsaRo.API.Services
{
    /// <summary>
    /// Nivel da auditoria de acesso por usuario. O monitoramento de saude no
    /// banco (<see cref="NorsaRo.API.Data.SystemRequestLog"/>) e independente
    /// deste nivel e continua rodando.
    /// </summary>
    public enum AppAuditLevel
    {
        /// <summary>Auditoria desligada — nada e gravado na tabela de acessos.</summary>
        Off = 0,
        /// <summary>Padrao: um evento por acao relevante, sem detalhes de payload.</summary>
        Normal = 1,
        /// <summary>Adiciona o payload sanitizado do request nos eventos de escrita.</summary>
        Verbose = 2,
    }
}
