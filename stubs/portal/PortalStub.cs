// SysaNix customer-portal STAND-IN, for tests and trials on one machine. It is NOT the real portal.
//
// The real customer portal is an outside HTTPS service. This small program answers the calls the
// SysaNix server makes to it (BusinessServer.SendPortal), so a service-tracking link can be created,
// updated and revoked without it:
//   POST   /admin/links        -> {"link": "<its own origin>/#<43-character token>", "pin": "<6 digits>", "expiresUtc": "..."}
//   PATCH  /admin/links/<ref>  -> keeps the shared status and note
//   DELETE /admin/links/<ref>  -> revokes the link
// Every admin call needs "Authorization: Bearer <key>". It listens on 127.0.0.1 only, over plain
// HTTP, which the server accepts only in its local portal test mode (allowLocalPortalTesting).
// The page at / asks the customer for the PIN (POST /view) and shows the shared status. Links are
// kept in memory, and with --store in a JSON file; only hashes of the token and the PIN are kept.
//
// Build: mcs -out:PortalStub.exe -r:System.Web.Extensions PortalStub.cs
// Start: mono PortalStub.exe [--port 8477] [--key KEY] [--store links.json]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

public static class PortalStub
{
    public sealed class Link { public string Token, Pin, ServiceReference, BusinessName, Status, Note; public DateTime ExpiresUtc, UpdatedUtc; }

    static readonly object gate = new object();
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static Dictionary<string, Link> links = new Dictionary<string, Link>();
    static string key, store; static int port;

    const string Page = "<!doctype html><html lang=\"tr\"><head><meta charset=\"utf-8\"><title>Servis takibi (deneme portalı)</title></head>" +
        "<body style=\"font-family:sans-serif;max-width:560px;margin:40px auto\"><h2>Servis takibi</h2><p>Deneme portalı: gerçek müşteri portalı değildir.</p>" +
        "<label>Müşteri kodu <input id=\"pin\" maxlength=\"6\" inputmode=\"numeric\"></label> <button id=\"go\">Göster</button><pre id=\"out\"></pre><script>" +
        "document.getElementById('go').onclick=function(){fetch('/view',{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify({token:location.hash.substring(1),pin:document.getElementById('pin').value})})" +
        ".then(function(r){return r.json();}).then(function(j){document.getElementById('out').textContent=j.error?j.error:j.businessName+'\\nDurum: '+j.status+'\\nAçıklama: '+j.note+'\\nGeçerlilik (UTC): '+j.expiresUtc+'\\nSon paylaşım (UTC): '+j.updatedUtc;});};" +
        "</script></body></html>";

