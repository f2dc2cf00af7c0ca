using System.Net.Http.Json;
using System.Text.Json;

namespace CyroTec.Services;

/// <summary>
/// Bulk geocoding service using postcodes.io (free, no API key required).
/// Converts UK postcodes to latitude/longitude coordinates.
/// </summary>
public sealed class GeocodingService
{
	private static readonly Lazy<GeocodingService> _lazy = new(() => new GeocodingService());
	public static GeocodingService Instance => _lazy.Value;

	private readonly HttpClient _httpClient;
	private const string BaseUrl = "https://api.postcodes.io";
	private const int MaxBatchSize = 100;

	public string? LastError { get; private set; }

	private GeocodingService()
	{
		// One HttpClient is shared by the singleton for its whole lifetime. Each request times out
		// after 30 seconds.
		_httpClient = new HttpClient
		{
			BaseAddress = new Uri(AppSettingsService.Instance.Get("Geocoding", "BaseUrl", BaseUrl)),
			Timeout = TimeSpan.FromSeconds(30)
		};
	}

	/// <summary>
	/// Geocode a single UK postcode. Returns (lat, lng) or null if not found.
	/// </summary>
	public async Task<(double lat, double lng)?> GeocodeAsync(string postcode, CancellationToken ct = default)
	{
		// Blank input returns null without making a network call.
		if (string.IsNullOrWhiteSpace(postcode))
			return null;

		var results = await BulkGeocodeAsync(new[] { postcode }, ct);
		// The lookup key must be normalised the same way as the keys in the bulk result, or a
		// found postcode would be missed.
		var key = NormalisePostcode(postcode);
		return results.TryGetValue(key, out var coords) ? coords : null;
	}

	/// <summary>
	/// Bulk geocode multiple UK postcodes via postcodes.io /postcodes POST endpoint.
	/// Automatically batches into groups of up to 100 (API limit).
	/// Returns a dictionary keyed by the normalised (uppercase, trimmed) postcode.
	/// Postcodes that cannot be geocoded are excluded from the result.
	/// </summary>
	public async Task<Dictionary<string, (double lat, double lng)>> BulkGeocodeAsync(
		IEnumerable<string> postcodes, CancellationToken ct = default)
	{
		// This is reset at the start of each call, so it only reports a failure from the latest
		// call. If more than one batch fails, only the last message is kept.
		LastError = null;
		// The result is a case-insensitive dictionary. The keys are already uppercased, so this
		// only matters for callers who look up mixed-case text.
		var result = new Dictionary<string, (double lat, double lng)>(StringComparer.OrdinalIgnoreCase);
		// Blanks are dropped and duplicates that differ only in case or surrounding spaces are
		// merged, so each postcode is sent once.
		var uniquePostcodes = postcodes
			.Where(p => !string.IsNullOrWhiteSpace(p))
			.Select(NormalisePostcode)
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		if (uniquePostcodes.Count == 0)
			return result;

		// Postcodes are sent in slices of MaxBatchSize. For example, 250 postcodes become batches
		// at offsets 0, 100 and 200, the last holding 50.
		for (int i = 0; i < uniquePostcodes.Count; i += MaxBatchSize)
		{
			var batch = uniquePostcodes.Skip(i).Take(MaxBatchSize).ToList();
			try
			{
				var body = new { postcodes = batch };
				var content = new StringContent(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
				var response = await _httpClient.PostAsync("/postcodes", content, ct);

				// A non-success status skips the batch and sets LastError. Its postcodes are
				// left out of the result.
				if (!response.IsSuccessStatusCode)
				{
					LastError = $"Geocoding batch failed (offset {i}): HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
					continue;
				}

				var json = await response.Content.ReadAsStringAsync(ct);
				using var doc = JsonDocument.Parse(json);
				var resultArray = doc.RootElement.GetProperty("result");

				// Each item echoes the query as sent, and the reply key is normalised again before
				// use.
				foreach (var item in resultArray.EnumerateArray())
				{
					var query = item.GetProperty("query").GetString();
					if (query == null) continue;

					// result can be null for unfound postcodes
					if (item.GetProperty("result").ValueKind == JsonValueKind.Null)
						continue;

					var postcodeResult = item.GetProperty("result");
					var lat = postcodeResult.GetProperty("latitude").GetDouble();
					var lng = postcodeResult.GetProperty("longitude").GetDouble();
					result[NormalisePostcode(query)] = (lat, lng);
				}
			}
			catch (Exception ex)
			{
				// The exception is caught per batch, so later batches still run. Cancellation
				// through ct is caught here as well, and the loop goes on to the next batch.
				LastError = $"Geocoding batch failed (offset {i}): {ex.Message}";
			}
		}

		return result;
	}

	/// <summary>
	/// Normalise a UK postcode: trim whitespace, uppercase. postcodes.io returns
	/// the query exactly as provided, so we normalise both sides.
	/// </summary>
	private static string NormalisePostcode(string postcode) => postcode.Trim().ToUpperInvariant();
}
