/*
 * Handles local HTTP requests for chat widget settings stored in the LiteDB "chatwidgets"
 * collection: list, create, edit, delete, get and open in a window. Initialize must run first.
 * Until it does, GenerateWidgetURL logs an error and returns an empty string, so every URL built
 * here is empty. List, Create, Edit and Open rebuild the URL from the widget id, while Get returns
 * the URL as stored. Create runs one call at a time under a semaphore so the MaxWidgets limit
 * holds, and it enables each chat source only if that service is connected at that moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net;
using System.Net.WebSockets;
using System.Linq;
using System.Threading;
using LiteDB;
using dorlenex.Models;
using Microsoft.Extensions.Configuration;

namespace dorlenex.Controllers
{
    public class ChatWidget
    {
        private static string tableName = "chatwidgets";
        private const int MaxWidgets = 8; // Максимальное количество виджетов
        /// <summary>
        /// A value of 0 means Initialize has not run; GenerateWidgetURL checks this.
        /// </summary>
        private static int _serverPort = 0;
        /// <summary>
        /// This value goes into every widget URL as the at query value.
        /// </summary>
        private static string _webWidgetToken = null;
        // Одно создание за раз: иначе два запроса проходят проверку MaxWidgets до вставки
        private static readonly SemaphoreSlim createLock = new SemaphoreSlim(1, 1);

        // Метод для инициализации статических параметров
        public static void Initialize(int serverPort, string webWidgetToken)
        {
            // Both checks run before either field is assigned, so a rejected call leaves the
            // earlier values in place. A later valid call replaces them.
            if (serverPort <= 0)
            {
                throw new ArgumentException("Server port must be greater than 0", nameof(serverPort));
            }
            if (string.IsNullOrEmpty(webWidgetToken))
            {
                throw new ArgumentException("Web widget token cannot be null or empty", nameof(webWidgetToken));
            }
            
            _serverPort = serverPort;
            _webWidgetToken = webWidgetToken;
        }

        private static string GenerateWidgetURL(string widgetId)
        {
            if (_serverPort == 0 || string.IsNullOrEmpty(_webWidgetToken))
            {
                Services.LogService.Write("ERROR: ChatWidget not properly initialized");
                return string.Empty;
            }
            
            return $"http://localhost:{_serverPort}/chat.html?id={widgetId}&at={_webWidgetToken}";
        }

        public static void List(HttpListenerContext context, Database db)
        {
            var chatWidgetCol = db.instance.GetCollection<ChatWidgetModel>(tableName, BsonAutoId.ObjectId);
            var widgets = chatWidgetCol.FindAll();
            
            // Генерируем URL для каждого виджета
            var widgetsWithURL = new List<ChatWidgetModel>();
            foreach (var widget in widgets)
            {
                // The URL is rebuilt for the response only and is not saved, so the listed URLs
                // always use the current port and token.
                widget.URL = GenerateWidgetURL(widget.Id);
                widgetsWithURL.Add(widget);
            }
            
            string response = JsonSerializer.Serialize(widgetsWithURL, new JsonSerializerOptions { WriteIndented = false });
            Server.SendAPIResponse(context, 200, response);
        }

        /// <summary>
        /// Success returns an empty body, so the new widget's id is not returned; a caller learns
        /// it through List.
        /// </summary>
        public static async void Create(HttpListenerContext context, Database db)
        {
            // The lock is held across the awaited connection checks, so the count and the insert
            // cannot interleave with another Create call. Edit and Delete do not take this lock.
            await createLock.WaitAsync();
            try
            {
                var chatWidgetCol = db.instance.GetCollection<ChatWidgetModel>(tableName, BsonAutoId.ObjectId);
                var currentCount = chatWidgetCol.Count();
            
                // Because the check is >=, with 8 widgets stored the next Create gets 400 and
                // nothing is inserted.
                if (currentCount >= MaxWidgets)
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = $"Maximum number of chat widgets ({MaxWidgets}) reached"
                    }));
                    return;
                }
            
                // This Guid string becomes the widget's Id, and FindById, Update and Delete later
                // look the widget up by it.
                string randomId = Guid.NewGuid().ToString();

                // Проверяем подключения к чатам
                bool isTwitchConnected = false;
                bool isVKVideoConnected = false;
                bool isKickConnected = false;
                bool isYouTubeConnected = false;

                // The checks run in order, and one exception skips the rest. For example, if the
                // Kick check throws, Twitch and VK Video keep their results, Kick and YouTube stay
                // false, and the widget is still created.
                try
                {
                    isTwitchConnected = await Services.TwitchChatService.IsConnectedAsync(db);
                    isVKVideoConnected = await Services.VKLiveChatService.IsConnectedAsync(db);
                    isKickConnected = await Services.KickChatService.IsConnectedAsync(db);
                    isYouTubeConnected = await Services.YouTubeChatService.IsConnectedAsync(db);
                }
                catch (Exception ex)
                {
                    Services.LogService.Write($"Connections check error: {ex.Message}");
                }

                // A new widget shows a source only if that source was connected at creation;
                // everything else gets fixed defaults.
                var newWidget = new ChatWidgetModel
                {
                    Id = randomId,
                    Name = "Чат без имени",
                    Twitch = isTwitchConnected,
                    VkVideo = isVKVideoConnected,
                    YouTube = isYouTubeConnected,
                    Kick = isKickConnected,
                    Skin = "default",
                    ShowServices = true,
                    ShowSystemMessages = true,
                    ShowTime = false,
                    ShowBadges = true,
                    ThirdpartyEmotes = true,
                    ShowThirdpartyEmotesVKVideo = true,
                    HighlightsList = "",
                    Blacklist = "",
                    FontFamily = "Roboto",
                    FontSize = 14,
                    MessageGapSize = 4,
                    CustomCSS = "/* Your custom CSS */\n",
                    URL = GenerateWidgetURL(randomId)
                };

                chatWidgetCol.Insert(newWidget);

                Server.SendAPIResponse(context, 200, "");
            }
            catch (Exception ex)
            {
                Services.LogService.Write($"ChatWidget Create error: {ex.Message}");
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new
                {
                    error = "Internal server error"
                }));
            }
            finally
            {
                // The release is in finally, so the semaphore is freed even on the early return at
                // the widget limit and on errors.
                createLock.Release();
            }
        }

        /// <summary>
        /// The client's JSON replaces the whole stored document, so any property it leaves out
        /// takes the model's default value. Checks run in order, and the first one that fails
        /// answers 400.
        /// </summary>
        public static void Edit(HttpListenerContext context, Database db)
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

                ChatWidgetModel updatedWidget;
                try
                {
                    // With default options, System.Text.Json matches property names
                    // case-sensitively. The body therefore needs the same names List produces,
                    // such as "FontSize", or those values fall back to defaults.
                    updatedWidget = JsonSerializer.Deserialize<ChatWidgetModel>(requestBody);
                }
                catch
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "Invalid JSON in request body"
                    }));
                    return;
                }

                // A body that is the JSON literal null deserializes to null and is rejected here.
                if (updatedWidget == null)
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "Invalid chat widget data"
                    }));
                    return;
                }

                if (string.IsNullOrEmpty(updatedWidget.Id))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "Id is required"
                    }));
                    return;
                }

                if (string.IsNullOrEmpty(updatedWidget.Name))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "Name is required"
                    }));
                    return;
                }

                // The bounds are inclusive: 0 and 1024 pass, while -1 and 1025 are rejected. Null
                // strings skip the length checks below.
                if (updatedWidget.FontSize < 0 || updatedWidget.FontSize > 1024)
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "FontSize must be between 0 and 1024"
                    }));
                    return;
                }

                if (updatedWidget.MessageGapSize < 0 || updatedWidget.MessageGapSize > 1024)
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "MessageGapSize must be between 0 and 1024"
                    }));
                    return;
                }

                if (updatedWidget.HighlightsList != null && updatedWidget.HighlightsList.Length > 16384)
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "HighlightsList cannot exceed 16384 characters"
                    }));
                    return;
                }

                if (updatedWidget.Blacklist != null && updatedWidget.Blacklist.Length > 16384)
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "Blacklist cannot exceed 16384 characters"
                    }));
                    return;
                }

                // FontFamily and Skin are limited to 2056 characters, while the two lists and
                // CustomCSS allow 16384.
                if (updatedWidget.FontFamily != null && updatedWidget.FontFamily.Length > 2056)
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "FontFamily cannot exceed 2056 characters"
                    }));
                    return;
                }

                if (updatedWidget.CustomCSS != null && updatedWidget.CustomCSS.Length > 16384)
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "CustomCSS cannot exceed 16384 characters"
                    }));
                    return;
                }

                if (updatedWidget.Skin != null && updatedWidget.Skin.Length > 2056)
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "Skin cannot exceed 2056 characters"
                    }));
                    return;
                }

                var chatWidgetCol = db.instance.GetCollection<ChatWidgetModel>(tableName, BsonAutoId.ObjectId);

                // This lookup lets an unknown id answer 404. Without it, the Update below would
                // not insert anything and the call would still answer 200.
                var existing = chatWidgetCol.FindById(updatedWidget.Id);
                if (existing == null)
                {
                    Server.SendAPIResponse(context, 404, JsonSerializer.Serialize(new
                    {
                        error = "Chat widget not found"
                    }));
                    return;
                }

                // Ensure URL is not modified by client
                updatedWidget.URL = GenerateWidgetURL(updatedWidget.Id);
                
                chatWidgetCol.Update(updatedWidget);

                Server.SendAPIResponse(context, 200, "");
            }
            catch (Exception ex)
            {
                Services.LogService.Write($"ChatWidget Edit error: {ex.Message}");
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new
                {
                    error = "Internal server error"
                }));
            }
        }

        public static void Delete(HttpListenerContext context, Database db)
        {
            try
            {
                // The widget id comes from the id query value, not from a body.
                string widgetId = context.Request.QueryString["id"];
                
                if (string.IsNullOrEmpty(widgetId))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                    {
                        error = "Widget id is required in query string"
                    }));
                    return;
                }

                var chatWidgetCol = db.instance.GetCollection<ChatWidgetModel>(tableName, BsonAutoId.ObjectId);

                var existing = chatWidgetCol.FindById(widgetId);
                if (existing == null)
                {
                    Server.SendAPIResponse(context, 404, JsonSerializer.Serialize(new
                    {
                        error = "Chat widget not found"
                    }));
                    return;
                }

                chatWidgetCol.Delete(widgetId);

                Server.SendAPIResponse(context, 200, "");
            }
            catch (Exception ex)
            {
                Services.LogService.Write($"ChatWidget Delete error: {ex.Message}");
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new
                {
                    error = "Internal server error"
                }));
            }
        }

        /// <summary>
        /// Unlike List and Open, Get returns the URL saved at Create or Edit, which reflects the
        /// port and token current at that time. This method has no try/catch, so exceptions reach
        /// its caller.
        /// </summary>
        public static void Get(HttpListenerContext context, Database db)
        {
            var chatWidgetCol = db.instance.GetCollection<ChatWidgetModel>(tableName, BsonAutoId.ObjectId);

            string widgetId = context.Request.QueryString["id"];
            
            if (string.IsNullOrEmpty(widgetId))
            {
                Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                {
                    error = "Widget id is required in query string"
                }));
                return;
            }

            var widget = chatWidgetCol.FindById(widgetId);
            if (widget == null)
            {
                Server.SendAPIResponse(context, 404, JsonSerializer.Serialize(new
                {
                    error = "Chat widget not found"
                }));
                return;
            }

            // The widget is turned into a JsonObject so that LogMessages can be added. LogMessages
            // is not a model property and reflects ChatLogService.IsEnabled at the time of the
            // call.
            var widgetJson = JsonSerializer.SerializeToNode(widget).AsObject();
            widgetJson["LogMessages"] = Services.ChatLogService.IsEnabled;
            Server.SendAPIResponse(context, 200, widgetJson.ToJsonString());
        }

        public static void GetConnectedServices(HttpListenerContext context, Database db)
        {
            // The four checks block one after another. Unlike in Create, nothing here catches a
            // failing check.
            bool twitchConnected = Services.TwitchChatService.IsConnectedAsync(db).GetAwaiter().GetResult();
            bool vkvideoConnected = Services.VKLiveChatService.IsConnectedAsync(db).GetAwaiter().GetResult();
            bool kickConnected = Services.KickChatService.IsConnectedAsync(db).GetAwaiter().GetResult();
            bool youtubeConnected = Services.YouTubeChatService.IsConnectedAsync(db).GetAwaiter().GetResult();

            var connections = new {
                twitch = twitchConnected,
                vkvideo = vkvideoConnected,
                kick = kickConnected,
                youtube = youtubeConnected
            };

            Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(connections));
        }

        public static void Open(HttpListenerContext context, Database db)
        {
            var chatWidgetCol = db.instance.GetCollection<ChatWidgetModel>(tableName, BsonAutoId.ObjectId);

            string widgetId = context.Request.QueryString["id"];
            
            if (string.IsNullOrEmpty(widgetId))
            {
                Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new
                {
                    error = "Widget id is required in query string"
                }));
                return;
            }

            var widget = chatWidgetCol.FindById(widgetId);
            if (widget == null)
            {
                Server.SendAPIResponse(context, 404, JsonSerializer.Serialize(new
                {
                    error = "Chat widget not found"
                }));
                return;
            }

            // The URL is rebuilt before the window is created, so the window loads the address for
            // the current port and token.
            widget.URL = GenerateWidgetURL(widget.Id);

            try
            {
                // BeginInvoke queues the window creation onto the thread that owns MainForm and
                // returns at once. The catch therefore covers only a failure to queue the work,
                // not errors in the Widget constructor or in Show.
                Program.MainForm.BeginInvoke(new Action(() =>
                {
                    var widgetForm = new dorlenex.Widget(widget.URL, db, widget.Id);
                    widgetForm.Show();
                    widgetForm.Focus();
                    widgetForm.Activate();
                }));
            }
            catch (Exception ex)
            {
                Services.LogService.Write($"ChatWidget Open error: {ex.Message}");
            }

            // success=true is sent whether queuing succeeded or was caught above.
            Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new
            {
                success = true
            }));
        }
    }
}
