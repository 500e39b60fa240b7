/*
 * Talks to the rendering service over HTTP for a Rhino plug-in: it signs in and stores the bearer
 * token in Session, reads account and credit data, submits a multipart render job, polls its
 * progress and downloads the finished image. JSON and multipart requests share one WebClient whose
 * headers are reset for each call from Session, and the blocking WebClient calls run on the thread
 * pool. Responses are read by a small key scanner, JFind, not by a JSON parser. A render needs
 * SubmitRenderAsync, then PollRenderAsync with the returned id, then DownloadAsync with the
 * returned URL; SpaceToRenderAsync chains all three.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace WelmeTix
{
    public class TelnoNoApiClient : IDisposable
    {
        /// <summary>
        /// Url appends these routes straight onto Session.BaseUrl, so each begins with a slash.
        /// </summary>
        private const string R_LOGIN = "/api/auth/login";
        private const string R_LOGOUT = "/api/auth/logout";
        private const string R_ACCOUNT = "/api/account";
        private const string R_SUBS = "/api/subscriptions";
        private const string R_RENDER_SPACE = "/api/render/space";
        private const string R_RENDER_PLAN = "/api/render/floor-plan";
        private const string R_RENDER_SKETCH = "/api/render/sketch";
        private const string R_RENDER_STYLE = "/api/render/transfer";
        private const string R_RENDERS = "/api/renders";
        /// <summary>
        /// Ends with a slash because the render id is appended directly, e.g. id 57 gives
        /// /api/renders/progress/57.
        /// </summary>
        private const string R_RENDERS_PROG = "/api/renders/progress/";

        /// <summary>
        /// Raw bodies of the latest subscriptions and render-detail responses, held in static
        /// fields shared by all instances; each fetch overwrites them.
        /// </summary>
        public static string LastCreditsRaw = "";
        public static string LastRenderRaw = "";
        /// <summary>
        /// One WebClient serves every JSON and multipart request of this instance, and each request
        /// overwrites its headers.
        /// </summary>
        private readonly WebClient _wc;
        public TelnoNoApiClient()
        {
            // This sets the process-wide protocol list, so it affects every
            // ServicePointManager-based connection in the Rhino process, not only this client.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            _wc = new WebClient();
        }

        public void Dispose() => _wc.Dispose();

        // ── WebClient helpers ────────────────────────────────────────────────

        private WebClient FreshWc(bool withAuth = true)
        {
            // Clearing first stops a Content-Type or Authorization header from an earlier request
            // carrying over; the bearer header is added only when asked for and a token exists.
            _wc.Headers.Clear();
            _wc.Headers[HttpRequestHeader.Accept] = "application/json";
            _wc.Headers["X-Requested-With"] = "XMLHttpRequest";
            if (withAuth && Session.IsLoggedIn)
                _wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + Session.Token;
            return _wc;
        }

        /// <summary>
        /// withAuth defaults to false so the login call goes out without a stored token; logout
        /// passes true.
        /// </summary>
        private async Task<string> PostJsonAsync(string url, string json, bool withAuth = false)
        {
            FreshWc(withAuth);
            // Set after FreshWc because FreshWc clears all headers.
            _wc.Headers[HttpRequestHeader.ContentType] = "application/json";
            try
            {
                // Run synchronous UploadString on a background thread — avoids hanging Rhino's UI thread
                return await Task.Run(() => _wc.UploadString(url, "POST", json));
            }
            catch (WebException ex)
            {
                // An HTTP error status becomes its body text or the exception message, so callers
                // get error JSON back like a normal reply and notice failure only through missing
                // keys.
                return ReadBody(ex);
            }
        }
        private async Task<string> GetAsync(string url)
        {
            FreshWc(withAuth: true);
            try { return await Task.Run(() => _wc.DownloadString(url)); }
            catch (WebException ex) { return ReadBody(ex); }
        }

        // Multipart POST via WebClient (UploadData)
        private async Task<byte[]> PostMultipartAsync(
            string url, byte[] img, string imgField,
            System.Collections.Generic.Dictionary<string, string> fields,
            byte[] refImg, CancellationToken ct)
        {
            // The hex tick count makes the boundary unlikely to occur inside the JPEG bytes or the
            // field values.
            string boundary = "----RMBnd" + DateTime.Now.Ticks.ToString("x");

            FreshWc(withAuth: true);
            _wc.Headers[HttpRequestHeader.ContentType] =
                "multipart/form-data; boundary=" + boundary;

            byte[] body = BuildMultipart(boundary, img, imgField, fields, refImg);

            try
            {
                // The token only stops the task from starting; once UploadData is running it
                // finishes or fails on its own.
                return await Task.Run(() => _wc.UploadData(url, "POST", body), ct);
            }
            catch (WebException wex)
            {
                // Unlike the JSON helpers, a failed upload throws with the server's error body,
                // which is what lets SubmitRenderAsync retry.
                string errBody = ReadBody(wex);
                Log("Multipart error body: " + errBody);
                throw new Exception("Submit failed: " + errBody);
            }
        }

        /// <summary>
        /// Builds the body in this order: one part per text field, the image part under imgField
        /// named capture.jpg, the optional part named ref, then the closing boundary. Field values
        /// are written unescaped as UTF-8.
        /// </summary>
        private static byte[] BuildMultipart(
            string bnd, byte[] img, string imgField,
            System.Collections.Generic.Dictionary<string, string> fields,
            byte[] refImg)
        {
            using var ms = new MemoryStream();
            // Local writer that UTF-8 encodes a string and appends it; image bytes skip it and go
            // straight to the stream.
            void W(string s) { byte[] b = Encoding.UTF8.GetBytes(s); ms.Write(b, 0, b.Length); }

            foreach (var kv in fields)
            {
                W("--" + bnd + "\r\n");
                W("Content-Disposition: form-data; name=\"" + kv.Key + "\"\r\n\r\n");
                W(kv.Value + "\r\n");
            }

            // Image file
            W("--" + bnd + "\r\n");
            W("Content-Disposition: form-data; name=\"" + imgField + "\"; filename=\"capture.jpg\"\r\n");
            W("Content-Type: image/jpeg\r\n\r\n");
            ms.Write(img, 0, img.Length);
            W("\r\n");

            // Optional style reference
            if (refImg != null && refImg.Length > 0)
            {
                // This part is left out entirely when refImg is null or empty.
                W("--" + bnd + "\r\n");
                W("Content-Disposition: form-data; name=\"ref\"; filename=\"ref.jpg\"\r\n");
                W("Content-Type: image/jpeg\r\n\r\n");
                ms.Write(refImg, 0, refImg.Length);
                W("\r\n");
            }

            // The boundary followed by two dashes marks the end of the body.
            W("--" + bnd + "--\r\n");
            return ms.ToArray();
        }

        /// <summary>
        /// Returns the error response body when the server sent one; with no response, or if
        /// reading it fails, the exception message is returned instead.
        /// </summary>
        private static string ReadBody(WebException ex)
        {
            try
            {
                if (ex.Response != null)
                {
                    var stream = ex.Response.GetResponseStream();
                    using var sr = new StreamReader(stream);
                    return sr.ReadToEnd();
                }
            }
            catch { }
            return ex.Message;
        }

        // ── Auth ─────────────────────────────────────────────────────────────

        public async Task<(bool ok, string error)> LoginAsync(string email, string password)
        {
            try
            {
                // JSON is built by hand; Esc doubles backslashes and escapes quotes, so a password
                // containing a quote still yields a valid string.
                string json = $"{{\"email\":\"{Esc(email)}\",\"password\":\"{Esc(password)}\"}}";
                string raw = await PostJsonAsync(Url(R_LOGIN), json);
                // When the body contains "token", only a placeholder is logged, which keeps the
                // token off the Rhino command line.
                Log("LOGIN: " + (raw.Contains("token") ? "token received" : raw));
                // Accepts either token or access_token; with neither, the server's message or a
                // fixed text becomes the error.
                string token = JFind(raw, "token") ?? JFind(raw, "access_token");
                if (string.IsNullOrEmpty(token))
                    return (false, JFind(raw, "message") ?? "No token in response.");
                Session.Token = token;
                Session.UserName = JFind(raw, "name") ?? email;
                Session.Save();
                // Login succeeds once the token is saved; the profile and credits fetch that
                // follows catches its own errors, so it cannot turn the result into a failure.
                await FetchProfileAsync();
                return (true, null);
            }
            catch (Exception ex) { return (false, "Login error: " + ex.Message); }
        }

        public async Task FetchProfileAsync()
        {
            try
            {
                string raw = await GetAsync(Url(R_ACCOUNT));
                Log("ACCOUNT: " + raw);
                string name = JFind(raw, "name");
                if (!string.IsNullOrEmpty(name)) Session.UserName = name;
                // UserId changes only when id parses as an integer; JFind returns the first "id"
                // key anywhere in the body, nested ones included.
                if (int.TryParse(JFind(raw, "id"), out int id)) Session.UserId = id;
                Session.Save();
            }
            catch (Exception ex) { Log("Account error: " + ex.Message); }
            // Kept outside the try, so credits are refreshed even when the account request fails.
            await FetchCreditsAsync();
        }

        public async Task<int> FetchCreditsAsync()
        {
            try
            {
                string raw = await GetAsync(Url(R_SUBS));
                Log("SUBSCRIPTIONS: " + raw);
                LastCreditsRaw = raw;
                // The first key found wins in this order; e.g. a body with available_credits 12
                // and balance 30 gives 12.
                string val = JFind(raw, "total_available_credits")
                          ?? JFind(raw, "available_credits")
                          ?? JFind(raw, "remaining_credits")
                          ?? JFind(raw, "credits_balance")
                          ?? JFind(raw, "balance");
                Log("Credits: " + (val ?? "null"));
                if (val != null && int.TryParse(val, out int c)) { Session.Credits = c; Session.Save(); }
            }
            catch (Exception ex) { Log("Credits error: " + ex.Message); }
            // The stored value is returned, so after a failure or an unparsable value the caller
            // gets the previous credit count.
            return Session.Credits;
        }

        public async Task LogoutAsync()
        {
            // Errors from the server call are ignored; the local session is cleared and saved
            // either way.
            try { await PostJsonAsync(Url(R_LOGOUT), "{}", withAuth: true); } catch { }
            Session.Clear();
        }

        // ── Submit render ─────────────────────────────────────────────────────

        public async Task<int> SubmitRenderAsync(
            string endpoint, byte[] imageJpeg, string imageFieldName,
            System.Collections.Generic.Dictionary<string, string> fields,
            byte[] refJpeg,
            IProgress<string> progress, CancellationToken ct)
        {
            progress.Report("Submitting to TelnoNo...");
            string url = Url(endpoint);
            Log("POST " + url + " | token: " + (string.IsNullOrEmpty(Session.Token) ? "NONE" : "present"));

            byte[] respBytes = null;
            // Up to three attempts, with a 6 s wait before the second and third; a successful
            // upload breaks out of the loop.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                ct.ThrowIfCancellationRequested();
                if (attempt > 1)
                {
                    progress.Report($"Retrying ({attempt}/3)...");
                    await Task.Delay(6000, ct);
                }
                try
                {
                    respBytes = await PostMultipartAsync(url, imageJpeg, imageFieldName, fields, refJpeg, ct);
                    break;
                }
                catch (Exception ex) when (attempt < 3)
                {
                    // The filter attempt < 3 lets the third failure escape uncaught, so the caller
                    // sees the last error.
                    Log("Submit attempt " + attempt + ": " + ex.Message);
                }
            }

            string resp = Encoding.UTF8.GetString(respBytes ?? Array.Empty<byte>());
            Log("SUBMIT RESPONSE: " + resp);
            // The render id must parse as an integer; otherwise the first 200 characters of the
            // reply go into the exception.
            string idStr = JFind(resp, "id");
            if (idStr != null && int.TryParse(idStr, out int rid)) return rid;
            throw new Exception("No render id. Response: " + resp.Substring(0, Math.Min(200, resp.Length)));
        }

        // ── Poll ─────────────────────────────────────────────────────────────

        public async Task<string> PollRenderAsync(int renderId, IProgress<string> progress, CancellationToken ct)
        {
            string pollUrl = Url(R_RENDERS_PROG + renderId);
            Log("Polling: " + pollUrl);

            // 120 polls spaced 5 s apart cap the wait at about 600 s before TimeoutException.
            for (int i = 1; i <= 120; i++)
            {
                ct.ThrowIfCancellationRequested();
                // The delay comes before each request, so the first check happens 5 s after
                // submission.
                await Task.Delay(5000, ct);

                string resp = await GetAsync(pollUrl);
                string status = JFind(resp, "status") ?? "";
                string prog = JFind(resp, "progress");
                // A missing or non-integer progress counts as 0, which leaves the percentage out
                // of the report.
                int p = prog != null && int.TryParse(prog, out int pv) ? pv : 0;
                if (i % 3 == 1) Log("POLL " + i + ": " + resp); // every 15s

                string pct = p > 0 ? $"  {p}%" : "";

                // E.g. status processing with progress 40 on poll 2 reports "PROCESSING  40%
                // (10s)".
                progress.Report($"{status.ToUpper()}{pct}  ({i * 5}s)");

                // Status is compared in lower case; any other value, including an empty one, keeps
                // the loop polling.
                switch (status.ToLower())
                {
                    case "completed": case "success": case "done":
                        return await FetchRenderResultAsync(renderId, ct);
                    case "failed": case "error":
                        // The error text falls back to message and then to the whole response.
                        string msg = JFind(resp, "error") ?? JFind(resp, "message") ?? resp;
                        throw new Exception("Render FAILED: " + msg);
                    case "cancelled":
                        throw new OperationCanceledException("Render cancelled.");
                }
            }
            throw new TimeoutException("Render timed out.");
        }

        private async Task<string> FetchRenderResultAsync(int renderId, CancellationToken ct)
        {
            // Reads the detail route, not the progress route, to find where the output image is.
            string detailUrl = Url("/api/renders/" + renderId);
            string resp = await GetAsync(detailUrl);
            Log("RENDER RESULT: " + resp);
            LastRenderRaw = resp;
            // The first key in this order whose value is a non-empty string or a scalar wins; an
            // object or array under a key is skipped by JFind.
            string imgUrl = JFind(resp, "image_url")
                         ?? JFind(resp, "output_image")
                         ?? JFind(resp, "output_url")
                         ?? JFind(resp, "result_url")
                         ?? JFind(resp, "result_image")
                         ?? JFind(resp, "rendered_image")
                         ?? JFind(resp, "generated_image")
                         ?? JFind(resp, "render_url")
                         ?? JFind(resp, "file_url")
                         ?? JFind(resp, "file")
                         ?? JFind(resp, "image_path")
                         ?? JFind(resp, "url")
                         ?? JFind(resp, "path")
                         ?? JFind(resp, "image");
            // An empty result throws with up to 300 characters of the reply. Otherwise a value not
            // starting with http is treated as a server path: renders/9.jpg becomes BaseUrl plus
            // /renders/9.jpg, and /renders/9.jpg gets no extra slash.
            if (string.IsNullOrEmpty(imgUrl))
                throw new Exception("No image URL found. Response: " + resp.Substring(0, Math.Min(300, resp.Length)));
            // Make absolute if needed
            if (!imgUrl.StartsWith("http"))
                imgUrl = Session.BaseUrl + (imgUrl.StartsWith("/") ? "" : "/") + imgUrl;
            Log("Image URL: " + imgUrl);
            return imgUrl;
        }

        public async Task<byte[]> DownloadAsync(string imageUrl, IProgress<string> progress, CancellationToken ct)
        {
            progress.Report("Downloading image...");
            Log("Downloading: " + imageUrl);
            // A separate WebClient with no Authorization header, so the image URL is requested
            // without the bearer token.
            using var wc = new WebClient();
            wc.Headers[HttpRequestHeader.Accept] = "image/jpeg,image/*,*/*";
            return await Task.Run(() => wc.DownloadData(imageUrl), ct);
        }

        /// <summary>
        /// Space to Interior: each argument goes as a form field with the image under "image",
        /// then the render is polled and downloaded. Failures come back as Success false.
        /// </summary>
        public async Task<SpaceRenderResult> SpaceToRenderAsync(
            string prompt, byte[] image, string fileName,
            string roomState, string renderStyle, string renderingType, string viewType, string timeOfDay)
        {
            // Null arguments are still added; BuildMultipart then writes that part with an empty
            // value.
            var fields = new System.Collections.Generic.Dictionary<string, string>
            {
                { "prompt", prompt }, { "file_name", fileName }, { "room_state", roomState },
                { "render_style", renderStyle }, { "rendering_type", renderingType },
                { "view_type", viewType }, { "time_of_day", timeOfDay },
            };
            // Progress reports from all three steps go to the Rhino command line through Log.
            var progress = new Progress<string>(Log);
            try
            {
                // No cancellation token is passed, so the chain runs until success, failure or the
                // poll timeout.
                int id = await SubmitRenderAsync(R_RENDER_SPACE, image, "image", fields, null, progress, CancellationToken.None);
                string url = await PollRenderAsync(id, progress, CancellationToken.None);
                return new SpaceRenderResult { Success = true, ImageBytes = await DownloadAsync(url, progress, CancellationToken.None) };
            }
            catch (Exception ex) { return new SpaceRenderResult { Error = "Render failed.", Message = ex.Message }; }
        }

        /// <summary>
        /// Returns the raw list body; any exception becomes a string starting with "ERROR: "
        /// instead of being thrown.
        /// </summary>
        public async Task<string> FetchRendersListRawAsync()
        {
            try { return await GetAsync(Url(R_RENDERS)); }
            catch (Exception ex) { return "ERROR: " + ex.Message; }
        }

        /// <summary>
        /// Null becomes an empty string; only backslash and double quote are escaped.
        /// </summary>
        private static string Esc(string s) => s?.Replace("\\", "\\\\").Replace("\"", "\\\"") ?? "";
        private static void Log(string m) => Rhino.RhinoApp.WriteLine("[TelnoNo] " + m);

        /// <summary>
        /// Finds the first quoted key that is followed, after whitespace, by a colon, and returns
        /// its value as text. A string value has each backslash dropped and the next character
        /// kept, and an empty string gives null. A scalar is cut at the next comma, } or ]. E.g.
        /// {"a":{"id":"x"},"id":7} with key id returns x from the nested object.
        /// </summary>
        private static string JFind(string json, string key)
        {
            string search = "\"" + key + "\"";
            int pos = 0;
            while (pos < json.Length)
            {
                int k = json.IndexOf(search, pos, StringComparison.Ordinal);
                if (k < 0) return null;
                pos = k + search.Length;
                while (pos < json.Length && json[pos] <= ' ') pos++;
                // The quoted text had no colon after it, so it was not a key; scanning resumes
                // after it.
                if (pos >= json.Length || json[pos] != ':') continue;
                pos++;
                while (pos < json.Length && json[pos] <= ' ') pos++;
                if (pos >= json.Length) return null;
                char ch = json[pos];
                if (ch == '"')
                {
                    pos++;
                    var sb = new System.Text.StringBuilder();
                    while (pos < json.Length && json[pos] != '"')
                    {
                        if (json[pos] == '\\' && pos + 1 < json.Length)
                        {
                            // Escapes are not decoded: the backslash is dropped and the following
                            // character is kept as it is.
                            sb.Append(json[pos + 1]);
                            pos++;
                        }
                        else
                            sb.Append(json[pos]);
                        pos++;
                    }
                    string val = sb.ToString();
                    // An empty string returns null at once, so ?? chains move on to their next
                    // key.
                    return string.IsNullOrEmpty(val) ? null : val;
                }
                // Object and array values, and values beginning with n such as null, are skipped,
                // and the search goes on to a later occurrence of the key.
                if (ch == '{' || ch == '[' || ch == 'n') continue;
                int end = pos;
                while (end < json.Length && json[end] != ',' && json[end] != '}' && json[end] != ']') end++;
                // Trim removes the whitespace before the delimiter, e.g. "id": 42 } gives 42.
                return json.Substring(pos, end - pos).Trim();
            }
            return null;
        }

        /// <summary>
        /// BaseUrl reads the environment variable on each call, so every request uses the current
        /// TELNONO_API_URL value.
        /// </summary>
        private string Url(string route) => Session.BaseUrl + route;
    }

    /// <summary>
    /// Result of SpaceToRenderAsync: on success ImageBytes holds the downloaded bytes; on failure
    /// Success stays false, Error holds a fixed text and Message the exception message.
    /// </summary>
    public class SpaceRenderResult
    {
        public bool Success;
        public byte[] ImageBytes;
        public string Error;
        public string Message;
    }
}
