/*
 * Sends requests to the backend's dashboard API and returns the response body as a string. The
 * Database overloads look up a bearer token through Server.GetAppToken and then go through the
 * token overload, which builds the request and sends it on the one shared HttpClient. A non-null
 * body makes the request a JSON POST, and no body makes it a GET. The synchronous Request
 * overloads block on the async ones.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace dorlenex.Services
{
    public class BackendService
    {
        /// <summary>
        /// Shared static HttpClient — reusing a single instance avoids socket exhaustion.
        /// </summary>
        private static readonly HttpClient httpClient;

        static BackendService()
        {
            httpClient = new HttpClient();
            // Requests that exceed this limit surface as TaskCanceledException and are reported as
            // TimeoutException below, whose message states 15 seconds, so the two must change
            // together.
            httpClient.Timeout = TimeSpan.FromSeconds(15);
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("dorlenex/1.0");
        }

        public static async Task<string> RequestAsync(string path, Database db, object postBody = null)
        {
            var token = Server.GetAppToken(db);
            // Only null stops the request, before any network call; an empty token string still
            // goes through and is sent as the header.
            if (token == null)
            {
                throw new UnauthorizedAccessException("App is not authenticated with backend. Please login first.");
            }
            return await RequestAsync(path, token, postBody);
        }

        public static async Task<string> RequestAsync(string path, string token = null, object postBody = null)
        {
            // The path is appended with no separator, so "/users" gives backendURL +
            // "/dashboard/api/users" and must start with "/".
            var url = Server.backendURL + "/dashboard/api" + path;
            
            try
            {
                // Any non-null body, even an empty object, makes the request a POST.
                var method = postBody != null ? HttpMethod.Post : HttpMethod.Get;
                using var request = new HttpRequestMessage(method, url);
                
                if (token != null)
                {
                    request.Headers.Add("Authorization", "Bearer " + token);
                }

                if (postBody != null)
                {
                    var jsonContent = JsonSerializer.Serialize(postBody);
                    request.Content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
                }

                using var response = await httpClient.SendAsync(request).ConfigureAwait(false);
                
                if (!response.IsSuccessStatusCode)
                {
                    var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // The error body goes into the message, and the HttpRequestException clause
                    // below passes this exception through unchanged.
                    throw new HttpRequestException($"Request failed with status code {(int)response.StatusCode} ({response.StatusCode}). URL: {url}. Response: {errorContent}");
                }

                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch (TaskCanceledException ex)
            {
                throw new TimeoutException($"Request to {url} timed out after 15 seconds.", ex);
            }
            catch (HttpRequestException)
            {
                // Re-throw HttpRequestException as is to preserve status code information
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped in a plain Exception that keeps the original as its
                // inner exception.
                throw new Exception($"An error occurred while making request to {url}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Synchronous wrapper around RequestAsync for the HTTP API server.
        /// </summary>
        public static string Request(string path, string token = null, object postBody = null)
        {
            try
            {
                // Blocks the calling thread until the request finishes; the ConfigureAwait(false)
                // calls inside mean the continuations do not need that blocked context.
                return RequestAsync(path, token, postBody).GetAwaiter().GetResult();
            }
            catch (AggregateException ae)
            {
                // Unwrap AggregateException so callers get the original exception type
                throw ae.InnerException ?? ae;
            }
        }

        public static string Request(string path, Database db, object postBody = null)
        {
            try
            {
                // Besides request failures, this also throws UnauthorizedAccessException when no
                // app token is stored.
                return RequestAsync(path, db, postBody).GetAwaiter().GetResult();
            }
            catch (AggregateException ae)
            {
                throw ae.InnerException ?? ae;
            }
        }
    }
}
