/*
 * Holds one airport's ICAO code, name and position in degrees.
 */
namespace MFS_Companion.Models
{
    struct Airport
    {
        public string icao;
        public string name;
        public double latitude;
        public double longitude;
    }
}
