namespace Ralnoza.Core.Net;

/// <summary>
/// Geography between locations, in real kilometres: great-circle distance between
/// two points given in degrees.
/// </summary>
public static class Geo
{
    private const double EarthRadiusKm = 6371.0;

    /// <summary>Great-circle distance between two points in kilometres, by the haversine formula.</summary>
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        double p1 = Rad(lat1), p2 = Rad(lat2), dLon = Rad(lon2 - lon1);
        // The haversine stays well-behaved for nearly identical points; the Min guards
        // Asin against rounding just above one.
        double h = Math.Sin((p2 - p1) / 2) * Math.Sin((p2 - p1) / 2) + (Math.Cos(p1) * Math.Cos(p2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2));
        // The result ranges from 0 to half the circumference, about 20015 km between antipodes. As
        // an example, 1° of longitude along the equator gives about 111.19 km.
        return EarthRadiusKm * (2 * Math.Asin(Math.Min(1, Math.Sqrt(h))));
    }

    /// <summary>Degrees to radians.</summary>
    internal static double Rad(double deg) => deg * Math.PI / 180.0;
}
