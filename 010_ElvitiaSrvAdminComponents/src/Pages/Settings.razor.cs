/*
 * Renders and drives the admin page for cluster-wide settings and per-host addresses, loading a
 * ClusterSetup from the injected gateway and saving it back. OnInitializedAsync calls Apply to
 * copy the fetched setup into private fields. BuildRenderTree and RenderBody draw form inputs from
 * those fields, and the inputs write edits back into them, with host rows replaced through Patch.
 * SaveAsync builds a new ClusterSetup from the fields, sends it, and runs Apply on the response.
 * RotateTokenAsync replaces only the join token. A shared _busy flag disables both buttons while
 * either request is in flight.
 */
using System.Globalization;
using Elvitia.Srv.Abstractions.Api;
using Elvitia.Srv.Abstractions.Config;
using Elvitia.Srv.Abstractions.Control;
using Elvitia.Srv.Admin.Components.Services;
using Elvitia.Srv.Admin.Components.Shared;
using Elvitia.Srv.Sdk;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elvitia.Srv.Admin.Components.Pages;

/// <summary>
/// Cluster knobs and the addresses each box should use. Saving writes them to the control plane; the lead
/// and workers pick them up on their next config poll, so nobody edits service files on the machines.
/// What used to live only on the Windows service's command line — <c>--lead</c>, <c>--control-plane</c>,
/// <c>--advertise</c>, <c>--name</c> — lives here.
/// </summary>
[Route("/settings")]
public class Settings : ComponentBase
{
    /// <summary>
    /// Set by dependency injection before OnInitializedAsync runs; the null-forgiving initializer
    /// only silences the nullable warning.
    /// </summary>
    [Inject]
    private IAdminGateway Gateway { get; set; } = null!;

    /// <summary>
    /// Starts true so the first render, which happens before the initial fetch completes, shows
    /// PageState's loading state.
    /// </summary>
    private bool _loading = true;
    private bool _busy;
    private bool _saved;
    /// <summary>
    /// Failures from Save or Rotate show in the red banner above the form, while initial-load
    /// failures go to _loadError and are handed to PageState instead.
    /// </summary>
    private string? _error;
    private string? _loadError;
    /// <summary>
    /// Editable copy of the hosts; entries are immutable records that Patch replaces whole.
    /// </summary>
    private List<HostSetup> _hosts = [];
    /// <summary>
    /// These values only show until Apply overwrites them from the server's snapshot.
    /// </summary>
    private int _heartbeatSeconds = 2;
    private int _misses = 3;
    private int _pollSeconds = 10;
    private bool _retry = true;
    private double _ewma = 0.2;
    private string _controlPlaneUrl = "";
    private string? _joinToken;
    /// <summary>
    /// Membership diagnostics from the last fetch; null hides the Membership section entirely.
    /// </summary>
    private ClusterDebug? _debug;

    /// <summary>
    /// Builds the page by hand with RenderTreeBuilder; each sequence number is a fixed constant per
    /// call site, which the renderer uses to match frames between renders, so new calls need fresh
    /// numbers that keep increasing in source order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Settings — Srv")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.AddMarkupContent(4, "<h1>Settings</h1>\n");
        builder.AddMarkupContent(5,
            "<p class=\"srv-sub\">\n    Cluster knobs and the addresses each box should use. Saving writes them to the\n"
            + "    control plane; the lead and workers pick them up on the next config poll and\n"
            + "    restart themselves. You should not need to edit service files on the machines.\n</p>");

