/*
 * Stand-in for the game's update site, which can't be had here. Usage:
 *   mono StandInSite.exe <release folder> <revision> <port>
 * It listens on 127.0.0.1 only. When it starts, it builds the release list from the folder's files
 * (those of the eight names the launcher expects that are present), signs the list's JSON bytes
 * with site-private-key.xml (RSA, SHA-256, PKCS#1 v1.5) and serves:
 *   /update/dorlemex-classic-v2/release.json        {"payload": base64 list, "signature": base64}
 *   /update/dorlemex-classic-v2/<revision>/<name>   each listed file, read from the folder
 *   /?subtopic=downloads                            a plain page listing the release
 * Anything else is 404.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class StandInSite {
    const string Channel = "dorlemex-classic-v2";
    static readonly string[] Names = { "Dorlemex.exe", "Dorlemex.pic", "DorlemexActionBar.pic", "DorlemexBrand.pic", "DorlemexSidebar.pic", "tibia.dat", "tibia.spr", "tibia.pic" };

    static void Main(string[] args) {
        string folder = Path.GetFullPath(args[0]); int revision = int.Parse(args[1]);
        var files = Names.Where(name => File.Exists(Path.Combine(folder, name))).Select(name => {
            byte[] bytes = File.ReadAllBytes(Path.Combine(folder, name));
            using (SHA256 sha = SHA256.Create()) return new { name, size = bytes.LongLength, sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() };
        }).ToArray();
        JavaScriptSerializer json = new JavaScriptSerializer();
        byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new { revision, channel = Channel, files })), signature;
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            rsa.PersistKeyInCsp = false; rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site-private-key.xml")));
            signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
        }
        byte[] release = Encoding.UTF8.GetBytes(json.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signature) }));
        string feed = "/update/" + Channel + "/", package = feed + revision + "/";
        StringBuilder page = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Downloads do Dorlemex</title></head><body><h1>Dorlemex, revisão " + revision + "</h1><ul>");
        foreach (var file in files) page.Append("<li><a href=\"" + package + file.name + "\">" + file.name + "</a>, " + file.size + " bytes</li>");
        byte[] downloads = Encoding.UTF8.GetBytes(page.Append("</ul></body></html>").ToString());

        HttpListener listener = new HttpListener(); string prefix = "http://127.0.0.1:" + int.Parse(args[2]) + "/";
        listener.Prefixes.Add(prefix); listener.Start();
        Console.WriteLine("Site do Dorlemex em " + prefix + " com a revisão " + revision + " de " + folder);
        while (true) {
            HttpListenerContext context = listener.GetContext();
            string path = context.Request.Url.AbsolutePath, query = context.Request.Url.Query;
            byte[] body = null; string type = "application/octet-stream";
            if (path == feed + "release.json" && query == "") { body = release; type = "application/json"; }
            else if (path.StartsWith(package) && query == "" && files.Any(file => file.name == path.Substring(package.Length))) body = File.ReadAllBytes(Path.Combine(folder, path.Substring(package.Length)));
            else if (path == "/" && query == "?subtopic=downloads") { body = downloads; type = "text/html; charset=utf-8"; }
            using (HttpListenerResponse response = context.Response) {
                if (body == null) { response.StatusCode = 404; continue; }
                response.ContentType = type; response.ContentLength64 = body.LongLength;
                response.OutputStream.Write(body, 0, body.Length);
            }
        }
    }
}
