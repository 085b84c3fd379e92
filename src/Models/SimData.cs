/*
 * Holds a simulator position as latitude and longitude in degrees.
 */
namespace MFS_Companion.Models
{
    class SimData
    {
        public double latitude;
        public double longitude;
    }
}
