/*
 * Stores a result-set string per application, query and device id, together with a sync timestamp.
 */
using System;

namespace NorsaRo.API.Models
{
    public class Gxdeviceresult
    {
        public string Gxapplicationid { get; set; }

        public string Gxqueryid { get; set; }

        public string Gxresultset { get; set; }

        public string Gxdeviceid { get; set; }

        public DateTime Gxsyncdate { get; set; }
    }
}
