using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorsaRo.API.Helpers
{
    /// <summary>
    /// Bloqueia de plano qualquer valor que pareça payload malicioso/spam
    /// (caracteres de controle, links, semelhantes a URL). Para não rejeitar usuários
    /// reais com pontuação em nome ("Maria Silva 2.0", "João & Cia"), o regex só
    /// checa padrões de URL/domínio, não pontuação geral.
    /// </summary>
    public static class InputSanitizer
    {
        private static readonly Regex SuspiciousPattern = new Regex(
            @"(https?://|www\.|[a-z0-9\-]+\.(?:com|net|org|br|io|me|ru|xyz|info|top|link|click|shop|live|app|site|online|biz)\b|=>|<<<|>>>|[<>])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Domínios de emails temporários confirmados em uso neste sistema.
        // Manutenção: adicionar domínios novos à medida que aparecerem nos logs [SEC-SPAM-EMAIL].
        private static readonly HashSet<string> DisposableEmailDomains = new(StringComparer.OrdinalIgnoreCase)
        {
            "wshu.net",
            "sharklasers.com",
            "guerrillamail.com",
            "guerrillamail.net",
            "mailinator.com",
            "10minutemail.com",
            "yopmail.com",
            "getnada.com",
            "maildrop.cc",
            "trashmail.com",
            "tempmail.com",
            "temp-mail.org",
            "throwawaymail.com",
            "fakeinbox.com",
            "dispostable.com",
            "mintemail.com",
        };

        /// <summary>
        /// Verifica se a string parece malicioso (URLs, HTML, controles).
        /// Use no Validate/Create antes de salvar.
        /// </summary>
        public static bool LooksSuspicious(string? value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            // Any control character makes the value suspicious, even with no URL present.
            if (value.Any(char.IsControl)) return true;
            return SuspiciousPattern.IsMatch(value);
        }

        /// <summary>
        /// Verifica se o e-mail usa um domínio de serviço temporário/disposable.
        /// Use no Validate para bloquear cadastros com emails descartáveis.
        /// </summary>
        public static bool IsDisposableEmail(string? email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            // LastIndexOf is used so that a local part containing '@' still yields the text after
            // the final '@' as the domain.
            var atIdx = email.LastIndexOf('@');
            if (atIdx < 0 || atIdx == email.Length - 1) return false;
            // Matching is exact on the whole domain after trimming, so a subdomain of a listed
            // domain does not match.
            var domain = email[(atIdx + 1)..].Trim().ToLowerInvariant();
            return DisposableEmailDomains.Contains(domain);
        }

        /// <summary>
        /// Remove controles + escapa padrões para HTML display sem quebrar layout.
        /// Defesa em profundidade caso alguém injete algo no banco via outra rota.
        /// Truncamento padrão para evitar payload de 1MB derrubar tela do admin.
        /// </summary>
        public static string NeutralizeForDisplay(string? value, int maxLen = 256)
        {
            // Null becomes an empty string, so callers always receive a non-null string.
            if (string.IsNullOrEmpty(value)) return value ?? string.Empty;
            var clean = new string(value.Where(c => !char.IsControl(c)).ToArray());
            // Quebra detecção de URL clicável: troca :// por [:]// e protocolos
            clean = Regex.Replace(clean, @"(?i)(https?)(://)", "$1[:]//");
            clean = Regex.Replace(clean, @"(?i)\bwww\.", "www[.]");
            // Truncation is applied after the replacements, which lengthen the text. The result is
            // at most maxLen characters plus the ellipsis.
            if (clean.Length > maxLen) clean = clean[..maxLen] + "…";
            return clean;
        }
    }

    /// <summary>
    /// Atributo reutilizável para validar campos de texto curto (nome, produto, etc)
    /// contra padrões maliciosos.
    /// </summary>
    public sealed class SafeDisplayNameAttribute : ValidationAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            // Null, non-string and empty values pass. Requiredness must be enforced by another
            // attribute.
            if (value is not string s || string.IsNullOrEmpty(s)) return ValidationResult.Success;
            if (InputSanitizer.LooksSuspicious(s))
                return new ValidationResult(ErrorMessage ?? "Campo contém caracteres ou links não permitidos.");
            return ValidationResult.Success;
        }
    }
}
