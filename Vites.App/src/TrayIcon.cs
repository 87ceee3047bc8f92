/*
 * A plain Win32 tray icon, run from a hidden message-only window whose window procedure, Proc,
 * receives the icon's mouse callbacks. A left click raises Open. A right click or the keyboard
 * context-menu message builds a popup menu from scratch, asking the Func properties for the status
 * line, the ready update and the two check states, and turns the chosen command into the matching
 * event. The window class name doubles as a single-instance lookup: a second process finds the
 * window and posts ShowMessage to it, and Proc answers by raising Open. Dispose removes the icon
 * from the shell, then frees the icon handle and the window.
 */
using System.Runtime.InteropServices;

namespace Vites.App;

/// <summary>Yalın Win32 sistem tepsisi: simge + Aç / Oturum açınca başlat / Çıkış.</summary>
internal sealed class TrayIcon : IDisposable
{
    public const string WindowClass = "Vites.TrayWindow";
    /// <summary>
    /// Public and in the WM_APP range (0x8002), so another process can post it; it differs from the
    /// icon callback message (0x8001).
    /// </summary>
    public const uint ShowMessage = WmApp + 2;

    private const uint WmApp = 0x8000;
    private const uint CallbackMessage = WmApp + 1;
    private const uint WmCommand = 0x0111;
    private const uint WmLButtonUp = 0x0202;
    private const uint WmLButtonDblClk = 0x0203;
    private const uint WmRButtonUp = 0x0205;
    private const uint WmContextMenu = 0x007B;
    private const uint WmNull = 0x0000;

    private const uint NimAdd = 0x00;
    private const uint NimModify = 0x01;
    private const uint NimDelete = 0x02;
    private const uint NifMessage = 0x01;
    private const uint NifIcon = 0x02;
    private const uint NifTip = 0x04;
    private const uint NifInfo = 0x10;
    private const uint NifShowTip = 0x00000080;
    private const uint NiifInfo = 0x01; // Kullanıcı tarafından verilen balon simgesi değil, kendi "bilgi" simgesi.

    private const uint LrLoadFromFile = 0x10;

    private const uint MfString = 0x0000;
    private const uint MfGrayed = 0x0001;
    private const uint MfChecked = 0x0008;
    private const uint MfSeparator = 0x0800;
    private const uint TpmRightButton = 0x0002;
    private const uint TpmReturnCmd = 0x0100;
    private const uint TpmBottomAlign = 0x0020;

    /// <summary>
    /// Command IDs start at 1 because TrackPopupMenuEx returns 0 when nothing is chosen. The status
    /// line and the separators also use ID 0, so they match no case.
    /// </summary>
    private const int CmdOpen = 1;
    private const int CmdLogin = 2;
    private const int CmdQuit = 3;
    private const int CmdProcesses = 4;
    private const int CmdCleanup = 5;
    private const int CmdUpdate = 6;
    private const int CmdAutoUpdate = 7;

    public event Action? Open;
    public event Action<Section>? OpenSection;
    public event Action? Quit;
    public event Action? ToggleLaunchAtLogin;
    public event Action? ApplyUpdate;
    public event Action? ToggleAutoUpdate;

    /// <summary>
    /// This callback and the two below are called each time the menu opens, so the menu always
    /// shows current state. If IsLaunchAtLoginEnabled is null, the menu item is left unchecked.
    /// </summary>
    public Func<bool>? IsLaunchAtLoginEnabled { get; set; }

    // null dönerse menüde "Otomatik güncelle" satırı gösterilmez.
    public Func<bool?>? IsAutoUpdateEnabled { get; set; }
    /// <summary>
    /// A non-null result adds an update item labelled with that text, placed above the regular
    /// items.
    /// </summary>
    public Func<string?>? ReadyUpdate { get; set; }
    private string _tip = "Vites";
    private string _status = "";

    public TrayIcon(string iconPath)
    {
        // The delegate is kept in a field so the garbage collector cannot collect it while the
        // window class still holds its native function pointer.
        _proc = Proc;
        var instance = GetModuleHandleW(null);
        var wc = new WndClassEx
        {
            Size = (uint)Marshal.SizeOf<WndClassEx>(),
            WndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            Instance = instance,
            ClassName = WindowClass,
        };
        RegisterClassExW(ref wc);
        _hwnd = CreateWindowExW(0, WindowClass, "Vites", 0, 0, 0, 0, 0, new nint(-3), 0, instance, 0); // HWND_MESSAGE
        // Type 1 requests an icon at the small-icon size. If loading fails, _icon stays 0, and
        // Dispose checks for that before calling DestroyIcon.
        _icon = LoadImageW(0, iconPath, 1, GetSystemMetrics(49), GetSystemMetrics(50), LrLoadFromFile); // SM_CXSMICON/CYSMICON
        // This call returns 0 if registration fails; Proc checks for that.
        _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
        // Add records whether the shell accepted the icon in _added, which Dispose uses to decide
        // whether to remove it.
        Add();
    }

