/*
 * Computes the great-circle distance between two latitude/longitude points with the haversine
 * formula on a sphere of fixed radius.
 */
namespace CyroTec.Helpers;

/// <summary>Distances between two points given in decimal degrees.</summary>
public static class GeoHelper
{
    private const double EarthRadiusMiles = 3958.8;

    /// <summary>Great-circle distance in miles (haversine formula).</summary>
    public static double DistanceInMiles(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = ToRadians(lat2 - lat1);
        double dLon = ToRadians(lon2 - lon1);
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Atan2(√a, √(1−a)) is half the central angle, so doubling it and multiplying by the
        // radius gives the arc length; two identical points give a = 0 and a distance of 0.
        return EarthRadiusMiles * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    private static double ToRadians(double degrees) => degrees * Math.PI / 180;
}
