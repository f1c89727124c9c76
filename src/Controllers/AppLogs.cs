/*
 * Returns the entries from LogService.Read, wrapped in a JSON object under a logs property, always
 * with HTTP status 200.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Net;
using System.Net.WebSockets;

namespace dorlenex.Controllers
{
    public class AppLogs
    {
        public static void List(HttpListenerContext context)
        {
            var list = Services.LogService.Read();
            string response = JsonSerializer.Serialize(new{
                logs = list
            });
            Server.SendAPIResponse(context, 200, response);
        }
    }
}