    /// <summary>
    /// The menu line is always stored and used the next time the menu opens. The shell is only
    /// called when the tip text differs from the stored one.
    /// </summary>
    public void SetStatus(string tip, string menuLine)
    {
        _status = menuLine;
        if (tip == _tip)
        {
            return;
        }
        _tip = tip.Length > 127 ? tip[..127] : tip; // szTip 128 karakter, sonda NUL
        var data = Data(NifTip | NifShowTip);
        _ = Shell_NotifyIconW(NimModify, ref data);
    }

    /// <summary>
    /// Shows a balloon on the existing icon, using NIF_INFO only. The marshaller cuts text longer
    /// than the fixed 256- and 64-character buffers.
    /// </summary>
    public void Notify(string title, string text)
    {
        var data = Data(NifInfo);
        data.InfoTitle = title;
        data.Info = text;
        data.InfoFlags = NiifInfo;
        _ = Shell_NotifyIconW(NimModify, ref data);
    }

    private void Add()
    {
        var data = Data(NifMessage | NifIcon | NifTip | NifShowTip);
        _added = Shell_NotifyIconW(NimAdd, ref data);
    }

    /// <summary>
    /// The shell identifies the icon by the window plus Id 1, so every call must use the same pair
    /// to reach the same icon. The flags tell the shell which fields to read; Info and InfoTitle
    /// default to empty.
    /// </summary>
    private NotifyIconData Data(uint flags) => new()
    {
        Size = (uint)Marshal.SizeOf<NotifyIconData>(),
        Window = _hwnd,
        Id = 1,
        Flags = flags,
        CallbackMessage = CallbackMessage,
        Icon = _icon,
        Tip = _tip,
        Info = "",
        InfoTitle = "",
    };

    /// <summary>
    /// For the callback message, the low 16 bits of lParam carry the mouse event. For example, an
    /// lParam of 0x0205 is a right-button release and opens the menu. Messages that are handled
    /// return zero; all others go to DefWindowProcW.
    /// </summary>
    private nint Proc(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // Simge mesajı LOWORD(lParam)'da gelir.
        if (msg == CallbackMessage)
        {
            switch ((uint)lParam.ToInt64() & 0xFFFF)
            {
                case WmRButtonUp:
                case WmContextMenu: // klavyeyle (Shift+F10 / uygulama tuşu) de açılabilsin diye
                    ShowMenu();
                    break;
                // A double click also produces button-up messages, so Open can fire more than once
                // per gesture, and its handlers must tolerate repeats.
                case WmLButtonUp or WmLButtonDblClk:
                    Open?.Invoke();
                    break;
            }
            return nint.Zero;
        }

        if (msg == ShowMessage)
        {
            Open?.Invoke();
            return nint.Zero;
        }

        // The non-zero check stops the WM_NULL message (0) that ShowMenu posts from being taken
        // for TaskbarCreated if registration returned 0.
        if (msg == _taskbarCreated && _taskbarCreated != 0)
        {
            // Gezgin yeniden başlatıldığında simge yeniden eklenir.
            Add();
            return nint.Zero;
        }

        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// The menu is built fresh each time and destroyed before any event is raised, so a handler
    /// such as Quit never leaves it behind.
    /// </summary>
    private void ShowMenu()
    {
        var menu = CreatePopupMenu();
        // Durum satırı gri, seçilemez; işlevli kalemlerden önce.
        if (_status.Length > 0)
        {
            AppendMenuW(menu, MfString | MfGrayed, 0, _status);
            AppendMenuW(menu, MfSeparator, 0, null);
        }

        if (ReadyUpdate?.Invoke() is { } ready)
        {
            AppendMenuW(menu, MfString, CmdUpdate, ready + " sürümüne güncelle");
            AppendMenuW(menu, MfSeparator, 0, null);
        }
        AppendMenuW(menu, MfString, CmdOpen, "Vites'i aç");
        AppendMenuW(menu, MfString, CmdProcesses, "Süreçler");
        AppendMenuW(menu, MfString, CmdCleanup, "Temizlik");
        AppendMenuW(menu, MfSeparator, 0, null);
        // The item is checked only when the callback returns true; a false result or a missing
        // callback leaves it unchecked.
        AppendMenuW(menu, MfString | (IsLaunchAtLoginEnabled?.Invoke() == true ? MfChecked : 0), CmdLogin, "Oturum açınca başlat");
        // null ise satır hiç çıkmıyor (bkz. IsAutoUpdateEnabled).
        if (IsAutoUpdateEnabled?.Invoke() is { } autoUpdate)
        {
            AppendMenuW(menu, MfString | (autoUpdate ? MfChecked : 0), CmdAutoUpdate, "Otomatik güncelle");
        }
        AppendMenuW(menu, MfSeparator, 0, null);
        AppendMenuW(menu, MfString, CmdQuit, "Çıkış");

        // The menu opens at the cursor. TpmBottomAlign puts the menu's bottom edge at the cursor's
        // height, so it opens upward from the taskbar.
        _ = GetCursorPos(out var point);
        // The tray window must be in the foreground for the menu to close when the user clicks
        // elsewhere.
        _ = SetForegroundWindow(_hwnd);
        // TpmReturnCmd makes the call return the chosen ID (or 0) instead of posting WM_COMMAND,
        // so the choice is handled right here.
        var choice = TrackPopupMenuEx(menu, TpmReturnCmd | TpmRightButton | TpmBottomAlign, point.X, point.Y, _hwnd, 0);
        _ = PostMessageW(_hwnd, WmNull, 0, 0); // Microsoft'un önerdiği WM_NULL turu.
        _ = DestroyMenu(menu);

        switch (choice)
        {
            case CmdOpen:
                Open?.Invoke();
                break;
            case CmdProcesses:
                OpenSection?.Invoke(Section.Processes);
                break;
            case CmdCleanup:
                OpenSection?.Invoke(Section.Cleanup);
                break;
            case CmdLogin:
                ToggleLaunchAtLogin?.Invoke();
                break;
            case CmdUpdate:
                ApplyUpdate?.Invoke();
                break;
            case CmdAutoUpdate:
                ToggleAutoUpdate?.Invoke();
                break;
            case CmdQuit:
                Quit?.Invoke();
                break;
        }
    }

    /// <summary>
    /// The icon is removed first, while the window it is tied to still exists. _added is reset so a
    /// second call does not send the delete again.
    /// </summary>
    public void Dispose()
    {
        if (_added)
        {
            var data = Data(0);
            _ = Shell_NotifyIconW(NimDelete, ref data);
            _added = false;
        }
        if (_icon != 0)
        {
            _ = DestroyIcon(_icon);
        }
        if (_hwnd != 0)
        {
            _ = DestroyWindow(_hwnd);
        }
    }

    // ---- Çift çalıştırma: ikinci süreç, çalışan ilkine penceresini açmasını bildirir

    public static bool SignalRunningInstance()
    {
        // Searches only message-only windows (parent -3) for this class name. The post is
        // asynchronous, so true means only that a window was found, which lets the caller exit
        // without waiting.
        var window = FindWindowExW(new nint(-3), 0, WindowClass, null);
        if (window == 0)
        {
            return false;
        }
        _ = PostMessageW(window, ShowMessage, 0, 0);
        return true;
    }

    // ---- Win32

    private delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);

