/*
 * Sets up EF Core mappings for three import entities: the import job, its individual lines and the
 * reusable profiles. Apply has to run against the ModelBuilder while the model is being created.
 * It fixes keys, table names, indexes, string lengths and SQL column types. No relationships
 * between the three entities are declared here, so joins go through plain id columns such as
 * MigracaoImportacaoId.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;

namespace NorsaRo.API.Data;

// Configuração via ModelBuilder das entidades de migração
// (MigracaoImportacao, MigracaoLinha, MigracaoPerfil): chaves, índices,
// tamanhos e tipos de coluna.
internal static class MigracaoModelConfiguration
{
 public static void Apply (ModelBuilder modelBuilder)
 {
 modelBuilder.Entity<MigracaoImportacao> (entity =>
 {
 entity.HasKey (e => e.MigracaoImportacaoId);
 entity.ToTable ("MigracaoImportacao");

 entity.HasIndex (e => new { e.UsuarioId, e.CriadoEm }, "IX_MigracaoImportacao_Usuario");
 // Unique, so a second job with the same IdempotencyKey is rejected by the database instead of
 // creating a duplicate.
 entity.HasIndex (e => e.IdempotencyKey, "UX_MigracaoImportacao_Idem").IsUnique ();
 // Status comes first, so a query can filter on one status and then range over LeaseUntil within
 // it.
 entity.HasIndex (e => new { e.Status, e.LeaseUntil }, "IX_MigracaoImportacao_Fila");

 entity.Property (e => e.NomeArquivo).HasMaxLength (255);
 entity.Property (e => e.Extensao).HasMaxLength (10);
 entity.Property (e => e.PerfilKey).HasMaxLength (50);
 entity.Property (e => e.ArquivoHash).HasMaxLength (64);
 entity.Property (e => e.Status).HasMaxLength (20);
 entity.Property (e => e.IdempotencyKey).HasMaxLength (90);
 entity.Property (e => e.LeaseOwner).HasMaxLength (80);
 entity.Property (e => e.ErroMsg).HasMaxLength (2000);

 // decimal(18,2)
 entity.Property (e => e.TotalReceitas).HasColumnType ("decimal(18, 2)");
 entity.Property (e => e.TotalDespesas).HasColumnType ("decimal(18, 2)");

 // decimal(4,3)
 entity.Property (e => e.Confianca).HasColumnType ("decimal(4, 3)");

 // The date type keeps no time of day.
 entity.Property (e => e.PeriodoInicio).HasColumnType ("date");
 entity.Property (e => e.PeriodoFim).HasColumnType ("date");
 });

 modelBuilder.Entity<MigracaoLinha> (entity =>
 {
 entity.HasKey (e => e.MigracaoLinhaId);
 entity.ToTable ("MigracaoLinha");

 // Lets all lines of one job be fetched by their Situacao.
 entity.HasIndex (e => new { e.MigracaoImportacaoId, e.Situacao }, "IX_MigracaoLinha_Job");
 // Not unique: the same user may hold several lines with an equal TransactionHash, and the index
 // only speeds up looking them up.
 entity.HasIndex (e => new { e.UsuarioId, e.TransactionHash }, "IX_MigracaoLinha_Hash");

 entity.Property (e => e.AbaOrigem).HasMaxLength (120);
 entity.Property (e => e.Descricao).HasMaxLength (500);
 entity.Property (e => e.CategoriaTexto).HasMaxLength (200);
 entity.Property (e => e.SubcategoriaTexto).HasMaxLength (200);
 entity.Property (e => e.ContaTexto).HasMaxLength (200);
 entity.Property (e => e.TransactionHash).HasMaxLength (64);
 entity.Property (e => e.Situacao).HasMaxLength (20);
 entity.Property (e => e.Motivo).HasMaxLength (300);
 // Only a single character fits here.
 entity.Property (e => e.TransferenciaPapel).HasMaxLength (1);
 entity.Property (e => e.ContaDestinoTexto).HasMaxLength (200);

 entity.Property (e => e.Data).HasColumnType ("date");
 entity.Property (e => e.Valor).HasColumnType ("decimal(18, 2)");
 entity.Property (e => e.MovimentacaoIdCriada).HasColumnType ("decimal(10, 0)");
 });

 modelBuilder.Entity<MigracaoPerfil> (entity =>
 {
 entity.HasKey (e => e.MigracaoPerfilId);
 entity.ToTable ("MigracaoPerfil");
 // Each PerfilKey may appear on only one profile row.
 entity.HasIndex (e => e.PerfilKey, "UX_MigracaoPerfil_Key").IsUnique ();
 entity.Property (e => e.PerfilKey).HasMaxLength (50);
 entity.Property (e => e.Nome).HasMaxLength (120);
 entity.Property (e => e.Descricao).HasMaxLength (500);
 entity.Property (e => e.Icone).HasMaxLength (60);
 });
 }
}
