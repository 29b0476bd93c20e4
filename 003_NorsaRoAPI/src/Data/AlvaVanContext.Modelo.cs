/*
 * Completes the EF Core model where conventions fall short: explicit table names, composite
 * primary keys, composite and repeated foreign keys with named constraints, and a many-to-many
 * join table. Three passes then rewrite the built model. LiberarNulosDaConvencao relaxes required
 * columns that only convention made required. AjustarParaPostgres swaps SQL Server column types
 * and DEFAULTs when the provider is Npgsql. AplicarNomesDeTabela names unconfigured tables after
 * their class. Each pass walks the entity types present when it is called, so anything configured
 * after a pass has run is not touched by it.
 */
using Microsoft.EntityFrameworkCore;
using NorsaRo.API.Models;

namespace NorsaRo.API.Data;

// Chaves, tabelas e relacionamentos das entidades que as outras partes do contexto não configuram.
// As tabelas seguem o banco de origem: schema dbo e o nome da classe (com as exceções abaixo).
public partial class AlvaVanContext
{
    /// <summary>
    /// Every call here sets an explicit configuration source, which is what lets the later passes
    /// tell these choices apart from convention and leave them as they are.
    /// </summary>
    private static void OnModelCreatingModelo(ModelBuilder modelBuilder)
    {
        // Tables with no schema of their own land in dbo, including the ToTable names below, which
        // give only a name.
        modelBuilder.HasDefaultSchema("dbo");

        // Tabelas cujo nome difere do nome da classe (nomes como as migrações os criam).
        modelBuilder.Entity<AulaAluno>().ToTable("Aulaaluno");
        // These names are explicit ToTable calls, so AplicarNomesDeTabela keeps each spelling
        // exactly as written here.
        modelBuilder.Entity<DespesaFixa>().ToTable("DespesaFiixa");
        modelBuilder.Entity<DeviceUsuario>().ToTable("deviceUsuario");
        modelBuilder.Entity<EmailEnviadoDestinatarioMensagem>().ToTable("EmailEnviadoDestinatarioMensag");
        modelBuilder.Entity<Estatistica>().ToTable("Estatisticas");
        modelBuilder.Entity<Filtro>().ToTable("filtro");
        modelBuilder.Entity<Gxa0002>().ToTable("GXA0002");
        modelBuilder.Entity<Gxdeviceresult>().ToTable("GXDEVICERESULT");
        modelBuilder.Entity<Gxparameter>().ToTable("GXPARAMETERS");
        modelBuilder.Entity<Gxresultrow>().ToTable("GXRESULTROWS");
        modelBuilder.Entity<LogHandler>().ToTable("Log_Handler");
        // A name equal to the class name still pins the table explicitly, independent of the DbSet
        // name and of the naming pass.
        modelBuilder.Entity<Materia>().ToTable("Materia");
        modelBuilder.Entity<MesAno>().ToTable("Mesano");
        modelBuilder.Entity<MovDuplicada>().ToTable("MovDuplicadas");
        modelBuilder.Entity<Notificacao>().ToTable("notificacao");
        modelBuilder.Entity<Parceiro>().ToTable("Parceiros");
        modelBuilder.Entity<PlanejamentoResultadoMes>().ToTable("PlanejamentoResultadoMes");
        modelBuilder.Entity<SolicitacaoProfissional>().ToTable("SolicitacaoProfissionais");
        modelBuilder.Entity<UserCustomization>().ToTable("UserCustomizations");
        modelBuilder.Entity<UsuarioNotificacao>().ToTable("Usuarionotificacao");

        // Colunas que o SQL escrito à mão em DevicesController usa com estes nomes.
        modelBuilder.Entity<DeviceUsuario>(entity =>
        {
            // HasColumnName changes only the column. LINQ queries keep using the C# property
            // names.
            entity.Property(e => e.UsuarioId).HasColumnName("UsuarioID");
            entity.Property(e => e.DeviceUsuarioUltimoAcesso).HasColumnName("deviceUsuarioUltimoAcesso");
        });

        // Entities without a conventional key property need HasKey. The order of the properties
        // fixes the key order, which is the order FindAsync expects its values in and the order
        // any composite foreign key to this entity must follow.
        modelBuilder.Entity<AulaAulaSala>().HasKey(e => new { e.CursoId, e.TurmaId, e.AulaId, e.AulaSalaGuid });
        modelBuilder.Entity<AulaProfissional>().HasKey(e => new { e.CursoId, e.TurmaId, e.AulaId, e.ProfissionalId });
        modelBuilder.Entity<AulaAluno>().HasKey(e => new { e.CursoId, e.TurmaId, e.AulaId, e.AlunoId });
        modelBuilder.Entity<Autenticacao>().HasKey(e => e.AutenticacaoToken);
        modelBuilder.Entity<BillValor>().HasKey(e => new { e.BillId, e.BillValorData });
        modelBuilder.Entity<CarneLeoDeducaoVinculo>().HasKey(e => e.VinculoId);
        modelBuilder.Entity<CarneLeoMensal>().HasKey(e => e.CarneLeoId);
        modelBuilder.Entity<CategoriaIndex>().HasKey(e => new { e.UsuarioId, e.CategoriaIndexDesc });
        modelBuilder.Entity<ContaCredito>().HasKey(e => new { e.CcusuarioId, e.CccontaId, e.Ccmesano });
        modelBuilder.Entity<ContaSaldo>().HasKey(e => new { e.UsuarioId, e.ContaSaldoContaId });
        modelBuilder.Entity<ContaSaldoHistorico>().HasKey(e => new { e.UsuarioId, e.ContaSaldoContaId, e.ContaSaldoHistoricoData });
        modelBuilder.Entity<CursoArquivo>().HasKey(e => new { e.CursoId, e.ArquivoId });
        modelBuilder.Entity<CursoProfissional>().HasKey(e => new { e.CursoId, e.ProfissionalId });
        modelBuilder.Entity<DespesaFixa>().HasKey(e => new { e.UsuarioId, e.DespesaFixaId });
        // UsuarioId is part of DeviceUsuario's key, so the same DeviceId and DeviceType pair can
        // appear once for each user.
        modelBuilder.Entity<DeviceUsuario>().HasKey(e => new { e.DeviceId, e.DeviceType, e.UsuarioId });
        modelBuilder.Entity<EmailEnviadoAnexo>().HasKey(e => new { e.EmailEnviadoId, e.EmailEnviadoAnexoPath });
        modelBuilder.Entity<EmailEnviadoDestinatario>().HasKey(e => new { e.EmailEnviadoId, e.EmailEnviadoDestinatarioEmail });
        modelBuilder.Entity<EmailEnviadoDestinatarioMensagem>().HasKey(e => new { e.EmailEnviadoId, e.EmailEnviadoDestinatarioEmail, e.EmailEnviadoDestMensagemData });
        modelBuilder.Entity<Estatistica>().HasKey(e => new { e.UsuarioId, e.EstatisticasTipo, e.EstatisticasChave });
        modelBuilder.Entity<Gxa0002>().HasKey(e => e.UsuarioId);
        modelBuilder.Entity<Gxdeviceresult>().HasKey(e => new { e.Gxapplicationid, e.Gxqueryid, e.Gxresultset, e.Gxdeviceid });
        modelBuilder.Entity<Gxparameter>().HasKey(e => e.Gxparid);
        modelBuilder.Entity<Gxresultrow>().HasKey(e => new { e.Gxresultset, e.Gxrowpk });
        modelBuilder.Entity<IRPFTabelaProgressiva>().HasKey(e => e.FaixaId);
        // The IOF table is keyed by Dia alone, so there is at most one row per Dia value.
        modelBuilder.Entity<InvestimentoIOFTabela>().HasKey(e => e.Dia);
        modelBuilder.Entity<InvestimentoProdutoRegra>().HasKey(e => e.ProdutoRegraId);
        modelBuilder.Entity<InvestimentoSimulacao>().HasKey(e => e.SimulacaoId);
        modelBuilder.Entity<InvestimentoTaxaReferencia>().HasKey(e => e.TaxaId);
        modelBuilder.Entity<Materia>().HasKey(e => e.MateriaId);
        modelBuilder.Entity<MovDuplicada>().HasKey(e => new { e.UsuarioId, e.MovDuplicadasId });
        modelBuilder.Entity<MovimentacaoAutoria>().HasKey(e => new { e.OwnerUsuarioId, e.MovimentacaoId });
        modelBuilder.Entity<Parceiro>().HasKey(e => e.ParceirosId);
        modelBuilder.Entity<PlanejamentoResultadoMes>().HasKey(e => new { e.UsuarioId, e.PlanejamentoId, e.PlanejamentoMesano });
        modelBuilder.Entity<ProdutoUsuario>().HasKey(e => new { e.UsuarioId, e.ProdutoId });
        modelBuilder.Entity<ProdutoValor>().HasKey(e => new { e.ProdutoId, e.ProdutoValorData });
        modelBuilder.Entity<ProfissionalEspecialidade>().HasKey(e => new { e.ProfissionalId, e.EspecialidadeId });
        modelBuilder.Entity<ServicoUsuario>().HasKey(e => new { e.UsuarioId, e.ServicoId });
        modelBuilder.Entity<ServicoValor>().HasKey(e => new { e.ServicoId, e.ServicoValorData });
        modelBuilder.Entity<SolicitacaoArquivo>().HasKey(e => new { e.SolicitacaoId, e.ArquivoId });
        modelBuilder.Entity<SolicitacaoProfissional>().HasKey(e => new { e.SolicitacaoId, e.ProfissionalId });
        modelBuilder.Entity<TurmaAluno>().HasKey(e => new { e.CursoId, e.TurmaId, e.AlunoId });
        modelBuilder.Entity<TurmaArquivo>().HasKey(e => new { e.CursoId, e.TurmaId, e.ArquivoId });
        modelBuilder.Entity<TurmaProfissional>().HasKey(e => new { e.TurmaId, e.CursoId, e.ProfissionalId });
        modelBuilder.Entity<UserCustomization>().HasKey(e => new { e.UserCustomizationsId, e.UserCustomizationsKey });
        modelBuilder.Entity<UsuarioConsentimento>().HasKey(e => e.ConsentimentoId);
        modelBuilder.Entity<UsuarioExclusaoLog>().HasKey(e => e.ExclusaoLogId);
        modelBuilder.Entity<UsuarioNotificacao>().HasKey(e => new { e.UsuarioId, e.NotificacaoId });
        modelBuilder.Entity<Venda1>().HasKey(e => e.VendaId);
        modelBuilder.Entity<VendaParcela>().HasKey(e => new { e.VendaId, e.ParcelaId });
        modelBuilder.Entity<WebhookRecebido>().HasKey(e => e.WebhookId);

        // Chaves compostas: o id próprio vem depois das chaves do pai.
        modelBuilder.Entity<Aula>().HasKey(e => new { e.CursoId, e.TurmaId, e.AulaId });
        modelBuilder.Entity<Aviso>().HasKey(e => new { e.UsuarioId, e.AvisoId });
        modelBuilder.Entity<ChatMensagem>().HasKey(e => new { e.ChatId, e.ChatMensagemId });
        modelBuilder.Entity<Checklist>().HasKey(e => new { e.UsuarioId, e.ReservaId, e.ChecklistId });
        // Conta e SubcategoriaBase: o id é numerado dentro do usuário / da categoria base, e vem
        // primeiro na chave, a ordem em que o código passa as chaves ao FindAsync.
        modelBuilder.Entity<Conta>().HasKey(e => new { e.ContaId, e.UsuarioId });
        // The same rule applies here: foreign keys to SubcategoriaBase must give
        // SubcategoriaBaseId before CategoriaBaseId.
        modelBuilder.Entity<SubcategoriaBase>().HasKey(e => new { e.SubcategoriaBaseId, e.CategoriaBaseId });
        modelBuilder.Entity<Comodo>().HasKey(e => new { e.UsuarioId, e.PropriedadeId, e.ComodoId });
        modelBuilder.Entity<ComodoItem>().HasKey(e => new { e.UsuarioId, e.PropriedadeId, e.ComodoId, e.ComodoItemId });
        modelBuilder.Entity<Device>().HasKey(e => new { e.DeviceId, e.DeviceType });
        modelBuilder.Entity<Filtro>().HasKey(e => new { e.UsuarioId, e.FiltroId });
        modelBuilder.Entity<GeoTrackLocation>().HasKey(e => new { e.GeoTrackId, e.GeoTrackLocationId });
        modelBuilder.Entity<Planejamento>().HasKey(e => new { e.UsuarioId, e.PlanejamentoId });
        modelBuilder.Entity<Propriedade>().HasKey(e => new { e.UsuarioId, e.PropriedadeId });
        modelBuilder.Entity<PropriedadeCusto>().HasKey(e => new { e.UsuarioId, e.PropriedadeId, e.PropriedadeCustoId });
        modelBuilder.Entity<PropriedadeFoto>().HasKey(e => new { e.UsuarioId, e.PropriedadeId, e.PropriedadeFotoId });
        modelBuilder.Entity<Reserva>().HasKey(e => new { e.UsuarioId, e.ReservaId });
        modelBuilder.Entity<ReservaCusto>().HasKey(e => new { e.UsuarioId, e.ReservaId, e.ReservaCustoId });
        modelBuilder.Entity<Turma>().HasKey(e => new { e.CursoId, e.TurmaId });
        modelBuilder.Entity<TurmaAlunoComentario>().HasKey(e => new { e.CursoId, e.TurmaId, e.AlunoId, e.TurmaAlunoComentarioId });
        modelBuilder.Entity<UsuarioLog>().HasKey(e => new { e.UsuarioId, e.UsuarioLogId });

        // Checklist points at Reserva twice, once through its own UsuarioId and once through
        // ChUsuarioId, both sharing ReservaId. Separate navigations and collections keep the two
        // relationships apart, and the constraint names tell them apart in the database.
        modelBuilder.Entity<Checklist>(entity =>
        {
            entity.HasOne(d => d.Reserva).WithMany(p => p.ChecklistReservas)
                .HasForeignKey(d => new { d.UsuarioId, d.ReservaId })
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("ICHECKLIST1");
            // ClientSetNull puts no cascade on the database constraint. Dependents therefore have
            // to be handled before their Reserva is deleted.
            entity.HasOne(d => d.ReservaNavigation).WithMany(p => p.ChecklistReservaNavigations)
                .HasForeignKey(d => new { d.ChUsuarioId, d.ReservaId })
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("ICHECKLIST2");
            // The four Ch columns follow ComodoItem's key order: user, property, room, item.
            entity.HasOne(d => d.ComodoItem).WithMany(p => p.Checklists)
                .HasForeignKey(d => new { d.ChUsuarioId, d.ChPropriedadeId, d.ChComodoId, d.ChComodoItemId })
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("ICHECKLIST3");
        });

        // Aluno e Profissional são o próprio usuário: o id é o UsuarioId.
        modelBuilder.Entity<Aluno>().HasOne(d => d.AlunoNavigation).WithOne(p => p.Aluno)
            .HasForeignKey<Aluno>(d => d.AlunoId)
            .OnDelete(DeleteBehavior.ClientSetNull);
        // Same shape as Aluno: the dependent's own id is the one-to-one foreign key. A one-to-one
        // foreign key is unique, so each user has at most one Profissional row.
        modelBuilder.Entity<Profissional>().HasOne(d => d.ProfissionalNavigation).WithOne(p => p.Profissional)
            .HasForeignKey<Profissional>(d => d.ProfissionalId)
            .OnDelete(DeleteBehavior.ClientSetNull);

        // Chaves estrangeiras compostas que a convenção não acha pelos nomes das colunas.
        modelBuilder.Entity<ContaCredito>().HasOne(d => d.Conta).WithMany(p => p.ContaCreditos)
            .HasForeignKey(d => new { d.CccontaId, d.CcusuarioId })
            .HasPrincipalKey(p => new { p.ContaId, p.UsuarioId })
            .HasConstraintName("ICONTACREDITO1");
        // WithMany() with no collection leaves Conta without a navigation to its shares. With no
        // HasPrincipalKey, the key targets Conta's primary key, so OwnerUsuarioId fills the
        // UsuarioId position after ContaId.
        modelBuilder.Entity<ContaCompartilhamento>().HasOne(d => d.Conta).WithMany()
            .HasForeignKey(d => new { d.ContaId, d.OwnerUsuarioId })
            .OnDelete(DeleteBehavior.ClientSetNull);
        // HasPrincipalKey names the same columns as Conta's primary key, in the same order.
        modelBuilder.Entity<ContaSaldo>().HasOne(d => d.Conta).WithMany(p => p.ContaSaldos)
            .HasForeignKey(d => new { d.ContaSaldoContaId, d.UsuarioId })
            .HasPrincipalKey(p => new { p.ContaId, p.UsuarioId })
            .OnDelete(DeleteBehavior.ClientSetNull);
        // Here UsuarioId comes first because the principal is ContaSaldo, whose key is UsuarioId
        // then ContaSaldoContaId, unlike Conta's.
        modelBuilder.Entity<ContaSaldoHistorico>().HasOne(d => d.ContaSaldo).WithMany(p => p.ContaSaldoHistoricos)
            .HasForeignKey(d => new { d.UsuarioId, d.ContaSaldoContaId })
            .OnDelete(DeleteBehavior.ClientSetNull)
            .HasConstraintName("ICONTASALDOHISTORICO1");
        // The navigation and collection names are used as written, including DespesaFiixas.
        modelBuilder.Entity<DespesaFixa>().HasOne(d => d.Movimentacao).WithMany(p => p.DespesaFiixas)
            .HasForeignKey(d => new { d.UsuarioId, d.MovimentacaoId })
            .OnDelete(DeleteBehavior.ClientSetNull);
        // This is the one relationship in this method explicitly set to Cascade. Deleting a
        // Movimentacao also removes its authorship rows, both for tracked entities and in the
        // database.
        modelBuilder.Entity<MovimentacaoAutoria>().HasOne(d => d.Movimentacao).WithMany()
            .HasForeignKey(d => new { d.OwnerUsuarioId, d.MovimentacaoId })
            .OnDelete(DeleteBehavior.Cascade);
        modelBuilder.Entity<EmailEnviadoDestinatarioMensagem>().HasOne(d => d.EmailEnviadoDestinatario).WithMany(p => p.EmailEnviadoDestinatarioMensags)
            .HasForeignKey(d => new { d.EmailEnviadoId, d.EmailEnviadoDestinatarioEmail })
            .OnDelete(DeleteBehavior.ClientSetNull)
            .HasConstraintName("IEMAILENVIADODESTINATARIOMENS1");
        modelBuilder.Entity<Reserva>().HasOne(d => d.Propriedade).WithMany(p => p.Reservas)
            .HasForeignKey(d => new { d.UsuarioId, d.PropriedadeId })
            .OnDelete(DeleteBehavior.ClientSetNull);
        // With no OnDelete, EF decides from the foreign key: cascade when it is required,
        // ClientSetNull when it is optional.
        modelBuilder.Entity<Estatistica>().HasOne(d => d.Reserva).WithMany(p => p.Estatisticas)
            .HasForeignKey(d => new { d.UsuarioId, d.ReservaId });
        // Atendimento and Chat both reference SolicitacaoProfissional's key in its declared order,
        // SolicitacaoId then ProfissionalId.
        modelBuilder.Entity<Atendimento>().HasOne(d => d.SolicitacaoProfissionai).WithMany(p => p.Atendimentos)
            .HasForeignKey(d => new { d.SolicitacaoId, d.ProfissionalId })
            .OnDelete(DeleteBehavior.ClientSetNull);
        modelBuilder.Entity<Chat>().HasOne(d => d.SolicitacaoProfissionai).WithMany(p => p.Chats)
            .HasForeignKey(d => new { d.SolicitacaoId, d.ProfissionalId })
            .OnDelete(DeleteBehavior.ClientSetNull);
        // TurmaProfissional's key starts with TurmaId, unlike the other turma keys that start with
        // CursoId, so this foreign key lists TurmaId first too.
        modelBuilder.Entity<PagamentoProfissional>().HasOne(d => d.TurmaProfissional).WithMany(p => p.PagamentoProfissionals)
            .HasForeignKey(d => new { d.TurmaId, d.CursoId, d.ProfissionalId })
            .OnDelete(DeleteBehavior.ClientSetNull);

        // Venda é a tabela de ligação entre a venda (Venda1) e as turmas vendidas.
        modelBuilder.Entity<Venda1>().HasMany(d => d.Turmas).WithMany(p => p.Venda)
            .UsingEntity<Dictionary<string, object>>(
                "Venda",
                r => r.HasOne<Turma>().WithMany().HasForeignKey("CursoId", "TurmaId")
                    .OnDelete(DeleteBehavior.ClientSetNull).HasConstraintName("IVENDA2"),
                l => l.HasOne<Venda1>().WithMany().HasForeignKey("VendaId")
                    .OnDelete(DeleteBehavior.ClientSetNull).HasConstraintName("IVENDA1"),
                j =>
                {
                    // The join key is VendaId plus Turma's key in its order (CursoId, TurmaId), so
                    // a turma appears at most once per sale.
                    j.HasKey("VendaId", "CursoId", "TurmaId");
                    // The join entity uses the shared Dictionary type, which AplicarNomesDeTabela
                    // skips, so its table name must be set here.
                    j.ToTable("Venda");
                });

        // Um custo aponta para a propriedade (ou reserva) pelo dono da linha, pelo dono do produto e
        // pelo dono do serviço: três relacionamentos com o mesmo principal.
        modelBuilder.Entity<PropriedadeCusto>(entity =>
        {
            // Only this first link sets ClientSetNull. The others take EF's default behaviour for
            // their required or optional keys.
            entity.HasOne(d => d.Propriedade).WithMany(p => p.PropriedadeCustoPropriedades)
                .HasForeignKey(d => new { d.UsuarioId, d.PropriedadeId })
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("IPROPRIEDADECUSTO1");
            // Propriedade1 and PropriedadeNavigation reuse PropriedadeId with the product-owner
            // and service-owner columns. A single cost row is then checked against the property
            // under up to three user ids.
            entity.HasOne(d => d.Propriedade1).WithMany(p => p.PropriedadeCustoPropriedade1s)
                .HasForeignKey(d => new { d.ProdutoUsuarioUsuarioId, d.PropriedadeId })
                .HasConstraintName("IPROPRIEDADECUSTO2");
            entity.HasOne(d => d.ProdutoUsuario).WithMany(p => p.PropriedadeCustos)
                .HasForeignKey(d => new { d.ProdutoUsuarioUsuarioId, d.ProdutoUsuarioProdutoId })
                .HasConstraintName("IPROPRIEDADECUSTO3");
            entity.HasOne(d => d.PropriedadeNavigation).WithMany(p => p.PropriedadeCustoPropriedadeNavigations)
                .HasForeignKey(d => new { d.ServicousuarioUsuarioId, d.PropriedadeId })
                .HasConstraintName("IPROPRIEDADECUSTO4");
            entity.HasOne(d => d.ServicoUsuario).WithMany(p => p.PropriedadeCustos)
                .HasForeignKey(d => new { d.ServicousuarioUsuarioId, d.ServicousuarioServicoId })
                .HasConstraintName("IPROPRIEDADECUSTO5");
            // These single-column links check the product and service ids against their own
            // tables, in addition to the per-user ProdutoUsuario and ServicoUsuario links above.
            entity.HasOne(d => d.ProdutoUsuarioProduto).WithMany(p => p.PropriedadeCustos)
                .HasForeignKey(d => d.ProdutoUsuarioProdutoId)
                .HasConstraintName("GX_001X00A6");
            entity.HasOne(d => d.ServicousuarioServico).WithMany(p => p.PropriedadeCustos)
                .HasForeignKey(d => d.ServicousuarioServicoId)
                .HasConstraintName("GX_001X00AI");
        });

        // ReservaCusto has the same seven-relationship layout as PropriedadeCusto, with Reserva in
        // place of Propriedade.
        modelBuilder.Entity<ReservaCusto>(entity =>
        {
            entity.HasOne(d => d.Reserva).WithMany(p => p.ReservaCustoReservas)
                .HasForeignKey(d => new { d.UsuarioId, d.ReservaId })
                .OnDelete(DeleteBehavior.ClientSetNull)
                .HasConstraintName("IRESERVACUSTO1");
            entity.HasOne(d => d.Reserva1).WithMany(p => p.ReservaCustoReserva1s)
                .HasForeignKey(d => new { d.ProdutoUsuarioUsuarioId, d.ReservaId })
                .HasConstraintName("IRESERVACUSTO2");
            entity.HasOne(d => d.ProdutoUsuario).WithMany(p => p.ReservaCustos)
                .HasForeignKey(d => new { d.ProdutoUsuarioUsuarioId, d.ProdutoUsuarioProdutoId })
                .HasConstraintName("IRESERVACUSTO3");
            entity.HasOne(d => d.ReservaNavigation).WithMany(p => p.ReservaCustoReservaNavigations)
                .HasForeignKey(d => new { d.ServicousuarioUsuarioId, d.ReservaId })
                .HasConstraintName("IRESERVACUSTO4");
            entity.HasOne(d => d.ServicoUsuario).WithMany(p => p.ReservaCustos)
                .HasForeignKey(d => new { d.ServicousuarioUsuarioId, d.ServicousuarioServicoId })
                .HasConstraintName("IRESERVACUSTO5");
            entity.HasOne(d => d.ProdutoUsuarioProduto).WithMany(p => p.ReservaCustos)
                .HasForeignKey(d => d.ProdutoUsuarioProdutoId)
                .HasConstraintName("GX_001V00A6");
            entity.HasOne(d => d.ServicousuarioServico).WithMany(p => p.ReservaCustos)
                .HasForeignKey(d => d.ServicousuarioServicoId)
                .HasConstraintName("GX_001V00AI");
        });
    }

