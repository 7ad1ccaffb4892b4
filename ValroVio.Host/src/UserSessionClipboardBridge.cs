/*
 * Moves clipboard data between this process and the Windows clipboard of the interactive console
 * user. When the process shares the console user's session, every read and write runs on one
 * dedicated STA thread. That thread attaches to the interactive window station and desktop and
 * owns a hidden window. Otherwise, such as in session 0 or another session, the process relaunches
 * its own executable as the console user with a --clipboard-helper argument. The two sides
 * exchange a JSON file in a shared directory limited to SYSTEM and Administrators plus a per-file
 * grant to that user. A read picks one payload in a fixed priority order (file drop, PNG, DIBV5,
 * DIB, RTF, Unicode text), and registered format IDs are cached in static fields.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValroVio.Protocol;

namespace ValroVio.Host;

public static class UserSessionClipboardBridge
{
    /// <summary>
    /// Predefined Win32 clipboard format identifiers; PNG, RTF and the drop-effect format have no
    /// fixed IDs and are registered at runtime into the fields below.
    /// </summary>
    private const uint CF_DIB = 8;
    private const uint CF_UNICODETEXT = 13;
    private const uint CF_HDROP = 15;
    private const uint CF_DIBV5 = 17;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const uint GMEM_ZEROINIT = 0x0040;
    /// <summary>
    /// GHND is GMEM_MOVEABLE | GMEM_ZEROINIT (0x0002 | 0x0040 = 0x0042), so every buffer handed to
    /// SetClipboardData is movable and starts zero-filled.
    /// </summary>
    private const uint GHND = 0x0042;
    /// <summary>
    /// Value WTSGetActiveConsoleSessionId returns when no session is attached to the physical
    /// console.
    /// </summary>
    private const uint INVALID_SESSION_ID = 0xFFFFFFFF;
    private const uint MAXIMUM_ALLOWED = 0x02000000;
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;
    private const uint CREATE_NO_WINDOW = 0x08000000;
    private const uint NORMAL_PRIORITY_CLASS = 0x00000020;
    private const uint WINSTA_ALL_ACCESS = 0x000F037F;
    private const uint GENERIC_ALL = 0x10000000;
    private const uint DESKTOP_READOBJECTS = 0x0001;
    private const uint DESKTOP_CREATEWINDOW = 0x0002;
    private const uint DESKTOP_WRITEOBJECTS = 0x0080;

    /// <summary>
    /// Registered format IDs, zero until EnsureRegisteredFormats runs; a zero that remains means
    /// registration failed, and readers and writers then skip that format.
    /// </summary>
    private static uint _cfPng;
    private static uint _cfRtf;
    private static uint _cfPreferredDropEffect;

    /// <summary>
    /// Created on first direct clipboard access; when a public call takes the session-helper path
    /// it never touches this, so the thread is not started.
    /// </summary>
    private static readonly Lazy<StaClipboardWorker> Worker = new(() => new StaClipboardWorker());

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint hWndNewOwner);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetClipboardData(uint uFormat);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormatW(string lpszFormat);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWindowExW(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenWindowStationW(string lpszWinSta, bool fInherit, uint dwDesiredAccess);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetProcessWindowStation(nint hWinSta);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint OpenDesktopW(string lpszDesktop, uint dwFlags, bool fInherit, uint dwDesiredAccess);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetThreadDesktop(nint hDesktop);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint GlobalSize(nint hMem);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WTSGetActiveConsoleSessionId();
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(nint hHandle, uint dwMilliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(nint hProcess, out uint lpExitCode);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint hObject);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(uint sessionId, out nint phToken);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint hExistingToken, uint dwDesiredAccess,
        nint lpTokenAttributes, int impersonationLevel, int tokenType, out nint phNewToken);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUserW(nint hToken, string? lpApplicationName, string? lpCommandLine,
        nint lpProcessAttributes, nint lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
        nint lpEnvironment, string? lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint lpEnvironment, nint hToken, bool bInherit);
    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint lpEnvironment);

    /// <summary>
    /// Field order must match the native STARTUPINFOW layout; CharSet.Unicode marshals the string
    /// fields as wide-character pointers, and cb is filled with the marshaled size before use.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public uint dwX;
        public uint dwY;
        public uint dwXSize;
        public uint dwYSize;
        public uint dwXCountChars;
        public uint dwYCountChars;
        public uint dwFillAttribute;
        public uint dwFlags;
        public ushort wShowWindow;
        public ushort cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    /// <summary>
    /// Runs every queued clipboard delegate on a single background STA thread, so the owner window
    /// and all OpenClipboard calls share one thread; callers block until their delegate has
    /// finished there.
    /// </summary>
    private sealed class StaClipboardWorker
    {
        // Per-thread owner HWND. CreateWindowExW must run on the same thread
        // that later calls OpenClipboard(hwnd); we capture it inside the
        // worker loop and keep it here for Write* calls.
        [ThreadStatic] internal static nint CurrentThreadOwnerHwnd;

        private readonly Thread _thread;
        private readonly BlockingCollection<Action> _queue = new();

        public StaClipboardWorker()
        {
            _thread = new Thread(RunLoop)
            {
                Name = "ValroVioClipboardSTA",
                IsBackground = true,
            };
            if (OperatingSystem.IsWindows())
                _thread.SetApartmentState(ApartmentState.STA);
            _thread.Start();
        }

        /// <summary>
        /// Runs func on the worker thread and returns its result; an exception thrown by func is
        /// caught there and rethrown on the calling thread.
        /// </summary>
        public T Invoke<T>(Func<T> func)
        {
            // A delegate that itself calls Invoke would otherwise queue behind itself and wait
            // forever, so calls already on the worker run inline.
            if (Thread.CurrentThread == _thread)
                return func();

            var result = default(T);
            Exception? captured = null;
            using var done = new ManualResetEventSlim(false);
            _queue.Add(() =>
            {
                try { result = func(); }
                catch (Exception ex) { captured = ex; }
                finally { done.Set(); }
            });
            // Waits without a timeout, so the caller is held for as long as the queued delegate
            // and everything ahead of it take.
            done.Wait();
            if (captured is not null) throw captured;
            return result!;
        }

        /// <summary>
        /// Attaches to the interactive desktop before creating the owner window, because a window
        /// belongs to the desktop of the thread that creates it; the loop ends only when the queue
        /// completes.
        /// </summary>
        private void RunLoop()
        {
            AttachToDefaultInteractiveDesktop();
            CurrentThreadOwnerHwnd = CreateHiddenOwnerWindow();
            foreach (var action in _queue.GetConsumingEnumerable())
            {
                try
                {
                    // If window creation failed at startup, it is retried before each queued
                    // action, so a later call can succeed once the desktop is reachable.
                    if (CurrentThreadOwnerHwnd == IntPtr.Zero)
                    {
                        AttachToDefaultInteractiveDesktop();
                        CurrentThreadOwnerHwnd = CreateHiddenOwnerWindow();
                    }
                    action();
                }
                catch { }
            }
        }

        /// <summary>
        /// Binds the process to window station WinSta0 and this thread to its Default desktop;
        /// SetThreadDesktop only works before the thread owns windows, which is why RunLoop calls
        /// this first. Failures are ignored.
        /// </summary>
        private static void AttachToDefaultInteractiveDesktop()
        {
            try
            {
                nint hWinSta = OpenWindowStationW("WinSta0", false, WINSTA_ALL_ACCESS);
                if (hWinSta != IntPtr.Zero)
                    SetProcessWindowStation(hWinSta);

                nint hDesktop = OpenDesktopW("Default", 0, false,
                    GENERIC_ALL | DESKTOP_READOBJECTS | DESKTOP_CREATEWINDOW | DESKTOP_WRITEOBJECTS);
                if (hDesktop != IntPtr.Zero)
                    SetThreadDesktop(hDesktop);
            }
            catch { }
        }
    }

    /// <summary>
    /// Registers only the IDs still zero; registering the same name again within a session yields
    /// the same ID, so repeated calls are harmless.
    /// </summary>
    private static void EnsureRegisteredFormats()
    {
        if (_cfPng == 0)
            _cfPng = RegisterClipboardFormatW("PNG");
        if (_cfRtf == 0)
            _cfRtf = RegisterClipboardFormatW("Rich Text Format");
        if (_cfPreferredDropEffect == 0)
            _cfPreferredDropEffect = RegisterClipboardFormatW("Preferred DropEffect");
    }

    public static uint GetSequenceNumber()
    {
        // On the helper path this returns a constant 0, so a caller polling for changes sees no
        // change there.
        if (ShouldUseSessionHelper()) return 0;
        return Worker.Value.Invoke(() => GetClipboardSequenceNumber());
    }

    /// <summary>
    /// Returns null when no supported format yields usable data or when the clipboard cannot be
    /// opened.
    /// </summary>
    public static ClipboardSnapshot? ReadClipboard()
    {
        if (ShouldUseSessionHelper())
            return ReadViaUserSessionHelper();
        return Worker.Value.Invoke(ReadClipboardDirect);
    }

    public static bool WriteClipboard(ClipboardSnapshot snapshot)
    {
        if (snapshot is null) return false;
        if (ShouldUseSessionHelper())
            return WriteViaUserSessionHelper(snapshot);
        return Worker.Value.Invoke(() => WriteClipboardDirect(snapshot));
    }

    /// <summary>
    /// These wrappers build a snapshot with sequence number 0, which only a read fills in; null
    /// text becomes an empty string.
    /// </summary>
    public static bool WriteText(string text)
    {
        return WriteClipboard(new ClipboardSnapshot(ClipboardPayloadKind.Text, text ?? string.Empty, null, null, 0));
    }

    public static bool WriteRtf(byte[] rtfBytes, string plainFallback)
    {
        return WriteClipboard(new ClipboardSnapshot(ClipboardPayloadKind.Rtf, plainFallback ?? string.Empty, rtfBytes, null, 0));
    }

    public static bool WritePngImage(byte[] pngBytes)
    {
        return WriteClipboard(new ClipboardSnapshot(ClipboardPayloadKind.PngImage, string.Empty, pngBytes, null, 0));
    }

    public static bool WriteFiles(IReadOnlyList<string> filePaths)
    {
        return WriteClipboard(new ClipboardSnapshot(ClipboardPayloadKind.Files, string.Empty, null, filePaths, 0));
    }

    /// <summary>
    /// Entry point for the helper child process. Mode "read" writes a JSON object with ok, kind,
    /// text, seq and optional base64 binaryData and filePaths to the IPC file. Mode "write" reads
    /// that shape and records "1" or "0" in the .res file. Exit codes: 0 success, 1 write refused
    /// by the clipboard, 2 unknown mode or non-object JSON, 3 any exception. It calls the direct
    /// routines on the current thread, not on the worker.
    /// </summary>
    public static int RunHelperProcess(string mode, string ipcFilePath)
    {
        try
        {
            if (string.Equals(mode, "read", StringComparison.OrdinalIgnoreCase))
            {
                var s = ReadClipboardDirect();
                var doc = new JsonObject
                {
                    ["ok"] = s is not null,
                };
                if (s is not null)
                {
                    doc["kind"] = ClipboardPayloadModel.ToWireKind(s.Kind);
                    doc["text"] = s.Text ?? string.Empty;
                    doc["seq"] = s.SequenceNumber;
                    // Empty binary data and empty path lists are omitted; the parent treats a
                    // missing field as null.
                    if (s.BinaryData is { Length: > 0 })
                        doc["binaryData"] = Convert.ToBase64String(s.BinaryData);
                    if (s.FilePaths is { Count: > 0 })
                    {
                        var fp = new JsonArray();
                        foreach (var p in s.FilePaths!)
                            fp.Add(p);
                        doc["filePaths"] = fp;
                    }
                }
                // Written as UTF-8 without a byte-order mark; the parent parses it with JsonNode.
                File.WriteAllText(ipcFilePath, doc.ToJsonString(), new UTF8Encoding(false));
                return 0;
            }

            if (string.Equals(mode, "write", StringComparison.OrdinalIgnoreCase))
            {
                var text = File.ReadAllText(ipcFilePath, Encoding.UTF8);
                var doc = JsonNode.Parse(text)?.AsObject();
                if (doc is null)
                    return 2;
                var kind = ClipboardPayloadModel.ParseKind(doc["kind"]?.GetValue<string?>());
                var plain = doc["text"]?.GetValue<string?>() ?? string.Empty;
                byte[]? binary = null;
                var b64 = doc["binaryData"]?.GetValue<string?>();
                // A malformed base64 string throws here and ends in exit code 3.
                if (!string.IsNullOrEmpty(b64))
                    binary = Convert.FromBase64String(b64);
                List<string>? files = null;
                if (doc["filePaths"] is JsonArray fpArray)
                {
                    files = new List<string>(fpArray.Count);
                    foreach (var node in fpArray)
                    {
                        var p = node?.GetValue<string?>();
                        // Blank or null entries are dropped, so the written file list can be
                        // shorter than the JSON array.
                        if (!string.IsNullOrWhiteSpace(p))
                            files.Add(p!);
                    }
                }
                var ok = WriteClipboardDirect(new ClipboardSnapshot(kind, plain, binary, files, 0));
                // The parent requires both exit code 0 and this file containing "1" to report
                // success.
                File.WriteAllText(ipcFilePath + ".res", ok ? "1" : "0", Encoding.ASCII);
                return ok ? 0 : 1;
            }

            return 2;
        }
        catch
        {
            return 3;
        }
    }

    /// <summary>
    /// True in session 0, or when the console session is a different non-zero session; false when
    /// the lookup fails, no console session exists, or the sessions match. Example: process in
    /// session 2, console in session 1, gives true; process and console both in session 1 gives
    /// false.
    /// </summary>
    private static bool ShouldUseSessionHelper()
    {
        if (!ProcessIdToSessionId((uint)Environment.ProcessId, out var sid))
            return false;
        if (sid == 0)
            return true; // Session 0 service cannot access interactive user clipboard directly.
        var active = WTSGetActiveConsoleSessionId();
        return active != INVALID_SESSION_ID && active != 0 && active != sid;
    }

    /// <summary>
    /// Another process may hold the clipboard open briefly, so this tries six times with 15 ms
    /// pauses, about 90 ms of sleeping in total before giving up.
    /// </summary>
    private static bool TryOpenClipboardWithRetry(nint ownerHwnd)
    {
        for (var i = 0; i < 6; i++)
        {
            if (OpenClipboard(ownerHwnd)) return true;
            Thread.Sleep(15);
        }
        return false;
    }

    /// <summary>
    /// Tries formats in priority order and returns the first usable one; a format that is present
    /// but empty or unparsable falls through to the next. The clipboard is opened with no owner
    /// because reading needs none, and is closed in the finally block on every path.
    /// </summary>
    private static ClipboardSnapshot? ReadClipboardDirect()
    {
        EnsureRegisteredFormats();
        var seq = GetClipboardSequenceNumber();
        if (!TryOpenClipboardWithRetry(IntPtr.Zero)) return null;
        try
        {
            if (IsClipboardFormatAvailable(CF_HDROP))
            {
                var blob = ReadClipboardFormatBytes(CF_HDROP);
                if (blob is not null)
                {
                    var paths = Win32DropFilesCodec.ParseDropFilesBlob(blob);
                    // An empty path list falls through to the image and text checks.
                    if (paths.Count > 0)
                    {
                        return new ClipboardSnapshot(ClipboardPayloadKind.Files, string.Empty, null, paths, seq);
                    }
                }
            }

            if (_cfPng != 0 && IsClipboardFormatAvailable(_cfPng))
            {
                var png = ReadClipboardFormatBytes(_cfPng);
                // The PNG must pass validation, then FitToPngCap limits it to MaxImageBytes; an
                // empty result falls through to the DIB formats.
                if (png is { Length: > 0 } && MinimalPngEncoder.TryValidatePng(png, out _, out _, out _))
                {
                    var capped = ClipboardImageCodec.FitToPngCap(png, pngInput: true, ClipboardPayloadModel.MaxImageBytes);
                    if (capped is { Length: > 0 })
                        return new ClipboardSnapshot(ClipboardPayloadKind.PngImage, string.Empty, capped, null, seq);
                }
            }

            if (IsClipboardFormatAvailable(CF_DIBV5))
            {
                var dib = ReadClipboardFormatBytes(CF_DIBV5);
                // 40 bytes is the size of BITMAPINFOHEADER, the smallest header a DIB can start
                // with, so shorter blocks are skipped.
                if (dib is { Length: >= 40 })
                {
                    var capped = ClipboardImageCodec.FitToPngCap(dib, pngInput: false, ClipboardPayloadModel.MaxImageBytes);
                    if (capped is { Length: > 0 })
                        return new ClipboardSnapshot(ClipboardPayloadKind.PngImage, string.Empty, capped, null, seq);
                }
            }

            // Reached only when DIBV5 is absent or unusable; the same capping step converts it to
            // PNG.
            if (IsClipboardFormatAvailable(CF_DIB))
            {
                var dib = ReadClipboardFormatBytes(CF_DIB);
                if (dib is { Length: >= 40 })
                {
                    var capped = ClipboardImageCodec.FitToPngCap(dib, pngInput: false, ClipboardPayloadModel.MaxImageBytes);
                    if (capped is { Length: > 0 })
                        return new ClipboardSnapshot(ClipboardPayloadKind.PngImage, string.Empty, capped, null, seq);
                }
            }

            if (_cfRtf != 0 && IsClipboardFormatAvailable(_cfRtf))
            {
                var rtf = ReadClipboardFormatBytes(_cfRtf);
                if (rtf is { Length: > 0 })
                {
                    // Clipboard allocation is often larger than the RTF document; trim trailing NULs.
                    var len = rtf.Length;
                    while (len > 0 && rtf[len - 1] == 0) len--;
                    // RTF longer than MaxRtfBytes after trimming is not cut; the snapshot falls
                    // through to plain text instead.
                    if (len > 0 && len <= ClipboardPayloadModel.MaxRtfBytes)
                    {
                        var trimmed = len == rtf.Length ? rtf : rtf[..len];
                        // The plain-text companion is truncated on a UTF-8 character boundary when
                        // it exceeds MaxTextBytes.
                        var plain = IsClipboardFormatAvailable(CF_UNICODETEXT)
                            ? ReadUnicodeTextCore() ?? string.Empty
                            : string.Empty;
                        if (!ClipboardPayloadGuard.IsTextWithinLimit(plain, out _, ClipboardPayloadModel.MaxTextBytes))
                            plain = TruncateUtf8(plain, ClipboardPayloadModel.MaxTextBytes);
                        return new ClipboardSnapshot(ClipboardPayloadKind.Rtf, plain, trimmed, null, seq);
                    }
                }
            }

            // An empty or missing text makes the whole read return null.
            if (IsClipboardFormatAvailable(CF_UNICODETEXT))
            {
                var t = ReadUnicodeTextCore();
                if (!string.IsNullOrEmpty(t))
                    return new ClipboardSnapshot(ClipboardPayloadKind.Text, t, null, null, seq);
            }

            return null;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>
    /// Uses the worker's hidden window as clipboard owner; in the helper process the thread-static
    /// is zero, so a window is created here instead. EmptyClipboard clears every format before
    /// writing. Success rules differ by kind: RTF needs either of two formats set, an image needs
    /// any of three, files need CF_HDROP, and the drop effect is optional.
    /// </summary>
    private static bool WriteClipboardDirect(ClipboardSnapshot snapshot)
    {
        EnsureRegisteredFormats();
        var owner = StaClipboardWorker.CurrentThreadOwnerHwnd;
        if (owner == IntPtr.Zero)
            owner = CreateHiddenOwnerWindow();
        if (!TryOpenClipboardWithRetry(owner)) return false;
        try
        {
            if (!EmptyClipboard()) return false;
            switch (snapshot.Kind)
            {
                case ClipboardPayloadKind.Text:
                    return SetUnicodeTextCore(snapshot.Text ?? string.Empty);
                case ClipboardPayloadKind.Rtf:
                {
                    var ok = false;
                    if (_cfRtf != 0 && snapshot.BinaryData is { Length: > 0 })
                    {
                        // The copy is one byte longer than the data and zero-filled, so the RTF is
                        // stored NUL-terminated.
                        var withNull = new byte[snapshot.BinaryData.Length + 1];
                        Buffer.BlockCopy(snapshot.BinaryData, 0, withNull, 0, snapshot.BinaryData.Length);
                        ok |= SetClipboardFormatBytes(_cfRtf, withNull);
                    }
                    if (!string.IsNullOrEmpty(snapshot.Text))
                        ok |= SetUnicodeTextCore(snapshot.Text!);
                    return ok;
                }
                case ClipboardPayloadKind.PngImage:
                {
                    if (snapshot.BinaryData is null or { Length: 0 })
                        return false;
                    var ok = false;
                    if (_cfPng != 0)
                        ok |= SetClipboardFormatBytes(_cfPng, snapshot.BinaryData);
                    // CF_DIBV5 and CF_DIB are built from decoded RGBA for readers that do not
                    // accept PNG; if decoding fails only the PNG format is offered.
                    if (ClipboardImageCodec.TryDecodePngToRgba(snapshot.BinaryData, out var dw, out var dh, out var dRgba))
                    {
                        ok |= SetClipboardFormatBytes(CF_DIBV5, ClipboardImageCodec.BuildDibV5FromRgba(dRgba, dw, dh));
                        ok |= SetClipboardFormatBytes(CF_DIB, ClipboardImageCodec.BuildDibFromRgba(dRgba, dw, dh));
                    }
                    return ok;
                }
                case ClipboardPayloadKind.Files:
                {
                    if (snapshot.FilePaths is null or { Count: 0 })
                        return false;
                    var blob = Win32DropFilesCodec.BuildDropFilesBlob(snapshot.FilePaths);
                    if (!SetClipboardFormatBytes(CF_HDROP, blob))
                        return false;
                    // Failure to set the drop effect does not fail the write once the file list is
                    // on the clipboard.
                    if (_cfPreferredDropEffect != 0)
                        SetClipboardFormatBytes(_cfPreferredDropEffect, Win32DropFilesCodec.BuildPreferredDropEffectCopy());
                    return true;
                }
                default:
                    return false;
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>
    /// Requires the clipboard to be open; PtrToStringUni stops at the first NUL. The handle stays
    /// owned by the clipboard, so it is only unlocked, never freed.
    /// </summary>
    private static string? ReadUnicodeTextCore()
    {
        IntPtr hMem = GetClipboardData(CF_UNICODETEXT);
        if (hMem == IntPtr.Zero) return null;
        var p = GlobalLock(hMem);
        if (p == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringUni(p); }
        finally { GlobalUnlock(hMem); }
    }

    /// <summary>
    /// Returns the whole allocation as GlobalSize reports it, which can be larger than the data
    /// itself; sizes of 0 or above 64 MiB return null, which also keeps the cast to int in range.
    /// </summary>
    private static byte[]? ReadClipboardFormatBytes(uint format)
    {
        var hMem = GetClipboardData(format);
        if (hMem == IntPtr.Zero) return null;
        var size = GlobalSize(hMem);
        var n = size.ToUInt64();
        if (n == 0 || n > 64UL * 1024 * 1024)
            return null;
        var len = (int)n;
        var p = GlobalLock(hMem);
        if (p == IntPtr.Zero) return null;
        try
        {
            var buf = new byte[len];
            Marshal.Copy(p, buf, 0, buf.Length);
            return buf;
        }
        finally { GlobalUnlock(hMem); }
    }

    private static bool SetUnicodeTextCore(string text)
    {
        // Adds a terminating NUL; in UTF-16, "ab" becomes 6 bytes.
        var bytes = Encoding.Unicode.GetBytes((text ?? string.Empty) + "\0");
        return SetClipboardFormatBytes(CF_UNICODETEXT, bytes);
    }

    /// <summary>
    /// Copies bytes into a new global block and hands it to the clipboard. The block must be
    /// unlocked before handover; after SetClipboardData succeeds the system owns it, so it is freed
    /// here only on failure.
    /// </summary>
    private static bool SetClipboardFormatBytes(uint format, byte[] bytes)
    {
        var hMem = GlobalAlloc(GHND, (nuint)bytes.Length);
        if (hMem == IntPtr.Zero) return false;
        var p = GlobalLock(hMem);
        if (p == IntPtr.Zero)
        {
            GlobalFree(hMem);
            return false;
        }
        try { Marshal.Copy(bytes, 0, p, bytes.Length); }
        finally { GlobalUnlock(hMem); }
        if (SetClipboardData(format, hMem) == 0)
        {
            GlobalFree(hMem);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Parent -3 is HWND_MESSAGE, giving a message-only window that never appears; the predefined
    /// STATIC class needs no registration. Returns zero on failure.
    /// </summary>
    private static nint CreateHiddenOwnerWindow()
    {
        return CreateWindowExW(
            0, "STATIC", "ValroVioClipboardOwner", 0,
            0, 0, 0, 0,
            new nint(-3), IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Cuts the UTF-8 bytes at maxBytes, then steps back while the byte at the cut is a
    /// continuation byte (10xxxxxx), so no character is split. Example: "aé" is 61 C3 A9; with
    /// maxBytes 2, bytes[2] is a continuation, cut becomes 1, and the result is "a".
    /// </summary>
    private static string TruncateUtf8(string text, int maxBytes)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length <= maxBytes) return text;

        var cut = maxBytes;
        while (cut > 0 && (bytes[cut] & 0b1100_0000) == 0b1000_0000) cut--;
        return Encoding.UTF8.GetString(bytes, 0, cut);
    }

    /// <summary>
    /// Each call uses a GUID-named file so concurrent requests do not collide; any failure,
    /// including an unknown kind or malformed JSON, returns null, and the file is deleted
    /// afterwards.
    /// </summary>
    private static ClipboardSnapshot? ReadViaUserSessionHelper()
    {
        var tempDir = EnsureIpcDirectory();
        var ipcFile = Path.Combine(tempDir, "read-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            if (!RunHelperInActiveConsoleSession("read", ipcFile))
                return null;
            if (!File.Exists(ipcFile))
                return null;
            var text = File.ReadAllText(ipcFile, Encoding.UTF8);
            var doc = JsonNode.Parse(text)?.AsObject();
            if (doc?["ok"]?.GetValue<bool>() != true)
                return null;
            var kind = ClipboardPayloadModel.ParseKind(doc["kind"]?.GetValue<string?>());
            if (kind == ClipboardPayloadKind.Unknown)
                return null;
            var txt = doc["text"]?.GetValue<string?>() ?? string.Empty;
            // A missing seq becomes 0.
            var seq = (uint)(doc["seq"]?.GetValue<uint>() ?? 0u);
            byte[]? bin = null;
            var b64 = doc["binaryData"]?.GetValue<string?>();
            if (!string.IsNullOrEmpty(b64))
            {
                bin = Convert.FromBase64String(b64);
            }
            List<string>? files = null;
            if (doc["filePaths"] is JsonArray fpArray)
            {
                files = new List<string>(fpArray.Count);
                foreach (var node in fpArray)
                {
                    var p = node?.GetValue<string?>();
                    if (!string.IsNullOrWhiteSpace(p))
                        files.Add(p!);
                }
            }
            return new ClipboardSnapshot(kind, txt, bin, files, seq);
        }
        catch
        {
            return null;
        }
        finally
        {
            try { if (File.Exists(ipcFile)) File.Delete(ipcFile); } catch { }
        }
    }

    /// <summary>
    /// Writes the request JSON before launching the helper; success needs exit code 0 and a .res
    /// file reading "1". Both files are removed in the finally block.
    /// </summary>
    private static bool WriteViaUserSessionHelper(ClipboardSnapshot snapshot)
    {
        var tempDir = EnsureIpcDirectory();
        var baseName = "write-" + Guid.NewGuid().ToString("N");
        var ipcFile = Path.Combine(tempDir, baseName + ".json");
        var resFile = ipcFile + ".res";
        try
        {
            var doc = new JsonObject
            {
                ["kind"] = ClipboardPayloadModel.ToWireKind(snapshot.Kind),
                ["text"] = snapshot.Text ?? string.Empty,
            };
            if (snapshot.BinaryData is { Length: > 0 })
                doc["binaryData"] = Convert.ToBase64String(snapshot.BinaryData);
            if (snapshot.FilePaths is { Count: > 0 })
            {
                var arr = new JsonArray();
                foreach (var f in snapshot.FilePaths)
                    arr.Add(f);
                doc["filePaths"] = arr;
            }
            File.WriteAllText(ipcFile, doc.ToJsonString(), new UTF8Encoding(false));
            if (!RunHelperInActiveConsoleSession("write", ipcFile))
                return false;
            return File.Exists(resFile) && File.ReadAllText(resFile, Encoding.ASCII).Trim() == "1";
        }
        catch
        {
            return false;
        }
        finally
        {
            try { if (File.Exists(ipcFile)) File.Delete(ipcFile); } catch { }
            try { if (File.Exists(resFile)) File.Delete(resFile); } catch { }
        }
    }

    /// <summary>
    /// Creates the shared directory under the common application data folder. On every call it
    /// replaces the ACL with a protected one granting full control only to SYSTEM and
    /// Administrators, inherited by child files and folders. Rules from the parent folder are
    /// dropped. ACL failures are ignored and the path is still returned.
    /// </summary>
    private static string EnsureIpcDirectory()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ValroVio", "clip-ipc");
        Directory.CreateDirectory(dir);
        try
        {
            var dirInfo = new DirectoryInfo(dir);
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (var sidType in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            {
                security.AddAccessRule(new FileSystemAccessRule(
                    new SecurityIdentifier(sidType, null),
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }
            dirInfo.SetAccessControl(security);
        }
        catch { }
        return dir;
    }

    /// <summary>
    /// Creates an empty file if needed so the ACL exists before the helper runs, then adds Modify
    /// for the console user on top of the rules inherited from the directory.
    /// </summary>
    private static void GrantIpcFileAccess(string path, SecurityIdentifier user)
    {
        var fileInfo = new FileInfo(path);
        if (!fileInfo.Exists)
        {
            using (fileInfo.Create()) { }
        }
        var security = fileInfo.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(user, FileSystemRights.Modify, AccessControlType.Allow));
        fileInfo.SetAccessControl(security);
    }

    /// <summary>
    /// Gets the active console session's user token, duplicates it as a primary token (2 is
    /// SecurityImpersonation, 1 is TokenPrimary), grants that user access to the IPC files, and
    /// starts this executable with --clipboard-helper mode path. The child runs on winsta0\default
    /// with no window. Returns true only when the child exits with 0 within the wait.
    /// </summary>
    private static bool RunHelperInActiveConsoleSession(string mode, string ipcFilePath)
    {
        var sessionId = WTSGetActiveConsoleSessionId();
        if (sessionId == INVALID_SESSION_ID || sessionId == 0)
            return false;
        // WTSQueryUserToken needs the TCB privilege, as held by a LocalSystem service; without it
        // this returns false.
        if (!WTSQueryUserToken(sessionId, out var userToken) || userToken == IntPtr.Zero)
            return false;

        var primaryToken = IntPtr.Zero;
        var envBlock = IntPtr.Zero;
        try
        {
            if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, IntPtr.Zero, 2, 1, out primaryToken) || primaryToken == IntPtr.Zero)
                return false;

            using (var identity = new WindowsIdentity(primaryToken))
            {
                var user = identity.User;
                if (user is null) return false;
                GrantIpcFileAccess(ipcFilePath, user);
                if (string.Equals(mode, "write", StringComparison.OrdinalIgnoreCase))
                    GrantIpcFileAccess(ipcFilePath + ".res", user);
            }

            // A failed environment block is tolerated; with a null block the child inherits this
            // process's environment and the Unicode flag is left off.
            CreateEnvironmentBlock(out envBlock, primaryToken, false);
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe)) return false;
            // Both the executable and the IPC path are quoted so paths with spaces survive
            // command-line parsing.
            var cmd = $"\"{exe}\" --clipboard-helper {mode} \"{ipcFilePath}\"";
            var si = new STARTUPINFO
            {
                cb = Marshal.SizeOf<STARTUPINFO>(),
                lpDesktop = "winsta0\\default",
            };
            var flags = NORMAL_PRIORITY_CLASS | CREATE_NO_WINDOW | (envBlock != IntPtr.Zero ? CREATE_UNICODE_ENVIRONMENT : 0);
            if (!CreateProcessAsUserW(primaryToken, null, cmd,
                    IntPtr.Zero, IntPtr.Zero, false, flags, envBlock,
                    Path.GetDirectoryName(exe), ref si, out var pi))
            {
                return false;
            }
            try
            {
                // The wait result is not checked; a child still running after 5 seconds reports
                // STILL_ACTIVE (259) as its exit code, which counts as failure.
                WaitForSingleObject(pi.hProcess, 5000);
                _ = GetExitCodeProcess(pi.hProcess, out var exitCode);
                return exitCode == 0;
            }
            finally
            {
                // Closing these handles does not end the child process.
                if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
                if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
            }
        }
        finally
        {
            if (envBlock != IntPtr.Zero) DestroyEnvironmentBlock(envBlock);
            if (primaryToken != IntPtr.Zero) CloseHandle(primaryToken);
            CloseHandle(userToken);
        }
    }
}
