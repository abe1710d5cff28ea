/*
 * Holds one map point as float latitude and longitude, the form request points take.
 */
namespace webBoreas
{
    public class LatLon
    {
        public float Lat;
        public float Lon;
    }
}
