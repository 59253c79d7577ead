/*
 * Posts the target hex coordinates as JSON to the server's city relocation endpoint and turns the
 * JSON reply into a success flag, message and seed tuple.
 */
using Godot;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using Kingdom.Shared;

public partial class NetworkClient : Node
{
	/// <summary>Move a city to a new location on the hex grid</summary>
	public async Task<(bool Success, string Message, int Seed)> RelocateCityAsync(int newX, int newY)
	{
		try
		{
			var request = new StringContent(JsonSerializer.Serialize(new RelocateCityRequest
			{
				NewX = newX,
				NewY = newY
			}), Encoding.UTF8, "application/json");

			var response = await _http.PostAsync($"{ServerUrl}/api/city/relocate", request);
			var resultJson = await response.Content.ReadAsStringAsync();
			using var doc = JsonDocument.Parse(resultJson);

			// A missing success or message property throws and is reported through the catch as a
			// failure.
			var success = doc.RootElement.GetProperty("success").GetBoolean();
			var message = doc.RootElement.GetProperty("message").GetString() ?? "";
			// Seed is optional; when it is absent it reads as 0, the same value that failures
			// return.
			var seed = doc.RootElement.TryGetProperty("seed", out var seedProp) ? seedProp.GetInt32() : 0;

			return (success, message, seed);
		}
		catch (Exception ex)
		{
			return (false, ex.Message, 0);
		}
	}
}
