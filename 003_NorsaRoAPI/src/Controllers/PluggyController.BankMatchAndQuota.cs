using FirebaseAdmin.Messaging;
using Google.Apis.Services;
using NorsaRo.API.Data;
using NorsaRo.API.DTOs;
using NorsaRo.API.Models;
using NorsaRo.API.Services;
using NorsaRo.API.Services.Conversao;
using Google.Apis.Auth.OAuth2;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorsaRo.API.Controllers {
    public partial class PluggyController : ControllerBase
    {
        /// <summary>
        /// Tenta localizar uma instituição local (Banco) cujo BancoNome bata com
        /// o nome do connector retornado pela Pluggy. Match em três níveis:
        /// 1. Normalização estrita (uppercase, sem acentos, sem espaços extras
        ///    e sem sufixos como "BANCO", "BANK", "S.A.", "LTDA").
        /// 2. Match por inclusão: um nome normalizado contém o outro.
        /// 3. Match por palavras-chave de instituições conhecidas
        ///    (ex: connector "Itaú Unibanco" → palavra "ITAU" existe em algum BancoNome).
        /// </summary>
        private static Banco? TryMatchBancoByName(List<Banco> bancos, string connectorName) {
            string normalized = NormalizeBankName(connectorName);

            // Nível 1: igualdade normalizada
            var exact = bancos.FirstOrDefault(b => NormalizeBankName(b.BancoNome) == normalized);
            if (exact != null) {
                return exact;
            }

            // Nível 2: match por inclusão — o nome do banco local CONTÉM uma
            // palavra do connector, ou o connector contém o nome do banco local.
            foreach (var b in bancos) {
                string bn = NormalizeBankName(b.BancoNome);
                // Names under 3 characters are skipped because "contains" on very short strings
                // would match almost any connector; for example "BB" would otherwise be found
                // inside many names.
                if (string.IsNullOrEmpty(bn) || bn.Length < 3) {
                    continue;
                }
                // The inclusion test runs in both directions, so a local "ITAU" matches the
                // connector "ITAU UNIBANCO" and the reverse. The first bank in list order wins.
                if (normalized.Contains(bn) || bn.Contains(normalized)) {
                    return b;
                }
            }

            // Nível 3: consulta manual de palavras-chave por instituição conhecida.
            // Cada chave aqui é uma forma canônica do BancoNome (pós-normalização);
            // os valores são as variações que aparecem no Pluggy connector.
            var keywords = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
                { "NUBANK", new[] { "NU PAGAMENTOS", "NUBANK", "NU" } },
                { "ITAU", new[] { "ITAU", "ITAÚ", "ITAU UNIBANCO" } },
                { "BRADESCO", new[] { "BRADESCO" } },
                { "SANTANDER", new[] { "SANTANDER" } },
                { "BB", new[] { "BRASIL", "BANCO DO BRASIL" } },
                { "CAIXA", new[] { "CAIXA", "CEF", "CAIXA ECONOMICA" } },
                { "INTER", new[] { "INTER", "BANCO INTER" } },
                { "C6", new[] { "C6", "C6 BANK" } },
                { "BTG", new[] { "BTG", "BTG PACTUAL" } },
                { "ORIGINAL", new[] { "ORIGINAL", "BANCO ORIGINAL" } },
                { "SAFRA", new[] { "SAFRA" } },
                { "SICOOB", new[] { "SICOOB" } },
                { "SICREDI", new[] { "SICREDI" } },
                { "BANRISUL", new[] { "BANRISUL" } },
                { "NEON", new[] { "NEON" } },
                { "PAN", new[] { "PAN", "BANCO PAN" } },
                { "PAGBANK", new[] { "PAGBANK", "PAGSEGURO" } },
                { "MERCADOPAGO", new[] { "MERCADO PAGO", "MERCADOPAGO" } },
                { "PICPAY", new[] { "PICPAY" } },
                { "XP", new[] { "XP", "XP INVESTIMENTOS" } },
                { "WILL", new[] { "WILL", "WILLBANK" } },
                { "NEXT", new[] { "NEXT" } },
                { "DAYCOVAL", new[] { "DAYCOVAL" } },
                { "MODAL", new[] { "MODAL" } },
                { "SOFISA", new[] { "SOFISA" } },
                { "AGIBANK", new[] { "AGIBANK", "AGI" } }
            };

            // Dictionary keys are never read; only the variant lists drive the match. Iteration
            // order decides which bank wins when a connector name contains variants of several
            // banks, so a short variant like "NU" or "PAN" can match inside longer names.
            foreach (var (_, keywordsForBank) in keywords) {
                if (keywordsForBank.Any(k => normalized.Contains(NormalizeBankName(k)))) {
                    // Both sides must contain the same variant: the connector name picks the bank
                    // family, and the first local BancoNome holding any of its variants is
                    // returned.
                    var match = bancos.FirstOrDefault(b =>
                        keywordsForBank.Any(k => NormalizeBankName(b.BancoNome).Contains(NormalizeBankName(k))));
                    if (match != null) {
                        return match;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Normaliza um nome de banco para comparação tolerante a acentos,
        /// maiúsculas/minúsculas, sufixos comuns ("BANCO", "BANK", "S.A.", "LTDA")
        /// e espaços em sequência.
        /// </summary>
        private static string NormalizeBankName(string? name) {
            if (string.IsNullOrEmpty(name)) {
                return "";
            }

            // Unaccented letters are produced only for the accents listed below, and only after
            // upper-casing, so the replacements need just uppercase forms.
            var s = name.ToUpper().Trim();

            // Remover acentos comuns
            s = s.Replace("Á", "A").Replace("À", "A").Replace("Ã", "A").Replace("Â", "A");
            s = s.Replace("É", "E").Replace("Ê", "E");
            s = s.Replace("Í", "I");
            s = s.Replace("Ó", "O").Replace("Ô", "O").Replace("Õ", "O");
            s = s.Replace("Ú", "U").Replace("Ü", "U");
            s = s.Replace("Ç", "C");

            // Remover sufixos e prefixos comuns em nomes de banco
            string[] tokensToRemove = {
                "BANCO ", "BANK ", "S.A.", "S/A", "SA ", " SA", "LTDA", "S.A",
                "-", ".", ",", "(", ")"
            };
            foreach (var tok in tokensToRemove) {
                // Order matters. "S.A." must go before "." and "S.A", otherwise the dots are
                // stripped first and "SA" is left behind. "BANCO " and "BANK " only match with a
                // trailing space, so a trailing "BANCO" stays. Example: "Itaú Unibanco S.A."
                // becomes "ITAU UNIBANCO".
                s = s.Replace(tok, "");
            }

            // Espaços em sequência -> único
            s = Regex.Replace(s, "\\s+", " ");

            // Tokens removed at the edges can leave leading or trailing spaces, so a final trim is
            // still needed after collapsing runs of spaces.
            return s.Trim();
        }

        /// <summary>
        /// Paid premium is always allowed, whatever OpenFinanceMax says; trial is allowed only with
        /// a positive maximum; anyone else gets (false, "NONE", 0, 0).
        /// </summary>
        private async Task<(bool Allowed, string AccessType, int MaxConnections, int? TrialDiasRestantes)> CheckPluggyAccessAsync(short usuarioId) {
            var e = await _entitlements.GetAsync(usuarioId);

            if (e.IsPremiumPago) {
                return (true, e.PlanoNome, e.OpenFinanceMax, null);
            }

            if (e.IsTrial) {
                return (e.OpenFinanceMax > 0, "TRIAL", e.OpenFinanceMax, e.TrialDiasRestantes);
            }

            return (false, "NONE", 0, 0);
        }

        /// <summary>
        /// Conta quantas conexões Pluggy o usuário tem ocupando vaga.
        /// Ignora apenas conexões DISCONNECTED — PENDING também conta como ocupação:
        /// caso contrário o usuário em TRIAL conseguiria criar tantas conexões PENDING
        /// quantas quisesse antes da confirmação pelo widget.
        /// </summary>
        private Task<int> CountOccupyingConnectionsAsync(short usuarioId) =>
            _context.PluggyConnections
                .CountAsync(c => c.UsuarioId == usuarioId && c.Status != "DISCONNECTED");

        /// <summary>Rótulo do plano em linguagem de produto, para mensagens.</summary>
        private static string RotuloPlano(string accessType) => accessType switch {
            "TRIAL" => "seu teste",
            "NONE" => "seu plano gratuito",
            _ => "seu plano atual"
        };

        private static PluggyBlockedAccountDTO DescreverBloqueio(PluggyAccountMapping mapping, string error, string accessType)
            => DescreverBloqueio(
                mapping.PluggyAccountMappingId,
                mapping.PluggyAccountName,
                mapping.PluggyAccountNumber,
                mapping.PluggyAccountType == "CREDIT",
                error,
                accessType);

        /// <summary>
        /// Mesma leitura de bloqueio para o wizard, cuja unidade ainda é o par
        /// conta Pluggy + conta do usuário (sem mapping: o vínculo só nasce no salvamento).
        /// </summary>
        private static PluggyBlockedAccountDTO DescreverBloqueio(int mappingId, string? nomeConta, string? numeroConta, bool isCC, string error, string accessType)
        {
            var plano = RotuloPlano(accessType);
            string motivo;
            string texto;
            bool resolvePlano;

            // Each limit reason has two spellings that map to the same result. Only the limit
            // reasons set ResolvePorPlano, and that flag later decides whether the message offers
            // a subscription.
            switch (error)
            {
                case "CC_LIMIT":
                case "LIMIT_CC":
                    (motivo, texto, resolvePlano) = ("LIMITE_CARTAO", Capitalizar(plano) + " acompanha " + Pluralizar(1, "cartão de crédito", "cartões de crédito") + ".", true);
                    break;
                case "ACCOUNT_LIMIT":
                case "LIMIT_BANK":
                    (motivo, texto, resolvePlano) = ("LIMITE_CONTA", Capitalizar(plano) + " acompanha " + Pluralizar(2, "conta", "contas") + ".", true);
                    break;
                case "BANCO_NAO_RECONHECIDO":
                    (motivo, texto, resolvePlano) = ("BANCO_NAO_RECONHECIDO", "Não reconhecemos esse banco automaticamente — dá para criar a conta à mão e vincular.", false);
                    break;
                default:
                    (motivo, texto, resolvePlano) = ("ERRO", "Não conseguimos criar essa conta agora. Tente de novo em alguns minutos.", false);
                    break;
            }

            return new PluggyBlockedAccountDTO
            {
                PluggyAccountMappingId = mappingId,
                Nome = string.IsNullOrWhiteSpace(nomeConta) ? (isCC ? "Cartão" : "Conta") : nomeConta!,
                Final4 = UltimosQuatro(numeroConta),
                Tipo = isCC ? "CARTAO" : "CONTA",
                Motivo = motivo,
                MotivoTexto = texto,
                ResolvePorPlano = resolvePlano
            };
        }

        /// <summary>
        /// Teto efetivo de uma vaga do plano. TRIAL e FREE nunca excedem o teto
        /// estrutural — trial usa o menor dos dois, assim o parâmetro pode ser mais
        /// rígido mas nunca mais leve; sem parâmetro vale o teto estrutural.
        /// Para qualquer outro acesso o parâmetro continua sendo a fonte.
        /// </summary>
        private static int TetoEfetivo(int tetoParametro, int tetoEstrutural, bool isFreeOrTrial)
        {
            // Ceilings that are zero or negative pass through for paid access. Callers treat a
            // ceiling of 0 or less as "no limit" (see AvaliarBloqueios).
            if (!isFreeOrTrial)
            {
                return tetoParametro;
            }
            if (tetoParametro <= 0)
            {
                return tetoEstrutural;
            }
            // Example: a parameter of 5 with a structural ceiling of 2 gives 2 for free or trial;
            // a parameter of 0 gives 2.
            return Math.Min(tetoParametro, tetoEstrutural);
        }

        /// <summary>
        /// Avalia as contas ainda sem conta local nas conexões não desconectadas:
        /// ficam bloqueadas quando o banco não foi reconhecido ou quando o teto de
        /// cartões ou de contas do plano já foi atingido.
        /// </summary>
        private static List<PluggyBlockedAccountDTO> AvaliarBloqueios(
            IEnumerable<PluggyConnectionDTO> conexoes,
            string accessType,
            int tetoContas,
            int tetoCartoes,
            int contasUsadas,
            int cartoesUsados)
        {
            var bloqueadas = new List<PluggyBlockedAccountDTO>();
            foreach (var conn in conexoes.Where(c => c.Status != "DISCONNECTED"))
            {
                // A ContaId of null or 0 both mean the account is not yet linked to a local
                // account.
                foreach (var m in conn.Accounts.Where(a => a.ContaId == null || a.ContaId == 0))
                {
                    var ehCC = m.PluggyAccountType == "CREDIT";
                    // An unrecognized bank takes precedence over the limits. A ceiling of 0 or
                    // less disables its check. The used counts are not incremented here, so every
                    // unlinked account of a type is blocked once its ceiling is reached, and none
                    // are blocked before that.
                    var error = conn.BancoId is null or 0
                        ? "BANCO_NAO_RECONHECIDO"
                        : (ehCC && tetoCartoes > 0 && cartoesUsados >= tetoCartoes)
                            ? "CC_LIMIT"
                            : (!ehCC && tetoContas > 0 && contasUsadas >= tetoContas)
                                ? "ACCOUNT_LIMIT"
                                : null;
                    if (error != null)
                    {
                        bloqueadas.Add(DescreverBloqueio(m.PluggyAccountMappingId, m.PluggyAccountName, m.PluggyAccountNumber, ehCC, error, accessType));
                    }
                }
            }
            return bloqueadas;
        }

        /// <summary>Ordena os mappings para a disputa de vaga: maior saldo absoluto
        /// primeiro; entre iguais, o mapping mais antigo.</summary>
        private static List<PluggyAccountMapping> PorDisputaDeVaga(IEnumerable<PluggyAccountMapping> mappings) =>
            mappings.OrderByDescending(m => Math.Abs(m.PluggyBalance ?? 0m))
                    .ThenBy(m => m.PluggyAccountMappingId)
                    .ToList();

        /// <summary>
        /// Mensagem única sobre as contas que ficaram de fora, com o nome, o final e o
        /// motivo de cada uma. O link de upgrade é aviso da UI, não texto da API — assim a
        /// mensagem vale para qualquer cliente que consuma o contrato.
        /// </summary>
        private static string? ComporMensagemBloqueio(
            IReadOnlyCollection<PluggyBlockedAccountDTO> bloqueadas,
            IReadOnlyDictionary<string, List<string>>? ocupantesPorTipo = null)
        {
            if (bloqueadas.Count == 0)
            {
                return null;
            }

            // Só falta de vaga do plano se resolve assinando; os demais motivos não.
            var resolve = bloqueadas.Any(b => b.ResolvePorPlano);

            // Por tipo, não num saco só: conta batendo nas duas vagas de cartão não diz que o
            // plano está cheio de tudo, e o "assine" ficaria mentiroso.
            var ocupantes = new List<string>();
            // Occupants are only gathered for the types that were actually blocked by a limit, so
            // card occupants are never offered as a swap for a blocked account.
            if (resolve && ocupantesPorTipo is not null)
            {
                foreach (var tipo in bloqueadas.Where(b => b.ResolvePorPlano).Select(b => b.Tipo).Distinct())
                {
                    if (ocupantesPorTipo.TryGetValue(tipo, out var nomesDoTipo))
                    {
                        ocupantes.AddRange(nomesDoTipo);
                    }
                }
            }
            // Sem ocupantes conhecidos, não há troca a oferecer: só o aviso de assinatura.
            var ocupacao = ocupantes.Count > 0
                ? " Hoje a vaga está com " + string.Join(" e ", ocupantes.Distinct()) + "."
                : "";
            // The swap wording appears only when occupants are known; otherwise the message offers
            // the subscription alone.
            var assine = resolve
                ? (ocupantes.Count > 0 ? " Você pode trocar, ou assinar para acompanhar todas."
                                       : " Assinantes acompanham quantas quiserem.")
                : "";

            if (bloqueadas.Count == 1)
            {
                var b = bloqueadas.First();
                var tipoNome = b.Tipo == "CARTAO" ? "O cartão" : "A conta";
                var final = string.IsNullOrEmpty(b.Final4) ? "" : " (final " + b.Final4 + ")";
                return $"{tipoNome} {b.Nome}{final} ficou de fora: {Minusculizar(b.MotivoTexto)}{ocupacao}{assine}";
            }

            var nomes = string.Join(", ",
                bloqueadas.Select(b => b.Nome + (string.IsNullOrEmpty(b.Final4) ? "" : " (final " + b.Final4 + ")")));
            // Duplicate reasons are printed once, so three accounts blocked by the same limit
            // repeat its sentence only one time.
            var motivos = string.Join(" ", bloqueadas.Select(b => b.MotivoTexto).Distinct());
            // This text inserts MotivoTexto sentences into the middle of the message, which is why
            // the first letter is lowered.
            return $"{bloqueadas.Count} contas do banco ficaram de fora ({nomes}): {Minusculizar(motivos)}{ocupacao}{assine}";
        }

        /// <summary>Primeira letra em minúscula.</summary>
        private static string Minusculizar(string? s)
            => string.IsNullOrEmpty(s) ? s! : char.ToLowerInvariant(s[0]) + s[1..];

        private static string Pluralizar(int n, string singular, string plural) =>
            n == 1 ? "1 " + singular : $"{n} {plural}";

        private static string Capitalizar(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s[1..];

        private static string? UltimosQuatro(string? numero)
        {
            // Letters count as well as digits. A number shorter than 4 characters is returned
            // whole, and an empty one becomes null so that no "(final )" suffix is printed.
            var digitos = new string((numero ?? "").Where(char.IsLetterOrDigit).ToArray());
            if (digitos.Length < 4) return digitos.Length > 0 ? digitos : null;
            return digitos[^4..];
        }

        private static string NormalizeAccountNumber(string? number) {
            if (string.IsNullOrWhiteSpace(number)) {
                return "";
            }
            // Remover espaços, traços, pontos e barras
            var normalized = number.Replace("-", "").Replace(".", "").Replace(" ", "").Replace("/", "").Trim();
            
            // Remover zeros à esquerda para comparação consistente
            // (importante para contas como 0001234-5 vs 00001234-5)
            normalized = normalized.TrimStart('0');
            
            // Se ficou vazio após remover zeros, retornar "0"
            return string.IsNullOrEmpty(normalized) ? "0" : normalized;
        }
    }
}
