/*
 * Renders the shared-files settings page at /ui/files and edits the list of shared folder areas.
 * Pull copies the gate's on and agent-sharing flags, the area list from the transfer service and
 * today's transfer stats into fields that BuildRenderTree reads. OnInitialized, both toggles, a
 * successful Add and Remove all finish with Pull, so after each change the page redraws from what
 * the services report. Browse fills the path and name inputs from a folder picker. Add checks the
 * path and appends a new read-write area to the policy document before saving it, and Remove saves
 * the document with one area filtered out.
 */
using Zaltaria.Abstractions.Policy;
using Zaltaria.Core.Config;
using Zaltaria.Core.Files;
using Zaltaria.Core.Policy;
using Zaltaria.Host.Ui;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Zaltaria.Host.Components.Pages;

[Route("/ui/files")]
public class Files : ComponentBase
{
    [Inject] private ZaltariaPaths Paths { get; set; } = null!;
    [Inject] private FileShareStats Stats { get; set; } = null!;
    [Inject] private FileTransferService Xfer { get; set; } = null!;
    [Inject] private FileShareGate Gate { get; set; } = null!;
    [Inject] private IPolicyStore Store { get; set; } = null!;
    /// <summary>
    /// Form state for the add row: _newPath is set only by Browse because its input is read-only,
    /// while _newName is bound two-way to the name input; Add clears both after a successful save.
    /// </summary>
    private string _newPath = "";
    private string _newName = "";
    /// <summary>
    /// Shown in an alert paragraph only when non-empty; Browse and Add reset it first, so each
    /// attempt starts with no stale message.
    /// </summary>
    private string? _err;
    private bool _on;
    private bool _agents;
    /// <summary>
    /// Zeroed placeholder that OnInitialized replaces through Pull before the first render.
    /// </summary>
    private FileShareSnapshot _snap = new(0, 0, 0, 0, 0, "", 0);
    private IReadOnlyList<FileAreaEntry> _areas = Array.Empty<FileAreaEntry>();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "panel");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "panel-head");
        builder.AddMarkupContent(4, "<h2>Shared files</h2>\n        ");
        builder.OpenElement(5, "button");
        // The button turns red while sharing is on, because the same button switches it off.
        builder.AddAttribute(6, "class", "btn " + (_on ? "danger" : "primary"));
        builder.AddAttribute(7, "type", "button");
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Toggle));
        builder.AddContent(9, _on ? "Turn file share off" : "Turn file share on");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "panel-body stack");

        builder.OpenElement(13, "p");
        builder.AddAttribute(14, "class", "lede");
        builder.AddMarkupContent(15, "\n            Default folder is ");
        builder.OpenElement(16, "code");
        builder.AddContent(17, Gate.SharedFolder);
        builder.CloseElement();
        builder.AddMarkupContent(18, ". Extra folders you add here are visible to the remote viewer and to MCP on this computer.\n        ");
        builder.CloseElement();

        builder.OpenElement(20, "p");
        builder.AddAttribute(21, "class", "muted tiny");
        builder.AddContent(22, "Status: ");
        builder.OpenElement(23, "strong");
        builder.AddContent(24, _on ? "on" : "off");
        builder.CloseElement();
        builder.AddContent(25, ". Today: ");
        builder.AddContent(26, _snap.TransfersToday);
        builder.AddContent(27, " transfers, ");
        builder.AddContent(28, _snap.BytesOutToday);
        builder.AddContent(29, " bytes out, ");
        builder.AddContent(30, _snap.BytesInToday);
        builder.AddContent(31, " bytes in. Last: ");
        // An empty LastMethod shows a dash; otherwise the rate is formatted with "0", so a LastBps
        // of 1234.6 renders as 1235 B/s.
        builder.AddContent(32, _snap.LastMethod == "" ? "—" : $"{_snap.LastMethod} {_snap.LastBps:0} B/s");
        builder.CloseElement();

        builder.OpenElement(34, "p");
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "btn sm");
        builder.AddAttribute(37, "type", "button");
        // Agent sharing can only be switched while the file share is on; when the value is false,
        // Blazor leaves the disabled attribute out entirely.
        builder.AddAttribute(38, "disabled", !_on);
        builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAgents));
        builder.AddContent(40, _agents ? "Stop sharing with MCP agents on other hosts" : "Share these folders with MCP agents on other hosts");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(42, "<p class=\"muted tiny\">\n            When that is on, an agent connected to any ZALTARIA host in this Elvitia account can list, read, and write these folders through that host’s MCP (<code>zaltaria_file_hosts</code> then <code>zaltaria_file_list</code> with this machine’s hostId). Off until you turn it on.\n        </p>\n        ");

        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "table-wrap");
        builder.OpenElement(45, "table");
        builder.AddMarkupContent(46, "<thead><tr><th>Area</th>\n                    <th>Path</th>\n                    <th>Read</th>\n                    <th>Write</th>\n                    <th></th></tr></thead>\n                ");
        builder.OpenElement(47, "tbody");
        foreach (var area in _areas)
        {
            // The built-in folder is recognised by its id, ignoring case, and gets no Remove
            // button, so this page cannot delete it.
            var isDefault = string.Equals(area.Id, "shared-files", StringComparison.OrdinalIgnoreCase);
            builder.OpenElement(48, "tr");

            builder.OpenElement(49, "td");
            builder.OpenElement(50, "strong");
            builder.AddContent(51, area.DisplayName);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(53, "td");
            builder.AddAttribute(54, "class", "mono muted");
            builder.AddContent(55, area.Root);
            builder.CloseElement();

            builder.OpenElement(57, "td");
            builder.AddContent(58, area.AllowRead ? "yes" : "no");
            builder.CloseElement();

            builder.OpenElement(60, "td");
            builder.AddContent(61, area.AllowWrite ? "yes" : "no");
            builder.CloseElement();

            builder.OpenElement(63, "td");
            if (!isDefault)
            {
                builder.OpenElement(64, "button");
                builder.AddAttribute(65, "class", "btn danger sm");
                builder.AddAttribute(66, "type", "button");
                // A C# foreach gives each iteration its own area variable, so every row's lambda
                // removes that row's id and not the last one's.
                builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Remove(area.Id)));
                builder.AddContent(68, "Remove");
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "folder-add");

        builder.OpenElement(72, "label");
        builder.AddAttribute(73, "class", "field");
        builder.AddMarkupContent(74, "\n                Area\n                ");
        builder.OpenElement(75, "input");
        builder.AddAttribute(76, "placeholder", "Display name");
        builder.AddAttribute(77, "autocomplete", "off");
        // These three calls make the two-way binding: the value is formatted in, the change binder
        // writes the browser's text back to _newName, and SetUpdatesAttributeName tells the
        // renderer the browser also changes value, so diffing stays in step.
        builder.AddAttribute(78, "value", BindConverter.FormatValue(_newName));
        builder.AddAttribute(79, "onchange", EventCallback.Factory.CreateBinder(this, value => _newName = value, _newName));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(81, "label");
        builder.AddAttribute(82, "class", "field");
        builder.AddMarkupContent(83, "\n                Path\n                ");
        builder.OpenElement(84, "span");
        builder.AddAttribute(85, "class", "path-pick");
        builder.OpenElement(86, "input");
        // Clicking the read-only box opens the same picker as the Browse button, so a path can
        // only be chosen, never typed.
        builder.AddAttribute(87, "value", _newPath);
        builder.AddAttribute(88, "placeholder", "Choose a folder");
        builder.AddAttribute(89, "readonly");
        builder.AddAttribute(90, "aria-label", "Shared folder path");
        builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Browse));
        builder.CloseElement();
        builder.OpenElement(93, "button");
        builder.AddAttribute(94, "class", "btn");
        builder.AddAttribute(95, "type", "button");
        builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Browse));
        builder.AddContent(97, "Browse");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(99, "button");
        builder.AddAttribute(100, "class", "btn primary");
        builder.AddAttribute(101, "type", "button");
        builder.AddAttribute(102, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
        builder.AddContent(103, "Add folder");
        builder.CloseElement();

        builder.CloseElement();

        if (!string.IsNullOrEmpty(_err))
        {
            builder.OpenElement(104, "p");
            builder.AddAttribute(105, "class", "muted");
            builder.AddAttribute(106, "role", "alert");
            builder.AddContent(107, _err);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Loads state before the first render, so the table and counters never show the placeholder
    /// values.
    /// </summary>
    protected override void OnInitialized() => Pull();

    private void Pull()
    {
        _on = Gate.IsEnabled;
        _agents = Gate.AllowAgents;
        _areas = Xfer.Areas();
        _snap = Stats.Snapshot();
    }

    private void Toggle()
    {
        // Flips the gate's current value rather than _on, so a page that has gone stale still
        // toggles from the real state.
        Gate.SetEnabled(!Gate.IsEnabled);
        Pull();
    }

    private void ToggleAgents()
    {
        Gate.SetAllowAgents(!Gate.AllowAgents);
        Pull();
    }

    private async Task Browse()
    {
        _err = null;
        string? picked;
        // The picker opens at the current path when there is one. An exception from it is shown as
        // the error and leaves the inputs unchanged.
        try { picked = await FolderPicker.PickAsync(string.IsNullOrWhiteSpace(_newPath) ? null : _newPath); }
        catch (Exception ex) { _err = ex.Message; return; }
        // A null or empty result, such as a cancelled dialog, leaves the form as it was.
        if (string.IsNullOrEmpty(picked)) return;
        _newPath = picked;
        // A suggested name fills the name only when the user has not typed one, so a chosen name
        // survives picking a new folder.
        if (string.IsNullOrWhiteSpace(_newName)) _newName = FolderPicker.SuggestedName(picked);
    }

    private void Add()
    {
        _err = null;
        // Trimming first means a blank or one-character path is rejected with a prompt, before any
        // file-system call.
        var path = (_newPath ?? "").Trim();
        if (path.Length < 2) { _err = "Choose a folder."; return; }
        try
        {
            // GetFullPath turns a relative path into an absolute one and throws on a malformed
            // path; that message, like a missing directory, stops the add without touching the
            // store.
            path = Path.GetFullPath(path);
            if (!Directory.Exists(path)) { _err = "That folder does not exist."; return; }
        }
        catch (Exception ex) { _err = ex.Message; return; }
        var doc = Store.Current;
        // Stored documents can have no area list yet, so one is created before appending.
        doc.FileAreas ??= new List<FileAreaEntry>();
        // The "N" format is 32 hex digits without hyphens, and [..8] keeps the first eight, giving
        // ids such as area_3f2a9c1b.
        var id = "area_" + Guid.NewGuid().ToString("N")[..8];
        doc.FileAreas.Add(new FileAreaEntry
        {
            Id = id,
            DisplayName = string.IsNullOrWhiteSpace(_newName) ? FolderPicker.SuggestedName(path) : _newName.Trim(),
            Root = path,
            AllowRead = true,
            AllowWrite = true,
        });
        // Raises the document's schema version to at least 3 and never lowers a higher one.
        if (doc.SchemaVersion < 3) doc.SchemaVersion = 3;
        // Save comes before Pull, so the table is re-read from the transfer service after the new
        // area is stored.
        Store.Save(doc);
        _newPath = "";
        _newName = "";
        Pull();
    }

    private void Remove(string id)
    {
        var doc = Store.Current;
        // Rebuilds the list without any entry whose id matches, ignoring case; a null list becomes
        // an empty one, and an id with no match still saves an unchanged list.
        doc.FileAreas = (doc.FileAreas ?? new List<FileAreaEntry>())
            .Where(a => !string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase))
            .ToList();
        Store.Save(doc);
        Pull();
    }
}
