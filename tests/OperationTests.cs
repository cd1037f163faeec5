/*
 * Exercises long-running operations against the shared hosts: stopping an export, pausing and
 * resuming an upload across new windows, discarding work, cancelling or reconnecting to a server
 * job, adopting an import started elsewhere, refusing a period-locked company, and renewing short
 * sessions. Ready returns a signed-in window with the second company and a custom source chosen.
 * StopAt hooks the status label so a stop happens at a chosen stage, and StartAndWaitForMonitoring
 * confirms the import and waits until job cancellation is offered. Outcomes are judged by request
 * counts from _hosts.Count and by work.json and ZIP files in the work folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MposExport.Tests
{
    [Collection("ui")]
    public sealed class OperationTests
    {
        const string Company = "Seri Mutiara Kitchen";
        readonly Hosts _hosts;

        public OperationTests(Hosts hosts) { _hosts = hosts; Hosts.ClearWork(); }

        static string WorkFile { get { return Path.Combine(Hosts.WorkFolder, "work.json"); } }
        /// <summary>
        /// True when any ZIP sits in the work folder. Tests use it to check whether an export was
        /// kept.
        /// </summary>
        static bool AnyZip { get { return Directory.GetFiles(Hosts.WorkFolder, "*.zip").Any(); } }

        static Ui Ready()
        {
            var ui = new Ui();
            ui.SignIn();
            ui.SelectCompany(Company);
            ui.CustomSource();
            return ui;
        }

        /// <summary>
        /// Clicks the stop button at the first status line that starts with the text.
        /// </summary>
        static void StopAt(Ui ui, string status)
        {
            ui.Do(() =>
            {
                var label = ui.Get<Label>("_status");
                EventHandler stop = null;
                // stop starts as null so the lambda can refer to itself. It unsubscribes before
                // clicking, so later status changes that also match never press the stop button a
                // second time.
                stop = (s, e) => { if (label.Text.StartsWith(status)) { label.TextChanged -= stop; ui.Get<Button>("_cancel").PerformClick(); } };
                label.TextChanged += stop;
            });
        }

        static void StartAndWaitForMonitoring(Ui ui)
        {
            ui.Click("_run");
            ui.Answer("Start import");
            // Monitoring is recognised by the job-cancel button becoming enabled, not by log text.
            ui.WaitFor(() => ui.Do(() => ui.Get<Button>("_cancelJob").Enabled), "monitoring");
        }

        [Fact]
        public void JobCancellationIsRequestedOnceAndClosingIsRefusedMeanwhile()
        {
            // The chunk and delay arguments keep the server job running long enough to try closing
            // and cancelling during monitoring.
            _hosts.Velrinia("--chunk-size 1024 --table-delay 0.5", restart: true);
            using var ui = Ready();
            StartAndWaitForMonitoring(ui);
            // Closing is refused while monitoring, and the form stays visible.
            ui.Do(() => ui.Form.Close());
            Assert.Contains("Stop the current desktop operation before closing.", ui.Log);
            Assert.True(ui.Do(() => ui.Form.Visible));
            ui.Click("_cancelJob");
            ui.Answer("Yes");
            ui.Answer("OK");
            ui.WaitIdle();
            Assert.Contains("Server cancellation requested.", ui.Log);
            Assert.Contains("NOT COMPLETED: Import cancelled before", ui.Log);
            Assert.Contains("Changes already made were not rolled back.", ui.Log);
            // Only one cancel request reaches the server, even though two dialogs were answered.
            Assert.Equal(1, _hosts.Count("POST /api/import/mpos/cancel/"));
            Assert.False(File.Exists(WorkFile));
        }

        [Fact]
        public void CancelExportKeepsNothing()
        {
            _hosts.Velrinia();
            using var ui = Ready();
            StopAt(ui, "Export");
            ui.Click("_run");
            ui.WaitIdle();
            Assert.Contains("Operation cancelled.", ui.Log);
            Assert.False(AnyZip);
            Assert.False(File.Exists(WorkFile));
        }

        [Fact]
        public void PausedUploadResumesAfterARestartAndCanBeDiscarded()
        {
            _hosts.Velrinia(restart: true);
            using (var ui = Ready())
            {
                // Stopping at the first chunk's status leaves exactly one upload PUT and keeps
                // both work.json and the ZIP on disk.
                StopAt(ui, "Uploading ZIP: 1 /");
                ui.Click("_run");
                ui.WaitIdle();
                Assert.Contains("Upload paused.", ui.Log);
            }
            Assert.True(File.Exists(WorkFile) && AnyZip);
            Assert.Equal(1, _hosts.Count("PUT /api/import/mpos/upload/"));
            using (var ui = new Ui())
            {
                // A fresh window reports the kept work before anyone signs in.
                Assert.Contains("Retained work found.", ui.Log);
                ui.SignIn();
                ui.SelectCompany(Company);
                Assert.Equal("Resume upload", ui.Do(() => ui.Get<Button>("_run").Text));
                ui.Click("_run");
                ui.Answer("Back");
                ui.WaitIdle();
                // Only one PUT matches the extra "/0 HTTP" filter, so resuming does not send that
                // request again. The total above 2 shows the remaining parts went up.
                Assert.Equal(1, _hosts.Count("PUT /api/import/mpos/upload/", "/0 HTTP"));
                Assert.True(_hosts.Count("PUT /api/import/mpos/upload/") > 2);

                ui.Click("_discard");
                ui.Answer("Yes");
                ui.WaitIdle();
                // Discarding sends one DELETE. The check after the block shows it leaves neither
                // work.json nor a ZIP.
                Assert.Equal(1, _hosts.Count("DELETE /api/import/mpos/upload/"));
                Assert.Contains("Export discarded.", ui.Status);
            }
            Assert.False(File.Exists(WorkFile) || AnyZip);
        }

        [Fact]
        public void StoppedMonitoringReconnectsAndARunningImportCanBeAdopted()
        {
            _hosts.Velrinia("--chunk-size 1024 --table-delay 0.3", restart: true);
            using (var ui = Ready())
            {
                StartAndWaitForMonitoring(ui);
                // _cancel during monitoring only stops watching, and the job keeps running on the
                // server.
                ui.Click("_cancel");
                ui.WaitIdle();
                Assert.Contains("Monitoring stopped; the server job was not cancelled.", ui.Log);
            }
            using (var ui = Ready())
            {
                Assert.Equal("Reconnect to job", ui.Do(() => ui.Get<Button>("_run").Text));
                ui.Click("_run");
                ui.Answer("OK");
                ui.WaitIdle();
                Assert.Contains("SUCCESS: Import completed", ui.Log);
                // Reconnecting follows the existing job without posting a new start.
                Assert.Equal(1, _hosts.Count("POST /api/import/mpos/start"));

                // Another PC's import: running on the server, with no work kept here.
                StartAndWaitForMonitoring(ui);
                ui.Click("_cancel");
                ui.WaitIdle();
            }
            // Clearing local work while the second job still runs leaves a server import that this
            // PC holds no record of.
            Hosts.ClearWork();
            using (var ui = Ready())
            {
                ui.Click("_run");
                // Answering No declines the running import and keeps no work file. Answering Yes
                // on the next run adopts it, and the start count stays at 2 because adoption posts
                // no new start.
                ui.Answer("No");
                ui.WaitIdle();
                Assert.False(File.Exists(WorkFile));
                ui.Click("_run");
                ui.Answer("Yes");
                ui.Answer("OK");
                ui.WaitIdle();
                Assert.Contains("SUCCESS: Import completed", ui.Log);
                Assert.Equal(2, _hosts.Count("POST /api/import/mpos/start"));
            }
        }

        [Fact]
        public void PeriodLockIsRefusedBeforeAnyExport()
        {
            _hosts.Velrinia();
            using var ui = Ready();
            // Ready chose the other company. Switching here picks the one with a period lock, and
            // the run stops with an error before any ZIP is written.
            ui.SelectCompany("Bayu Bistro");
            ui.Click("_run");
            ui.WaitIdle();
            Assert.Contains("ERROR: This company has a period lock.", ui.Log);
            Assert.False(AnyZip);
        }

        [Fact]
        public void ShortSessionsAreRenewedAndARefusedRenewalSignsOut()
        {
            // A token lifetime of 30 means the session must be renewed during the run, so more
            // than one refresh is expected.
            _hosts.Velrinia("--chunk-size 1024 --token-lifetime 30", restart: true);
            using var ui = Ready();
            ui.Click("_run");
            ui.Answer("Back");
            ui.WaitIdle();
            Assert.Contains("Import was not started.", ui.Log);
            Assert.True(_hosts.Count("POST /api/auth/refresh") > 1);

            // Restarting the hosts again before the next run makes renewal fail. The run then ends
            // with a session error, and the sign-in button returns to its signed-out text.
            _hosts.Velrinia("--chunk-size 1024 --token-lifetime 30", restart: true);
            ui.Click("_run");
            ui.WaitIdle();
            Assert.Contains("ERROR: Session expired.", ui.Log);
            Assert.Equal("Sign in", ui.Do(() => ui.Get<Button>("_signIn").Text));
        }
    }
}
