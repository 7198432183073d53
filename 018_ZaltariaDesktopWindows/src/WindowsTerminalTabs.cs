using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Zaltaria.Desktop.Windows.Native;
using Interop.UIAutomationClient;

namespace Zaltaria.Desktop.Windows;

/// <summary>
/// Enumerates Windows Terminal's tab items and activates one. Windows Terminal draws
/// each tab as a tab item (UIA "TabItem", MSAA "page tab") with no window per tab, and
/// the single window's own title tracks the ACTIVE tab. So the tab items are the only
/// place every open tab is visible -- and they are exposed just to the platform
/// accessibility services, not enumerated as windows.
///
/// We read them two ways and union the results:
///
///   UIA   (IUIAutomation + SelectionItem/Invoke)
///   MSAA  (accChild/accRole/accName + accDoDefaultAction/accSelect)
/// </summary>
[SupportedOSPlatform("windows")]
internal static class WindowsTerminalTabs
{
    // Serializes access: a second tick isn't guaranteed overlap-free.
    private static readonly object Gate = new();

    // Tab items report the classical MSAA role "page tab".
    private const int RolePageTab = 37;
    private const int SelTakeFocus = 1;
    private const int SelTakeSelection = 2;
    private const uint ObjIdClient = 0xFFFFFFFC;

