/*
 * Reads and writes the Windows clipboard through raw user32 and kernel32 calls. It turns the
 * current contents into a ClientClipboardSnapshot, and turns a ClipboardPayloadModel or a list of
 * file paths back into clipboard formats. Reading and each writer open the clipboard with a short
 * retry loop and close it in a finally block; the private Read/Set helpers assume it is already
 * open. Reading walks formats in a fixed priority order (files, PNG, DIBV5, DIB, RTF, Unicode
 * text) and returns the first one that yields usable data. Registered format ids are cached in
 * static fields that are filled lazily.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using ValroVio.Protocol;

namespace ValroVio.Client;

/// <summary>Win32 clipboard access for WPF windows.</summary>
internal static class WpfClipboardHelper
{
    /// <summary>
    /// Standard Win32 predefined clipboard format ids; the PNG, RTF and drop-effect formats have no
    /// fixed id and are registered at run time instead.
    /// </summary>
    private const uint CF_DIB = 8;
    private const uint CF_UNICODETEXT = 13;
    private const uint CF_HDROP = 15;
    private const uint CF_DIBV5 = 17;
    private const uint GMEM_MOVEABLE = 0x0002;
    private const uint GMEM_ZEROINIT = 0x0040;
    /// <summary>
    /// GHND asks GlobalAlloc for a movable, zero-filled block, the kind SetClipboardData takes; it
    /// must be locked to get a pointer before writing.
    /// </summary>
    private const uint GHND = GMEM_MOVEABLE | GMEM_ZEROINIT;

    /// <summary>
    /// Ids of registered clipboard formats; 0 means not yet registered or registration failed, and
    /// every use checks for 0 first.
    /// </summary>
    private static uint _cfPng;
    private static uint _cfRtf;
    private static uint _cfPreferredDropEffect;

    [DllImport("user32.dll")]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint uFormat);

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("user32.dll")]
    private static extern bool IsClipboardFormatAvailable(uint format);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterClipboardFormatW(string lpszFormat);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint hMem);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(nint hMem);

    /// <summary>
    /// Registers each named format on first use and caches the id; a field left at 0 by a failed
    /// registration is retried on the next call. Registering the same name again returns the same
    /// id, so repeated calls change nothing.
    /// </summary>
    private static void EnsureRegisteredFormats()
    {
        if (_cfPng == 0)
        {
            _cfPng = RegisterClipboardFormatW("PNG");
        }

        if (_cfRtf == 0)
        {
            _cfRtf = RegisterClipboardFormatW("Rich Text Format");
        }

        if (_cfPreferredDropEffect == 0)
        {
            _cfPreferredDropEffect = RegisterClipboardFormatW("Preferred DropEffect");
        }
    }

    /// <summary>
    /// Lets callers detect clipboard changes by comparing this counter without opening the
    /// clipboard.
    /// </summary>
    public static uint GetSequenceNumber() => GetClipboardSequenceNumber();

    public static ClientClipboardSnapshot? ReadClipboard()
    {
        EnsureRegisteredFormats();
        // The sequence number is sampled before the clipboard is opened and stored in whatever
        // snapshot is returned.
        uint seq = GetClipboardSequenceNumber();
        // A null owner is enough for reading; if the clipboard stays held by another process
        // through all retries, the read returns null.
        if (!TryOpenClipboardWithRetry(nint.Zero))
        {
            return null;
        }

        try
        {
            // File lists take precedence over every other format, so content offering both paths
            // and text is reported as Files; an empty or unparseable drop list falls through to
            // the image checks.
            if (IsClipboardFormatAvailable(CF_HDROP))
            {
                byte[]? raw = ReadClipboardFormatBytes(CF_HDROP);
                if (raw is not null)
                {
                    IReadOnlyList<string> paths = Win32DropFilesCodec.ParseDropFilesBlob(raw);
                    if (paths.Count > 0)
                    {
                        return new ClientClipboardSnapshot(
                            ClipboardPayloadKind.Files,
                            string.Empty,
                            null,
                            paths,
                            seq);
                    }
                }
            }

            // PNG is accepted only if it validates, then passed through FitToPngCap so the result
            // stays within MaxImageBytes; if fitting yields nothing, the DIB formats are still
            // tried.
            if (_cfPng != 0 && IsClipboardFormatAvailable(_cfPng))
            {
                byte[]? pngRaw = ReadClipboardFormatBytes(_cfPng);
                if (pngRaw is not null
                    && pngRaw.Length > 0
                    && MinimalPngEncoder.TryValidatePng(pngRaw, out _, out _, out _))
                {
                    byte[]? fitted = ClipboardImageCodec.FitToPngCap(pngRaw, true, ClipboardPayloadModel.MaxImageBytes);
                    if (fitted is not null && fitted.Length > 0)
                    {
                        return new ClientClipboardSnapshot(
                            ClipboardPayloadKind.PngImage,
                            string.Empty,
                            fitted,
                            null,
                            seq);
                    }
                }
            }

            // DIBV5 is tried before plain DIB; both need at least 40 bytes, the size of a
            // BITMAPINFOHEADER, before conversion to PNG, and the second FitToPngCap argument is
            // false here where it is true for PNG input.
            if (IsClipboardFormatAvailable(CF_DIBV5))
            {
                byte[]? dibv5 = ReadClipboardFormatBytes(CF_DIBV5);
                if (dibv5 is not null && dibv5.Length >= 40)
                {
                    byte[]? fitted = ClipboardImageCodec.FitToPngCap(dibv5, false, ClipboardPayloadModel.MaxImageBytes);
                    if (fitted is not null && fitted.Length > 0)
                    {
                        return new ClientClipboardSnapshot(
                            ClipboardPayloadKind.PngImage,
                            string.Empty,
                            fitted,
                            null,
                            seq);
                    }
                }
            }

            if (IsClipboardFormatAvailable(CF_DIB))
            {
                byte[]? dib = ReadClipboardFormatBytes(CF_DIB);
                if (dib is not null && dib.Length >= 40)
                {
                    byte[]? fitted = ClipboardImageCodec.FitToPngCap(dib, false, ClipboardPayloadModel.MaxImageBytes);
                    if (fitted is not null && fitted.Length > 0)
                    {
                        return new ClientClipboardSnapshot(
                            ClipboardPayloadKind.PngImage,
                            string.Empty,
                            fitted,
                            null,
                            seq);
                    }
                }
            }

            // RTF is checked before plain text so formatting is kept; any Unicode text on the
            // clipboard is carried along in Text as the plain counterpart.
            if (_cfRtf != 0 && IsClipboardFormatAvailable(_cfRtf))
            {
                byte[]? rtfRaw = ReadClipboardFormatBytes(_cfRtf);
                if (rtfRaw is { Length: > 0 })
                {
                    // Trailing NUL bytes are trimmed, since the copy holds the terminator and the
                    // block can be larger than the string. Example: a 120-byte block whose last
                    // three bytes are 0 gives end = 117 and a 117-byte slice.
                    int end = rtfRaw.Length;
                    while (end > 0 && rtfRaw[end - 1] == 0)
                    {
                        end--;
                    }

                    // RTF that is empty after trimming or larger than MaxRtfBytes is skipped, and
                    // the clipboard is then tried as plain text.
                    if (end > 0 && end <= ClipboardPayloadModel.MaxRtfBytes)
                    {
                        byte[] rtfBytes = end == rtfRaw.Length
                            ? rtfRaw
                            : rtfRaw[..end];
                        string plain = IsClipboardFormatAvailable(CF_UNICODETEXT)
                            ? ReadUnicodeTextCore() ?? string.Empty
                            : string.Empty;
                        // Over-long plain text is cut instead of dropping the whole RTF snapshot;
                        // the RTF bytes are already within their own cap.
                        if (!ClipboardPayloadGuard.IsTextWithinLimit(
                                plain,
                                out _,
                                ClipboardPayloadModel.MaxTextBytes))
                        {
                            plain = TruncateUtf8(plain, ClipboardPayloadModel.MaxTextBytes);
                        }

                        return new ClientClipboardSnapshot(
                            ClipboardPayloadKind.Rtf,
                            plain,
                            rtfBytes,
                            null,
                            seq);
                    }
                }
            }

            if (IsClipboardFormatAvailable(CF_UNICODETEXT))
            {
                string? text = ReadUnicodeTextCore();
                if (!string.IsNullOrEmpty(text))
                {
                    return new ClientClipboardSnapshot(
                        ClipboardPayloadKind.Text,
                        text,
                        null,
                        null,
                        seq);
                }
            }

            // No supported format produced usable content.
            return null;
        }
        finally
        {
            // Runs on every path after a successful open, including the early returns, so the
            // clipboard is not left held by this process.
            CloseClipboard();
        }
    }

    /// <summary>
    /// Dispatches on payload kind; each writer opens and closes the clipboard itself. RTF without
    /// bytes degrades to plain text and returns false when that text is empty too; a PNG with no
    /// bytes and every other kind, Files included, return false here.
    /// </summary>
    public static bool WritePayload(Window ownerWindow, ClipboardPayloadModel payload)
    {
        // This handle becomes the clipboard owner when a writer empties the clipboard.
        nint hwnd = new WindowInteropHelper(ownerWindow).Handle;
        return payload.Kind switch
        {
            ClipboardPayloadKind.Text => WriteText(hwnd, payload.Text),
            ClipboardPayloadKind.Rtf when payload.BinaryData is { Length: > 0 } =>
                WriteRtf(hwnd, payload.BinaryData!, payload.Text),
            ClipboardPayloadKind.Rtf => !string.IsNullOrEmpty(payload.Text) && WriteText(hwnd, payload.Text),
            ClipboardPayloadKind.PngImage when payload.BinaryData is { Length: > 0 } =>
                WritePngImage(hwnd, payload.BinaryData!),
            _ => false,
        };
    }

    /// <summary>Publishes CF_HDROP (+ preferred drop effect) for the given paths.</summary>
    public static bool WriteFiles(Window ownerWindow, IReadOnlyList<string> topLevelPaths)
    {
        if (topLevelPaths is null || topLevelPaths.Count == 0)
        {
            return false;
        }

        EnsureRegisteredFormats();
        nint hwnd = new WindowInteropHelper(ownerWindow).Handle;
        if (!TryOpenClipboardWithRetry(hwnd))
        {
            return false;
        }

        try
        {
            // EmptyClipboard discards the previous contents and makes the opening window the
            // owner; every format must be set after it within the same open session.
            if (!EmptyClipboard())
            {
                return false;
            }

            // The blob is the CF_HDROP layout built by Win32DropFilesCodec; if it cannot be
            // placed, the whole call reports failure.
            byte[] dropBlob = Win32DropFilesCodec.BuildDropFilesBlob(topLevelPaths);
            if (!SetClipboardFormatBytes(CF_HDROP, dropBlob))
            {
                return false;
            }

            // The drop effect is optional: the result stays true whether or not it is set, since
            // CF_HDROP alone carries the paths.
            if (_cfPreferredDropEffect != 0)
            {
                SetClipboardFormatBytes(_cfPreferredDropEffect, Win32DropFilesCodec.BuildPreferredDropEffectCopy());
            }

            return true;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>
    /// Writes only CF_UNICODETEXT; a null string is written as an empty, terminated string.
    /// </summary>
    private static bool WriteText(nint hwnd, string text)
    {
        if (!TryOpenClipboardWithRetry(hwnd))
        {
            return false;
        }

        try
        {
            if (!EmptyClipboard())
            {
                return false;
            }

            return SetUnicodeTextCore(text ?? string.Empty);
        }
        finally
        {
            CloseClipboard();
        }
    }

    private static bool WriteRtf(nint hwnd, byte[] rtfBytes, string plainFallback)
    {
        EnsureRegisteredFormats();
        if (!TryOpenClipboardWithRetry(hwnd))
        {
            return false;
        }

        try
        {
            if (!EmptyClipboard())
            {
                return false;
            }

            // Success means at least one of RTF or plain text was published, so an unregistered
            // RTF id still leaves a usable text clipboard.
            bool any = false;
            if (_cfRtf != 0)
            {
                // Re-adds the single NUL terminator that ReadClipboard trims. Example: 117 RTF
                // bytes become a 118-byte block.
                byte[] withNul = new byte[rtfBytes.Length + 1];
                Buffer.BlockCopy(rtfBytes, 0, withNul, 0, rtfBytes.Length);
                any |= SetClipboardFormatBytes(_cfRtf, withNul);
            }

            if (!string.IsNullOrEmpty(plainFallback))
            {
                any |= SetUnicodeTextCore(plainFallback);
            }

            return any;
        }
        finally
        {
            CloseClipboard();
        }
    }

    /// <summary>
    /// Publishes PNG and, when the PNG decodes, DIBV5 and DIB built from the same RGBA pixels, so
    /// readers that only take bitmaps still get an image; success means at least one format was
    /// set.
    /// </summary>
    private static bool WritePngImage(nint hwnd, byte[] pngBytes)
    {
        EnsureRegisteredFormats();
        if (!TryOpenClipboardWithRetry(hwnd))
        {
            return false;
        }

        try
        {
            if (!EmptyClipboard())
            {
                return false;
            }

            bool any = false;
            if (_cfPng != 0)
            {
                any |= SetClipboardFormatBytes(_cfPng, pngBytes);
            }

            if (ClipboardImageCodec.TryDecodePngToRgba(pngBytes, out int pw, out int ph, out byte[]? rgba))
            {
                any |= SetClipboardFormatBytes(
                    CF_DIBV5,
                    ClipboardImageCodec.BuildDibV5FromRgba(rgba.AsSpan(), pw, ph));
                any |= SetClipboardFormatBytes(
                    CF_DIB,
                    ClipboardImageCodec.BuildDibFromRgba(rgba.AsSpan(), pw, ph));
            }

            return any;
        }
        finally
        {
            CloseClipboard();
        }
    }

    private static bool TryOpenClipboardWithRetry(nint ownerHwnd)
    {
        // Six attempts with a 12 ms pause after each failure, so a busy clipboard costs at most 72
        // ms of sleeping before giving up; the calling thread is blocked meanwhile.
        for (int i = 0; i < 6; i++)
        {
            if (OpenClipboard(ownerHwnd))
            {
                return true;
            }

            Thread.Sleep(12);
        }

        return false;
    }

    /// <summary>
    /// Caller must already hold the clipboard open. Reads UTF-16 up to the first NUL and returns
    /// null when the format is absent or the handle cannot be locked; the handle stays owned by the
    /// clipboard, so it is only unlocked, never freed.
    /// </summary>
    private static string? ReadUnicodeTextCore()
    {
        nint hMem = GetClipboardData(CF_UNICODETEXT);
        if (hMem == nint.Zero)
        {
            return null;
        }

        nint locked = GlobalLock(hMem);
        if (locked == nint.Zero)
        {
            return null;
        }

        try
        {
            return Marshal.PtrToStringUni(locked);
        }
        finally
        {
            GlobalUnlock(hMem);
        }
    }

    /// <summary>
    /// Copies the whole global block for a format while the clipboard is open; the copy can run
    /// past the real data, which callers trim or parse around.
    /// </summary>
    private static byte[]? ReadClipboardFormatBytes(uint format)
    {
        nint hMem = GetClipboardData(format);
        if (hMem == nint.Zero)
        {
            return null;
        }

        ulong sz = GlobalSize(hMem).ToUInt64();
        // Empty blocks and blocks over 67108864 bytes are refused with null, which also keeps the
        // int cast below in range.
        if (sz == 0 || sz > 67108864)
        {
            return null;
        }

        nint locked = GlobalLock(hMem);
        if (locked == nint.Zero)
        {
            return null;
        }

        try
        {
            int n = (int)sz;
            byte[] buf = new byte[n];
            Marshal.Copy(locked, buf, 0, n);
            return buf;
        }
        finally
        {
            GlobalUnlock(hMem);
        }
    }

    private static bool SetUnicodeTextCore(string text)
    {
        // CF_UNICODETEXT needs a terminating NUL. Example: "hi" becomes 6 bytes, two UTF-16 code
        // units plus a 2-byte zero.
        byte[] utf16 = System.Text.Encoding.Unicode.GetBytes(text + '\0');
        return SetClipboardFormatBytes(CF_UNICODETEXT, utf16);
    }

    /// <summary>
    /// Copies bytes into a fresh global block and hands it to the clipboard. The block is freed
    /// here only on failure; once SetClipboardData succeeds the system owns it and it must not be
    /// freed.
    /// </summary>
    private static bool SetClipboardFormatBytes(uint format, byte[] bytes)
    {
        nint hMem = GlobalAlloc(GHND, (nuint)bytes.Length);
        if (hMem == nint.Zero)
        {
            return false;
        }

        nint locked = GlobalLock(hMem);
        if (locked == nint.Zero)
        {
            GlobalFree(hMem);
            return false;
        }

        try
        {
            Marshal.Copy(bytes, 0, locked, bytes.Length);
        }
        finally
        {
            GlobalUnlock(hMem);
        }

        if (SetClipboardData(format, hMem) == nint.Zero)
        {
            GlobalFree(hMem);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Cuts text to at most maxBytes of UTF-8 without splitting a character; text already within
    /// the limit is returned unchanged.
    /// </summary>
    private static string TruncateUtf8(string text, int maxBytes)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(text);
        if (utf8.Length <= maxBytes)
        {
            return text;
        }

        int cut = maxBytes;
        // Bytes of the form 10xxxxxx continue a character, so the cut moves back to a lead byte.
        // Example: "aé" is 61 C3 A9; with maxBytes 2, utf8[2] is A9, a continuation, so cut
        // becomes 1 and the result is "a".
        while (cut > 0 && (utf8[cut] & 0xC0) == 0x80)
        {
            cut--;
        }

        return System.Text.Encoding.UTF8.GetString(utf8, 0, cut);
    }
}
