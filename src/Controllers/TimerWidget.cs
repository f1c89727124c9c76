/*
 * Serves a local HTTP API for up to eight stored timer and stopwatch widgets. The handlers list,
 * create, edit, delete, read and open them, all through one LiteDB collection. Initialize must run
 * first, because every widget URL is built from the port and token it stores. Each handler answers
 * through Server.SendAPIResponse, and errors come back as a JSON object with an "error" field.
 * Open shows the widget window on the UI thread, and StopRunningStopwatches folds running
 * stopwatch time into the saved totals.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using dorlenex.Models;
using dorlenex.Services;
using LiteDB;

namespace dorlenex.Controllers
{
    public class TimerWidget
    {
        /// <summary>
        /// Name of the LiteDB collection that every method reads from and writes to.
        /// </summary>
        private static string tableName = "timerwidgets";

        /// <summary>
        /// Create refuses new widgets once the collection already holds this many.
        /// </summary>
        private const int MaxWidgets = 8;
        /// <summary>
        /// Edit matches Type against these values exactly and with case, so "Timer" or a null Type
        /// is rejected.
        /// </summary>
        private static readonly string[] _allowedTypes = new string[] { "timer", "stopwatch" };
        /// <summary>
        /// Formats accepted when Type is "timer"; "dhms" and "dhms_colon" are valid only here.
        /// </summary>
        private static readonly string[] _countdownFormats = new string[] { "dhms", "hms", "ms", "dhms_colon" };
        /// <summary>
        /// Formats accepted when Type is "stopwatch"; "hms" and "ms" appear in both lists, while
        /// "hms_ms" is valid only here.
        /// </summary>
        private static readonly string[] _stopwatchFormats = new string[] { "hms", "ms", "hms_ms" };

        /// <summary>
        /// These stay 0 and null until Initialize runs, and GenerateWidgetURL checks for exactly
        /// those values.
        /// </summary>
        private static int _serverPort = 0;
        private static string _webWidgetToken = null;

        /// <summary>
        /// Checks both values before storing them, so a bad call leaves the earlier settings
        /// unchanged.
        /// </summary>
        public static void Initialize(int serverPort, string webWidgetToken)
        {
            if (serverPort <= 0)
                throw new ArgumentException("Server port must be greater than 0", nameof(serverPort));

            if (string.IsNullOrEmpty(webWidgetToken))
                throw new ArgumentException("Web widget token cannot be null or empty", nameof(webWidgetToken));

            _serverPort = serverPort;
            _webWidgetToken = webWidgetToken;
        }

        /// <summary>
        /// Builds the address a widget window loads, carrying the widget id and the token as the
        /// "at" query value.
        /// </summary>
        private static string GenerateWidgetURL(string widgetId)
        {
            // If Initialize has not run, the error is logged and an empty URL is returned rather
            // than an exception thrown.
            if (_serverPort == 0 || string.IsNullOrEmpty(_webWidgetToken))
            {
                LogService.Write("ERROR: TimerWidget not properly initialized");
                return string.Empty;
            }
            return $"http://localhost:{_serverPort}/timer.html?id={widgetId}&at={_webWidgetToken}";
        }

        public static void List(HttpListenerContext context, Database db)
        {
            // Returns every stored widget with its URL built again from the current port and
            // token, so an old URL saved in the document is never sent.
            var collection = db.instance.GetCollection<TimerWidgetModel>(tableName);
            var widgets = collection.FindAll();

            var outModels = new List<TimerWidgetModel>();
            foreach (var widget in widgets)
            {
                widget.URL = GenerateWidgetURL(widget.Id);
                outModels.Add(widget);
            }
            var json = JsonSerializer.Serialize(outModels, new JsonSerializerOptions { WriteIndented = false });
            Server.SendAPIResponse(context, 200, json);
        }

        public static void Create(HttpListenerContext context, Database db)
        {
            var collection = db.instance.GetCollection<TimerWidgetModel>(tableName);

            // The count is checked before the insert, so the ninth Create gets a 400 and nothing
            // is stored.
            if (collection.Count() >= MaxWidgets)
            {
                var errorJson = JsonSerializer.Serialize(new { error = $"Maximum number of timer widgets ({MaxWidgets}) reached" });
                Server.SendAPIResponse(context, 400, errorJson);
                return;
            }

            // A new GUID string becomes the document id, which is the key Get, Edit, Delete and
            // Open later look up.
            var id = Guid.NewGuid().ToString();
            // Each new widget starts as a stopped stopwatch with zero elapsed time and the "hms"
            // format, which is one of the valid stopwatch formats.
            var model = new TimerWidgetModel
            {
                Id = id,
                Name = "Таймер без имени",
                Type = "stopwatch",
                FontFamily = "Roboto",
                FontSize = 48,
                Color = "#ffffff",
                Format = "hms",
                TargetDate = "",
                IsRunning = false,
                StartedAt = 0,
                AccumulatedMs = 0,
                URL = GenerateWidgetURL(id)
            };

            collection.Insert(model);

            // The success body is empty, so a client must call List to learn the new id.
            Server.SendAPIResponse(context, 200, "");
        }

        /// <summary>
        /// Replaces a whole widget document with the JSON body after checking it field by field;
        /// the first failed check returns a 400 and stops.
        /// </summary>
        public static void Edit(HttpListenerContext context, Database db)
        {
            try
            {
                string requestBody;
                using (var reader = new System.IO.StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    requestBody = reader.ReadToEnd();
                }

                if (string.IsNullOrEmpty(requestBody))
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "Request body is required" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                TimerWidgetModel model;
                try
                {
                    // A body that fails to parse as JSON lands in the catch below. A body of the
                    // JSON literal null parses without error, gives a null model, and is caught by
                    // the next check.
                    model = JsonSerializer.Deserialize<TimerWidgetModel>(requestBody);
                }
                catch
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "Invalid JSON in request body" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                if (model == null)
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "Invalid timer widget data" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                if (string.IsNullOrEmpty(model.Id))
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "Id is required" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                if (string.IsNullOrEmpty(model.Name))
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "Name is required" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                if (Array.IndexOf(_allowedTypes, model.Type) < 0)
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "Type must be 'timer' or 'stopwatch'" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                // The format list depends on the type just checked. For example, Type "timer" with
                // Format "hms_ms" is rejected, while Type "stopwatch" with the same format passes.
                string[] formatList = (model.Type == "timer") ? _countdownFormats : _stopwatchFormats;
                if (Array.IndexOf(formatList, model.Format) < 0)
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "Invalid Format for the selected Type" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                // Both ends are inclusive, so a FontSize of 0 is accepted.
                if (model.FontSize < 0 || model.FontSize > 1024)
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "FontSize must be between 0 and 1024" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                // Null FontFamily, Color and TargetDate pass these length checks and are stored as
                // null.
                if (model.FontFamily != null && model.FontFamily.Length > 2056)
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "FontFamily cannot exceed 2056 characters" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                if (model.Color != null && model.Color.Length > 256)
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "Color cannot exceed 256 characters" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                if (model.TargetDate != null && model.TargetDate.Length > 64)
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "TargetDate cannot exceed 64 characters" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                var collection = db.instance.GetCollection<TimerWidgetModel>(tableName);
                // The stored record is used only to confirm the id exists. It is not merged, so
                // any field left out of the body is saved with the model's default value.
                var existingModel = collection.FindById(model.Id);

                if (existingModel == null)
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "Timer widget not found" });
                    Server.SendAPIResponse(context, 404, errorJson);
                    return;
                }

                // The URL is rebuilt on the server, so a URL sent in the body is never stored.
                model.URL = GenerateWidgetURL(model.Id);

                collection.Update(model);

                Server.SendAPIResponse(context, 200, "");
            }
            catch (Exception ex)
            {
                LogService.Write($"TimerWidget Edit error: {ex.Message}");
                var errorJson = JsonSerializer.Serialize(new { error = "Internal server error" });
                Server.SendAPIResponse(context, 500, errorJson);
            }
        }

        /// <summary>
        /// Takes the id from the query string and looks the widget up first, so an unknown id gets
        /// a 404 instead of a silent no-op.
        /// </summary>
        public static void Delete(HttpListenerContext context, Database db)
        {
            try
            {
                var id = context.Request.QueryString["id"];

                if (string.IsNullOrEmpty(id))
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "Widget id is required in query string" });
                    Server.SendAPIResponse(context, 400, errorJson);
                    return;
                }

                var collection = db.instance.GetCollection<TimerWidgetModel>(tableName);
                var widget = collection.FindById(id);

                if (widget == null)
                {
                    var errorJson = JsonSerializer.Serialize(new { error = "Timer widget not found" });
                    Server.SendAPIResponse(context, 404, errorJson);
                    return;
                }

                collection.Delete(id);

                Server.SendAPIResponse(context, 200, "");
            }
            catch (Exception ex)
            {
                LogService.Write($"TimerWidget Delete error: {ex.Message}");
                var errorJson = JsonSerializer.Serialize(new { error = "Internal server error" });
                Server.SendAPIResponse(context, 500, errorJson);
            }
        }

        /// <summary>
        /// Sends the stored document as it is, including its saved URL; unlike List and Open, it
        /// does not build the URL again.
        /// </summary>
        public static void Get(HttpListenerContext context, Database db)
        {
            var collection = db.instance.GetCollection<TimerWidgetModel>(tableName);

            var id = context.Request.QueryString["id"];

            if (string.IsNullOrEmpty(id))
            {
                var errorJson = JsonSerializer.Serialize(new { error = "Widget id is required in query string" });
                Server.SendAPIResponse(context, 400, errorJson);
                return;
            }

            var model = collection.FindById(id);

            if (model == null)
            {
                var errorJson = JsonSerializer.Serialize(new { error = "Timer widget not found" });
                Server.SendAPIResponse(context, 404, errorJson);
                return;
            }

            var json = JsonSerializer.Serialize(model);
            Server.SendAPIResponse(context, 200, json);
        }

        /// <summary>
        /// Opens a desktop window that shows the widget's page, after the same id and lookup checks
        /// as Get.
        /// </summary>
        public static void Open(HttpListenerContext context, Database db)
        {
            var id = context.Request.QueryString["id"];

            if (string.IsNullOrEmpty(id))
            {
                var errorJson = JsonSerializer.Serialize(new { error = "Widget id is required in query string" });
                Server.SendAPIResponse(context, 400, errorJson);
                return;
            }

            var collection = db.instance.GetCollection<TimerWidgetModel>(tableName);
            var widget = collection.FindById(id);

            if (widget == null)
            {
                var errorJson = JsonSerializer.Serialize(new { error = "Timer widget not found" });
                Server.SendAPIResponse(context, 404, errorJson);
                return;
            }

            widget.URL = GenerateWidgetURL(widget.Id);

            try
            {
                // BeginInvoke runs the lambda on the thread that owns MainForm, where the window
                // can be created. It returns without waiting, so the response below is sent before
                // the window appears.
                Program.MainForm.BeginInvoke(new Action(() =>
                {
                    var widgetForm = new Widget(widget.URL, db, widget.Id);
                    widgetForm.Show();
                    widgetForm.Focus();
                    widgetForm.Activate();
                }));
            }
            catch (Exception ex)
            {
                // Only errors thrown while posting the lambda are logged here. Errors inside the
                // window code are not caught here, and success is reported either way.
                LogService.Write($"TimerWidget Open error: {ex.Message}");
            }

            var success = JsonSerializer.Serialize(new { success = true });
            Server.SendAPIResponse(context, 200, success);
        }

        /// <summary>
        /// Stops every running stopwatch and adds its elapsed time to AccumulatedMs; countdown
        /// timers are left as they are.
        /// </summary>
        public static void StopRunningStopwatches(Database db)
        {
            try
            {
                var collection = db.instance.GetCollection<TimerWidgetModel>(tableName);
                // One timestamp is taken for all widgets, so every stopwatch stopped in this call
                // ends at the same instant.
                long nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // All documents are copied into a list first, so the updates run after the read
                // has finished rather than while it is in progress.
                var all = new List<TimerWidgetModel>(collection.FindAll());
                foreach (var w in all)
                {
                    if (w.Type == "stopwatch" && w.IsRunning)
                    {
                        // StartedAt and the current time are both in Unix milliseconds. For
                        // example, StartedAt 1,000, now 6,000 and a saved 2,000 give AccumulatedMs
                        // 7,000.
                        w.AccumulatedMs += nowMs - w.StartedAt;
                        w.IsRunning = false;
                        collection.Update(w);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is only logged, so a stopwatch already updated before the error keeps
                // its new values.
                LogService.Write($"TimerWidget StopRunningStopwatches error: {ex.Message}");
            }
        }
    }
}
