/*
 * Maps two entities, Categoria and Movimentacao, onto their existing tables through EF Core fluent
 * configuration, fixing the keys, constraint and index names, column names and SQL types. Both
 * tables are keyed by UsuarioId first, so every relationship from Movimentacao carries UsuarioId
 * as part of its foreign key. Each table also gets UpdatedAt, IsDeleted and SyncId settings and
 * declared triggers. A separate options hook silences one EF Core migration warning.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using NorsaRo.API.Models;

namespace NorsaRo.API.Data
{
    public partial class AlvaVanContext : DbContext
    {

        /// <summary>
        /// Being a void partial method, this body runs only where another part of the class calls
        /// OnModelCreatingRelational; with no such call the compiler drops it.
        /// </summary>
        partial void OnModelCreatingRelational(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Categoria>(entity =>
            {
                // UsuarioId comes first in the key, so a CategoriaId is unique only within one
                // user, and any foreign key to Categoria must supply both columns in this order.
                entity.HasKey(e => new { e.UsuarioId, e.CategoriaId })
                    .HasName("PK__Categori__6408DBA43968EE88");

                entity.ToTable("Categoria", tb =>
                {
                    // Declaring the triggers makes EF Core save without an OUTPUT clause, which
                    // SQL Server rejects on tables that have triggers.
                    tb.HasTrigger("ICATEGORIA2");
                    tb.HasTrigger("TR_Categoria_AutoSyncId");
                });

                entity.HasIndex(e => e.IconId, "ICATEGORIA2");

                entity.Property(e => e.UsuarioId).HasColumnName("UsuarioID");
                entity.Property(e => e.CategoriaId).HasColumnName("CategoriaID");
                // IsFixedLength maps to nchar(100), so values read back are padded with trailing
                // spaces up to 100 characters.
                entity.Property(e => e.CategoriaDes)
                    .HasMaxLength(100)
                    .IsFixedLength();
                // IsUnicode(false) gives varchar(2048) rather than nvarchar.
                entity.Property(e => e.CategoriaIcoGxi).HasMaxLength(2048).HasColumnName("CategoriaIco_GXI").IsUnicode(false);
                entity.Property(e => e.CategoriaTipo)
                    .HasMaxLength(1)
                    .IsFixedLength();
                // With HasDefaultValue, EF omits the column from an INSERT while the property
                // still holds its CLR default, leaving the database default to fill it; here both
                // are 0 or false, so the stored value is the same either way.
                entity.Property(e => e.UpdatedAt)
                    .HasDefaultValue(0L)
                    .HasColumnName("UpdatedAt");
                entity.Property(e => e.IsDeleted)
                    .HasDefaultValue(false)
                    .HasColumnName("IsDeleted");
                entity.HasIndex(e => e.SyncId, "IX_Categoria_SyncId");

                // ClientSetNull means the database constraint does not cascade a Usuario delete;
                // only tracked dependents are changed by EF.
                entity.HasOne(d => d.Usuario)
                    .WithMany(p => p.Categoria)
                    .HasForeignKey(d => d.UsuarioId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("ICATEGORIA1");
                entity.Property(e => e.PluggyCategoryId).HasMaxLength(50);
            });

            modelBuilder.Entity<Movimentacao>(entity =>
            {
                entity.HasKey(e => new { e.UsuarioId, e.MovimentacaoId })
                    .HasName("PK__Moviment__6E3427A301DB6DF3");

                entity.ToTable("Movimentacao", tb =>
                {
                    tb.HasTrigger("tg_Movimentacao_Update");
                    tb.HasTrigger("TR_Movimentacao_AutoSyncId");
                });

                // The column order matches the SubCategoria foreign key below, and IMOVIMENTACAO2
                // matches the Conta key order (ContaId, UsuarioId).
                entity.HasIndex(e => new { e.UsuarioId, e.CategoriaId, e.SubcategoriaId }, "IMOVIMENTACAO1");

                entity.HasIndex(e => new { e.ContaId, e.UsuarioId }, "IMOVIMENTACAO2");

                entity.HasIndex(e => new { e.MovimentacaoData, e.MovimentacaoDesc, e.MovimentacaoValor, e.UsuarioId }, "UMOVIMENTACAO");

                // IsDescending(false, true) keeps UsuarioId ascending and MovimentacaoData
                // descending, so within one user the newest dates come first in the index.
                entity.HasIndex(e => new { e.UsuarioId, e.MovimentacaoData }, "UMOVIMENTACAO1")
                    .IsDescending(false, true);

                entity.HasIndex(e => new { e.UsuarioId, e.MovimentacaoImpId }, "UMOVIMENTACAO2");

                entity.HasIndex(e => new { e.UsuarioId, e.MovimentacaoDesc }, "UMOVIMENTACAO3");

                entity.HasIndex(e => new { e.UsuarioId, e.MovimentacaoData, e.MovimentacaoValor }, "UMOVIMENTACAO4");

                entity.HasIndex(e => e.MovimentacaoId, "UMOVIMENTACAO5");

                entity.HasIndex(e => new { e.UsuarioId, e.ContaId, e.MovimentacaoData, e.MovimentacaoValor }, "UMOVIMENTACAO6");

                entity.HasIndex(e => e.SyncId, "IX_Movimentacao_SyncId");
                // Lets a query filter by one user and a range of UpdatedAt, for example all rows
                // of a user with UpdatedAt greater than a given value.
                entity.HasIndex(e => new { e.UsuarioId, e.UpdatedAt }, "IX_Movimentacao_SyncPull");

                // decimal(10, 0) holds whole numbers only, up to 9,999,999,999.
                entity.Property(e => e.MovimentacaoId)
                    .HasColumnType("decimal(10, 0)")
                    .HasPrecision(10, 0)
                    .HasColumnName("MovimentacaoID");
                entity.Property(e => e.CategoriaId).HasColumnName("CategoriaID");
                entity.Property(e => e.ContaId).HasColumnName("ContaID");
                entity.Property(e => e.MovimentacaoCategoria)
                    .HasMaxLength(100)
                    .IsFixedLength();
                entity.Property(e => e.MovimentacaoConta)
                    .HasMaxLength(100)
                    .IsFixedLength();
                entity.Property(e => e.MovimentacaoData).HasColumnType("datetime");
                entity.Property(e => e.MovimentacaoDataGasto).HasColumnType("datetime");
                entity.Property(e => e.MovimentacaoDataOriginal).HasColumnType("datetime");
                // The column name is kept exactly as given, including its casing, so renaming the
                // property does not rename the column.
                entity.Property(e => e.MovimentacaoDataPagto).HasColumnType("datetime").HasColumnName("MovimentacaoDataPAgto");
                entity.Property(e => e.MovimentacaoDesc)
                    .HasMaxLength(255)
                    .IsFixedLength();
                entity.Property(e => e.MovimentacaoDescOriginal)
                    .HasMaxLength(255)
                    .IsFixedLength();
                entity.Property(e => e.MovimentacaoImpId)
                    .HasMaxLength(100)
                    .IsFixedLength()
                    .HasColumnName("MovimentacaoImpID");
                entity.Property(e => e.MovimentacaoObs)
                    .HasMaxLength(255)
                    .IsFixedLength();
                entity.Property(e => e.MovimentacaoOrigemId)
                    .HasColumnType("decimal(10, 0)")
                    .HasColumnName("movimentacaoOrigemId");
                entity.Property(e => e.MovimentacaoTrfContaOrigemId)
                    .HasColumnType("decimal(10, 0)");
                entity.Property(e => e.MovimentacaoPosicao)
                    .HasMaxLength(1)
                    .IsFixedLength()
                    .HasColumnName("MovimentacaoPOsicao");
                entity.Property(e => e.MovimentacaoSubcategoria)
                    .HasMaxLength(100)
                    .IsFixedLength();
                entity.Property(e => e.MovimentacaoTag)
                    .HasMaxLength(100)
                    .IsFixedLength();
                // numeric(22,4) allows 18 digits before the point and 4 after it.
                entity.Property(e => e.MovimentacaoValor).HasColumnType("numeric(22,4)");
                entity.Property(e => e.MovimentacaoValorImport).HasColumnType("numeric(22,4)");
                entity.Property(e => e.SubcategoriaId).HasColumnName("SubcategoriaID");
                entity.Property(e => e.OfxTransactionId).HasColumnName("OfxTransactionId");

                entity.Property(e => e.UpdatedAt)
                    .HasDefaultValue(0L)
                    .HasColumnName("UpdatedAt");
                entity.Property(e => e.IsDeleted)
                    .HasDefaultValue(false)
                    .HasColumnName("IsDeleted");

                entity.HasOne(d => d.Usuario)
                    .WithMany(p => p.Movimentacaos)
                    .HasForeignKey(d => d.UsuarioId)
                    .OnDelete(DeleteBehavior.ClientSetNull)
                    .HasConstraintName("GX_00030008");

                // The two-column key (UsuarioId, CategoriaId) follows the order of Categoria's
                // primary key.
                entity.HasOne(d => d.Categoria)
                    .WithMany(p => p.Movimentacaos)
                    .HasForeignKey(d => new { d.UsuarioId, d.CategoriaId })
                    .HasConstraintName("GX_0003000E0008");

                // The key reuses UsuarioId and CategoriaId, so a linked SubCategoria belongs to
                // the same user and the same category as the row.
                entity.HasOne(d => d.SubCategoria)
                    .WithMany(p => p.Movimentacaos)
                    .HasForeignKey(d => new { d.UsuarioId, d.CategoriaId, d.SubcategoriaId })
                    .HasConstraintName("IMOVIMENTACAO1");

                // HasPrincipalKey names the Conta columns in the same order as the foreign key, so
                // ContaId pairs with ContaId and UsuarioId with UsuarioId.
                entity.HasOne(d => d.Conta)
                    .WithMany()                         // no navigation back (Conta has no inverse collection)
                    .HasForeignKey(d => new { d.ContaId, d.UsuarioId })
                    .HasPrincipalKey(p => new { p.ContaId, p.UsuarioId })
                    .HasConstraintName("IMOVIMENTACAO2");
            });
        }

        partial void OnConfiguringRelational(DbContextOptionsBuilder optionsBuilder)
        {
            // Ignoring PendingModelChangesWarning stops EF Core from reporting it when migrations
            // run while the model differs from the latest migration snapshot.
            optionsBuilder.ConfigureWarnings(warnings =>
                warnings.Ignore(RelationalEventId.PendingModelChangesWarning));
        }
    }
}
