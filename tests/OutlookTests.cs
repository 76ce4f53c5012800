/*
 * Drives the add-in's mail handling on Outlook-shaped objects built from MimeKit messages. Mail
 * wraps a MimeMessage in an Outlook.MailItem, and explorers, attachment selections and inspectors
 * carry those items into the collecting, checking and reply code. Tests that open windows go
 * through Files.Await, which pumps messages until the form appears. Each finally block closes what
 * the test opened, so later tests do not pick up leftover forms from Application.OpenForms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using MimeKit;
using Xunit;

namespace CyriVex.ERechnung.OutlookAddin.Tests
{
    // The add-in's jobs on the Outlook stand-in's objects, with the viewer stand-in.
    public class OutlookTests
    {
        /// <summary>
        /// Builds either an HTML or a plain body; its sentence Anbei die Rechnung. is what the
        /// reply test looks for to find where the quoted mail begins.
        /// </summary>
        static Outlook.MailItem Mail(string subject, bool html, params MimeEntity[] attachments)
        {
            var b = new BodyBuilder();
            if (html) b.HtmlBody = "<html><body><p>Anbei die Rechnung.</p></body></html>";
            else b.TextBody = "Anbei die Rechnung.";
            foreach (MimeEntity a in attachments) b.Attachments.Add(a);
            var m = new MimeMessage();
            m.From.Add(new MailboxAddress("Muster GmbH", "rechnung@muster.example"));
            m.Subject = subject;
            m.Body = b.ToMessageBody();
            return new Outlook.MailItem(m);
        }

        static MimeEntity File(string name, string content)
        {
            // The content is stored as UTF-8 bytes, and only the file name and content tell the
            // add-in what kind of attachment it is.
            return new MimePart { FileName = name, Content = new MimeContent(new MemoryStream(Encoding.UTF8.GetBytes(content))) };
        }

        [Fact]
        public void TestCollectGroupsTheSavedAttachmentsPerMail()
        {
            // A mail attached as a MessagePart; the expected result shows it saved under its
            // subject plus .msg, in the same group as the PDF.
            var forwarded = new MessagePart { ContentDisposition = new ContentDisposition(ContentDisposition.Attachment), Message = new MimeMessage { Subject = "Weitergeleitet", Body = new TextPart("plain") { Text = "x" } } };
            Outlook.MailItem first = Mail("Erste", false, File("rechnung.pdf", Files.PlainPdf), File("logo.png", "png"), File("notiz.docx", "doc"), forwarded);
            Outlook.MailItem second = Mail("Zweite", false, File("r2.xml", Files.Invoice("R-2", "")));
            Connect connect = new Connect();
            var explorer = new Outlook.Explorer { Selection = new Outlook.Selection(first, second) };
            // Expected format: one group per mail, with files joined by + and groups split by |,
            // then mails saved whole, then files left unchecked. logo.png appears nowhere, while
            // notiz.docx is listed as unchecked.
            Assert.Equal("rechnung.pdf+Weitergeleitet.msg | r2.xml || Mails:  || Nicht geprüft: notiz.docx", connect.TestCollect(explorer, "mail"));

            // Item(1) uses 1-based indexing. In attachment mode only the selected attachment is
            // collected, although Selection still holds both mails.
            explorer.AttachmentSelection = new Outlook.AttachmentSelection(second.Attachments.Item(1));
            Assert.Equal("r2.xml || Mails:  || Nicht geprüft: ", connect.TestCollect(explorer, "attachment"));

            var inspector = new Outlook.Inspector { CurrentItem = second };
            // In open mode the inspector's mail is also saved whole, as its 1-based position, an
            // underscore and the subject. The next lines check that the copy under TempRoot loads
            // back with the same subject.
            Assert.Equal("r2.xml || Mails: 1_Zweite.msg || Nicht geprüft: ", connect.TestCollect(inspector, "open"));
            string copy = Directory.GetFiles(Connect.TempRoot, "1_Zweite.msg", SearchOption.AllDirectories).Single();
            Assert.Equal("Zweite", MimeMessage.Load(copy).Subject);
        }

        [Fact]
        public void CheckMailShowsTheResultsOfAllSelectedMails()
        {
            Outlook.MailItem first = Mail("Erste", true, File("rechnung.xml", Files.Invoice("R-1", "")));
            Outlook.MailItem second = Mail("Zweite", false, File("scan.pdf", Files.PlainPdf));
            var app = new Outlook.Application();
            Connect connect = new Connect();
            Array custom = new object[0];
            ((IDTExtensibility2)connect).OnConnection(app, 1, null, ref custom);
            var explorer = new Outlook.Explorer { Selection = new Outlook.Selection(first, second) };
            // The command returns before the window exists, so Await pumps messages until the
            // ResultForm opens.
            ResultForm form = Files.Await<ResultForm>(() => connect.OnCheckMail(new Outlook.RibbonControl { Id = "quadatoMailH", Context = explorer }));
            try
            {
                List<string> labels = Files.All(form).OfType<Label>().Select(l => l.Text).ToList();
                Assert.Contains("rechnung.xml", labels);
                Assert.Contains("scan.pdf", labels);
                // The row for a file taken from a mail names that mail's subject.
                Assert.Contains("Aus der E-Mail: Zweite", labels);
            }
            finally { form.Close(); }
        }

        [Fact]
        public void ResultWindowCopiesTheReportAndOpensTheMailInTheViewer()
        {
            Outlook.MailItem mail = Mail("Rechnung März", false, File("rechnung.xml", Files.Invoice("R-8", "")));
            var group = new List<string> { Files.Write("rechnung.xml", Files.Invoice("R-8", "")) };
            // Checker.Run takes one file list per group, a mail object in the same position as
            // each group, and the names of unchecked files.
            ResultForm form = Files.Await<ResultForm>(() => Checker.Run(new List<List<string>> { group }, new List<object> { mail }, new List<string>()));
            try
            {
                Files.All(form).OfType<Button>().Single(b => b.Text == "Prüfbericht kopieren").PerformClick();
                // The copied report shows the invoice date in ISO form.
                Assert.Contains("Rechnung R-8 vom 2026-03-05", Clipboard.GetText());
                form.OpenInViewer();
                // OpenInViewer saves the mail under its subject, with the umlaut kept, somewhere
                // under TempRoot.
                Assert.NotEmpty(Directory.GetFiles(Connect.TempRoot, "Rechnung März.msg", SearchOption.AllDirectories));
            }
            finally { form.Close(); }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReplyPutsTheDefectTextAboveTheQuotedMail(bool html)
        {
            // A Leitweg-ID ending in -07, which the checks report as defective, so the form offers
            // a reply. Single also requires that it offers exactly one.
            Outlook.MailItem mail = Mail("Rechnung", html, File("rechnung.xml", Files.Invoice("R-7", "04011000-1234512345-07")));
            var group = new List<string> { Files.Write("rechnung.xml", Files.Invoice("R-7", "04011000-1234512345-07")) };
            ResultForm form = Files.Await<ResultForm>(() => Checker.Run(new List<List<string>> { group }, new List<object> { mail }, new List<string>()));
            Outlook.MailWindow window = null;
            try
            {
                Files.All(form).OfType<CheckBox>().Single().Checked = true;
                // Ticking the box alone opens nothing; OpenReplies opens the draft window, which
                // Await waits for.
                window = Files.Await<Outlook.MailWindow>(form.OpenReplies);
                Outlook.MailItem reply = window.Mail;
                Assert.Equal("Rückfrage zu Ihrer Rechnung R-7", reply.Subject);
                string body = html ? reply.HTMLBody : reply.Body;
                int report = body.IndexOf("Leitweg-ID 04011000-1234512345-07");
                // The defect text must come before the quoted original, not just be somewhere in
                // the body.
                Assert.True(report >= 0 && report < body.IndexOf("Anbei die Rechnung."));
                // The reply keeps the original's format: 2 for HTML and 1 for plain text.
                Assert.Equal(html ? 2 : 1, reply.BodyFormat);
            }
            finally
            {
                form.Close();
                // window stays null if Await timed out, so only the form is closed in that case.
                if (window != null) window.Close();
            }
        }
    }
}
