/*
 * Row of a result set, identified by a row key string and carrying a hash string.
 */
namespace NorsaRo.API.Models
{
    public class Gxresultrow
    {
        public string Gxresultset { get; set; }

        public string Gxrowpk { get; set; }

        public string Gxrowhash { get; set; }
    }
}
