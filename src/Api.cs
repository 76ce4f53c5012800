/*
 * Calls a separate local viewer program over HTTP and turns its JSON replies into dictionaries.
 * Every public call first runs Ensure, which reads baseUrl and token from api.json under AppData
 * and pings the viewer; if that fails, Ensure starts the viewer executable with "--api" and polls
 * until it answers. Request then sends the call with the token as a Bearer header, and an HTTP
 * error reply becomes an ApiException carrying the status and the "error" code from the body.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Script = System.Web.Script.Serialization;

namespace CyriVex.ERechnung.OutlookAddin
{
    /// <summary>
    /// Status is the HTTP status of the failed reply, or 0 when Ensure fails before any request is
    /// made ("missing", "start"); Code is the reply's "error" field or empty.
    /// </summary>
    internal class ApiException : Exception
    {
        public int Status;
        public string Code;
        public ApiException(int status, string code, string msg) : base(msg)
        {
            Status = status;
            Code = code;
        }
    }

    // HTTP-Zugriff auf den QUADATO | E-Rechnung Viewer.  Keine Fremdbibliothek:
    // .NET Framework bringt System.Net und System.Web.Extensions mit.
    // Die E-Mail, ihre Anhänge und das Prüfergebnis verlassen den Rechner nicht.
    internal static class Api
    {
        /// <summary>
        /// The serializer's default length limit would reject large check results, so it is lifted
        /// to the maximum.
        /// </summary>
        static readonly Script.JavaScriptSerializer Json = new Script.JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// Ensure rereads this file on every polling round, so a file that appears only after the
        /// viewer has started is still found.
        /// </summary>
        static string InfoPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CYRIVEX", "E-Rechnung", "api.json");
            }
        }

        internal static string ExePath
        {
            get
            {
                // CodeBase is a file URI and LocalPath turns it into a path. The executable is
                // looked for one folder above the assembly's folder: an assembly in C:\X\addin
                // gives C:\X plus the executable name.
                string dir = Path.GetDirectoryName(new Uri(typeof(Api).Assembly.CodeBase).LocalPath);
                return Path.Combine(Path.GetDirectoryName(dir), "QUADATO E-Rechnung.exe");
            }
        }

        static Dictionary<string, object> ReadInfo()
        {
            // A missing file, unreadable JSON or any other failure yields null, which Ping treats
            // as "not running".
            try { return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(InfoPath, Encoding.UTF8)); }
            catch { return null; }
        }

        static bool Ping(Dictionary<string, object> info)
        {
            if (info == null || !info.ContainsKey("baseUrl")) return false;
            // The ping sends no token and waits at most 3 s. A bad cast, a refused connection or
            // an HTTP error status all count as unreachable.
            try { Request("GET", (string)info["baseUrl"] + "/ping", null, null, 3000); return true; }
            catch { return false; }
        }

        // Stellt sicher, dass der Viewer in seinem Schnittstellenmodus läuft.
        // Startet das Add-in ihn selbst, beendet es ihn nicht.
        static Dictionary<string, object> Ensure()
        {
            Dictionary<string, object> info = ReadInfo();
            if (Ping(info)) return info;

            if (!File.Exists(ExePath))
                throw new ApiException(0, "missing", "Der QUADATO | E-Rechnung Viewer wurde nicht gefunden: " + ExePath);

            // UseShellExecute is false, so the executable is started directly with the "--api"
            // argument and no shell association.
            var psi = new ProcessStartInfo(ExePath, "--api") { UseShellExecute = false };
            Process.Start(psi);

            // Up to 60 rounds of 500 ms give at least about 30 s of waiting. Each failed ping can
            // add up to 3 s more.
            for (int i = 0; i < 60; i++)
            {
                Thread.Sleep(500);
                info = ReadInfo();
                if (Ping(info)) return info;
            }
            throw new ApiException(0, "start",
                "Der QUADATO | E-Rechnung Viewer antwortet nicht. Bitte das Programm einmal starten und erneut versuchen.");
        }

        /// <summary>
        /// Returns the response body as text. timeout is in milliseconds and applies both to
        /// getting the response and to reading or writing the streams.
        /// </summary>
        static string Request(string method, string url, string token, string body, int timeout)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Proxy = null;                                   // kein Proxy: der Viewer läuft lokal
            req.Timeout = timeout;
            req.ReadWriteTimeout = timeout;
            if (token != null) req.Headers["Authorization"] = "Bearer " + token;
            if (body != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(body);
                req.ContentType = "application/json; charset=utf-8";
                // ContentLength must be set before the request stream is opened and written.
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException we)
            {
                var resp = we.Response as HttpWebResponse;
                // Without an HTTP response, for example on a refused connection or a timeout, the
                // original WebException is rethrown.
                if (resp == null) throw;
                string json;
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) json = sr.ReadToEnd();
                // The raw body stays the message if it is not a JSON object with "message" and
                // "error". If only "error" is missing, the message is still taken and code stays
                // empty.
                string msg = json, code = "";
                try
                {
                    var d = Json.Deserialize<Dictionary<string, object>>(json);
                    msg = Convert.ToString(d["message"]);
                    code = Convert.ToString(d["error"]);
                }
                catch { }
                // Callers branch on Status; Checker, for example, treats 402 as a notice instead
                // of an error.
                throw new ApiException((int)resp.StatusCode, code, msg);
            }
        }

        // Prüfung der übergebenen Dateien durch den Viewer.
        internal static Dictionary<string, object> Check(List<string> paths)
        {
            Dictionary<string, object> info = Ensure();
            string body = Json.Serialize(new Dictionary<string, object>
            {
                { "paths", paths }
            });
            // Allows up to 300000 ms (5 minutes) for a check.
            string r = Request("POST", (string)info["baseUrl"] + "/check", (string)info["token"], body, 300000);
            return Json.Deserialize<Dictionary<string, object>>(r);
        }

        // Fehlerbericht für eine Antwort-Mail vom Viewer anfordern.  select
        // nennt die ausgewählten Einträge, lang optional die Sprache.
        internal static Dictionary<string, object> DefectMail(List<string> paths, List<int> select, string lang)
        {
            Dictionary<string, object> info = Ensure();
            var body = new Dictionary<string, object>
            {
                { "paths", paths },
                { "select", select }
            };
            // "lang" is sent only when given; otherwise the key is left out of the body.
            if (lang != null) body["lang"] = lang;
            string r = Request("POST", (string)info["baseUrl"] + "/defect-mail", (string)info["token"],
                Json.Serialize(body), 300000);
            return Json.Deserialize<Dictionary<string, object>>(r);
        }

        // Diagnose der Schnittstelle für die Fehlersuche beim Kunden.
        internal static string Status()
        {
            Dictionary<string, object> info = Ensure();
            // The raw status body is returned unparsed, so Diagnose can print it as it is.
            return Request("GET", (string)info["baseUrl"] + "/status", (string)info["token"], null, 10000);
        }

        internal static void Open(List<string> paths)
        {
            Dictionary<string, object> info = Ensure();
            string body = Json.Serialize(new Dictionary<string, object> { { "paths", paths } });
            // The reply body is ignored; only an exception signals failure.
            Request("POST", (string)info["baseUrl"] + "/open", (string)info["token"], body, 30000);
        }
    }
}