    public static int Main(string[] args)
    {
        port = 8477; key = Environment.GetEnvironmentVariable("SYSANIX_PORTAL_KEY");
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            if (args[i] == "--key") key = args[i + 1];
            if (args[i] == "--store") store = Path.GetFullPath(args[i + 1]);
        }
        if (string.IsNullOrEmpty(key)) key = Token();
        if (!Regex.IsMatch(key, "^[A-Za-z0-9_-]{43,128}$")) { Console.Error.WriteLine("Anahtar 43-128 karakter A-Z a-z 0-9 _ - olmalı."); return 2; }
        if (store != null && File.Exists(store)) links = json.Deserialize<Dictionary<string, Link>>(File.ReadAllText(store, Encoding.UTF8));
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("Portal deneme sunucusu: http://127.0.0.1:" + port + "/");
        Console.WriteLine("Yönetim anahtarı: " + key);
        Console.Out.Flush();
        while (true)
        {
            var context = listener.GetContext();
            System.Threading.ThreadPool.QueueUserWorkItem(_ => Serve(context));
        }
    }

    static string Token()
    {
        var bytes = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    static string Pin()
    {
        var bytes = new byte[4]; uint value;
        using (var rng = RandomNumberGenerator.Create()) do { rng.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0); } while (value >= 4294000000u);
        return (value % 1000000).ToString("D6");
    }

    static string Hash(string text) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? ""))).Replace("-", ""); }

    static void Save() { if (store == null) return; File.WriteAllText(store + ".tmp", json.Serialize(links), Encoding.UTF8); if (File.Exists(store)) File.Delete(store); File.Move(store + ".tmp", store); }

    static void Answer(HttpListenerContext c, int code, object value, string type = "application/json; charset=utf-8")
    {
        var body = Encoding.UTF8.GetBytes(value as string ?? json.Serialize(value));
        c.Response.StatusCode = code; c.Response.ContentType = type; c.Response.ContentLength64 = body.Length;
        c.Response.OutputStream.Write(body, 0, body.Length); c.Response.OutputStream.Close();
    }

    static Dictionary<string, object> Body(HttpListenerContext c)
    {
        if (c.Request.ContentLength64 > 16000) throw new InvalidDataException("İstek çok büyük.");
        using (var reader = new StreamReader(c.Request.InputStream, Encoding.UTF8)) { var text = reader.ReadToEnd(); return text.Length == 0 ? new Dictionary<string, object>() : json.Deserialize<Dictionary<string, object>>(text); }
    }

    static string Text(Dictionary<string, object> d, string name) { object v; return d.TryGetValue(name, out v) && v != null ? Convert.ToString(v) : ""; }

    static void Serve(HttpListenerContext c)
    {
        try
        {
            string method = c.Request.HttpMethod, path = c.Request.Url.AbsolutePath;
            if (method == "GET" && path == "/") { Answer(c, 200, Page, "text/html; charset=utf-8"); return; }
            if (method == "POST" && path == "/view") { View(c, Body(c)); return; }
            if (!path.StartsWith("/admin/links", StringComparison.Ordinal)) { Answer(c, 404, new { error = "Bulunamadı" }); return; }
            if (c.Request.Headers["Authorization"] != "Bearer " + key) { Answer(c, 401, new { error = "Yetkisiz" }); return; }
            var request = Body(c);
            if (method == "POST" && path == "/admin/links") { Create(c, request); return; }
            string reference = path.StartsWith("/admin/links/", StringComparison.Ordinal) ? path.Substring("/admin/links/".Length) : "";
            lock (gate)
            {
                Link link;
                if (!links.TryGetValue(reference, out link)) { Answer(c, 404, new { error = "Bağlantı yok" }); return; }
                if (method == "PATCH") { link.Status = Text(request, "status"); link.Note = Text(request, "note"); link.ServiceReference = Text(request, "serviceReference"); link.UpdatedUtc = DateTime.UtcNow; Save(); Answer(c, 200, new { reference, status = link.Status, updatedUtc = link.UpdatedUtc.ToString("o") }); return; }
                if (method == "DELETE") { links.Remove(reference); Save(); Answer(c, 200, new { reference, revoked = true }); return; }
            }
            Answer(c, 405, new { error = "Desteklenmeyen işlem" });
        }
        catch (Exception error) { try { Answer(c, 400, new { error = error.Message }); } catch { } }
    }

    static void Create(HttpListenerContext c, Dictionary<string, object> request)
    {
        string reference = Text(request, "reference"); int hours;
        if (!Regex.IsMatch(reference, "^[0-9a-f]{64}$") || !int.TryParse(Text(request, "expiresHours"), out hours) || hours < 1 || hours > 720) { Answer(c, 400, new { error = "reference ve 1-720 saat gerekli" }); return; }
        string token = Token(), pin = Pin();
        var link = new Link { Token = Hash(token), Pin = Hash(pin), ServiceReference = Text(request, "serviceReference"), BusinessName = Text(request, "businessName"), Status = Text(request, "status"), Note = Text(request, "note"), ExpiresUtc = DateTime.UtcNow.AddHours(hours), UpdatedUtc = DateTime.UtcNow };
        // A new link for the same reference replaces, and so revokes, the earlier one.
        lock (gate) { links[reference] = link; Save(); }
        Answer(c, 201, new { link = "http://127.0.0.1:" + port + "/#" + token, pin, expiresUtc = link.ExpiresUtc.ToString("o") });
    }

    static void View(HttpListenerContext c, Dictionary<string, object> request)
    {
        string token = Hash(Text(request, "token")), pin = Hash(Text(request, "pin"));
        lock (gate)
        {
            var link = links.Values.FirstOrDefault(x => x.Token == token);
            if (link == null || link.Pin != pin || link.ExpiresUtc < DateTime.UtcNow) { Answer(c, 403, new { error = "Bağlantı veya müşteri kodu geçersiz ya da süresi dolmuş." }); return; }
            Answer(c, 200, new { businessName = link.BusinessName, status = link.Status, note = link.Note, expiresUtc = link.ExpiresUtc.ToString("o"), updatedUtc = link.UpdatedUtc.ToString("o") });
        }
    }
}
