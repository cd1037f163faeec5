/*
 * Builds a fixed-size window that exports a legacy SQL Server point-of-sale database to a ZIP
 * archive, uploads it to a web service for one chosen company, and then follows the server import
 * job that archive starts. The flow runs from sign-in, which fills the company list, and optional
 * source checks, into ContinueAsync: preflight, local export, chunked upload, manifest check, a
 * confirmation dialog, one start request, and polling in MonitorAsync. Long actions go through
 * RunOperationAsync, which owns the cancellation source, the busy flag and error reporting.
 * UpdateActions recomputes which controls are usable from the shared fields _busy, _work, sign-in
 * state and the selected company. The retained _work record is loaded from the recovery store at
 * startup and binds an export or job to one service origin, account and tenant, so only that same
 * target can resume, discard or reconnect to it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MposExport
{
    public sealed class MainForm : Form
    {
        readonly TextBox _server = new TextBox { Text = @"(local)\MSSQL2008" };
        /// <summary>
        /// Index 0 is SQL Server authentication and index 1 is Windows authentication;
        /// BuildConnectionString, UpdateActions and the saved custom-source tuple all rely on that
        /// order.
        /// </summary>
        readonly ComboBox _auth = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly TextBox _user = new TextBox { Text = "sa" };
        readonly TextBox _password = new TextBox { UseSystemPasswordChar = true };
        /// <summary>
        /// Editable, so a database name can be typed directly; the List button only fills the
        /// drop-down.
        /// </summary>
        readonly ComboBox _database = new ComboBox { Text = "mPos" };
        readonly Button _loadDb = new Button { Text = "List" };
        readonly CheckBox _includeSales = new CheckBox { Text = "Include sales history (bills, payments, points, stock, purchases, e-Invoice)", Checked = true, AutoSize = true };
        /// <summary>
        /// The picker's own checkbox decides whether a from-date filter applies; unchecked means
        /// all dates. It is read only when sales history is included.
        /// </summary>
        readonly DateTimePicker _salesFrom = new DateTimePicker { ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Short };
        readonly Button _test = new Button { Text = "Test connection" };
        readonly Button _cancel = new Button { Text = "Cancel", Enabled = false };
        /// <summary>
        /// The range 0–1000 gives tenth-of-a-percent steps; export and upload progress scale to it,
        /// and the server's 0–100 job percent is multiplied by 10.
        /// </summary>
        readonly ProgressBar _bar = new ProgressBar { Maximum = 1000 };
        readonly Label _status = new Label { AutoSize = false, Text = "Ready." };
        readonly TextBox _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// A UserId of Guid.Empty is treated as signed out; UserId and Origin are stamped onto
        /// retained work and compared against it later.
        /// </summary>
        readonly VelriniaApi _api = new VelriniaApi();
        readonly RecoveryStore _recovery = new RecoveryStore();
        readonly TextBox _identifier = new TextBox { MaxLength = 320 };
        readonly TextBox _accountPassword = new TextBox { UseSystemPasswordChar = true };
        readonly ComboBox _company = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, DropDownWidth = 650 };
        /// <summary>
        /// Index 0 is the local preset and index 1 is the custom connection; ApplySqlMode reads
        /// only that distinction.
        /// </summary>
        readonly ComboBox _sqlMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly CheckBox _includeMaster = new CheckBox { Text = "Import master data", Checked = true, AutoSize = true };
        readonly Button _masterAll = new Button { Text = "All" };
        readonly Button _masterNone = new Button { Text = "None" };
        readonly CheckBox _chkProfile = new CheckBox { Text = "Company, Branch & POS Settings", Checked = true, AutoSize = true };
        readonly CheckBox _chkDocNames = new CheckBox { Text = "Text Dictionary", Checked = true, AutoSize = true };
        readonly CheckBox _chkTax = new CheckBox { Text = "Tax Codes", Checked = true, AutoSize = true };
        readonly CheckBox _chkPaymentTypes = new CheckBox { Text = "Payment Types", Checked = true, AutoSize = true };
        readonly CheckBox _chkDiscounts = new CheckBox { Text = "Discount Options", Checked = true, AutoSize = true };
        readonly CheckBox _chkTables = new CheckBox { Text = "Tables & Layout", Checked = true, AutoSize = true };
        readonly Label _tableResLabel = new Label { Text = "Table resolution", AutoSize = true };
        readonly ComboBox _tableRes = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        readonly CheckBox _chkKitchens = new CheckBox { Text = "Kitchens & Printers", Checked = true, AutoSize = true };
        readonly CheckBox _chkStaff = new CheckBox { Text = "Staff (non-login)", Checked = true, AutoSize = true };
        readonly CheckBox _chkMembers = new CheckBox { Text = "Members", Checked = true, AutoSize = true };
        readonly CheckBox _chkCustSpr = new CheckBox { Text = "Customers & Suppliers", Checked = true, AutoSize = true };
        readonly CheckBox _chkItems = new CheckBox { Text = "Items, Categories, UOM, BOM & Options", Checked = true, AutoSize = true };
        readonly Button _signIn = new Button { Text = "Sign in" };
        readonly Button _run = new Button { Text = "Export and upload" };
        readonly Button _discard = new Button { Text = "Discard export" };
        readonly Button _cancelJob = new Button { Text = "Request job cancellation" };
        /// <summary>
        /// Set when a test or an operation reports an unsupported source version, and blocks a new
        /// export. It is cleared by editing any source field or by a later successful test.
        /// </summary>
        bool _sourceVersionBlocked;

        /// <summary>
        /// Used for the initial combo selection and as the fallback when nothing is selected in
        /// SelectedTableRes.
        /// </summary>
        const int DefaultTableResWidth = 1366;
        const int DefaultTableResHeight = 768;

        /// <summary>
        /// An immutable width/height pair stored directly in the resolution combo. ToString
        /// supplies the displayed text, for example 1920 × 1080.
        /// </summary>
        sealed class TableResolution
        {
            public TableResolution(int width, int height) { Width = width; Height = height; }
            public int Width { get; }
            public int Height { get; }
            public override string ToString()
            {
                return Width.ToString(CultureInfo.InvariantCulture) + " × " + Height.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Ordered from largest to smallest. It contains the 1366 × 768 default, so the FindIndex
        /// lookup in AddDesktopGroups normally succeeds.
        /// </summary>
        static readonly TableResolution[] TableResolutions = new[]
        {
            new TableResolution(3840, 2160),
            new TableResolution(2560, 1440),
            new TableResolution(1920, 1200),
            new TableResolution(1920, 1080),
            new TableResolution(1680, 1050),
            new TableResolution(1600, 900),
            new TableResolution(1440, 1080),
            new TableResolution(1440, 900),
            new TableResolution(1366, 768),
            new TableResolution(1360, 768),
            new TableResolution(1280, 1024),
            new TableResolution(1280, 960),
            new TableResolution(1280, 800),
            new TableResolution(1280, 768),
            new TableResolution(1280, 720),
            new TableResolution(1176, 664),
            new TableResolution(1152, 864),
            new TableResolution(1024, 768),
            new TableResolution(800, 600)
        };

        /// <summary>
        /// Filled in AddDesktopGroups, so it exists before WireDesktop subscribes to it and before
        /// UpdateActions iterates it. The array order sets the two-column layout.
        /// </summary>
        CheckBox[] _masterSectionChecks;
        /// <summary>
        /// A re-entrancy guard: while true, the parent and child CheckedChanged handlers ignore the
        /// programmatic changes made by SetAllMasterChecks and SyncMasterParentCheck.
        /// </summary>
        bool _syncingMasterChecks;

        /// <summary>
        /// Null means no retained work. When non-null with a null JobId, an export exists that is
        /// not yet started. When JobId is set, a server job is tracked and the run button
        /// reconnects to it.
        /// </summary>
        RecoveryState _work;
        /// <summary>
        /// Set only for the duration of RunOperationAsync; the stop button and the job-cancel
        /// button both check it.
        /// </summary>
        CancellationTokenSource _operation;
        bool _busy;
        /// <summary>
        /// True only after MonitorAsync has seen the job running, which enables the server-cancel
        /// button.
        /// </summary>
        bool _monitoring;
        /// <summary>
        /// Set by the server-cancel button and consumed at MonitorAsync's next poll, which sends a
        /// single cancel request.
        /// </summary>
        bool _requestCancellation;
        /// <summary>
        /// True when the current operation was given a stop label, which shows the Cancel button.
        /// </summary>
        bool _canStopOperation;
        bool _localPresetActive; // True when the "Local mPOS Preset" source connection is active.
        (string Server, int Auth, string User, string Database) _customSql;
        /// <summary>
        /// Layout runs first because AddDesktopGroups creates _masterSectionChecks, which
        /// WireDesktop subscribes to. The source-field handlers are attached last, after
        /// WireDesktop's initial mode switch has filled those fields.
        /// </summary>
        public MainForm()
        {
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9f);
            _auth.Items.AddRange(new object[] { "SQL Server authentication", "Windows authentication" });
            _auth.SelectedIndex = 0;
            int y = 12;

            Text = "Velrinia - mPos Desktop Import";
            ClientSize = new Size(860, 780);
            AddDesktopGroups(this, ref y);
            // The 168 pixels leave room for the progress bar (24), the status line (22), a
            // 12-pixel bottom margin and at least 110 pixels of log.
            if (ClientSize.Height < y + 168)
                ClientSize = new Size(ClientSize.Width, y + 168);
            int w = ClientSize.Width - 24;
            _bar.SetBounds(12, y, w, 18); y += 24;
            _status.SetBounds(12, y, w, 18); y += 22;
            _log.SetBounds(12, y, w, ClientSize.Height - y - 12);
            Controls.AddRange(new Control[] { _bar, _status, _log });
            // The form's outer height minus its client height is the title bar and borders, so
            // this is the largest client height that fits the screen.
            int usable = Screen.FromControl(this).WorkingArea.Height - (Height - ClientSize.Height);
            if (usable < ClientSize.Height)
            {
                AutoScrollMinSize = new Size(0, ClientSize.Height);
                AutoScroll = true;
                // Extra width is added for the vertical scroll bar so it does not cover the
                // right-hand controls.
                ClientSize = new Size(ClientSize.Width + SystemInformation.VerticalScrollBarWidth, usable);
            }
            WireDesktop();
            _auth.SelectedIndexChanged += (s, e) => ClearSourceVersionBlock();
            _server.TextChanged += (s, e) => ClearSourceVersionBlock();
            _user.TextChanged += (s, e) => ClearSourceVersionBlock();
            _database.TextChanged += (s, e) => ClearSourceVersionBlock();
            _database.SelectedIndexChanged += (s, e) => ClearSourceVersionBlock();
        }

        /// <summary>
        /// A no-op unless blocked, so ordinary typing does not recompute the control states.
        /// </summary>
        void ClearSourceVersionBlock()
        {
            if (!_sourceVersionBlocked) return;
            _sourceVersionBlocked = false;
            UpdateActions();
        }

        /// <summary>
        /// The label takes x 12–127 and the input starts at 130. An extra button sits flush right,
        /// 42 wide, and the input gives up 48 for it. For example, a parent 400 wide gives width
        /// 388, an input 258 wide (210 with a button) and the button at x 346. Each row advances y
        /// by 30.
        /// </summary>
        void AddRow(string label, Control input, ref int y, Button extra = null, Control parent = null)
        {
            parent ??= this;
            int width = parent.ClientSize.Width - 12;
            var lbl = new Label { Text = label, AutoSize = false, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            lbl.SetBounds(12, y, 115, 23);
            input.SetBounds(130, y, width - 130 - (extra == null ? 0 : 48), 23);
            parent.Controls.Add(lbl); parent.Controls.Add(input);
            if (extra != null) { extra.SetBounds(width - 42, y - 1, 42, 25); parent.Controls.Add(extra); }
            y += 30;
        }

        /// <summary>
        /// withDatabase is false when listing databases, so no catalog is named. Windows
        /// authentication sends no user or password. The connect timeout is 15 seconds.
        /// </summary>
        string BuildConnectionString(bool withDatabase)
        {
            var b = new SqlConnectionStringBuilder { DataSource = _server.Text.Trim(), ConnectTimeout = 15, ApplicationName = "Velrinia MposExport" };
            if (withDatabase) b.InitialCatalog = _database.Text.Trim();
            if (_auth.SelectedIndex == 1) b.IntegratedSecurity = true;
            else
            {
                // The local preset never offers a source-hardcoded credential.
                if (_localPresetActive && _password.TextLength == 0)
                    throw new InvalidOperationException("Enter the SQL password for Local mPOS Preset, or set MPOS_LOCAL_SQL_PASSWORD before launching the tool.");
                b.UserID = _user.Text.Trim(); b.Password = _password.Text;
            }
            return b.ConnectionString;
        }

        /// <summary>
        /// Uses local time with seconds only, so entries from different days are not distinguished.
        /// </summary>
        void Log(string line) { _log.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine); }
        void SetBusy(bool busy) { _busy = busy; UpdateActions(); UseWaitCursor = busy; }
        /// <summary>
        /// Walks to the innermost exception and returns only its message, hiding wrapper exceptions
        /// from the log.
        /// </summary>
        static string Root(Exception ex) { while (ex.InnerException != null) ex = ex.InnerException; return ex.Message; }

        /// <summary>
        /// The server is queried on a pool thread; the continuation returns to the UI thread to
        /// refill the combo.
        /// </summary>
        async Task LoadDatabasesAsync()
        {
            SetBusy(true);
            try
            {
                string cs = BuildConnectionString(false);
                var names = await Task.Run(() => Exporter.ListDatabases(cs));
                // The typed text is saved and restored so that refilling the item list keeps the
                // chosen name.
                string current = _database.Text;
                _database.Items.Clear();
                foreach (var n in names) _database.Items.Add(n);
                _database.Text = current;
                Log("Found " + names.Count + " database(s).");
            }
            catch (Exception ex) { Log("ERROR " + Root(ex)); }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Opens one connection on a pool thread to count tables and rows and to read the source
        /// version. Any exception, including the local-preset password check, ends as an ERROR log
        /// line.
        /// </summary>
        async Task TestAsync()
        {
            SetBusy(true);
            try
            {
                string cs = BuildConnectionString(true);
                var result = await Task.Run(() =>
                {
                    using var sql = Exporter.Open(cs);
                    var tables = Exporter.ListTables(sql);
                    bool supportedVersion = Exporter.IsSupportedSirPosVersion(sql, out int? version);
                    return (tables, supportedVersion, version);
                });
                long rows = 0;
                foreach (var t in result.tables) rows += t.Value;
                Log("Connected. " + result.tables.Count + " table(s), about " + rows.ToString("N0") + " row(s).");
                // A missing transaction header table only warns; the connection still counts as
                // successful unless the version check fails.
                if (!result.tables.Exists(t => string.Equals(t.Key, "TTrnHdr", StringComparison.OrdinalIgnoreCase)))
                    Log("WARNING: table TTrnHdr not found - is this an mpos database?");
                // An unsupported version sets the block and returns before the Connected status,
                // so the run button stays disabled until a source field changes.
                if (!result.supportedVersion)
                {
                    _sourceVersionBlocked = true;
                    _status.Text = "Update sirPos to latest version";
                    Log("ERROR: " + Exporter.FormatUnsupportedVersionLog(result.version));
                    MessageBox.Show(this, "Update sirPos to latest version", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                _sourceVersionBlocked = false;
                _status.Text = "Connected.";
            }
            catch (Exception ex) { Log("ERROR " + Root(ex)); }
            finally { SetBusy(false); }

        }

        Company SelectedCompany => _company.SelectedItem as Company;
        /// <summary>
        /// Falls back to the default size when nothing is selected, so callers always receive a
        /// resolution.
        /// </summary>
        TableResolution SelectedTableRes => _tableRes.SelectedItem as TableResolution ?? new TableResolution(DefaultTableResWidth, DefaultTableResHeight);
        bool SignedIn => _api.UserId != Guid.Empty;
        /// <summary>
        /// Requires retained work, a signed-in user, and the same user ID and service origin as
        /// recorded in that work.
        /// </summary>
        bool SameAccount => _work != null && SignedIn && _work.AccountId == _api.UserId && _work.Origin == _api.Origin;
        /// <summary>
        /// Also requires the selected company's tenant to match. With no company selected the
        /// comparison is against null and fails.
        /// </summary>
        bool SameTarget => SameAccount && _work.TenantId == SelectedCompany?.TenantId;

        /// <summary>
        /// Places Destination and Source side by side, then the scope group below. With a client
        /// width of 860 each column is (860 − 36) / 2 = 412, and Source starts at 12 + 412 + 12 =
        /// 436.
        /// </summary>
        void AddDesktopGroups(Control parent, ref int y)
        {
            int columnWidth = (parent.ClientSize.Width - 24 - 12) / 2;
            int top = y;
            var destination = AddGroup(parent, "Destination", top, 12, columnWidth);
            int yy = 20;
            int dw = destination.ClientSize.Width - 24;
            var service = new Label { Text = "Velrinia service: " + _api.Origin, AutoSize = true, MaximumSize = new Size(dw, 0), Location = new Point(12, yy) };
            // The wrapped label's height is measured at the column width, so a long service origin
            // pushes the following rows down.
            destination.Controls.Add(service); yy += Math.Max(service.Height, service.GetPreferredSize(new Size(dw, 0)).Height) + 8;
            AddRow("Email or phone", _identifier, ref yy, parent: destination);
            AddRow("Velrinia password", _accountPassword, ref yy, parent: destination);
            _signIn.SetBounds(130, yy, 120, 28); destination.Controls.Add(_signIn); yy += 36;
            AddRow("Company", _company, ref yy, parent: destination);

            var source = AddGroup(parent, "Source", top, 12 + columnWidth + 12, parent.ClientSize.Width - 24 - columnWidth - 12);
            int srcY = 20;
            _sqlMode.Items.AddRange(new object[] { "Local mPos Preset", "Custom Connection" });
            AddRow("Connection mode", _sqlMode, ref srcY, parent: source);
            AddRow("SQL Server", _server, ref srcY, parent: source);
            AddRow("Authentication", _auth, ref srcY, parent: source);
            AddRow("User", _user, ref srcY, parent: source);
            AddRow("Password", _password, ref srcY, parent: source);
            AddRow("Database", _database, ref srcY, _loadDb, source); _test.SetBounds(130, srcY, 120, 28); source.Controls.Add(_test); srcY += 34;
            // Both column groups finish at the taller of the two content heights so their bottoms
            // line up, and y continues below Source.
            int bottom = Math.Max(yy, srcY);
            FinishGroup(destination, bottom);
            y = FinishGroup(source, bottom);

            var scope = AddGroup(parent, "What to import", y);
            int sy = 20;
            int scopeContentWidth = scope.ClientSize.Width - 24;
            var warning = new Label
            {
                Text = "Warning: only checked sections are reset and re-imported. Unchecked master sections keep their existing data, and existing sales transactions are kept unless Sales history is checked (IDs are deterministic so links remain intact).",
                ForeColor = Color.FromArgb(185, 28, 28),
                AutoSize = true,
                MaximumSize = new Size(scopeContentWidth, 0),
                Location = new Point(12, sy)
            };
            scope.Controls.Add(warning);
            // Same wrapped-height measurement as the service label, so the warning can span
            // several lines without overlapping the checkboxes.
            sy += Math.Max(warning.Height, warning.GetPreferredSize(new Size(scopeContentWidth, 0)).Height) + 8;
            _includeMaster.Location = new Point(12, sy);
            _masterAll.SetBounds(170, sy - 2, 46, 22);
            _masterNone.SetBounds(222, sy - 2, 50, 22);
            scope.Controls.AddRange(new Control[] { _includeMaster, _masterAll, _masterNone });
            sy += 24;
            _masterSectionChecks = new[] { _chkProfile, _chkDocNames, _chkTax, _chkPaymentTypes, _chkDiscounts, _chkTables,
                _chkKitchens, _chkStaff, _chkMembers, _chkCustSpr, _chkItems };
            _tableRes.Items.AddRange(TableResolutions);
            int defaultTableResIndex = Array.FindIndex(TableResolutions,
                r => r.Width == DefaultTableResWidth && r.Height == DefaultTableResHeight);
            // Selects the first entry if the default size is not in the list.
            _tableRes.SelectedIndex = defaultTableResIndex >= 0 ? defaultTableResIndex : 0;
            for (int i = 0; i < _masterSectionChecks.Length; i++)
            {
                var c = _masterSectionChecks[i];
                // Even indexes go in the left column at x 32 and odd ones in the right column at x
                // 420. Tables is index 5, so it is on the right.
                int x = (i % 2 == 0) ? 32 : 420;
                c.Location = new Point(x, sy);
                scope.Controls.Add(c);
                if (c == _chkTables)
                {
                    // The resolution picker goes right of the Tables checkbox, at least at x 550.
                    // Its label sits 20 pixels above, in the gap left by the previous row.
                    int resX = Math.Max(550, 420 + c.PreferredSize.Width + 12);
                    _tableResLabel.Location = new Point(resX, sy - 20);
                    _tableRes.SetBounds(resX, sy - 3, 145, 23);
                    scope.Controls.AddRange(new Control[] { _tableResLabel, _tableRes });
                }
                // The row advances after each right-hand item, and after the last item because
                // eleven boxes leave a lone left-hand one. The Tables row gets 26 pixels to fit
                // the combo.
                if (i % 2 == 1 || i == _masterSectionChecks.Length - 1)
                    sy += c == _chkTables ? 26 : 20;
            }
            sy += 6;
            _includeSales.Location = new Point(12, sy);
            scope.Controls.Add(_includeSales);
            sy += 24;
            AddRow("Only bills from", _salesFrom, ref sy, parent: scope);
            _salesFrom.Width = 200;
            // The Cancel button stays hidden until an operation that offers a stop label runs.
            _run.SetBounds(12, sy, 138, 28); _discard.SetBounds(156, sy, 122, 28); _cancel.SetBounds(284, sy, 138, 28); _cancel.Visible = false;
            _cancelJob.SetBounds(12, sy + 34, 180, 28);
            scope.Controls.AddRange(new Control[] { _run, _discard, _cancel, _cancelJob });
            // The extra 68 pixels cover both button rows: the action buttons and the server-cancel
            // button 34 pixels below them.
            y = FinishGroup(scope, sy + 68);
        }

        static GroupBox AddGroup(Control parent, string title, int top, int? left = null, int? width = null)
        {
            var group = new GroupBox { Text = title, Location = new Point(left ?? 12, top),
                Width = width ?? parent.ClientSize.Width - 24 };
            parent.Controls.Add(group); return group;
        }

        /// <summary>
        /// Adds 6 pixels of padding under the content and returns the next top position, 10 pixels
        /// below the group.
        /// </summary>
        static int FinishGroup(GroupBox group, int contentBottom)
        {
            group.Height = contentBottom + 6;
            return group.Bottom + 10;
        }

        /// <summary>
        /// Retained work is loaded before any handler runs, so the first UpdateActions already
        /// reflects it. Selecting mode 0 comes last so that ApplySqlMode runs with every handler
        /// attached.
        /// </summary>
        void WireDesktop()
        {
            _work = _recovery.Load();
            if (_work != null)
                Log("Retained work found. Sign in to the original service and account, then select the same company to reconcile it.");
            _signIn.Click += async (s, e) =>
            {
                // Signing out keeps _work, so the same account can sign in again later to continue
                // it.
                if (SignedIn) { SignOut(); Log("Signed out. Any pending work remains private on this PC."); }
                else await RunOperationAsync(SignInAsync);
            };
            _loadDb.Click += async (s, e) => await LoadDatabasesAsync();
            _test.Click += async (s, e) => await TestAsync();
            _auth.SelectedIndexChanged += (s, e) => UpdateActions();
            _sqlMode.SelectedIndexChanged += (s, e) => ApplySqlMode();
            _company.SelectedIndexChanged += (s, e) => UpdateActions();
            // Only a user change to the parent box drives the children; programmatic tri-state
            // updates are ignored through the guard.
            _includeMaster.CheckedChanged += (s, e) => { if (!_syncingMasterChecks) SetAllMasterChecks(_includeMaster.Checked); };
            _masterAll.Click += (s, e) => SetAllMasterChecks(true);
            _masterNone.Click += (s, e) => SetAllMasterChecks(false);
            foreach (var c in _masterSectionChecks) c.CheckedChanged += (s, e) =>
            {
                if (!_syncingMasterChecks) { SyncMasterParentCheck(); UpdateActions(); }
            };
            _includeSales.CheckedChanged += (s, e) => UpdateActions();
            _run.Click += async (s, e) => await RunOperationAsync(ContinueAsync, "Cancel export");
            _discard.Click += async (s, e) => await RunOperationAsync(DiscardAsync, "Stop waiting");
            // This only cancels the local token (export, upload or polling); it never cancels the
            // server job.
            _cancel.Click += (s, e) => _operation?.Cancel();
            _cancelJob.Click += (s, e) =>
            {
                if (MessageBox.Show(this, "Request server cancellation? Changes already made will not be rolled back.", "Cancel server import",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                // Only records the request; MonitorAsync sends the cancel call on its next poll,
                // and the button stays disabled afterwards.
                _requestCancellation = true; UpdateActions();
            };
            FormClosing += (s, e) =>
            {
                // Closing is refused while an operation runs, so the cancellation source and any
                // retained state are never left mid-update.
                if (_busy) { e.Cancel = true; Log("Stop the current desktop operation before closing. Stopping monitoring does not cancel a server job."); }
            };
            FormClosed += (s, e) => { _password.Clear(); _accountPassword.Clear(); _api.Dispose(); _recovery.Dispose(); };
            _sqlMode.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns early when the mode is unchanged. Otherwise it clears the password, saves the
        /// custom fields when moving to the preset, and restores them when moving back. Each text
        /// change here fires ClearSourceVersionBlock, so switching modes lifts a version block.
        /// </summary>
        void ApplySqlMode()
        {
            // The desktop mode remembers the prior custom source.
            bool local = _sqlMode.SelectedIndex == 0;
            if (local == _localPresetActive) return;
            _password.Clear();
            if (local)
            {
                _customSql = (_server.Text, _auth.SelectedIndex, _user.Text, _database.Text);
            }
            _localPresetActive = local;
            _database.Items.Clear();
            if (local)
            {
                _server.Text = @"(local)\MSSQLMPOS";
                _auth.SelectedIndex = 0; _user.Text = "sa"; _database.Text = "mPos";
                // The preset password comes from an environment variable, or stays empty. An empty
                // value makes BuildConnectionString throw until a password is typed.
                _password.Text = Environment.GetEnvironmentVariable("MPOS_LOCAL_SQL_PASSWORD") ?? "";
            }
            else
            {
                _server.Text = _customSql.Server;
                _auth.SelectedIndex = _customSql.Auth;
                _user.Text = _customSql.User;
                _database.Text = _customSql.Database;
            }
            UpdateActions();
        }

        /// <summary>
        /// idle means not busy, signed in and with no retained work. Source and scope settings are
        /// editable only then, so a retained export cannot drift from the settings it was made
        /// with.
        /// </summary>
        void UpdateActions()
        {
            bool idle = !_busy && SignedIn && _work == null;
            _identifier.Enabled = _accountPassword.Enabled = !_busy && !SignedIn;
            _signIn.Enabled = !_busy;
            _signIn.Text = SignedIn ? "Sign out" : "Sign in";
            _company.Enabled = !_busy && SignedIn && (_work == null || SameAccount);
            _sqlMode.Enabled = _test.Enabled = idle;
            bool customSql = idle && !_localPresetActive;
            _server.Enabled = _auth.Enabled = _database.Enabled = _loadDb.Enabled = customSql;
            // The user name is editable only for a custom source using SQL authentication. The
            // password stays editable under the preset too, so its password can be typed in.
            _user.Enabled = customSql && _auth.SelectedIndex == 0;
            _password.Enabled = idle && _auth.SelectedIndex == 0;
            _includeSales.Enabled = _includeMaster.Enabled = idle;
            foreach (var c in _masterSectionChecks) c.Enabled = idle;
            _tableRes.Enabled = _tableResLabel.Enabled = idle && _chkTables.Checked;
            var sections = ReadMasterSections();
            _masterAll.Enabled = idle && !sections.IsAll();
            _masterNone.Enabled = idle && sections.Any();
            _salesFrom.Enabled = idle && _includeSales.Checked;
            // Run is allowed either for a fresh export (idle, source not blocked) or to resume
            // retained work for the same account, origin and company. A company must be selected
            // in both cases.
            _run.Enabled = !_busy && SelectedCompany != null && ((idle && !_sourceVersionBlocked) || SameTarget);
            _run.Text = _work?.JobId != null ? "Reconnect to job" : _work != null ? "Resume upload" : "Export and upload";
            // Discard is offered only for retained work with no job, matching the check inside
            // DiscardAsync.
            _discard.Enabled = !_busy && SameTarget && _work.JobId == null;
            _cancel.Visible = _canStopOperation && _operation != null;
            _cancel.Enabled = _canStopOperation && _operation != null && !_operation.IsCancellationRequested;
            // Server cancellation needs an active monitoring loop that has not already been asked
            // to cancel, either on the server or locally.
            _cancelJob.Enabled = _monitoring && !_requestCancellation && _operation != null && !_operation.IsCancellationRequested;
        }

        /// <summary>
        /// Children and parent are set under the guard so no handler fires per box; UpdateActions
        /// then runs once.
        /// </summary>
        void SetAllMasterChecks(bool value)
        {
            _syncingMasterChecks = true;
            try
            {
                foreach (var c in _masterSectionChecks) c.Checked = value;
                _includeMaster.CheckState = value ? CheckState.Checked : CheckState.Unchecked;
            }
            finally { _syncingMasterChecks = false; }
            UpdateActions();
        }

        /// <summary>
        /// Shows the parent as tri-state. With 11 sections, 11 checked gives Checked, 0 gives
        /// Unchecked, and 4 gives Indeterminate. The guard stops the parent's handler from pushing
        /// its new state back to all children.
        /// </summary>
        void SyncMasterParentCheck()
        {
            int selected = _masterSectionChecks.Count(c => c.Checked);
            _syncingMasterChecks = true;
            try
            {
                _includeMaster.CheckState = selected == _masterSectionChecks.Length ? CheckState.Checked
                    : selected == 0 ? CheckState.Unchecked : CheckState.Indeterminate;
            }
            finally { _syncingMasterChecks = false; }
        }

        /// <summary>
        /// Takes a snapshot of the current checkboxes. ExportForCompanyAsync stores it in the
        /// retained work, and later steps use the work's copy rather than the live boxes.
        /// </summary>
        MasterSections ReadMasterSections()
        {
            return new MasterSections
            {
                Profile = _chkProfile.Checked,
                DocNames = _chkDocNames.Checked,
                Tax = _chkTax.Checked,
                PaymentTypes = _chkPaymentTypes.Checked,
                Discounts = _chkDiscounts.Checked,
                Tables = _chkTables.Checked,
                Kitchens = _chkKitchens.Checked,
                Staff = _chkStaff.Checked,
                Members = _chkMembers.Checked,
                CustSpr = _chkCustSpr.Checked,
                Items = _chkItems.Checked
            };
        }

        /// <summary>
        /// Clears the company list, the log and both password boxes but leaves _work in memory and
        /// in the recovery store.
        /// </summary>
        void SignOut()
        {
            _api.SignOut(); _company.Items.Clear(); _log.Clear(); _password.Clear(); _accountPassword.Clear(); UpdateActions();
        }

        /// <summary>
        /// Pending memberships and entries without a tenant are dropped. The rest are sorted by
        /// name, ignoring case. No company is preselected, so the destination is always chosen by
        /// the user.
        /// </summary>
        async Task SignInAsync(CancellationToken ct)
        {
            try
            {
                await _api.SignInAsync(_identifier.Text.Trim(), _accountPassword.Text, ct);
                var companies = await _api.CompaniesAsync(ct);
                _company.Items.Clear();
                foreach (var company in companies.Where(x => !x.IsPending && x.TenantId != Guid.Empty).OrderBy(x => x.TenantCompanyName, StringComparer.CurrentCultureIgnoreCase)) _company.Items.Add(company);
                _company.SelectedIndex = -1; _status.Text = "Signed in. Select a destination company explicitly.";
                if (_work != null && !SameAccount) Log("Another account or service owns the retained work. Sign out and use the original account and executable.");
                else if (_company.Items.Count == 0) Log("No eligible company memberships were found.");
                else if (SameAccount) Log("Select the retained destination company ID: " + _work.TenantId.ToString("D"));
            }
            catch { SignOut(); throw; }
            finally { _accountPassword.Clear(); }
        }

        /// <summary>
        /// stopText null means the operation cannot be stopped from the UI. The cancellation source
        /// is disposed when this method ends, and the finally block resets every per-operation
        /// flag.
        /// </summary>
        async Task RunOperationAsync(Func<CancellationToken, Task> action, string stopText = null)
        {
            using var cts = new CancellationTokenSource();
            _operation = cts; _canStopOperation = stopText != null; if (_canStopOperation) _cancel.Text = stopText; SetBusy(true);
            try { await action(cts.Token); }
            catch (SirPosVersionException ex) { _sourceVersionBlocked = true; _status.Text = "Update sirPos to latest version"; Log("ERROR: " + Exporter.FormatUnsupportedVersionLog(ex.Version)); MessageBox.Show(this, "Update sirPos to latest version", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            catch (OperationCanceledException) when (cts.IsCancellationRequested) { _status.Text = _work?.JobId != null ? "Monitoring stopped; the server job was not cancelled." : _work != null ? "Upload paused. Resume with the same account and company." : "Operation cancelled."; Log(_status.Text); }
            catch (Exception ex) { if (!SignedIn) SignOut(); _status.Text = "Operation stopped."; Log("ERROR: " + ex.Message); if (_work?.JobId != null) Log("The tracked server job was not restarted. Reconnect to check its outcome."); }
            finally { _operation = null; _monitoring = _requestCancellation = _canStopOperation = false; SetBusy(false); }
        }

        /// <summary>
        /// A retained job skips straight to monitoring. Otherwise a preflight checks for another
        /// running job and a period lock, a new export runs only when no work is retained, and then
        /// the upload resumes or starts. After a confirmed manifest and user approval, exactly one
        /// start request is sent.
        /// </summary>
        async Task ContinueAsync(CancellationToken ct)
        {
            var company = SelectedCompany;
            if (_work != null && !SameTarget) throw new InvalidOperationException("Select the original account and company to continue.");
            _cancel.Text = "Stop waiting";
            if (_work?.JobId != null) { await MonitorAsync(company, ct); return; }
            var preflight = await _api.PreflightAsync(company.TenantId, ct);
            if (preflight.JobId != null)
            {
                if (_work != null) throw new InvalidOperationException("A different import is already running for this company. Wait for it to finish before resuming this upload.");
                // The running server job is adopted as new retained work. It is saved only if the
                // user agrees to monitor it; declining leaves nothing retained.
                var existing = NewWork(company); existing.JobId = VelriniaApi.Id(preflight.JobId);
                if (MessageBox.Show(this, "An import is already running for " + company + ". Monitor it instead?", "Existing server import", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                _recovery.Save(existing); _work = existing; await MonitorAsync(company, ct); return;
            }
            if (preflight.PeriodLocked) throw new InvalidOperationException("This company has a period lock. Desktop import cannot preserve locked transactions.");
            if (_work == null)
            {
                if (!ReadMasterSections().Any() && !_includeSales.Checked)
                    throw new InvalidOperationException("Select at least one master section and/or sales history.");
                if (string.IsNullOrWhiteSpace(_database.Text)) throw new InvalidOperationException("Select a legacy SQL Server database.");
                await ExportForCompanyAsync(company, ct);
            }
            // WinForms already schedules this continuation on the UI thread, even after awaiting the export task.
            _cancel.Text = "Pause upload";
            _status.Text = "Checking upload state...";
            // The callback maps chunks to the 0–1000 bar, for example 3 of 12 chunks gives 250.
            // Once the last chunk is sent, the status switches to waiting for validation.
            var manifest = await ArchiveUpload.RunAsync(_api, _recovery, _work, (done, total) =>
            {
                _bar.Value = done * 1000 / total;
                _status.Text = "Uploading ZIP: " + done + " / " + total + " chunks";
                if (done == total) _status.Text = "Waiting for server manifest validation...";
            }, ct);
            if (!manifest.Ok) throw new InvalidOperationException("The server rejected the archive: " + manifest.Message + " Discard this export and try again.");
            // The server's manifest must list tables and match the recorded database (ignoring
            // case), sales flag and from-date. Any mismatch stops the import before it starts.
            if (manifest.Tables == null || !string.Equals(manifest.Database, _work.Database, StringComparison.OrdinalIgnoreCase)
                || manifest.IncludeSales != _work.Sales || manifest.SalesFrom != _work.SalesFrom)
                throw new InvalidOperationException("The server manifest does not match this export. Discard the export before continuing.");
            _cancel.Text = "Stop waiting";
            _status.Text = "Manifest validated. Review the source, destination and scope.";
            Log("Validated " + manifest.Database + " (SQL Server " + manifest.SqlVersion + ", created " + manifest.CreatedAt + "):");
            foreach (var t in manifest.Tables) Log("  " + t.Table + ": " + t.Rows.ToString("N0") + " rows");
            // Declining leaves the work retained with no job, so it can still be resumed or
            // discarded.
            if (!ConfirmStart(company, manifest)) { Log("Import was not started. The export may be resumed or discarded."); return; }
            ct.ThrowIfCancellationRequested();
            // The upload ID doubles as the job ID and is saved before Start is sent. If the
            // response is lost, monitoring can look the job up without a second Start. A failed
            // save undoes the assignment.
            string job = _work.UploadId; _work.JobId = job;
            try { _recovery.Save(_work); } catch { _work.JobId = null; throw; }
            _status.Text = "Submitting one start request...";
            // The stop button is disabled so the single start request cannot be abandoned from the
            // UI.
            _cancel.Enabled = false;
            try
            {
                var start = await _api.StartAsync(company.TenantId, _work.UploadId, _work.EffectiveMasterSections().Any(),
                    _work.EffectiveMasterSections(), _work.Sales, _work.SalesFrom, _work.TableResWidth, _work.TableResHeight, ct);
                if (VelriniaApi.Id(start.JobId) != job) throw new InvalidOperationException("The service returned a different job ID.");
            }
            catch (ApiError ex) when (ex.Status == 400 || ex.Status == 401 || ex.Status == 403 || ex.Status == 409) { _work.JobId = null; try { _recovery.Save(_work); } catch { _work.JobId = job; throw; } throw; }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            { Log("Start outcome uncertain: " + ex.Message + " Checking the recorded job ID without resending Start."); }
            await MonitorAsync(company, ct);
        }

        /// <summary>
        /// Binds new work to the current service origin, signed-in account and company tenant;
        /// SameAccount and SameTarget compare against these three values.
        /// </summary>
        RecoveryState NewWork(Company company) => new RecoveryState { Origin = _api.Origin, AccountId = _api.UserId, TenantId = company.TenantId };

        /// <summary>
        /// Snapshots the source, scope, resolution and sales filter into a new work record and
        /// writes the ZIP to a path derived from its new ZIP ID. _work is assigned only after the
        /// export succeeds and the state is saved.
        /// </summary>
        async Task ExportForCompanyAsync(Company company, CancellationToken ct)
        {
            var state = NewWork(company);
            var sections = ReadMasterSections();
            state.ZipId = Guid.NewGuid(); state.Database = _database.Text.Trim(); state.Source = _server.Text.Trim();
            var res = SelectedTableRes;
            state.Master = sections.Any(); state.MasterSections = sections;
            state.TableResWidth = res.Width; state.TableResHeight = res.Height;
            // A from-date is applied only when sales are included and the picker is checked. Only
            // the date part is kept, written as yyyy-MM-dd in the invariant culture.
            state.Sales = _includeSales.Checked; DateTime? salesFrom = state.Sales && _salesFrom.Checked ? _salesFrom.Value.Date : (DateTime?)null;
            state.SalesFrom = salesFrom?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var options = new ExportOptions { ConnectionString = BuildConnectionString(true), OutputPath = _recovery.ZipPath(state.ZipId),
                IncludeSales = state.Sales, SalesFrom = salesFrom,
                TableResolutionWidth = res.Width, TableResolutionHeight = res.Height };
            // The SQL password is cleared once it is inside the connection string, so it is not
            // kept in the form during the export.
            _password.Clear(); _cancel.Text = "Cancel export"; _bar.Value = 0;
            // The Progress object is created on the UI thread, so reports from the pool thread
            // update the bar there. Done 250 of Total 1000 gives 250; a Total of 0 is treated as
            // 1. Reports are ignored once _work is set.
            var progress = new Progress<ExportProgress>(p => { if (_work != null) return; _bar.Value = (int)Math.Min(1000L, p.Done * 1000L / Math.Max(1L, p.Total)); _status.Text = p.Message + "  " + p.Done.ToString("N0") + " / " + p.Total.ToString("N0"); });
            try
            {
                Log("Exporting legacy database " + state.Database + " for " + company + ".");
                await Task.Run(() => Exporter.Run(options, p => ((IProgress<ExportProgress>)progress).Report(new ExportProgress { Done = p.Done, Total = p.Total, Message = p.Message }), ct), ct);
                ct.ThrowIfCancellationRequested();
                // The ZIP's size and last-write time are recorded with the state, so later steps
                // can tell whether the file changed.
                var file = new FileInfo(options.OutputPath); state.ZipSize = file.Length; state.ZipLastWriteTicks = file.LastWriteTimeUtc.Ticks;
                _recovery.Save(state); _work = state;
            }
            catch { _recovery.DeleteZip(state); throw; }
        }

        /// <summary>
        /// Builds the summary from the retained work, not the live checkboxes, so it shows exactly
        /// what was exported.
        /// </summary>
        bool ConfirmStart(Company company, Manifest manifest)
        {
            var sections = _work.EffectiveMasterSections();
            var masterParts = sections.SelectedLabels();
            string scope = sections.Any() && _work.Sales ? "Selected master sections and sales history"
                : sections.Any() ? "Selected master sections only" : "Sales history only";
            var included = masterParts.Select(x => "  - " + x).ToList();
            if (_work.Sales) included.Add("  - Sales history (bills, payments, points, stock docs, purchases, e-Invoice)");
            string clearWarn = _work.Sales
                ? "ONLY the selected master sections and all sales/stock/purchase/e-Invoice documents will be cleared and re-imported. Unchecked master sections will NOT be reset."
                : "ONLY the selected master sections will be reset/updated. Unchecked master sections and existing sales data will NOT be reset.";
            // The resolution line appears only when tables are in scope and both stored dimensions
            // are positive.
            string tableRes = (sections.Tables && _work.TableResWidth > 0 && _work.TableResHeight > 0)
                ? "\r\nTable resolution: " + _work.TableResWidth.Value.ToString(CultureInfo.InvariantCulture)
                    + " × " + _work.TableResHeight.Value.ToString(CultureInfo.InvariantCulture)
                : "";
            string message = "Source: " + _work.Source + " / " + manifest.Database + "\r\nDestination: " + company
                + "\r\nScope: " + scope + tableRes + (_work.Sales ? "\r\nSales from: " + (_work.SalesFrom ?? "All dates") : "")
                + "\r\nSections to import:\r\n" + string.Join("\r\n", included)
                + "\r\nValidated manifest: " + manifest.Tables.Length + " tables. See the main window log for the table list.\r\n\r\n"
                + clearWarn + (_work.Sales ? " A sales-from filter limits only what is brought in, not what is cleared." : "")
                + "\r\n\r\nConfirm a restorable backup before starting. Failure or cancellation does not roll back changes.";
            using var dialog = new Form { Text = "Confirm destructive mPOS import", ClientSize = new Size(600, 350), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, Font = Font };
            using var text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = message };
            using var start = new Button { Text = "Start import", DialogResult = DialogResult.OK };
            using var back = new Button { Text = "Back", DialogResult = DialogResult.Cancel };
            text.SetBounds(12, 12, 576, 280); start.SetBounds(348, 305, 115, 30); back.SetBounds(473, 305, 115, 30);
            // Back is both the Enter and the Escape button and has initial focus, so only an
            // explicit click on Start returns OK.
            dialog.Controls.AddRange(new Control[] { text, start, back }); dialog.AcceptButton = back; dialog.CancelButton = back; dialog.ActiveControl = back;
            return dialog.ShowDialog(this) == DialogResult.OK;
        }

        /// <summary>
        /// Polls every 2 seconds until the server reports a finished job with a definite result,
        /// then clears the retained work. Stopping the loop only cancels the local token.
        /// </summary>
        async Task MonitorAsync(Company company, CancellationToken ct)
        {
            JobStatus status = default;
            string job = _work.JobId; _cancel.Text = "Stop monitoring"; _cancel.Enabled = true;
            Log("Checking server job " + job + " for " + company + ".");
            int absence = 0;
            while (true)
            {
                try { status = await _api.StatusAsync(company.TenantId, job, ct); }
                catch (ApiError ex) when (ex.Status == 404)
                {
                    var current = await _api.CurrentAsync(company.TenantId, ct);
                    // A 404 is retried while the service reports no current job or this same job.
                    // Absences 1–3 wait and retry; the fourth, or a different current job, throws.
                    if (++absence < 4 && (current.JobId == null || current.JobId == job)) { await Task.Delay(TimeSpan.FromSeconds(2), ct); continue; }
                    throw new InvalidOperationException("The tracked job is not available. Do not start over. Ask Velrinia support to verify job " + job + " and the destination data.");
                }
                absence = 0;
                if (status.JobId != job) throw new InvalidOperationException("The service returned a different job ID.");
                // A successful status means the server has the job, so the local ZIP is no longer
                // needed; the deletion is requested on each poll.
                _recovery.DeleteZip(_work);
                _status.Text = status.Running ? status.Stage ?? "Import running..." : status.Message ?? "Import ended.";
                // The server percent is clamped to 0–100 and scaled by 10, so 45 shows as 450 on
                // the 0–1000 bar.
                _bar.Value = Math.Max(0, Math.Min(100, status.Percent)) * 10;
                if (!status.Running)
                {
                    // A finished job without a success value is treated as an error, and the work
                    // stays retained for a later reconnect.
                    if (!status.Success.HasValue) throw new InvalidOperationException("The server did not return a confirmed job outcome.");
                    foreach (var line in status.Log ?? Array.Empty<string>()) Log(line);
                    Log((status.Success.Value ? "SUCCESS: " : "NOT COMPLETED: ") + _status.Text + (status.Success.Value ? "" : " Changes already made were not rolled back. Verify tenant data before another import."));
                    MessageBox.Show(this, status.Success.Value ? _status.Text : _status.Text + "\r\nChanges already made were not rolled back. Verify tenant data before starting another import.", "Server import outcome", MessageBoxButtons.OK, status.Success.Value ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                    _recovery.Clear(_work); _work = null; return;
                }
                // Set only after a running status, which enables the server-cancel button through
                // UpdateActions.
                _monitoring = true;
                if (_requestCancellation)
                {
                    _requestCancellation = false;
                    // The request is sent once, since the flag was cleared above; the loop keeps
                    // polling for the real outcome.
                    var result = await _api.CancelAsync(company.TenantId, job, ct);
                    Log(result.Cancelled ? "Server cancellation requested. Waiting for final outcome; this is not a rollback." : "The server did not accept cancellation. Checking the job outcome.");
                }
                UpdateActions();
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                // Reset so a retried 404 never reuses the previous poll's values.
                status = default;
            }
        }

        /// <summary>
        /// Only retained work for the same target with no job can be discarded. The server upload
        /// is deleted first if one was made, then the local state is cleared.
        /// </summary>
        async Task DiscardAsync(CancellationToken ct)
        {
            if (!SameTarget || _work.JobId != null) throw new InvalidOperationException("Reconcile the retained work before discarding an export.");
            if (MessageBox.Show(this, "Discard this export and invalidate its upload and confirmation?", "Discard export", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            if (_work.UploadId != null) await _api.DeleteAsync(_work.TenantId, _work.UploadId, ct);
            _recovery.Clear(_work); _work = null; _bar.Value = 0; _status.Text = "Export discarded. A new export and confirmation are required.";
        }
    }
}
