/*
 * Signs the user in through a browser-based session. Login posts to start a session, opens the
 * returned URL in the default browser, then polls every two seconds for up to five minutes until
 * the server hands back tokens. Tokens go into the shared PilotApiService, whose TokenRefresher
 * the constructor points at RefreshTokenAsync, so API calls that get 401 can renew the access
 * token through this class. Access and refresh tokens are saved per Windows user under the
 * application data folder, encrypted with DPAPI, and the email is saved as plain text.
 * TryRestoreToken reloads them at startup, and Logout clears both memory and disk.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PilotGH.Services
{
    internal class AuthService
    {
        /// <summary>
        /// A static client with a 10-second timeout, shared by all instances and separate from the
        /// API service's client, so a hung auth call fails within seconds.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        private readonly PilotApiService _api;
        /// <summary>
        /// The refresh token is held only here, not in PilotApiService, and RefreshTokenAsync is
        /// the only reader.
        /// </summary>
        private string _refreshToken;

        /// <summary>
        /// Login resumes on thread-pool threads because of ConfigureAwait(false), so handlers may
        /// run off the UI thread when raised from there.
        /// </summary>
        public event Action<bool> OnAuthStateChanged; // true = authenticated
        public AuthService(PilotApiService api)
        {
            _api = api;
            // From here on, a 401 from PilotApiService ends up in RefreshTokenAsync; a second
            // AuthService built over the same api would replace this hook.
            _api.TokenRefresher = RefreshTokenAsync;
        }

        /// <summary>
        /// True only means a token string is present; the server has not confirmed it.
        /// </summary>
        public bool IsAuthenticated => _api.IsAuthenticated;
        public string UserEmail { get; private set; }

        /// <summary>
        /// Starts browser auth session, opens browser, polls until token received.
        /// Called from background thread - NO UI access allowed!
        /// </summary>
        public async Task<bool> Login()
        {
            try
            {
                Log("Starting auth session...");

                // 1. Start auth session
                var startUrl = _api.BaseUrl + "/api/auth/start";
                // The body is an empty JSON object, and any non-success status ends the login with
                // false.
                var startResp = await _http.PostAsync(startUrl, new StringContent("{}", Encoding.UTF8, "application/json")).ConfigureAwait(false);
                if (!startResp.IsSuccessStatusCode)
                {
                    Log($"Auth start failed: {startResp.StatusCode}");
                    return false;
                }

                var startJson = await startResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                var startData = JObject.Parse(startJson);
                // A missing key gives null through the ?. chain, and the check below rejects
                // either value being null or empty.
                var sessionId = startData["sessionId"]?.Value<string>();
                var authUrl = startData["authUrl"]?.Value<string>();

                if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(authUrl))
                {
                    Log("Auth start returned invalid response");
                    return false;
                }

                // 2. Open browser (safe on background thread - Process.Start doesn't need UI)
                Log($"Opening browser for auth (session: {sessionId})");
                try
                {
                    // UseShellExecute lets the shell open the URL with its registered handler,
                    // normally the default browser; any failure here ends the login.
                    Process.Start(new ProcessStartInfo { FileName = authUrl, UseShellExecute = true });
                }
                catch (Exception ex)
                {
                    Log($"Failed to open browser: {ex.Message}");
                    return false;
                }

                // 3. Poll for login (every 2s, max 5 min)
                var pollUrl = _api.BaseUrl + "/api/auth/poll?sid=" + sessionId;
                // The delay comes before each poll, so there are at most 150 rounds (300 s / 2 s),
                // and fewer when requests take up to their 10-second timeout.
                var deadline = DateTime.UtcNow.AddMinutes(5);

                while (DateTime.UtcNow < deadline)
                {
                    await Task.Delay(2000).ConfigureAwait(false);

                    try
                    {
                        var pollResp = await _http.GetAsync(pollUrl).ConfigureAwait(false);

                        // 410 Gone means the server dropped the session, so polling stops at once
                        // instead of running to the deadline.
                        if (pollResp.StatusCode == HttpStatusCode.Gone)
                        {
                            Log("Auth session expired");
                            return false;
                        }

                        // Other failing statuses, such as 404 or 500, are treated as transient,
                        // and the loop tries again next round.
                        if (!pollResp.IsSuccessStatusCode) continue;

                        var pollJson = await pollResp.Content.ReadAsStringAsync().ConfigureAwait(false);
                        var pollData = JObject.Parse(pollJson);
                        var status = pollData["status"]?.Value<string>();

                        // Any other status, a missing one included, keeps polling, and so does
                        // "ok" with an empty access token.
                        if (status == "ok")
                        {
                            var accessToken = pollData["accessToken"]?.Value<string>();
                            var refreshToken = pollData["refreshToken"]?.Value<string>();
                            var email = pollData["email"]?.Value<string>();

                            if (!string.IsNullOrEmpty(accessToken))
                            {
                                // In-memory state is set before saving and before the event fires,
                                // so handlers see IsAuthenticated and UserEmail already filled.
                                // The save methods swallow their own errors, so a disk failure
                                // still leaves this session signed in.
                                _api.AccessToken = accessToken;
                                _refreshToken = refreshToken;
                                UserEmail = email;
                                SaveToken(accessToken);
                                SaveRefreshToken(refreshToken);
                                SaveEmail(email);
                                OnAuthStateChanged?.Invoke(true);
                                Log("Authentication successful: " + email);
                                return true;
                            }
                        }
                    }
                    catch (TaskCanceledException) { }
                    catch (HttpRequestException) { }
                }

                Log("Auth polling timed out (5 min)");
                return false;
            }
            catch (Exception ex)
            {
                Log("Auth error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Try to restore token from disk on startup
        /// </summary>
        public bool TryRestoreToken()
        {
            // Only the access token decides the result, and the refresh token and email may come
            // back null. The token is not checked with the server, so a stale one shows up later
            // as a 401 and goes through RefreshTokenAsync.
            var token = LoadToken();
            if (!string.IsNullOrEmpty(token))
            {
                _api.AccessToken = token;
                _refreshToken = LoadRefreshToken();
                UserEmail = LoadEmail();
                OnAuthStateChanged?.Invoke(true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Refresh the access token using the refresh token.
        /// Returns true if refresh succeeded.
        /// </summary>
        public async Task<bool> RefreshTokenAsync()
        {
            // With no refresh token, from a login that returned none or a file that failed to
            // load, nothing is sent and the caller keeps its 401.
            if (string.IsNullOrEmpty(_refreshToken))
            {
                Log("No refresh token available");
                return false;
            }

            try
            {
                Log("Refreshing access token...");
                var url = _api.BaseUrl + "/api/auth/refresh";
                // The request body is {"refreshToken": "..."}.
                var body = JsonConvert.SerializeObject(new { refreshToken = _refreshToken });
                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                var response = await _http.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    Log($"Token refresh failed: {response.StatusCode}");
                    return false;
                }

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                var data = JObject.Parse(json);
                // The refresh response nests tokens under "data" with snake_case keys, unlike the
                // top-level camelCase keys of the poll response.
                var newToken = data["data"]?["access_token"]?.Value<string>();
                var newRefresh = data["data"]?["refresh_token"]?.Value<string>();

                if (string.IsNullOrEmpty(newToken))
                {
                    Log("Refresh response missing access_token");
                    return false;
                }

                // The new token is set before saving, so the retry in SendWithRetry builds its
                // Authorization header with it.
                _api.AccessToken = newToken;
                SaveToken(newToken);

                // If the server does not return a new refresh token, the current one is kept in
                // memory and on disk.
                if (!string.IsNullOrEmpty(newRefresh))
                {
                    _refreshToken = newRefresh;
                    SaveRefreshToken(newRefresh);
                }

                Log("Token refreshed successfully");
                return true;
            }
            catch (Exception ex)
            {
                // Every failure, parse errors included, becomes false rather than an exception, so
                // the API service simply returns its 401 response.
                Log("Token refresh error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Logout clears local state only: no server call is made, file deletion errors are
        /// ignored, and the event fires with false.
        /// </summary>
        public void Logout()
        {
            _api.AccessToken = null;
            _refreshToken = null;
            UserEmail = null;
            DeleteToken();
            DeleteRefreshToken();
            DeleteEmail();
            OnAuthStateChanged?.Invoke(false);
        }

        #region Token persistence (DPAPI encrypted)

        /// <summary>
        /// Resolves to a PilotGH folder under Grasshopper in the user's application data folder,
        /// and is recomputed on each access.
        /// </summary>
        private static string DataDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Grasshopper", "PilotGH");

        private static string TokenFilePath => Path.Combine(DataDir, "auth.dat");
        private static string RefreshTokenFilePath => Path.Combine(DataDir, "refresh.dat");
        private static string EmailFilePath => Path.Combine(DataDir, "user.dat");

        /// <summary>
        /// DPAPI with CurrentUser scope and no extra entropy means only the same Windows account
        /// can decrypt the file. Errors are logged, not thrown.
        /// </summary>
        private void SaveToken(string token)
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                var rawBytes = Encoding.UTF8.GetBytes(token);
                var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                    rawBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(TokenFilePath, encrypted);
            }
            catch (Exception ex) { Log("Save token error: " + ex.Message); }
        }

        private string LoadToken()
        {
            try
            {
                if (!File.Exists(TokenFilePath)) return null;
                var encrypted = File.ReadAllBytes(TokenFilePath);
                // A failed Unprotect is taken to mean the older Base64 text format: the file is
                // read as text, decoded, and saved again encrypted. Text that is not valid Base64
                // throws FormatException, which the outer catch turns into null.
                try
                {
                    var decrypted = System.Security.Cryptography.ProtectedData.Unprotect(
                        encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(decrypted);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    // Migration: old Base64 format → encrypt and re-save
                    var base64 = File.ReadAllText(TokenFilePath);
                    var token = Encoding.UTF8.GetString(Convert.FromBase64String(base64));
                    SaveToken(token);
                    return token;
                }
            }
            catch { return null; }
        }

        private void DeleteToken()
        {
            try { if (File.Exists(TokenFilePath)) File.Delete(TokenFilePath); } catch { }
        }

        private void SaveRefreshToken(string token)
        {
            try
            {
                // An empty refresh token writes nothing and deletes nothing, so the file on disk
                // is left untouched.
                if (string.IsNullOrEmpty(token)) return;
                Directory.CreateDirectory(DataDir);
                var rawBytes = Encoding.UTF8.GetBytes(token);
                var encrypted = System.Security.Cryptography.ProtectedData.Protect(
                    rawBytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                File.WriteAllBytes(RefreshTokenFilePath, encrypted);
            }
            catch (Exception ex) { Log("Save refresh token error: " + ex.Message); }
        }

        private string LoadRefreshToken()
        {
            try
            {
                if (!File.Exists(RefreshTokenFilePath)) return null;
                var encrypted = File.ReadAllBytes(RefreshTokenFilePath);
                // There is no Base64 fallback here, unlike LoadToken, so any read or decrypt
                // failure gives null.
                var decrypted = System.Security.Cryptography.ProtectedData.Unprotect(
                    encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted);
            }
            catch { return null; }
        }

        private void DeleteRefreshToken()
        {
            try { if (File.Exists(RefreshTokenFilePath)) File.Delete(RefreshTokenFilePath); } catch { }
        }

        private void SaveEmail(string email)
        {
            try
            {
                // The email is stored unencrypted, and an empty email writes nothing.
                if (string.IsNullOrEmpty(email)) return;
                Directory.CreateDirectory(DataDir);
                File.WriteAllText(EmailFilePath, email);
            }
            catch { }
        }

        private string LoadEmail()
        {
            // Trim strips surrounding whitespace and line breaks from the stored text.
            try { return File.Exists(EmailFilePath) ? File.ReadAllText(EmailFilePath)?.Trim() : null; }
            catch { return null; }
        }

        private void DeleteEmail()
        {
            try { if (File.Exists(EmailFilePath)) File.Delete(EmailFilePath); } catch { }
        }

        #endregion

        /// <summary>
        /// Messages are tagged "Auth" in the shared log.
        /// </summary>
        private void Log(string msg)
        {
            Core.PilotLog.Write("Auth", msg);
        }
    }
}
