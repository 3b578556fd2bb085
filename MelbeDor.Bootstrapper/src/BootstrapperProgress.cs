/*
 * Shows setup progress as a small native window on Windows and as carriage-return lines on
 * standard error elsewhere. Each public method branches on OperatingSystem.IsWindows, so the
 * window field is touched only on Windows. The window runs its own message loop on a background
 * STA thread. That thread publishes its control handles and then signals an event the constructor
 * waits on. Dispose posts a close message, briefly joins the thread and releases the event; Fail
 * closes the window before showing a modal error box.
 */
using System.Reflection;
using System.Runtime.InteropServices;

namespace MelbeDor.Bootstrapper;

/// <summary>A lightweight GUI on Windows, console fallback elsewhere.</summary>
internal sealed class BootstrapperProgress : IDisposable
{
    /// <summary>
    /// Created during construction, so on Windows the window thread starts as soon as this object
    /// exists; null on other systems.
    /// </summary>
    private readonly WindowsProgressWindow? window =
        OperatingSystem.IsWindows() ? new WindowsProgressWindow() : null;
    /// <summary>
    /// Console state: the last text and rounded percent written, and whether the cursor still sits
    /// on an unterminated progress line that must be ended before the next full line.
    /// </summary>
    private string? lastMessage;
    private int lastPercent = -1;
    private bool progressLine;

    public void Report(string message, double? percent)
    {
        if (OperatingSystem.IsWindows())
        {
            window?.Report(message, percent);
            return;
        }
        if (percent is { } value)
        {
            // Values are rounded and then clamped, so 42.6 becomes 43 and 104.2 becomes 100. A
            // repeat of the same percent and message writes nothing, which keeps per-chunk
            // download reports from flooding the terminal.
            var rounded = Math.Clamp((int)Math.Round(value), 0, 100);
            if (rounded == lastPercent && message == lastMessage) return;
            // The carriage return rewrites the same line, and the trailing spaces cover leftover
            // characters from a slightly longer earlier line.
            Console.Error.Write($"\r{message} {rounded}%   ");
            lastPercent = rounded;
            lastMessage = message;
            progressLine = true;
            return;
        }
        // A message without a percent first ends any open progress line; resetting lastPercent
        // makes the next percent report print even if it repeats the old value.
        if (progressLine) Console.Error.WriteLine();
        Console.Error.WriteLine(message);
        lastPercent = -1;
        lastMessage = message;
        progressLine = false;
    }

    public void Fail(string message)
    {
        // The window closes before the modal box appears, so it does not linger behind it; the
        // later call from Dispose is then a no-op.
        if (OperatingSystem.IsWindows()) window?.Dispose();
        if (OperatingSystem.IsWindows())
        {
            // 0x10 is the standard error-icon style, and the call blocks until the user dismisses
            // the box.
            _ = MessageBoxW(0, message, "MelbeDor Launcher Setup", 0x00000010);
            return;
        }
        if (progressLine) Console.Error.WriteLine();
        Console.Error.WriteLine(message);
        progressLine = false;
    }

    public void Dispose()
    {
        if (OperatingSystem.IsWindows())
        {
            window?.Dispose();
            return;
        }
        if (progressLine) Console.Error.WriteLine();
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint window, string text, string caption, uint type);

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private sealed class WindowsProgressWindow : IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct Message
        {
            public nint Window;
            public uint Id;
            public nuint WParam;
            public nint LParam;
            public uint Time;
            public int X;
            public int Y;
            public uint Private;
        }

        private const uint Visible = 0x10000000;
        private const uint Child = 0x40000000;
        private const uint Caption = 0x00C00000;
        private const uint Popup = 0x80000000;
        private const uint Smooth = 0x01;
        private const uint WmClose = 0x0010;
        private const uint WmSetIcon = 0x0080;
        private const uint PbmSetPos = 0x0402;
        private const uint PbmSetRange32 = 0x0406;
        private const uint ImageIcon = 1;
        private const uint LoadFromFile = 0x0010;

        [DllImport("comctl32.dll")]
        private static extern void InitCommonControls();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint CreateWindowExW(uint extendedStyle, string className,
            string windowName, uint style, int x, int y, int width, int height,
            nint parent, nint menu, nint instance, nint parameter);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint LoadImageW(nint instance, string name, uint type,
            int width, int height, uint load);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(nint icon);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SetWindowTextW(nint window, string text);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint SendMessageW(nint window, uint message, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        private static extern bool PostMessageW(nint window, uint message, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetMessageW(out Message message,
            nint window, uint minimum, uint maximum);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref Message message);

        [DllImport("user32.dll")]
        private static extern nint DispatchMessageW(ref Message message);

        /// <summary>
        /// Run writes window, label and bar on the window thread while callers on other threads
        /// read them; a zero handle means the control does not exist, and Report then skips it.
        /// </summary>
        private readonly Thread thread;
        private readonly ManualResetEventSlim ready = new();
        private nint window, label, bar, largeIcon, smallIcon;
        private bool disposed;

        public WindowsProgressWindow()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "MelbeDor setup window" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Waits at most five seconds for Run to create the controls; after a timeout, reports
            // are dropped until the handles appear.
            _ = ready.Wait(TimeSpan.FromSeconds(5));
        }

