using CyroTec.Helpers;

namespace CyroTec.Tests;

public class GeoHelperTests
{
    // Published great-circle distances, to the mile.
    [Theory]
    [InlineData(51.5074, -0.1278, 48.8566, 2.3522, 213)]      // London - Paris
    [InlineData(51.5074, -0.1278, 55.9533, -3.1883, 332)]     // London - Edinburgh
    [InlineData(40.7128, -74.0060, 34.0522, -118.2437, 2445)] // New York - Los Angeles
    [InlineData(53.4808, -2.2426, 53.4808, -2.2426, 0)]       // same place
    public void Distance_in_miles_matches_known_city_distances(double lat1, double lon1, double lat2, double lon2, double miles)
    {
        Assert.Equal(miles, GeoHelper.DistanceInMiles(lat1, lon1, lat2, lon2), 1.0);
        Assert.Equal(miles, GeoHelper.DistanceInMiles(lat2, lon2, lat1, lon1), 1.0);
    }
}
