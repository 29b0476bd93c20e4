/*
 * Maps three entities onto existing SQL Server tables with the EF Core fluent API: payments from
 * an outside provider tied to a user's bill, per-user subcategories, and categorization rules that
 * point at a user, category and subcategory. The method is private, so these mappings apply only
 * when something inside the class calls it while the model is being built. Most keys are composite
 * and start with UsuarioId, so related rows must belong to the same user.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;

namespace NorsaRo.API.Data;

public partial class AlvaVanContext : DbContext
{
    private void OnModelCreatingExtra(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<BillPagamento>(entity =>
        {
            entity.HasKey(e => e.BillPagamentoId);

            entity.ToTable("BillPagamento");

            // Provider and ProviderPaymentId are both required because together they form the
            // unique index below.
            entity.Property(e => e.Provider).HasColumnType("varchar(20)").IsRequired();
            entity.Property(e => e.ProviderPaymentId).HasColumnType("varchar(100)").IsRequired();
            entity.Property(e => e.ProviderRawType).HasColumnType("varchar(50)");
            entity.Property(e => e.ValorBruto).HasColumnType("decimal(10,2)");
            entity.Property(e => e.TaxaProvider).HasColumnType("decimal(10,2)");
            entity.Property(e => e.ValorLiquido).HasColumnType("decimal(10,2)");
            // With HasDefaultValue, EF leaves the column out of the INSERT when Moeda is null, so
            // the database stores "BRL".
            entity.Property(e => e.Moeda).HasColumnType("char(3)").HasDefaultValue("BRL");
            entity.Property(e => e.Status).HasColumnType("varchar(20)").IsRequired();
            entity.Property(e => e.StatusDetail).HasColumnType("varchar(80)");
            entity.Property(e => e.MetodoPagamento).HasColumnType("varchar(20)");
            entity.Property(e => e.ValorReembolsado).HasColumnType("decimal(10,2)");
            entity.Property(e => e.PayloadHash).HasColumnType("varchar(64)");
            // Both timestamps get a UTC default only on insert; nothing here changes UpdatedAt on
            // later updates.
            entity.Property(e => e.CreatedAt).HasDefaultValueSql("GETUTCDATE()");
            entity.Property(e => e.UpdatedAt).HasDefaultValueSql("GETUTCDATE()");

            // A second row with the same Provider and ProviderPaymentId pair is rejected by the
            // database, and SaveChanges throws.
            entity.HasIndex(e => new { e.Provider, e.ProviderPaymentId }).IsUnique();
            entity.HasIndex(e => e.UsuarioId);
            entity.HasIndex(e => new { e.UsuarioId, e.BillId });

            // NoAction makes deleting a BillUsuario that still has payments fail in the database
            // instead of removing the payments.
            entity.HasOne(d => d.BillUsuario)
                .WithMany(p => p.BillPagamentos)
                .HasForeignKey(d => new { d.UsuarioId, d.BillId })
                .OnDelete(DeleteBehavior.NoAction);
        });

        modelBuilder.Entity<SubCategoria>(entity =>
        {
            entity.HasKey(e => new { e.UsuarioId, e.CategoriaId, e.SubcategoriaId })
                .HasName("PK__Subcateg__6727301F52D48A0A");

            // Declaring the trigger tells EF Core not to use an OUTPUT clause when saving, since
            // SQL Server rejects that on tables with triggers.
            entity.ToTable("Subcategoria", tb => tb.HasTrigger("TR_SubCategoria_AutoSyncId"));

            entity.Property(e => e.CategoriaId).HasColumnName("CategoriaID");
            entity.Property(e => e.SubcategoriaId).HasColumnName("SubcategoriaID");
            // Fixed length means stored descriptions are padded with spaces up to 100 characters.
            entity.Property(e => e.SubcategoriaDes)
                .HasMaxLength(100)
                .IsFixedLength();
            entity.Property(e => e.SubcategoriaIcoGxi)
                .HasMaxLength(2048)
                .IsUnicode(false)
                .HasColumnName("SubcategoriaIco_GXI");
            // Here UpdatedAt is a long, so a value of 0 is left out of the insert and the database
            // default 0 applies.
            entity.Property(e => e.UpdatedAt).HasColumnName("UpdatedAt").HasDefaultValue(0L);
            entity.Property(e => e.IsDeleted).HasColumnName("IsDeleted").HasDefaultValue(false);
            entity.HasIndex(e => e.SyncId, "IX_Subcategoria_SyncId");

            // ClientSetNull clears the foreign key only on tracked subcategories in memory; the
            // database constraint itself takes no action.
            entity.HasOne(d => d.Categoria).WithMany(p => p.Subcategoria)
                .HasForeignKey(d => new { d.UsuarioId, d.CategoriaId })
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("ISUBCATEGORIA1");

            entity.Property(e => e.PluggyCategoryId).HasMaxLength(50);
        });

        modelBuilder.Entity<CategorizacaoRegra>(entity =>
        {
            entity.HasKey(e => e.RegraId)
                .HasName("PK_CategorizacaoRegra");

            entity.ToTable("CategorizacaoRegra");

            entity.Property(e => e.RegraId).ValueGeneratedOnAdd();
            entity.Property(e => e.Padrao).HasMaxLength(500).IsRequired();
            entity.Property(e => e.TipoPadrao).HasMaxLength(20).IsRequired();
            // decimal(5,2) holds values from -999.99 up to 999.99.
            entity.Property(e => e.Confianca).HasColumnType("decimal(5,2)");
            entity.Property(e => e.DataCriacao).HasColumnType("datetime").HasDefaultValueSql("GETDATE()");
            entity.Property(e => e.DataAtualizacao).HasColumnType("datetime");
            entity.Property(e => e.UltimaAplicacao).HasColumnType("datetime");

            // Only the user link cascades; the category and subcategory links below use NoAction
            // even though they share UsuarioId.
            entity.HasOne(d => d.Usuario)
                .WithMany()
                .HasForeignKey(d => d.UsuarioId)
                .OnDelete(DeleteBehavior.Cascade)
                .HasConstraintName("FK_CategorizacaoRegra_Usuario");

            entity.HasOne(d => d.Categoria)
                .WithMany()
                .HasForeignKey(d => new { d.UsuarioId, d.CategoriaId })
                .OnDelete(DeleteBehavior.NoAction)
                .HasConstraintName("FK_CategorizacaoRegra_Categoria");

            // The three-part key matches SubCategoria's primary key, so a rule's subcategory must
            // sit under the rule's own user and category.
            entity.HasOne(d => d.Subcategoria)
                .WithMany()
                .HasForeignKey(d => new { d.UsuarioId, d.CategoriaId, d.SubcategoriaId })
                .OnDelete(DeleteBehavior.NoAction)
                .HasConstraintName("FK_CategorizacaoRegra_Subcategoria");
        });
    }
}
