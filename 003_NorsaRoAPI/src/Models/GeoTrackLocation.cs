/*
 * One point of a GeoTrack, stored as a string with its time and a flag, identified by
 * GeoTrackLocationId alongside the parent GeoTrackId.
 */
using System;

namespace NorsaRo.API.Models
{
    public class GeoTrackLocation
    {
        public short GeoTrackId { get; set; }

        public short GeoTrackLocationId { get; set; }

        public string GeoTrackLocationPoint { get; set; }

        public DateTime GeoTrackLocationDateTime { get; set; }

        public bool GeoTrackLocationHis { get; set; }

        public virtual GeoTrack GeoTrack { get; set; }
    }
}
