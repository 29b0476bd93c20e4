using System;

namespace NorsaRo.API.Helpers
{
    /// <summary>
    /// Utilitário para operações de data/hora com fuso horário de Brasília (GMT-3).
    /// Use este helper em vez de DateTime.Now ou DateTime.UtcNow para garantir consistência.
    /// </summary>
    public static class DateTimeHelper
    {
        /// <summary>
        /// Set once by the static constructor and shared by Now, Today and TimeZone; every
        /// conversion in this class depends on which of the three branches succeeded.
        /// </summary>
        private static readonly TimeZoneInfo BrazilTimeZone;

        static DateTimeHelper()
        {
            // Linux usa America/Sao_Paulo
            // Windows usa E. South America Standard Time
            // Ajusta automaticamente para horário de verão se necessário
            try
            {
                // The IANA id is tried first. If both lookups fail, the fixed offset of minus
                // three hours is used, which never observes daylight saving.
                BrazilTimeZone = TimeZoneInfo.FindSystemTimeZoneById("America/Sao_Paulo");
            }
            catch (TimeZoneNotFoundException)
            {
                // Fallback para Windows se o timezone Linux não for encontrado
                try
                {
                    // This is the Windows registry id for the same zone. It is reached only when
                    // the IANA lookup throws TimeZoneNotFoundException.
                    BrazilTimeZone = TimeZoneInfo.FindSystemTimeZoneById("E. South America Standard Time");
                }
                catch (TimeZoneNotFoundException)
                {
                    // Último fallback: fixo GMT-3 (sem horário de verão)
                    BrazilTimeZone = TimeZoneInfo.CreateCustomTimeZone(
                        "Brazil",
                        TimeSpan.FromHours(-3),
                        "Brazil Standard Time",
                        "Brazil Standard Time");
                }
            }
        }

        /// <summary>
        /// Retorna a data/hora atual no fuso horário de Brasília (GMT-3).
        /// Use este método em vez de DateTime.UtcNow para registrar timestamps do sistema.
        /// </summary>
        public static DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, BrazilTimeZone);

        /// <summary>
        /// Retorna a data atual (apenas dia/mês/ano) no fuso horário de Brasília (GMT-3).
        /// </summary>
        public static DateTime Today => Now.Date;

        /// <summary>
        /// Obtém o fuso horário de Brasília.
        /// </summary>
        public static TimeZoneInfo TimeZone => BrazilTimeZone;
    }
}
