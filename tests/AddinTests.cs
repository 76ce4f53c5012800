/*
 * Exercises the add-in class the way Outlook loads it, through IDTExtensibility2 and
 * IRibbonExtensibility, and checks its static helpers. The ribbon tests parse the returned XML and
 * match its ids and callbacks against the class by reflection. The lifecycle test reads the JSON
 * state file the add-in writes under the roaming application data folder. The registration test
 * writes and then deletes the per-user Outlook add-in key in the real current-user hive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Xunit;

namespace CyriVex.ERechnung.OutlookAddin.Tests
{
    // Connect as Outlook calls it, without the viewer.
    public class AddinTests
    {
        [Theory]
        [InlineData("Microsoft.Outlook.Explorer")]
        [InlineData("Microsoft.Outlook.Mail.Read")]
        public void RibbonXmlIsWellFormedWithUniqueIdsAndPublicCallbacks(string ribbonId)
        {
            IRibbonExtensibility ribbon = new Connect();
            XDocument xml = XDocument.Parse(ribbon.GetCustomUI(ribbonId));
            // Collects the id of each element that has one; a duplicate makes the count here
            // exceed the distinct count checked next.
            List<string> ids = xml.Descendants().Select(e => (string)e.Attribute("id")).Where(i => i != null).ToList();
            Assert.Equal(ids.Count, ids.Distinct().Count());
            List<string> callbacks = xml.Descendants().SelectMany(e => e.Attributes())
                .Where(a => a.Name == "onAction" || a.Name == "onLoad").Select(a => a.Value).Distinct().ToList();
            Assert.Contains("OnRibbonLoad", callbacks);
            Assert.Contains("OnCheckAttachment", callbacks);
            // GetMethod with a bare name finds only public methods, so a callback that is private
            // or missing fails here instead of in Outlook. An overloaded callback would make it
            // throw.
            foreach (string m in callbacks) Assert.NotNull(typeof(Connect).GetMethod(m));
        }

        [Fact]
        public void OtherRibbonsGetNoControls()
        {
            IRibbonExtensibility ribbon = new Connect();
            // A null result for any other ribbon id means Outlook adds no controls there.
            Assert.Null(ribbon.GetCustomUI("Microsoft.Outlook.Mail.Compose"));
        }

        static Dictionary<string, object> DiagState()
        {
            string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CYRIVEX", "E-Rechnung", "outlook-addin.json");
            // Indexing the returned dictionary throws when a key is absent, so the assertions
            // below also require each key to exist, even with a null value.
            return new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(f));
        }

        [Fact]
        public void LoadingRecordsItsStepsAndShutdownRemovesTheTempFolder()
        {
            Connect connect = new Connect();
            IDTExtensibility2 addin = connect;
            Array custom = new object[0];
            addin.OnConnection(new { Version = "16.0.1" }, 1, null, ref custom);
            Dictionary<string, object> state = DiagState();
            Assert.NotNull(state["connected"]);
            // The key must already exist but stay null until OnRibbonLoad runs.
            Assert.Null(state["ribbonLoaded"]);
            Assert.Equal("16.0.1", state["outlookVersion"]);

            connect.OnRibbonLoad(null);
            Assert.NotNull(DiagState()["ribbonLoaded"]);

            // NewDir must create a folder under TempRoot so that shutdown has something to remove.
            Assert.True(Directory.Exists(Connect.NewDir()));
            addin.OnBeginShutdown(ref custom);
            Assert.False(Directory.Exists(Connect.TempRoot));
            // Disconnection comes after OnBeginShutdown, in the order Outlook uses.
            addin.OnDisconnection(0, ref custom);
        }

        [Fact]
        public void RegisterListsTheAddinForOutlookAndUnregisterRemovesIt()
        {
            const string key = @"Software\Microsoft\Office\Outlook\Addins\CyriVex.ERechnung.OutlookAddin";
            Connect.Register(typeof(Connect));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(key))
            {
                // A DWord value comes back as a boxed int, so this compares ints; the next line
                // checks the kind separately.
                Assert.Equal(3, k.GetValue("LoadBehavior"));
                Assert.Equal(RegistryValueKind.DWord, k.GetValueKind("LoadBehavior"));
                Assert.False(string.IsNullOrEmpty((string)k.GetValue("FriendlyName")));
                Assert.False(string.IsNullOrEmpty((string)k.GetValue("Description")));
            }
            Connect.Unregister(typeof(Connect));
            // A null here means Unregister removes the whole key, not just its values.
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        }

        [Fact]
        public void InsertAtTopPutsTheEncodedReportIntoTheBody()
        {
            // Trace: each report line ends in <br>, leading spaces become &nbsp;, and < and & are
            // escaped. The resulting div goes right after the opening body tag, whose attributes
            // are kept.
            string html = Connect.InsertAtTop("<html><body class=\"x\"><p>Alt</p></body></html>", "Fehler:\r\n  A < B & C");
            Assert.StartsWith("<html><body class=\"x\"><div", html);
            Assert.Contains("Fehler:<br>", html);
            Assert.Contains("<br>\r\n&nbsp;&nbsp;A &lt; B &amp; C<br>", html);
            Assert.EndsWith("<br>\r\n<p>Alt</p></body></html>", html);
            // Without a body tag the report comes in front.
            Assert.StartsWith("<div", Connect.InsertAtTop("<p>Alt</p>", "x"));
            Assert.EndsWith("<p>Alt</p>", Connect.InsertAtTop("<p>Alt</p>", "x"));
        }

        [Fact]
        public void SafeMakesUsableFileNames()
        {
            // Trace: spaces and dots are trimmed from both ends, and the slash becomes an
            // underscore, giving a_b.
            Assert.Equal("a_b", Connect.Safe(" ..a/b.. "));
            // Long names are cut to 120 characters.
            Assert.Equal(120, Connect.Safe(new string('x', 200)).Length);
            // When trimming leaves nothing, the fallback name datei is used.
            Assert.Equal("datei", Connect.Safe(" ... "));
        }
    }
}
