/*
 * Builds a two-tab Windows Forms window entirely in code. The window edits a settings file through
 * AppSettingsService, controls a service through ServiceManager, and talks to that service over
 * its HTTP port through HealthService and GateClient. On Load, InitialLoad pushes settings into
 * the widgets, builds the port-bound clients and starts two UI timers: a 3 s timer for service
 * state and health, and a 700 ms timer that pulls read-history records incrementally by sequence
 * cursor and epoch into a capped list and grid. Saving writes every widget back, rebuilds the
 * clients and restarts the service when it is installed. Closing from the title bar only hides the
 * window to a tray icon.
 */
using System.Text;
using ZalleRen.ControlPanel.Services;

namespace ZalleRen.ControlPanel;

/// <summary>
/// Control panel window: start/stop/restart the Galmevel gate service and edit its
/// settings. UI is built in code (no designer file) so there are no generated sources to maintain.
/// </summary>
public sealed class MainForm : Form
{
    // State.
    private readonly AppSettingsService _settings = new();
    private readonly ServiceManager _service = new();
    /// <summary>
    /// _health and _gate stay null until InitialLoad builds them from the HTTP port field.
    /// SaveAsync replaces both so that a changed port is used. Each handler in this form that calls
    /// _gate checks it for null first, so before a successful load those buttons only show a status
    /// or do nothing.
    /// </summary>
    private HealthService? _health;
    /// <summary>
    /// Assigned only after a login succeeds. It keeps the authenticated client whose branch list
    /// filled the branch combo.
    /// </summary>
    private GalmevelApiClient? _api;
    private GateClient? _gate;
    /// <summary>
    /// Branch id as last loaded from or saved to settings. PopulateBranches uses it to reselect the
    /// same branch after a login. SelectedBranchId falls back to it when the combo holds no
    /// BranchItem selection.
    /// </summary>
    private string _savedBranchId = "";

    // Status display.
    private Label _lblServiceState = null!;
    private Label _lblConfigPath = null!;
    private Label _lblGate = null!;

    // Service buttons.
    private Button _btnStart = null!;
    private Button _btnStop = null!;
    private Button _btnRestart = null!;

    // Server + feature controls (the widgets themselves remain the single source of
    // truth — no parallel field dictionary to drift out of sync with the layout).
    private NumericUpDown _numPort = null!;
    private NumericUpDown _numHttpsPort = null!;
    private TextBox _txtCorsOrigins = null!;
    private ComboBox _cboLogDefault = null!;
    private ComboBox _cboLogAspNet = null!;

    private CheckBox _chkGateEnabled = null!;
    private TextBox _txtGateIp = null!;
    private NumericUpDown _numGatePort = null!;
    private TextBox _txtGateComAddr = null!;
    private NumericUpDown _numGatePower = null!;
    private TextBox _txtGateApiBaseUrl = null!;
    private TextBox _txtGateRealtimeUrl = null!;
    private TextBox _txtGateEmail = null!;
    private TextBox _txtGatePassword = null!;
    private CheckBox _chkShowPassword = null!;
    private Button _btnGateLogin = null!;
    private Label _lblLoginStatus = null!;
    private ComboBox _cboBranch = null!;
    private NumericUpDown _numDedupeSeconds = null!;
    private CheckBox _chkRealtimeEnabled = null!;
    private NumericUpDown _numAlarmOnTime = null!;
    private NumericUpDown _numAlarmOffTime = null!;
    private NumericUpDown _numAlarmCount = null!;
    private NumericUpDown _numAlarmVolume = null!;
    private NumericUpDown _numAlarmRelay1 = null!;
    private NumericUpDown _numAlarmRelay2 = null!;
    private Button _btnTestAlarm = null!;

    // Correlation engine (chip + person).
    private CheckBox _chkRequireIr = null!;
    private NumericUpDown _numCorrWindowMs = null!;
    private NumericUpDown _numCorrCooldownMs = null!;
    private NumericUpDown _numCorrDedupTtlMs = null!;
    private NumericUpDown _numTagFilterSeconds = null!;

    /// <summary>
    /// Index i of both arrays is antenna bit i of the mask. Indices 0–3 are labelled as port 1 and
    /// indices 4–7 as port 2, with antennas 1–4 in each.
    /// </summary>
    private readonly CheckBox[] _antChecks = new CheckBox[8];
    private readonly NumericUpDown[] _antPowers = new NumericUpDown[8];

    /// <summary>
    /// Holds every fetched record unfiltered, in arrival order, capped at MaxDiagRows. The grid
    /// shows only the filtered subset, so any filter change rebuilds the grid from this list rather
    /// than refetching.
    /// </summary>
    private readonly List<GateReadRecordDto> _reads = new();
    private DataGridView _diagGrid = null!;
    private CheckBox _chkDiagEnabled = null!;
    private CheckBox _chkDiagAutoScroll = null!;
    private ComboBox _cboOutcomeFilter = null!;
    private ComboBox _cboTypeFilter = null!;
    private ComboBox _cboWhitelistFilter = null!;
    private TextBox _txtDiagEpcFilter = null!;
    private Label _lblDiagStats = null!;
    private Label _lblNearest = null!;
    private System.Windows.Forms.Timer? _diagTimer;
    /// <summary>
    /// Seq of the newest record already fetched. Each poll asks the service for records after it,
    /// and it is reset to 0 whenever the history must be reloaded from the start.
    /// </summary>
    private long _diagCursor;
    /// <summary>
    /// Last epoch value the service reported. A different value on a poll means the service's
    /// sequence numbers started over, so the local history is dropped and refetched.
    /// </summary>
    private long _diagEpoch;
    /// <summary>
    /// Guards against overlapping polls, because the WinForms timer keeps ticking while an earlier
    /// await is still pending.
    /// </summary>
    private bool _diagPollBusy;
    /// <summary>
    /// True while code, not the user, flips _chkDiagEnabled. Its CheckedChanged handler then
    /// returns at once instead of sending a request to the service.
    /// </summary>
    private bool _diagEnabledUpdating;
    /// <summary>
    /// True while a user-initiated toggle request is in flight. It stops the poll loop from
    /// overwriting the checkbox with the service's not-yet-updated state.
    /// </summary>
    private bool _diagTogglePending;
    /// <summary>
    /// Set true while the branch combo is repopulated in code, and cleared once its selection is in
    /// place.
    /// </summary>
    private bool _branchUpdating;
    /// <summary>
    /// Caps both _reads and the grid row count. For example, 2300 buffered records are trimmed to
    /// the newest 2000.
    /// </summary>
    private const int MaxDiagRows = 2000;

    // Status bar + bottom buttons.
    private Label _lblStatusBar = null!;

    // Background refresh.
    private System.Windows.Forms.Timer? _pollTimer;
    private NotifyIcon? _tray;
    /// <summary>
    /// _pollBusy keeps health polls from overlapping. _serviceOpBusy blocks a second
    /// start/stop/restart while one runs, and stops ApplyServiceState from re-enabling the buttons
    /// mid-operation.
    /// </summary>
    private bool _pollBusy;
    private bool _serviceOpBusy;
    /// <summary>
    /// Set only by the tray menu's exit item. OnFormClosing then lets the close proceed instead of
    /// minimizing to the tray.
    /// </summary>
    private bool _closingForReal;

    /// <summary>
    /// The only values the two log-level combos offer. Normalize maps a stored level onto one of
    /// these, ignoring case.
    /// </summary>
    private static readonly string[] LogLevels = { "Trace", "Debug", "Information", "Warning", "Error", "Critical", "None" };

    public MainForm()
    {
        Text = "Cổng Từ Galmevel — Bảng điều khiển";
        try
        {
            Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        }
        catch
        {
            // Unpublished builds fall back to the default application icon.
        }

        MinimumSize = new Size(680, 640);
        Size = new Size(760, 720);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 9F);

        // Widgets are built here, but settings are not read until the Load event. By then every
        // field assigned by BuildUi exists, so LoadToUi can write into all of them.
        BuildUi();
        BuildTray();