        public void Report(string message, double? percent)
        {
            if (label != 0) _ = SetWindowTextW(label, message);
            // A null percent moves the bar back to 0, and other values are rounded and clamped to
            // the 0–100 range Run sets.
            if (bar != 0) _ = SendMessageW(bar, PbmSetPos, Math.Clamp((int)Math.Round(percent ?? 0), 0, 100), 0);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Posting lets the window thread handle the close in its own loop. The join is capped
            // at two seconds, and the background thread cannot keep the process alive.
            if (window != 0) _ = PostMessageW(window, WmClose, 0, 0);
            _ = thread.Join(TimeSpan.FromSeconds(2));
            ready.Dispose();
        }

        private void Run()
        {
            InitCommonControls();
            const int width = 540, height = 205;
            // Indices 0 and 1 are the primary screen width and height, so the window is centred.
            // On a 1920×1080 screen, x is (1920 − 540) / 2 = 690 and y is (1080 − 205) / 2 = 437.
            var x = (GetSystemMetrics(0) - width) / 2;
            var y = (GetSystemMetrics(1) - height) / 2;
            window = CreateWindowExW(0, "STATIC", "MelbeDor Launcher Setup",
                Visible | Caption | Popup, x, y, width, height, 0, 0, 0, 0);
            if (window != 0)
            {
                LoadWindowIcons();
                _ = CreateWindowExW(0, "STATIC",
                    "Install the latest MelbeDor Launcher\r\nSetup downloads the launcher securely. " +
                    "Future updates are installed automatically.",
                    Visible | Child, 24, 22, 480, 48, window, 0, 0, 0);
                label = CreateWindowExW(0, "STATIC", "Preparing…",
                    Visible | Child, 24, 86, 480, 28, window, 0, 0, 0);
                bar = CreateWindowExW(0, "msctls_progress32", "",
                    Visible | Child | Smooth, 24, 120, 480, 22, window, 0, 0, 0);
                if (bar != 0) _ = SendMessageW(bar, PbmSetRange32, 0, 100);
            }
            // Signalled even when the window could not be created, so the constructor does not
            // wait out its timeout.
            ready.Set();

            // The loop ends once the posted close message has destroyed the window, as nothing
            // posts a quit message for it, or when GetMessageW returns -1 on error; the icons are
            // freed only after that.
            while (GetMessageW(out var message, 0, 0, 0) > 0)
            {
                _ = TranslateMessage(ref message);
                _ = DispatchMessageW(ref message);
                if (message.Id == WmClose) break;
            }
            if (largeIcon != 0) _ = DestroyIcon(largeIcon);
            if (smallIcon != 0) _ = DestroyIcon(smallIcon);
        }

        private void LoadWindowIcons()
        {
            // LoadImageW with LoadFromFile needs a path, so the embedded icon is copied to a
            // randomly named temporary file; CreateNew fails rather than overwrite an existing
            // file.
            var path = Path.Combine(Path.GetTempPath(),
                "melbedor-bootstrapper-icon-" + Guid.NewGuid().ToString("N") + ".ico");
            try
            {
                using (var icon = Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream("MelbeDor.Bootstrapper.WindowIcon.ico"))
                {
                    if (icon is null) return;
                    using var output = new FileStream(path, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None);
                    icon.CopyTo(output);
                }
                largeIcon = LoadImageW(0, path, ImageIcon, 64, 64, LoadFromFile);
                smallIcon = LoadImageW(0, path, ImageIcon, 16, 16, LoadFromFile);
                // wParam 1 sets the large icon and 0 the small one. The handles are kept so Run
                // can destroy them after its loop.
                if (largeIcon != 0) _ = SendMessageW(window, WmSetIcon, 1, largeIcon);
                if (smallIcon != 0) _ = SendMessageW(window, WmSetIcon, 0, smallIcon);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // The icon is cosmetic and must not prevent the installer from running.
            }
            finally
            {
                // Deleted whether loading worked or not, since the loaded icon handles no longer
                // need the file.
                try { if (File.Exists(path)) File.Delete(path); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    // An unused temporary icon file can be cleaned by Windows later.
                }
            }
        }
    }
}
