/*
 * Serves Kick connection status and recent chat messages by forwarding each request to a backend
 * path and relaying the reply. IsConnectedAsync reduces the status reply to a boolean. GetStatus
 * and GetMessages pass the backend text through unchanged with status 200, and turn failures into
 * small JSON error bodies with status 403, 404, 500 or 504. Both handlers are async void, so
 * callers cannot await them; each one writes its own response to the context.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Linq;
using System.Net;

namespace dorlenex.Services
{
	public class KickChatService
	{
		/// <summary>
		/// Check if Kick account is connected via OAuth
		/// </summary>
		public static async Task<bool> IsConnectedAsync(Database db)
		{
			try
			{
				var response = await BackendService.RequestAsync("/app/kickStatus", db, null);
				// Any parsing failure lands in the catch and yields false, such as a reply with no
				// connected property or one with "connected":"yes". {"connected":true} yields
				// true.
				JsonElement elm = JsonSerializer.Deserialize<JsonElement>(response);
				return elm.GetProperty("connected").GetBoolean();
			}
			catch (Exception ex)
			{
				LogService.Write("KickChat IsConnected error: " + ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Get OAuth connection status from Backend
		/// </summary>
		public static async void GetStatus(HttpListenerContext context, Database db)
		{
			try
			{
				string response = await BackendService.RequestAsync("/app/kickStatus", db, null);
				// The backend reply is relayed as it is, without parsing, so the client receives
				// whatever shape that path returns.
				Server.SendAPIResponse(context, 200, response);
			}
			catch (UnauthorizedAccessException)
			{
				Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { message = "Not authenticated" }));
			}
			catch (HttpRequestException httpEx)
			{
				// A missing Kick connection is recognized only by the text 404 inside the
				// exception message. Any other request failure is logged and becomes a generic
				// 500.
				if (httpEx.Message.Contains("404"))
				{
					Server.SendAPIResponse(context, 404, JsonSerializer.Serialize(new { message = "Kick account not connected" }));
					return;
				}
				LogService.Write("KickChat GetStatus error: " + httpEx.Message);
				Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { message = "Backend request failed" }));
			}
			catch (TimeoutException timeoutEx)
			{
				LogService.Write("KickChat GetStatus timeout: " + timeoutEx.Message);
				// A timeout gets its own 504 so the client can tell it apart from a failed
				// request.
				Server.SendAPIResponse(context, 504, JsonSerializer.Serialize(new { message = "Request timeout" }));
			}
			catch (Exception ex)
			{
				LogService.Write("KickChat GetStatus error: " + ex.Message);
				Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { message = "Internal server error" }));
			}
		}

		/// <summary>
		/// Get recent messages from Backend cache
		/// </summary>
		public static async void GetMessages(HttpListenerContext context, Database db)
		{
			try
			{
				// Uses the same error mapping as GetStatus, differing only in the backend path and
				// in returning the cached messages.
				string response = await BackendService.RequestAsync("/app/kickMessages", db, null);
				Server.SendAPIResponse(context, 200, response);
			}
			catch (UnauthorizedAccessException)
			{
				Server.SendAPIResponse(context, 403, JsonSerializer.Serialize(new { message = "Not authenticated" }));
			}
			catch (HttpRequestException httpEx)
			{
				if (httpEx.Message.Contains("404"))
				{
					Server.SendAPIResponse(context, 404, JsonSerializer.Serialize(new { message = "Kick account not connected" }));
					return;
				}
				LogService.Write("KickChat GetMessages error: " + httpEx.Message);
				Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { message = "Backend request failed" }));
			}
			catch (TimeoutException timeoutEx)
			{
				LogService.Write("KickChat GetMessages timeout: " + timeoutEx.Message);
				Server.SendAPIResponse(context, 504, JsonSerializer.Serialize(new { message = "Request timeout" }));
			}
			catch (Exception ex)
			{
				LogService.Write("KickChat GetMessages error: " + ex.Message);
				Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { message = "Internal server error" }));
			}
		}
	}
}
