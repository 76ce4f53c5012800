/*
 * Builds a Windows Forms window that shows one check run as coloured cards, one per result, with
 * invoices that have findings first, then invoices without findings, then attachments with no
 * recognised invoice data. Each result is a loosely typed tree of Dictionary<string, object>,
 * ArrayList and object[] values, read through S, D, A and Field, which turn absent or mistyped
 * values into empty ones. While building the cards, the constructor collects a plain-text report
 * for the copy button. For each result with defects that belongs to a mail item, it also adds a
 * checkbox to picks. The reply panel lists those checkboxes, UpdateReply keeps the reply button in
 * step with them, and OpenReplies requests one reply per email on a worker thread and then posts
 * back to the UI thread. The group index gi selects both groups[gi] and items[gi], so the two
 * lists run in parallel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CyriVex.ERechnung.OutlookAddin
{
    // Compact result window for one check run – possibly over several attachments. For each file:
    // status, invoice details and the individual checks delivered by the checker.
    internal class ResultForm : Form
    {
        /// <summary>
        /// Shown as a label when at least one invoice was found, and appended once to the copied
        /// report.
        /// </summary>
        private const string NoCompareNote = "Ein Abgleich zwischen PDF und XML wurde bei dieser Prüfung nicht durchgeführt.";
        /// <summary>
        /// One list of file strings per email. Its Count decides whether subject lines are shown,
        /// and OpenInViewer falls back to these files when no mail item is available.
        /// </summary>
        readonly List<List<string>> groups;
        /// <summary>
        /// Mail objects indexed by group number. Entries may be null, and a null list becomes empty
        /// so the index checks below never see null.
        /// </summary>
        readonly List<object> items;
        /// <summary>
        /// Collects each result's "report" text with a rule line between entries; the copy button
        /// reads it.
        /// </summary>
        readonly StringBuilder report = new StringBuilder();

        /// <summary>
        /// all holds result dictionaries, errors holds dictionaries with path and message, and
        /// skipped holds names of files that were not checked.
        /// </summary>
        public ResultForm(ArrayList all, ArrayList errors, List<List<string>> groups, List<object> items, List<string> skipped)
        {
            this.groups = groups;
            this.items = items ?? new List<object>();
            Text = "QUADATO | E-Rechnung – Prüfergebnis";
            dpi = 1f;
            // Scale factor for Px: at 144 DPI, DpiX / 96 gives 1.5, so Px(860) becomes 1290
            // pixels.
            using (var g = CreateGraphics())
                dpi = g.DpiX / 96f;
            // On a work area 1000 pixels tall at scale 1.5, Px(760) = 1140 is clamped to 1000, so
            // the window never opens larger than the screen area under the cursor.
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;   // default size, limited to the work area
            Size = new Size(Math.Min(Px(860), area.Width), Math.Min(Px(760), area.Height));
            MinimumSize = new Size(Math.Min(Px(680), area.Width), Math.Min(Px(520), area.Height));
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.White;

            Shown += delegate { Activate(); };  // foreground via Activate (real activation, no topmost hack)

            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12) };
            // Content width shared by every card and label. It is taken once from the initial
            // client size, so cards keep this width when the window is resized.
            int w = ClientSize.Width - Px(48);
            var invoices = new List<object>();
            // Three passes over all keep the original order inside each category. For example, an
            // invalid invoice, a plain attachment and a valid invoice come out as invalid, valid,
            // plain.
            foreach (var r in all) if (IsInvoice(r) && HasDefects(r)) invoices.Add(r);   // invoices with findings first
            foreach (var r in all) if (IsInvoice(r) && !HasDefects(r)) invoices.Add(r);
            // withData counts invoice results only; the list itself also holds the plain
            // attachments appended next.
            int withData = invoices.Count;
            foreach (var r in all) if (!IsInvoice(r)) invoices.Add(r);
            int noInvoice = invoices.Count - withData;
            if (invoices.Count > 1)   // summary line when several attachments were checked
                panel.Controls.Add(Lbl(invoices.Count + " Dateien geprüft: " + withData + " mit Rechnungsdaten, "
                    + noInvoice + " ohne erkannte Rechnungsdaten", w, 11f, FontStyle.Bold, Color.Black));
            if (withData > 0)   // PDF/XML comparison is not part of this check
                panel.Controls.Add(Lbl(NoCompareNote, w, 9.5f, FontStyle.Regular, Color.Black));
            foreach (var item in invoices)
            {
                var d = D(item);
                // Every result must carry a "result" entry. "invoice" is optional and becomes an
                // empty dictionary, which suppresses the invoice summary line.
                var r = D(d["result"]);
                var inv = d.ContainsKey("invoice") ? D(d["invoice"]) : new Dictionary<string, object>();
                string status = S(r["status"]);
                bool plain = !IsInvoice(item);
                // Plain attachments are grey whatever their status; for invoices, valid is green,
                // invalid is red and any other status is amber.
                Color back = plain ? Color.FromArgb(241, 243, 246)
                           : status == "valid" ? Color.FromArgb(232, 245, 236)
                           : status == "invalid" ? Color.FromArgb(253, 236, 234)
                           : Color.FromArgb(255, 244, 222);
                Color accent = plain ? Color.FromArgb(70, 76, 86)
                             : status == "valid" ? Color.FromArgb(22, 101, 52)
                             : status == "invalid" ? Color.FromArgb(180, 35, 24)
                             : Color.FromArgb(146, 84, 0);
                var card = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    BackColor = back, Padding = new Padding(12), Margin = new Padding(0, 0, 0, 10), MinimumSize = new Size(w, 0)
                };
                var fileNames = new List<string>();
                // Paired files show as one label joined with " + ", for example "a.pdf + a.xml".
                foreach (var f in A(d["files"])) fileNames.Add(S(D(f)["name"]));
                string fileLabel = string.Join(" + ", fileNames.ToArray());
                // A missing _group means group 0. An index beyond items yields null, which removes
                // both the email subject line and the checkbox.
                int gi = Convert.ToInt32(Field(d, "_group") ?? 0);
                var itm = gi < this.items.Count ? this.items[gi] : null;
                if (this.groups.Count > 1 && itm != null)   // email each attachment came from
                    card.Controls.Add(Lbl("Aus der E-Mail: " + S(Connect.TryGet(itm, "Subject")), w - 24, 9f, FontStyle.Regular, Color.DimGray));
                // Only results with defects that belong to a mail item can be chosen for a reply.
                if (itm != null && HasDefects(item))
                {
                    string attachTag = this.groups.Count > 1 ? " (E-Mail: " + S(Connect.TryGet(itm, "Subject")) + ")" : "";
                    // A valid invoice reaches this point only through a Leitweg finding, because
                    // HasDefects returns false for any other valid result. That is why it gets a
                    // fixed tag, while other invoices use their title with the prefix removed.
                    string defectTag = plain ? "" : ": " + (status == "valid" ? "Leitweg-ID fehlerhaft" : S(r["title"]).Replace("Technische Prüfung: ", ""));
                    var pick = new CheckBox
                    {
                        Text = fileLabel + defectTag + attachTag,
                        Checked = !plain || invoices.Count == 1,   // plain attachments are not errors: off unless they are the only file
                        AutoSize = false, UseMnemonic = false, CheckAlign = ContentAlignment.TopLeft, TextAlign = ContentAlignment.TopLeft,
                        Font = new Font("Segoe UI", 10f), Margin = new Padding(0, Px(2), 0, Px(4))
                    };
                    // The checkbox height comes from measuring its word-wrapped text at width cw,
                    // with a floor of Px(24), so long file labels wrap instead of being cut off.
                    int cw = w - Px(52);   // card padding + scrollbar reserve
                    pick.Size = new Size(w - Px(24), Math.Max(Px(24), TextRenderer.MeasureText(pick.Text, pick.Font, new Size(cw, 0), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + Px(4)));
                    pick.CheckedChanged += delegate { UpdateReply(); };
                    // Index is taken from _index and is later passed to Api.DefectMail together
                    // with the other checked indices of the same group.
                    picks.Add(new Pick { Box = pick, Group = gi, Index = Convert.ToInt32(Field(d, "_index") ?? 0), Plain = plain });
                }
                card.Controls.Add(Lbl(fileLabel, w - 24, 10f, FontStyle.Bold, Color.FromArgb(60, 60, 60)));
                if (d.ContainsKey("pairNote") && d["pairNote"] != null)   // optional note on how the files were paired
                    card.Controls.Add(Lbl(S(d["pairNote"]), w - 24, 9f, FontStyle.Italic, Color.DimGray));
                card.Controls.Add(Lbl(S(r["title"]), w - 24, 11.5f, FontStyle.Bold, accent));
                if (inv.Count > 0)   // invoice summary only for invoice files
                {
                    var seller = D(inv["seller"]); var totals = D(inv["totals"]);
                    // Falls back to the raw value when the date is not in ISO form; an empty value
                    // drops the " vom " part.
                    string date = GermanDate(S(inv["issueDate"]));
                    card.Controls.Add(Lbl("Rechnung " + S(inv["number"]) + (date.Length > 0 ? " vom " + date : "")
                        + " · " + S(seller["name"]) + " · Zahlbetrag " + GermanAmount(S(totals["payable"])) + " " + S(inv["currency"]), w - 24, 9.5f, FontStyle.Regular, Color.Black));
                }
                card.Controls.Add(Lbl(S(r["text"]), w - 24, 9.5f, FontStyle.Regular, Color.Black));
                if (!plain)
                {
                    foreach (var check in A(d["checks"]))
                    {
                        var c = D(check);
                        string cs = S(c["status"]);
                        // Maps check status to a mark: ok to ✓, fail to ✗, warn to !, anything
                        // else to a dash. Only failures are drawn in red.
                        string mark = cs == "ok" ? "✓" : cs == "fail" ? "✗" : cs == "warn" ? "!" : "–";
                        card.Controls.Add(Lbl(mark + "  " + S(c["label"]) + ": " + S(c["detail"]), w - 24, 9f, FontStyle.Regular,
                            cs == "fail" ? Color.FromArgb(180, 35, 24) : Color.FromArgb(60, 60, 60)));
                    }
                }
                panel.Controls.Add(card);
                // Each card's report is written in display order, so the copied text matches the
                // order on screen.
                report.AppendLine(S(d["report"])).AppendLine().AppendLine("────────────────────────────────────────").AppendLine();
            }
            if (withData > 0) report.AppendLine(NoCompareNote);
            foreach (var e in errors)
            {
                var er = D(e);
                panel.Controls.Add(Lbl(Path.GetFileName(S(er["path"])) + ": " + S(er["message"]), w, 9.5f, FontStyle.Regular, Color.FromArgb(180, 35, 24)));
            }
            // This message appears only when there are no results and no errors at all.
            if (invoices.Count == 0 && errors.Count == 0)
                panel.Controls.Add(Lbl("Keine Rechnungsdaten gefunden.", w, 10f, FontStyle.Regular, Color.Black));
            if (skipped != null && skipped.Count > 0)
                panel.Controls.Add(Lbl("Nicht geprüft (kein PDF oder XML): " + string.Join(", ", skipped.ToArray()), w, 9f, FontStyle.Regular, Color.DimGray));
            // scope note from the first invoice's result (all runs share it)
            string scope = invoices.Count > 0 ? S(D(D(invoices[0])["result"])["scope"]) : "";
            panel.Controls.Add(Lbl(scope, w, 8.5f, FontStyle.Regular, Color.DimGray));

            // With RightToLeft flow, the first control added sits rightmost, so the order on
            // screen is copy, viewer, close from left to right.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Padding = new Padding(Px(8))
            };
            var close = Big("Schließen");
            close.Click += delegate { Close(); };
            var viewer = Big("Im Viewer öffnen");
            viewer.Click += delegate { OpenInViewer(); };
            var copy = Big("Prüfbericht kopieren");
            // Clipboard failures are swallowed, and the window stays open.
            copy.Click += delegate { try { Clipboard.SetText(report.ToString()); } catch { } };
            buttons.Controls.Add(close);
            buttons.Controls.Add(viewer);
            buttons.Controls.Add(copy);
            // Enter closes the window.
            AcceptButton = close;

            // Docking runs from the last added control to the first: the buttons take the very
            // bottom, the reply panel sits above them, and the fill panel gets the remaining
            // space.
            Controls.Add(panel);
            if (picks.Count > 0) Controls.Add(ReplyPanel(w));
            Controls.Add(buttons);
            // Sets the reply button's initial text and colour after the picks' default Checked
            // values are known. It does nothing when no reply panel was built.
            UpdateReply();
        }

        Button Big(string text)
        {
            return new Button { Text = text, AutoSize = true, MinimumSize = new Size(Px(170), Px(46)), Font = new Font("Segoe UI", 10.5f), Margin = new Padding(Px(6)) };
        }

        /// <summary>
        /// null becomes an empty string, and anything else goes through Convert.ToString.
        /// </summary>
        static string S(object o)
        {
            return o != null ? Convert.ToString(o) : "";
        }

        /// <summary>
        /// Anything that is not a dictionary, including null, becomes a new empty dictionary, so
        /// reading it with the indexer requires the key to exist. Field is the tolerant
        /// alternative.
        /// </summary>
        static Dictionary<string, object> D(object o)
        {
            return o as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// An ArrayList is copied to an array, an object[] is returned as it is, and anything else
        /// becomes an empty array.
        /// </summary>
        static object[] A(object o)
        {
            var list = o as ArrayList;
            if (list != null) return list.ToArray();
            return o as object[] ?? new object[0];
        }

        /// <summary>
        /// Returns null for an absent key, which callers pair with ?? to supply defaults.
        /// </summary>
        static object Field(Dictionary<string, object> d, string key)
        {
            object v;
            return d.TryGetValue(key, out v) ? v : null;
        }

        // Numbers actually shown on screen.
        static string GermanDate(string v)
        {
            // Only exact yyyy-MM-dd text is rewritten as dd.MM.yyyy; anything else is returned
            // unchanged.
            DateTime d;
            return DateTime.TryParseExact(v, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : v;
        }

        static string GermanAmount(string v)
        {
            // Input uses a dot as the decimal separator and no thousands separators. "1234.5"
            // becomes "1.234,50", "0.125" keeps its third decimal as "0,125", and "1,234.50" fails
            // to parse and is returned as it is.
            decimal d;
            return decimal.TryParse(v, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out d)
                ? d.ToString(d == Math.Round(d, 2) ? "#,##0.00" : "#,##0.00########", CultureInfo.GetCultureInfo("de-DE")) : v;
        }

        /// <summary>
        /// Only the code "no_einvoice" marks a non-invoice; a missing code still counts as an
        /// invoice.
        /// </summary>
        static bool IsInvoice(object x)
        {
            return S(D(D(x)["result"])["code"]) != "no_einvoice";
        }

        // Attachments without invoice data always count; invoices count when they have real findings.
        static bool HasDefects(object x)
        {
            // Plain attachments always count, which is why they get a checkbox whenever a mail
            // item exists.
            if (!IsInvoice(x)) return true;
            var d = D(x);
            var checks = A(Field(d, "findings"));
            // The Leitweg rules are checked before the status, so even a valid invoice with such a
            // finding counts.
            foreach (var f in checks)   // Leitweg defects are always worth a message
            {
                string rule = S(Field(D(f), "rule"));
                if (rule == "LEITWEG-FORMAT" || rule == "LEITWEG-PRÜFZIFFER") return true;
            }
            // Apart from Leitweg findings, a valid status means no defects.
            if (S(Field(D(d["result"]), "status")) == "valid") return false;
            foreach (var f in checks)   // schematron errors are not counted here
                if (S(Field(D(f), "severity")) == "error" && S(Field(D(f), "rule")) != "SCHEMATRON") return true;
            // Failed checks count too, except the one with id "rules".
            foreach (var c in A(Field(d, "checks")))
                if (S(Field(D(c), "status")) == "fail" && S(Field(D(c), "id")) != "rules") return true;
            return false;
        }

        // ----- reply email to the sender about the checked files -----

        sealed class Pick { public CheckBox Box; public int Group, Index; public bool Plain; }

        readonly float dpi;
        /// <summary>
        /// Scales design pixels to the screen: at 1.25, Px(48) gives 60.
        /// </summary>
        int Px(int n) { return (int)Math.Round(n * dpi); }

        /// <summary>
        /// Filled in card order by the constructor, then read by ReplyPanel, UpdateReply and
        /// OpenReplies.
        /// </summary>
        readonly List<Pick> picks = new List<Pick>();
        Button replyBtn;
        ComboBox langBox;
        /// <summary>
        /// Row i appears as combo entry i + 1, because entry 0 is the option that picks the
        /// language by the seller's country.
        /// </summary>
        static readonly string[,] Langs = {   // ISO 639-1 → name
            {"de","Deutsch"}, {"en","English"}, {"fr","Français"}, {"nl","Nederlands"}, {"it","Italiano"},
            {"es","Español"}, {"pt","Português"}, {"pl","Polski"}, {"cs","Čeština"}, {"sk","Slovenčina"},
            {"sl","Slovenščina"}, {"hr","Hrvatski"}, {"hu","Magyar"}, {"ro","Română"}, {"bg","Български"},
            {"el","Ελληνικά"}, {"da","Dansk"}, {"sv","Svenska"}, {"fi","Suomi"}, {"et","Eesti"},
            {"lv","Latviešu"}, {"lt","Lietuvių"}, {"mt","Malti"}, {"ga","Gaeilge"}
        };

        Control ReplyPanel(int w)
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom, FlowDirection = FlowDirection.LeftToRight, AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(Px(12), Px(10), Px(8), Px(4)),
                BackColor = Color.FromArgb(241, 243, 246)
            };
            // The sender's name is shown only for a single email, where there is exactly one
            // sender.
            string sender = groups.Count == 1 && items.Count > 0 && items[0] != null ? S(Connect.TryGet(items[0], "SenderName")) : "";
            var head = Lbl("Antwort an den Absender" + (sender.Length > 0 ? " (" + sender + ")" : "") + ": Um welche Dateien soll es gehen?", w, 10.5f, FontStyle.Bold, Color.Black);
            // The flow break starts a new row after this control.
            panel.Controls.Add(head); panel.SetFlowBreak(head, true);   // rows of the panel
            var hint = Lbl("Die Antwort geht an den Absender der E-Mail. Bitte prüfen Sie, ob er für die Rechnung zuständig ist.", w, 9.5f, FontStyle.Regular, Color.Black);
            panel.Controls.Add(hint); panel.SetFlowBreak(hint, true);

            // Groups: invoices with findings first (normal items), then info-only attachments pushed down.
            var list = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Width = w, Margin = new Padding(0, Px(6), 0, 0) };
            int shown = 0;
            int h = 0;
            // Each section is drawn only if at least one pick belongs to it, and a header is added
            // per section.
            for (int section = 0; section < 2; section++)   // 0: items with findings, 1: info-only
            {
                bool info = section == 1;
                bool any = false;
                foreach (var p in picks) if (p.Plain == info) any = true;
                if (!any) continue;
                // one group header + a checkbox per file
                var sectionHead = Lbl(info ? "Bitte um E-Rechnung – fehlende strukturierte Daten sind für sich allein kein festgestellter Rechnungsfehler" : "Festgestellte Prüffehler", w - Px(24), 9.5f, FontStyle.Bold, Color.FromArgb(60, 60, 60));
                list.Controls.Add(sectionHead);
                // h counts every header but only the first five checkboxes across both sections.
                // With one header and seven boxes, the list is one header plus five rows high and
                // the rest scroll.
                h += sectionHead.GetPreferredSize(new Size(w - Px(24), 0)).Height + sectionHead.Margin.Vertical;
                foreach (var p in picks)
                    if (p.Plain == info)
                    {
                        list.Controls.Add(p.Box);
                        if (shown++ < 5) h += p.Box.Height + p.Box.Margin.Vertical;
                    }
            }
            list.Height = h + Px(2);                  // takes the space up to five rows, then scrolls
            panel.Controls.Add(list); panel.SetFlowBreak(list, true);

            langBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Px(300), Font = new Font("Segoe UI", 10.5f), Margin = new Padding(0, Px(14), Px(10), Px(6)) };
            langBox.Items.Add("Sprache: nach Land des Rechnungsstellers");
            for (int i = 0; i < Langs.GetLength(0); i++) langBox.Items.Add("Sprache: " + Langs[i, 1]);
            // Entry 0 makes OpenReplies send a null language.
            langBox.SelectedIndex = 0;
            panel.Controls.Add(langBox);
            replyBtn = Big("Antwort-E-Mail öffnen");
            replyBtn.MinimumSize = new Size(Px(300), Px(46));
            replyBtn.BackColor = Color.FromArgb(30, 64, 120); replyBtn.ForeColor = Color.White; replyBtn.FlatStyle = FlatStyle.Flat;
            replyBtn.Font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            replyBtn.Click += delegate { OpenReplies(); };
            panel.Controls.Add(replyBtn);
            return panel;
        }

        void UpdateReply()
        {
            // replyBtn stays null when there were no picks, because ReplyPanel was never built.
            if (replyBtn == null) return;
            int n = 0;
            var gs = new HashSet<int>();
            // n counts checked boxes and gs counts distinct emails. Boxes checked in groups 0, 0
            // and 1 give "2 Antwort-E-Mails öffnen (3 Dateien)".
            foreach (var p in picks) if (p.Box.Checked) { n++; gs.Add(p.Group); }
            replyBtn.Enabled = n > 0;
            replyBtn.BackColor = n > 0 ? Color.FromArgb(30, 64, 120) : Color.FromArgb(150, 160, 175);
            replyBtn.Text = gs.Count > 1 ? gs.Count + " Antwort-E-Mails öffnen (" + n + " Dateien)"
                          : n > 1 ? "Antwort-E-Mail öffnen (" + n + " Dateien)"
                          : "Antwort-E-Mail öffnen";
        }

        internal void OpenReplies()
        {
            // The sorted keys make the replies open in group order. Each list holds the checked
            // indices in card order.
            var byGroup = new SortedDictionary<int, List<int>>();
            foreach (var p in picks)
                if (p.Box.Checked)
                {
                    if (!byGroup.ContainsKey(p.Group)) byGroup[p.Group] = new List<int>();
                    byGroup[p.Group].Add(p.Index);
                }
            if (byGroup.Count == 0) return;
            // The combo index is shifted by one to reach the Langs row.
            string lang = langBox.SelectedIndex > 0 ? Langs[langBox.SelectedIndex - 1, 0] : null;
            // The button stays disabled until UpdateReply runs in the posted callback, so a second
            // click cannot start another request while one is running.
            replyBtn.Enabled = false; UseWaitCursor = true;   // one bridge call per checked group
            // The UI context is captured before switching threads, so the callback below can touch
            // controls and mail items.
            var ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            ThreadPool.QueueUserWorkItem(delegate
            {
                var done = new List<KeyValuePair<int, Dictionary<string, object>>>();
                Exception error = null;
                // The first failing group ends the loop. Replies already fetched are then not
                // opened, because the error branch returns first.
                try
                {
                    foreach (var e in byGroup)
                        done.Add(new KeyValuePair<int, Dictionary<string, object>>(e.Key, Api.DefectMail(groups[e.Key], e.Value, lang)));
                }
                catch (Exception x) { error = x; }
                ui.Post(delegate
                {
                    UseWaitCursor = false; UpdateReply();
                    if (error != null) { Diag.Failed(error); Connect.Error(error); return; }
                    try
                    {
                        foreach (var e in done)
                        {
                            // A result flagged "empty" shows a notice instead of opening a reply
                            // for that email.
                            if (Convert.ToBoolean(Field(e.Value, "empty") ?? false))
                                Connect.Info("Zu den angehakten Dateien gibt es nichts zu beanstanden.");
                            else
                                // Reply to the mail the files came from.
                                Connect.OpenReply(items[e.Key], S(Field(e.Value, "subject")), S(Field(e.Value, "body")));
                        }
                    }
                    catch (Exception x) { Diag.Failed(x); Connect.Error(x); }
                }, null);
            });
        }

        internal void OpenInViewer()   // one opening per email
        {
            // Runs once per email group, whether or not a mail item exists for it.
            for (int i = 0; i < groups.Count; i++)
            {
                var files = groups[i];
                var item = i < items.Count ? items[i] : null;
                if (item != null)  // save the email as .msg and open that instead of the single files
                {
                    try
                    {
                        string s = S(Connect.TryGet(item, "Subject"));
                        // The file name comes from the subject passed through Connect.Safe, with
                        // "E-Mail" used when the subject is empty.
                        string f = Path.Combine(Connect.NewDir(), Connect.Safe(s.Length > 0 ? s : "E-Mail") + ".msg");
                        Connect.Call(item, "SaveAs", f, 9 /* olMSGUnicode */);
                        files = new List<string> { f };
                    }
                    catch (Exception ex) { Diag.Failed(ex); }
                }
                Checker.Open(files);
            }
        }

        /// <summary>
        /// A maximum width of w with height 0 makes the label wrap at w and grow downward as far as
        /// the text needs.
        /// </summary>
        static Label Lbl(string t, int w, float size, FontStyle style, Color c)
        {
            return new Label { Text = t, AutoSize = true, MaximumSize = new Size(w, 0), Font = new Font("Segoe UI", size, style), ForeColor = c, Margin = new Padding(0, 2, 0, 4) };
        }
    }
}