    /// <summary>
    /// As anotações de nulidade das classes não dizem como as colunas são no banco (Conta.ContaAg,
    /// Usuario.UsuarioSobrenome... aceitam nulo e os controllers gravam sem eles): uma coluna só é
    /// obrigatória quando a configuração ou [Required] o dizem, não pela convenção de tipos de
    /// referência não anuláveis.
    /// </summary>
    private static void LiberarNulosDaConvencao(ModelBuilder modelBuilder)
    {
        // Only entity types already registered are visited. Properties added after this call keep
        // convention nullability.
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entity.GetProperties())
            {
                // The cast exposes where the current nullability came from. Null means nothing has
                // set it.
                var origem = ((Microsoft.EntityFrameworkCore.Metadata.IConventionProperty)property).GetIsNullableConfigurationSource();
                // Only reference types are relaxed; keys and foreign key columns keep their state.
                // For example, a non-nullable string with no [Required] becomes nullable. The same
                // string with [Required] (a DataAnnotation source) or IsRequired (an Explicit
                // source) stays required.
                if (!property.ClrType.IsValueType && !property.IsNullable && !property.IsKey() && !property.IsForeignKey()
                    && (origem == null || origem == Microsoft.EntityFrameworkCore.Metadata.ConfigurationSource.Convention))
                {
                    property.IsNullable = true;
                }
            }
        }
    }

    /// <summary>
    /// No PostgreSQL (edição nuvem) os tipos de coluna e DEFAULTs escritos para o SQL Server não
    /// existem: esses tipos dão lugar ao tipo padrão do provedor para a propriedade (mantendo tamanho
    /// e precisão configurados) e os DEFAULTs de data/guid são traduzidos.
    /// </summary>
    private void AjustarParaPostgres(ModelBuilder modelBuilder)
    {
        // A provider name that is null or lacks Npgsql, such as SQL Server or SQLite, returns here
        // and leaves the model as configured.
        if (Database.ProviderName?.Contains("Npgsql", StringComparison.OrdinalIgnoreCase) != true)
        {
            return;
        }

        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entity.GetProperties())
            {
                var tipo = property.GetColumnType();
                if (tipo != null && TipoSoDoSqlServer(tipo))
                {
                    // Only the type text is cleared. Any length or precision given inside it, as
                    // in nvarchar(200), is dropped with it. Values set through HasMaxLength or
                    // HasPrecision are stored separately and remain.
                    property.SetColumnType(null);
                }

                var defaultSql = property.GetDefaultValueSql();
                if (defaultSql != null)
                {
                    // A null translation removes the DEFAULT, so on PostgreSQL such columns get
                    // values only from the insert.
                    property.SetDefaultValueSql(DefaultSqlPostgres(defaultSql));
                }
            }
        }
    }

    /// <summary>
    /// Compares the lowercase base name before any parenthesis. " DateTime2(7) " becomes
    /// "datetime2" and matches. Any "(max)" also matches, so varchar(max) is cleared even though
    /// varchar is not listed, while varchar(100) and decimal(18,2) are kept.
    /// </summary>
    private static bool TipoSoDoSqlServer(string tipo)
    {
        var t = tipo.Trim().ToLowerInvariant();
        var nome = t.Split('(')[0].Trim();
        return t.Contains("(max)") || nome is "datetime" or "datetime2" or "smalldatetime" or "datetimeoffset"
            or "nvarchar" or "nchar" or "ntext" or "money" or "smallmoney" or "bit" or "tinyint"
            or "uniqueidentifier" or "varbinary" or "image";
    }

    /// <summary>Como TranslateDefaultSql faz para o SQLite; sem tradução conhecida, a coluna fica sem DEFAULT.</summary>
    private static string? DefaultSqlPostgres(string sql)
    {
        // Trims spaces and every outer parenthesis, including a call's own (). For example,
        // "(getdate())" becomes "GETDATE" and then LOCALTIMESTAMP, and "newid()" becomes "NEWID".
        // A constant such as "((0))" becomes "0", which has no case, so it returns null.
        var trimmed = sql.Trim().Trim('(', ')').Trim().ToUpperInvariant();
        return trimmed switch
        {
            "GETDATE" or "SYSDATETIME" => "LOCALTIMESTAMP",
            "GETUTCDATE" or "SYSUTCDATETIME" => "(now() at time zone 'utc')",
            "NEWID" => "gen_random_uuid()",
            _ => null
        };
    }

    /// <summary>
    /// Entidades sem ToTable/[Table] usam o nome da classe como tabela, e não o nome do DbSet.
    /// Roda depois de toda a configuração.
    /// </summary>
    private static void AplicarNomesDeTabela(ModelBuilder modelBuilder)
    {
        // Runs over entity types present when called, so it should come after the rest of the
        // configuration.
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            // O nome vindo do DbSet é só convenção; ToTable e [Table] têm prioridade e ficam.
            var origem = ((Microsoft.EntityFrameworkCore.Metadata.IConventionEntityType)entity).GetTableNameConfigurationSource();
            // Derived types are left to their inheritance mapping, and shared-type entities such
            // as the Venda join are skipped. Only names set by convention or by nothing are
            // replaced. For example, a DbSet named Movimentacaos over class Movimentacao gives
            // table Movimentacao unless ToTable or [Table] sets another name.
            if (entity.BaseType == null && !entity.HasSharedClrType && (origem == null || origem == Microsoft.EntityFrameworkCore.Metadata.ConfigurationSource.Convention))
            {
                entity.SetTableName(entity.ClrType.Name);
            }
        }
    }
}
