/*
 * Reports and manages the app's backend login token, which is kept as a single row in a LiteDB
 * collection, and answers local HTTP requests about it. GetAuthStatus checks that the collection
 * holds exactly one row with a non-null token, then calls the backend "/app" endpoint and reports
 * authenticated true or false. When the backend rejects the token or the row is broken, it clears
 * the collection. AcceptToken receives a temporary token from the query string, exchanges it at
 * "/app/exchange" for a permanent one, and replaces the collection's contents with it.
 * OpenAuthPage and OpenDashboardPage share OpenBrowser to open backend dashboard pages in the
 * system browser.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Net;
using System.Net.Http;
using System.Linq;
using LiteDB;
using dorlenex.Models;
using dorlenex.Services;

namespace dorlenex.Controllers
{
    public class AppAuth
    {
        /// <summary>
        /// GetAuthStatus and AcceptToken both use this collection name, so the token saved by the
        /// exchange is the one the status check later verifies.
        /// </summary>
        private static string tableName = "appauthtoken";
        /// <summary>
        /// This is process-wide, so "Auth done." is logged on the first successful check only and
        /// not on later ones.
        /// </summary>
        private static bool _authLogWritten = false;

        /// <summary>
        /// The answer is always HTTP 200 with an authenticated flag, except for outer failures,
        /// which get 500. connectionError=true marks a timeout or network failure, and the stored
        /// token is kept in that case. Duplicate rows, a null token, a backend status-code error or
        /// any other exception clear the collection, so a new AcceptToken flow is needed.
        /// </summary>
        public static async void GetAuthStatus(HttpListenerContext context, Database db) 
        {
            try
            {
                var authtoken = db.instance.GetCollection<AppAuthTokenModel>(tableName, BsonAutoId.ObjectId);
                var authtokenCount = authtoken.Count();

                // With no stored token the caller is not authenticated, and there is nothing to
                // clean up.
                if (authtokenCount == 0) {
                    Server.SendAPIResponse(context, 200,
                        JsonSerializer.Serialize(new{
                            authenticated = false,
                        })
                    );
                    return;
                }

                // Two or more rows count as inconsistent, so all of them are removed instead of
                // picking one.
                if (authtokenCount > 1) {
                    authtoken.DeleteAll();
                    Server.SendAPIResponse(context, 200,
                        JsonSerializer.Serialize(new{
                            authenticated = false,
                        })
                    );
                    return;
                }

                var token = authtoken.FindOne(Query.All());

                // A row without a Token value cannot be checked. It is removed so the next call
                // sees an empty collection.
                if (token == null || token.Token == null) {
                    authtoken.DeleteAll();
                    Server.SendAPIResponse(context, 200,
                        JsonSerializer.Serialize(new{
                            authenticated = false,
                        })
                    );
                    return;
                }

                try
                {
                    // The response body is discarded. Only whether the request completes or which
                    // exception it throws decides the answer.
                    await BackendService.RequestAsync("/app", db, null);
                    Server.SendAPIResponse(context, 200,
                        JsonSerializer.Serialize(new{
                            authenticated = true,
                        })
                    );
                
                    // The flag is set after the first success, so repeated status checks do not
                    // fill the log with the same line.
                    if (!_authLogWritten)
                    {
                        LogService.Write("Auth done.");
                        _authLogWritten = true;
                    }
                }
                catch (TimeoutException ex)
                {
                    // A timeout does not clear the token, because it says nothing about whether
                    // the token is valid.
                    LogService.Write("Auth failed: Server connection timeout - " + ex.Message);
                    Server.SendAPIResponse(context, 200,
                        JsonSerializer.Serialize(new{
                            authenticated = false,
                            connectionError = true,
                        })
                    );
                    return;
                }
                catch (HttpRequestException ex)
                {
                    LogService.Write("Auth failed: HttpRequestException - " + ex.Message);
                
                    // The message text decides the case. For example, "Response status code does
                    // not indicate success: 401" contains "status code", so the token is treated
                    // as rejected and deleted. Other messages count as network errors and keep the
                    // token.
                    if (ex.Message.Contains("status code"))
                    {
                        LogService.Write("Status code error detected when authenticating - likely invalid token. Cleaning up.");
                        authtoken.DeleteAll();
                    
                        Server.SendAPIResponse(context, 200,
                            JsonSerializer.Serialize(new{
                                authenticated = false,
                            })
                        );
                    }
                    else
                    {
                        LogService.Write("Network error detected when authenticating - server not available");
                        Server.SendAPIResponse(context, 200,
                            JsonSerializer.Serialize(new{
                                authenticated = false,
                                connectionError = true,
                            })
                        );
                    }
                
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure clears the token, just as a rejection does.
                    LogService.Write("Auth failed: " + ex.GetType().Name + " - " + ex.Message);
                    authtoken.DeleteAll();
                    Server.SendAPIResponse(context, 200,
                        JsonSerializer.Serialize(new{
                            authenticated = false,
                        })
                    );
                    return;
                }
            }
            catch (Exception ex)
            {
                LogService.Write("Auth status error: " + ex.Message);
                // This catches failures outside the backend call, such as database errors, and
                // answers 500.
                Server.SendAPIResponse(context, 500, JsonSerializer.Serialize(new { error = "Internal server error" }));
            }
        }

        /// <summary>
        /// First it tries Process.Start with the bare URL. If that throws, for example on a runtime
        /// where UseShellExecute defaults to false, it retries with UseShellExecute=true so the
        /// shell opens the URL. If both attempts fail it throws a plain Exception, which both
        /// page-opening handlers catch.
        /// </summary>
        public static void OpenBrowser(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(url);
            }
            catch
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch
                {
                    throw new Exception("Failed to open browser");
                }
            }
        }

        public static void OpenAuthPage(HttpListenerContext context, int serverPort)
        {
            // The local server port is passed as the rp query value; for example, port 8080 gives
            // backendURL + "/dashboard/?rp=8080".
            string url = Server.backendURL + "/dashboard/?rp=" + serverPort.ToString();
            
            try
            {
                OpenBrowser(url);
            }
            catch
            {
                // If no browser can be opened, the response body is the plain-text URL with status
                // 500.
                Server.SendTextResponse(context, 500, url);
                return;
            }

            Server.SendAPIResponse(context, 200, "");
        }

        public static void OpenDashboardPage(HttpListenerContext context)
        {
            string url = Server.backendURL + "/dashboard/";
            
            try
            {
                OpenBrowser(url);
            }
            catch
            {
                Server.SendTextResponse(context, 500, url);
                return;
            }
            Server.SendAPIResponse(context, 200, "");
        }

        /// <summary>
        /// Every path ends by redirecting back to the backend dashboard and closing the response.
        /// It redirects with appConnectionDone=1 on success or appConnectionError=1 on any failure,
        /// including a missing token query value.
        /// </summary>
        public static async void AcceptToken(HttpListenerContext context, Database db)
        {
            string temporaryToken = context.Request.QueryString["token"];
            
            if (temporaryToken == null)
            {
                context.Response.Redirect(Server.backendURL + "/dashboard/?appConnectionError=1");
                context.Response.Close();
                return;
            }

            try
            {
                // The (string)null cast picks the overload that takes a token string, and no
                // stored token is sent with the exchange request.
                string response = await BackendService.RequestAsync("/app/exchange", (string)null, new { temporaryToken = temporaryToken });

                var jsonDoc = JsonSerializer.Deserialize<JsonElement>(response);
                // GetProperty throws when "token" is missing, and GetString throws when it is not
                // a string or null. The catch below turns both into the error redirect.
                string permanentToken = jsonDoc.GetProperty("token").GetString();

                if (string.IsNullOrEmpty(permanentToken))
                {
                    throw new Exception("Permanent token is empty");
                }

                var authtoken = db.instance.GetCollection<AppAuthTokenModel>(tableName, BsonAutoId.ObjectId);
                // Clearing before the insert leaves exactly one row, which is what GetAuthStatus
                // requires.
                authtoken.DeleteAll();
                authtoken.Insert(new AppAuthTokenModel
                {
                    Token = permanentToken
                });

                LogService.Write("Permanent auth token saved to database");

                context.Response.Redirect(Server.backendURL + "/dashboard/?appConnectionDone=1");
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Token exchange failed: " + ex.GetType().Name + " - " + ex.Message);
                context.Response.Redirect(Server.backendURL + "/dashboard/?appConnectionError=1");
                context.Response.Close();
                return;
            }
        }
    }
}
