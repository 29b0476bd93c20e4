/*
 * Named tracking record for a device, with a timestamp, a status flag and its GeoTrackLocation
 * points, which share its GeoTrackId.
 */
using System;
using System.Collections.Generic;

namespace NorsaRo.API.Models
{
    public class GeoTrack
    {
        public short GeoTrackId { get; set; }

        public string GeoTrackName { get; set; }

        public DateTime GeoTrackDateTime { get; set; }

        public string GeoTrackDeviceId { get; set; }

        public bool GeoTrackStatus { get; set; }

        public virtual ICollection<GeoTrackLocation> GeoTrackLocations { get; set; } = new List<GeoTrackLocation>();
    }
}
