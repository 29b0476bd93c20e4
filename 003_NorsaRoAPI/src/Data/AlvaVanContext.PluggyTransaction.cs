/*
 * Configures how EF Core maps the PluggyTransaction entity to its SQL Server table: a named key,
 * required columns with size limits, decimal and datetime types, database defaults, four indexes
 * and two foreign keys. The method only shapes the model; it must be handed the entity's builder
 * while the context's model is being built. Transactions belong to both an account mapping and a
 * user, and the two links behave differently when their parent row is deleted.
 */
#nullable disable
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorsaRo.API.Models;

namespace NorsaRo.API.Data;

// Entidades do sync Pluggy (fila de transacções + mapeamento conta↔carteira).
public partial class AlvaVanContext
{
 private static void ConfigurePluggyTransaction (EntityTypeBuilder<PluggyTransaction> entity)
 {
 entity.HasKey (e => e.PluggyTransactionId).HasName ("PK_PluggyTransaction");
 entity.ToTable ("PluggyTransaction");

 // Required, and made unique by the index further down, so the database rejects a second row
 // carrying the same Pluggy external id.
 entity.Property (e => e.PluggyExternalId).HasMaxLength (100).IsRequired ();
 entity.Property (e => e.TransactionDate).HasColumnType ("datetime").IsRequired ();
 entity.Property (e => e.Description).HasMaxLength (500).IsRequired ();
 entity.Property (e => e.DescriptionRaw).HasMaxLength (500);
 entity.Property (e => e.Amount).HasColumnType ("decimal(18, 2)").IsRequired ();
 entity.Property (e => e.Type).HasMaxLength (20).IsRequired ();
 entity.Property (e => e.PluggyCategoryId).HasMaxLength (50);
 entity.Property (e => e.PluggyCategoryDesc).HasMaxLength (200);
 // If an insert leaves Status unset, the database fills in "PENDING".
 entity.Property (e => e.Status).HasMaxLength (20).HasDefaultValue ("PENDING").IsRequired ();
 entity.Property (e => e.MovimentacaoId).HasColumnType ("decimal(10, 0)");
 entity.Property (e => e.SuggestionSource).HasMaxLength (30);
 // decimal(5, 2) holds values up to 999.99, with two decimal places.
 entity.Property (e => e.SuggestionConfidence).HasColumnType ("decimal(5, 2)");
 entity.Property (e => e.ProcessedAt).HasColumnType ("datetime");
 // getdate() is SQL Server's clock, so CreatedAt is stamped by the server when it inserts the row.
 entity.Property (e => e.CreatedAt).HasColumnType ("datetime").HasDefaultValueSql ("(getdate())");

 entity.Property (e => e.NotTransferSuggestion).HasDefaultValue (false);

 entity.Property (e => e.PluggyBillId).HasMaxLength (64);
 entity.Property (e => e.NotBillPayment).HasDefaultValue (false);

 entity.HasIndex (e => e.PluggyExternalId, "IX_PluggyTransaction_ExternalId").IsUnique ();
 entity.HasIndex (e => new { e.UsuarioId, e.Status }, "IX_PluggyTransaction_Status");
 // UsuarioId is sorted ascending and TransactionDate descending, so each user's newest
 // transactions come first in the index.
 entity.HasIndex (e => new { e.UsuarioId, e.TransactionDate }, "IX_PluggyTransaction_Date").IsDescending (false, true);
 entity.HasIndex (e => e.PluggyAccountMappingId, "IX_PluggyTransaction_Mapping");

 // Deleting an account mapping also deletes all of its transactions.
 entity.HasOne (d => d.PluggyAccountMapping)
 .WithMany (p => p.Transactions)
 .HasForeignKey (d => d.PluggyAccountMappingId)
 .HasConstraintName ("FK_PluggyTransaction_Mapping")
 .OnDelete (DeleteBehavior.Cascade);

 // ClientSetNull puts no cascade on the database constraint; EF clears UsuarioId only on
 // dependents it is tracking.
 entity.HasOne (d => d.Usuario)
 .WithMany ()
 .HasForeignKey (d => d.UsuarioId)
 .HasConstraintName ("FK_PluggyTransaction_Usuario")
 .OnDelete (DeleteBehavior.ClientSetNull);
 }
}
