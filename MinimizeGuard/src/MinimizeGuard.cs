using System;
using System.Runtime.InteropServices;

// Handles left clicks on the minimise, maximise and close buttons of windows owned by
// one process by posting the matching system command itself. Foreign windows, other
// buttons and a failed hit-test query fall through to native handling.
internal class MinimizeGuard {
    [StructLayout(LayoutKind.Sequential)]
    private struct Point { public int x, y; }

    [DllImport("user32.dll")] private static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] private static extern IntPtr WindowFromPoint(Point point);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DllImport("user32.dll")] private static extern IntPtr SendMessageTimeout(IntPtr window, uint message,
        UIntPtr wParam, IntPtr lParam, uint flags, uint timeout, out UIntPtr result);
    [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr window, uint message,
        UIntPtr wParam, IntPtr lParam);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr window, int index);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr window);
    [DllImport("user32.dll")] private static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

    private readonly uint owner;
    private bool pending;
    private bool hasPosition;
    private Point requested;

    public MinimizeGuard(uint process) {
        owner = process;
        SetThreadDpiAwarenessContext(new IntPtr(-4)); // per-monitor aware v2
    }

    public void Release() { pending = false; hasPosition = false; }

    public void Move(int x, int y) {
        // Maps absolute 0..65535 onto primary-screen pixels, clamped first. For example, x=32768
        // on a 1920-wide screen gives 32768*1919/65535 ≈ 959.5, which rounds to 960.
        requested.x = (int)Math.Round(Math.Max(0, Math.Min(65535, x)) * (GetSystemMetrics(0) - 1) / 65535d);
        requested.y = (int)Math.Round(Math.Max(0, Math.Min(65535, y)) * (GetSystemMetrics(1) - 1) / 65535d);
        hasPosition = true;
    }

    public bool Button(int button, bool down) {
        if (button != 0) return false;
        // Swallows the release that follows a handled press, so the window never gets an unpaired
        // button-up.
        if (!down && pending) { pending = false; return true; }
        // An owner of zero disables interception.
        if (!down || owner == 0) return false;
        Point cursor = requested;
        if (!hasPosition && !GetCursorPos(out cursor)) return false;
        IntPtr window = GetAncestor(WindowFromPoint(cursor), 2); // GA_ROOT
        if (window == IntPtr.Zero || GetWindowThreadProcessId(window, out uint pid) == 0 || pid != owner)
            return false;

        UIntPtr hit;
        // Packs y into the high word and x into the low word.
        IntPtr position = new IntPtr((cursor.y << 16) | (cursor.x & 0xffff));
        // Sends WM_NCHITTEST and aborts if the window is hung or takes over 100 ms.
        if (SendMessageTimeout(window, 0x0084, UIntPtr.Zero, position, 0x2, 100, out hit) == IntPtr.Zero)
            return false; // fail open
        int style = GetWindowLong(window, -16); // GWL_STYLE
        uint command;
        switch (hit.ToUInt64()) {
            // Acts only when the style shows the matching button; otherwise native handling
            // applies.
            case 8: if ((style & 0x00020000) == 0) return false; command = 0xf020; break; // minimise button
            // Restores a maximised window and maximises any other.
            case 9: if ((style & 0x00010000) == 0) return false; command = IsZoomed(window) ? 0xf120u : 0xf030u; break;
            case 20: if ((style & 0x00080000) == 0) return false; command = 0xf060; break; // close button
            default: return false;
        }
        if (!PostMessage(window, 0x0112, new UIntPtr(command), IntPtr.Zero)) return false; // WM_SYSCOMMAND
        // Set only after the post succeeds, so a failed post leaves the release alone.
        pending = true;
        return true;
    }
}
