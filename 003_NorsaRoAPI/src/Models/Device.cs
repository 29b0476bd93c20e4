/*
 * Entity for a registered device, keyed by the string DeviceId, with its type, name, token and
 * first and last access times.
 */
using System;

namespace NorsaRo.API.Models
{
    public class Device
    {
        public string DeviceId { get; set; } = null!;

        public short DeviceType { get; set; }

        public string DeviceName { get; set; } = null!;

        public DateTime DeviceDataInicial { get; set; }

        public string DeviceToken { get; set; } = null!;

        public DateTime DeviceUltimoacesso { get; set; }

        /// <summary>
        /// Nullable, so a device row can exist with no user.
        /// </summary>
        public short? UsuarioId { get; set; }
    }
}
