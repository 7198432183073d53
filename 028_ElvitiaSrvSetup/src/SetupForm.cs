/*
 * Collects an install request for the control plane, a srvd role and the CLI in a WinForms window,
 * then runs install or uninstall from it. Every role or control-checkbox change goes through
 * RefreshFields, which enables only the inputs that choice uses and prefills tokens through
 * InstallRunner. Install reads the fields into a SetupRequest, fills its secrets, and validates it
 * with SetupPlan. When a service is needed and the process is not elevated, it saves the request,
 * relaunches with --apply and closes. The elevated copy receives that request in its constructor,
 * applies it, and installs once the window is shown.
 */
using System.Diagnostics;
namespace Elvitia.Srv.Setup;

internal sealed class SetupForm : Form
{
    private readonly RadioButton _lead, _node, _solo, _none;
    private readonly CheckBox _control, _cli, _start;
    private readonly TextBox _controlListen, _controlState, _installDir, _state, _controlPlane, _controlToken, _leadUrl, _joinToken, _advertise, _name;
    /// <summary>
    /// True only while ApplyRequest sets the checkboxes. The node radio handler reads it and leaves
    /// the request's values alone.
    /// </summary>
    private bool _applying;
    private readonly TextBox _log;
    private readonly Button _install, _uninstall;
    private readonly Label _hint, _status;
    /// <summary>
    /// Set when a pending request was applied. The Shown handler clears it before awaiting install,
    /// so install starts at most once per window.
    /// </summary>
    private bool _runInstallOnShown;

