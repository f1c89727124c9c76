/*
 * Exposes ChatLogService over local HTTP handlers. Receive takes one chat message as JSON and
 * appends its fields to the chat log. Status, Start and Stop report or switch logging and always
 * answer with the current enabled flag. List, Open, Delete and OpenFolder work on log files, with
 * the file chosen by the name query value. GetString lets Receive accept bodies with missing or
 * non-string fields instead of failing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Net;
using dorlenex.Services;

namespace dorlenex.Controllers
{
    public class Message
    {
        /// <summary>
        /// Append is called here without checking ChatLogService.IsEnabled.
        /// </summary>
        public static void Receive(HttpListenerContext context)
        {
            try
            {
                string requestBody;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    requestBody = reader.ReadToEnd();
                }

                if (string.IsNullOrEmpty(requestBody))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "Request body is required"
                    }));
                    return;
                }

                JsonElement json;
                try
                {
                    json = JsonSerializer.Deserialize<JsonElement>(requestBody);
                }
                catch
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "Invalid JSON in request body"
                    }));
                    return;
                }

                // Each missing or non-string field becomes "". For example,
                // {"service":"twitch","text":5} gives service "twitch" and text "", with the other
                // three fields also "".
                string service = GetString(json, "service");
                string messageId = GetString(json, "messageId");
                string userId = GetString(json, "userId");
                string username = GetString(json, "username");
                string text = GetString(json, "text");

                ChatLogService.Append(service, messageId, userId, username, text);

                Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new
                {
                    success = true
                }));
            }
            catch (Exception ex)
            {
                // Failures in Append end here and answer 500.
                LogService.Write("Message.Receive error: " + ex.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new
                {
                    error = "Failed to accept message"
                }));
            }
        }

        public static void Status(HttpListenerContext context)
        {
            Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new
            {
                enabled = ChatLogService.IsEnabled
            }));
        }

        public static void Start(HttpListenerContext context)
        {
            // A false return gives status 500, but the body still reports the current IsEnabled
            // value.
            bool started = ChatLogService.Start();
            int statusCode = started ? 200 : 500;
            Server.SendAPIResponse(context, statusCode, JsonSerializer.Serialize(new
            {
                enabled = ChatLogService.IsEnabled
            }));
        }

        public static void Stop(HttpListenerContext context)
        {
            ChatLogService.Stop();
            Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new
            {
                enabled = ChatLogService.IsEnabled
            }));
        }

        public static void List(HttpListenerContext context)
        {
            var logs = ChatLogService.List();
            Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new
            {
                logs = logs
            }));
        }

        public static void Open(HttpListenerContext context)
        {
            // The name is null when the query value is missing. Checking it is left to
            // ChatLogService, and a false return answers 400.
            string requestedName = context.Request.QueryString["name"];

            if (!ChatLogService.OpenInNotepad(requestedName))
            {
                Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                {
                    error = "Invalid or missing log file"
                }));
                return;
            }

            Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new
            {
                success = true
            }));
        }

        public static void Delete(HttpListenerContext context)
        {
            string requestedName = context.Request.QueryString["name"];

            if (!ChatLogService.Delete(requestedName))
            {
                Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                {
                    error = "Invalid or missing log file"
                }));
                return;
            }

            Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new
            {
                success = true
            }));
        }

        public static void OpenFolder(HttpListenerContext context)
        {
            if (!ChatLogService.OpenFolder())
            {
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new
                {
                    error = "Failed to open logs folder"
                }));
                return;
            }

            Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new
            {
                success = true
            }));
        }

        /// <summary>
        /// The ValueKind check comes first because TryGetProperty throws on anything other than an
        /// object. A body such as [] or "x" therefore yields "" for every field.
        /// </summary>
        private static string GetString(JsonElement obj, string property)
        {
            if (obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
            return "";
        }
    }
}
