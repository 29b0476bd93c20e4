using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace NorsaRo.API.Services.Desktop
{
    /// <summary>
    /// Decides which mapped tables a user's package carries and how their keys behave on import.
    /// Every table-name lookup ignores case.
    /// </summary>
    public static class UserExportScope
    {
        /// <summary>Versão do pacote.</summary>
        public const int SchemaVersion = 1;

        /// <summary>Tabelas operacionais/de apoio: nunca entram num pacote.</summary>
        public static readonly HashSet<string> TabelasOperacionais = new(StringComparer.OrdinalIgnoreCase)
        {
            "AppAuditLog", "WebhookEvent", "OutboxMessage", "UsuarioLog"
        };

        /// <summary>Open Finance conectado na nuvem. Não viaja: é reconectado, não importado.</summary>
        public static readonly HashSet<string> TabelasOpenFinance = new(StringComparer.OrdinalIgnoreCase)
        {
            "PluggyConnection", "PluggyAccountMapping", "PluggyTransaction",
            "PluggyCategoryMapping", "PluggyUsageLog", "PluggyCategory"
        };

        /// <summary>Conta/assinatura/telemetria do app móvel. Não é dado de finanças.</summary>
        public static readonly HashSet<string> TabelasDeContaNaNuvem = new(StringComparer.OrdinalIgnoreCase)
        {
            "AppSessionLog", "AppReviewPromptLog", "LlmUsageLog", "LogSistema",
            "NovidadeVisualizacao", "UsuarioConsentimento", "UsuarioExclusaoLog",
            "BillPagamento", "BillUsuario", "Device", "deviceUsuario",
            "Autenticacao", "Aviso", "notificacao", "Usuarionotificacao"
        };

        /// <summary>De produtos irmãos que compartilham o banco: fica onde está.</summary>
        public static readonly HashSet<string> TabelasDeOutroProduto = new(StringComparer.OrdinalIgnoreCase)
        {
            "Propriedade", "PropriedadeCusto", "PropriedadeFoto", "Comodo", "ComodoItem",
            "Reserva", "ReservaCusto", "Checklist", "ServicoUsuario", "ProdutoUsuario",
            "Venda1", "Estatisticas", "filtro", "DespesaFiixa"
        };

        /// <summary>A credencial: o pacote carrega os dados do usuário, não a senha dele.</summary>
        public static readonly HashSet<string> TabelasDeCredencial = new(StringComparer.OrdinalIgnoreCase)
        {
            "Usuario", "DesktopLicense", "DesktopLicenseActivation", "DesktopDeviceCode", "DesktopVinculo"
        };

        /// <summary>Nunca vai, venha de onde vier. Uma importação não pode trazer nem apagar isso.</summary>
        private static readonly HashSet<string> _excluidas = new(TodasExcluidas, StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The _excluidas field above reads this property while the class is being initialized.
        /// Static fields initialize in the order they are written, so all five sets must be
        /// declared before _excluidas. Otherwise the concatenation hits a null set and type
        /// initialization fails. A name listed in more than one set is harmless, because the
        /// HashSet keeps one copy.
        /// </summary>
        public static IEnumerable<string> TodasExcluidas =>
            TabelasOperacionais
                .Concat(TabelasOpenFinance)
                .Concat(TabelasDeContaNaNuvem)
                .Concat(TabelasDeOutroProduto)
                .Concat(TabelasDeCredencial);

        /// <summary>Tabelas de referência, comuns a todos os usuários.</summary>
        public static readonly HashSet<string> TabelasDeReferencia = new(StringComparer.OrdinalIgnoreCase)
        {
            "Banco", "BancoImportacao", "CategoriaBase", "SubcategoriaBase",
            "InvestimentoIOFTabela", "InvestimentoProdutoRegra", "InvestimentoTaxaReferencia",
            "IRPFRedutorMensal", "IRPFTabelaProgressiva", "ImpostoConfiguracao", "Mesano", "Parametro"
        };

        /// <summary>
        /// Reference tables are not in this set. They are only listed here, not excluded.
        /// </summary>
        public static bool Excluida(string tabela) => _excluidas.Contains(tabela);

        /// <summary>
        /// Dono fora do padrão: não chama <c>UsuarioId</c>.
        /// </summary>
        private static readonly Dictionary<string, string> DonoComNomeProprio = new(StringComparer.OrdinalIgnoreCase)
        {
            ["ContaCredito"] = "CcusuarioId"
        };

        /// <summary>Tabelas deixadas de fora da checagem de dono por decisão.</summary>
        private static readonly HashSet<string> DonoDeNomeProprioForaPorDecisao = new(StringComparer.OrdinalIgnoreCase)
        {
            "ContaCompartilhamento",
            "MovimentacaoAutoria"
        };

        /// <summary>
        /// The CLR type must match one of these exactly. A Guid or string column is never treated
        /// as an owner, whatever its name.
        /// </summary>
        private static readonly Type[] TiposDeDono = { typeof(short), typeof(short?), typeof(int), typeof(int?), typeof(long), typeof(long?), typeof(byte), typeof(byte?), typeof(decimal), typeof(decimal?) };

        /// <summary>
        /// Coluna de dono da tabela: a de nome próprio, se houver, ou <c>UsuarioId</c>,
        /// desde que seja de um tipo numérico aceito.
        /// </summary>
        public static IProperty? ColunaDono(IEntityType et)
        {
            var t = et.GetTableName();
            // A table with a named owner never falls back to UsuarioId. If the named column is
            // missing or has a type not accepted here, the result is null, and the table is not
            // exportable.
            if (t is not null && DonoComNomeProprio.TryGetValue(t, out var nomeProprio))
            {
                return et.GetProperties().FirstOrDefault(p =>
                    p.Name.Equals(nomeProprio, StringComparison.OrdinalIgnoreCase) &&
                    TiposDeDono.Contains(p.ClrType));
            }
            return et.GetProperties().FirstOrDefault(p =>
                p.Name.Equals("UsuarioId", StringComparison.OrdinalIgnoreCase) &&
                TiposDeDono.Contains(p.ClrType));
        }

        /// <summary>
        /// Tabelas fora de todos os mapas e sem dono reconhecido, mas com propriedades
        /// que *parecem* dono (contêm "Usuario" e são de um tipo numérico aceito).
        /// </summary>
        public static IReadOnlyList<string> DonosNaoReconhecidos(IEnumerable<IEntityType> modelo)
        {
            var suspeitas = new List<string>();
            foreach (var et in modelo)
            {
                // An owned type has no table row of its own to move.
                if (et.IsOwned()) continue;
                var t = et.GetTableName();
                if (string.IsNullOrEmpty(t) || et.FindPrimaryKey() is null) continue;
                if (Excluida(t) || TabelasDeReferencia.Contains(t)) continue;
                // Tables with a named owner are skipped even when ColunaDono finds nothing for
                // them. A broken entry in DonoComNomeProprio is therefore not reported here.
                if (DonoComNomeProprio.ContainsKey(t) || DonoDeNomeProprioForaPorDecisao.Contains(t)) continue;
                if (ColunaDono(et) is not null) continue;   // reconhecida: não é da conta

                var pareceDono = et.GetProperties()
                    .Where(p => p.Name.Contains("Usuario", StringComparison.OrdinalIgnoreCase) &&
                                TiposDeDono.Contains(p.ClrType))
                    .Select(p => p.Name)
                    .ToList();
                // One line per table, listing every suspicious column, e.g. "Tabela
                // (UsuarioCriadorId, UsuarioAlvoId)".
                if (pareceDono.Count > 0) suspeitas.Add($"{t} ({string.Join(", ", pareceDono)})");
            }
            return suspeitas;
        }

        /// <summary>
        /// Decide o que o pacote leva: tabela própria, com chave, fora das excluídas
        /// e com coluna de dono reconhecida.
        /// </summary>
        public static bool Exportavel(IEntityType et, out IProperty? dono)
        {
            dono = null;
            if (et.IsOwned()) return false;
            var tabela = et.GetTableName();
            if (string.IsNullOrEmpty(tabela)) return false;
            // Exclusion is checked after the key check. An excluded table without a key is still
            // rejected, just for the earlier reason.
            if (et.FindPrimaryKey() is null) return false;      // sem chave não se importa nem se exporta com segurança
            if (Excluida(tabela)) return false;

            // A reference table without an accepted owner column stops here, because it is not in
            // the excluded sets.
            dono = ColunaDono(et);
            return dono is not null;
        }


        /// <summary>Tabela cuja PK não inclui o dono e precisa de id novo na importação.</summary>
        public static bool PrecisaIdNovo(IEntityType et)
        {
            var pk = et.FindPrimaryKey();
            if (pk is null) return false;
            // With no recognised owner, this compares against "UsuarioId" anyway. For example, a
            // PK of (UsuarioId, Mes) keeps its key, while a PK of just Id gets a new id.
            var nomeDoDono = ColunaDono(et)?.Name ?? "UsuarioId";
            // PK que contém o dono mantém a chave; as demais recebem id novo.
            return !pk.Properties.Any(p => p.Name.Equals(nomeDoDono, StringComparison.OrdinalIgnoreCase));
        }

    }

    /// <summary>Resultado de uma importação.</summary>
    public sealed class ResultadoImportacao
    {
        public bool Ok { get; set; }
        public string? Erro { get; set; }
        /// <summary>
        /// This is a short, so it only fits owner ids up to 32767.
        /// </summary>
        public short UsuarioIdLocal { get; set; }
        public int LinhasGravadas { get; set; }
        public Dictionary<string, int> PorTabela { get; set; } = new();
        public Dictionary<string, int> IdsRemapeados { get; set; } = new();
        public List<string> Avisos { get; set; } = new();
    }
}
