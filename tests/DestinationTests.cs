/*
 * Drives the export window through sign-in, company choice, master-section selection and a full
 * export, upload and import run, checking both control states and the log. Each test builds its
 * own Ui and disposes it. The constructor resets the shared hosts and calls Hosts.ClearWork first,
 * so checks on retained work start from the same state. The third test shows that the confirmation
 * text and the imported tables follow only the sections left checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MposExport.Tests
{
    /// <summary>
    /// Tests in the "ui" collection never run in parallel with each other, which matters because
    /// they share the hosts fixture passed to the constructor.
    /// </summary>
    [Collection("ui")]
    public sealed class DestinationTests
    {
        public DestinationTests(Hosts hosts) { hosts.Velrinia(); Hosts.ClearWork(); }

        [Fact]
        public void SignInListsEligibleCompaniesAndSignOutClearsThem()
        {
            using var ui = new Ui();
            ui.SignIn(Hosts.Owner, "wrong");
            Assert.Contains("Sign-in rejected", ui.Log);
            ui.SignIn();
            var companies = ui.Do(() => ui.Get<ComboBox>("_company").Items.Cast<object>().Select(c => c.ToString()).ToList());
            // Each item reads as a name followed by " (" and more text, so cutting at that marker
            // compares names only. An item without the marker makes IndexOf return -1 and
            // Substring throw.
            Assert.Equal(new[] { "Bayu Bistro", "Seri Mutiara Kitchen" }, companies.Select(c => c.Substring(0, c.IndexOf(" (", StringComparison.Ordinal))));
            Assert.Equal(-1, ui.Do(() => ui.Get<ComboBox>("_company").SelectedIndex));
            // While signed in, the same button signs out, which empties the company list.
            ui.Click("_signIn");
            Assert.Equal(0, ui.Do(() => ui.Get<ComboBox>("_company").Items.Count));
            Assert.EndsWith("Signed out. Any pending work remains private on this PC." + Environment.NewLine, ui.Log);
            // The rejection logged earlier is gone, so signing out also resets the log.
            Assert.DoesNotContain("Sign-in rejected", ui.Log);
        }

        [Fact]
        public void MasterSectionsDriveTheParentBoxAndTableResolution()
        {
            using var ui = new Ui();
            ui.SignIn();
            ui.Do(() => ui.Get<CheckBox>("_chkTax").Checked = false);
            // Clearing one child section leaves the parent box Indeterminate rather than checked
            // or unchecked.
            Assert.Equal(CheckState.Indeterminate, ui.Do(() => ui.Get<CheckBox>("_includeMaster").CheckState));
            ui.Click("_masterNone");
            Assert.Equal(CheckState.Unchecked, ui.Do(() => ui.Get<CheckBox>("_includeMaster").CheckState));
            Assert.False(ui.Do(() => ui.Get<CheckBox>("_chkItems").Checked || ui.Get<ComboBox>("_tableRes").Enabled));
            ui.Do(() => ui.Get<CheckBox>("_includeMaster").Checked = true);
            // Checking the parent re-checks every section and re-enables table resolution. It also
            // disables the select-all button, since nothing is left to add.
            Assert.True(ui.Do(() => ui.Get<CheckBox>("_chkTax").Checked && ui.Get<ComboBox>("_tableRes").Enabled && !ui.Get<Button>("_masterAll").Enabled));
        }

        [Fact]
        public void ExportUploadConfirmAndMonitorFollowTheChosenScope()
        {
            using var ui = new Ui();
            ui.SignIn();
            ui.SelectCompany("Seri Mutiara Kitchen");
            ui.CustomSource();
            ui.Do(() =>
            {
                ui.Get<CheckBox>("_chkMembers").Checked = false;
                ui.Get<CheckBox>("_chkItems").Checked = false;
                var from = ui.Get<DateTimePicker>("_salesFrom");
                from.Checked = true; from.Value = new DateTime(2026, 1, 1);
            });
            ui.Click("_run");
            // Back starts nothing and keeps the uploaded work.
            string confirm = ui.Answer("Back");
            ui.WaitIdle();
            Assert.Contains("Import was not started.", ui.Log);
            Assert.Contains("Sales from: 2026-01-01", confirm);
            Assert.Contains("Table resolution: 1366 × 768", confirm);
            // Members was unchecked above, so the confirmation omits it.
            Assert.DoesNotContain("Members", confirm);
            Assert.Equal("Resume upload", ui.Do(() => ui.Get<Button>("_run").Text));

            ui.Click("_run");
            ui.Answer("Start import");
            ui.Answer("OK");
            ui.WaitIdle();
            string log = ui.Log;
            Assert.Contains("SUCCESS: Import completed", log);
            Assert.Contains("TTrnHdr: 2 row(s) imported.", log);
            Assert.Contains("TTable: 3 row(s) imported.", log);
            Assert.DoesNotContain("TMember: 2 row(s) imported.", log);
            // Exactly one log line may mention checking the server job, so the log reports that
            // step once for this run.
            Assert.Single(log.Split('\n'), l => l.Contains("Checking server job"));
            Assert.False(File.Exists(Path.Combine(Hosts.WorkFolder, "work.json")));
        }
    }
}
