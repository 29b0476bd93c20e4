using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace NorsaRo.API.Helpers
{
    /// <summary>
    /// Helper para operações relacionadas a segurança e mascaramento de dados sensíveis
    /// </summary>
    public static class SecurityHelper
    {
        /// <summary>
        /// Mascara um endereço de email para logging/DTO
        /// Exemplo: "usuario@example.com" -> "u***o@e***.com"
        /// </summary>
        public static string MaskEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return "***";

            // Any input without exactly one '@' gives "***".
            var parts = email.Split('@');
            if (parts.Length != 2)
                return "***";

            var localPart = parts[0];
            var domainPart = parts[1];

            // Mascarar local part (antes do @)
            var maskedLocal = localPart.Length > 2
                ? $"{localPart[0]}***{localPart[localPart.Length - 1]}"
                : "***";

            // Mascarar domínio (mantém primeira letra e a parte após o último ponto)
            var domainParts = domainPart.Split('.');
            // An empty first label, as in "a@.com", gives "***".
            var maskedDomain = domainParts.Length > 1 && domainParts[0].Length > 0
                ? $"{domainParts[0][0]}***.{domainParts[domainParts.Length - 1]}"
                : "***";

            return $"{maskedLocal}@{maskedDomain}";
        }

        /// <summary>
        /// Gera um hash SHA256 curto (16 chars) de um email para logging seguro
        /// </summary>
        public static string HashEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return "EMPTY";

            using (var sha256 = SHA256.Create())
            {
                // The email is lowercased before hashing, so differently cased addresses give the
                // same hash.
                var hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(email.ToLowerInvariant()));
                // Only the first 16 hex digits are kept, which is 8 of the 32 digest bytes.
                return BitConverter.ToString(hashBytes).Replace("-", "").Substring(0, 16);
            }
        }

        /// <summary>
        /// Mascara um token/code para logging seguro (mantém os 4 primeiros e 4 últimos caracteres)
        /// Exemplo: "abcd1234efgh" -> "abcd...efgh"
        /// </summary>
        public static string MaskToken(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return "***";

            // Tokens of 8 characters or fewer are fully hidden, because showing 4 plus 4 would
            // reveal all of them.
            if (token.Length <= 8)
                return "***";

            return $"{token.Substring(0, 4)}...{token.Substring(token.Length - 4)}";
        }

        /// <summary>
        /// Mascara um número de telefone para logging
        /// Exemplo: "(11) 99999-9999" -> "***9999"
        /// </summary>
        public static string MaskPhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
                return "***";

            // Remove tudo exceto números
            var digits = new string(phone.Where(char.IsDigit).ToArray());
            
            // Four or fewer digits are fully hidden. Non-digits are counted out, so "(11) 9" gives
            // "***".
            if (digits.Length <= 4)
                return "***";

            return $"***{digits.Substring(digits.Length - 4)}";
        }

        /// <summary>
        /// Mascara um CPF para logging
        /// Exemplo: "123.456.789-00" -> "***.***.*89-00"
        /// </summary>
        public static string MaskCpf(string cpf)
        {
            if (string.IsNullOrWhiteSpace(cpf))
                return "***";

            var digits = new string(cpf.Where(char.IsDigit).ToArray());
            
            // Only exactly 11 digits are masked. Any other count gives "***" instead of a partial
            // value.
            if (digits.Length != 11)
                return "***";

            // Digits 8 to 11 are kept. For example, 12345678900 gives "***.***.*89-00".
            return $"***.***.*{digits.Substring(7, 2)}-{digits.Substring(9, 2)}";
        }

        /// <summary>
        /// Mascara dados sensíveis genéricos (OAuth tokens, API keys, etc)
        /// Mantém apenas os 2 primeiros e 2 últimos caracteres
        /// Exemplo: "sk_live_abc123def456" -> "sk***56"
        /// </summary>
        public static string MaskSensitiveData(string data)
        {
            if (string.IsNullOrWhiteSpace(data))
                return "***";

            // Values of 4 characters or fewer are fully hidden, so the 2 plus 2 characters kept
            // never reveal the whole value.
            if (data.Length <= 4)
                return "***";

            return $"{data.Substring(0, 2)}***{data.Substring(data.Length - 2)}";
        }

        /// <summary>
        /// Indica presença de dados sem expô-los
        /// </summary>
        public static string IndicatePresence(string data)
        {
            return string.IsNullOrWhiteSpace(data) ? "NOT_SET" : "SET";
        }
    }
}
