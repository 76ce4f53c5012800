/*
 * Runs viewer calls on a thread-pool thread and returns to the Outlook UI thread through a
 * SynchronizationContext. Run shows a wait window and checks each file group with Api.Check. It
 * tags every result row with its group, then posts back to close the window and show either a
 * notice, an error or ResultForm. Open hands files to the viewer in the background and only
 * reports failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CyriVex.ERechnung.OutlookAddin
{
    internal static class Checker
    {
        // Oberflächen-Kontext von Outlook; fehlt er, wird einer für
        // Windows Forms angelegt.
        static SynchronizationContext Ui()
        {
            // This must run on the UI thread before any work is queued: a pool thread has no
            // current context, and a new one created there would not reach the UI.
            return SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        }

        // Prüft mehrere Dateigruppen im Hintergrund.  Währenddessen zeigt ein
        // Wartefenster den Fortschritt; das Ergebnis erscheint danach im
        // Ergebnisfenster.
        internal static void Run(List<List<string>> groups, List<object> items, List<string> skipped)
        {
            // With no control box the user cannot close this window; only the posted callback
            // closes it.
            Form wait = new Form
            {
                Text = "QUADATO | E-Rechnung",
                Size = new Size(420, 130),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false,
                MaximizeBox = false,
                ControlBox = false,
                TopMost = true
            };
            wait.Controls.Add(new Label
            {
                Text = "Anhänge werden geprüft …",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 11f)
            });
            SynchronizationContext ui = Ui();
            wait.Show();

            // The work runs on a pool thread because Api.Check may start the viewer and wait for
            // it.
            ThreadPool.QueueUserWorkItem(delegate
            {
                ArrayList results = new ArrayList();
                ArrayList errors = new ArrayList();
                Exception error = null;
                try
                {
                    // Je Gruppe eine eigene Prüfung.
                    for (int g = 0; g < groups.Count; g++)
                    {
                        Dictionary<string, object> r = Api.Check(groups[g]);
                        // The indexer throws if "results" is missing, which leads to the error
                        // path below.
                        ArrayList list = r["results"] as ArrayList;
                        if (list != null)
                        {
                            for (int i = 0; i < list.Count; i++)
                            {
                                Dictionary<string, object> row = (Dictionary<string, object>)list[i];
                                // Records where each row came from: the second row of the third
                                // group's reply gets _group 2 and _index 1.
                                row["_group"] = g;
                                row["_index"] = i;
                            }
                            results.AddRange(list);
                        }
                        // "errors" is optional; entries from all groups are gathered into one
                        // list.
                        if (r.ContainsKey("errors"))
                        {
                            ArrayList em = r["errors"] as ArrayList;
                            if (em != null) errors.AddRange(em);
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                // Post queues the callback on the UI thread, so the forms are touched only there.
                ui.Post(delegate
                {
                    wait.Close();
                    if (error != null)
                    {
                        Diag.Failed(error);
                        ApiException api = error as ApiException;
                        // Status 402 is shown as an information box, not through Connect.Error.
                        if (api != null && api.Status == 402)
                        {
                            // nicht freigeschaltet: klarer Hinweis, ohne „Fehler“-Rahmen
                            MessageBox.Show(api.Message, "QUADATO | E-Rechnung – Outlook-Add-in",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }
                        // Connect.Error unwraps a TargetInvocationException before showing the
                        // message.
                        Connect.Error(error);
                        return;
                    }
                    new ResultForm(results, errors, groups, items, skipped).Show();
                }, null);
            });
        }

        // Übergibt die Dateien dem Viewer, ohne auf ihn zu warten.
        internal static void Open(List<string> paths)
        {
            SynchronizationContext ui = Ui();
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // This can block for a long time because Ensure may wait for the viewer to
                    // start, so it runs off the UI thread.
                    Api.Open(paths);
                }
                catch (Exception e)
                {
                    // The failure is logged on this thread first; the message box is then posted
                    // to the UI thread.
                    Diag.Failed(e);
                    ui.Post(delegate { Connect.Error(e); }, null);
                }
            });
        }
    }
}