    private readonly WndProc _proc;
    private nint _hwnd;
    private nint _icon;
    private uint _taskbarCreated;
    private bool _added;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern ushort RegisterClassExW(ref WndClassEx wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string cls, string name, uint style, int x, int y, int w, int h, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    private static extern nint DefWindowProcW(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowExW(nint parent, nint after, string cls, string? name);

    [DllImport("user32.dll")]
    private static extern bool PostMessageW(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessageW(string name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint LoadImageW(nint instance, string name, uint type, int cx, int cy, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    /// <summary>
    /// Converts the int command ID to nint, matching the native signature's pointer-sized item ID.
    /// </summary>
    private static bool AppendMenuW(nint menu, uint flags, int id, string? text) => AppendMenuW(menu, flags, new nint(id), text);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenuW(nint menu, uint flags, nint id, string? text);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint hwnd, nint tpm);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

    private struct Point
    {
        public int X, Y; // 4 + 4 = 8 baytlık POINT
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorPos(out Point pt);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandleW(string? name);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIconW(uint message, ref NotifyIconData data);

    /// <summary>
    /// The field order and sequential layout must match WNDCLASSEXW exactly, because the struct is
    /// passed by reference to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WndClassEx
    {
        public uint Size;
        public uint Style;
        public nint WndProc;
        public int ClsExtra;
        public int WndExtra;
        public nint Instance;
        public nint Icon;
        public nint Cursor;
        public nint Background;
        public string? MenuName;
        public string? ClassName;
        public nint IconSm;
    }

    // ABI sabit uzunlukta: TIP 128, INFO 256, INFOTITLE 64 karakter.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NotifyIconData
    {
        /// <summary>
        /// Filled from Marshal.SizeOf of the full struct, including Item and BalloonIcon; the shell
        /// reads this size to tell which layout it has been given.
        /// </summary>
        public uint Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string? Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string? Info;
        public uint TimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string? InfoTitle;
        public uint InfoFlags;
        public Guid Item;
        public nint BalloonIcon;
    }
}
