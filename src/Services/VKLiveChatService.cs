/*
 * Exposes two backend endpoints through the local HTTP API and gives internal code a true or false
 * connection check. GetInvitation and GetStatus pass the backend body through unchanged with
 * status 200, and turn failures into a small JSON error with a matching status code.
 * IsConnectedAsync reads the connected flag instead and turns every failure into false.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace dorlenex.Services
{
  public class VKLiveChatService {
    /// <summary>
    /// Results are written through Server.SendAPIResponse, since an async void method cannot be
    /// awaited. An UnauthorizedAccessException maps to 403, a timeout to 504, and any other failure
    /// to 500.
    /// </summary>
    public static async void GetInvitation(HttpListenerContext context, Database db) {
      try {
        string response = await BackendService.RequestAsync("/app/vkInvitation", db);
        Server.SendAPIResponse(context, 200, response);
      } catch (System.UnauthorizedAccessException) {
        Server.SendAPIResponse(context, 403, System.Text.Json.JsonSerializer.Serialize(new { error = "Not authenticated" }));
      } catch (HttpRequestException http) {
        // The match is on the message text, so any HttpRequestException whose message contains
        // "404" anywhere becomes the 404 reply.
        if (http.Message.Contains("404")) {
          Server.SendAPIResponse(context, 404, System.Text.Json.JsonSerializer.Serialize(new { error = "VK account not connected" }));
        } else {
          LogService.Write($"VKLiveChat GetInvitation error: {http.Message}");
          Server.SendAPIResponse(context, 500, System.Text.Json.JsonSerializer.Serialize(new { error = "Backend request failed" }));
        }
      } catch (TimeoutException tex) {
        LogService.Write($"VKLiveChat GetInvitation timeout: {tex.Message}");
        Server.SendAPIResponse(context, 504, System.Text.Json.JsonSerializer.Serialize(new { error = "Request timeout" }));
      } catch (Exception ex) {
        LogService.Write($"VKLiveChat GetInvitation error: {ex.Message}");
        Server.SendAPIResponse(context, 500, System.Text.Json.JsonSerializer.Serialize(new { error = "Internal server error" }));
      }
    }

    /// <summary>
    /// Returns false on any failure, including a missing or non-boolean connected field, so false
    /// does not distinguish "not connected" from an error.
    /// </summary>
    public static async Task<bool> IsConnectedAsync(Database db) {
      try {
        string response = await BackendService.RequestAsync("/app/vkStatus", db);
        var doc = JsonSerializer.Deserialize<JsonElement>(response);
        return doc.GetProperty("connected").GetBoolean();
      } catch (Exception ex) {
        LogService.Write($"VKLiveChat IsConnected error: {ex.Message}");
        return false;
      }
    }

    /// <summary>
    /// Uses the same error mapping as GetInvitation, but against /app/vkStatus. Unlike
    /// IsConnectedAsync, it passes the body through without parsing it.
    /// </summary>
    public static async void GetStatus(HttpListenerContext context, Database db) {
      try {
        string response = await BackendService.RequestAsync("/app/vkStatus", db);
        Server.SendAPIResponse(context, 200, response);
      } catch (System.UnauthorizedAccessException) {
        Server.SendAPIResponse(context, 403, System.Text.Json.JsonSerializer.Serialize(new { error = "Not authenticated" }));
      } catch (HttpRequestException http) {
        if (http.Message.Contains("404")) {
          Server.SendAPIResponse(context, 404, System.Text.Json.JsonSerializer.Serialize(new { error = "VK account not connected" }));
        } else {
          LogService.Write($"VKLiveChat GetStatus error: {http.Message}");
          Server.SendAPIResponse(context, 500, System.Text.Json.JsonSerializer.Serialize(new { error = "Backend request failed" }));
        }
      } catch (TimeoutException tex) {
        LogService.Write($"VKLiveChat GetStatus timeout: {tex.Message}");
        Server.SendAPIResponse(context, 504, System.Text.Json.JsonSerializer.Serialize(new { error = "Request timeout" }));
      } catch (Exception ex) {
        LogService.Write($"VKLiveChat GetStatus error: {ex.Message}");
        Server.SendAPIResponse(context, 500, System.Text.Json.JsonSerializer.Serialize(new { error = "Internal server error" }));
      }
    }
  }
}
