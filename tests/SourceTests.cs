/*
 * Checks the SQL source side: listing databases with a custom login, testing a connection,
 * blocking an unsupported database version, the local preset's password from the environment, and
 * the ZIP that Exporter.Run writes. The Export helper calls Exporter.Run directly, without a
 * window, against a fixed connection. It then reads every ZIP entry back as lines so tests can
 * count rows and search the manifest. Cancellation is checked through the progress callback and
 * the token passed to Run.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MposExport.Tests
{
    [Collection("ui")]
    public sealed class SourceTests
    {
        public SourceTests(Hosts hosts) { hosts.Velrinia(); Hosts.ClearWork(); }

        [Fact]
        public void ListDatabasesWithACustomConnection()
        {
            using var ui = new Ui();
            ui.SignIn();
            ui.CustomSource(password: "wrong");
            // A wrong password produces a login error in the log. After the password is corrected,
            // the same button lists both databases.
            ui.Click("_loadDb"); ui.WaitIdle();
            Assert.Contains("ERROR Login failed for user 'sa'.", ui.Log);
            ui.Set("_password", Hosts.SqlPassword);
            ui.Click("_loadDb"); ui.WaitIdle();
            Assert.Contains("Found 2 database(s).", ui.Log);
            Assert.Equal(new object[] { "mPos", "mPosLegacy" }, ui.Do(() => ui.Get<ComboBox>("_database").Items.Cast<object>().ToArray()));
        }

        [Fact]
        public void TestConnectionCountsTablesAndBlocksAnUnsupportedVersionUntilTheSourceChanges()
        {
            using var ui = new Ui();
            ui.SignIn();
            ui.SelectCompany("Seri Mutiara Kitchen");
            ui.CustomSource();
            // Testing the default database reports the table count and an approximate row count.
            ui.Click("_test"); ui.WaitIdle();
            Assert.Contains("Connected. 20 table(s), about 50 row(s).", ui.Log);
            ui.Set("_database", "mPosLegacy");
            ui.Click("_test");
            // The older database raises a dialog, logs a missing-table warning and a version
            // error, and disables Run. Choosing the supported database again re-enables Run
            // without a new test.
            ui.Answer("OK"); ui.WaitIdle();
            Assert.Contains("WARNING: table TTrnHdr not found", ui.Log);
            Assert.Contains("ERROR: Update sirPos to latest version. The database records sirPos version 1800", ui.Log);
            Assert.False(ui.Do(() => ui.Get<Button>("_run").Enabled));
            ui.Set("_database", "mPos");
            Assert.True(ui.Do(() => ui.Get<Button>("_run").Enabled));
        }

        [Fact]
        public void LocalPresetUsesThePasswordFromTheEnvironment()
        {
            // The preset reads its password from MPOS_LOCAL_SQL_PASSWORD, and the variable is
            // cleared again before the second window.
            Environment.SetEnvironmentVariable("MPOS_LOCAL_SQL_PASSWORD", Hosts.SqlPassword);
            using (var ui = new Ui())
            {
                ui.SignIn();
                Assert.Equal(@"(local)\MSSQLMPOS", ui.Do(() => ui.Get<TextBox>("_server").Text));
                ui.Click("_test"); ui.WaitIdle();
                Assert.Contains("Connected. 20 table(s)", ui.Log);
                // Custom fields come back after a visit to the preset.
                ui.CustomSource();
                // Switching to the preset and back restores the custom server entered earlier
                // instead of keeping the preset's values.
                ui.Do(() => ui.Get<ComboBox>("_sqlMode").SelectedIndex = 0);
                ui.Do(() => ui.Get<ComboBox>("_sqlMode").SelectedIndex = 1);
                Assert.Equal("localhost,14330", ui.Do(() => ui.Get<TextBox>("_server").Text));
            }
            Environment.SetEnvironmentVariable("MPOS_LOCAL_SQL_PASSWORD", null);
            using (var ui = new Ui())
            {
                ui.SignIn();
                ui.Click("_test"); ui.WaitIdle();
                // With the variable unset, testing the preset fails with a prompt for the
                // password.
                Assert.Contains("ERROR Enter the SQL password for Local mPOS Preset", ui.Log);
            }
        }

        static Dictionary<string, string[]> Export(ExportOptions options, Action<ExportProgress> progress = null, CancellationToken ct = default)
        {
            options.ConnectionString = new SqlConnectionStringBuilder { DataSource = "localhost,14330", InitialCatalog = "mPos", UserID = "sa", Password = Hosts.SqlPassword }.ConnectionString;
            // GetTempFileName creates an empty file. Deleting it leaves a unique path that does
            // not exist, so Run writes the ZIP there itself.
            options.OutputPath = Path.GetTempFileName(); File.Delete(options.OutputPath);
            Exporter.Run(options, progress ?? (p => { }), ct);
            using var zip = ZipFile.OpenRead(options.OutputPath);
            // Each entry is split on '\n' with empty pieces dropped. A .jsonl file therefore maps
            // to one string per row, and manifest.json's first element is its first line.
            return zip.Entries.ToDictionary(e => e.FullName, e => new StreamReader(e.Open()).ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void ExportWritesEveryTableAndLeavesOutSalesAsChosen()
        {
            var all = Export(new ExportOptions { TableResolutionWidth = 1366, TableResolutionHeight = 768 });
            // 21 entries matches the 20 tables reported by the connection test plus manifest.json.
            Assert.Equal(21, all.Count);
            Assert.Equal(4, all["tables/TTrnHdr.jsonl"].Length);
            Assert.Contains("\"TrnDate\":\"2025-11-20T12:10:00.000\"", all["tables/TTrnHdr.jsonl"][0]);
            string manifest = all["manifest.json"][0];
            Assert.Contains("\"database\":\"mPos\"", manifest);
            Assert.Contains("\"sqlVersion\":\"10.50.1600\"", manifest);
            Assert.Contains("{\"table\":\"TTrnDtl\",\"rows\":7}", manifest);
            Assert.Contains("\"tableResolution\":{\"width\":1366,\"height\":768}", manifest);

            // Turning sales off drops the sales tables while master tables such as TItem remain,
            // and the manifest records includeSales as false.
            var noSales = Export(new ExportOptions { IncludeSales = false });
            Assert.DoesNotContain("tables/TTrnHdr.jsonl", noSales.Keys);
            Assert.DoesNotContain("tables/TEInvoice.jsonl", noSales.Keys);
            Assert.Contains("tables/TItem.jsonl", noSales.Keys);
            Assert.Contains("\"includeSales\":false", noSales["manifest.json"][0]);

            var recent = Export(new ExportOptions { SalesFrom = new DateTime(2026, 1, 1) });
            // A sales start date cuts TTrnHdr from 4 rows to 2 and TStkHdr to 1, while TItem still
            // holds 3 rows.
            Assert.Equal(2, recent["tables/TTrnHdr.jsonl"].Length);
            Assert.Single(recent["tables/TStkHdr.jsonl"]);
            Assert.Equal(3, recent["tables/TItem.jsonl"].Length);
            Assert.Contains("\"salesFrom\":\"2026-01-01\"", recent["manifest.json"][0]);
        }

        [Fact]
        public void ExportStopsBetweenRowsWhenCancelled()
        {
            using var cts = new CancellationTokenSource();
            // The progress callback cancels on its first report, so Run must throw. ThrowsAny also
            // accepts types derived from OperationCanceledException.
            Assert.ThrowsAny<OperationCanceledException>(() => Export(new ExportOptions(), p => cts.Cancel(), cts.Token));
        }
    }
}
