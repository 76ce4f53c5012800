// Stand-in for Outlook, which can't run here: it reads the mails named on the command line from
// .eml files, loads the add-in as Outlook does and builds its ribbon buttons and context menus
// from the add-in's customUI XML. A click calls the named callback with the Outlook context.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using CyriVex.ERechnung.OutlookAddin;
using MimeKit;

namespace Outlook
{
    /// <summary>
    /// Runs the add-in the way Outlook would: it connects the add-in at startup, builds one window
    /// for the explorer or for each opened mail from the customUI XML returned for that ribbon ID,
    /// and calls OnBeginShutdown and OnDisconnection when the main window closes. Ribbon and
    /// context-menu clicks reach the add-in by reflection on the onAction name, with a
    /// RibbonControl that carries the explorer, inspector or selection as its context.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            var app = new Application();
            var addin = new Connect();
            // OnConnection gets null as the add-in instance here, whereas Outlook passes its COM
            // add-in object.
            Array custom = new object[0];
            ((IDTExtensibility2)addin).OnConnection(app, 1 /* ext_cm_Startup */, null, ref custom);
            ((IDTExtensibility2)addin).OnStartupComplete(ref custom);
            var main = new Window(addin, app, args.Select(a => new MailItem(MimeMessage.Load(a))).ToList(), null);
            main.FormClosed += delegate
            {
                ((IDTExtensibility2)addin).OnBeginShutdown(ref custom);
                ((IDTExtensibility2)addin).OnDisconnection(1 /* ext_dm_HostShutdown */, ref custom);
            };
            System.Windows.Forms.Application.Run(main);
        }
    }

    // The main window (mail list and attachments) or, with an open mail, its read window.
    class Window : Form
    {
        static readonly XNamespace Ns = "http://schemas.microsoft.com/office/2009/07/customui";
        readonly Connect addin;
        readonly XElement ui;
        readonly ListView mails = new ListView(), atts = new ListView();
        readonly Explorer explorer;
        readonly Inspector inspector;

        public Window(Connect addin, Application app, List<MailItem> list, MailItem open)
        {
            this.addin = addin;
            Text = open == null ? "Outlook (Stand-in)" : open.Subject;
            Size = new Size(900, 600);
            string ribbonId = open == null ? "Microsoft.Outlook.Explorer" : "Microsoft.Outlook.Mail.Read";
            ui = XElement.Parse(((IRibbonExtensibility)addin).GetCustomUI(ribbonId));
            // The onLoad callback receives this Form, whereas Outlook hands it an IRibbonUI
            // object.
            addin.GetType().InvokeMember((string)ui.Attribute("onLoad"), BindingFlags.InvokeMethod, null, addin, new object[] { this });
            if (open == null) explorer = app.Explorer;
            else inspector = new Inspector { CurrentItem = open };
            object context = (object)explorer ?? inspector;

            var ribbon = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = Color.FromArgb(243, 243, 243) };
            // Only buttons placed directly in groups become controls. Other control types and
            // attributes such as getEnabled, getVisible or imageMso are ignored, while Outlook
            // honors them.
            foreach (XElement group in ui.Element(Ns + "ribbon").Descendants(Ns + "group"))
            {
                var box = new GroupBox { Text = (string)group.Attribute("label"), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Location = new Point(6, 18) };
                foreach (XElement b in group.Elements(Ns + "button"))
                {
                    var button = new Button { Text = (string)b.Attribute("label"), AutoSize = true };
                    button.Click += delegate { Invoke(b, context); };
                    row.Controls.Add(button);
                }
                box.Controls.Add(row);
                ribbon.Controls.Add(box);
            }

            foreach (ListView v in new[] { mails, atts })
            {
                v.View = View.Details;
                v.FullRowSelect = true;
                v.HideSelection = false;
                v.ContextMenuStrip = new ContextMenuStrip();
            }
            atts.Dock = DockStyle.Fill;
            atts.Columns.Add("Anhang", 400);
            atts.SelectedIndexChanged += delegate
            {
                var sel = new AttachmentSelection(Tags(atts));
                if (explorer != null) explorer.AttachmentSelection = sel;
                else inspector.AttachmentSelection = sel;
            };
            atts.ContextMenuStrip.Opening += (s, e) => e.Cancel = !Fill(atts.ContextMenuStrip, atts.SelectedItems.Count == 0 ? null : "ContextMenuAttachments",
                new AttachmentSelection(Tags(atts)));
            Controls.Add(atts);

            if (open == null)
            {
                mails.Dock = DockStyle.Top;
                mails.Height = 220;
                mails.Columns.Add("Betreff", 450);
                mails.Columns.Add("Von", 250);
                foreach (MailItem m in list) mails.Items.Add(new ListViewItem(new[] { m.Subject, m.SenderName }) { Tag = m });
                mails.SelectedIndexChanged += delegate
                {
                    var selected = Tags(mails);
                    explorer.Selection = new Selection(selected);
                    ShowAttachments(selected.Length > 0 ? (MailItem)selected[0] : null);
                };
                mails.DoubleClick += delegate { if (mails.SelectedItems.Count > 0) new Window(addin, app, null, (MailItem)mails.SelectedItems[0].Tag).Show(); };
                mails.ContextMenuStrip.Opening += (s, e) => e.Cancel = !Fill(mails.ContextMenuStrip,
                    mails.SelectedItems.Count == 1 ? "ContextMenuMailItem" : mails.SelectedItems.Count > 1 ? "ContextMenuMultipleItems" : null,
                    new Selection(Tags(mails)));
                Controls.Add(mails);
            }
            else
            {
                Controls.Add(new TextBox
                {
                    Dock = DockStyle.Top, Height = 220, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                    Text = "Von: " + open.SenderName + "\r\nBetreff: " + open.Subject + "\r\n\r\n" + MailWindow.Plain(open)
                });
                ShowAttachments(open);
            }
            Controls.Add(ribbon);
        }

        static object[] Tags(ListView v)
        {
            return v.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag).ToArray();
        }

        void ShowAttachments(MailItem m)
        {
            atts.Items.Clear();
            if (m == null) return;
            for (int i = 1; i <= m.Attachments.Count; i++)
            {
                var a = (Attachment)m.Attachments.Item(i);
                atts.Items.Add(new ListViewItem(a.FileName) { Tag = a });
            }
        }

        // Fills a context menu with the buttons of the add-in's menu of that idMso; false when it has none.
        bool Fill(ContextMenuStrip menu, string idMso, object context)
        {
            menu.Items.Clear();
            XElement m = ui.Element(Ns + "contextMenus").Elements(Ns + "contextMenu").FirstOrDefault(x => (string)x.Attribute("idMso") == idMso);
            if (m == null) return false;
            foreach (XElement b in m.Elements(Ns + "button"))
                menu.Items.Add((string)b.Attribute("label"), null, delegate { Invoke(b, context); });
            return menu.Items.Count > 0;
        }

        void Invoke(XElement button, object context)
        {
            var control = new RibbonControl { Id = (string)button.Attribute("id"), Context = context };
            addin.GetType().InvokeMember((string)button.Attribute("onAction"), BindingFlags.InvokeMethod, null, addin, new object[] { control });
        }
    }

    // A displayed mail: shows To, Subject and body and follows later changes to them.
    public class MailWindow : Form
    {
        public readonly MailItem Mail;
        readonly TextBox text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public MailWindow(MailItem mail)
        {
            Mail = mail;
            Size = new Size(700, 500);
            Controls.Add(text);
            Action show = delegate { Text = mail.Subject; text.Text = "An: " + mail.To + "\r\nBetreff: " + mail.Subject + "\r\n\r\n" + Plain(mail); };
            mail.Changed += show;
            FormClosed += delegate { mail.Changed -= show; };
            show();
        }

        // The body as text; an HTML body with its tags taken out.
        internal static string Plain(MailItem m)
        {
            if (m.BodyFormat != 2) return m.Body;
            string t = Regex.Replace(m.HTMLBody, @"<br\s*/?>|</p>|</div>", "\r\n", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(Regex.Replace(t, "<[^>]*>", "").Replace("\r\n\r\n", "\r\n"));
        }
    }
}
