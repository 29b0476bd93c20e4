/*
 * Maps the planning, sub-category planning and user billing entities to the database and sets how
 * the context is configured. The context either takes injected EF options or stores a connection
 * string and provider name, and OnConfiguring hands the builder to OnConfiguringRelational without
 * calling the base. OnModelCreating configures three entities inline, then runs the other model
 * steps in a fixed order, so a later step can override or extend what an earlier one set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using NorsaRo.API.Models;

namespace NorsaRo.API.Data;

/// <summary>
/// Contexto do Entity Framework para o banco MZFinan.
/// </summary>
/// <remarks>
/// Define os DbSets e configurações de cada entidade do sistema NorsaRo financeiro.
/// </remarks>
public partial class AlvaVanContext : DbContext
{
    /// <summary>
    /// Set only through the two-argument constructor, which the parameterless one calls with null
    /// and "SQLServer"; the options constructor assigns neither field.
    /// </summary>
    private readonly string? _connectionString;
    private readonly string _databaseProvider;

    /// <summary>
    /// Construtor padrão do contexto.
    /// </summary>
    public AlvaVanContext()
        : this(null, "SQLServer")
    {
    }

    /// <summary>
    /// Construtor com inicialização de configurações.
    /// </summary>
    /// <param name="connectionString">String de conexão (override).</param>
    /// <param name="databaseProvider">Provedor do banco.</param>
    public AlvaVanContext(string? connectionString, string databaseProvider = "SQLServer")
    {
        _connectionString = connectionString;
        _databaseProvider = databaseProvider;
    }

    /// <summary>
    /// Construtor com opções do EF Core.
    /// </summary>
    /// <param name="options">Opções de configuração do DbContext.</param>
    public AlvaVanContext(DbContextOptions<AlvaVanContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// Configuração do DbContext - apenas usa o que foi injetado pelo Program.cs.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // DbContext já configurado pelo Program.cs via AddDbContext<AlvaVanContext>()
        // Não reconfigurar - usar o que foi injetado
        OnConfiguringRelational(optionsBuilder);
    }

    /// <summary>
    /// Configuração do modelo de dados usando Fluent API.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<PlanejamentoCategoria>(entity =>
        {
            // The key begins with UsuarioId, and both foreign keys below reuse it, so a row can
            // only join a plan and a category of the same user; for example key (1, 5, 3) points
            // to plan (1, 5) and category (1, 3).
            entity.HasKey(e => new { e.UsuarioId, e.PlanejamentoId, e.CategoriaId })
                .HasName("PK__Planejam__E97E999961BBAEA3");

            // Declaring the trigger tells EF Core the table has one, so saves on SQL Server avoid
            // the plain OUTPUT clause that table triggers break.
            entity.ToTable(tb => tb.HasTrigger("TR_PlanejamentoCategoria_AutoSyncId"));

            // Serves lookups by the (UsuarioId, CategoriaId) foreign key, which the primary key's
            // column order does not lead with.
            entity.HasIndex(e => new { e.UsuarioId, e.CategoriaId }, "IPLANEJAMENTO1");
            entity.HasIndex(e => e.SyncId, "IX_PlanejamentoCategoria_SyncId");

            // With a database default, EF Core leaves a property holding its CLR default (0 here)
            // out of the INSERT, and the database fills in the same 0.
            entity.Property(e => e.UsuarioId)
                .HasDefaultValue((short)0)
                .HasColumnName("UsuarioID");
            entity.Property(e => e.PlanejamentoId)
                .HasDefaultValue((short)0)
                .HasColumnName("PlanejamentoID");
            entity.Property(e => e.CategoriaId)
                .HasDefaultValue((short)0)
                .HasColumnName("CategoriaID");
            entity.Property(e => e.IsPlanejamentoCategoriaPercent)
                .HasDefaultValue(false)
                .HasColumnName("isPlanejamentoCategoriaPercent");
            // numeric(22,4) holds up to 18 digits before the decimal point and four after it.
            entity.Property(e => e.PlanejamentoCategoriaTotalApur)
                .HasDefaultValue(0m)
                .HasColumnType("numeric(22,4)");
            entity.Property(e => e.PlanejamentoCategoriaValor)
                .HasDefaultValue(0m)
                .HasColumnType("numeric(22,4)");

            // ClientSetNull creates the constraint without a database cascade, so deleting a
            // category that still has rows here is refused by the database unless those rows are
            // removed first.
            entity.HasOne(d => d.Categoria).WithMany(p => p.PlanejamentoCategoria)
                .HasForeignKey(d => new { d.UsuarioId, d.CategoriaId })
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("IPLANEJAMENTO1");

            entity.HasOne(d => d.Planejamento).WithMany(p => p.PlanejamentoCategoria)
                .HasForeignKey(d => new { d.UsuarioId, d.PlanejamentoId })
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("IPLANEJAMENTO2");
        });

        modelBuilder.Entity<PlanejamentoSubCategoria>(entity =>
        {
            // UsuarioId and CategoriaId are shared by both foreign keys, so the sub-category must
            // belong to the same user and category as the parent row; key (1, 5, 3, 7) links to
            // PlanejamentoCategoria (1, 5, 3) and SubCategoria (1, 3, 7).
            entity.HasKey(e => new { e.UsuarioId, e.PlanejamentoId, e.CategoriaId, e.SubcategoriaId })
                .HasName("PK__Planejam__594C6722FD48A681");

            entity.ToTable(tb => tb.HasTrigger("TR_PlanejamentoSubCategoria_AutoSyncId"));

            entity.HasIndex(e => new { e.UsuarioId, e.CategoriaId, e.SubcategoriaId }, "IPLANEJAMENTOSUBCATEGORIA1");
            entity.HasIndex(e => e.SyncId, "IX_PlanejamentoSubCategoria_SyncId");

            entity.Property(e => e.UsuarioId)
                .HasDefaultValue((short)0)
                .HasColumnName("UsuarioID");
            entity.Property(e => e.PlanejamentoId)
                .HasDefaultValue((short)0)
                .HasColumnName("PlanejamentoID");
            entity.Property(e => e.CategoriaId)
                .HasDefaultValue((short)0)
                .HasColumnName("CategoriaID");
            entity.Property(e => e.SubcategoriaId)
                .HasDefaultValue((short)0)
                .HasColumnName("SubcategoriaID");
            entity.Property(e => e.PlanejamentoSubCategoriaMetaGa)
                .HasDefaultValue(0m)
                .HasColumnType("numeric(22,4)");

            entity.HasOne(d => d.SubCategoria).WithMany(p => p.PlanejamentoSubCategoria)
                .HasForeignKey(d => new { d.UsuarioId, d.CategoriaId, d.SubcategoriaId })
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("IPLANEJAMENTOSUBCATEGORIA1");

            // This foreign key is the whole primary key of PlanejamentoCategoria, making each row
            // a child of exactly one plan-category row.
            entity.HasOne(d => d.PlanejamentoCategoria).WithMany(p => p.PlanejamentoSubCategoria)
                .HasForeignKey(d => new { d.UsuarioId, d.PlanejamentoId, d.CategoriaId })
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("IPLANEJAMENTOSUBCATEGORIA2");
        });

        modelBuilder.Entity<BillUsuario>(entity =>
        {
            // The user and bill pair is the key, so a user can hold a given bill only once.
            entity.HasKey(e => new { e.UsuarioId, e.BillId });

            entity.ToTable("BillUsuario");

            entity.Property(e => e.BillUsuarioDescricao)
                .HasMaxLength(500);

            entity.Property(e => e.BillUsuarioValor)
                .HasColumnType("decimal(18,2)");

            entity.Property(e => e.Provider)
                .HasColumnType("varchar(20)");

            entity.Property(e => e.ProviderSubscriptionId)
                .HasColumnType("varchar(100)");

            entity.Property(e => e.ProviderPreferenceId)
                .HasColumnType("varchar(100)");

            entity.Property(e => e.ProviderCustomerId)
                .HasColumnType("varchar(100)");

            entity.Property(e => e.MetodoPagamento)
                .HasColumnType("varchar(20)");

            // A LifecycleStatus left null is omitted from the INSERT, so the database stores
            // "ACTIVE"; any value set in code is sent as it is.
            entity.Property(e => e.LifecycleStatus)
                .HasColumnType("varchar(20)")
                .HasDefaultValue("ACTIVE");

            entity.Property(e => e.CancelReason)
                .HasMaxLength(500);

            entity.HasOne(d => d.Bill)
                .WithMany(p => p.BillUsuarios)
                .HasForeignKey(d => d.BillId)
                .OnDelete(DeleteBehavior.ClientSetNull);

            entity.HasOne(d => d.Usuario)
                .WithMany(p => p.BillUsuarios)
                .HasForeignKey(d => d.UsuarioId)
                .OnDelete(DeleteBehavior.ClientSetNull);
        });

        // Every step works on the same builder, so a later Fluent API call on the same property
        // replaces an earlier one; reordering these calls changes which setting wins.
        OnModelCreatingExtra(modelBuilder);
        OnModelCreatingRelational(modelBuilder);
        modelBuilder.Entity<PluggyTransaction>(ConfigurePluggyTransaction);
        MigracaoModelConfiguration.Apply(modelBuilder);
        OnModelCreatingModelo(modelBuilder);
        // Runs after every entity step, so it reaches entities configured by all the calls above.
        AplicarNomesDeTabela(modelBuilder);
        LiberarNulosDaConvencao(modelBuilder);
        AjustarParaPostgres(modelBuilder);

        // Por último: o ajuste para SQLite e a criptografia valem para tudo o que foi configurado acima.
        OnModelCreatingPartial(modelBuilder);
    }
}