    /// <summary>Tab names top-to-bottom, empty when there are none we can see.</summary>
    public static IReadOnlyList<string> TryList(IntPtr hwnd)
    {
        // A stale or zero handle yields an empty list rather than an exception, so callers can
        // poll closed windows.
        if (hwnd == IntPtr.Zero || !User32.IsWindow(hwnd)) return [];
        lock (Gate)
        {
            var uia = TryListUia(hwnd);
            var msaa = TryListMsaa(hwnd);
            // UIA names come first, so when both routes report the same tab the UIA spelling
            // survives; Distinct keeps the first occurrence and compares after trimming, ignoring
            // case.
            return uia.Concat(msaa)
                .Where(n => !string.IsNullOrWhiteSpace(n) && !IsCloseChrome(n))
                .Select(n => n.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    // The "close command palette"-style buttons report role TabItem too but aren't tabs.
    private static bool IsCloseChrome(string name) =>
        name.StartsWith("Close", StringComparison.OrdinalIgnoreCase)
        || name.Equals("New Tab", StringComparison.OrdinalIgnoreCase)
        || name.Equals("New tab", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <paramref name="nativeId"/> is <c>AppWindowRules.nativeId("wt-tab", hwnd, tab)</c>,
    /// split by <see cref="WindowsAppWindowRules"/> instead of parsed here --
    /// its tab token is the WHOLE tab name, which may itself contain <c>::</c> and would
    /// break a naive split (e.g. PowerShell's <c>PS C:\src::zaltaria</c>).
    /// </summary>
    public static bool TryActivate(string nativeId)
    {
        var tab = WindowsAppWindowRules.TabToken(nativeId);
        var hwndToken = WindowsAppWindowRules.HwndToken(nativeId);
        // The hwnd token is parsed as hex; an empty tab name or an unparsable token means there is
        // nothing to activate.
        if (string.IsNullOrEmpty(tab)
            || !long.TryParse(hwndToken, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var raw)) return false;

        var hwnd = new IntPtr(raw);
        // The window may have closed between listing and activation.
        if (!User32.IsWindow(hwnd)) return false;

        lock (Gate)
        {
            // UIA first (SelectionItem, then Invoke), MSAA as the fallback.
            return TryActivateUia(hwnd, tab) || TryActivateMsaa(hwnd, tab);
        }
    }

    // ----- UI Automation ------------------------------------------------------

    private static IReadOnlyList<string> TryListUia(IntPtr hwnd)
    {
        try
        {
            var uia = NewUia();
            var root = uia.ElementFromHandle(hwnd);
            if (root is null) return [];

            var names = new List<string>();
            CollectTabItems(uia, root, names);
            return names;
        }
        catch
        {
            // Any COM or automation failure yields an empty UIA list so the MSAA route can still
            // contribute names.
            return [];
        }
    }

    private static void CollectTabItems(IUIAutomation uia,
        IUIAutomationElement scope, List<string> names)
    {
        // Property 30003 = ControlType, control type 50019 = TabItem, TreeScope.Descendants = 4.
        // We descend from whatever element the window resolves to rather than insisting
        // on a direct child.
        var tabItem = uia.CreatePropertyCondition(30003, 50019);
        var tabs = scope.FindAll(TreeScope.TreeScope_Descendants, tabItem);
        for (var i = 0; i < tabs.Length; i++)
        {
            var name = tabs.GetElement(i).CurrentName;
            if (!string.IsNullOrWhiteSpace(name)) names.Add(name.Trim());
        }
    }

    private static bool TryActivateUia(IntPtr hwnd, string tab)
    {
        try
        {
            var uia = NewUia();
            var root = uia.ElementFromHandle(hwnd);
            if (root is null) return false;

            var tabItem = uia.CreatePropertyCondition(30003, 50019);
            var tabs = root.FindAll(TreeScope.TreeScope_Descendants, tabItem);
            for (var i = 0; i < tabs.Length; i++)
            {
                var el = tabs.GetElement(i);
                var name = el.CurrentName;
                if (string.IsNullOrWhiteSpace(name)) continue;
                // The first matching tab wins; later tabs with the same name are never tried.
                if (name.Trim().Equals(tab, StringComparison.OrdinalIgnoreCase)) return TrySelect(el);
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    private static bool TrySelect(IUIAutomationElement el)
    {
        try
        {
            // 10010 = SelectionItem pattern.
            if (el.GetCurrentPattern(10010) is IUIAutomationSelectionItemPattern sel)
            {
                sel.Select();
                return true;
            }
        }
        catch
        {
            // try the next route
        }

        try
        {
            // 10000 = Invoke pattern.
            if (el.GetCurrentPattern(10000) is IUIAutomationInvokePattern inv)
            {
                inv.Invoke();
                return true;
            }
        }
        catch
        {
            return false;
        }
        return false;
    }

    // new CUIAutomationClass() is the documented way to get the COM CoClass from a
    // managed client.
    private static IUIAutomation NewUia() => new CUIAutomationClass();

    // ----- MSAA ---------------------------------------------------------------

    private static readonly Guid IidAccessible = new("618736E0-3C3D-11CF-810C-00AA00389B71");

    private static IReadOnlyList<string> TryListMsaa(IntPtr hwnd)
    {
        try
        {
            // Any failure to obtain the root object leaves the MSAA contribution empty.
            if (!TryGetAccessible(hwnd, out var acc) || acc is null) return [];

            var names = new List<string>();
            WalkMsaa(acc, names, 0);
            return names;
        }
        catch
        {
            return [];
        }
    }

    private static bool TryActivateMsaa(IntPtr hwnd, string tab)
    {
        try
        {
            return TryGetAccessible(hwnd, out var acc) && acc is not null && ActivateMsaa(acc, tab, 0);
        }
        catch
        {
            return false;
        }
    }

    [DllImport("oleacc.dll")]
    private static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint dwObjectID,
        ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);

    private static bool TryGetAccessible(IntPtr hwnd, out object? acc)
    {
        acc = null;
        var iid = IidAccessible;
        // ObjIdClient is OBJID_CLIENT (-4 as an unsigned value), asking for the window's
        // client-area object.
        var hr = AccessibleObjectFromWindow(hwnd, ObjIdClient, ref iid, out var obj);
        if (hr != 0 || obj is null) return false;
        acc = obj;
        return true;
    }

    private static void WalkMsaa(dynamic acc, List<string> names, int depth)
    {
        // Caps bound the walk on deep or very wide trees: at most 11 levels, and the walk stops
        // adding once more than 24 names are collected.
        if (depth > 10 || names.Count > 24) return;

        try
        {
            // Child id 0 (CHILDID_SELF) addresses the object itself rather than one of its simple
            // children.
            object self = 0;
            if (Convert.ToInt32(acc.accRole[self]) == RolePageTab)
            {
                if (acc.accName[self] is string n && !string.IsNullOrWhiteSpace(n)) names.Add(n);
                return; // a tab's contents aren't more tabs
            }

            int childCount = (int)acc.accChildCount;
            // MSAA child indices are 1-based; only the first 48 children of any node are visited.
            for (var i = 1; i <= childCount && i <= 48; i++)
            {
                object? child;
                // A child that throws on access is skipped so its siblings are still read.
                try { child = acc.accChild[i]; }
                catch { continue; }

                // accChild hands back either a child object or a plain id for a simple element;
                // only objects can be walked further.
                if (child is null or int or short) continue; // a simple element id, not a child object

                WalkMsaa(child, names, depth + 1);
            }
        }
        catch
        {
            // unreadable node -- skip it
        }
    }

    private static bool ActivateMsaa(dynamic acc, string tab, int depth)
    {
        if (depth > 10) return false;

        try
        {
            object self = 0;
            // Matching uses the same trim and case-insensitive comparison as the UIA route, so a
            // name listed by either route can be activated by either.
            if (Convert.ToInt32(acc.accRole[self]) == RolePageTab)
            {
                if (acc.accName[self] is string name
                    && !string.IsNullOrWhiteSpace(name)
                    && name.Trim().Equals(tab, StringComparison.OrdinalIgnoreCase))
                {
                    // Default action first, then selection; either may be rejected, so
                    // failures are ignored.
                    try { acc.accDoDefaultAction(self); } catch { /* fall through to selection */ }
                    try { acc.accSelect(SelTakeFocus | SelTakeSelection, self); } catch { /* ignored */ }
                    // Success is reported once a matching tab is found, even if both actions above
                    // were rejected.
                    return true;
                }
                return false; // a tab's contents aren't more tabs
            }

            int childCount = (int)acc.accChildCount;
            for (var i = 1; i <= childCount && i <= 48; i++)
            {
                object? child;
                try { child = acc.accChild[i]; }
                catch { continue; }
                if (child is null or int or short) continue;
                // The search stops at the first subtree that reports activation.
                if (ActivateMsaa(child, tab, depth + 1)) return true;
            }
        }
        catch
        {
            return false;
        }
        return false;
    }
}
