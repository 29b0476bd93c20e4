using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NorsaRo.API.Models;
using NorsaRo.API.Services.Security;

namespace NorsaRo.API.Data;

/// <summary>
/// Contexto principal da aplicação. Quando roda sobre SQLite embarcado, o modelo é ajustado em
/// 'NeutralizeForEmbeddedProvider'; colunas sensíveis recebem conversão de valor criptografada
/// quando o provedor de criptografia está disponível.
/// </summary>
public partial class AlvaVanContext : DbContext
{
    public AlvaVanContext(DbContextOptions<AlvaVanContext> options, ISensitiveDataProtector sensitiveDataProtector)
        : base(options)
    {
        _sensitiveDataProtector = sensitiveDataProtector;
    }

    partial void OnModelCreatingPartial(ModelBuilder modelBuilder)
    {
        // Com o SQLite embarcado, ajusta schema, triggers, tipos de coluna, collation e DEFAULTs.
        NeutralizeForEmbeddedProvider(modelBuilder);

        // Se o provedor de criptografia de dados sensíveis não estiver disponível,
        // as colunas sensíveis permanecem com o tipo/valor original.
        if (_sensitiveDataProtector == null)
        {
            return;
        }

        // The protector is captured in the converter lambdas and used for every read and write
        // through this model.
        var protector = _sensitiveDataProtector;
        // EF Core does not pass nulls to value converters by default, so a null identifier is
        // stored as null, not encrypted.
        var protectedStringConversion = new ValueConverter<string?, string?>(
            v => protector.Protect(v),
            v => protector.Unprotect(v));

        // Identificadores recebidos do Pluggy são gravados criptografados.
        modelBuilder.Entity<PluggyConnection>().Property(e => e.PluggyItemId).HasConversion(protectedStringConversion);
        // Values are compared in their stored form, so lookups on these columns see the protected
        // text.
        modelBuilder.Entity<PluggyAccountMapping>().Property(e => e.PluggyAccountId).HasConversion(protectedStringConversion);
    }

    /// <summary>
    /// Quando o contexto roda sobre SQLite embarcado, remove o schema padrão e os schemas das
    /// entidades, apaga os triggers, limpa os tipos de coluna, aplica a collation 'MZ_CI' às colunas
    /// de texto e traduz as expressões de DEFAULT para o equivalente SQLite.
    /// </summary>
    private void NeutralizeForEmbeddedProvider(ModelBuilder modelBuilder)
    {
        var provider = Database.ProviderName;
        // Only a provider whose name contains "Sqlite" is adjusted; any other provider keeps the
        // model unchanged.
        if (provider == null || !provider.Contains("Sqlite", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        modelBuilder.Model.SetDefaultSchema(null);

        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            entity.SetSchema(null);
            // The list is copied first because removing triggers while enumerating the live
            // collection would modify it mid-iteration.
            foreach (var trigger in entity.GetDeclaredTriggers().ToList())
            {
                entity.RemoveTrigger(trigger.ModelName);
            }

            foreach (var property in entity.GetProperties())
            {
                property.SetColumnType(null);

                // Strings passam a comparar sem diferenciar maiúsculas/minúsculas.
                if (property.ClrType == typeof(string))
                {
                    // SQLite only accepts a collation name that is registered on the connection,
                    // so "MZ_CI" has to exist there before any query touching these columns.
                    property.SetCollation("MZ_CI");
                }

                var defaultSql = property.GetDefaultValueSql();
                if (defaultSql != null)
                {
                    // A null translation clears DEFAULT on the column, so every expression not
                    // listed loses its default under SQLite.
                    property.SetDefaultValueSql(TranslateDefaultSql(defaultSql));
                }
            }
        }
    }

    /// <summary>
    /// Converte expressões de DEFAULT do SQL Server para o equivalente SQLite
    /// (timestamps locais: GETDATE/SYSDATETIME; em UTC: GETUTCDATE/SYSUTCDATETIME).
    /// Retorna null quando não há tradução conhecida - aí o EF não aplica DEFAULT na coluna.
    /// </summary>
    private static string? TranslateDefaultSql(string sql)
    {
        // Trim then Trim('(', ')') remove the wrapping parentheses, so "(getdate())" becomes
        // "GETDATE". A numeric default like "((0))" becomes "0", which has no entry and yields
        // null.
        var trimmed = sql.Trim().Trim('(', ')').Trim().ToUpperInvariant();
        return trimmed switch
        {
            "GETDATE" => "datetime('now','localtime')",
            "GETUTCDATE" => "datetime('now')",
            "SYSUTCDATETIME" => "datetime('now')",
            "SYSDATETIME" => "datetime('now','localtime')",
            "NEWID" => "lower(hex(randomblob(16)))",
            _ => null
        };
    }
}