    /// <summary>
    /// A child launched elevated for this work: apply the saved request and run install once
    /// the form is shown, then stay open to show the result.
    /// </summary>
    public SetupForm(SetupRequest? pendingInstall = null)
    {
        // All four radio buttons go into the same panel, so WinForms keeps exactly one of them
        // checked. The checkboxes in that panel are not part of that group.
        _lead = NewRole(SetupRole.Lead); _node = NewRole(SetupRole.Node); _solo = NewRole(SetupRole.Solo); _none = NewRole(SetupRole.None);
        _control = new CheckBox { Text = "Install the control plane (admin site) — required before a lead", AutoSize = true, Checked = true };
        _cli = new CheckBox { Text = "Also install the srv CLI on this box (optional; usually an admin laptop)", AutoSize = true, Checked = false };
        _start = new CheckBox { Text = "Start services when install finishes", AutoSize = true, Checked = true };
        _controlListen = new TextBox { Dock = DockStyle.Fill, Text = "http://0.0.0.0:7001" };
        _controlState = new TextBox { Dock = DockStyle.Fill };
        _installDir = new TextBox { Dock = DockStyle.Fill };
        _state = new TextBox { Dock = DockStyle.Fill };
        _controlPlane = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "https://control.example:7001" };
        // The control token box is never added to the layout. It only carries the value between a
        // request, the secret fill and the next read.
        _controlToken = new TextBox();
        _leadUrl = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "http://10.0.0.5:7443" };
        _joinToken = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "the lead's join-token (from its state directory)" };
        _advertise = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "optional, if the lead cannot reach this host:7480" };
        _name = new TextBox { Dock = DockStyle.Fill, PlaceholderText = "optional node name (defaults to this machine)" };
        _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Font = new Font("Consolas", 9f) };

        _install = new Button { Text = "Install", AutoSize = true };
        _uninstall = new Button { Text = "Uninstall", AutoSize = true };
        _hint = new Label { AutoSize = true, ForeColor = Color.FromArgb(70, 70, 70) };
        _status = new Label { AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), Padding = new Padding(0, 4, 0, 8), MaximumSize = new Size(680, 0) };

        Text = "Install ElvitiaSrv"; Width = 720; Height = 752; MinimumSize = new Size(640, 560);
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Segoe UI", 9.75f);

        _lead.Checked = true; // the control plane is installed first; a lead is the default second step
        // These defaults stay in place when an applied request leaves the matching directory
        // blank.
        _installDir.Text = SetupRequest.DefaultInstallDirectory();
        _state.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "elvitia-srv");
        _controlState.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "elvitia-srv-control");

        var roles = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Dock = DockStyle.Top };
        roles.Controls.AddRange(new Control[] { _control, _lead, _node, _solo, _none, _cli, _start });

        var grid = new TableLayoutPanel { ColumnCount = 2, RowCount = 9, Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 8, 0, 8) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        AddRow(grid, 0, "Install directory", _installDir);
        AddRow(grid, 1, "Lead/node state", _state);
        AddRow(grid, 2, "Control listen URL", _controlListen);
        AddRow(grid, 3, "Control state", _controlState);
        AddRow(grid, 4, "Control plane URL", _controlPlane);
        AddRow(grid, 5, "Lead address", _leadUrl);
        AddRow(grid, 6, "Join token", _joinToken);
        AddRow(grid, 7, "Advertise", _advertise);
        AddRow(grid, 8, "Node name", _name);

        var note = new Label { Text = "Install the control plane first, then a lead or node. After Control starts, open the admin URL and create your account.", AutoSize = true, MaximumSize = new Size(680, 0), Padding = new Padding(0, 0, 0, 8) };

        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 4, 0, 8) };
        // Both buttons are disabled while an install runs. InstallAsync catches its own
        // exceptions, so none escape this async handler.
        _install.Click += async (_, _) => await InstallAsync();
        _uninstall.Click += (_, _) => Uninstall();
        buttons.Controls.Add(_install);
        buttons.Controls.Add(_uninstall);
        buttons.Controls.Add(_hint);

        // The first five rows size to their content, and the log row takes whatever height is
        // left.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6, ColumnCount = 1, Padding = new Padding(16) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.Controls.Add(note, 0, 0);
        layout.Controls.Add(roles, 0, 1);
        layout.Controls.Add(grid, 0, 2);
        layout.Controls.Add(buttons, 0, 3);
        layout.Controls.Add(_status, 0, 4);
        layout.Controls.Add(_log, 0, 5);
        Controls.Add(layout);

        _control.CheckedChanged += (_, _) => RefreshFields();
        _node.CheckedChanged += (_, _) =>
        {
            // Selecting a node turns off the control plane option, because a node joins an
            // existing cluster, and empties the join token a lead choice filled, so the lead's is
            // pasted. While a saved request is being applied this is skipped, so the request's own
            // choice is kept.
            if (!_applying && _node.Checked) { _control.Checked = false; _joinToken.Text = ""; }
            RefreshFields();
        };
        // Lead, Solo, None and the control checkbox only recompute field states. This first call
        // sets them, and prefills tokens, before any saved request is applied.
        foreach (var r in new[] { _lead, _solo, _none }) r.CheckedChanged += (_, _) => RefreshFields();
        RefreshFields();

        // Install waits for Shown, so the window is already on screen while it runs and status
        // changes are visible.
        if (pendingInstall is not null)
        {
            ApplyRequest(pendingInstall);
            _runInstallOnShown = true;
        }

        Shown += async (_, _) =>
        {
            // LogPayload replaces the log text, so its payload list comes before the "Install
            // clicked." line that InstallAsync appends.
            LogPayload();
            if (!_runInstallOnShown) return;
            _runInstallOnShown = false;
            await InstallAsync();
        };
    }

    /// <summary>
    /// Lists the path PayloadLocator finds for each of the four binaries, or a placeholder when it
    /// returns null.
    /// </summary>
    private void LogPayload()
    {
        var srvd = PayloadLocator.FindSrvd();
        var cli = PayloadLocator.FindSrv();
        var control = PayloadLocator.FindControl();
        var dmail = PayloadLocator.FindDmail();
        _log.Text =
            $"control: {control ?? "(not in this package)"}{Environment.NewLine}" +
            $"srvd: {srvd ?? "(not in this package)"}{Environment.NewLine}" +
            $"srv:  {cli ?? "(not in this package)"}{Environment.NewLine}" +
            $"dmail: {dmail ?? "(not in this package)"}{Environment.NewLine}";
    }

    /// <summary>
    /// Example: Lead with control unchecked enables the control plane URL, because that lead must
    /// point at an existing control plane. Node enables the lead address, join token and advertise
    /// fields. None with control unchecked disables every text field and the start option, leaving
    /// only the CLI choice.
    /// </summary>
    private void RefreshFields()
    {
        var role = SelectedRole();
        var needsLead = role is SetupRole.Lead or SetupRole.Solo;
        var isNode = role == SetupRole.Node;
        var anyService = role != SetupRole.None || _control.Checked;
        var anyControl = _control.Checked;
        _controlListen.Enabled = anyControl;
        _controlState.Enabled = anyControl;
        _controlPlane.Enabled = needsLead && !anyControl;
        _leadUrl.Enabled = isNode;
        _joinToken.Enabled = isNode;
        _advertise.Enabled = isNode;
        _name.Enabled = anyService;
        _installDir.Enabled = anyService;
        _state.Enabled = anyService;
        _start.Enabled = anyService;

        // Runs on every refresh but fills only empty boxes, so a token the user pasted is never
        // overwritten.
        PrefillSecrets();

        // The node hint takes priority over the elevation notice.
        if (isNode)
            _hint.Text = "Lead address is the lead's private :7443 URL. After install you will sign in to add this machine.";
        else if (!InstallRunner.IsElevated())
            _hint.Text = "Install and uninstall will ask for administrator permission.";
        else
            _hint.Text = string.Empty;
    }

    /// <summary>
    /// Lead is the fallback when none of the other three is checked, matching ApplyRequest's
    /// default branch.
    /// </summary>
    private SetupRole SelectedRole()
    {
        if (_node.Checked) return SetupRole.Node;
        if (_solo.Checked) return SetupRole.Solo;
        if (_none.Checked) return SetupRole.None;
        return SetupRole.Lead;
    }

    /// <summary>
    /// Directory fields and the listen URL are trimmed, while the URLs, tokens and name are passed
    /// as typed. Example: an install directory of D:\srv gives D:\srv\control as the control
    /// install directory.
    /// </summary>
    private SetupRequest ReadRequest() => new()
    {
        Role = SelectedRole(),
        InstallCli = _cli.Checked,
        InstallControl = _control.Checked,
        StartService = _start.Checked,
        InstallDirectory = _installDir.Text.Trim(),
        StateDirectory = _state.Text.Trim(),
        ControlListenUrl = _controlListen.Text.Trim(),
        ControlStateDirectory = _controlState.Text.Trim(),
        ControlInstallDirectory = Path.Combine(_installDir.Text.Trim(), "control"),
        ControlPlane = _controlPlane.Text,
        ControlToken = _controlToken.Text,
        LeadEndpoint = _leadUrl.Text,
        JoinToken = _joinToken.Text,
        Advertise = _advertise.Text,
        Name = _name.Text
    };

    /// <summary>
    /// The role is set before InstallControl. With _applying on, choosing Node does not untick
    /// control, and the request's own control value is applied after it. The checkbox changes
    /// already trigger refreshes, but the text fields are overwritten afterwards, null becoming
    /// empty. The final RefreshFields then prefills any token the request left blank.
    /// </summary>
    private void ApplyRequest(SetupRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        _applying = true;
        _cli.Checked = request.InstallCli;
        _start.Checked = request.StartService;
        switch (request.Role)
        {
            case SetupRole.Node: _node.Checked = true; break;
            case SetupRole.Solo: _solo.Checked = true; break;
            case SetupRole.None: _none.Checked = true; break;
            default: _lead.Checked = true; break;
        }
        _control.Checked = request.InstallControl;
        _applying = false;
        if (!string.IsNullOrWhiteSpace(request.InstallDirectory)) _installDir.Text = request.InstallDirectory;
        if (!string.IsNullOrWhiteSpace(request.StateDirectory)) _state.Text = request.StateDirectory;
        if (!string.IsNullOrWhiteSpace(request.ControlListenUrl)) _controlListen.Text = request.ControlListenUrl;
        if (!string.IsNullOrWhiteSpace(request.ControlStateDirectory)) _controlState.Text = request.ControlStateDirectory;
        _controlPlane.Text = request.ControlPlane ?? "";
        _controlToken.Text = request.ControlToken ?? "";
        _leadUrl.Text = request.LeadEndpoint ?? "";
        _joinToken.Text = request.JoinToken ?? "";
        _advertise.Text = request.Advertise ?? "";
        _name.Text = request.Name ?? "";
        RefreshFields();
    }

    /// <summary>
    /// Builds a throwaway request from the current fields and lets InstallRunner fill its tokens.
    /// Only tokens that come back non-blank are copied, and only into empty boxes.
    /// </summary>
    private void PrefillSecrets()
    {
        var probe = ReadRequest();
        InstallRunner.TryFillInternalSecrets(probe);
        if (string.IsNullOrWhiteSpace(_joinToken.Text) && !string.IsNullOrWhiteSpace(probe.JoinToken))
            _joinToken.Text = probe.JoinToken;
        if (string.IsNullOrWhiteSpace(_controlToken.Text) && !string.IsNullOrWhiteSpace(probe.ControlToken))
            _controlToken.Text = probe.ControlToken;
    }

    /// <summary>
    /// Replaces the whole log with the message, shows it in red, and blocks on a warning dialog.
    /// </summary>
    private void ShowProblem(string problem, string caption)
    {
        _log.Text = problem;
        _status.ForeColor = Color.FromArgb(160, 20, 20);
        _status.Text = problem;
        MessageBox.Show(this, problem, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private async Task InstallAsync()
    {
        _status.ForeColor = Color.FromArgb(30, 80, 160);
        _status.Text = "Install clicked…";
        _log.AppendText(Environment.NewLine + "Install clicked." + Environment.NewLine);
        try
        {
            // The tokens are filled on the request itself, which install and the saved file both
            // use. They are also mirrored into the boxes.
            var request = ReadRequest();
            InstallRunner.TryFillInternalSecrets(request);
            if (string.IsNullOrWhiteSpace(_joinToken.Text) && !string.IsNullOrWhiteSpace(request.JoinToken))
                _joinToken.Text = request.JoinToken;
            if (string.IsNullOrWhiteSpace(_controlToken.Text) && !string.IsNullOrWhiteSpace(request.ControlToken))
                _controlToken.Text = request.ControlToken;

            // Validate returns null when the request can go ahead, or otherwise a message to show.
            var problem = SetupPlan.Validate(request);
            if (problem is not null)
            {
                ShowProblem(problem, "Cannot install");
                return;
            }

            // A CLI-only request (role None, no control plane) needs no service, so it runs here
            // without elevation.
            var needsService = request.Role != SetupRole.None || request.InstallControl;
            if (needsService && !InstallRunner.IsElevated())
            {
                _status.Text = "Waiting for administrator permission…";
                _log.AppendText("Approve the Windows permission prompt. Install continues in a new window." + Environment.NewLine);
                // The saved file path is the only thing passed to the elevated copy. This window
                // closes without waiting, and the new window shows the result.
                var path = SetupRequestStore.Write(request);
                Elevation.RelaunchElevated(["--apply", path]);
                Close();
                return;
            }

            _status.Text = "Installing…";
            // The finally block re-enables both buttons on every exit path, including the early
            // returns above.
            _install.Enabled = _uninstall.Enabled = false;
            // InstallRunner.Run runs on the thread pool so the window stays responsive. Its log
            // then replaces the log box.
            var result = await Task.Run(() => InstallRunner.Run(request));
            _log.Text = result.Log;
            ShowOutcome(result, request);

            if (result.Succeeded && request.InstallControl)
            {
                _log.AppendText(Environment.NewLine + Environment.NewLine
                    + $"Open {BrowseableAdminUrl(request.ControlListenUrl)} and sign in with Fenvinor.");
            }
            // Waits on the thread pool for up to 45 seconds for a notice in the state directory. A
            // null result is handled by OpenAdminToAddThisNode.
            if (result.Succeeded && request.Role == SetupRole.Node)
            {
                _status.Text = "Waiting for this node to announce itself…";
                var notice = await Task.Run(() =>
                    InstallRunner.WaitForEnrollmentNotice(request.StateDirectory, TimeSpan.FromSeconds(45)));
                OpenAdminToAddThisNode(notice);
            }
        }
        catch (Exception ex)
        {
            // Any exception lands here, including the one Process.Start throws when the user
            // declines the administrator prompt during relaunch.
            ShowProblem($"Install failed: {ex.Message}", "Cannot install");
        }
        finally
        {
            _install.Enabled = _uninstall.Enabled = true;
        }
    }

    /// <summary>
    /// Asks for confirmation first. Without elevation it relaunches with --uninstall and closes; if
    /// that relaunch fails, the window stays open with the error. When elevated, ServiceTeardown
    /// runs on the UI thread, so the window does not repaint until it returns.
    /// </summary>
    private void Uninstall()
    {
        var confirm = MessageBox.Show(
            this,
            "Remove the Windows services, Program Files copy, Start Menu shortcuts, and the Velopack installer so a later Setup is a new install. " +
            "Site data under ProgramData is left in place.",
            "Uninstall ElvitiaSrv",
            MessageBoxButtons.OKCancel,
            MessageBoxIcon.Warning);
        if (confirm != DialogResult.OK) return;

        if (!InstallRunner.IsElevated())
        {
            _log.Text = "Re-launching elevated so the Windows services can be removed…";
            try { Elevation.RelaunchElevated(["--uninstall"]); Close(); }
            catch (Exception ex) { _log.Text = $"Could not elevate: {ex.Message}"; }
            return;
        }

        _install.Enabled = _uninstall.Enabled = false;
        try
        {
            var result = ServiceTeardown.Run();
            _log.Text = result.Log;
            // On success the form closes after the dialog. On failure it stays open with the log.
            if (result.Succeeded)
            {
                _status.ForeColor = Color.FromArgb(0, 110, 50);
                _status.Text = "Uninstall succeeded.";
                MessageBox.Show(
                    this,
                    "ElvitiaSrv is uninstalled. The next Setup.exe will be a new install, not an update.",
                    "Uninstall succeeded",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                Close();
            }
            else
            {
                _status.ForeColor = Color.FromArgb(160, 20, 20);
                _status.Text = "Uninstall finished with errors. See the log below.";
                MessageBox.Show(this, result.Log, "Uninstall incomplete", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        finally
        {
            _install.Enabled = _uninstall.Enabled = true;
        }
    }

    /// <summary>
    /// On success, builds the dialog line by line from what was requested and queries each
    /// installed service's current state. Example: Node, no control, no CLI gives "Install
    /// succeeded.", the srvd state line, and the sign-in line. On failure it shows the log, or a
    /// pointer to the window when the log is blank.
    /// </summary>
    private void ShowOutcome(InstallResult result, SetupRequest request)
    {
        if (result.Succeeded)
        {
            _status.ForeColor = Color.FromArgb(0, 110, 50);
            _status.Text = "Install succeeded.";
            var lines = new List<string> { "Install succeeded." };
            if (request.InstallControl)
            {
                lines.Add($"Control plane (srvd-control): {InstallRunner.ServiceState("srvd-control")}");
                lines.Add($"Open {BrowseableAdminUrl(request.ControlListenUrl)} and sign in with Fenvinor.");
            }
            if (request.Role != SetupRole.None)
                lines.Add($"srvd ({request.Role}): {InstallRunner.ServiceState("srvd")}");
            if (request.Role == SetupRole.Node)
                lines.Add("Sign in on the admin site to add this machine.");
            if (request.InstallCli) lines.Add("CLI installed on your user PATH.");
            MessageBox.Show(this, string.Join(Environment.NewLine, lines), "Install succeeded",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        else
        {
            _status.ForeColor = Color.FromArgb(160, 20, 20);
            _status.Text = "Install failed. See the log below.";
            MessageBox.Show(this, "Install failed." + Environment.NewLine + Environment.NewLine +
                (string.IsNullOrWhiteSpace(result.Log) ? "See the log in the installer window." : result.Log),
                "Install failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void OpenAdminToAddThisNode(InstallRunner.EnrollmentNotice? notice)
    {
        // Without a notice or admin URL, only a generic sign-in instruction is logged.
        if (notice is null || string.IsNullOrWhiteSpace(notice.AdminUrl))
        {
            _log.AppendText(Environment.NewLine + Environment.NewLine
                + "The worker is installed. Open the admin site and sign in to add this machine.");
            return;
        }
        try
        {
            // With shell execute, the URL opens in the default browser. If that throws, the URL is
            // still logged so it can be opened by hand.
            Process.Start(new ProcessStartInfo { FileName = notice.AdminUrl, UseShellExecute = true });
            _log.AppendText(Environment.NewLine + Environment.NewLine
                + $"Opened {notice.AdminUrl} — sign in to add this machine.");
        }
        catch (Exception ex)
        {
            _log.AppendText(Environment.NewLine + Environment.NewLine
                + $"Open {notice.AdminUrl} and sign in to add this machine. ({ex.Message})");
        }
    }

    /// <summary>
    /// The listen URL binds every interface, so the admin is reachable from any address that
    /// reaches this host. The browser wants a concrete host.
    /// </summary>
    private static string BrowseableAdminUrl(string listenUrl)
    {
        if (!Uri.TryCreate(listenUrl.Trim(), UriKind.Absolute, out var uri)) return "http://127.0.0.1:7001";

        var host = uri.Host;
        if (host is "0.0.0.0" or "+" or "*") host = "127.0.0.1";
        return new UriBuilder(uri) { Host = host }.Uri.ToString().TrimEnd('/');
    }

    private static RadioButton NewRole(SetupRole role) =>
        new() { Text = SetupPlan.RoleLabel(role), AutoSize = true, Tag = role, Margin = new Padding(0, 2, 0, 2) };

    /// <summary>
    /// Each call fills both columns of one row at a fixed 32-pixel height. The nine calls use rows
    /// 0 to 8, which matches RowCount.
    /// </summary>
    private static void AddRow(TableLayoutPanel grid, int row, string label, Control field)
    {
        grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
        grid.Controls.Add(field, 1, row);
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
    }
}
