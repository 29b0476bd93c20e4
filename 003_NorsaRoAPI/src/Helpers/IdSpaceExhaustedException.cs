using System;

#pragma warning disable CS8632 // nullable annotations fora do #nullable enable — runtime sem impacto

namespace NorsaRo.API.Helpers // mantem mesmo namespace dos helpers existentes pra flat-imports
{
    /// <summary>
    /// Sinalizada quando a busca de id livre no namespace de uma
    /// entidade (Receita, TrfAgendamento, etc.) esgotou o limite de
    /// tentativas.
    /// </summary>
    public sealed class IdSpaceExhaustedException : Exception
    {
        /// <summary>
        /// The message is the only state this exception carries; no id or entity is stored on it.
        /// </summary>
        public IdSpaceExhaustedException(string message) : base(message)
        {
        }
    }
}
#pragma warning restore CS8632
