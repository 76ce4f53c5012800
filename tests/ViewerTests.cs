/*
 * Holds shared fixtures and the tests that go through the viewer the add-in calls. Files builds a
 * small CII invoice and a bare PDF and writes each into a fresh temp folder. It also runs
 * window-opening actions on a message loop until a form of the wanted type appears. All walks a
 * control tree so tests can find labels, buttons and checkboxes. The tests cover the technical
 * check text, the diagnose output, the viewer's error for a missing file, and which result rows
 * get a reply checkbox.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CyriVex.ERechnung.OutlookAddin.Tests
{
    static class Files
    {
        // A small CII invoice; an empty argument leaves that element empty.
        internal static string Invoice(string number, string buyerReference)
        {
            // The other fields are fixed: issue date 20260305, shown by the checks as 2026-03-05
            // and 05.03.2026, and a payable amount of 1234.50 EUR, shown as 1.234,50 EUR.
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>"
                + "<rsm:CrossIndustryInvoice xmlns:rsm=\"urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100\""
                + " xmlns:ram=\"urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100\""
                + " xmlns:udt=\"urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100\">"
                + "<rsm:ExchangedDocument><ram:ID>" + number + "</ram:ID><ram:IssueDateTime><udt:DateTimeString format=\"102\">20260305</udt:DateTimeString></ram:IssueDateTime></rsm:ExchangedDocument>"
                + "<rsm:SupplyChainTradeTransaction><ram:ApplicableHeaderTradeAgreement><ram:BuyerReference>" + buyerReference + "</ram:BuyerReference>"
                + "<ram:SellerTradeParty><ram:Name>Muster GmbH</ram:Name><ram:PostalTradeAddress><ram:CountryID>DE</ram:CountryID></ram:PostalTradeAddress></ram:SellerTradeParty></ram:ApplicableHeaderTradeAgreement>"
                + "<ram:ApplicableHeaderTradeSettlement><ram:InvoiceCurrencyCode>EUR</ram:InvoiceCurrencyCode>"
                + "<ram:SpecifiedTradeSettlementHeaderMonetarySummation><ram:DuePayableAmount>1234.50</ram:DuePayableAmount></ram:SpecifiedTradeSettlementHeaderMonetarySummation>"
                + "</ram:ApplicableHeaderTradeSettlement></rsm:SupplyChainTradeTransaction></rsm:CrossIndustryInvoice>";
        }

        /// <summary>
        /// A minimal PDF with one catalog object and no embedded files.
        /// </summary>
        internal const string PlainPdf = "%PDF-1.4\n1 0 obj\n<< /Type /Catalog >>\nendobj\ntrailer\n<< /Root 1 0 R >>\n%%EOF\n";

        internal static string Write(string name, string content)
        {
            // A new GUID folder per call lets the same file name be written many times without
            // collisions; nothing here deletes these folders.
            string dir = Path.Combine(Path.GetTempPath(), "addin-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string f = Path.Combine(dir, name);
            File.WriteAllText(f, content);
            return f;
        }

        // Runs start on a Windows Forms context and pumps until a window of type T opens.
        internal static T Await<T>(Action start) where T : Form
        {
            // Installs the context on the calling thread so that continuations posted by start run
            // on it during DoEvents.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            start();
            Stopwatch w = Stopwatch.StartNew();
            // Gives up after 60 seconds and throws a TimeoutException naming the expected type.
            while (w.Elapsed < TimeSpan.FromSeconds(60))
            {
                Application.DoEvents();
                // The first open form of type T is returned, including one left over from an
                // earlier test that was not closed.
                T f = Application.OpenForms.OfType<T>().FirstOrDefault();
                if (f != null) return f;
                Thread.Sleep(20);
            }
            throw new TimeoutException("no " + typeof(T).Name);
        }

        internal static IEnumerable<Control> All(Control c)
        {
            // Recursive pre-order walk: each child comes first, followed by all of its
            // descendants.
            return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        }
    }

    // The add-in's calls to the viewer stand-in that the test command starts.
    public class ViewerTests
    {
        [Fact]
        public void TestCheckReportsMissingFieldsAndPassesACompleteInvoice()
        {
            Connect connect = new Connect();
            // An empty invoice number must produce the BR-02 error and a failed technical check.
            string broken = connect.TestCheck(Files.Write("ohne-nummer.xml", Files.Invoice("", "")));
            Assert.Contains("Technische Prüfung: fehlerhaft", broken);
            Assert.Contains("[BR-02] error", broken);
            // This Leitweg-ID differs from the defective one only in its last two digits.
            string fine = connect.TestCheck(Files.Write("rechnung.xml", Files.Invoice("R-1", "04011000-1234512345-06")));
            Assert.Contains("Technische Prüfung: bestanden", fine);
            Assert.Contains("✓ Leitweg-ID", fine);
            // A complete invoice yields no bracketed rule codes at all.
            Assert.DoesNotContain("[", fine);
        }

        [Fact]
        public void DiagnoseShowsTheViewersStatus()
        {
            string d = new Connect().Diagnose();
            Assert.DoesNotContain("nicht gefunden", d);
            // The output must include the viewer's interface status as JSON starting with a mode
            // field.
            Assert.Contains("Schnittstelle: {\"mode\"", d);
        }

        [Fact]
        public void OpeningAMissingFileGivesTheViewersError()
        {
            string missing = Path.Combine(Path.GetTempPath(), "gibt-es-nicht.pdf");
            // The viewer's error surfaces as an ApiException carrying status 404, the code
            // not_found and the missing path in its message.
            ApiException e = Assert.Throws<ApiException>(() => Api.Open(new List<string> { missing }));
            Assert.Equal(404, e.Status);
            Assert.Equal("not_found", e.Code);
            Assert.Contains(missing, e.Message);
        }

        [Fact]
        public void ResultWindowOffersRepliesForDefectsOnly()
        {
            var group = new List<string>
            {
                Files.Write("fehlt.xml", Files.Invoice("", "")),
                Files.Write("leitweg.xml", Files.Invoice("R-2", "04011000-1234512345-07")),
                Files.Write("sauber.xml", Files.Invoice("R-3", "")),
                Files.Write("scan.pdf", Files.PlainPdf)
            };
            // The mails list holds a bare object, not an Outlook.MailItem, and the form must still
            // open with it.
            ResultForm form = Files.Await<ResultForm>(() => Checker.Run(new List<List<string>> { group }, new List<object> { new object() }, new List<string>()));
            try
            {
                var boxes = Files.All(form).OfType<CheckBox>().ToDictionary(b => b.Text, b => b.Checked);
                // Four files but three boxes: the clean sauber.xml gets no checkbox, only the
                // summary label checked below.
                Assert.Equal(3, boxes.Count);
                Assert.True(boxes["fehlt.xml: fehlerhaft"]);
                Assert.True(boxes["leitweg.xml: Leitweg-ID fehlerhaft"]);
                // Both defective rows start ticked, while scan.pdf gets a box that starts
                // unticked.
                Assert.False(boxes["scan.pdf"]);
                // The summary uses the German date format and thousands grouping for the amount,
                // joined by middle dots.
                Assert.Contains(Files.All(form).OfType<Label>(), l => l.Text == "Rechnung R-3 vom 05.03.2026 · Muster GmbH · Zahlbetrag 1.234,50 EUR");
            }
            finally { form.Close(); }
        }
    }
}
