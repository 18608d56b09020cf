/*
 * Wraps the backend HTTP API. It keeps the base URL and the bearer access token, attaches the
 * token to each request, and exposes calls for streaming, checkout, user status, billing portal,
 * subscription cancellation, feedback and telemetry. Most calls go through SendWithRetry, which on
 * a 401 invokes TokenRefresher (set by AuthService) and resends once with the refreshed token.
 * SendStreamingRequest only triggers the refresh and hands the 401 response back. The API methods
 * other than SendStreamingRequest catch exceptions, log them, and report failure as null or false.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PilotGH.Services
{
    internal class PilotApiService
    {
        /// <summary>
        /// A single static client is shared by every instance and call, so connections are reused;
        /// its six-minute timeout also covers the streaming requests.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(6) };

        private string _baseUrl = "https://www.assistant-backend.example";
        private string _accessToken;

        /// <summary>
        /// Left null until AuthService assigns it, and while null a 401 is returned without any
        /// refresh.
        /// </summary>
        public Func<Task<bool>> TokenRefresher { get; set; }

        public string BaseUrl { get => _baseUrl; set => _baseUrl = value?.TrimEnd('/') ?? "https://www.assistant-backend.example"; }
        /// <summary>
        /// Null or empty makes IsAuthenticated false and sends requests without an Authorization
        /// header.
        /// </summary>
        public string AccessToken { get => _accessToken; set => _accessToken = value; }
        public bool IsAuthenticated => !string.IsNullOrEmpty(_accessToken);

        /// <summary>
        /// Create a streaming HTTP request (for SSE responses).
        /// Uses ResponseHeadersRead so we can read the body incrementally.
        /// </summary>
        public async Task<HttpResponseMessage> SendStreamingRequest(string path, HttpContent content, CancellationToken cancellationToken)
        {
            // The request is not resent after a refresh. A caller that sees 401 can call again
            // with new content, which then carries the refreshed token. The caller owns and must
            // dispose the returned response, even a 401.
            var response = await SendRawRequest(HttpMethod.Post, path, content, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                await TryRefreshToken().ConfigureAwait(false);
            return response;
        }

        /// <summary>
        /// Create a checkout session and return the checkout URL.
        /// </summary>
        public async Task<string> CreateCheckoutAsync(string plan)
        {
            try
            {
                // Serializes to {"plan": "..."}.
                var body = JsonConvert.SerializeObject(new { plan });
                using (var response = await SendWithRetry(HttpMethod.Post, "/api/checkout/create", body).ConfigureAwait(false))
                {
                    // The body is read before the status check so that a failing response's text
                    // can be logged.
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        Log($"CreateCheckout failed: {response.StatusCode} - {json}");
                        return null;
                    }

                    var data = JObject.Parse(json);
                    // The URL sits under "data" and comes back as null when either level is
                    // missing.
                    return data["data"]?["checkoutUrl"]?.Value<string>();
                } // using
            }
            catch (Exception ex)
            {
                Log("CreateCheckout error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Get user status (plan, usage percentage, reset time).
        /// </summary>
        public async Task<(string Plan, int UsagePercent, int ResetsIn, string Status, string EndsAt)?> GetUserStatusAsync()
        {
            try
            {
                using (var response = await SendWithRetry(HttpMethod.Get, "/api/status").ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;

                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var data = JObject.Parse(json);
                    var user = data["user"];
                    var usage = data["usage"];
                    var plan = user?["plan"]?.Value<string>() ?? "free";
                    // Value<int> throws on a non-numeric value, and the catch then returns null
                    // for the whole result.
                    var usagePct = usage?["percentage"]?.Value<int>() ?? 0;
                    var resetsIn = usage?["resetsIn"]?.Value<int>() ?? 0;
                    var subStatus = user?["subscriptionStatus"]?.Value<string>();
                    var endsAt = user?["endsAt"]?.Value<string>();
                    return (plan, usagePct, resetsIn, subStatus, endsAt);
                } // using
            }
            catch (Exception ex)
            {
                Log("GetUserStatus error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Hits the same endpoint as GetUserStatusAsync but only looks at the status code, after
        /// any 401 refresh and retry.
        /// </summary>
        public async Task<bool> CheckStatus()
        {
            try
            {
                using (var response = await SendWithRetry(HttpMethod.Get, "/api/status").ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode;
                } // using
            }
            catch { return false; }
        }

        /// <summary>
        /// Get billing portal URL for managing subscription.
        /// </summary>
        public async Task<string> GetBillingPortalUrlAsync()
        {
            try
            {
                using (var response = await SendWithRetry(HttpMethod.Get, "/api/billing/portal").ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode) return null;

                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var data = JObject.Parse(json);
                    // portalUrl is read at the top level, unlike checkoutUrl, which sits under
                    // "data".
                    return data["portalUrl"]?.Value<string>();
                } // using
            }
            catch (Exception ex)
            {
                Log("GetBillingPortal error: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Cancel subscription.
        /// Returns (success, message). On failure, message contains the error.
        /// </summary>
        public async Task<(bool success, string message)> CancelSubscriptionAsync()
        {
            try
            {
                using (var response = await SendWithRetry(HttpMethod.Post, "/api/billing/cancel").ConfigureAwait(false))
                {
                    // The body is parsed before the status is checked, so a non-JSON error body
                    // throws and yields the generic connection message even though the server
                    // answered.
                    var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    var data = JObject.Parse(json);

                    // A success without a "message" field falls back to the fixed text.
                    if (response.IsSuccessStatusCode)
                        return (true, data["message"]?.Value<string>() ?? "Subscription canceled.");

                    var error = data["error"]?.Value<string>() ?? "Failed to cancel subscription.";
                    return (false, error);
                } // using
            }
            catch (Exception ex)
            {
                Log("CancelSubscription error: " + ex.Message);
                return (false, "Connection error. Please try again.");
            }
        }

        /// <summary>
        /// Send feedback to the Pilot team.
        /// </summary>
        public async Task<bool> SendFeedbackAsync(string content)
        {
            try
            {
                // Serializes to {"content": "..."}.
                var body = JsonConvert.SerializeObject(new { content });
                using (var response = await SendWithRetry(HttpMethod.Post, "/api/feedback", body).ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode;
                } // using
            }
            catch (Exception ex)
            {
                Log("SendFeedback error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Send telemetry event to Pilot backend (best-effort).
        /// </summary>
        public async Task<bool> SendTelemetryAsync(string eventName, object metadata = null, string sessionId = null, string requestSource = null, string requestId = null)
        {
            try
            {
                // No request is made without a token or with a blank event name, so telemetry from
                // a signed-out user is dropped.
                if (!IsAuthenticated || string.IsNullOrWhiteSpace(eventName)) return false;

                var payload = new
                {
                    eventName,
                    sessionId,
                    requestId,
                    requestSource,
                    metadata,
                };

                // Null fields are left out, so a call with only an event name sends just
                // {"eventName": "..."}. Metadata is serialized as whatever object is passed.
                var body = JsonConvert.SerializeObject(payload, new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                });

                using (var response = await SendWithRetry(HttpMethod.Post, "/api/telemetry", body).ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode;
                } // using
            }
            catch (Exception ex)
            {
                Log("SendTelemetry error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Each call builds a fresh message and reads the token at that moment, which is what lets
        /// the retry in SendWithRetry carry the refreshed token.
        /// </summary>
        private HttpRequestMessage CreateRequest(HttpMethod method, string path, string jsonBody = null)
        {
            var request = new HttpRequestMessage(method, _baseUrl + path);
            if (!string.IsNullOrEmpty(_accessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);

            if (jsonBody != null)
                request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

            return request;
        }

        /// <summary>
        /// Uses the same header logic as CreateRequest but takes ready-made HttpContent, a
        /// completion option and a cancellation token for streaming.
        /// </summary>
        private async Task<HttpResponseMessage> SendRawRequest(HttpMethod method, string path, HttpContent content, HttpCompletionOption completionOption, CancellationToken ct)
        {
            var request = new HttpRequestMessage(method, _baseUrl + path) { Content = content };
            if (!string.IsNullOrEmpty(_accessToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            return await _httpClient.SendAsync(request, completionOption, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Send request with automatic 401 retry (refresh token, retry once).
        /// </summary>
        private async Task<HttpResponseMessage> SendWithRetry(HttpMethod method, string path, string jsonBody = null)
        {
            // The request is built again for the retry because an HttpRequestMessage cannot be
            // sent twice; the first 401 response is disposed before it is replaced.
            var response = await _httpClient.SendAsync(CreateRequest(method, path, jsonBody)).ConfigureAwait(false);

            // Only one retry is made. If the refresh fails, the original 401 goes back to the
            // caller, whose using block disposes it.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                var refreshed = await TryRefreshToken().ConfigureAwait(false);
                if (refreshed)
                {
                    response.Dispose();
                    response = await _httpClient.SendAsync(CreateRequest(method, path, jsonBody)).ConfigureAwait(false);
                }
            }

            return response;
        }

        private async Task<bool> TryRefreshToken()
        {
            // Exceptions thrown by the callback are logged and count as a failed refresh, so
            // callers only ever see true or false.
            if (TokenRefresher == null) return false;
            try
            {
                return await TokenRefresher().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log("Token refresh callback failed: " + ex.Message);
                return false;
            }
        }

        private void Log(string msg)
        {
            // Messages are tagged "ApiService" in the shared log.
            Core.PilotLog.Write("ApiService", msg);
        }
    }
}
