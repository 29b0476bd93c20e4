using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace NorsaRo.API.Helpers
{
    /// <summary>
    /// Helper para gerar hash SHA-256 único de transações
    /// </summary>
    public static class TransactionHashHelper
    {
        /// <summary>
        /// Gera um hash SHA-256 único para identificar uma transação
        /// </summary>
        /// <param name="date">Data da transação</param>
        /// <param name="amount">Valor da transação</param>
        /// <param name="description">Descrição da transação</param>
        /// <param name="accountId">ID da conta</param>
        /// <returns>Hash SHA-256 em hexadecimal lowercase</returns>
        public static string Generate(DateTime date, decimal amount, string description, short accountId)
        {
            // Only the calendar day is hashed, so two transactions on the same day differ only by
            // amount, description and account.
            var dateText = date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Rounding uses banker's rounding: 1.005 becomes 1.00 and 1.015 becomes 1.02. "F2"
            // always writes two decimals with a dot.
            var amountText = Math.Round(amount, 2).ToString("F2", CultureInfo.InvariantCulture);
            // A null description hashes the same as an empty or whitespace one. Case and outer
            // spaces never change the hash.
            var descriptionText = description?.Trim().ToLowerInvariant() ?? "";
            // The fields are joined with '|'. A description containing '|' could produce the same
            // string as a different field split.
            var normalized = $"{dateText}|{amountText}|{descriptionText}|{accountId}";
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        /// <summary>
        /// Gera hash com valor absoluto (útil para cartões de crédito)
        /// </summary>
        public static string GenerateAbsolute(DateTime date, decimal amount, string description, short accountId)
        {
            // The sign is dropped, so a debit and a credit of the same amount, day, description
            // and account hash identically.
            return Generate(date, Math.Abs(amount), description, accountId);
        }
    }
}
