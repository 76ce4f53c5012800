// Stand-in for the local e-invoice viewer, a separate program that can't run here. Started with
// --api, as Api.Ensure starts it, it writes api.json where Api reads it and serves the HTTP
// interface that the add-in calls: /ping, /status, /check, /defect-mail and /open. Its check reads
// CII and UBL invoices (also embedded in a PDF) and tests the mandatory fields and the Leitweg-ID.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace CyriVex.ERechnung.Viewer
{
    /// <summary>
    /// Serves the viewer's HTTP interface on a free loopback port, which it finds by briefly
    /// opening a listener on port 0, and writes the base URL and a random token to api.json. Each
    /// request runs on the thread pool. Route answers /ping without a token and requires the Bearer
    /// token for every other call. A Fail is turned into a JSON error with its status. Check reads
    /// invoice XML from an .xml file or from a PDF stream and tests five mandatory fields and the
    /// Leitweg-ID. DefectMail reruns the check and builds a reply from the selected objectionable
    /// results.
    /// </summary>
    class Fail : Exception
    {
        public readonly int Status;
        public readonly string Code;
        public Fail(int status, string code, string message) : base(message) { Status = status; Code = code; }
    }

    static class Program
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static string token;
        static int port, checkedFiles;

        static int Main(string[] args)
        {
            if (Array.IndexOf(args, "--api") < 0) { Console.Error.WriteLine("Stand-in: nur mit --api."); return 2; }
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            token = Guid.NewGuid().ToString("N");
            string info = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CYRIVEX", "E-Rechnung", "api.json");
            Directory.CreateDirectory(Path.GetDirectoryName(info));
            File.WriteAllText(info, Json.Serialize(new Dictionary<string, object> { { "baseUrl", "http://127.0.0.1:" + port }, { "token", token } }));
            Console.WriteLine("API: http://127.0.0.1:" + port);
            while (true)
            {
                HttpListenerContext c = http.GetContext();
                ThreadPool.QueueUserWorkItem(delegate { Serve(c); });
            }
        }

        static Dictionary<string, object> Map(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        static void Serve(HttpListenerContext c)
        {
            int status = 200;
            object answer;
            try { answer = Route(c.Request); }
            catch (Fail f) { status = f.Status; answer = Map("error", f.Code, "message", f.Message); }
            catch (Exception e) { status = 500; answer = Map("error", "internal", "message", e.Message); }
            byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(answer));
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = data.Length;
            c.Response.OutputStream.Write(data, 0, data.Length);
            c.Response.Close();
        }

        static object Route(HttpListenerRequest r)
        {
            string route = r.HttpMethod + " " + r.Url.AbsolutePath;
            if (route == "GET /ping") return Map("ok", true);
            if (r.Headers["Authorization"] != "Bearer " + token) throw new Fail(401, "unauthorized", "Fehlendes oder falsches Token.");
            switch (route)
            {
                case "GET /status": return Map("mode", "api (Stand-in)", "port", port, "checked", checkedFiles);
                case "POST /check": return CheckAll(Body(r), "de");
                case "POST /defect-mail": return DefectMail(Body(r));
                case "POST /open": return Open(Strings(Body(r), "paths"));
            }
            throw new Fail(404, "not_found", "Unbekannter Aufruf: " + route);
        }

        static Dictionary<string, object> Body(HttpListenerRequest r)
        {
            string text;
            using (var sr = new StreamReader(r.InputStream, Encoding.UTF8)) text = sr.ReadToEnd();
            try { return Json.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
            catch (Exception) { throw new Fail(400, "bad_request", "Der Inhalt ist kein JSON."); }
        }

        static List<string> Strings(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) && v is ArrayList ? ((ArrayList)v).Cast<object>().Select(Convert.ToString).ToList() : new List<string>();
        }

        static object Open(List<string> paths)
        {
            foreach (string p in paths)
                if (!File.Exists(p)) throw new Fail(404, "not_found", "Datei nicht gefunden: " + p);
            foreach (string p in paths) Console.WriteLine("geöffnet: " + p);
            return Map("opened", paths.Count);
        }

        // ----- check -----

        // German and English texts, by rule or purpose.
        static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]>
        {
            { "BR-02", new[] { "Rechnungsnummer (BT-1) fehlt", "Invoice number (BT-1) is missing" } },
            { "BR-03", new[] { "Rechnungsdatum (BT-2) fehlt", "Invoice issue date (BT-2) is missing" } },
            { "BR-05", new[] { "Währung (BT-5) fehlt", "Invoice currency code (BT-5) is missing" } },
            { "BR-06", new[] { "Name des Verkäufers (BT-27) fehlt", "Seller name (BT-27) is missing" } },
            { "BR-15", new[] { "Zahlbetrag (BT-115) fehlt", "Amount due for payment (BT-115) is missing" } },
            { "XML-SYNTAX", new[] { "Die XML-Datei ist nicht wohlgeformt", "The XML file is not well-formed" } },
            { "LEITWEG-FORMAT", new[] { "Die Leitweg-ID {0} hat kein gültiges Format", "The Leitweg ID {0} has an invalid format" } },
            { "LEITWEG-PRÜFZIFFER", new[] { "Die Prüfziffer der Leitweg-ID {0} ist falsch", "The check digits of the Leitweg ID {0} are wrong" } },
            { "no_einvoice", new[] { "Die Datei enthält keine strukturierten Rechnungsdaten. Bitte senden Sie uns die Rechnung als E-Rechnung (XRechnung oder ZUGFeRD).",
                "The file contains no structured invoice data. Please send us the invoice as an e-invoice (XRechnung or ZUGFeRD)." } },
            { "subject", new[] { "Rückfrage zu Ihrer Rechnung", "Query about your invoice" } },
            { "hello", new[] { "Guten Tag,", "Hello," } },
            { "intro", new[] { "bei der Prüfung Ihrer Rechnung haben wir Folgendes festgestellt:", "when checking your invoice, we found the following:" } },
            { "invoice", new[] { "Rechnung", "invoice" } },
            { "ask", new[] { "Bitte senden Sie uns eine berichtigte Rechnung.", "Please send us a corrected invoice." } },
            { "bye", new[] { "Mit freundlichen Grüßen", "Kind regards" } },
        };

        /// <summary>
        /// Only these five EN 16931 business rules are tested, in the same order as the values
        /// array in Check; the standard defines many more.
        /// </summary>
        static readonly string[] FieldRules = { "BR-02", "BR-03", "BR-05", "BR-06", "BR-15" };
        const string Scope = "Prüfumfang: XML-Syntax, Pflichtangaben und Leitweg-ID; keine Schematron-Prüfung.";

        static string Text(string key, string lang, string arg = "")
        {
            return string.Format(T[key][lang == "de" ? 0 : 1], arg);
        }

        static Dictionary<string, object> CheckAll(Dictionary<string, object> body, string lang)
        {
            var results = new ArrayList();
            var errors = new ArrayList();
            foreach (string p in Strings(body, "paths"))
            {
                byte[] data;
                try { data = File.ReadAllBytes(p); }
                catch (Exception e) { errors.Add(Map("path", p, "message", e.Message)); continue; }
                Interlocked.Increment(ref checkedFiles);
                results.Add(Check(Path.GetFileName(p), data, lang));
            }
            return Map("results", results, "errors", errors);
        }

        // First element named path[0], then below it the first named path[1], and so on.
        static string V(XElement e, params string[] path)
        {
            foreach (string n in path) e = e == null ? null : e.Descendants().FirstOrDefault(x => x.Name.LocalName == n);
            return e == null ? "" : e.Value.Trim();
        }

        static Dictionary<string, object> Check(string name, byte[] data, string lang)
        {
            bool pdf = data.Length > 4 && Encoding.ASCII.GetString(data, 0, 5) == "%PDF-";
            string xml = pdf ? EmbeddedXml(data) : Path.GetExtension(name).ToLowerInvariant() == ".xml" ? Encoding.UTF8.GetString(data) : null;
            XElement root = null;
            string syntax = null;
            if (xml != null)
                try { root = XDocument.Parse(xml.Trim('\uFEFF', '\0', ' ', '\t', '\r', '\n')).Root; }
                catch (Exception e) { syntax = e.Message; }
            string kind = root == null ? null
                : root.Name.LocalName == "CrossIndustryInvoice" ? "CII"
                : root.Name.NamespaceName.StartsWith("urn:oasis:names:specification:ubl:schema:xsd:") && (root.Name.LocalName == "Invoice" || root.Name.LocalName == "CreditNote") ? "UBL"
                : null;
            var checks = new ArrayList();
            var findings = new ArrayList();
            var report = new StringBuilder("Datei: " + name + "\r\n");
            if (kind == null && syntax == null)
            {
                string none = "Die Datei enthält keine strukturierten Rechnungsdaten.";
                report.Append("Ergebnis: Keine E-Rechnung\r\n" + none);
                return Map("files", new ArrayList { Map("name", name) }, "checks", checks, "findings", findings, "report", report.ToString(),
                    "result", Map("status", "none", "code", "no_einvoice", "title", "Keine E-Rechnung", "text", none, "scope", Scope));
            }
            checks.Add(Map("id", "syntax", "label", "XML-Syntax", "status", syntax == null ? "ok" : "fail", "detail", syntax ?? "wohlgeformt"));
            Dictionary<string, object> invoice = null;
            if (syntax != null) findings.Add(Map("rule", "XML-SYNTAX", "severity", "error", "message", Text("XML-SYNTAX", lang)));
            else
            {
                bool cii = kind == "CII";
                string date = cii ? V(root, "ExchangedDocument", "IssueDateTime") : V(root, "IssueDate");
                DateTime d;
                if (DateTime.TryParseExact(date, "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out d)) date = d.ToString("yyyy-MM-dd");
                string[] values =
                {
                    cii ? V(root, "ExchangedDocument", "ID") : V(root, "ID"), date,
                    cii ? V(root, "InvoiceCurrencyCode") : V(root, "DocumentCurrencyCode"),
                    cii ? V(root, "SellerTradeParty", "Name") : V(root, "AccountingSupplierParty", "RegistrationName"),
                    cii ? V(root, "DuePayableAmount") : V(root, "PayableAmount")
                };
                string country = cii ? V(root, "SellerTradeParty", "CountryID") : V(root, "AccountingSupplierParty", "IdentificationCode");
                string buyer = V(root, "BuyerReference");
                var missing = new List<string>();
                for (int i = 0; i < values.Length; i++)
                    if (values[i].Length == 0)
                    {
                        missing.Add(Text(FieldRules[i], lang));
                        findings.Add(Map("rule", FieldRules[i], "severity", "error", "message", Text(FieldRules[i], lang)));
                    }
                checks.Add(Map("id", "fields", "label", "Pflichtangaben", "status", missing.Count == 0 ? "ok" : "fail",
                    "detail", missing.Count == 0 ? "vollständig" : string.Join("; ", missing)));
                // A buyer reference that begins like a Leitweg-ID is checked as one.
                if (Regex.IsMatch(buyer, @"^\d{2,12}-"))
                {
                    string rule = !Regex.IsMatch(buyer, @"^\d{2,12}(-[A-Za-z0-9]{1,30})?-\d{2}$") ? "LEITWEG-FORMAT"
                        : Mod97(buyer.Replace("-", "")) != 1 ? "LEITWEG-PRÜFZIFFER" : null;
                    checks.Add(Map("id", "leitweg", "label", "Leitweg-ID", "status", rule == null ? "ok" : "warn",
                        "detail", rule == null ? buyer : Text(rule, lang, buyer)));
                    if (rule != null) findings.Add(Map("rule", rule, "severity", "warning", "message", Text(rule, lang, buyer)));
                }
                invoice = Map("number", values[0], "issueDate", values[1], "currency", values[2], "buyerReference", buyer,
                    "seller", Map("name", values[3], "country", country), "totals", Map("payable", values[4]));
            }
            bool invalid = findings.Cast<Dictionary<string, object>>().Any(f => (string)f["severity"] == "error");
            string title = "Technische Prüfung: " + (invalid ? "fehlerhaft" : "bestanden");
            string text = syntax != null ? "Die XML-Datei ist nicht wohlgeformt." : "E-Rechnung im Format " + kind + (pdf ? ", in PDF eingebettet." : ".");
            report.Append("Ergebnis: " + title + "\r\n" + text + "\r\n");
            if (invoice != null)
                report.Append("Rechnung " + invoice["number"] + " vom " + invoice["issueDate"] + " · " + ((Dictionary<string, object>)invoice["seller"])["name"]
                    + " · Zahlbetrag " + ((Dictionary<string, object>)invoice["totals"])["payable"] + " " + invoice["currency"] + "\r\n");
            foreach (Dictionary<string, object> c in checks)
                report.Append(((string)c["status"] == "ok" ? "✓ " : (string)c["status"] == "fail" ? "✗ " : "! ") + c["label"] + ": " + c["detail"] + "\r\n");
            foreach (Dictionary<string, object> f in findings)
                report.Append("[" + f["rule"] + "] " + f["severity"] + ": " + f["message"] + "\r\n");
            var result = Map("files", new ArrayList { Map("name", name) }, "checks", checks, "findings", findings, "report", report.ToString(),
                "result", Map("status", invalid ? "invalid" : "valid", "code", "einvoice", "title", title, "text", text, "scope", Scope));
            if (invoice != null) result["invoice"] = invoice;
            return result;
        }

        // ISO 7064 MOD 97-10 over digits and letters (A = 10 … Z = 35); a correct ID gives 1.
        static int Mod97(string s)
        {
            int r = 0;
            foreach (char ch in s.ToUpperInvariant())
            {
                int v = char.IsDigit(ch) ? ch - '0' : ch - 'A' + 10;
                r = (r * (v > 9 ? 100 : 10) + v) % 97;
            }
            return r;
        }

        // The XML of the first PDF stream (plain or FlateDecode) that holds a CII or UBL invoice.
        static string EmbeddedXml(byte[] pdf)
        {
            string raw = Encoding.GetEncoding(28591).GetString(pdf);   // one character per byte
            // Streams are found by searching the raw bytes for the keyword, not through the
            // cross-reference table as a PDF reader does. Filters other than FlateDecode are not
            // applied, so such streams are read undecoded.
            for (int s = raw.IndexOf("stream"); s >= 0; s = raw.IndexOf("stream", s + 6))
            {
                if (s >= 3 && raw.Substring(s - 3, 3) == "end") continue;
                int start = s + 6;
                if (start < raw.Length && raw[start] == '\r') start++;
                if (start < raw.Length && raw[start] == '\n') start++;
                int end = raw.IndexOf("endstream", start);
                if (end < 0) break;
                int obj = raw.LastIndexOf("obj", s);
                bool flate = obj >= 0 && raw.IndexOf("/FlateDecode", obj, s - obj) >= 0;
                byte[] data = new byte[end - start];
                Array.Copy(pdf, start, data, 0, data.Length);
                s = end;
                string text;
                try { text = Encoding.UTF8.GetString(flate ? Inflate(data) : data); }
                catch (Exception) { continue; }
                if (text.Contains("CrossIndustryInvoice") || text.Contains("urn:oasis:names:specification:ubl:schema:xsd:")) return text;
            }
            return null;
        }

        static byte[] Inflate(byte[] z)
        {
            // Skips the two-byte zlib header; DeflateStream reads the raw deflate data behind it.
            using (var d = new DeflateStream(new MemoryStream(z, 2, z.Length - 2), CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                d.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // ----- reply text -----

        static bool Objectionable(Dictionary<string, object> r)
        {
            var result = (Dictionary<string, object>)r["result"];
            return (string)result["code"] == "no_einvoice" || (string)result["status"] == "invalid"
                || ((ArrayList)r["findings"]).Cast<Dictionary<string, object>>().Any(f => (string)f["severity"] == "error" || ((string)f["rule"]).StartsWith("LEITWEG"));
        }

        static object DefectMail(Dictionary<string, object> body)
        {
            var all = (ArrayList)CheckAll(body, "de")["results"];
            var picked = Strings(body, "select").Select(int.Parse).Where(i => i >= 0 && i < all.Count)
                .Select(i => (Dictionary<string, object>)all[i]).Where(Objectionable).ToList();
            if (picked.Count == 0) return Map("empty", true);
            object chosen;
            string lang = body.TryGetValue("lang", out chosen) ? (Convert.ToString(chosen) == "de" ? "de" : "en") : null;
            if (lang == null)
            {
                var inv = picked.Where(r => r.ContainsKey("invoice")).Select(r => (Dictionary<string, object>)r["invoice"]).FirstOrDefault();
                string country = inv == null ? "" : (string)((Dictionary<string, object>)inv["seller"])["country"];
                lang = country == "" || country == "DE" || country == "AT" || country == "CH" ? "de" : "en";
            }
            var numbers = new List<string>();
            var b = new StringBuilder(Text("hello", lang) + "\r\n\r\n" + Text("intro", lang) + "\r\n\r\n");
            foreach (var r in picked)
            {
                string file = (string)((Dictionary<string, object>)((ArrayList)r["files"])[0])["name"];
                if ((string)((Dictionary<string, object>)r["result"])["code"] == "no_einvoice") { b.Append(file + ":\r\n  - " + Text("no_einvoice", lang) + "\r\n"); continue; }
                var inv = r.ContainsKey("invoice") ? (Dictionary<string, object>)r["invoice"] : Map("number", "", "buyerReference", "");
                string number = (string)inv["number"];
                if (number != "") numbers.Add(number);
                b.Append(file + (number != "" ? " (" + Text("invoice", lang) + " " + number + ")" : "") + ":\r\n");
                foreach (Dictionary<string, object> f in (ArrayList)r["findings"])
                    b.Append("  - " + Text((string)f["rule"], lang, (string)inv["buyerReference"]) + " (" + f["rule"] + ")\r\n");
            }
            b.Append("\r\n" + Text("ask", lang) + "\r\n\r\n" + Text("bye", lang) + "\r\n");
            string subject = Text("subject", lang) + (numbers.Count == 1 ? " " + numbers[0] : "");
            return Map("empty", false, "subject", subject, "body", b.ToString());
        }
    }
}
