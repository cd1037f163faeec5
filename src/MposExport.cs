/*
 * Reads a legacy mPOS SQL Server database into a ZIP made of JSON-lines table entries plus a
 * manifest, and keeps on-disk state so that one export per user can be resumed after a restart.
 * Main builds the window and shows a message box instead of running it when construction throws
 * InvalidOperationException. Exporter.Run opens the connection and rejects databases below the
 * minimum sirPos version. It then lists tables with their row counts, leaves out sales tables when
 * sales are excluded, streams each table's rows into the archive and reports progress through a
 * callback. RecoveryStore holds a lock file for its lifetime and saves RecoveryState as JSON
 * beside the retained ZIP, which is named after the state's ZipId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace MposExport
{
    /// <summary>
    /// Snapshot passed to the progress callback. Done and Total are row counts, so with a from-date
    /// the last report can show Done below Total.
    /// </summary>
    public sealed class ExportProgress
    {
        public long Done;
        public long Total;
        public string Message;
    }

    /// <summary>
    /// Carries the version read from TSysInfo, or null when none was recorded, so
    /// FormatUnsupportedVersionLog can describe it.
    /// </summary>
    public sealed class SirPosVersionException : InvalidOperationException
    {
        public int? Version { get; }
        public SirPosVersionException(int? version)
            : base("Update sirPos to latest version") { Version = version; }
    }

    /// <summary>
    /// Inputs for Exporter.Run. SalesFrom null means every date, and the table resolution goes into
    /// the manifest as given, nulls included.
    /// </summary>
    public sealed class ExportOptions
    {
        public string ConnectionString;
        public string OutputPath;
        public bool IncludeSales = true;
        public DateTime? SalesFrom;
        public int? TableResolutionWidth;
        public int? TableResolutionHeight;
    }

    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm form;
            // The form refuses an unapproved service origin while it is being built.
            try { form = new MainForm(); }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(ex.Message, "Velrinia - mPos Desktop Import", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            Application.Run(form);
        }
    }

    /// <summary>
    /// The one export that is being uploaded or imported, kept on disk so that it survives a
    /// restart. It belongs to one service origin, account and company.
    /// </summary>
    sealed class RecoveryState
    {
        public string Origin { get; set; }
        public Guid AccountId { get; set; }
        public Guid TenantId { get; set; }
        public Guid ZipId { get; set; }
        public string Database { get; set; }
        public string Source { get; set; }
        public bool Master { get; set; }
        public MasterSections MasterSections { get; set; }
        public int? TableResWidth { get; set; }
        public int? TableResHeight { get; set; }
        public bool Sales { get; set; }
        /// <summary>
        /// yyyy-MM-dd, or null for all dates.
        /// </summary>
        public string SalesFrom { get; set; }
        public long ZipSize { get; set; }
        public long ZipLastWriteTicks { get; set; }
        public string UploadId { get; set; }
        public string JobId { get; set; }

        /// <summary>
        /// With Master off, every section is false. With Master on but no saved sections, every
        /// section is included.
        /// </summary>
        public MasterSections EffectiveMasterSections()
        {
            if (!Master) return MasterSections.None();
            return MasterSections ?? MasterSections.All();
        }
    }

    /// <summary>
    /// One retained work per user, in a folder under the user's local application data. The
    /// folder is locked while a window uses it, so two windows cannot both resume it.
    /// </summary>
    sealed class RecoveryStore : IDisposable
    {
        readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Velrinia", "MposExport");
        readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Opened with FileShare.None and kept open until Dispose, so the lock lasts exactly as
        /// long as this store.
        /// </summary>
        readonly FileStream _lock;

        string StatePath { get { return Path.Combine(_folder, "work.json"); } }

        public RecoveryStore()
        {
            Directory.CreateDirectory(_folder);
            // An IOException from a lock already held elsewhere becomes an
            // InvalidOperationException with a message meant for the user.
            try { _lock = new FileStream(Path.Combine(_folder, "work.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { throw new InvalidOperationException("Another window of this tool is already open. Close it first."); }
        }

        public RecoveryState Load()
        {
            // Returns null when nothing has been saved. A malformed file is not caught here, so
            // the deserializer's exception reaches the caller.
            if (!File.Exists(StatePath)) return null;
            return _json.Deserialize<RecoveryState>(File.ReadAllText(StatePath, Encoding.UTF8));
        }

        public void Save(RecoveryState state)
        {
            // Written beside the state and then moved over it, so a crash mid-write leaves the
            // previous state whole.
            string temp = StatePath + ".tmp";
            File.WriteAllText(temp, _json.Serialize(state), Encoding.UTF8);
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(StatePath)) File.Replace(temp, StatePath, null);
            else File.Move(temp, StatePath);
        }

        public string ZipPath(Guid zipId) { return Path.Combine(_folder, zipId.ToString("N") + ".zip"); }
        /// <summary>
        /// File.Delete does nothing when the ZIP is already gone, so clearing twice does not throw.
        /// </summary>
        public void DeleteZip(RecoveryState state) { File.Delete(ZipPath(state.ZipId)); }

        /// <summary>
        /// The lock file is left in place. Only the archive and the state go.
        /// </summary>
        public void Clear(RecoveryState state)
        {
            DeleteZip(state);
            File.Delete(StatePath);
        }

        public void Dispose() { _lock.Dispose(); }
    }

    /// <summary>
    /// Reads a legacy mPOS database and writes it to a ZIP: one JSON-lines entry per table and a
    /// manifest.json that the service checks the upload against.
    /// </summary>
    static class Exporter
    {
        /// <summary>
        /// The oldest sirPos release whose database layout the service imports.
        /// </summary>
        const int MinimumSirPosVersion = 2100;

        /// <summary>
        /// The sales-history tables (bills, payments, points, stock, purchases, e-Invoice) and
        /// the date column that a from-date filters on.
        /// </summary>
        static readonly Dictionary<string, string> SalesTables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "TTrnHdr", "TrnDate" },
            { "TTrnDtl", "TrnDate" },
            { "TTrnPay", "TrnDate" },
            { "TPointHis", "TrnDate" },
            { "TStkHdr", "DocDate" },
            { "TPurHdr", "DocDate" },
            { "TEInvoice", "SubmitDate" }
        };

        /// <summary>
        /// Returns user database names sorted by name, and an empty list when the server has none.
        /// </summary>
        public static List<string> ListDatabases(string connectionString)
        {
            using var sql = Open(connectionString);
            // The four system databases have the first IDs.
            using var cmd = new SqlCommand("SELECT name FROM sys.databases WHERE database_id > 4 ORDER BY name", sql);
            using var reader = cmd.ExecuteReader();
            var names = new List<string>();
            while (reader.Read()) names.Add(reader.GetString(0));
            return names;
        }

        public static SqlConnection Open(string connectionString)
        {
            var sql = new SqlConnection(connectionString);
            // On failure the connection is disposed before the exception is rethrown, so a caller
            // only ever receives an open connection.
            try { sql.Open(); }
            catch { sql.Dispose(); throw; }
            return sql;
        }

        public static List<KeyValuePair<string, long>> ListTables(SqlConnection sql)
        {
            // Row counts come from the heap or clustered index partitions, without scanning.
            using var cmd = new SqlCommand("SELECT t.name, SUM(p.rows) FROM sys.tables t JOIN sys.partitions p ON p.object_id = t.object_id AND p.index_id IN (0, 1) "
                + "WHERE t.is_ms_shipped = 0 GROUP BY t.name ORDER BY t.name", sql);
            using var reader = cmd.ExecuteReader();
            var tables = new List<KeyValuePair<string, long>>();
            while (reader.Read()) tables.Add(new KeyValuePair<string, long>(reader.GetString(0), Convert.ToInt64(reader.GetValue(1))));
            return tables;
        }

        public static bool IsSupportedSirPosVersion(SqlConnection sql, out int? version)
        {
            version = null;
            using var cmd = new SqlCommand("SELECT MAX(SirPosVersion) FROM TSysInfo", sql);
            try
            {
                object value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value) version = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            // A database without the record is older than any supported release.
            catch (SqlException) { }
            // With a null version the lifted comparison is false, so a missing record counts as
            // unsupported. For example, 2099 fails and 2100 passes.
            return version >= MinimumSirPosVersion;
        }

        public static string FormatUnsupportedVersionLog(int? version)
        {
            return "Update sirPos to latest version. The database records "
                + (version.HasValue ? "sirPos version " + version.Value.ToString(CultureInfo.InvariantCulture) : "no sirPos version")
                + "; version " + MinimumSirPosVersion.ToString(CultureInfo.InvariantCulture) + " or later is required.";
        }

        public static void Run(ExportOptions options, Action<ExportProgress> progress, CancellationToken ct)
        {
            using var sql = Open(options.ConnectionString);
            if (!IsSupportedSirPosVersion(sql, out int? version)) throw new SirPosVersionException(version);
            // Names are matched against SalesTables case-insensitively. When IncludeSales is
            // false, all seven sales tables are skipped; a from-date only filters them later.
            var tables = ListTables(sql).Where(t => options.IncludeSales || !SalesTables.ContainsKey(t.Key)).ToList();
            // The total is the tables' row count; a from-date can leave fewer rows to write.
            long total = tables.Sum(t => t.Value), done = 0;
            // Lifts the serializer's default length limit so that wide rows with large text or
            // binary values still serialize.
            var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var written = new List<object>();
            using var zip = ZipFile.Open(options.OutputPath, ZipArchiveMode.Create);
            foreach (var table in tables)
            {
                // Closing brackets in the name are doubled so the name stays one bracketed
                // identifier: a]b becomes [a]]b].
                string text = "SELECT * FROM [" + table.Key.Replace("]", "]]") + "]";
                string dateColumn = null;
                bool filtered = options.SalesFrom.HasValue && SalesTables.TryGetValue(table.Key, out dateColumn);
                // The column name comes from the fixed SalesTables map, and the date itself is
                // passed as a parameter.
                if (filtered) text += " WHERE [" + dateColumn + "] >= @from";
                // A timeout of 0 means no limit, because reading a large table can run past the
                // default.
                using var cmd = new SqlCommand(text, sql) { CommandTimeout = 0 };
                // .Date drops the time of day, so every row from the start of that day onward is
                // included.
                if (filtered) cmd.Parameters.Add("@from", SqlDbType.DateTime).Value = options.SalesFrom.Value.Date;
                long rows = 0;
                // The writer is disposed before the next table's CreateEntry, because an archive
                // in Create mode allows only one open entry at a time. UTF8Encoding(false) writes
                // no byte-order mark.
                using (var writer = new StreamWriter(zip.CreateEntry("tables/" + table.Key + ".jsonl").Open(), new UTF8Encoding(false)))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Checked once per row, so a long table can be stopped partway through.
                        // The exception skips the manifest, which is therefore never written for a
                        // cancelled run.
                        ct.ThrowIfCancellationRequested();
                        var row = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            object value = reader.GetValue(i);
                            // Dates are written as ISO text rather than the serializer's \/Date()\/ form.
                            row[reader.GetName(i)] = value == DBNull.Value ? null
                                : value is DateTime d ? d.ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture) : value;
                        }
                        writer.WriteLine(json.Serialize(row));
                        rows++; done++;
                        // The count runs across all tables, so a report fires at every 500th row
                        // overall, not per table. Another report follows each finished table.
                        if (done % 500 == 0) progress(new ExportProgress { Done = done, Total = total, Message = "Exporting " + table.Key });
                    }
                }
                // The serialized entry is {"table":name,"rows":n}, where n is the number of rows
                // actually written after any date filter.
                written.Add(new { table = table.Key, rows });
                progress(new ExportProgress { Done = done, Total = total, Message = "Exported " + table.Key });
            }
            // The database name is taken from the connection string's Initial Catalog, and
            // createdAt is written in UTC with a Z suffix.
            var manifest = new
            {
                database = new SqlConnectionStringBuilder(options.ConnectionString).InitialCatalog,
                sqlVersion = sql.ServerVersion,
                createdAt = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                includeSales = options.IncludeSales,
                salesFrom = options.SalesFrom?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                tables = written,
                tableResolution = new { width = options.TableResolutionWidth, height = options.TableResolutionHeight }
            };
            // The manifest is the last entry and is written only after every table has been
            // exported without error.
            using var entry = new StreamWriter(zip.CreateEntry("manifest.json").Open(), new UTF8Encoding(false));
            entry.Write(json.Serialize(manifest));
        }
    }
}
