using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace CyriVex.ERechnung.OutlookAddin
{
    // Von Outlook als COM-Add-in geladene Klasse.  Die Schnittstellen
    // IDTExtensibility2 und IRibbonExtensibility stammen aus den
    // Office- und Outlook-Objektbibliotheken.
    //
    // Das Add-in kopiert die Anhänge in einen temporären Arbeitsordner und
    // übergibt ihre Pfade lokal an den QUADATO | E-Rechnung Viewer.  Die E-Mail,
    // ihre Anhänge und die Prüfergebnisse verlassen den Rechner nicht.
    [ComVisible(true)]
    [Guid("7E3B5C1A-4F2D-4B8E-9A61-3C5D2E8F0B47")]
    [ProgId("CyriVex.ERechnung.OutlookAddin")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class Connect : IDTExtensibility2, IRibbonExtensibility
    {
        /// <summary>
        /// Every folder made by NewDir lies below this root, so Cleanup removes all saved
        /// attachments and .msg copies in one recursive delete.
        /// </summary>
        internal static string TempRoot = Path.Combine(Path.GetTempPath(), "quadato-erechnung-outlook");

        // Eingebaute Office-Symbole.
        const string ImgCheck = "AcceptInvitation";
        const string ImgOpen = "OpenAttach";

        // Hilfetexte (Tooltips) der Schaltflächen
        const string TipMail = "Prüft alle PDF- und XML-Anhänge der ausgewählten E-Mail mit dem QUADATO | E-Rechnung Viewer. Die Prüfung läuft nur auf diesem Rechner.";
        const string TipAtt = "Prüft nur den markierten Anhang. Klicken Sie dafür zuerst in der E-Mail auf den Anhang.";
        const string TipOpen = "Öffnet die E-Mail mit allen Anhängen im QUADATO | E-Rechnung Viewer.";
        const string TipOpenAtt = "Öffnet den markierten Anhang im QUADATO | E-Rechnung Viewer.";

        /// <summary>
        /// Outlook Application object handed over in OnConnection; cleared again in
        /// OnDisconnection, so SelectedMails can only use its ActiveExplorer fallback while the
        /// add-in is connected.
        /// </summary>
        object app;

        public void OnConnection(object Application, int ConnectMode, object AddInInst, ref Array custom)
        {
            // Stored before Cleanup and Diag.Connected, because Diag reads the Outlook version
            // from this object.
            app = Application;
            // Removes folders left over from a previous session that ended without OnBeginShutdown
            // or OnDisconnection running.
            Cleanup();
            Diag.Connected(app);
        }

        public void OnDisconnection(int RemoveMode, ref Array custom)
        {
            // Cleanup runs both here and in OnBeginShutdown; a second call finds no folder and
            // does nothing.
            Cleanup();
            app = null;
        }

        public void OnAddInsUpdate(ref Array custom) { }

        public void OnStartupComplete(ref Array custom) { }

        public void OnBeginShutdown(ref Array custom)
        {
            Cleanup();
        }

        static void Cleanup()
        {
            // Temporäre Anhänge mit Kundendaten nicht dauerhaft im Profil liegen
            // lassen.  Fehler werden bewusst geschluckt: Das Add-in darf das
            // Ausschalten von Outlook niemals blockieren.
            try
            {
                if (Directory.Exists(TempRoot))
                    Directory.Delete(TempRoot, true);
            }
            catch { }
        }

        /// <summary>
        /// Named in the onLoad attribute of the customUI XML; Outlook calls it once per ribbon that
        /// it loads.
        /// </summary>
        public void OnRibbonLoad(object ribbon)
        {
            Diag.RibbonLoaded();
        }

        // Eine Schaltfläche mit Symbol.
        static string Btn(string id, string label, string img, string action,
            string tip, bool large)
        {
            // Labels and tips are placed between single quotes without escaping, so no text passed
            // here may contain an apostrophe, an ampersand or '<', or the XML becomes invalid.
            return "<button id='" + id + "' label='" + label + "'"
                + (large ? " size='large'" : "")
                + " imageMso='" + img + "' onAction='" + action + "'"
                + " screentip='" + label + "' supertip='" + tip + "'/>";
        }

        // Gruppe "QUADATO E-Rechnung" mit den drei Schaltflächen einer E-Mail.
        // k unterscheidet die Steuerelemente je Reiter eindeutig, damit
        // keine IDs doppelt vorkommen (das würde die gesamte Menüleiste
        // beschädigen).
        static string MailGroup(string k, string label)
        {
            // Every ID is built from a fixed prefix plus k.  Example: k = "H" gives quadatoERH,
            // quadatoMailH, quadatoAttH and quadatoOpenH.
            return "<group id='quadatoER" + k + "' label='" + label + "'>"
                + Btn("quadatoMail" + k, "E-Mail prüfen", ImgCheck, "OnCheckMail", TipMail, true)
                + Btn("quadatoAtt" + k, "Anhang prüfen", ImgCheck, "OnCheckAttachment", TipAtt, true)
                + Btn("quadatoOpen" + k, "Im Viewer öffnen", ImgOpen, "OnOpenMail", TipOpen, true)
                + "</group>";
        }

        static string AttachmentTab(string k)
        {
            // The attachment contextual tab reuses the built-in TabAttachments via idMso.  Only
            // the inner group and its buttons get IDs of their own, and those must be unique in
            // the same way.
            return "<contextualTabs><tabSet idMso='TabSetAttachments'><tab idMso='TabAttachments'>"
                + "<group id='quadatoERAtt" + k + "' label='QUADATO E-Rechnung'>"
                + Btn("quadatoAttTab" + k, "Anhang prüfen", ImgCheck, "OnCheckAttachment", TipAtt, true)
                + Btn("quadatoAttOpenTab" + k, "Im Viewer öffnen", ImgOpen, "OnOpenAttachment", TipOpenAtt, true)
                + "</group></tab></tabSet></contextualTabs>";
        }

        static string AttachmentMenu(string k)
        {
            return "<contextMenu idMso='ContextMenuAttachments'>"
                + Btn("quadatoCtxAtt" + k, "Anhang prüfen (QUADATO E-Rechnung)", ImgCheck, "OnCheckAttachment", TipAtt, false)
                + Btn("quadatoCtxAttOpen" + k, "Im QUADATO E-Rechnung Viewer öffnen", ImgOpen, "OnOpenAttachment", TipOpenAtt, false)
                + "</contextMenu>";
        }

        // Oberfläche von Outlook.  RibbonID ist im Mailfenster
        // "Microsoft.Outlook.Mail.Read", im Hauptfenster
        // "Microsoft.Outlook.Explorer".
        public string GetCustomUI(string RibbonID)
        {
            // Each ribbon ID gets its own XML with its own k letters: H, T and E here, R for the
            // read window.  The context menu IDs in this branch have no suffix, because they occur
            // only once.
            if (RibbonID == "Microsoft.Outlook.Explorer")
            {
                // Reiter "Start" im Hauptfenster.
                return "<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnRibbonLoad'><ribbon>"
                    + "<tabs><tab idMso='TabMail'>" + MailGroup("H", "QUADATO E-Rechnung") + "</tab>"
                    + "<tab id='quadatoTab' label='QUADATO E-Rechnung'>" + MailGroup("T", "E-Rechnung") + "</tab></tabs>"
                    + AttachmentTab("E")
                    + "</ribbon><contextMenus>"
                    + "<contextMenu idMso='ContextMenuMailItem'>"
                    + Btn("quadatoCtxMail", "E-Mail prüfen (QUADATO E-Rechnung)", ImgCheck, "OnCheckMail", TipMail, false)
                    + Btn("quadatoCtxOpen", "Im QUADATO E-Rechnung Viewer öffnen", ImgOpen, "OnOpenMail", TipOpen, false)
                    + "</contextMenu>"
                    + "<contextMenu idMso='ContextMenuMultipleItems'>"
                    + Btn("quadatoCtxMails", "E-Mails prüfen (QUADATO E-Rechnung)", ImgCheck, "OnCheckMail", TipMail, false)
                    + "</contextMenu>"
                    + AttachmentMenu("E")
                    + "</contextMenus></customUI>";
            }

            // The read window has no mail context menu, because the open mail is reached through
            // CurrentItem.
            if (RibbonID == "Microsoft.Outlook.Mail.Read")
            {
                // Geöffnete E-Mail.
                return "<customUI xmlns='http://schemas.microsoft.com/office/2009/07/customui' onLoad='OnRibbonLoad'><ribbon>"
                    + "<tabs><tab idMso='TabReadMessage'>" + MailGroup("R", "QUADATO E-Rechnung") + "</tab></tabs>"
                    + AttachmentTab("R")
                    + "</ribbon><contextMenus>"
                    + AttachmentMenu("R")
                    + "</contextMenus></customUI>";
            }

            // Any other window, such as the compose window, gets no extra controls.
            return null;
        }

        // ---------------------------------------------------------------
        //  Schaltflächen
        // ---------------------------------------------------------------

        public void OnCheckMail(object control)
        {
            // Every button handler runs through Guard, so an exception from late-bound COM calls
            // becomes a message box and never reaches Outlook.
            Guard(delegate { CheckMail(Context(control)); });
        }

        public void OnCheckAttachment(object control)
        {
            Guard(delegate { CheckAttachment(Context(control)); });
        }

        public void OnOpenMail(object control)
        {
            Guard(delegate { OpenMail(Context(control)); });
        }

        public void OnOpenAttachment(object control)
        {
            Guard(delegate { OpenAttachment(Context(control)); });
        }

        static void Guard(Action a)
        {
            // The error is logged first and then shown; Error unwraps TargetInvocationException,
            // which InvokeMember wraps around the real COM exception.
            try { a(); }
            catch (Exception e) { Diag.Failed(e); Error(e); }
        }

        static object Context(object control)
        {
            // The ribbon passes an IRibbonControl; its Context is an Explorer, an Inspector or a
            // selection, depending on where the click came from.
            return Get(control, "Context");
        }

        // ---------------------------------------------------------------
        //  Ablauf
        // ---------------------------------------------------------------

        void CheckMail(object ctx)
        {
            // With false no .msg copies are written; the Groups and Items lists stay parallel for
            // the result form.
            Saved sel = SaveSelectedMails(ctx, false);
            if (sel.Groups.Count == 0) { Info(NoFiles(sel, false)); return; }
            // Returns at once: the check runs in the background and the results appear in a
            // separate window.
            Checker.Run(sel.Groups, sel.Items, sel.Skipped);
        }

        void CheckAttachment(object ctx)
        {
            List<object> atts = SelectedAttachments(ctx);
            if (atts.Count == 0)
            {
                // Im Mailfenster ist die Auswahl leer, solange der Anhang nicht
                // selbst ausgewählt wurde.
                Info("Es ist kein Anhang markiert.\n\n" +
                    "Klicken Sie in der E-Mail auf den Anhang oder wählen Sie „E-Mail prüfen“, um alle Anhänge zu prüfen.");
                return;
            }
            // Attachments that are not PDF, XML or mail files are skipped, so the selection may
            // still produce no group.
            Saved one = SaveAttachments(atts);
            if (one.Groups.Count == 0) { Info(NoFiles(one, true)); return; }
            Checker.Run(one.Groups, one.Items, one.Skipped);
        }

        void OpenMail(object ctx)
        {
            Saved sel = SaveSelectedMails(ctx, true);
            // Prefer the saved .msg copies, so the viewer gets each mail together with all its
            // attachments.  A mail whose copy failed comes as its single attachment files.
            List<string> files = sel.Mails.Count > 0 ? sel.Mails : Flat(sel.Groups);
            // Also true when the mails were saved: saveMail only writes a .msg for mails that have
            // at least one matching attachment, so no files means no mail either.
            if (files.Count == 0) { Info(NoFiles(sel, false)); return; }
            Checker.Open(files);
        }

        void OpenAttachment(object ctx)
        {
            List<object> atts = SelectedAttachments(ctx);
            if (atts.Count == 0) { Info("Es ist kein Anhang markiert. Klicken Sie in der E-Mail auf den Anhang."); return; }
            Saved one = SaveAttachments(atts);
            if (one.Groups.Count == 0) { Info(NoFiles(one, true)); return; }
            Checker.Open(Flat(one.Groups));
        }

        /// <summary>
        /// Joins the groups in order into one list; an empty list of groups gives an empty list.
        /// </summary>
        static List<string> Flat(List<List<string>> groups)
        {
            List<string> all = new List<string>();
            foreach (List<string> g in groups) all.AddRange(g);
            return all;
        }

        static string NoFiles(Saved sel, bool attachment)
        {
            // The leading phrase is shared by both sentences; attachment chooses between singular
            // "file" and plural "attachments".
            string reason = attachment ? "Der markierte Anhang ist" : "Die Auswahl enthält";
            string msg = attachment
                ? reason + " keine PDF- oder XML-Datei."
                : reason + " keine PDF- oder XML-Anhänge.";
            // Lists names the user would expect to be checked.  Images never appear here, because
            // SaveAttachment leaves them out of skipped.
            if (sel.Skipped.Count > 0)
                msg += "\n\nNicht geprüft: " + string.Join(", ", sel.Skipped.ToArray());
            return msg;
        }

        // ---------------------------------------------------------------
        //  Aus Outlook herausholen
        // ---------------------------------------------------------------

        internal static string NewDir()
        {
            // Kurzer Name: Unter Windows ist der Pfad samt .msg-Kopie auf 260
            // Zeichen begrenzt.  Ein langer Betreff verhindert sonst
            // stillschweigend das Speichern, und der Anhang fehlt.
            string dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N").Substring(0, 12));
            // A 12-character folder name from a GUID, so calls that follow each other do not share
            // a folder.
            Directory.CreateDirectory(dir);
            return dir;
        }

        static List<object> SelectedAttachments(object ctx)
        {
            List<object> r = new List<object>();
            // An Inspector or Explorer offers AttachmentSelection; when the context is itself an
            // attachment selection, the property is missing and the context is used directly.
            object sel = TryGet(ctx, "AttachmentSelection") ?? ctx;
            // A missing Count gives 0, so an unknown context yields an empty list instead of an
            // exception.
            int n = ToInt(TryGet(sel, "Count"));
            // Outlook collections start at index 1.
            for (int i = 1; i <= n; i++)
            {
                object a = Call(sel, "Item", i);
                // Only entries that have a FileName are kept, which filters out selected objects
                // that are not attachments.
                if (TryGet(a, "FileName") != null) r.Add(a);
            }
            return r;
        }

        // Ausgewählte E-Mails.  Liefert der Kontext keine Auswahl, wird die
        // Auswahl des aktiven Explorers verwendet.
        List<object> SelectedMails(object ctx)
        {
            List<object> r = new List<object>();

            // Geöffnetes Mailfenster (Microsoft.Outlook.Mail.Read): Hier
            // liefert der Reiter keine Auswahl, sondern die E-Mail selbst.
            object open = TryGet(ctx, "CurrentItem");
            // An open mail takes precedence over any selection, and only this one item is
            // returned.
            if (open != null) { r.Add(open); return r; }

            object sel = TryGet(ctx, "Selection");
            // Order of sources: the context's Selection, then the context itself if it is a
            // collection (multiple selection menu), and last the active explorer.  Unlike the
            // earlier reads, Get here throws when nothing fits.
            if (sel == null)
                sel = TryGet(ctx, "Count") != null
                    ? ctx
                    : Get(Call(app, "ActiveExplorer"), "Selection");
            int n = ToInt(Get(sel, "Count"));
            for (int i = 1; i <= n; i++) r.Add(Call(sel, "Item", i));
            return r;
        }

        // Speichert die Anhänge aller E-Mails der Auswahl.  Je E-Mail eine
        // Gruppe.
        Saved SaveSelectedMails(object ctx, bool saveMail)
        {
            Saved s = new Saved();
            string dir = NewDir();
            int n = 0;
            foreach (object item in SelectedMails(ctx))
            {
                // Items without an Attachments property, such as meeting requests, are skipped,
                // and no group is created for them.
                object atts = TryGet(item, "Attachments");   // z. B. Termineinladung: keine
                if (atts == null) continue;
                // One shared counter n runs across all mails, so every file gets its own numbered
                // subfolder in the same dir even when names repeat.
                int count = ToInt(Get(atts, "Count"));
                List<string> files = new List<string>();
                for (int i = 1; i <= count; i++)
                    SaveAttachment(Call(atts, "Item", i), dir, ref n, files, s.Skipped);
                // Mails with no matching attachment produce no group, no Items entry and no .msg
                // copy, so Groups[i] always belongs to Items[i].
                if (files.Count == 0) continue;

                s.Groups.Add(files);
                s.Items.Add(item);

                if (saveMail)
                {
                    try
                    {
                        string subj = Convert.ToString(Get(item, "Subject"));
                        // Numbered with the same counter so the name cannot clash with an
                        // attachment subfolder.  Example: attachments in 0 and 1, then the mail is
                        // written as 2_Rechnung.msg.
                        string p = Path.Combine(dir, (n++) + "_" +
                            Safe(string.IsNullOrEmpty(subj) ? "E-Mail" : subj) + ".msg");
                        // 9 is the olMSGUnicode value of the SaveAs type argument.
                        Call(item, "SaveAs", p, 9);   // olMSGUnicode
                        s.Mails.Add(p);
                    }
                    // A mail that cannot be saved is handed on by its attachments.
                    catch (Exception e) { Diag.Failed(e); s.Mails.AddRange(files); }
                }
            }
            return s;
        }

        static Saved SaveAttachments(List<object> atts)
        {
            Saved s = new Saved();
            string dir = NewDir();
            int n = 0;
            List<string> files = new List<string>();
            foreach (object a in atts) SaveAttachment(a, dir, ref n, files, s.Skipped);
            if (files.Count > 0)
            {
                s.Groups.Add(files);
                // All selected attachments form one group, and its item is the Parent (the mail)
                // of the first attachment.  The selection is expected to come from a single mail.
                s.Items.Add(atts.Count > 0 ? TryGet(atts[0], "Parent") : null);
            }
            return s;
        }

        static void SaveAttachment(object a, string dir, ref int n, List<string> into, List<string> skipped)
        {
            string name = "";
            try
            {
                // 1 = olByValue (embedded file), 5 = olEmbeddeditem (attached Outlook item).
                // Links and OLE objects are dropped without a message.
                int type = ToInt(Get(a, "Type"));              // olAttachmentType
                name = Convert.ToString(Get(a, "FileName"));
                // olEmbeddeditem (5) sind angehängte E-Mails.  Die Endung wird
                // ergänzt, damit der Viewer sie als *.msg erkennt.
                bool embedded = type == 5;
                // This return happens after name has been read, but the name is not recorded in
                // skipped.
                if (type != 1 /*olByValue*/ && !embedded) return;   // keine Links oder Grafiken

                if (embedded && !name.EndsWith(".msg", StringComparison.OrdinalIgnoreCase))
                    name += ".msg";

                // Comparison in lower case, so INVOICE.PDF counts as well.
                string ext = Path.GetExtension(name).ToLowerInvariant();
                if (ext != ".pdf" && ext != ".xml" && ext != ".msg" && ext != ".eml")
                {
                    // Images (often signature logos) are left out silently; all other types are
                    // listed as not checked.
                    if (ext != ".png" && ext != ".jpg" && ext != ".jpeg" && ext != ".gif" && ext != ".bmp")
                        skipped.Add(name);   // Bilder werden stillschweigend übergangen
                    return;
                }
                // Each file gets its own numbered subfolder, so two attachments with the same name
                // do not overwrite each other.
                string sub = Path.Combine(dir, (n++).ToString());
                Directory.CreateDirectory(sub);
                // Cleaned with Safe; FileName may contain characters that are not allowed in
                // paths.  The extension stays apart, so that cutting keeps it.
                string f = Path.Combine(sub, Safe(name.Substring(0, name.Length - ext.Length)) + Path.GetExtension(name));
                Call(a, "SaveAsFile", f);
                into.Add(f);
            }
            catch (Exception e)
            {
                Diag.Failed(e);
                // If the failure came before FileName was read, nothing can be reported, and the
                // attachment vanishes without a message.
                if (name.Length > 0) skipped.Add(name);
            }
        }

        internal static string Safe(string s)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
                sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 ? c : '_');
            // Spaces and dots at both ends are removed, since Windows drops trailing ones anyway.
            string r = sb.ToString().Trim().Trim('.');
            // Limited to 120 characters so the path stays below the Windows length limit together
            // with the temp folder.  Callers add the extension after cutting.
            if (r.Length > 120) r = r.Substring(0, 120);
            // A name that is empty after cleaning (for example "...") gets a fixed fallback name.
            return r.Length == 0 ? "datei" : r;
        }

        // ---------------------------------------------------------------
        //  Outlook-Zugriff über Reflection (Spätbindung)
        // ---------------------------------------------------------------

        internal static object Get(object o, string prop)
        {
            // Late binding through IDispatch.  An exception in the COM member arrives as
            // TargetInvocationException, which Error and Diag.Failed unwrap.
            return o.GetType().InvokeMember(prop, BindingFlags.GetProperty, null, o, null);
        }

        internal static object Call(object o, string m, params object[] a)
        {
            return o.GetType().InvokeMember(m, BindingFlags.InvokeMethod, null, o, a);
        }

        internal static void Set(object o, string prop, object v)
        {
            o.GetType().InvokeMember(prop, BindingFlags.SetProperty, null, o, new object[] { v });
        }

        internal static object TryGet(object o, string prop)
        {
            // Any error, including a missing property, gives null; callers treat that as "not
            // available".
            try { return Get(o, prop); }
            catch { return null; }
        }

        static int ToInt(object o)
        {
            // null counts as 0; other values go through Convert, which throws on non-numeric
            // values.
            return o == null ? 0 : Convert.ToInt32(o);
        }

        // ---------------------------------------------------------------
        //  Rückmeldung
        // ---------------------------------------------------------------

        internal static void Info(string msg)
        {
            MessageBox.Show(msg, "QUADATO | E-Rechnung", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        internal static void Error(Exception e)
        {
            // Shows the COM message instead of the generic reflection wrapper text.
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            MessageBox.Show(inner.Message, "QUADATO | E-Rechnung", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Antwort wird vorbereitet (nicht gesendet).  Der Fehlerbericht
        // steht als Text ganz oben – genau dort, wo ihn der Empfänger
        // zuerst liest.
        internal static void OpenReply(object mail, string subject, string text)
        {
            object reply = Call(mail, "Reply");
            if (!string.IsNullOrEmpty(subject)) Set(reply, "Subject", subject);
            // Display comes before reading the body: only then does the reply contain the quoted
            // text and signature, which the report is placed above.
            Call(reply, "Display");

            // If BodyFormat cannot be read, fmt is 0 and the HTML branch is taken.
            int fmt = ToInt(TryGet(reply, "BodyFormat"));
            if (fmt == 1)   // olFormatPlain
                Set(reply, "Body", text + "\r\n\r\n" + Convert.ToString(Get(reply, "Body")));
            else
                Set(reply, "HTMLBody", InsertAtTop(Convert.ToString(Get(reply, "HTMLBody")), text));
        }

        internal static string InsertAtTop(string html, string text)
        {
            // The report goes into its own block with a fixed font, so it does not take on the
            // styles of the quoted mail.
            StringBuilder sb = new StringBuilder("<div style=\"font-family:Calibri,Arial,sans-serif;font-size:11pt\">");
            // Führende Leerzeichen bleiben erhalten (Einrückung); in HTML gingen sie sonst verloren.
            foreach (string l in text.Replace("\r\n", "\n").Split('\n'))
            {
                string t = l.TrimStart(' ');
                // Each leading space becomes one &nbsp;.  Example: "  Summe" gives two &nbsp;
                // followed by "Summe".  Tabs are not converted.
                for (int i = l.Length - t.Length; i > 0; i--) sb.Append("&nbsp;");
                // Encoded so that '<' or '&' in the report text do not end up as markup.
                sb.Append(System.Net.WebUtility.HtmlEncode(t)).Append("<br>\r\n");
            }
            sb.Append("</div><br>\r\n");

            int b = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
            // Inserted after the '>' of the opening body tag, not after "<body", because the tag
            // may carry attributes.
            int end = b < 0 ? -1 : html.IndexOf('>', b);
            // Without a body tag the block is placed in front of the whole HTML.
            return end >= 0 ? html.Insert(end + 1, sb.ToString()) : sb + html;
        }

        // Bericht für die Fehlersuche am Arbeitsplatz.  Fügt einer Mail nichts
        // bei; er fasst nur den Stand der Anbindung zusammen.
        public string Diagnose()
        {
            StringBuilder b = new StringBuilder();
            // The assembly version; Diag instead records the file version.
            b.AppendLine("Add-in-Version: " + typeof(Connect).Assembly.GetName().Version);
            b.AppendLine("Viewer: " + Api.ExePath + (File.Exists(Api.ExePath) ? "" : " (nicht gefunden)"));
            // Api.Status may start the viewer and wait for it; any error ends up in the report
            // rather than being thrown.
            try { b.AppendLine("Schnittstelle: " + Api.Status()); }
            catch (Exception e) { b.AppendLine("Schnittstelle: Fehler – " + e.Message); }
            return b.ToString();
        }

        // Test ohne Outlook: prüft die übergebenen Pfade.
        public string TestCheck(string paths)
        {
            try
            {
                // Paths are separated by '|', which cannot appear in Windows paths.
                Dictionary<string, object> r = Api.Check(new List<string>(paths.Split('|')));
                StringBuilder sb = new StringBuilder();
                // A JSON array is deserialized by JavaScriptSerializer as ArrayList, and its
                // objects as Dictionary<string, object>.
                ArrayList results = r["results"] as ArrayList;
                if (results != null)
                    foreach (object o in results)
                        sb.AppendLine(Convert.ToString(((Dictionary<string, object>)o)["report"]));
                return sb.ToString();
            }
            catch (Exception e) { return "Fehler: " + e.Message; }
        }

        // Test der Anhang-Gruppierung (Dateinamen je Gruppe).
        public string TestCollect(object context, string scope)
        {
            // "attachment" saves the attachment selection; "open" also writes .msg copies; any
            // other value saves only the attachments of the mails.
            Saved s = scope == "attachment"
                ? SaveAttachments(SelectedAttachments(context))
                : SaveSelectedMails(context, scope == "open");
            List<string> g = new List<string>();
            foreach (List<string> grp in s.Groups)
            {
                List<string> names = new List<string>();
                foreach (string f in grp) names.Add(Path.GetFileName(f));
                g.Add(string.Join("+", names.ToArray()));
            }
            List<string> m = new List<string>();
            foreach (string f in s.Mails) m.Add(Path.GetFileName(f));
            // Only file names are returned, without the random temp folders.
            return string.Join(" | ", g.ToArray()) + " || Mails: " + string.Join(",", m.ToArray())
                + " || Nicht geprüft: " + string.Join(",", s.Skipped.ToArray());
        }

        // Outlook loads every add-in listed under this key of the current user.
        static string AddinKey(Type t)
        {
            return @"Software\Microsoft\Office\Outlook\Addins\" + Marshal.GenerateProgIdForType(t);
        }

        [ComRegisterFunction]
        public static void Register(Type t)
        {
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(AddinKey(t)))
            {
                k.SetValue("FriendlyName", "QUADATO | E-Rechnung");
                k.SetValue("Description", "Prüft PDF- und XML-Anhänge mit dem QUADATO | E-Rechnung Viewer.");
                // 3 = load at start of Outlook and keep loaded.
                k.SetValue("LoadBehavior", 3, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        [ComUnregisterFunction]
        public static void Unregister(Type t)
        {
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(AddinKey(t), false);
        }

        internal class Saved
        {
            /// <summary>
            /// Groups, Items and Mails are filled per mail in step.  Skipped gathers names from all
            /// groups.
            /// </summary>
            public List<List<string>> Groups = new List<List<string>>();
            public List<object> Items = new List<object>();   // COM-Objekt der E-Mail je Gruppe
            public List<string> Mails = new List<string>();
            public List<string> Skipped = new List<string>();
        }
    }
}
