/*
 * Serves and stores the app's local preferences through static HTTP handlers backed by a LiteDB
 * database: saved window geometry for each widget, a Twitch WebSocket proxy toggle and a
 * minimize-to-tray toggle. It also reports the app version, creates a desktop shortcut and clears
 * stored auth tokens. Each handler reads its input from the request, works on one collection
 * through db.instance, and answers with Server.SendAPIResponse or SendTextResponse; most turn an
 * exception into a logged 500. The two toggles are each stored as a one-document collection that
 * is cleared and rewritten on every save, and readers take the first document or fall back to
 * false. The minimize-to-tray choice is also kept in the static MinimizeToTrayEnabled field, which
 * LoadMinimizeToTraySetting fills from the database and SetMinimizeToTray updates after a save.
 */
using LiteDB;
using dorlenex.Models;
using dorlenex.Services;
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace dorlenex.Controllers
{
    public class Settings
    {
        /// <summary>
        /// Collection names in the LiteDB file; the proxy toggle is stored in the collection named
        /// by UserSettingsCollection. Changing any of these strings points reads at a new, empty
        /// collection, so values saved earlier would read as the defaults.
        /// </summary>
        private const string UserSettingsCollection = "twitchproxychoice";
        private const string WidgetWindowStateCollection = "widgetwindowstate";
        private const string MinimizeToTrayCollection = "minimizetotraychoice";

        /// <summary>
        /// Cached minimize-to-tray choice that can be read without a database call; volatile so a
        /// write from a request thread is seen by other threads. It holds false until
        /// LoadMinimizeToTraySetting or SetMinimizeToTray assigns it.
        /// </summary>
        public static volatile bool MinimizeToTrayEnabled = false;

        /// <summary>
        /// Returns null for a null or empty id, for an id with no saved state, and when the lookup
        /// throws, so callers can treat null as "no saved geometry".
        /// </summary>
        public static WidgetWindowStateModel GetWidgetWindowState(Database db, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            try
            {
                var col = db.instance.GetCollection<WidgetWindowStateModel>(WidgetWindowStateCollection);
                return col.FindById(id);
            }
            catch { return null; }
        }

        /// <summary>
        /// Upsert is keyed on id: the first save for an id inserts, later saves replace the whole
        /// record, so each id has at most one stored state. Null or empty ids are ignored, and
        /// failures are only logged and never reach the caller.
        /// </summary>
        public static void SaveWidgetWindowState(Database db, string id, int x, int y, int w, int h, double opacity, bool clickThrough)
        {
            if (string.IsNullOrEmpty(id)) return;
            try
            {
                var col = db.instance.GetCollection<WidgetWindowStateModel>(WidgetWindowStateCollection);
                col.Upsert(new WidgetWindowStateModel { Id = id, X = x, Y = y, Width = w, Height = h, Opacity = opacity, ClickThrough = clickThrough });
            }
            catch (Exception e)
            {
                LogService.Write("SaveWidgetWindowState error: " + e.Message);
            }
        }

        public static void ResetWidgetWindowStates(HttpListenerContext context, Database db)
        {
            try
            {
                var col = db.instance.GetCollection<WidgetWindowStateModel>(WidgetWindowStateCollection);
                // Removes every saved widget state at once; GetWidgetWindowState then returns null
                // for each id until that widget is saved again.
                col.DeleteAll();
                Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new { success = true }));
            }
            catch (Exception e)
            {
                LogService.Write("ResetWidgetWindowStates error: " + e.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Failed to reset widget settings" }));
            }
        }

        public static bool IsTwitchProxyDisabled(Database db)
        {
            try
            {
                // Reads only the first document; SetUserSettings keeps the collection at one. An
                // empty collection and a read error both give false, which leaves the proxy
                // enabled.
                TwitchProxyChoiceModel settings = db.instance.GetCollection<TwitchProxyChoiceModel>(UserSettingsCollection).FindAll().FirstOrDefault();
                return settings?.DisableTwitchWSProxy ?? false;
            }
            catch
            {
                return false;
            }
        }

        public static void GetUserSettings(HttpListenerContext context, Database db)
        {
            try
            {
                // IsTwitchProxyDisabled handles its own errors, so this catch covers only
                // serialization or sending failures.
                bool disableTwitchProxy = IsTwitchProxyDisabled(db);
                Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new { disableTwitchWSProxy = disableTwitchProxy }));
            }
            catch (Exception e)
            {
                LogService.Write("GetUserSettings error: " + e.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Failed to read user settings" }));
            }
        }

        /// <summary>
        /// Expects a JSON body such as {"disableTwitchWSProxy": true}. An empty body, malformed
        /// JSON, a missing property or a non-boolean value each get a 400 before anything is
        /// written.
        /// </summary>
        public static void SetUserSettings(HttpListenerContext context, Database db)
        {
            try
            {
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                // An empty body reads as "" and is rejected here; a whitespace-only body passes
                // this check but fails in Deserialize and gets the invalid-JSON 400.
                if (string.IsNullOrEmpty(body))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "Request body is required" }));
                    return;
                }

                JsonElement json;
                try
                {
                    // The inner catch turns a parse failure into a 400 instead of letting the
                    // outer catch report it as a 500.
                    json = JsonSerializer.Deserialize<JsonElement>(body);
                }
                catch
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "Invalid JSON in request body" }));
                    return;
                }

                // Only JSON true or false is accepted, so "true" as a string or 1 is rejected. A
                // body that parses but is not an object, such as [1], makes TryGetProperty throw
                // and ends in the outer catch as a 500.
                if (!json.TryGetProperty("disableTwitchWSProxy", out JsonElement proxyElement) || (proxyElement.ValueKind != JsonValueKind.True && proxyElement.ValueKind != JsonValueKind.False))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "disableTwitchWSProxy (boolean) is required" }));
                    return;
                }

                bool disableTwitchProxy = proxyElement.GetBoolean();

                ILiteCollection<TwitchProxyChoiceModel> settingsCollection = db.instance.GetCollection<TwitchProxyChoiceModel>(UserSettingsCollection);
                // Delete-then-insert leaves exactly one document, so the FirstOrDefault in
                // IsTwitchProxyDisabled reads this value.
                settingsCollection.DeleteAll();
                settingsCollection.Insert(new TwitchProxyChoiceModel { DisableTwitchWSProxy = disableTwitchProxy });

                Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new { success = true, disableTwitchWSProxy = disableTwitchProxy }));
            }
            catch (Exception e)
            {
                LogService.Write("SetUserSettings error: " + e.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Failed to save user settings" }));
            }
        }

        public static bool IsMinimizeToTrayEnabled(Database db)
        {
            try
            {
                // Same single-document read as the proxy toggle: no document or a read error both
                // give false.
                MinimizeToTrayChoiceModel setting = db.instance.GetCollection<MinimizeToTrayChoiceModel>(MinimizeToTrayCollection).FindAll().FirstOrDefault();
                return setting?.MinimizeToTray ?? false;
            }
            catch { return false; }
        }

        public static void LoadMinimizeToTraySetting(Database db)
        {
            // Until this runs, MinimizeToTrayEnabled keeps its initializer value false whatever
            // the database holds.
            MinimizeToTrayEnabled = IsMinimizeToTrayEnabled(db);
        }

        public static void GetMinimizeToTray(HttpListenerContext context, Database db)
        {
            try
            {
                // Reads the database rather than the cached field, so the response shows the
                // stored value.
                bool enabled = IsMinimizeToTrayEnabled(db);
                Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new { minimizeToTray = enabled }));
            }
            catch (Exception e)
            {
                LogService.Write("GetMinimizeToTray error: " + e.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Failed to read minimize to tray setting" }));
            }
        }

        /// <summary>
        /// Same validation as SetUserSettings, for a body such as {"minimizeToTray": false}; each
        /// bad input gets a 400 before any write.
        /// </summary>
        public static void SetMinimizeToTray(HttpListenerContext context, Database db)
        {
            try
            {
                string body;
                using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                if (string.IsNullOrEmpty(body))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "Request body is required" }));
                    return;
                }

                JsonElement json;
                try
                {
                    json = JsonSerializer.Deserialize<JsonElement>(body);
                }
                catch
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "Invalid JSON in request body" }));
                    return;
                }

                if (!json.TryGetProperty("minimizeToTray", out JsonElement element) || (element.ValueKind != JsonValueKind.True && element.ValueKind != JsonValueKind.False))
                {
                    Server.SendAPIResponse(context, 400, JsonSerializer.Serialize(new { error = "minimizeToTray (boolean) is required" }));
                    return;
                }

                bool enabled = element.GetBoolean();

                ILiteCollection<MinimizeToTrayChoiceModel> col = db.instance.GetCollection<MinimizeToTrayChoiceModel>(MinimizeToTrayCollection);
                col.DeleteAll();
                col.Insert(new MinimizeToTrayChoiceModel { MinimizeToTray = enabled });
                // The cache is updated only after the insert succeeds; if the write throws, the
                // field keeps its old value and the client gets a 500.
                MinimizeToTrayEnabled = enabled;

                Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new { success = true, minimizeToTray = enabled }));
            }
            catch (Exception e)
            {
                LogService.Write("SetMinimizeToTray error: " + e.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Failed to save minimize to tray setting" }));
            }
        }

        public static void GetAppVersion(HttpListenerContext context)
        {
            // Falls back to "0.0.0" when the assembly has no informational version attribute; the
            // version is sent as plain text, not JSON.
            string version = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";
            Server.SendTextResponse(context, 200, version);
        }

        public static void CreateDesktopShortcut(HttpListenerContext context)
        {
            try
            {
                string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "dorlenex.lnk");

                // An existing dorlenex.lnk on the desktop is left as it is and the call still
                // reports success, so the call can be repeated.
                if (!File.Exists(shortcutPath))
                {
                    string exePath = Process.GetCurrentProcess().MainModule.FileName;
                    // WScript.Shell is a COM object reached through late-bound reflection calls,
                    // which needs Windows. If the ProgID is not registered, GetTypeFromProgID
                    // returns null, CreateInstance throws, and the outer catch sends a 500.
                    Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                    object shell = Activator.CreateInstance(shellType);
                    object shortcut = null;

                    try
                    {
                        shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { shortcutPath });
                        Type shortcutType = shortcut.GetType();
                        shortcutType.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { exePath });
                        shortcutType.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] { Path.GetDirectoryName(exePath) });
                        // The ",0" suffix picks the first icon resource in the executable.
                        shortcutType.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { exePath + ",0" });
                        shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
                    }
                    finally
                    {
                        // Both COM objects are released in finally, so they are freed even when a
                        // property set or Save throws; shortcut is still null if CreateShortcut
                        // itself failed.
                        if (shortcut != null) Marshal.ReleaseComObject(shortcut);
                        Marshal.ReleaseComObject(shell);
                    }
                }

                Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new { success = true }));
            }
            catch (Exception e)
            {
                LogService.Write("CreateDesktopShortcut error: " + e.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Failed to create desktop shortcut" }));
            }
        }

        public static void FlushUserAuth(HttpListenerContext context, Database db)
        {
            try
            {
                // Deletes every document in the appauthtoken collection; the settings collections
                // above are not touched.
                db.instance.GetCollection<AppAuthTokenModel>("appauthtoken").DeleteAll();
                Server.SendAPIResponse(context, 200, JsonSerializer.Serialize(new { success = true }));
            }
            catch (Exception e)
            {
                LogService.Write("FlushUserData error: " + e.Message);
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Failed to flush user data" }));
            }
        }
    }
}
