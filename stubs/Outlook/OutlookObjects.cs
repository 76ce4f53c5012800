// Stand-in for Outlook's object model (Outlook can't run here): only the members that the
// add-in's Connect, ResultForm and Diag call, over mails read with MimeKit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MimeKit;

namespace Outlook
{
    public class Application
    {
        public string Version { get { return "16.0.0.0"; } }
        internal readonly Explorer Explorer = new Explorer();
        public Explorer ActiveExplorer() { return Explorer; }
    }

    public class Explorer
    {
        public Selection Selection { get; set; } = new Selection();
        public AttachmentSelection AttachmentSelection { get; set; } = new AttachmentSelection();
    }

    public class Inspector
    {
        public MailItem CurrentItem { get; set; }
        public AttachmentSelection AttachmentSelection { get; set; } = new AttachmentSelection();
    }

    // Outlook's collections count from 1.
    public class Selection
    {
        readonly List<object> items;
        public Selection(params object[] items) { this.items = items.ToList(); }
        public int Count { get { return items.Count; } }
        public object Item(int i) { return items[i - 1]; }
    }

    public class AttachmentSelection : Selection
    {
        public AttachmentSelection(params object[] items) : base(items) { }
    }

    public class Attachments : Selection
    {
        public Attachments(params object[] items) : base(items) { }
    }

    // What a ribbon or menu callback gets: the button's id and where the click came from.
    public class RibbonControl
    {
        public string Id { get; set; }
        public object Context { get; set; }
    }

    public class Attachment
    {
        readonly MimeEntity part;
        public Attachment(MailItem parent, MimeEntity part) { Parent = parent; this.part = part; }
        public MailItem Parent { get; private set; }
        // 1 = a file, 5 = an attached mail, named by its subject.
        public int Type { get { return part is MessagePart ? 5 : 1; } }
        public string FileName { get { return part is MessagePart ? ((MessagePart)part).Message.Subject : ((MimePart)part).FileName ?? ""; } }

        public void SaveAsFile(string path)
        {
            using (Stream s = File.Create(path))
                if (part is MessagePart) ((MessagePart)part).Message.WriteTo(s);
                else ((MimePart)part).Content.DecodeTo(s);
        }
    }

    public class MailItem
    {
        readonly MimeMessage message;
        string subject, body, html;
        internal event Action Changed = delegate { };

        internal MailItem() { Attachments = new Attachments(); }

        public MailItem(MimeMessage m)
        {
            message = m;
            subject = m.Subject ?? "";
            MailboxAddress from = m.From.Mailboxes.FirstOrDefault();
            SenderName = from == null ? "" : string.IsNullOrEmpty(from.Name) ? from.Address : from.Name;
            SenderAddress = from == null ? "" : from.Address;
            html = m.HtmlBody;
            body = m.TextBody ?? "";
            BodyFormat = html != null ? 2 : 1;
            Attachments = new Attachments(m.Attachments.Select(a => (object)new Attachment(this, a)).ToArray());
        }

        public string SenderName { get; private set; }
        internal string SenderAddress { get; private set; }
        public string To { get; private set; }
        public Attachments Attachments { get; private set; }
        // 1 = plain text, 2 = HTML.
        public int BodyFormat { get; set; }
        public string Subject { get { return subject; } set { subject = value; Changed(); } }
        public string Body { get { return body; } set { body = value; Changed(); } }
        public string HTMLBody { get { return html ?? ""; } set { html = value; Changed(); } }

        /// <summary>
        /// The type argument is ignored and the whole MIME message is always written, unlike
        /// Outlook, which saves in the format that type names.
        /// </summary>
        public void SaveAs(string path, int type) { message.WriteTo(path); }

        public void Display() { new MailWindow(this).Show(); }

        // A new mail to the sender that quotes this one in its own format.
        public MailItem Reply()
        {
            var r = new MailItem { To = SenderAddress, subject = "AW: " + subject, BodyFormat = BodyFormat };
            string head = "-----Ursprüngliche Nachricht-----\r\nVon: " + SenderName + "\r\nBetreff: " + subject;
            if (BodyFormat == 2)
            {
                Match inner = Regex.Match(HTMLBody, "<body[^>]*>(.*)</body>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                r.html = "<html><body><br>" + System.Net.WebUtility.HtmlEncode(head).Replace("\r\n", "<br>")
                    + "<br><blockquote>" + (inner.Success ? inner.Groups[1].Value : HTMLBody) + "</blockquote></body></html>";
            }
            else r.body = "\r\n\r\n" + head + "\r\n\r\n" + body;
            return r;
        }
    }
}
