/*
 * Relays chat-log summary requests from the local HTTP server to a remote backend: Create sends a
 * saved chat log to be summarised, List fetches the existing summaries and Get fetches one by id.
 * Each handler calls BackendService.RequestAsync with the database and passes the backend's
 * response body through with a 200. Backend HTTP errors are recognised by searching the
 * HttpRequestException message for text such as "status code 429". A backend 401 goes to the
 * client as 403, the same as an UnauthorizedAccessException. The handlers are async void, so
 * callers cannot await them, and each catch branch sends its own response.
 */
using dorlenex.Services;
using System;
using System.Net;
using System.Net.Http;

namespace dorlenex.Controllers
{
    public class Summary
    {
        public static async void Create(HttpListenerContext context, Database db)
        {
            try
            {
                string fileName = context.Request.QueryString["name"];
                // The name query parameter is passed as it is; a null or empty result from
                // ReadForAnalysis becomes a 400 before any backend call is made.
                string messages = ChatLogService.ReadForAnalysis(fileName);
                if (string.IsNullOrEmpty(messages))
                {
                    Server.SendAPIResponse(context, 400, System.Text.Json.JsonSerializer.Serialize(new { error = "Нет журнала для анализа." }));
                    return;
                }

                // The log text goes in an anonymous object as the request payload; the returned
                // string is forwarded without parsing, so its shape is whatever the backend sends.
                string response = await BackendService.RequestAsync("/app/createSummary", db, new { messages = messages });
                Server.SendAPIResponse(context, 200, response);
            }
            catch (UnauthorizedAccessException)
            {
                Server.SendAPIResponse(context, 403, System.Text.Json.JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (HttpRequestException e)
            {
                // The status is taken from the exception message text. For example, backend 429
                // goes out as 429, 413 as 413 and 401 as 403, and any other code falls through to
                // a logged 500. The three matched codes are not logged.
                if (e.Message.Contains("status code 429"))
                {
                    Server.SendAPIResponse(context, 429, System.Text.Json.JsonSerializer.Serialize(new { error = "Превышен лимит сводок." }));
                    return;
                }
                else if (e.Message.Contains("status code 413"))
                {
                    Server.SendAPIResponse(context, 413, System.Text.Json.JsonSerializer.Serialize(new { error = "Журнал слишком большой." }));
                    return;
                }
                else if (e.Message.Contains("status code 401"))
                {
                    Server.SendAPIResponse(context, 403, System.Text.Json.JsonSerializer.Serialize(new { error = "Not authenticated" }));
                    return;
                }

                LogService.Write("Summary.Create error: " + e.Message);
                Server.SendAPIResponse(context, 500, System.Text.Json.JsonSerializer.Serialize(new { error = "Не удалось создать сводку." }));
            }
            catch (TimeoutException e)
            {
                LogService.Write("Summary.Create timeout: " + e.Message);
                // A TimeoutException from the backend call is logged and reported as 504.
                Server.SendAPIResponse(context, 504, System.Text.Json.JsonSerializer.Serialize(new { error = "Превышено время ожидания." }));
            }
            catch (Exception e)
            {
                LogService.Write("Summary.Create error: " + e.Message);
                Server.SendAPIResponse(context, 500, System.Text.Json.JsonSerializer.Serialize(new { error = "Внутренняя ошибка сервера." }));
            }
        }

        public static async void List(HttpListenerContext context, Database db)
        {
            try
            {
                // Sends no payload. Only a 401 is handled separately here, so a backend 429 or 404
                // becomes a 500.
                string response = await BackendService.RequestAsync("/app/summaryList", db, null);
                Server.SendAPIResponse(context, 200, response);
            }
            catch (UnauthorizedAccessException)
            {
                Server.SendAPIResponse(context, 403, System.Text.Json.JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (HttpRequestException e)
            {
                if (e.Message.Contains("status code 401"))
                {
                    Server.SendAPIResponse(context, 403, System.Text.Json.JsonSerializer.Serialize(new { error = "Not authenticated" }));
                    return;
                }

                LogService.Write("Summary.List error: " + e.Message);
                Server.SendAPIResponse(context, 500, System.Text.Json.JsonSerializer.Serialize(new { error = "Не удалось получить список сводок." }));
            }
            catch (TimeoutException e)
            {
                LogService.Write("Summary.List timeout: " + e.Message);
                Server.SendAPIResponse(context, 504, System.Text.Json.JsonSerializer.Serialize(new { error = "Превышено время ожидания." }));
            }
            catch (Exception e)
            {
                LogService.Write("Summary.List error: " + e.Message);
                Server.SendAPIResponse(context, 500, System.Text.Json.JsonSerializer.Serialize(new { error = "Внутренняя ошибка сервера." }));
            }
        }

        public static async void Get(HttpListenerContext context, Database db)
        {
            try
            {
                string id = context.Request.QueryString["id"];
                if (string.IsNullOrEmpty(id))
                {
                    Server.SendAPIResponse(context, 400, System.Text.Json.JsonSerializer.Serialize(new { error = "id is required" }));
                    return;
                }

                // EscapeDataString encodes the id, so an id like "a&b" is sent as a%26b and cannot
                // add query parameters to the backend URL.
                string response = await BackendService.RequestAsync($"/app/summary?id={System.Uri.EscapeDataString(id)}", db, null);
                Server.SendAPIResponse(context, 200, response);
            }
            catch (UnauthorizedAccessException)
            {
                Server.SendAPIResponse(context, 403, System.Text.Json.JsonSerializer.Serialize(new { error = "Not authenticated" }));
            }
            catch (HttpRequestException e)
            {
                // A backend 404 stays 404, so the client can tell a missing summary from a failed
                // request.
                if (e.Message.Contains("status code 404"))
                {
                    Server.SendAPIResponse(context, 404, System.Text.Json.JsonSerializer.Serialize(new { error = "Not found" }));
                    return;
                }
                else if (e.Message.Contains("status code 401"))
                {
                    Server.SendAPIResponse(context, 403, System.Text.Json.JsonSerializer.Serialize(new { error = "Not authenticated" }));
                    return;
                }

                LogService.Write("Summary.Get error: " + e.Message);
                Server.SendAPIResponse(context, 500, System.Text.Json.JsonSerializer.Serialize(new { error = "Не удалось получить сводку." }));
            }
            catch (TimeoutException e)
            {
                LogService.Write("Summary.Get timeout: " + e.Message);
                Server.SendAPIResponse(context, 504, System.Text.Json.JsonSerializer.Serialize(new { error = "Превышено время ожидания." }));
            }
            catch (Exception e)
            {
                LogService.Write("Summary.Get error: " + e.Message);
                Server.SendAPIResponse(context, 500, System.Text.Json.JsonSerializer.Serialize(new { error = "Внутренняя ошибка сервера." }));
            }
        }
    }
}
