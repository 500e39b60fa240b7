// Stand-in for the TelnoNo web service (sign-in, billing and renderer stand-in), not the real service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenderCloud
{
    public class RenderService
    {
        private static readonly string[] RenderRoutes = { "space", "floor-plan", "sketch", "transfer" };
        private readonly string _prefix, _email, _password, _name;
        private readonly HttpListener _listener = new HttpListener();
        private readonly HashSet<string> _tokens = new HashSet<string>();

        // Billing stand-in: the balance starts unpaid and only a test sets it.
        public int Credits { get; set; }
        public List<string> Requests { get; } = new List<string>();
        public List<Render> Renders { get; } = new List<Render>();

        public RenderService(string prefix, string email, string password, string name)
        {
            _prefix = prefix;
            _email = email;
            _password = password;
            _name = name;
        }

        public void Start()
        {
            _listener.Prefixes.Add(_prefix);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        private void AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = _listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            string method = ctx.Request.HttpMethod, path = ctx.Request.Url.AbsolutePath;
            lock (Requests) Requests.Add(method + " " + path);
            (int code, string type, byte[] body) reply;
            try { reply = Handle(ctx.Request, method, path); }
            catch (Exception ex) { reply = Json(500, "{\"message\":\"" + Esc(ex.Message) + "\"}"); }
            try
            {
                ctx.Response.StatusCode = reply.code;
                ctx.Response.ContentType = reply.type;
                ctx.Response.ContentLength64 = reply.body.Length;
                ctx.Response.OutputStream.Write(reply.body, 0, reply.body.Length);
                ctx.Response.Close();
            }
            catch { }
        }

        private (int, string, byte[]) Handle(HttpListenerRequest req, string method, string path)
        {
            string token = (req.Headers["Authorization"] ?? "").Replace("Bearer ", "").Trim();
            if (method == "POST" && path == "/api/auth/login")
            {
                string body = Encoding.UTF8.GetString(ReadBody(req));
                if (JsonString(body, "email") != _email || JsonString(body, "password") != _password)
                    return Json(401, "{\"message\":\"Invalid email or password.\"}");
                var bytes = new byte[20];
                using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes);
                string fresh = string.Concat(bytes.Select(b => b.ToString("x2")));
                lock (_tokens) _tokens.Add(fresh);
                return Json(200, "{\"token\":\"" + fresh + "\",\"name\":\"" + Esc(_name) + "\"}");
            }
            if (method == "POST" && path == "/api/auth/logout")
            {
                lock (_tokens) _tokens.Remove(token);
                return Json(200, "{\"message\":\"Logged out.\"}");
            }

            // The result image is downloaded without a token.
            Match m = Regex.Match(path, @"^/renders/(\d+)\.jpg$");
            if (method == "GET" && m.Success)
            {
                Render r = Find(m);
                if (r == null) return NotFound();
                Finish(r);
                return r.Result == null ? NotFound() : (200, "image/jpeg", r.Result);
            }
            if (!path.StartsWith("/api/")) return NotFound();
            bool signedIn;
            lock (_tokens) signedIn = _tokens.Contains(token);
            if (!signedIn) return Json(401, "{\"message\":\"Unauthenticated.\"}");

            if (method == "GET" && path == "/api/account")
                return Json(200, "{\"id\":1,\"name\":\"" + Esc(_name) + "\",\"email\":\"" + Esc(_email) + "\"}");
            if (method == "GET" && path == "/api/subscriptions")
                return Json(200, "{\"total_available_credits\":" + Credits + "}");
            if (method == "POST" && path.StartsWith("/api/render/"))
                return Submit(req, path.Substring("/api/render/".Length));
            if (method == "GET" && path == "/api/renders")
            {
                List<Render> all;
                lock (Renders) all = Renders.ToList();
                var items = all.Select(r => "{\"id\":" + r.Id + ",\"type\":\"" + r.Route + "\",\"status\":\""
                    + Status(r) + "\",\"image_url\":\"/renders/" + r.Id + ".jpg\"}");
                return Json(200, "{\"data\":[" + string.Join(",", items) + "]}");
            }
            m = Regex.Match(path, @"^/api/renders/progress/(\d+)$");
            if (method == "GET" && m.Success)
            {
                Render r = Find(m);
                if (r == null) return NotFound();
                int polls;
                lock (r) polls = ++r.Polls;
                if (polls == 1)
                    return Json(200, "{\"id\":" + r.Id + ",\"status\":\"processing\",\"progress\":50}");
                Finish(r);
                if (r.Error != null)
                    return Json(200, "{\"id\":" + r.Id + ",\"status\":\"failed\",\"error\":\"" + Esc(r.Error) + "\"}");
                return Json(200, "{\"id\":" + r.Id + ",\"status\":\"completed\",\"progress\":100}");
            }
            m = Regex.Match(path, @"^/api/renders/(\d+)$");
            if (method == "GET" && m.Success)
            {
                Render r = Find(m);
                if (r == null) return NotFound();
                return Json(200, "{\"id\":" + r.Id + ",\"status\":\"completed\",\"image_url\":\"/renders/" + r.Id + ".jpg\"}");
            }
            return NotFound();
        }

        private (int, string, byte[]) Submit(HttpListenerRequest req, string route)
        {
            if (!RenderRoutes.Contains(route)) return NotFound();
            Match b = Regex.Match(req.ContentType ?? "", "boundary=\"?([^\";]+)\"?");
            if (!b.Success) return Json(400, "{\"message\":\"Expected multipart/form-data.\"}");
            var r = new Render { Route = route };
            Multipart.Parse(ReadBody(req), b.Groups[1].Value.Trim(), r);
            lock (Renders)
            {
                r.Id = Renders.Count + 1;
                Renders.Add(r);
            }
            return Json(200, "{\"id\":" + r.Id + "}");
        }

        // Builds the result once; a bad upload leaves an error instead.
        private static void Finish(Render r)
        {
            lock (r)
            {
                if (r.Result != null || r.Error != null) return;
                try { r.Result = Painter.Draw(r); }
                catch (Exception) { r.Error = "Could not read the uploaded image."; }
            }
        }

        private static string Status(Render r)
        {
            lock (r) return r.Error != null ? "failed" : r.Result != null ? "completed" : "processing";
        }

        private Render Find(Match m)
        {
            int id = int.Parse(m.Groups[1].Value);
            lock (Renders) return Renders.FirstOrDefault(r => r.Id == id);
        }

        private static byte[] ReadBody(HttpListenerRequest req)
        {
            using (var ms = new MemoryStream())
            {
                req.InputStream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static string JsonString(string json, string key)
        {
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1") : null;
        }

        private static string Esc(string s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        private static (int, string, byte[]) Json(int code, string json) => (code, "application/json", Encoding.UTF8.GetBytes(json));
        private static (int, string, byte[]) NotFound() => Json(404, "{\"message\":\"Not found.\"}");
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: RenderCloud.exe PREFIX EMAIL PASSWORD NAME");
                return 2;
            }
            new RenderService(args[0], args[1], args[2], args[3]).Start();
            Console.WriteLine("RenderCloud listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