        // Load fires once the window is about to be shown, so any error dialog raised by
        // InitialLoad has a visible owner.
        Load += (_, _) => InitialLoad();
        Resize += OnResize;
        FormClosing += OnFormClosing;
    }

    // ---- Layout ------------------------------------------------------------

    private void BuildUi()
    {
        // Order of operations matters: the body tabs must be DOCKED (which flushes their
        // layout pass) before the bottom bar is added and docked. Otherwise the TabControl's
        // lazy first layout runs during that later pass at the window's full height and lays
        // its content out for the wrong tab width.
        TabControl tabs = new() { Dock = DockStyle.Fill };
        tabs.TabPages.Add(BuildConfigTab());
        tabs.TabPages.Add(BuildDiagnosticsTab());

        Panel bottom = BuildBottomBar();
        Controls.Add(tabs);
        Controls.Add(bottom);
    }

    /// <summary>
    /// Each AddStack call adds a new auto-sized row, so the groups appear top to bottom in call
    /// order. The alarm group therefore sits above the rules group even though it is built after it
    /// in this file.
    /// </summary>
    private TabPage BuildConfigTab()
    {
        TabPage page = new("Cấu hình chung") { Padding = new Padding(4) };
        TableLayoutPanel stack = MakeStack();
        AddStack(stack, BuildStatusGroup());
        AddStack(stack, BuildConnectionGroup());
        AddStack(stack, BuildDeviceGroup());
        AddStack(stack, BuildAlarmSoundGroup());
        AddStack(stack, BuildRulesGroup());
        AddStack(stack, BuildAdvancedGroup());
        page.Controls.Add(stack);
        return page;
    }

    private GroupBox BuildStatusGroup()
    {
        GroupBox group = new()
        {
            Text = "Trạng thái kết nối",
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(10),
        };
        TableLayoutPanel t = new() { Dock = DockStyle.Fill, ColumnCount = 1, AutoSize = true };
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _lblServiceState = new Label
        {
            Text = "Service: …",
            Font = new Font("Segoe UI", 13F, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(3, 4, 3, 2),
        };
        _lblGate = new Label { Text = "Cổng từ: …", AutoSize = true, Margin = new Padding(3, 2, 3, 6) };

        FlowLayoutPanel buttons = new() { AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
        // Each button passes a ServiceManager method as an Action. RunServiceOp runs it off the UI
        // thread and refreshes the status afterwards.
        _btnStart = MakeButton("▶ Khởi động", async () => await RunServiceOp(_service.Start, "Khởi động"));
        _btnStop = MakeButton("■ Dừng", async () => await RunServiceOp(_service.Stop, "Dừng"));
        _btnRestart = MakeButton("⟳ Khởi động lại", async () => await RunServiceOp(_service.Restart, "Khởi động lại"));
        buttons.Controls.Add(_btnStart);
        buttons.Controls.Add(_btnStop);
        buttons.Controls.Add(_btnRestart);

        _lblConfigPath = new Label
        {
            Text = "File cấu hình: …",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(3, 6, 3, 3),
        };

        t.Controls.Add(_lblServiceState);
        t.Controls.Add(_lblGate);
        t.Controls.Add(buttons);
        t.Controls.Add(_lblConfigPath);
        group.Controls.Add(t);
        return group;
    }

    private GroupBox BuildConnectionGroup()
    {
        GroupBox box = new()
        {
            Text = "Kết nối Galmevel và chi nhánh — chọn chi nhánh + Lưu = gán cổng cho chi nhánh đó",
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(10),
        };
        TableLayoutPanel t = MakeFormLayout();

        _chkGateEnabled = new CheckBox { Text = "Bật tính năng cổng từ", AutoSize = true };
        // Turning the feature off greys out every gate-related input through
        // UpdateGateEnabledState. The values remain in the widgets and are still saved.
        _chkGateEnabled.CheckedChanged += (_, _) => UpdateGateEnabledState();

        _txtGateApiBaseUrl = new TextBox();
        _txtGateRealtimeUrl = new TextBox();
        _txtGateEmail = new TextBox();
        _txtGatePassword = new TextBox { UseSystemPasswordChar = true };
        _chkShowPassword = new CheckBox { Text = "Hiện", AutoSize = true };
        // Shows the password in clear text while the box is ticked, and masks it again when
        // unticked.
        _chkShowPassword.CheckedChanged += (_, _) => _txtGatePassword.UseSystemPasswordChar = !_chkShowPassword.Checked;

        _cboBranch = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };

        // Password + ✓Hiện are small; pin them as auto-sized cells (left-aligned) instead
        // of stretching a FlowLayoutPanel to full width.
        FlowLayoutPanel pwRow = new()
        {
            AutoSize = true,
            Margin = new Padding(0),
            WrapContents = false,
        };
        _txtGatePassword.Width = 200;
        pwRow.Controls.Add(_txtGatePassword);
        pwRow.Controls.Add(_chkShowPassword);

        // The login button reuses the current URL, email and password fields, so credentials do
        // not need to be saved before logging in.
        _btnGateLogin = MakeButton("🔑 Đăng nhập", GateLoginAsync, 150);
        _lblLoginStatus = new Label
        {
            Text = "Chưa đăng nhập",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(10, 7, 3, 3),
        };
        FlowLayoutPanel loginRow = new()
        {
            AutoSize = true,
            Margin = new Padding(0),
            WrapContents = false,
        };
        loginRow.Controls.Add(_btnGateLogin);
        loginRow.Controls.Add(_lblLoginStatus);

        // Only asks the running service to reload its whitelist through _gate. The status line
        // reports whether the call reached the service, not whether the reload itself succeeded.
        Button btnReloadNow = MakeButton("🔄 Đồng bộ whitelist ngay", async () =>
        {
            if (_gate is null)
            {
                SetStatus("Chưa sẵn sàng.");
                return;
            }
            SetStatus("Đang yêu cầu service tải lại whitelist…");
            bool ok = await _gate.ReloadAsync();
            SetStatus(ok ? "Đã yêu cầu service tải lại whitelist." : "Không gọi được service — service có đang chạy không?");
        }, 220);

        AddRow(t, "", _chkGateEnabled);
        AddRow(t, "Galmevel API", _txtGateApiBaseUrl);
        AddRow(t, "Realtime URL", _txtGateRealtimeUrl);
        AddRow(t, "Email đăng nhập", _txtGateEmail);
        AddRow(t, "Mật khẩu", pwRow);
        AddRow(t, "", loginRow);
        AddRow(t, "Chi nhánh (chọn theo tên)", _cboBranch);
        AddRow(t, "", btnReloadNow);

        box.Controls.Add(t);
        return box;
    }

    private GroupBox BuildDeviceGroup()
    {
        GroupBox box = new()
        {
            Text = "Thiết bị cổng từ",
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(10),
        };
        TableLayoutPanel t = MakeFormLayout();

        _txtGateIp = new TextBox();
        // Ranges bound what the user can enter: any TCP port number from 1 to 65535, and RF power
        // 0–30.
        _numGatePort = MakeNumeric(1, 65535);
        _txtGateComAddr = new TextBox();
        _numGatePower = MakeNumeric(0, 30);

        AddRow(t, "IP thiết bị", _txtGateIp);
        AddRow(t, "Cổng TCP", _numGatePort);
        AddRow(t, "Địa chỉ bus", _txtGateComAddr);
        AddRow(t, "Công suất RF chung 0–30 (dự phòng)", _numGatePower);

        box.Controls.Add(t);
        return box;
    }

    private GroupBox BuildRulesGroup()
    {
        GroupBox box = new()
        {
            Text = "Luật báo động (chip + người)",
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(10),
        };
        TableLayoutPanel t = MakeFormLayout();

        _numDedupeSeconds = MakeNumeric(0, 3600);
        _chkRealtimeEnabled = new CheckBox { Text = "Bật cập nhật whitelist realtime", AutoSize = true };

        _chkRequireIr = new CheckBox { Text = "Chỉ kêu khi chip whitelist ĐI CÙNG NGƯỜI", AutoSize = true };
        // The matching window starts at 100 ms. The cooldown and stale-read times may be 0, and
        // the device-side filter goes up to 255 seconds.
        _numCorrWindowMs = MakeNumeric(100, 10000);
        _numCorrCooldownMs = MakeNumeric(0, 60000);
        _numCorrDedupTtlMs = MakeNumeric(0, 60000);
        _numTagFilterSeconds = MakeNumeric(0, 255);

        // Every label here names what the user actually experiences — no jargon.
        AddRow(t, "", _chkRequireIr);
        AddRow(t, "", _chkRealtimeEnabled);
        AddRow(t, "Cửa sổ ghép chip↔người, ms", _numCorrWindowMs);
        AddRow(t, "Chờ trước khi báo lại cùng chip, ms", _numCorrCooldownMs);
        AddRow(t, "Coi là lần đọc cũ trong, ms", _numCorrDedupTtlMs);
        AddRow(t, "Thiết bị tự lọc trùng, giây (để 0)", _numTagFilterSeconds);
        AddRow(t, "Quét trùng cũ, giây (KHÔNG còn dùng)", _numDedupeSeconds);

        box.Controls.Add(t);
        return box;
    }

    private GroupBox BuildAlarmSoundGroup()
    {
        GroupBox box = new()
        {
            Text = "Còi báo động (khi chip whitelist đi cùng người)",
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(10),
        };
        FlowLayoutPanel wrap = new()
        {
            FlowDirection = FlowDirection.TopDown,
            AutoSize = true,
            WrapContents = false,
            Dock = DockStyle.Top,
        };
        TableLayoutPanel t = MakeFormLayout();

        // On-time has a minimum of 1, while off-time, count and relay times may be 0. With the
        // defaults from LoadToUi (on 120, off 10, count 2), the labelled units give two 1.2 s
        // beeps separated by a 0.1 s pause.
        _numAlarmOnTime = MakeNumeric(1, 255);
        _numAlarmOffTime = MakeNumeric(0, 255);
        _numAlarmCount = MakeNumeric(0, 255);
        _numAlarmVolume = MakeNumeric(0, 10);
        _numAlarmRelay1 = MakeNumeric(0, 255);
        _numAlarmRelay2 = MakeNumeric(0, 255);

        AddRow(t, "Mỗi tiếng còi kêu, ×10ms (120 = 1,2 giây)", _numAlarmOnTime);
        AddRow(t, "Nghỉ giữa hai tiếng, ×10ms, 0 = không nghỉ", _numAlarmOffTime);
        AddRow(t, "Số tiếng còi", _numAlarmCount);
        AddRow(t, "Âm lượng còi 0–10, 10 là tối đa", _numAlarmVolume);
        AddRow(t, "Rơ-le 1 đóng, ×100ms, 0 = không dùng (còi ngoài)", _numAlarmRelay1);
        AddRow(t, "Rơ-le 2 đóng, ×100ms, 0 = không dùng", _numAlarmRelay2);

        // Tests with whatever the widgets hold now, without touching the settings file.
        _btnTestAlarm = MakeButton("Thử còi ngay với thông số trên (không cần lưu)", TestAlarmAsync);

        wrap.Controls.Add(t);
        wrap.Controls.Add(new FlowLayoutPanel
        {
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 4, 0, 0),
            Controls = { _btnTestAlarm },
        });
        box.Controls.Add(wrap);
        return box;
    }

    private async Task TestAlarmAsync()
    {
        // Before InitialLoad has created _gate, only a not-ready status is shown.
        if (_gate is null)
        {
            SetStatus("Chưa sẵn sàng.");
            return;
        }
        // The button stays disabled for the length of the device call. The finally block
        // re-enables it even if the call throws.
        _btnTestAlarm.Enabled = false;
        SetStatus("Đang phát thử còi trên thiết bị…");
        try
        {
            (bool ok, string message) = await _gate.TestAlarmAsync(
                (int)_numAlarmOnTime.Value,
                (int)_numAlarmOffTime.Value,
                (int)_numAlarmCount.Value,
                (int)_numAlarmVolume.Value,
                (int)_numAlarmRelay1.Value,
                (int)_numAlarmRelay2.Value);
            SetStatus((ok ? "Thử còi: " : "Thử còi THẤT BẠI: ") + message);
        }
        finally
        {
            _btnTestAlarm.Enabled = true;
        }
    }

    /// <summary>
    /// These server and logging fields are not in UpdateGateEnabledState's list, so they stay
    /// editable when the gate feature is off.
    /// </summary>
    private GroupBox BuildAdvancedGroup()
    {
        GroupBox box = new()
        {
            Text = "Nâng cao (ít khi đổi)",
            AutoSize = true,
            Dock = DockStyle.Top,
            Padding = new Padding(10),
        };
        TableLayoutPanel t = MakeFormLayout();

        _numPort = MakeNumeric(1, 65535);
        _numHttpsPort = MakeNumeric(1, 65535);
        _txtCorsOrigins = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 60, WordWrap = false };
        _cboLogDefault = MakeLogLevelCombo();
        _cboLogAspNet = MakeLogLevelCombo();

        AddRow(t, "Cổng HTTP", _numPort);
        AddRow(t, "Cổng HTTPS", _numHttpsPort);
        AddRow(t, "CORS Origins (mỗi dòng 1 URL)", _txtCorsOrigins);
        AddRow(t, "Mức log mặc định", _cboLogDefault);
        AddRow(t, "Mức log ASP.NET", _cboLogAspNet);

        box.Controls.Add(t);
        return box;
    }

    private GroupBox BuildAntennaGroup()
    {
        GroupBox group = new()
        {
            Text = "Anten và công suất",
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8, 4, 8, 8),
        };

        TableLayoutPanel stack = new()
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        // 4 anten/dòng: anten port 1 = bit0 … port 8 = bit7, công suất 0–30 riêng từng anten.
        TableLayoutPanel grid = new()
        {
            ColumnCount = 4,
            RowCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = new Padding(0, 2, 0, 2),
        };
        // Four auto-sized columns and two rows hold the eight antenna cells.
        for (int c = 0; c < 4; c++)
        {
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        }
        for (int i = 0; i < 8; i++)
        {
            FlowLayoutPanel cell = new()
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Margin = new Padding(3, 0, 16, 6),
            };
            // The label is derived from the index. For example, i = 5 gives "Cổng 2 - Anten 2",
            // which corresponds to mask bit 5 and to port number 6 in AntennaText.
            _antChecks[i] = new CheckBox
            {
                Text = (i < 4 ? "Cổng 1" : "Cổng 2") + " - Anten " + ((i % 4) + 1),
                AutoSize = true,
                Margin = new Padding(0, 2, 0, 0),
            };
            _antPowers[i] = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 30,
                Width = 60,
                Margin = new Padding(0, 0, 0, 2),
            };
            cell.Controls.Add(_antChecks[i]);
            cell.Controls.Add(_antPowers[i]);
            // Cell i goes to column i % 4 and row i / 4. For example, i = 6 lands in column 2, row
            // 1.
            grid.Controls.Add(cell, i % 4, i / 4);
        }

        FlowLayoutPanel row = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false,
            Margin = new Padding(0, 2, 0, 0),
        };
        // Both buttons act on the device through _gate immediately. Neither writes the settings
        // file; only the bottom-bar save does that.
        row.Controls.Add(MakeButton("↻ Đọc từ thiết bị", RefreshDeviceConfigAsync, 160));
        row.Controls.Add(MakeButton("✔ Áp dụng ngay", ApplyAntennaAsync, 160));

        Label note = new()
        {
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Margin = new Padding(3, 4, 3, 2),
            Text = "“Áp dụng ngay” = thử liền trên thiết bị. Phải bấm “Lưu cấu hình” (nút dưới cùng) mới giữ qua khởi động lại.",
        };

        stack.Controls.Add(grid);
        stack.Controls.Add(row);
        stack.Controls.Add(note);
        group.Controls.Add(stack);
        return group;
    }

    private async Task ApplyAntennaAsync()
    {
        if (_gate is null)
        {
            return;
        }

        // Builds the mask from the ticked boxes. Ticking antennas 1 and 2 of port 1 and antenna 1
        // of port 2 sets bits 0, 1 and 4, giving 0x13.
        byte mask = 0;
        for (int i = 0; i < 8; i++)
        {
            if (_antChecks[i].Checked)
            {
                mask |= (byte)(1 << i);
            }
        }
        // A zero mask is refused before anything is sent, so the device is never told to disable
        // every antenna from here.
        if (mask == 0)
        {
            SetStatus("Chọn ít nhất 1 anten (mask=0 sẽ tắt hết).");
            return;
        }

        // All eight power values are sent, including those of unticked antennas.
        int[] power = _antPowers.Select(n => (int)n.Value).ToArray();

        // Công suất trước, mask sau.
        bool okPower = await _gate.SetAntennaPowerAsync(power);
        bool ok = await _gate.SetAntennaMaskAsync(mask);
        // Reports success only when both the power and the mask calls returned true. The power
        // result is kept even if only the mask call fails.
        SetStatus(ok && okPower
            ? $"Đã áp dụng: anten CFG36=0x{mask:X2}, công suất={string.Join("/", power)}. Nhớ bấm “Lưu cấu hình” để giữ qua khởi động lại."
            : "Áp dụng thất bại (thiết bị không nhận CFG35/CFG36 hoặc chưa kết nối).");
        // Re-reads the device afterwards so the widgets show what the device actually holds, not
        // just what was requested.
        await RefreshDeviceConfigAsync();
    }

    /// <summary>Đồng bộ mask + công suất ra UI (dùng cả khi đọc từ thiết bị lẫn dự phòng JSON).</summary>
    private void ApplyAntennaToUi(int mask, IReadOnlyList<int> power)
    {
        // Maps a stored or read mask and power list onto the eight widgets. A list shorter than
        // eight repeats its last value: [20, 15] gives antenna 1 power 20 and antennas 2–8 power
        // 15. An empty list gives 0 everywhere, and every value is clamped to 0–30 before it
        // reaches the NumericUpDown.
        for (int i = 0; i < 8; i++)
        {
            _antChecks[i].Checked = (mask & (1 << i)) != 0;
            int p = power.Count > i ? power[i] : (power.Count > 0 ? power[^1] : 0);
            _antPowers[i].Value = Math.Clamp(p, 0, 30);
        }
    }

    /// <summary>Khôi phục mask + công suất từ file cấu hình để form không bị trắng khi thiết bị offline.</summary>
    private void LoadAntennaFromSettings()
    {
        // With no stored mask the default 255 sets all eight bits, so every antenna shows as
        // ticked.
        int mask = _settings.GetInt(255, "Gate", "Device", "AntennaMask");
        List<int> power = _settings.GetIntArray("Gate", "Device", "PowerPerAntenna");
        ApplyAntennaToUi(mask, power);
    }

    // ---- Diagnostics (read history) ---------------------------------------

    private TabPage BuildDiagnosticsTab()
    {
        // Holds the read history: toolbar, filters, antenna group, grid and stats labels. Its data
        // comes only from PollDiagnosticsAsync and the per-row nearest-code lookup.
        TabPage page = new("Lịch sử đọc") { Padding = new Padding(8) };

        FlowLayoutPanel toolbar = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(2),
        };
        _chkDiagEnabled = new CheckBox { Text = "Bật ghi lịch sử", AutoSize = true, Checked = true, Margin = new Padding(4, 6, 12, 4) };
        _chkDiagEnabled.CheckedChanged += async (_, _) =>
        {
            if (_gate is null || _diagEnabledUpdating)
            {
                return;
            }
            // Assert the user-initiated toggle, but DON'T overwrite the local view flag —
            // the poll loop derives it from what the service actually answers.
            _diagTogglePending = true;
            // On failure the box is flipped back to its previous value. On success it stays as
            // clicked, and later polls keep it in line with the service.
            try
            {
                bool ok = await _gate.SetDiagnosticsEnabledAsync(_chkDiagEnabled.Checked);
                if (ok)
                {
                    SetStatus(_chkDiagEnabled.Checked ? "Đã bật ghi lịch sử." : "Đã tắt ghi lịch sử.");
                }
                else
                {
                    // Revert without re-triggering this handler.
                    _diagEnabledUpdating = true;
                    _chkDiagEnabled.Checked = !_chkDiagEnabled.Checked;
                    _diagEnabledUpdating = false;
                    SetStatus("Không đặt được chế độ ghi lịch sử — service có đang chạy không?");
                }
            }
            finally
            {
                _diagTogglePending = false;
            }
        };

        Button btnDevice = MakeButton("🔧 Đọc cấu hình thiết bị", RefreshDeviceConfigAsync, 200);
        Button btnClear = MakeButton("🗑 Xoá", async () =>
        {
            // With no _gate the local view is still cleared and the result counts as success.
            // ResetDiagnosticsView zeroes cursor and epoch, so the next poll refetches from the
            // start.
            bool ok = _gate is null || await _gate.ClearDiagnosticsAsync();
            ResetDiagnosticsView();
            SetStatus(ok
                ? "Đã xoá lịch sử đọc. Chip quét tiếp sẽ hiện lại ngay."
                : "Đã xoá hiển thị, NHƯNG service không nhận lệnh xoá — kiểm tra service có đang chạy không.");
        }, 90);
        Button btnExport = MakeButton("⬇ Xuất CSV", () => { ExportCsv(); return Task.CompletedTask; }, 120);

        _chkDiagAutoScroll = new CheckBox { Text = "Tự cuộn", AutoSize = true, Checked = true, Margin = new Padding(8, 6, 12, 4) };

        toolbar.Controls.Add(_chkDiagEnabled);
        toolbar.Controls.Add(btnDevice);
        toolbar.Controls.Add(btnClear);
        toolbar.Controls.Add(btnExport);
        toolbar.Controls.Add(_chkDiagAutoScroll);

        // Filter row.
        FlowLayoutPanel filterBar = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Padding = new Padding(2),
        };
        Label lblEpc = new() { Text = "Lọc EPC:", AutoSize = true, Margin = new Padding(4, 8, 2, 4) };
        _txtDiagEpcFilter = new TextBox { Width = 220, Margin = new Padding(2, 4, 12, 4) };
        // Every filter change rebuilds the grid from _reads, so the filters apply to the buffered
        // history, not just to new rows.
        _txtDiagEpcFilter.TextChanged += (_, _) => RebuildGrid();

        Label lblType = new() { Text = "Loại:", AutoSize = true, Margin = new Padding(4, 8, 2, 4) };
        _cboTypeFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Margin = new Padding(2, 4, 12, 4) };
        // PassesFilter reads these combos by SelectedIndex, so the item order here (all, chip,
        // person) defines the meaning of each index. The whitelist and outcome combos below work
        // the same way.
        _cboTypeFilter.Items.AddRange(new object[] { "Tất cả", "Chip", "Người" });
        _cboTypeFilter.SelectedIndex = 0;
        _cboTypeFilter.SelectedIndexChanged += (_, _) => RebuildGrid();

        Label lblWl = new() { Text = "Chip:", AutoSize = true, Margin = new Padding(4, 8, 2, 4) };
        _cboWhitelistFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180, Margin = new Padding(2, 4, 12, 4) };
        _cboWhitelistFilter.Items.AddRange(new object[] { "Tất cả", "Có trong whitelist", "Chip trắng" });
        _cboWhitelistFilter.SelectedIndex = 0;
        _cboWhitelistFilter.SelectedIndexChanged += (_, _) => RebuildGrid();

        Label lblOutcome = new() { Text = "Kết quả:", AutoSize = true, Margin = new Padding(4, 8, 2, 4) };
        _cboOutcomeFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180, Margin = new Padding(2, 4, 12, 4) };
        _cboOutcomeFilter.Items.AddRange(new object[] { "Tất cả", "Khớp", "Không khớp", "Bị lọc trước", "Sự kiện / lỗi" });
        _cboOutcomeFilter.SelectedIndex = 0;
        _cboOutcomeFilter.SelectedIndexChanged += (_, _) => RebuildGrid();

        filterBar.Controls.Add(lblEpc);
        filterBar.Controls.Add(_txtDiagEpcFilter);
        filterBar.Controls.Add(lblType);
        filterBar.Controls.Add(_cboTypeFilter);
        filterBar.Controls.Add(lblWl);
        filterBar.Controls.Add(_cboWhitelistFilter);
        filterBar.Controls.Add(lblOutcome);
        filterBar.Controls.Add(_cboOutcomeFilter);

        // Stats + nearest-chip info below the grid.
        TableLayoutPanel header = new()
        {
            Dock = DockStyle.Bottom,
            ColumnCount = 1,
            AutoSize = true,
            Padding = new Padding(4),
        };
        _lblDiagStats = new Label
        {
            Text = "Chưa có dữ liệu.",
            AutoSize = true,
            Margin = new Padding(3, 3, 3, 2),
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
        };
        _lblNearest = new Label
        {
            Text = "",
            AutoSize = true,
            ForeColor = Color.Firebrick,
            Margin = new Padding(3, 2, 3, 3),
        };
        header.Controls.Add(_lblDiagStats);
        header.Controls.Add(_lblNearest);

        // Read-only, unsorted and filled only through AppendRow. Its row order is therefore the
        // buffered arrival order.
        _diagGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
            BackgroundColor = SystemColors.Window,
            BorderStyle = BorderStyle.None,
        };
        // Fill weights set relative column widths. The column order must match the values passed
        // in AppendRow, which also styles Cells[3] as the EPC column.
        AddCol("Thời gian", 80);
        AddCol("Loại", 60);
        AddCol("Anten", 120);
        AddCol("EPC", 220);
        AddCol("Kết quả", 120);
        AddCol("Lý do", 300);
        // Selecting a row triggers a nearest-whitelist lookup for that row's EPC.
        _diagGrid.SelectionChanged += async (_, _) => await OnDiagRowSelectedAsync();

        void AddCol(string header, int fillWeight)
        {
            DataGridViewTextBoxColumn c = new()
            {
                HeaderText = header,
                FillWeight = fillWeight,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            };
            c.DefaultCellStyle.WrapMode = DataGridViewTriState.False;
            _diagGrid.Columns.Add(c);
        }

        // WinForms docks the last-added control first. The toolbar therefore takes the very top,
        // then the filter bar, then the antenna group, the stats panel takes the bottom, and the
        // grid, added first, fills what remains.
        page.Controls.Add(_diagGrid);
        page.Controls.Add(header);
        page.Controls.Add(BuildAntennaGroup());
        page.Controls.Add(filterBar);
        page.Controls.Add(toolbar);
        return page;
    }

    /// <summary>
    /// Fetches up to 500 records newer than _diagCursor on each 700 ms tick, updates the stats
    /// line, and keeps the Enabled checkbox in line with the service. It detects restarts through
    /// the epoch, appends new records to _reads, adds the filtered ones to the grid, and trims both
    /// to MaxDiagRows. Any exception only changes the stats text.
    /// </summary>
    private async Task PollDiagnosticsAsync()
    {
        if (_diagPollBusy || _gate is null)
        {
            return;
        }
        _diagPollBusy = true;
        try
        {
            GateDiagnosticsDto? diag = await _gate.GetDiagnosticsAsync(_diagCursor, 500);
            if (diag is null)
            {
                _lblDiagStats.Text = "API không phản hồi — service có đang chạy không?";
                return;
            }

            _lblDiagStats.Text = $"Read/giây: {diag.ReadsPerSecond:0.#}   •   Tổng read: {diag.TotalReads}"
                               + $"   •   Trong bộ đệm: {diag.BufferSize}"
                               + $"   •   Ghi lịch sử: {(diag.Enabled ? "BẬT" : "TẮT")}";

            // Sync the Enabled checkbox to what the service ACTUALLY has — not only the
            // transition from an earlier poll. Keyed on the transition, a fresh service
            // restored with Enabled=false left the box checked (its default), i.e. the
            // panel displayed ON while every read was dropped.
            if (!_diagTogglePending && _chkDiagEnabled.Checked != diag.Enabled)
            {
                // The updating flag stops this programmatic change from sending a request back to
                // the service.
                _diagEnabledUpdating = true;
                _chkDiagEnabled.Checked = diag.Enabled;
                _diagEnabledUpdating = false;
            }

            // Epoch mismatch = service restarted. Restart cursor + rebuild grid so the new
            // seq numbers (which start fresh from the new process) don't get dropped by
            // the Seq > cursor filter. Belt-and-suspenders: also catch the case where
            // LastSeq is BEHIND our cursor even after the epoch reset (shouldn't happen,
            // but harmless to recover).
            if (diag.Epoch != _diagEpoch)
            {
                // A new epoch drops the local history and refetches from seq 0. If that refetch
                // returns null, the first answer is used instead.
                _diagEpoch = diag.Epoch;
                _diagCursor = 0;
                _reads.Clear();
                _diagGrid.Rows.Clear();
                diag = await _gate.GetDiagnosticsAsync(0, 500) ?? diag;
            }
            else if (_diagCursor > diag.LastSeq)
            {
                // Same epoch but a cursor ahead of the service's last seq: the history is
                // refetched from 0 without clearing the existing rows.
                _diagCursor = 0;
                diag = await _gate.GetDiagnosticsAsync(0, 500) ?? diag;
            }

            if (diag.Records.Count > 0)
            {
                foreach (GateReadRecordDto r in diag.Records)
                {
                    _reads.Add(r);
                    if (PassesFilter(r))
                    {
                        AppendRow(r);
                    }
                }
                // The last record's Seq becomes the new cursor, so this relies on the service
                // returning records in ascending Seq order.
                _diagCursor = diag.Records[^1].Seq;

                // Cap the in-memory list — note Trim instead of full clear, so the user's
                // scroll position survives the trim.
                if (_reads.Count > MaxDiagRows)
                {
                    // The list and the grid are trimmed separately because the grid holds only the
                    // filtered rows and may be shorter. Only the oldest entries are removed.
                    _reads.RemoveRange(0, _reads.Count - MaxDiagRows);
                }
                while (_diagGrid.Rows.Count > MaxDiagRows)
                {
                    _diagGrid.Rows.RemoveAt(0);
                }

                if (_chkDiagAutoScroll.Checked && _diagGrid.Rows.Count > 0)
                {
                    // Scrolls to the newest row only when auto-scroll is ticked.
                    _diagGrid.FirstDisplayedScrollingRowIndex = _diagGrid.Rows.Count - 1;
                }
            }
        }
        catch (Exception ex)
        {
            _lblDiagStats.Text = "Lỗi đọc lịch sử: " + ex.Message;
        }
        finally
        {
            _diagPollBusy = false;
        }
    }

    /// <summary>
    /// Clears local history and zeroes the cursor and epoch. The next poll then fetches from seq 0
    /// and treats any epoch the service reports other than 0 as new. Also blanks the nearest-code
    /// hint.
    /// </summary>
    private void ResetDiagnosticsView()
    {
        _diagCursor = 0;
        _diagEpoch = 0;
        _reads.Clear();
        _diagGrid.Rows.Clear();
        _lblNearest.Text = "";
    }

    /// <summary>
    /// Applies the filters in order, and the first failing test rejects the record. EPC is a
    /// case-insensitive substring match on the trimmed text. The type filter uses IsPersonRecord.
    /// Any whitelist choice other than "all" hides person rows and empty-EPC rows. The outcome
    /// index maps to raw outcome strings: index 3 accepts both "DroppedDedupe" and "SecondaryTag".
    /// </summary>
    private bool PassesFilter(GateReadRecordDto r)
    {
        string epcFilter = _txtDiagEpcFilter.Text.Trim();
        if (epcFilter.Length > 0 && r.Epc.IndexOf(epcFilter, StringComparison.OrdinalIgnoreCase) < 0)
        {
            return false;
        }

        bool isPerson = IsPersonRecord(r);
        if (_cboTypeFilter.SelectedIndex == 1 && isPerson)
        {
            return false;
        }
        if (_cboTypeFilter.SelectedIndex == 2 && !isPerson)
        {
            return false;
        }

        if (_cboWhitelistFilter.SelectedIndex != 0)
        {
            // Bộ lọc whitelist chỉ áp cho CHIP đọc được: dòng người và dòng EPC rỗng bị ẩn.
            if (isPerson || r.Epc.Length == 0)
            {
                return false;
            }
            if (_cboWhitelistFilter.SelectedIndex == 1 && !r.InWhitelist)
            {
                return false;
            }
            if (_cboWhitelistFilter.SelectedIndex == 2 && r.InWhitelist)
            {
                return false;
            }
        }

        return _cboOutcomeFilter.SelectedIndex switch
        {
            1 => r.Outcome == "Matched",
            2 => r.Outcome == "NotInWhitelist",
            3 => r.Outcome is "DroppedDedupe" or "SecondaryTag",
            4 => r.Outcome is "Event" or "ParseError",
            _ => true,
        };
    }

    /// <summary>
    /// Layout is suspended while all rows are re-added, so the grid is not laid out once per row.
    /// </summary>
    private void RebuildGrid()
    {
        _diagGrid.SuspendLayout();
        try
        {
            _diagGrid.Rows.Clear();
            foreach (GateReadRecordDto r in _reads)
            {
                if (PassesFilter(r))
                {
                    AppendRow(r);
                }
            }
        }
        finally
        {
            _diagGrid.ResumeLayout();
        }
        if (_chkDiagAutoScroll.Checked && _diagGrid.Rows.Count > 0)
        {
            _diagGrid.FirstDisplayedScrollingRowIndex = _diagGrid.Rows.Count - 1;
        }
    }

    /// <summary>
    /// Adds one grid row for a record and keeps the record in row.Tag, which the selection handler
    /// reads back. The timestamp is shown in local time to the millisecond. Row text colour follows
    /// the outcome, while the EPC cell's colours follow only the whitelist flag.
    /// </summary>
    private void AppendRow(GateReadRecordDto r)
    {
        int idx = _diagGrid.Rows.Add(
            r.Timestamp.ToLocalTime().ToString("HH:mm:ss.fff"),
            TypeText(r),
            AntennaText(r.AntennaPort),
            r.Epc.Length > 0 ? r.Epc : "—",
            OutcomeText(r.Outcome),
            r.Reason);
        DataGridViewRow row = _diagGrid.Rows[idx];
        row.Tag = r;
        row.DefaultCellStyle.ForeColor = OutcomeColor(r.Outcome);

        // Làm cell EPC nổi rõ khi chip nằm trong whitelist — cờ whitelist thuần, không phụ
        // thuộc kết quả của dòng.
        DataGridViewCell epcCell = row.Cells[3];
        // Empty EPC cells use grey text on the window colour. Otherwise the EPC cell gets one
        // colour set for whitelisted chips and another for the rest, with matching selection
        // colours so the distinction survives row selection.
        if (r.Epc.Length == 0)
        {
            epcCell.Style.BackColor = SystemColors.Window;
            epcCell.Style.ForeColor = SystemColors.GrayText;
        }
        else if (r.InWhitelist)
        {
            epcCell.Style.BackColor = Color.FromArgb(0xDC, 0xF3, 0xE0);
            epcCell.Style.ForeColor = Color.FromArgb(0x14, 0x60, 0x2A);
            epcCell.Style.SelectionBackColor = Color.FromArgb(0xB7, 0xE2, 0xC0);
            epcCell.Style.SelectionForeColor = Color.FromArgb(0x0C, 0x44, 0x1D);
        }
        else
        {
            epcCell.Style.BackColor = Color.White;
            epcCell.Style.ForeColor = Color.FromArgb(0x33, 0x33, 0x33);
            epcCell.Style.SelectionBackColor = Color.FromArgb(0xE4, 0xE4, 0xE4);
            epcCell.Style.SelectionForeColor = Color.Black;
        }
    }

    private async Task OnDiagRowSelectedAsync()
    {
        // The row's Tag is the record placed there by AppendRow. Rows without one, or no _gate, do
        // nothing.
        if (_gate is null || _diagGrid.CurrentRow?.Tag is not GateReadRecordDto r)
        {
            return;
        }
        // Chỉ hiện so sánh cho chip đọc được mà KHÔNG có trong whitelist.
        if (r.Epc.Length == 0 || r.InWhitelist || r.Outcome is "Event" or "ParseError")
        {
            _lblNearest.Text = "";
            return;
        }
        // Asks the service for up to three whitelist codes closest to this EPC. Only the first,
        // nearest one is displayed.
        IReadOnlyList<WhitelistNearestDto>? nearest = await _gate.GetNearestAsync(r.Epc, 3);
        // Another row may have been selected while this lookup ran; its own lookup fills the label.
        if (!ReferenceEquals(_diagGrid.CurrentRow?.Tag, r))
        {
            return;
        }
        if (nearest is null || nearest.Count == 0)
        {
            _lblNearest.Text = "";
            return;
        }
        WhitelistNearestDto top = nearest[0];
        // A distance of 0 means the exact code exists in the whitelist, so the record was excluded
        // for another reason. Otherwise the label shows the nearest code, how many characters
        // differ and the shared prefix length.
        _lblNearest.Text = top.Distance == 0
            ? "So khớp: " + r.Epc + " — CÓ mã y hệt trong whitelist (nhưng bị lọc, xem cột Lý do)."
            : $"EPC nhận: {r.Epc}   |   Gần nhất trong whitelist: {top.Code}   (khác {top.Distance} ký tự, trùng {top.CommonPrefix} ký tự đầu)";
    }

    private async Task RefreshDeviceConfigAsync()
    {
        if (_gate is null)
        {
            return;
        }
        // A null result or Available = false leaves the antenna widgets untouched and only reports
        // the failure.
        GateDeviceConfigDto? cfg = await _gate.GetDeviceConfigAsync();
        if (cfg is null || !cfg.Available)
        {
            SetStatus("Đọc cấu hình thiết bị: — (cổng chưa kết nối hoặc đọc lỗi)");
            return;
        }

        // A null power array becomes an empty list here, which sets every antenna power widget to
        // 0.
        ApplyAntennaToUi(cfg.AntennaMask, cfg.Power ?? Array.Empty<int>());

        string powerStr = (cfg.Power is { Length: > 0 }) ? string.Join("/", cfg.Power) : "—";
        // WorkMode 0 is shown as Inventory and any other value as EAS. InventoryType 0 is shown as
        // EPC and any other value as TID.
        SetStatus($"Thiết bị: chế độ={(cfg.WorkMode == 0 ? "Inventory" : "EAS")}   •   loại đọc={(cfg.InventoryType == 0 ? "EPC" : "TID")}   •   "
                  + $"công suất/anten={powerStr}");
    }

    private void ExportCsv()
    {
        // Exports from _reads with the current filters, not from the grid. Rows trimmed past
        // MaxDiagRows are therefore not included.
        List<GateReadRecordDto> rows = _reads.Where(PassesFilter).ToList();
        if (rows.Count == 0)
        {
            SetStatus("Không có dòng nào để xuất.");
            return;
        }

        using SaveFileDialog sfd = new()
        {
            Filter = "CSV (*.csv)|*.csv",
            FileName = $"gate-diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
        };
        if (sfd.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Write a BOM so Excel reads it as UTF-8 properly.
        StringBuilder sb = new();
        // The header's column order must match the Append chain below field by field.
        sb.AppendLine("Seq,Time,EPC,TID,Antenna,RSSI,TagCount,IndexInMessage,MsgType,InWhitelist,Outcome,Reason,RawHex");
        foreach (GateReadRecordDto r in rows)
        {
            // Null antenna, RSSI or TID values become empty fields. InWhitelist is written as 1 or
            // 0, and Outcome keeps its raw service string rather than the translated grid text.
            sb.Append(r.Seq).Append(',')
              .Append(r.Timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(',')
              .Append(Csv(r.Epc)).Append(',')
              .Append(Csv(r.Tid ?? "")).Append(',')
              .Append(r.AntennaPort?.ToString() ?? "").Append(',')
              .Append(r.Rssi?.ToString() ?? "").Append(',')
              .Append(r.TagCount).Append(',')
              .Append(r.IndexInMessage).Append(',')
              .Append(MsgTypeName(r.MsgType)).Append(',')
              .Append(r.InWhitelist ? "1" : "0").Append(',')
              .Append(r.Outcome).Append(',')
              .Append(Csv(r.Reason)).Append(',')
              .Append(Csv(r.RawHex))
              .AppendLine();
        }

        try
        {
            // The UTF8Encoding with the identifier flag writes the UTF-8 byte order mark at the
            // start of the file. Write errors are shown in a dialog, and the status bar is left
            // unchanged.
            File.WriteAllText(sfd.FileName, sb.ToString(), new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            SetStatus("Đã xuất " + rows.Count + " dòng: " + sfd.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Xuất CSV lỗi:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private static string Csv(string s)
    {
        if (s.Length == 0)
        {
            return "";
        }
        // Quotes a field only when it contains a comma, a quote or a line break, and doubles any
        // inner quotes. For example, a"b,c becomes "a""b,c", while plain text passes through
        // unchanged.
        return (s.Contains(',') || s.Contains('"') || s.Contains('\n') || s.Contains('\r'))
            ? "\"" + s.Replace("\"", "\"\"") + "\""
            : s;
    }

    /// <summary>
    /// Unknown message-type bytes are written as "#" plus their decimal value, so 9 becomes "#9".
    /// </summary>
    private static string MsgTypeName(byte t) => t switch
    {
        0x01 or 0x05 or 0x07 => "Inventory",
        0x02 or 0x06 or 0x08 => "EAS",
        0x03 => "Person",
        0x04 => "IR",
        _ => "#" + t,
    };

    /// <summary>
    /// Types 0x03 and 0x04 are the two that MsgTypeName names Person and IR. Both count as person
    /// rows for the type and whitelist filters.
    /// </summary>
    private static bool IsPersonRecord(GateReadRecordDto r) => r.MsgType is 0x03 or 0x04;

    private static string TypeText(GateReadRecordDto r) => IsPersonRecord(r) ? "Người" : (r.Epc.Length > 0 ? "Chip" : "—");

    /// <summary>
    /// Ports 1–8 are split into two groups of four: port 6 gives "Cổng 2 - Anten 2", matching the
    /// checkbox label for bit 5. Any other port is shown as its number, and null as a dash.
    /// </summary>
    private static string AntennaText(int? port) =>
        port is >= 1 and <= 8 ? $"Cổng {(port <= 4 ? 1 : 2)} - Anten {((port - 1) % 4) + 1}" : (port?.ToString() ?? "—");

    /// <summary>
    /// Unknown outcome strings are shown unchanged, and OutcomeColor gives them the default text
    /// colour.
    /// </summary>
    private static string OutcomeText(string outcome) => outcome switch
    {
        "Matched" => "✔ Khớp",
        "NotInWhitelist" => "✘ Không khớp",
        "DroppedDedupe" => "⊘ Bị lọc (dedupe)",
        "SecondaryTag" => "⊘ Bị lọc (thẻ phụ)",
        "ParseError" => "⚠ Parse lỗi",
        "Event" => "• Sự kiện",
        _ => outcome,
    };

    private static Color OutcomeColor(string outcome) => outcome switch
    {
        "Matched" => Color.ForestGreen,
        "NotInWhitelist" => Color.Firebrick,
        "DroppedDedupe" or "SecondaryTag" => Color.DarkGoldenrod,
        "ParseError" => Color.Purple,
        "Event" => Color.SteelBlue,
        _ => SystemColors.ControlText,
    };

    /// <summary>
    /// Checks the URL, email and password fields, then logs in with a new client on each attempt.
    /// _api is replaced and the branch list filled only after both the login and the branch fetch
    /// succeed. Any exception message goes to the login status label.
    /// </summary>
    private async Task GateLoginAsync()
    {
        string url = _txtGateApiBaseUrl.Text.Trim();
        string email = _txtGateEmail.Text.Trim();
        string password = _txtGatePassword.Text;

        if (url.Length == 0)
        {
            SetLoginStatus("Nhập Galmevel API URL trước.", Color.DarkGoldenrod);
            return;
        }
        if (email.Length == 0 || password.Length == 0)
        {
            SetLoginStatus("Nhập email + mật khẩu.", Color.DarkGoldenrod);
            return;
        }

        _btnGateLogin.Enabled = false;
        SetLoginStatus("Đang đăng nhập…", SystemColors.GrayText);

        try
        {
            GalmevelApiClient api = new(url);
            await api.LoginAsync(email, password);
            List<BranchItem> branches = await api.GetBranchesAsync();

            _api = api;
            PopulateBranches(branches);

            SetLoginStatus($"✔ Đã đăng nhập" + (string.IsNullOrEmpty(api.UserName) ? "" : " (" + api.UserName + ")") + $" • {branches.Count} chi nhánh", Color.ForestGreen);
        }
        catch (Exception ex)
        {
            SetLoginStatus("✘ Đăng nhập thất bại: " + ex.Message, Color.Firebrick);
        }
        finally
        {
            // The button is re-enabled only while the gate feature is ticked, matching what
            // UpdateGateEnabledState would set.
            _btnGateLogin.Enabled = _chkGateEnabled.Checked;
        }
    }

    /// <summary>
    /// Replaces the combo items with the fetched branches, then selects the one whose id matches
    /// _savedBranchId (ignoring case), or else the first item. With an empty list the index stays
    /// -1 and nothing is selected, so SelectedBranchId returns _savedBranchId.
    /// </summary>
    private void PopulateBranches(List<BranchItem> branches)
    {
        _branchUpdating = true;
        _cboBranch.BeginUpdate();
        _cboBranch.Items.Clear();
        foreach (BranchItem b in branches)
        {
            _cboBranch.Items.Add(b);
        }
        _cboBranch.EndUpdate();

        // Try to re-select previously saved branch (survives login cycle + app restart).
        int idx = -1;
        if (!string.IsNullOrEmpty(_savedBranchId))
        {
            for (int i = 0; i < _cboBranch.Items.Count; i++)
            {
                if (_cboBranch.Items[i] is BranchItem bi && string.Equals(bi.Id, _savedBranchId, StringComparison.OrdinalIgnoreCase))
                {
                    idx = i;
                    break;
                }
            }
        }
        if (idx < 0 && _cboBranch.Items.Count > 0)
        {
            idx = 0;
        }
        _cboBranch.SelectedIndex = idx;
        _branchUpdating = false;
    }

    private async Task<bool> TryAutoLoginAsync()
    {
        string url = _txtGateApiBaseUrl.Text.Trim();
        string email = _txtGateEmail.Text.Trim();
        string password = _txtGatePassword.Text;
        // Runs without user action from InitialLoad, using credentials just loaded from settings.
        // Any missing field skips the attempt, and every failure is swallowed.
        if (url.Length == 0 || email.Length == 0 || password.Length == 0)
        {
            return false;
        }
        try
        {
            GalmevelApiClient api = new(url);
            await api.LoginAsync(email, password);
            // Here _api is assigned as soon as the login succeeds, before the branch list is
            // fetched.
            _api = api;
            List<BranchItem> branches = await api.GetBranchesAsync();
            PopulateBranches(branches);
            SetLoginStatus("✔ Đã đăng nhập" + (string.IsNullOrEmpty(api.UserName) ? "" : " (" + api.UserName + ")"), Color.ForestGreen);
            return true;
        }
        catch
        {
            // Silent fail — user can click Đăng nhập manually.
            return false;
        }
    }

    private void SetLoginStatus(string text, Color color)
    {
        _lblLoginStatus.Text = text;
        _lblLoginStatus.ForeColor = color;
    }

    private string SelectedBranchId()
    {
        // Before a login the combo holds only the placeholder BranchItem built by LoadToUi, which
        // carries the saved id. Saving before logging in therefore keeps the existing branch.
        if (_cboBranch.SelectedItem is BranchItem b)
        {
            return b.Id;
        }
        return _savedBranchId;
    }

    private Panel BuildBottomBar()
    {
        Panel bar = new() { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10, 8, 10, 8) };
        // Docked right with right-to-left flow, so the save button, added first, ends up at the
        // far right. The status label, added before this panel, fills the remaining width.
        FlowLayoutPanel left = new() { Dock = DockStyle.Right, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, WrapContents = false };
        Button save = MakeButton("💾 Lưu cấu hình", async () => await SaveAsync(), 150);
        save.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
        // Re-reads the settings file and overwrites every widget, discarding unsaved edits. The
        // clients are not rebuilt, so they keep their current port.
        Button reload = MakeButton("↺ Tải lại", () =>
        {
            try
            {
                _settings.Load();
                LoadToUi();
                SetStatus("Đã tải lại từ file: " + _settings.ConfigPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Không đọc được cấu hình:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return Task.CompletedTask;
        }, 110);
        left.Controls.Add(save);
        left.Controls.Add(reload);

        _lblStatusBar = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = SystemColors.GrayText,
            AutoEllipsis = true,
        };
        bar.Controls.Add(_lblStatusBar);
        bar.Controls.Add(left);
        return bar;
    }

    // ---- Tray --------------------------------------------------------------

    private void BuildTray()
    {
        // The tray menu's restart item goes through the same RunServiceOp path as the window's
        // restart button.
        ContextMenuStrip menu = new();
        menu.Items.Add("Mở bảng điều khiển", null, (_, _) => RestoreFromTray());
        menu.Items.Add("Khởi động lại service", null, async (_, _) => await RunServiceOp(_service.Restart, "Khởi động lại"));
        menu.Items.Add(new ToolStripSeparator());
        // Setting _closingForReal before Close is what lets OnFormClosing let this close through
        // instead of minimizing again.
        menu.Items.Add("Thoát", null, (_, _) => { _closingForReal = true; Close(); });

        // Uses the window icon extracted in the constructor, or the system application icon when
        // none was set.
        _tray = new NotifyIcon
        {
            Icon = Icon ?? SystemIcons.Application,
            Text = "Cổng Từ Galmevel — Bảng điều khiển",
            Visible = true,
            ContextMenuStrip = menu,
        };
        _tray.DoubleClick += (_, _) => RestoreFromTray();
    }

    // ---- Lifecycle ---------------------------------------------------------

    private void InitialLoad()
    {
        // Order matters: settings go into the widgets first, and the clients are then built from
        // the already clamped HTTP port value. If anything here throws, the clients and timers are
        // never created, so the null checks elsewhere make most device actions no-ops until a save
        // builds the clients.
        try
        {
            _settings.Load();
            LoadToUi();
            _lblConfigPath.Text = "File cấu hình: " + _settings.ConfigPath;
            // Tài khoản đã lưu thì tự đăng nhập để lấy lại danh sách chi nhánh.
            _ = TryAutoLoginAsync();
            // Auto-login above runs without being awaited, so the window keeps loading while the
            // login is still pending.
            _health = new HealthService((int)_numPort.Value);
            _gate = new GateClient((int)_numPort.Value);

            // The health timer ticks every 3 s. The extra PollAsync call below fills the status
            // right away instead of after the first tick.
            _pollTimer = new System.Windows.Forms.Timer { Interval = 3000 };
            _pollTimer.Tick += async (_, _) => await PollAsync();
            _pollTimer.Start();
            _ = PollAsync();

            // Diagnostics poll at higher cadence for the live stream — even with 500 reads
            // per burst, refreshing every 700ms is snappy without burning the API server.
            _diagTimer = new System.Windows.Forms.Timer { Interval = 700 };
            // The history timer is started without waiting for a first poll, so the grid fills on
            // the first 700 ms tick.
            _diagTimer.Tick += async (_, _) => await PollDiagnosticsAsync();
            _diagTimer.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Không đọc được cấu hình:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void LoadToUi()
    {
        // Every numeric value goes through Clamp, because NumericUpDown.Value throws on values
        // outside its range. A stored port of 70000 shows as 65535. Unknown log levels become
        // "Information" through Normalize.
        _numPort.Value = Clamp(_settings.GetInt(5102, "Server", "Port"), _numPort);
        _numHttpsPort.Value = Clamp(_settings.GetInt(5103, "Server", "HttpsPort"), _numHttpsPort);
        _txtCorsOrigins.Lines = _settings.GetStringArray("Cors", "Origins").ToArray();
        _cboLogDefault.SelectedItem = Normalize(_settings.GetString("Information", "Logging", "LogLevel", "Default"));
        _cboLogAspNet.SelectedItem = Normalize(_settings.GetString("Warning", "Logging", "LogLevel", "Microsoft.AspNetCore"));

        _chkGateEnabled.Checked = _settings.GetBool(false, "Gate", "Enabled");
        _txtGateIp.Text = _settings.GetString("192.168.1.192", "Gate", "Ip");
        _numGatePort.Value = Clamp(_settings.GetInt(6000, "Gate", "Port"), _numGatePort);
        _txtGateComAddr.Text = _settings.GetString("0xFF", "Gate", "ComAddr");
        _numGatePower.Value = Clamp(_settings.GetInt(10, "Gate", "Power"), _numGatePower);
        _txtGateApiBaseUrl.Text = _settings.GetString("", "Gate", "ApiBaseUrl");
        _txtGateRealtimeUrl.Text = _settings.GetString("", "Gate", "RealtimeUrl");
        _txtGateEmail.Text = _settings.GetString("", "Gate", "Email");
        _txtGatePassword.Text = _settings.GetString("", "Gate", "Password");
        _numDedupeSeconds.Value = Clamp(_settings.GetInt(0, "Gate", "DedupeSeconds"), _numDedupeSeconds);
        _chkRealtimeEnabled.Checked = _settings.GetBool(true, "Gate", "RealtimeEnabled");

        // Nguồn chính của khu này là khóa `Gate:Device:AlarmAction`. Hai khóa cũ
        // `BeepCount`/`BeepVolume` chỉ được đọc làm mặc định khi khóa đó chưa có.
        bool hasAlarm = _settings.Has("Gate", "Device", "AlarmAction");
        // The legacy keys act only as fallbacks. With no AlarmAction section and BeepCount = 3,
        // the count shows 3. Once the section exists but lacks BuzzerCount, it shows 2.
        int migratedCount = hasAlarm ? 2 : _settings.GetInt(2, "Gate", "BeepCount");
        int migratedVolume = hasAlarm ? 10 : _settings.GetInt(10, "Gate", "BeepVolume");
        _numAlarmOnTime.Value = Clamp(_settings.GetInt(120, "Gate", "Device", "AlarmAction", "BuzzerOnTime"), _numAlarmOnTime);
        _numAlarmOffTime.Value = Clamp(_settings.GetInt(10, "Gate", "Device", "AlarmAction", "BuzzerOffTime"), _numAlarmOffTime);
        _numAlarmCount.Value = Clamp(_settings.GetInt(migratedCount, "Gate", "Device", "AlarmAction", "BuzzerCount"), _numAlarmCount);
        _numAlarmVolume.Value = Clamp(_settings.GetInt(migratedVolume, "Gate", "Device", "AlarmAction", "BuzzerVolume"), _numAlarmVolume);
        _numAlarmRelay1.Value = Clamp(_settings.GetInt(0, "Gate", "Device", "AlarmAction", "Relay1Time"), _numAlarmRelay1);
        _numAlarmRelay2.Value = Clamp(_settings.GetInt(0, "Gate", "Device", "AlarmAction", "Relay2Time"), _numAlarmRelay2);

        // The box is ticked only when both correlation flags are true. SaveAsync writes its single
        // value back to both keys.
        _chkRequireIr.Checked = _settings.GetBool(true, "Gate", "Correlation", "Enabled")
                              && _settings.GetBool(true, "Gate", "Correlation", "RequireIr");
        _numCorrWindowMs.Value = Clamp(_settings.GetInt(1200, "Gate", "Correlation", "WindowMs"), _numCorrWindowMs);
        _numCorrCooldownMs.Value = Clamp(_settings.GetInt(5000, "Gate", "Correlation", "CooldownMs"), _numCorrCooldownMs);
        _numCorrDedupTtlMs.Value = Clamp(_settings.GetInt(1000, "Gate", "Correlation", "DedupTtlMs"), _numCorrDedupTtlMs);
        _numTagFilterSeconds.Value = Clamp(_settings.GetInt(0, "Gate", "Device", "TagFilterSeconds"), _numTagFilterSeconds);

        // Branch — show a placeholder for the saved id until login resolves it.
        _savedBranchId = _settings.GetString("", "Gate", "BranchId");
        // Only the saved id is known before login, so a placeholder BranchItem carrying it keeps
        // SelectedBranchId and Validate working without a login.
        _branchUpdating = true;
        _cboBranch.Items.Clear();
        if (_savedBranchId.Length > 0)
        {
            _cboBranch.Items.Add(new BranchItem(_savedBranchId, "", "(chi nhánh đã lưu — đăng nhập để chọn lại)"));
            _cboBranch.SelectedIndex = 0;
        }
        _branchUpdating = false;

        // Mask + công suất anten từ file cấu hình.
        LoadAntennaFromSettings();

        // Setting _chkGateEnabled.Checked fires CheckedChanged only when the value changes. This
        // explicit call sets the enabled state even when the loaded value equals the current one.
        UpdateGateEnabledState();
    }

    private async Task SaveAsync()
    {
        if (!Validate(out string error))
        {
            MessageBox.Show(this, error, "Cấu hình chưa hợp lệ", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            _settings.SetInt((int)_numPort.Value, "Server", "Port");
            _settings.SetInt((int)_numHttpsPort.Value, "Server", "HttpsPort");
            // CORS lines are trimmed and blank lines dropped, so stray empty lines in the text box
            // are not saved.
            _settings.SetStringArray(_txtCorsOrigins.Lines.Select(l => l.Trim()).Where(l => l.Length > 0), "Cors", "Origins");
            _settings.SetString((string)_cboLogDefault.SelectedItem!, "Logging", "LogLevel", "Default");
            _settings.SetString((string)_cboLogAspNet.SelectedItem!, "Logging", "LogLevel", "Microsoft.AspNetCore");

            _settings.SetBool(_chkGateEnabled.Checked, "Gate", "Enabled");
            _settings.SetString(_txtGateIp.Text.Trim(), "Gate", "Ip");
            _settings.SetInt((int)_numGatePort.Value, "Gate", "Port");
            _settings.SetString(_txtGateComAddr.Text.Trim(), "Gate", "ComAddr");
            _settings.SetInt((int)_numGatePower.Value, "Gate", "Power");
            _settings.SetString(_txtGateApiBaseUrl.Text.Trim(), "Gate", "ApiBaseUrl");
            _settings.SetString(_txtGateRealtimeUrl.Text.Trim(), "Gate", "RealtimeUrl");
            _settings.SetString(_txtGateEmail.Text.Trim(), "Gate", "Email");
            _settings.SetString(_txtGatePassword.Text, "Gate", "Password");
            // The branch id comes from the selected item, or the saved id when nothing real is
            // selected.
            _settings.SetString(SelectedBranchId(), "Gate", "BranchId");
            _settings.SetInt((int)_numDedupeSeconds.Value, "Gate", "DedupeSeconds");
            _settings.SetBool(_chkRealtimeEnabled.Checked, "Gate", "RealtimeEnabled");

            // Single source of truth for the alarm: the device's AlarmAction. The two legacy
            // keys are kept in step so an older consumer still reads the same intent rather
            // than a stale value, but nothing derives the device action from them.
            _settings.SetInt((int)_numAlarmOnTime.Value, "Gate", "Device", "AlarmAction", "BuzzerOnTime");
            _settings.SetInt((int)_numAlarmOffTime.Value, "Gate", "Device", "AlarmAction", "BuzzerOffTime");
            _settings.SetInt((int)_numAlarmCount.Value, "Gate", "Device", "AlarmAction", "BuzzerCount");
            _settings.SetInt((int)_numAlarmVolume.Value, "Gate", "Device", "AlarmAction", "BuzzerVolume");
            _settings.SetInt((int)_numAlarmRelay1.Value, "Gate", "Device", "AlarmAction", "Relay1Time");
            _settings.SetInt((int)_numAlarmRelay2.Value, "Gate", "Device", "AlarmAction", "Relay2Time");
            // The two legacy keys receive the same count and volume as AlarmAction.
            _settings.SetInt((int)_numAlarmCount.Value, "Gate", "BeepCount");
            _settings.SetInt((int)_numAlarmVolume.Value, "Gate", "BeepVolume");

            _settings.SetBool(_chkRequireIr.Checked, "Gate", "Correlation", "Enabled");
            _settings.SetBool(_chkRequireIr.Checked, "Gate", "Correlation", "RequireIr");
            _settings.SetInt((int)_numCorrWindowMs.Value, "Gate", "Correlation", "WindowMs");
            _settings.SetInt((int)_numCorrCooldownMs.Value, "Gate", "Correlation", "CooldownMs");
            _settings.SetInt((int)_numCorrDedupTtlMs.Value, "Gate", "Correlation", "DedupTtlMs");
            _settings.SetInt((int)_numTagFilterSeconds.Value, "Gate", "Device", "TagFilterSeconds");

            // Mask + công suất 8 anten, ghi cả vào hồ sơ của chi nhánh đang chọn; bỏ qua khi
            // không chọn anten nào.
            byte mask = 0;
            // The mask is built exactly as in ApplyAntennaAsync. When no antenna is ticked, the
            // stored mask, per-antenna power and branch profile are all left unchanged.
            for (int i = 0; i < 8; i++)
            {
                if (_antChecks[i].Checked)
                {
                    mask |= (byte)(1 << i);
                }
            }
            int[] power = _antPowers.Select(n => (int)n.Value).ToArray();
            if (mask != 0)
            {
                _settings.SetInt(mask, "Gate", "Device", "AntennaMask");
                _settings.SetIntArray(power, "Gate", "Device", "PowerPerAntenna");

                BranchItem? branchSel = _cboBranch.SelectedItem as BranchItem;
                // Also records the mask and powers under the selected branch's profile, together
                // with the branch name when a real BranchItem is selected.
                _settings.SetBranchProfileAntenna(SelectedBranchId(), branchSel?.Name, mask, power);
            }

            // Settings are written to disk only here, after every key has been set. Any exception,
            // including a permission error, returns before the service is restarted.
            _settings.Save();
            _savedBranchId = SelectedBranchId();
            SetStatus("Đã lưu: " + _settings.ConfigPath);

            // Rebuild clients so the new Port takes effect on the next poll.
            _health = new HealthService((int)_numPort.Value);
            // New clients point at the saved HTTP port. The running timers use these on their next
            // tick.
            _gate = new GateClient((int)_numPort.Value);
        }
        catch (UnauthorizedAccessException)
        {
            MessageBox.Show(this, "Không có quyền ghi file cấu hình. Hãy chạy bằng quyền Administrator.", "Lỗi quyền", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Lưu thất bại:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // Restart so the new config takes effect.
        if (_service.GetState() == ServiceState.NotInstalled)
        {
            // Only a not-installed service skips the restart. Every other state, including
            // Stopped, goes through a restart so the saved settings apply.
            SetStatus("Đã lưu cấu hình. Service chưa cài đặt — cấu hình sẽ được dùng khi cài service.");
        }
        else
        {
            SetStatus("Đã lưu — đang khởi động lại service để áp dụng cho chi nhánh đã chọn…");
            await RunServiceOp(_service.Restart, "Khởi động lại");
        }
    }

    /// <summary>
    /// Returns the first problem found, as a message for the warning dialog. Equal HTTP and HTTPS
    /// ports are always rejected. The IP and branch checks apply only while the gate feature is
    /// ticked, and the branch may be the saved placeholder.
    /// </summary>
    private bool Validate(out string error)
    {
        if (_numHttpsPort.Value == _numPort.Value)
        {
            error = "Cổng HTTP và HTTPS không được trùng nhau.";
            return false;
        }
        if (_chkGateEnabled.Checked)
        {
            if (_txtGateIp.Text.Trim().Length == 0)
            {
                error = "Cổng từ đang bật: cần nhập IP thiết bị.";
                return false;
            }
            if (SelectedBranchId().Trim().Length == 0)
            {
                error = "Cổng từ đang bật: cần đăng nhập rồi chọn chi nhánh.";
                return false;
            }
        }
        error = "";
        return true;
    }

    /// <summary>
    /// Only one service operation runs at a time; a second click returns immediately. The operation
    /// runs on the thread pool so the window stays responsive, and failures open a dialog. The
    /// finally block clears the busy flag before polling, so ApplyServiceState can re-enable the
    /// buttons for the new state.
    /// </summary>
    private async Task RunServiceOp(Action op, string label)
    {
        if (_serviceOpBusy)
        {
            return;
        }
        _serviceOpBusy = true;
        SetButtonsEnabled(false);
        SetStatus(label + " service…");
        try
        {
            await Task.Run(op);
            SetStatus(label + " thành công.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, label + " service thất bại:\n" + ex.Message, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus(label + " thất bại.");
        }
        finally
        {
            _serviceOpBusy = false;
            // Service state may have changed; refresh immediately.
            ResetDiagnosticsView();
            // The history view is reset because a service restart begins a new sequence of
            // records.
            await PollAsync();
        }
    }

    /// <summary>
    /// Reads the service state synchronously on the UI thread, then awaits the health check when a
    /// HealthService exists. Any exception leaves the labels at their last values.
    /// </summary>
    private async Task PollAsync()
    {
        if (_pollBusy)
        {
            return;
        }
        _pollBusy = true;
        try
        {
            ServiceState state = _service.GetState();
            ApplyServiceState(state);

            if (_health is not null)
            {
                HealthSnapshot snap = await _health.PollAsync();
                ApplyHealth(snap);
            }
        }
        catch
        {
            // Keep last-known status on transient failures.
        }
        finally
        {
            _pollBusy = false;
        }
    }

    private void ApplyServiceState(ServiceState state)
    {
        _lblServiceState.Text = "Service: " + ServiceManager.Describe(state);
        _lblServiceState.ForeColor = state switch
        {
            ServiceState.Running => Color.ForestGreen,
            ServiceState.Stopped => Color.Firebrick,
            ServiceState.NotInstalled => Color.DimGray,
            _ => Color.DarkGoldenrod,
        };

        // Button enabling follows the state. Stopped enables Start and Restart, Running enables
        // Stop and Restart, and any other installed state enables all three. Not installed
        // disables them all.
        if (!_serviceOpBusy)
        {
            bool installed = state != ServiceState.NotInstalled;
            _btnStart.Enabled = installed && state != ServiceState.Running;
            _btnStop.Enabled = installed && state != ServiceState.Stopped;
            _btnRestart.Enabled = installed;
        }
    }

    private void ApplyHealth(HealthSnapshot s)
    {
        // An offline API hides every gate detail, since no gate data is available.
        if (!s.Online)
        {
            _lblGate.Text = "Cổng từ: — (API không phản hồi)";
            return;
        }
        _lblGate.Text = !s.GateConnected
            ? "Cổng từ: ✘ chưa kết nối"
            : $"Cổng từ: ✔ kết nối{(s.GateScanning ? " • đang quét" : "")} • whitelist {s.WhitelistCount} • realtime {(s.RealtimeConnected ? "✔" : "✘")}";
    }

    // ---- Helpers -----------------------------------------------------------

    private void SetButtonsEnabled(bool enabled)
    {
        // Disables or enables only the three service buttons. The tray menu's restart item stays
        // usable, and RunServiceOp's busy flag handles it instead.
        _btnStart.Enabled = _btnStop.Enabled = _btnRestart.Enabled = enabled;
    }

    /// <summary>
    /// Minimizing hides the window and removes it from the taskbar, leaving only the tray icon.
    /// </summary>
    private void OnResize(object? sender, EventArgs e)
    {
        if (WindowState == FormWindowState.Minimized)
        {
            Hide();
            ShowInTaskbar = false;
        }
    }

    /// <summary>
    /// Restoring reverses what OnResize did: show, put back in the taskbar, set normal size and
    /// bring to front.
    /// </summary>
    private void RestoreFromTray()
    {
        Show();
        ShowInTaskbar = true;
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        // A user close, such as the title-bar button, is turned into a minimize, which OnResize
        // then hides to the tray. Other close reasons, and the tray exit item, continue to
        // shutdown.
        if (!_closingForReal && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            WindowState = FormWindowState.Minimized;
            return;
        }

        // Stops both timers, then hides and disposes the tray icon so it does not linger in the
        // notification area after the process ends.
        _pollTimer?.Stop();
        _diagTimer?.Stop();
        _tray!.Visible = false;
        _tray.Dispose();
    }

    private static TableLayoutPanel MakeStack()
    {
        TableLayoutPanel t = new() { Dock = DockStyle.Fill, ColumnCount = 1 };
        // AutoScroll lets the settings page scroll when the stacked groups are taller than the
        // window.
        t.AutoScroll = true;
        t.Padding = new Padding(6);
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        return t;
    }

    /// <summary>
    /// Appends the child in a new auto-sized row at index RowCount, then increments RowCount so the
    /// next child goes below it.
    /// </summary>
    private static void AddStack(TableLayoutPanel stack, Control child)
    {
        child.Dock = DockStyle.Top;
        child.Margin = new Padding(0, 0, 0, 8);
        int row = stack.RowCount;
        stack.Controls.Add(child, 0, row);
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowCount = row + 1;
    }

    private static TableLayoutPanel MakeFormLayout()
    {
        TableLayoutPanel t = new() { Dock = DockStyle.Fill, ColumnCount = 2, AutoSize = true, Padding = new Padding(4) };
        // A fixed 310 px label column keeps all form groups aligned, and the input column takes
        // the remaining width.
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 310F));
        t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        return t;
    }

    /// <summary>
    /// An empty label leaves column 0 blank for that row. Every input is re-anchored left and right
    /// to stretch across column 1, overriding the left-only anchor that MakeNumeric and
    /// MakeLogLevelCombo set.
    /// </summary>
    private static void AddRow(TableLayoutPanel t, string label, Control input)
    {
        int row = t.RowCount;
        if (label.Length > 0)
        {
            t.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 7, 10, 6) }, 0, row);
        }
        input.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        input.Margin = new Padding(3, 4, 6, 4);
        t.Controls.Add(input, 1, row);
        t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        t.RowCount = row + 1;
    }

    /// <summary>
    /// Creates numeric fields with whole-number ranges; the form never sets decimal places on them.
    /// </summary>
    private static NumericUpDown MakeNumeric(int min, int max) =>
        new() { Minimum = min, Maximum = max, Width = 120, Anchor = AnchorStyles.Left };

    private static ComboBox MakeLogLevelCombo()
    {
        ComboBox c = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160, Anchor = AnchorStyles.Left };
        // Items come from LogLevels, so Normalize's result always matches an item and SelectedItem
        // can be set from it.
        c.Items.AddRange(LogLevels);
        return c;
    }

    /// <summary>
    /// Every button is at least 30 px tall and at least minWidth wide. The click handler awaits the
    /// supplied task, so several of these actions can run at once unless their own flags block it.
    /// </summary>
    private Button MakeButton(string text, Func<Task> onClick, int minWidth = 0)
    {
        Button b = new()
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(minWidth, 30),
            Margin = new Padding(4),
            Padding = new Padding(10, 5, 10, 5),
        };
        b.Click += async (_, _) => await onClick();
        return b;
    }

    private void UpdateGateEnabledState()
    {
        bool enabled = _chkGateEnabled.Checked;
        // Only the controls listed here follow the gate checkbox. Server, logging, antenna and
        // history widgets, the whitelist-reload button and the checkbox itself stay enabled.
        foreach (Control c in new Control[]
        {
            _txtGateIp, _numGatePort, _txtGateComAddr, _numGatePower,
            _txtGateApiBaseUrl, _txtGateRealtimeUrl,
            _txtGateEmail, _txtGatePassword, _chkShowPassword, _btnGateLogin, _lblLoginStatus, _cboBranch,
            _numDedupeSeconds,
            _chkRealtimeEnabled, _chkRequireIr,
            _numCorrWindowMs, _numCorrCooldownMs, _numCorrDedupTtlMs, _numTagFilterSeconds,
            _numAlarmOnTime, _numAlarmOffTime, _numAlarmCount, _numAlarmVolume,
            _numAlarmRelay1, _numAlarmRelay2, _btnTestAlarm,
        })
        {
            c.Enabled = enabled;
        }
    }

    private void SetStatus(string text) => _lblStatusBar.Text = text;
    /// <summary>
    /// Clamps to the control's own bounds: a stored -5 for a 0–30 field becomes 0, and 70000 for a
    /// port field becomes 65535.
    /// </summary>
    private static decimal Clamp(int value, NumericUpDown ctrl) =>
        value < ctrl.Minimum ? ctrl.Minimum : (value > ctrl.Maximum ? ctrl.Maximum : value);

    /// <summary>
    /// Matches case-insensitively against LogLevels, so "warning" becomes "Warning". Anything not
    /// in the list becomes "Information".
    /// </summary>
    private static string Normalize(string level) =>
        LogLevels.FirstOrDefault(l => l.Equals(level, StringComparison.OrdinalIgnoreCase)) ?? "Information";
}