        // Set by SaveAsync or RotateTokenAsync when the gateway throws one of the two caught
        // exception types.
        if (_error != null)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "srv-error");
            builder.AddContent(8, _error);
            builder.CloseElement();
        }

        // RotateTokenAsync also sets _saved, so this same notice appears after a successful token
        // rotation.
        if (_saved)
        {
            builder.AddMarkupContent(9,
                "<div class=\"srv-notice\">Saved. The lead applies this on its next poll; a worker already joining will be admitted as soon as the lead sees the approval.</div>");
        }

        // The form body is passed as ChildContent so PageState gets the loading flag and load
        // error alongside it.
        builder.OpenComponent<PageState>(10);
        builder.AddComponentParameter(11, "Loading", _loading);
        builder.AddComponentParameter(12, "Error", _loadError);
        builder.AddAttribute(13, "ChildContent", (RenderFragment)RenderBody);
        builder.CloseComponent();
    }

    private void RenderBody(RenderTreeBuilder builder)
    {
        if (_debug != null)
        {
            builder.AddMarkupContent(14, "<h2>Membership</h2>\n        ");
            builder.OpenElement(15, "p");
            builder.AddAttribute(16, "class", "srv-sub");
            builder.AddMarkupContent(17, "\n            Config v");
            builder.AddContent(18, _debug.ConfigVersion);
            builder.AddMarkupContent(19, ".\n");
            var report = _debug.LastLeadReport;
            // A null report means the control plane holds no roster from the lead, which gets its
            // own explanatory sentence instead of a count.
            if (report == null)
            {
                builder.AddMarkupContent(20,
                    "The lead has not reported a roster yet — it is not talking to this control plane, or it was started before this build.");
            }
            else
            {
                builder.AddContent(21, "Last lead report ");
                // Format.Ago turns the report's UTC timestamp into relative text.
                builder.AddContent(22, Format.Ago(report.ReportedUtc));
                builder.AddContent(23, ": ");
                builder.AddContent(24, report.Count);
                builder.AddContent(25, " worker(s)");
                // The names are added in parentheses only when present; for example, Names
                // ["w1","w2"] adds " (w1, w2)", and an empty list adds nothing.
                builder.AddContent(26, report.Names.Count > 0 ? " (" + string.Join(", ", report.Names) + ")" : "");
                builder.AddContent(27, ".");
            }
            builder.CloseElement();

            builder.AddMarkupContent(28, "\n        ");
            builder.OpenElement(29, "p");
            builder.AddAttribute(30, "class", "hint");
            builder.AddMarkupContent(31, "\n            Approved enrollments: ");
            // An empty list shows the word "none" rather than a blank.
            builder.AddContent(32, _debug.ApprovedEnrollmentIds.Count == 0
                ? "none"
                : string.Join(", ", _debug.ApprovedEnrollmentIds));
            builder.AddMarkupContent(33, ".\n            Live roster: ");
            builder.AddContent(34, _debug.Nodes.Count == 0
                ? "empty"
                : string.Join(", ", _debug.Nodes.Select(n => n.Name)));
            builder.AddMarkupContent(35, ".\n        ");
            builder.CloseElement();
        }

        builder.AddMarkupContent(36, "<h2>Cluster</h2>\n    ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "srv-field");
        builder.AddMarkupContent(39, "<label for=\"hb\">Heartbeat interval (seconds)</label>\n        ");
        builder.OpenElement(40, "input");
        builder.AddAttribute(41, "id", "hb");
        builder.AddAttribute(42, "type", "number");
        builder.AddAttribute(43, "min", "1");
        // Invariant culture keeps the number's text form independent of the server's culture, and
        // the binder below parses with the same culture.
        builder.AddAttribute(44, "value", BindConverter.FormatValue(_heartbeatSeconds, CultureInfo.InvariantCulture));
        // CreateBinder parses the posted text back into an int and assigns the field; text that
        // fails to parse is not assigned, so the field keeps its previous value.
        builder.AddAttribute(45, "onchange", EventCallback.Factory.CreateBinder(
            this, (int value) => _heartbeatSeconds = value, _heartbeatSeconds, CultureInfo.InvariantCulture));
        // Marks "value" as the attribute the binder updates, so the renderer keeps the browser's
        // input and the field in step.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(46, "\n        ");
        builder.AddMarkupContent(47, "<div class=\"hint\">How often a worker checks in with the lead.</div>");
        builder.CloseElement();

        builder.AddMarkupContent(48, "\n    ");
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "srv-field");
        builder.AddMarkupContent(51, "<label for=\"miss\">Misses before unhealthy</label>\n        ");
        builder.OpenElement(52, "input");
        builder.AddAttribute(53, "id", "miss");
        builder.AddAttribute(54, "type", "number");
        // The min attribute only constrains the browser's spinner; SaveAsync sends whatever value
        // the binder stored.
        builder.AddAttribute(55, "min", "1");
        builder.AddAttribute(56, "value", BindConverter.FormatValue(_misses, CultureInfo.InvariantCulture));
        builder.AddAttribute(57, "onchange", EventCallback.Factory.CreateBinder(
            this, (int value) => _misses = value, _misses, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(58, "\n    ");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "srv-field");
        builder.AddMarkupContent(61, "<label for=\"poll\">Config poll interval (seconds)</label>\n        ");
        builder.OpenElement(62, "input");
        builder.AddAttribute(63, "id", "poll");
        builder.AddAttribute(64, "type", "number");
        builder.AddAttribute(65, "min", "1");
        builder.AddAttribute(66, "value", BindConverter.FormatValue(_pollSeconds, CultureInfo.InvariantCulture));
        builder.AddAttribute(67, "onchange", EventCallback.Factory.CreateBinder(
            this, (int value) => _pollSeconds = value, _pollSeconds, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n        ");
        builder.AddMarkupContent(69, "<div class=\"hint\">How often the lead pulls a fresh snapshot from this control plane.</div>");
        builder.CloseElement();

        builder.AddMarkupContent(70, "\n    ");
        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "srv-field");
        builder.OpenElement(73, "label");
        builder.OpenElement(74, "input");
        builder.AddAttribute(75, "type", "checkbox");
        builder.AddAttribute(76, "style", "width:auto;margin-right:0.4rem");
        // A checkbox binds through "checked" rather than "value", matching the
        // SetUpdatesAttributeName call below.
        builder.AddAttribute(77, "checked", BindConverter.FormatValue(_retry));
        builder.AddAttribute(78, "onchange", EventCallback.Factory.CreateBinder(
            this, (bool value) => _retry = value, _retry));
        builder.SetUpdatesAttributeName("checked");
        builder.CloseElement();
        builder.AddMarkupContent(79, "\n            Retry an idempotent request on a different node when one fails\n        ");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(80, "\n    ");
        builder.OpenElement(81, "div");
        builder.AddAttribute(82, "class", "srv-field");
        builder.AddMarkupContent(83, "<label for=\"ewma\">Load EWMA alpha (0–1)</label>\n        ");
        builder.OpenElement(84, "input");
        builder.AddAttribute(85, "id", "ewma");
        builder.AddAttribute(86, "type", "number");
        builder.AddAttribute(87, "step", "0.05");
        builder.AddAttribute(88, "min", "0.05");
        builder.AddAttribute(89, "max", "1");
        // Invariant culture matters most here: the alpha is a fraction, and a culture that writes
        // decimals with a comma would otherwise render or parse "0.2" differently.
        builder.AddAttribute(90, "value", BindConverter.FormatValue(_ewma, CultureInfo.InvariantCulture));
        builder.AddAttribute(91, "onchange", EventCallback.Factory.CreateBinder(
            this, (double value) => _ewma = value, _ewma, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(92, "\n    ");
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "srv-field");
        builder.AddMarkupContent(95, "<label for=\"cpurl\">Control plane URL for hosted apps</label>\n        ");
        builder.OpenElement(96, "input");
        builder.AddAttribute(97, "id", "cpurl");
        builder.AddAttribute(98, "type", "text");
        builder.AddAttribute(99, "placeholder", "http://203.0.113.10:7001");
        // Bound as raw text; trimming and trailing-slash removal happen only in SaveAsync.
        builder.AddAttribute(100, "value", BindConverter.FormatValue(_controlPlaneUrl));
        builder.AddAttribute(101, "onchange", EventCallback.Factory.CreateBinder(
            this, (string value) => _controlPlaneUrl = value, _controlPlaneUrl));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(102, "\n        ");
        builder.AddMarkupContent(103,
            "<div class=\"hint\">\n            Injected into managed apps as <span class=\"mono\">ELVITIA_SRV_URL</span>.\n"
            + "            Must be reachable from worker boxes — not <span class=\"mono\">127.0.0.1</span>\n"
            + "            unless the app runs on the same machine as control.\n        </div>");
        builder.CloseElement();

        builder.AddMarkupContent(104, "\n\n    ");
        builder.AddMarkupContent(105, "<h2>Join token</h2>\n    ");
        builder.AddMarkupContent(106,
            "<p class=\"srv-sub\">A scripted join may still present this. Humans add a worker from the enroll page instead.</p>\n    ");
        builder.OpenElement(107, "div");
        builder.AddAttribute(108, "class", "srv-secret");
        // A null token is shown as "(not set)" rather than an empty box.
        builder.AddContent(109, _joinToken ?? "(not set)");
        builder.CloseElement();
        builder.AddMarkupContent(110, "\n    ");
        builder.OpenElement(111, "div");
        builder.AddAttribute(112, "class", "srv-actions");
        builder.AddAttribute(113, "style", "margin-bottom:1.5rem");
        builder.OpenElement(114, "button");
        builder.AddAttribute(115, "type", "button");
        builder.AddAttribute(116, "class", "srv-btn");
        // Both buttons share _busy, so a rotate and a save can't be started together from this
        // page.
        builder.AddAttribute(117, "disabled", _busy);
        builder.AddAttribute(118, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RotateTokenAsync));
        builder.AddContent(119, "Rotate join token");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(120, "\n\n    ");
        builder.AddMarkupContent(121, "<h2>Lead and workers</h2>\n    ");
        builder.AddMarkupContent(122,
            "<p class=\"srv-sub\">\n        These are the values that used to live only on the Windows service command line\n"
            + "        (<code>--lead</code>, <code>--control-plane</code>, <code>--advertise</code>, <code>--name</code>).\n    </p>");

        // One card per host; the sequence numbers inside repeat on each pass, which the renderer
        // accepts for loops.
        foreach (var host in _hosts)
        {
            // Captured into a local so every change handler in this card targets the host by Id
            // through Patch, not by its list position.
            var id = host.Id;
            builder.OpenElement(123, "div");
            builder.AddAttribute(124, "class", "srv-card");
            builder.AddAttribute(125, "style", "margin-bottom:1rem;padding:1rem;max-width:40rem");

            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "label");
            builder.AddContent(128, host.Role);
            builder.AddMarkupContent(129, " — ");
            builder.OpenElement(130, "span");
            builder.AddAttribute(131, "class", "mono");
            builder.AddContent(132, id);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(133, "\n            ");
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "srv-field");
            builder.AddMarkupContent(136, "<label>Name</label>\n                ");
            builder.OpenElement(137, "input");
            builder.AddAttribute(138, "type", "text");
            // Host fields use a plain value attribute and ChangeEventArgs rather than a binder,
            // because each edit has to replace an immutable record with a `with` copy.
            builder.AddAttribute(139, "value", host.Name);
            // Text turns a cleared field into an empty string, so Name is never set to null here.
            builder.AddAttribute(140, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                this, (ChangeEventArgs e) => Patch(id, h => h with { Name = Text(e.Value) })));
            builder.CloseElement();
            builder.CloseElement();

            // A host counts as the lead if its Role is "Lead" in any letter case or its Id is
            // exactly "lead"; every other host gets the worker fields.
            if (string.Equals(host.Role, "Lead", StringComparison.OrdinalIgnoreCase)
                || string.Equals(id, "lead", StringComparison.Ordinal))
            {
                builder.OpenElement(141, "div");
                builder.AddAttribute(142, "class", "srv-field");
                builder.AddMarkupContent(143, "<label>Control plane URL</label>\n                    ");
                builder.OpenElement(144, "input");
                builder.AddAttribute(145, "type", "text");
                builder.AddAttribute(146, "value", host.ControlPlaneUrl);
                builder.AddAttribute(147, "placeholder", "http://127.0.0.1:7001");
                // EmptyToNull stores null for a blank or whitespace-only entry, so a cleared field
                // is saved as unset rather than as "".
                builder.AddAttribute(148, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                    this, (ChangeEventArgs e) => Patch(id, h => h with { ControlPlaneUrl = EmptyToNull(e.Value) })));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(149, "\n                ");
                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "class", "srv-field");
                builder.AddMarkupContent(152, "<label>Control port</label>\n                    ");
                builder.OpenElement(153, "input");
                builder.AddAttribute(154, "type", "number");
                builder.AddAttribute(155, "value", host.ControlPort);
                // ParsePort falls back to 7443 for a blank, non-numeric, zero or negative entry;
                // for example, "8443" stores 8443, while "" or "-1" stores 7443.
                builder.AddAttribute(156, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                    this, (ChangeEventArgs e) => Patch(id, h => h with { ControlPort = ParsePort(e.Value, 7443) })));
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                // Worker hosts edit where to reach the lead and the address they advertise, in
                // place of the lead's control-plane fields.
                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "class", "srv-field");
                builder.AddMarkupContent(159, "<label>Lead URL</label>\n                    ");
                builder.OpenElement(160, "input");
                builder.AddAttribute(161, "type", "text");
                builder.AddAttribute(162, "value", host.LeadUrl);
                builder.AddAttribute(163, "placeholder", "http://203.0.113.10:7443");
                builder.AddAttribute(164, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                    this, (ChangeEventArgs e) => Patch(id, h => h with { LeadUrl = EmptyToNull(e.Value) })));
                builder.CloseElement();
                builder.AddMarkupContent(165, "\n                    ");
                builder.AddMarkupContent(166, "<div class=\"hint\">The lead's private control port, not the public HTTPS listener.</div>");
                builder.CloseElement();

                builder.AddMarkupContent(167, "\n                ");
                builder.OpenElement(168, "div");
                builder.AddAttribute(169, "class", "srv-field");
                builder.AddMarkupContent(170, "<label>Advertised endpoint</label>\n                    ");
                builder.OpenElement(171, "input");
                builder.AddAttribute(172, "type", "text");
                builder.AddAttribute(173, "value", host.AdvertiseUrl);
                builder.AddAttribute(174, "placeholder", "http://worker-2.example:7480");
                builder.AddAttribute(175, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                    this, (ChangeEventArgs e) => Patch(id, h => h with { AdvertiseUrl = EmptyToNull(e.Value) })));
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(176, "\n                ");
                builder.OpenElement(177, "div");
                builder.AddAttribute(178, "class", "srv-field");
                builder.AddMarkupContent(179, "<label>Node port</label>\n                    ");
                builder.OpenElement(180, "input");
                builder.AddAttribute(181, "type", "number");
                builder.AddAttribute(182, "value", host.NodePort);
                // Same parsing as the lead's control port, but with 7480 as the fallback.
                builder.AddAttribute(183, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(
                    this, (ChangeEventArgs e) => Patch(id, h => h with { NodePort = ParsePort(e.Value, 7480) })));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // Save sends the cluster settings and every host row together in a single request.
        builder.OpenElement(184, "div");
        builder.AddAttribute(185, "class", "srv-actions");
        builder.OpenElement(186, "button");
        builder.AddAttribute(187, "type", "button");
        builder.AddAttribute(188, "class", "srv-btn primary");
        builder.AddAttribute(189, "disabled", _busy);
        builder.AddAttribute(190, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        builder.AddContent(191, "Save");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Fetches the setup once when the page starts; only SrvApiException and HttpRequestException
    /// are shown as a load error, and any other exception propagates.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        try
        {
            Apply(await Gateway.GetClusterSetupAsync());
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _loadError = ex.Message;
        }
        finally
        {
            // Cleared in finally so the page leaves the loading state whether the fetch succeeded
            // or failed.
            _loading = false;
        }
    }

    /// <summary>
    /// Overwrites every form field from a ClusterSetup; it is used both after the initial load and
    /// after a save, so the form always shows what the server returned.
    /// </summary>
    private void Apply(ClusterSetup setup)
    {
        // A missing Settings object falls back to ClusterSettings.Default, and both cases go
        // through SnapshotDefaults.WithDefaults before use.
        var settings = SnapshotDefaults.WithDefaults(setup.Settings ?? ClusterSettings.Default);
        // Seconds are truncated to a whole number and floored at 1; for example, 2.7 s shows as 2,
        // and 0.4 s truncates to 0 and then becomes 1.
        _heartbeatSeconds = Math.Max(1, (int)settings.HeartbeatInterval.TotalSeconds);
        _misses = settings.HeartbeatMissesBeforeUnhealthy;
        _pollSeconds = Math.Max(1, (int)settings.ConfigPollInterval.TotalSeconds);
        _retry = settings.RetryIdempotentOnNodeFailure;
        _ewma = settings.LoadEwmaAlpha;
        // The text input needs a string, so a null URL becomes "" here, and SaveAsync turns a
        // blank back into null.
        _controlPlaneUrl = settings.ControlPlaneUrl ?? "";
        _joinToken = setup.JoinToken;
        // The spread builds a new List, so Patch's index assignments change this page's copy and
        // leave setup.Hosts untouched.
        _hosts = [.. setup.Hosts];
        _debug = setup.Debug;
    }

    /// <summary>
    /// Replaces the first host whose Id matches exactly (ordinal comparison) with edit's result; if
    /// no Id matches, nothing changes, and with duplicate Ids only the first one is edited.
    /// </summary>
    private void Patch(string id, Func<HostSetup, HostSetup> edit)
    {
        for (var i = 0; i < _hosts.Count; i++)
        {
            if (string.Equals(_hosts[i].Id, id, StringComparison.Ordinal))
            {
                _hosts[i] = edit(_hosts[i]);
                break;
            }
        }
    }

    /// <summary>
    /// Clears the old banner and notice before the request, so a failed save leaves only the error
    /// and a successful one only the notice.
    /// </summary>
    private async Task SaveAsync()
    {
        _busy = true;
        _error = null;
        _saved = false;
        try
        {
            var settings = new ClusterSettings
            {
                HeartbeatInterval = TimeSpan.FromSeconds(_heartbeatSeconds),
                HeartbeatMissesBeforeUnhealthy = _misses,
                ConfigPollInterval = TimeSpan.FromSeconds(_pollSeconds),
                RetryIdempotentOnNodeFailure = _retry,
                LoadEwmaAlpha = _ewma,
                ControlPlaneUrl = string.IsNullOrWhiteSpace(_controlPlaneUrl)
                    ? null
                    : _controlPlaneUrl.Trim().TrimEnd('/'),
            };

            // The response is passed to Apply, so any values the server normalised replace what
            // was typed; on failure the typed values stay in the form.
            var saved = await Gateway.SaveClusterSetupAsync(new ClusterSetup
            {
                Settings = settings,
                Hosts = _hosts,
            });
            Apply(saved);
            _saved = true;
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _error = ex.Message;
        }
        finally
        {
            // Reset in finally so the buttons are enabled again after either outcome; the
            // re-render after the handler completes shows the change.
            _busy = false;
        }
    }

    /// <summary>
    /// Rotates only the join token; the other form fields, including unsaved edits, are left as
    /// they are.
    /// </summary>
    private async Task RotateTokenAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            var rotated = await Gateway.RotateJoinTokenAsync();
            _joinToken = rotated.JoinToken;
            // Reuses the saved notice to confirm the rotation, though _saved is not cleared before
            // the request, unlike in SaveAsync.
            _saved = true;
        }
        catch (Exception ex) when (ex is SrvApiException or HttpRequestException)
        {
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    // A cleared or non-numeric field leaves a null or an odd string behind; coerce rather than throw.
    private static string Text(object? value) => value?.ToString()?.Trim() ?? "";

    /// <summary>
    /// Trims the value and maps null, empty, or whitespace-only input to null; any other text is
    /// returned trimmed.
    /// </summary>
    private static string? EmptyToNull(object? value)
    {
        var text = value?.ToString()?.Trim();
        return string.IsNullOrEmpty(text) ? null : text;
    }

    /// <summary>
    /// Accepts any text that parses as a positive int; zero, negatives, blanks, and non-numeric
    /// text all give the fallback.
    /// </summary>
    private static int ParsePort(object? value, int fallback) =>
        int.TryParse(value?.ToString(), out var port) && port > 0 ? port : fallback;
}
