using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Script = System.Web.Script.Serialization;

namespace CyriVex.ERechnung.OutlookAddin
{
    // Hält fest, wie weit das Add-in gekommen ist.  Der Stand liegt je
    // Benutzer unter %APPDATA%\CYRIVEX\E-Rechnung\outlook-addin.json.
    static class Diag
    {
        /// <summary>
        /// Built on each read, so no path is stored in a static field.
        /// </summary>
        static string FilePath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CYRIVEX", "E-Rechnung", "outlook-addin.json");
            }
        }

        static readonly Script.JavaScriptSerializer Json = new Script.JavaScriptSerializer();
        /// <summary>
        /// Shared by all calls; the methods that write it are synchronized, since Failed is also
        /// called from Checker's background thread.
        /// </summary>
        static readonly Dictionary<string, object> State = new Dictionary<string, object>();

        static string Now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        // Schritt 1: Outlook hat das Add-in geladen.
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void Connected(object app)
        {
            // Each connection starts a fresh state.  ribbonLoaded is set to null on purpose, so
            // the file shows that step 2 is still outstanding.
            State.Clear();
            State["connected"] = Now();
            State["ribbonLoaded"] = null;
            // 32 or 64, the bitness of the Outlook process.
            State["bits"] = IntPtr.Size * 8;
            // Each field on its own: a failed read leaves out only that entry.
            try { State["addinVersion"] = System.Diagnostics.FileVersionInfo.GetVersionInfo(new Uri(typeof(Diag).Assembly.CodeBase).LocalPath).FileVersion; } catch { }
            try { State["outlookVersion"] = Convert.ToString(Connect.Get(app, "Version")); } catch { }
            Save();
        }

        // Schritt 2: Outlook hat das Menüband abgerufen.
        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void RibbonLoaded()
        {
            State["ribbonLoaded"] = Now();
            Save();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        internal static void Failed(Exception e)
        {
            Exception inner = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
            // Only the type and HResult are kept, not the message, so that the file holds no mail
            // content.  The text is overwritten by each new error.
            State["lastError"] = Now() + " " + inner.GetType().Name + " 0x" + inner.HResult.ToString("X8");
            Save();
        }

        static void Save()
        {
            try
            {
                string f = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                // UTF-8 without a BOM; the whole file is rewritten each time.
                File.WriteAllText(f, Json.Serialize(State), new System.Text.UTF8Encoding(false));
            }
            catch { }   // Fehlermeldung darf nicht zusätzlich scheitern
        }
    }
}
