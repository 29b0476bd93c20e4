/*
 * Entity recording one user's use of a device: device id and type, last access time, app version,
 * push token and offline flag, with the Usuario navigation.
 */
using System;

namespace NorsaRo.API.Models
{
    public class DeviceUsuario
    {
        public string DeviceId { get; set; } = null!;

        public short DeviceType { get; set; }

        public short UsuarioId { get; set; }

        public DateTime DeviceUsuarioUltimoAcesso { get; set; }

        public virtual Usuario Usuario { get; set; } = null!;

        public string AppVersion { get; set; } = null!;

        /// <summary>
        /// Nullable, so null is a third state apart from true and false.
        /// </summary>
        public bool? IsOfflineMode { get; set; }

        public string PushToken { get; set; } = null!;
    }
}
