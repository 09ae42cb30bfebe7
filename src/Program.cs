/*
 * Loads a package from the path on the command line, or from a trailer appended to the running
 * executable, and passes the whole buffer to the native validator. Only after a zero status does
 * it play the splash window and read the root record to find the payload. The payload's first byte
 * chooses the route: a 256-bit number printed in decimal and hex, or an inline block that the VM
 * runs, that opens as HTML or that prints as text. Anything else gets a generic summary. Helper
 * readers decode fixed little-endian fields straight from the byte array, and the exit code
 * reports usage, refusal or failure.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Native entry points: the package validator, and the Win32 call that widens the DLL search path
/// so the validator's library can be found.
/// </summary>
internal static class RalnoTorRuntimeNative
{
    /// <summary>
    /// Receives the whole package and its length; Run treats a return of 0 as accepted and any
    /// other value as both the refusal status and the exit code.
    /// </summary>
    [DllImport("RalnoTor.dll")]
    internal static extern int RalnoTor_ValidateBuffer([In] byte[] buffer, UInt64 bufferLen);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetDllDirectory(string path);

    /// <summary>
    /// Probes the candidate folders in order and hands the first one holding RalnoTor.dll to
    /// SetDllDirectory; if none holds it, the search path is left as it was. It has to run before
    /// the first call to RalnoTor_ValidateBuffer, since that call is what loads the library.
    /// </summary>
    internal static void AddSearchPath()
    {
        string selfPath = Assembly.GetExecutingAssembly().Location;
        // When no directory can be taken from the assembly location, the app base directory is
        // used instead.
        string selfDir = Path.GetDirectoryName(selfPath) ?? AppDomain.CurrentDomain.BaseDirectory;
        string selfStem = Path.GetFileNameWithoutExtension(selfPath);
        // Order decides the winner: the folder named after this executable's own stem is tried
        // before the shared bin and staging layouts, and only the last entry depends on the
        // current working directory.
        string[] candidates = new string[] {
            Path.Combine(selfDir, selfStem + ".runtime", "bin", "x64"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "x64"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "bin", "x64"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "dist", "stage", "bin", "x64"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dist", "stage", "bin", "x64"),
            Path.Combine(Environment.CurrentDirectory, "dist", "stage", "bin", "x64")
        };
        for (int i = 0; i < candidates.Length; i++)
        {
            // GetFullPath collapses the ".." segments so SetDllDirectory receives an absolute
            // path.
            string full = Path.GetFullPath(candidates[i]);
            if (File.Exists(Path.Combine(full, "RalnoTor.dll")))
            {
                SetDllDirectory(full);
                return;
            }
        }
    }
}

internal static class Program
{
    /// <summary>
    /// Root payload tags, compared with the first byte of the root payload.
    /// </summary>
    private const byte TagU256 = 19;
    private const byte TagBytesInline = 50;

    /// <summary>
    /// Four ASCII bytes that must open the 12-byte trailer at the end of the executable for an
    /// appended package to be recognised.
    /// </summary>
    private static readonly byte[] EmbeddedExeMagic = Encoding.ASCII.GetBytes("CBEX");

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    [STAThread]
    public static int Main(string[] args)
    {
        return Run(args);
    }

    /// <summary>
    /// Exit codes: 10 when no usable input is given, the validator's own status when it refuses, 8
    /// when anything throws during launch, otherwise 0.
    /// </summary>
    private static int Run(string[] args)
    {
        // Both steps run before argument parsing; the search path in particular must be set before
        // the validator is first called.
        StartRuntimeProfileOptimization();
        RalnoTorRuntimeNative.AddSearchPath();
        bool wait = false;
        bool dryRun = false;
        string path = null;
        byte[] embeddedPackage = null;
        bool embedded = false;
        // Flags match case-insensitively in either /x or --x form and may appear anywhere; the
        // first other argument becomes the package path and any further ones are ignored.
        for (int i = 0; args != null && i < args.Length; i++)
        {
            if (String.Equals(args[i], "/wait", StringComparison.OrdinalIgnoreCase) || String.Equals(args[i], "--wait", StringComparison.OrdinalIgnoreCase))
            {
                wait = true;
            }
            else if (String.Equals(args[i], "/dry-run", StringComparison.OrdinalIgnoreCase) || String.Equals(args[i], "--dry-run", StringComparison.OrdinalIgnoreCase))
            {
                dryRun = true;
            }
            else if (path == null)
            {
                path = args[i];
            }
        }
        // The appended package is only looked for when no path was given, so an explicit file
        // always wins. In this mode waiting is switched off and path is set to the executable
        // itself, which then names the output and the UI file.
        if (String.IsNullOrEmpty(path) && TryReadEmbeddedPackage(out embeddedPackage))
        {
            embedded = true;
            wait = false;
            path = Assembly.GetExecutingAssembly().Location;
        }

        // The existence check is skipped for an embedded package because its bytes are already in
        // memory.
        if (String.IsNullOrEmpty(path) || (embeddedPackage == null && !File.Exists(path)))
        {
            ReportError("RalnoTor Runtime\r\nUsage: \"RalnoTor Runtime.exe\" [/wait] [/dry-run] app.cba", false);
            Pause(wait);
            return 10;
        }

        try
        {
            byte[] bytes = embeddedPackage != null ? embeddedPackage : File.ReadAllBytes(path);
            // The whole buffer is validated before any offset inside it is read. The header reads
            // below have no bounds checks of their own, so a field out of range ends in the catch
            // with exit code 8.
            int code = RalnoTorRuntimeNative.RalnoTor_ValidateBuffer(bytes, (UInt64)bytes.LongLength);
            if (code != 0)
            {
                ReportError("RalnoTor Runtime refused to launch this file.\r\nValidation status: " + code.ToString(CultureInfo.InvariantCulture), embedded);
                Pause(wait);
                return code;
            }

            // The splash only runs once validation has succeeded, so a refused file never shows
            // it.
            PlayRalnoTorIntro(dryRun);
            int payloadOffset = GetRootPayloadOffset(bytes);
            int payloadLength = GetRootPayloadLength(bytes);
            // Any tag other than the two handled ones falls through to the generic summary below,
            // and so does an inline payload that no route accepts.
            byte tag = bytes[payloadOffset];
            if (tag == TagU256)
            {
                ApplyGuardedResourcePolicy();
                LaunchConsoleU256(path, bytes, payloadOffset, payloadLength);
                Pause(wait);
                return 0;
            }
            if (tag == TagBytesInline)
            {
                if (TryLaunchInlinePayload(path, bytes, payloadOffset, payloadLength, wait, dryRun))
                {
                    return 0;
                }
            }

            Console.WriteLine("RALNOTOR APP LAUNCHED");
            Console.WriteLine();
            Console.WriteLine("File: " + path);
            Console.WriteLine("Bytes: " + bytes.LongLength.ToString(CultureInfo.InvariantCulture));
            Console.WriteLine("Root tag: 0x" + tag.ToString("X2", CultureInfo.InvariantCulture));
            Console.WriteLine();
            Console.WriteLine("Runtime status: validated app artifact.");
            Pause(wait);
            return 0;
        }
        catch (Exception ex)
        {
            // Only the exception message is shown, and code 8 sets this apart from a validator
            // refusal unless the validator itself returns 8.
            ReportError("RalnoTor Runtime failed to launch.\r\n" + ex.Message, embedded);
            Pause(wait);
            return 8;
        }
    }

    /// <summary>
    /// Starts multicore JIT profiling with a profile kept under the user's local application data
    /// folder. Any failure, such as a folder that cannot be created, is swallowed so startup
    /// continues without it.
    /// </summary>
    private static void StartRuntimeProfileOptimization()
    {
        try
        {
            string profileRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalnoTor", "RuntimeProfile");
            Directory.CreateDirectory(profileRoot);
            ProfileOptimization.SetProfileRoot(profileRoot);
            ProfileOptimization.StartProfile("RalnoTorRuntime.startup.profile");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Expects the executable to end with a 12-byte trailer: the magic bytes, then a 64-bit length
    /// in the machine's byte order, with the package itself directly before the trailer. Example: a
    /// 10,000-byte file gives trailerOffset 9988, and a length of 1000 copies bytes 8988 through
    /// 9987. Any read error returns false.
    /// </summary>
    private static bool TryReadEmbeddedPackage(out byte[] package)
    {
        package = null;
        string selfPath = Assembly.GetExecutingAssembly().Location;
        try
        {
            byte[] all = File.ReadAllBytes(selfPath);
            if (all.Length < 12) return false;
            int trailerOffset = all.Length - 12;
            for (int i = 0; i < EmbeddedExeMagic.Length; i++)
            {
                if (all[trailerOffset + i] != EmbeddedExeMagic[i]) return false;
            }
            long len = BitConverter.ToInt64(all, trailerOffset + 4);
            // Lengths under 417, or longer than everything before the trailer, are rejected; the
            // upper bound also keeps the int casts below in range.
            if (len < 417 || len > trailerOffset) return false;
            package = new byte[(int)len];
            Array.Copy(all, trailerOffset - (int)len, package, 0, package.Length);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Always writes to standard error. A message box with the error icon (0x10) is added only for
    /// an embedded package or when the executable's file name contains "Game Host"; a failing
    /// message box call is ignored.
    /// </summary>
    private static void ReportError(string message, bool embedded)
    {
        Console.Error.WriteLine(message);
        string stem = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
        if (!embedded && stem.IndexOf("Game Host", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return;
        }
        try
        {
            MessageBoxW(IntPtr.Zero, message, "RalnoTor Runtime", 0x00000010);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Needs at least 33 bytes: the tag plus the 32 value bytes read from the byte after the tag.
    /// </summary>
    private static void LaunchConsoleU256(string path, byte[] bytes, int payloadOffset, int payloadLength)
    {
        if (payloadLength < 33)
        {
            throw new InvalidDataException("The u256 payload is incomplete.");
        }
        BigInteger value = ReadU256(bytes, payloadOffset + 1);
        Console.WriteLine("RALNOTOR APP LAUNCHED");
        Console.WriteLine();
        Console.WriteLine("File: " + path);
        Console.WriteLine("Bytes: " + bytes.LongLength.ToString(CultureInfo.InvariantCulture));
        Console.WriteLine("Root tag: 0x" + TagU256.ToString("X2", CultureInfo.InvariantCulture));
        Console.WriteLine();
        Console.WriteLine("App result u256");
        Console.WriteLine("Decimal: " + value.ToString(CultureInfo.InvariantCulture));
        Console.WriteLine("Hex: 0x" + ToHex256(value));
        Console.WriteLine();
        Console.WriteLine("Runtime status: launched and validated.");
    }

    /// <summary>
    /// The payload is laid out as the tag byte, a 64-bit little-endian inner length at offset 1,
    /// and the inner data from offset 33; bytes 9 to 32 are not read. Returns false only when the
    /// inner data is neither VM bytecode nor CBUI or CBOUT text, which leaves Run to print the
    /// summary.
    /// </summary>
    private static bool TryLaunchInlinePayload(string path, byte[] bytes, int payloadOffset, int payloadLength, bool wait, bool dryRun)
    {
        if (payloadLength < 33)
        {
            throw new InvalidDataException("The inline payload is incomplete.");
        }
        ulong innerLength = ReadUInt64(bytes, payloadOffset + 1);
        if (innerLength > int.MaxValue)
        {
            throw new InvalidDataException("The inline payload is too large for this runtime.");
        }
        int innerOffset = payloadOffset + 33;
        // The first test keeps the inner data inside the declared payload and the second keeps it
        // inside the array. The second is written as a subtraction so innerOffset plus innerLength
        // is never computed and cannot overflow. Example: payloadOffset 500 and payloadLength 133
        // allow innerLength up to 100, at offsets 533 to 632, while 101 is rejected.
        if ((int)innerLength > payloadLength - 33 || innerOffset > bytes.Length - (int)innerLength)
        {
            throw new InvalidDataException("The inline payload length is invalid.");
        }

        byte[] inner = new byte[(int)innerLength];
        Array.Copy(bytes, innerOffset, inner, 0, (int)innerLength);
        // VM bytecode is checked first, so the text headers are only tried when IsExecutable
        // rejects the buffer. After the VM runs, HTML output takes precedence over a native
        // window, and only the plain-console case pauses.
        if (RalnoTorVmRuntime.IsExecutable(inner))
        {
            CbVmRunResult result = RalnoTorVmRuntime.Execute(inner, Console.In, Console.Out, dryRun);
            if (!String.IsNullOrEmpty(result.UiHtml))
            {
                LaunchUi(path, result.UiHtml, dryRun);
            }
            else if (result.NativeUiUsed)
            {
                Console.WriteLine(dryRun ? "RalnoTor Runtime verified the native app UI." : "RalnoTor Runtime closed the native app UI.");
                Console.WriteLine("File: " + path);
                Console.WriteLine("Window: " + result.NativeUiTitle);
                if (!String.IsNullOrEmpty(result.NativeUiFramePath)) Console.WriteLine("Preview: " + result.NativeUiFramePath);
            }
            else
            {
                // A saved value is printed only when it exists and its kind is not Null.
                if (result.SavedValue != null && result.SavedValue.Kind != CbValueKind.Null)
                {
                    Console.WriteLine("Saved: " + RalnoTorVmRuntime.FormatValue(result.SavedValue));
                }
                Pause(wait);
            }
            return true;
        }
        // The header is compared on the decoded string. Its characters are ASCII, so the skips of
        // 5, 6 or 7 characters equal the byte lengths of "CBUI\n", "CBUI\r\n", "CBOUT\n" and
        // "CBOUT\r\n".
        string text = Encoding.UTF8.GetString(inner);
        if (text.StartsWith("CBUI\r\n", StringComparison.Ordinal) || text.StartsWith("CBUI\n", StringComparison.Ordinal))
        {
            ApplyGuardedResourcePolicy();
            int skipUi = text.StartsWith("CBUI\r\n", StringComparison.Ordinal) ? 6 : 5;
            LaunchUi(path, text.Substring(skipUi), dryRun);
            return true;
        }
        if (text.StartsWith("CBOUT\r\n", StringComparison.Ordinal) || text.StartsWith("CBOUT\n", StringComparison.Ordinal))
        {
            ApplyGuardedResourcePolicy();
            int skipLen = text.StartsWith("CBOUT\r\n", StringComparison.Ordinal) ? 7 : 6;
            Console.Write(text.Substring(skipLen));
            // Looks at the whole text, header included, and adds a final newline only when it
            // lacks one, so the pause prompt starts on its own line.
            if (!text.EndsWith("\n", StringComparison.Ordinal)) Console.WriteLine();
            Pause(wait);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Calls the CPU budget before the RAM budget; used on the u256, CBUI and CBOUT routes but not
    /// before VM execution.
    /// </summary>
    private static void ApplyGuardedResourcePolicy()
    {
        CbRuntimeResourcePolicy.ApplyCpuBudget();
        CbRuntimeResourcePolicy.ApplyRamBudget();
    }

    /// <summary>
    /// With dryRun it prints one line and shows no window. Otherwise it shows a borderless 560 by
    /// 280 window that ShowDialog keeps open until the timer closes it. If the window cannot be
    /// shown, a plain text line is printed instead.
    /// </summary>
    private static void PlayRalnoTorIntro(bool dryRun)
    {
        if (dryRun)
        {
            Console.WriteLine("RalnoTor intro: verified.");
            return;
        }

        try
        {
            Application.EnableVisualStyles();
            using (Form intro = new Form())
            {
                intro.FormBorderStyle = FormBorderStyle.None;
                intro.StartPosition = FormStartPosition.CenterScreen;
                intro.Width = 560;
                intro.Height = 280;
                intro.ShowInTaskbar = false;
                intro.BackColor = Color.FromArgb(9, 18, 24);
                intro.Opacity = 0.98;
                // Shared by both handlers: the timer increments it and the paint handler turns it
                // into the bar width.
                int ticks = 0;
                intro.Paint += delegate(object sender, PaintEventArgs e) {
                    Rectangle r = intro.ClientRectangle;
                    using (LinearGradientBrush bg = new LinearGradientBrush(r, Color.FromArgb(94, 225, 240), Color.FromArgb(100, 241, 172), LinearGradientMode.ForwardDiagonal))
                        e.Graphics.FillRectangle(bg, r);
                    using (SolidBrush shade = new SolidBrush(Color.FromArgb(88, 4, 14, 20)))
                        e.Graphics.FillRectangle(shade, r);
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    Rectangle cube = new Rectangle(56, 58, 82, 82);
                    using (SolidBrush p = new SolidBrush(Color.FromArgb(0xE8, 255, 255, 255)))
                        e.Graphics.FillRectangle(p, cube);
                    using (Pen pen = new Pen(Color.FromArgb(6, 80, 68), 4)) {
                        e.Graphics.DrawRectangle(pen, cube);
                        e.Graphics.DrawLine(pen, cube.Left + 22, cube.Top + 18, cube.Left + 22, cube.Bottom - 18);
                        e.Graphics.DrawLine(pen, cube.Right - 22, cube.Top + 18, cube.Right - 22, cube.Bottom - 18);
                    }
                    using (Font title = new Font("Segoe UI", 31, FontStyle.Bold))
                    using (Font sub = new Font("Consolas", 12, FontStyle.Bold))
                    using (SolidBrush ink = new SolidBrush(Color.White))
                    using (SolidBrush dark = new SolidBrush(Color.FromArgb(0xE1, 6, 16, 21))) {
                        e.Graphics.DrawString("RalnoTor", title, ink, 160, 66);
                        e.Graphics.DrawString("Runtime starting package...", sub, dark, 164, 128);
                    }
                    // The bar starts at 40 pixels and grows 16 per tick up to its 420-pixel track;
                    // tick 10 gives 200, and from tick 24 (which would be 424) it stays full.
                    int progress = Math.Min(420, 40 + ticks * 16);
                    using (SolidBrush track = new SolidBrush(Color.FromArgb(0x64, 255, 255, 255)))
                    using (SolidBrush fill = new SolidBrush(Color.FromArgb(206, 229, 92))) {
                        e.Graphics.FillRectangle(track, 70, 205, 420, 10);
                        e.Graphics.FillRectangle(fill, 70, 205, progress, 10);
                    }
                };
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer())
                {
                    // 34 ticks at 32 ms keep the splash up for roughly 1.1 seconds; the timer is
                    // stopped before Close so no further tick reaches the closed form.
                    timer.Interval = 32;
                    timer.Tick += delegate {
                        ticks++;
                        intro.Invalidate();
                        if (ticks >= 34)
                        {
                            timer.Stop();
                            intro.Close();
                        }
                    };
                    timer.Start();
                    intro.ShowDialog();
                }
            }
        }
        catch
        {
            Console.WriteLine("RALNOTOR INTRO");
        }
    }

    /// <summary>
    /// Writes the HTML to the temp folder as the package's file name with .html, in UTF-8 without a
    /// byte-order mark, replacing any earlier file of that name. With dryRun it stops before
    /// opening the file. Otherwise UseShellExecute hands it to whatever program is registered for
    /// .html files.
    /// </summary>
    private static void LaunchUi(string path, string html, bool dryRun)
    {
        string root = Path.Combine(Path.GetTempPath(), "RalnoTor", "runtime-ui");
        Directory.CreateDirectory(root);
        string htmlPath = Path.Combine(root, Path.GetFileNameWithoutExtension(path) + ".html");
        File.WriteAllText(htmlPath, html, new UTF8Encoding(false));
        if (!dryRun)
        {
            ProcessStartInfo psi = new ProcessStartInfo(htmlPath);
            psi.UseShellExecute = true;
            Process.Start(psi);
        }
        Console.WriteLine(dryRun ? "RalnoTor Runtime detected the app UI." : "RalnoTor Runtime launched the app UI.");
        Console.WriteLine("File: " + path);
        Console.WriteLine("UI: " + htmlPath);
    }

    /// <summary>
    /// Reads the root position at byte 48 and a count at byte 144, steps that many 128-byte records
    /// past the root, and reads the payload offset at byte 16 of the record reached. Example: root
    /// 200 and count 2 give a record at 456 and the offset at 472. The checked context also covers
    /// the int casts, so out-of-range values throw OverflowException, which Run turns into exit
    /// code 8.
    /// </summary>
    private static int GetRootPayloadOffset(byte[] bytes)
    {
        ulong root = ReadUInt64(bytes, 48);
        ulong rootLength = ReadUInt64(bytes, 144);
        ulong child = checked(root + (rootLength * 128UL));
        return checked((int)ReadUInt64(bytes, (int)child + 16));
    }

    /// <summary>
    /// Finds the same record as GetRootPayloadOffset but reads the length at byte 48 of it; with
    /// root 200 and count 2 that is byte 504. Both methods must locate the record the same way.
    /// </summary>
    private static int GetRootPayloadLength(byte[] bytes)
    {
        ulong root = ReadUInt64(bytes, 48);
        ulong rootLength = ReadUInt64(bytes, 144);
        ulong child = checked(root + (rootLength * 128UL));
        return checked((int)ReadUInt64(bytes, (int)child + 48));
    }

    /// <summary>
    /// Little-endian regardless of the machine's byte order; an offset fewer than 8 bytes from the
    /// end throws IndexOutOfRangeException.
    /// </summary>
    private static ulong ReadUInt64(byte[] bytes, int offset)
    {
        return ((ulong)bytes[offset + 0])
            | ((ulong)bytes[offset + 1] << 8)
            | ((ulong)bytes[offset + 2] << 16)
            | ((ulong)bytes[offset + 3] << 24)
            | ((ulong)bytes[offset + 4] << 32)
            | ((ulong)bytes[offset + 5] << 40)
            | ((ulong)bytes[offset + 6] << 48)
            | ((ulong)bytes[offset + 7] << 56);
    }

    /// <summary>
    /// The extra 33rd byte stays zero and acts as a sign byte, so BigInteger reads the 32 bytes as
    /// unsigned: all 0xFF bytes give 2^256 - 1, not -1.
    /// </summary>
    private static BigInteger ReadU256(byte[] bytes, int offset)
    {
        byte[] le = new byte[33];
        Array.Copy(bytes, offset, le, 0, 32);
        return new BigInteger(le);
    }

    /// <summary>
    /// Always yields 64 uppercase hex digits. ToByteArray can return fewer than 32 bytes or an
    /// added sign byte, so the loop reads bytes 31 down to 0 and pads missing ones with zero. For
    /// example, 255 gives {FF, 00} and prints as 62 zeros followed by FF.
    /// </summary>
    private static string ToHex256(BigInteger value)
    {
        byte[] le = value.ToByteArray();
        StringBuilder sb = new StringBuilder(64);
        for (int i = 31; i >= 0; i--)
        {
            byte b = i < le.Length ? le[i] : (byte)0;
            sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// Waits only when asked and when input is not redirected. If ReadKey throws
    /// InvalidOperationException because no console is attached, that is treated as no wait.
    /// </summary>
    private static void Pause(bool wait)
    {
        if (!wait) return;
        if (Console.IsInputRedirected) return;
        Console.WriteLine();
        Console.Write("Press any key to close...");
        try
        {
            Console.ReadKey(true);
        }
        catch (InvalidOperationException)
        {
            return;
        }
        Console.WriteLine();
    }
}
