/*
 * Keeps a 32-bit top-down DIB section as an off-screen backbuffer for one window and copies it to
 * the window on each swap. The window comes from CbRasterBridge, or from a WinForms CanvasForm
 * when the bridge returns no handle. Draw calls either queue CbGpuRenderCommand records and
 * procedural CbGpuRenderOperation records, or paint straight into the pixels through GDI or
 * pointer loops. FlushRenderCommands sends the queue to CbGpuBridge when the batch is large and
 * nothing was painted on the CPU this frame; otherwise it tries the CbRasterBridge paths and then
 * managed loops. Per-frame flags are reset by Clear, which InitWindow and HandleEvents call, so
 * each frame is expected to run HandleEvents, then draw calls, then SwapBuffers. GDI brushes, pens
 * and fonts are cached per instance and deleted only in Cleanup.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

#nullable disable

// Immediate-mode presentation backend for the Runtime.
internal sealed class CbImmediateUi : IDisposable
{
    /// <summary>
    /// Mirrors the Win32 RECT layout used by FillRect and GetClientRect; Right and Bottom are
    /// exclusive edges, which is why Fill builds them as x + width and y + height.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }

    /// <summary>
    /// Sequential layout matching the Win32 MSG record that PeekMessage fills in the WinForms
    /// fallback message loop.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMessage
    {
        internal IntPtr Window;

        internal uint Message;

        internal IntPtr WParam;

        internal IntPtr LParam;

        internal uint Time;

        internal NativePoint Point;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        internal int X;
        internal int Y;
    }

    /// <summary>
    /// Matches the BITMAPINFOHEADER layout; InitWindow sets only Size, Width, a negative Height,
    /// Planes and BitCount, so Compression stays zero, which means uncompressed pixels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        internal uint Size;

        internal int Width;

        internal int Height;

        internal ushort Planes;

        internal ushort BitCount;

        internal uint Compression;

        internal uint ImageSize;

        internal int XPelsPerMeter;

        internal int YPelsPerMeter;

        internal uint ColorsUsed;

        internal uint ColorsImportant;
    }

    /// <summary>
    /// Header followed by one 32-bit color-table slot, giving the BITMAPINFO shape that
    /// CreateDIBSection reads by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo
    {
        internal BitmapInfoHeader Header;

        internal uint Colors;
    }

    /// <summary>
    /// WinForms fallback window, created only when the native bridge returns no window handle;
    /// Present copies the entire backbuffer onto it on every paint.
    /// </summary>
    private sealed class CanvasForm : Form
    {
        /// <summary>
        /// InitWindow points this at Present; Cleanup sets it back to null, so a paint that arrives
        /// after teardown returns at once.
        /// </summary>
        internal Action<IntPtr> PaintSurface;

        internal CanvasForm()
        {
            // The backbuffer already lives in memoryDc, so a second WinForms buffer would only add
            // another copy per paint.
            DoubleBuffered = false;
            StartPosition = FormStartPosition.CenterScreen;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The complete frame is redrawn immediately; Windows need not erase it first.
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (PaintSurface == null)
            {
                return;
            }

            // The paint Graphics cannot be used while its native DC is held, so the finally block
            // releases it even when Present throws.
            var dc = e.Graphics.GetHdc();
            try
            {
                PaintSurface(dc);
            }
            finally
            {
                e.Graphics.ReleaseHdc(dc);
            }
        }
    }

    private const int CopySource = 13369376; // SRCCOPY
    /// <summary>
    /// Stock-object index passed to GetStockObject for the empty pen, so Ellipse fills the circle
    /// with no outline.
    /// </summary>
    private const int NullPen = 8;
    /// <summary>
    /// Background mode passed to SetBkMode so text glyphs are drawn without filling their character
    /// cells.
    /// </summary>
    private const int Transparent = 1;
    /// <summary>
    /// Stretch mode that Present sets before StretchBlt whenever the backbuffer is scaled.
    /// </summary>
    private const int ColorOnColor = 3;
    /// <summary>
    /// Shape count treated as a large batch. It is the minimum for GPU submission, the point where
    /// star, swarm and generated-command loops switch to Parallel.For, and the row and column cap
    /// for grid and tilemap when uncapped is off.
    /// </summary>
    private const int GpuCommandThreshold = 4096;
    /// <summary>
    /// Flag for PeekMessage so each message it returns is also taken off the thread's queue.
    /// </summary>
    private const uint RemoveMessage = 1;

    [DllImport("user32.dll")]
    private static extern IntPtr GetDC(IntPtr window);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(IntPtr window, IntPtr dc);

    [DllImport("user32.dll")]
    private static extern int FillRect(IntPtr dc, ref NativeRect rect, IntPtr brush);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(IntPtr window, out NativeRect rect);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out NativeMessage message, IntPtr window, uint minimum, uint maximum, uint remove);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref NativeMessage message);

    [DllImport("user32.dll")]
    private static extern IntPtr DispatchMessage(ref NativeMessage message);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr dc);

    /// <summary>
    /// Returns the bitmap handle and, through bits, a pointer to its pixel memory; that pointer
    /// becomes surfaceBits, which FillPixels and ClearPixels write directly.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfo info, uint usage,
        out IntPtr bits, IntPtr section, uint offset);

    [DllImport("gdi32.dll")]
    private static extern IntPtr SelectObject(IntPtr dc, IntPtr value);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr value);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr dc);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateSolidBrush(int color);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreatePen(int style, int width, int color);

    [DllImport("gdi32.dll")]
    private static extern bool MoveToEx(IntPtr dc, int x, int y, IntPtr previous);

    [DllImport("gdi32.dll")]
    private static extern bool LineTo(IntPtr dc, int x, int y);

    /// <summary>
    /// polylinePointCounts gives the point count of each polyline in turn; this class stores 2 in
    /// every entry, so each consecutive point pair is drawn as an independent segment.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern bool PolyPolyline(IntPtr dc, [In] NativePoint[] points,
        [In] uint[] polylinePointCounts, int polylineCount);

    [DllImport("gdi32.dll")]
    private static extern bool Ellipse(IntPtr dc, int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(IntPtr target, int x, int y, int width, int height,
        IntPtr source, int sourceX, int sourceY, int operation);

    [DllImport("gdi32.dll")]
    private static extern bool StretchBlt(IntPtr target, int x, int y, int width, int height,
        IntPtr source, int sourceX, int sourceY, int sourceWidth, int sourceHeight, int operation);

    [DllImport("gdi32.dll")]
    private static extern int SetStretchBltMode(IntPtr dc, int mode);

    [DllImport("gdi32.dll")]
    private static extern IntPtr GetStockObject(int value);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateFontW(int height, int width, int escapement,
        int orientation, int weight, uint italic, uint underline, uint strikeOut,
        uint charSet, uint outputPrecision, uint clipPrecision, uint quality,
        uint pitchAndFamily, string faceName);

    [DllImport("gdi32.dll")]
    private static extern int SetBkMode(IntPtr dc, int mode);

    [DllImport("gdi32.dll")]
    private static extern int SetTextColor(IntPtr dc, int color);

    /// <summary>
    /// Takes a character pointer and a length, so DrawText can pass a pinned string without
    /// building a separate buffer.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern bool TextOutW(IntPtr dc, int x, int y, IntPtr text, int length);

    /// <summary>
    /// In dry runs no native window is requested and the form is never shown. HandleEvents also
    /// requests closing after one frame, and SwapBuffers saves each frame as a PNG.
    /// </summary>
    private readonly bool dryRun;

    /// <summary>
    /// Receives NativeUiUsed and the window title at init and, in dry runs, the path of the saved
    /// preview frame.
    /// </summary>
    private readonly CbVmRunResult result;

    /// <summary>
    /// Gate for every GPU path; when false, EnsureGpuRendererAvailable returns false without
    /// probing and bulk draws stay on CPU paths.
    /// </summary>
    private readonly bool directXGraphics;

    /// <summary>
    /// Allows Parallel.For in the star, swarm and generated-command loops once their count reaches
    /// GpuCommandThreshold.
    /// </summary>
    private readonly bool threadedGraphics;

    /// <summary>
    /// Forwarded to CbRasterBridge.TrySetPresentationMode, and selects which backend label a native
    /// window reports.
    /// </summary>
    private readonly bool adaptivePresentation;

    /// <summary>
    /// Raises the count limits of grid, tilemap, bulk fields and cube field from their fixed caps
    /// to their larger maximums.
    /// </summary>
    private readonly bool uncapped;

    /// <summary>
    /// At least 1 after the constructor clamps it; used as MaxDegreeOfParallelism for every
    /// Parallel.For here.
    /// </summary>
    private readonly int threadCount;

    /// <summary>
    /// Passed unchanged to every CbGpuBridge render call.
    /// </summary>
    private readonly ulong renderBudgetBytes;

    /// <summary>
    /// Solid brushes keyed by the script color value exactly as passed; ColorRef converts the value
    /// only when the brush is created. Entries stay until Cleanup.
    /// </summary>
    private readonly Dictionary<int, IntPtr> brushes = new Dictionary<int, IntPtr>();

    /// <summary>
    /// Pens keyed by color in the high 32 bits and width in the low 32 bits; see PenFor.
    /// </summary>
    private readonly Dictionary<long, IntPtr> pens = new Dictionary<long, IntPtr>();

    /// <summary>
    /// Fonts keyed by pixel size, which DrawText limits to 1..512.
    /// </summary>
    private readonly Dictionary<int, IntPtr> fonts = new Dictionary<int, IntPtr>();

    /// <summary>
    /// Scratch list filled only when procedural operations are expanded for the CPU fallback; the
    /// live explicit queue is gpuSubmitCommands together with queuedRenderCommandCount.
    /// </summary>
    private readonly List<CbGpuRenderCommand> renderCommands = new List<CbGpuRenderCommand>(64);

    /// <summary>
    /// Procedural operations queued this frame. Each records ExplicitOffset, so expansion can
    /// interleave it with explicit commands in the order they were submitted.
    /// </summary>
    private readonly List<CbGpuRenderOperation> renderOperations = new List<CbGpuRenderOperation>(8);

    /// <summary>
    /// Keys currently held, maintained by the form's KeyDown and KeyUp handlers in the WinForms
    /// path.
    /// </summary>
    private readonly HashSet<Keys> keysDown = new HashSet<Keys>();

    /// <summary>
    /// A key is added here on KeyDown only if it was not already held; HandleEvents empties the
    /// set before it pumps messages, so a press stays readable until the next HandleEvents.
    /// </summary>
    private readonly HashSet<Keys> keysPressed = new HashSet<Keys>();

    /// <summary>
    /// Two points per segment: entries i*2 and i*2+1 hold segment i. The array grows through
    /// EnsureLineCapacity together with linePointCounts.
    /// </summary>
    private NativePoint[] linePoints = new NativePoint[0];

    /// <summary>
    /// Every entry is 2, so PolyPolyline treats each point pair as a separate two-point polyline.
    /// </summary>
    private uint[] linePointCounts = new uint[0];

    /// <summary>
    /// Scratch array where AppendGeneratedCommands builds commands before copying them into the
    /// submit queue.
    /// </summary>
    private CbGpuRenderCommand[] generatedCommands = new CbGpuRenderCommand[0];

    /// <summary>
    /// Explicit command queue whose first queuedRenderCommandCount entries are valid. After CPU
    /// expansion it also serves as the submit buffer.
    /// </summary>
    private CbGpuRenderCommand[] gpuSubmitCommands = new CbGpuRenderCommand[0];

    /// <summary>
    /// Array copy of renderOperations, because the bridge calls take an array.
    /// </summary>
    private CbGpuRenderOperation[] gpuSubmitOperations = new CbGpuRenderOperation[0];

    /// <summary>
    /// Projected corners of the cube currently being built by SetCubeLines; bit 0 of the index
    /// selects x, bit 1 selects y and bit 2 selects z.
    /// </summary>
    private readonly int[] cubePointX = new int[8];
    private readonly int[] cubePointY = new int[8];

    /// <summary>
    /// Each pair joins two corners whose indices differ in exactly one bit, which yields the 12
    /// cube edges; for example 0–1 differs in x and 0–4 in z.
    /// </summary>
    private static readonly int[] CubeEdgeA = { 0, 0, 0, 1, 1, 2, 2, 3, 4, 4, 5, 6 };
    private static readonly int[] CubeEdgeB = { 1, 2, 4, 3, 5, 3, 6, 7, 5, 6, 7, 7 };

    /// <summary>
    /// Static, so one lock guards the shared mesh cache across all instances.
    /// </summary>
    private static readonly object ModelWireLock = new object();

    /// <summary>
    /// Keyed case-insensitively by the resolved full path, or by the raw path when it does not
    /// resolve. Entries are never removed, and a failed load caches the fallback cube, so a bad
    /// file is not read again.
    /// </summary>
    private static readonly Dictionary<string, ModelWireMesh> ModelWireCache =
        new Dictionary<string, ModelWireMesh>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Mesh with vertices centered on the origin and scaled to unit span, plus parallel arrays in
    /// which entry i of EdgeA and EdgeB names the two vertex indices of edge i.
    /// </summary>
    private sealed class ModelWireMesh
    {
        internal readonly ModelWireVertex[] Vertices;

        internal readonly int[] EdgeA;

        internal readonly int[] EdgeB;

        internal ModelWireMesh(ModelWireVertex[] vertices, int[] edgeA, int[] edgeB)
        {
            Vertices = vertices;
            EdgeA = edgeA;
            EdgeB = edgeB;
        }
    }

    private struct ModelWireVertex
    {
        internal double X;

        internal double Y;

        internal double Z;

        internal ModelWireVertex(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// Non-zero when the bridge created the window; most input, cursor and presentation code
    /// branches on it to ask the bridge instead of reading local fields.
    /// </summary>
    private IntPtr nativeWindow;

    /// <summary>
    /// DC from GetDC for whichever window is active; Present targets it and Cleanup releases it.
    /// </summary>
    private IntPtr windowDc;

    /// <summary>
    /// Memory DC holding the DIB section, so every GDI call made on it draws into surfaceBits.
    /// </summary>
    private IntPtr memoryDc;

    private IntPtr surfaceBitmap;

    /// <summary>
    /// Pointer to surfaceWidth × surfaceHeight 32-bit pixels, stored row by row from the top.
    /// </summary>
    private IntPtr surfaceBits;

    /// <summary>
    /// Bitmap that was selected in memoryDc before the DIB; Cleanup selects it back before deleting
    /// the DIB.
    /// </summary>
    private IntPtr previousBitmap;

    private CanvasForm form;

    /// <summary>
    /// Last COLORREF passed to SetTextColor. ColorRef never returns -1, so the initial value forces
    /// the first call.
    /// </summary>
    private int selectedTextColor = -1;
    private bool gpuRendererAvailable;
    /// <summary>
    /// Set after the first probe, so CbGpuBridge.TryProbe runs at most once per instance; Cleanup
    /// does not reset it.
    /// </summary>
    private bool gpuProbeComplete;
    /// <summary>
    /// Number of valid entries at the front of gpuSubmitCommands.
    /// </summary>
    private int queuedRenderCommandCount;
    /// <summary>
    /// Sum of the shapes that queued operations will produce. It is added to the explicit count
    /// when choosing GPU submission and sizes the expansion list.
    /// </summary>
    private int gpuEstimatedCommandCount;

    private int surfaceWidth;

    private int surfaceHeight;

    /// <summary>
    /// presentX, presentY, presentWidth and presentHeight hold where the backbuffer was last placed
    /// in the client area; mouse mapping and cursor centering use them.
    /// </summary>
    private int presentX;

    private int presentY;

    private int presentWidth;

    private int presentHeight;

    /// <summary>
    /// Clear color in 0xRRGGBB form. SetBackground only stores it; the next Clear compares it with
    /// surfaceBackgroundColor.
    /// </summary>
    private int background;

    /// <summary>
    /// Raw client coordinates in the WinForms path; the MouseX and MouseY properties map them into
    /// surface pixels.
    /// </summary>
    private int mouseX;

    private int mouseY;

    /// <summary>
    /// Locked-cursor movement accumulated by MouseMove in the WinForms path, reset at the start of
    /// HandleEvents' local message loop.
    /// </summary>
    private int mouseDeltaX;

    private int mouseDeltaY;

    private bool cursorLocked;

    private bool cursorHidden;

    /// <summary>
    /// Latched true by MouseDown and cleared by each SwapBuffers call.
    /// </summary>
    private bool mouseClicked;

    private bool mouseDown;

    private bool closeRequested;

    /// <summary>
    /// Font currently selected in memoryDc; previousFont keeps the font it first replaced, so
    /// Cleanup can restore it.
    /// </summary>
    private IntPtr selectedFont;

    private IntPtr previousFont;

    /// <summary>
    /// Transparent background mode is set once per surface; Cleanup resets the flag.
    /// </summary>
    private bool textModeReady;

    /// <summary>
    /// Set once anything is painted on the CPU side this frame. While set, CanStartGpuBatch and
    /// UseGpuCommandBuffer are false and FlushRenderCommands skips CbGpuBridge, so later shapes
    /// stay on CPU paths layered over earlier ones.
    /// </summary>
    private bool cpuOverlayDrawn;

    /// <summary>
    /// Set by a bulk draw that opens a GPU batch. While set, smaller bulk draws join the batch and
    /// DrawLineBatch or DrawCubeField queue instead of drawing; flushes and Clear reset it.
    /// </summary>
    private bool gpuBatchActive;

    /// <summary>
    /// Parameters of a deferred starfield. Keeping them lets DrawCubeField hand stars and cubes to
    /// one fused bridge call.
    /// </summary>
    private bool pendingStarfield;

    private int pendingStarfieldCount;

    private int pendingStarfieldFrame;

    private int pendingStarfieldColor;

    /// <summary>
    /// Set through SetPlannedWarmups and read once by InitWindow through WarmPlannedSurfacePaths.
    /// </summary>
    private bool plannedTextWarmup;

    private bool plannedLineWarmup;

    private bool plannedCircleWarmup;

    /// <summary>
    /// True while the pixels still hold the previous frame and must be filled with background
    /// before the next CPU draw or present.
    /// </summary>
    private bool surfaceNeedsClear;

    /// <summary>
    /// True while the pixels hold nothing but one background color, which lets Clear skip the next
    /// clear when that color has not changed.
    /// </summary>
    private bool surfaceIsBackground;

    /// <summary>
    /// Color recorded at the last clear, masked to 24 bits so it compares directly with background
    /// &amp; 0xffffff.
    /// </summary>
    private int surfaceBackgroundColor;

    /// <summary>
    /// Label exposed through RendererBackend; InitWindow, the GPU probe and each flush overwrite it
    /// with the path that was actually taken.
    /// </summary>
    private string activeRendererBackend;

    /// <summary>
    /// Stores options only; no window, DC or GDI object exists until InitWindow runs.
    /// </summary>
    internal CbImmediateUi(bool dryRunValue, CbVmRunResult resultValue,
        bool directXGraphicsValue, bool threadedGraphicsValue,
        bool adaptivePresentationValue, bool uncappedValue, int threadCountValue,
        ulong renderBudgetBytesValue)
    {
        dryRun = dryRunValue;
        result = resultValue;
        directXGraphics = directXGraphicsValue;
        threadedGraphics = threadedGraphicsValue;
        adaptivePresentation = adaptivePresentationValue;
        uncapped = uncappedValue;
        // Zero or negative thread counts become 1, so MaxDegreeOfParallelism is always valid.
        threadCount = Math.Max(1, threadCountValue);
        renderBudgetBytes = renderBudgetBytesValue;
        activeRendererBackend = "win32-gdi";
    }

    private static void ApplyProjectIcon(Form target)
    {
        // Null when none of the candidate files exists, in which case the form keeps its default
        // icon.
        var path = FindProjectIcon();
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            target.Icon = new Icon(path);
        }
        catch (Exception)
        {
            // An unreadable icon leaves the default window icon in place.
        }
    }

    private static string FindProjectIcon()
    {
        // The working directory is checked first, then the executable's directory.
        string[] roots =
        {
            Environment.CurrentDirectory,
            AppDomain.CurrentDomain.BaseDirectory
        };
        // Within each root the assets folder is tried before the root itself, and game.ico before
        // icon.ico, giving eight candidates in a fixed order.
        string[] suffixes =
        {
            Path.Combine("assets", "game.ico"),
            Path.Combine("assets", "icon.ico"),
            "game.ico",
            "icon.ico"
        };

        for (int r = 0; r < roots.Length; r++)
        {
            string root = roots[r];
            if (string.IsNullOrEmpty(root))
            {
                continue;
            }

            for (int i = 0; i < suffixes.Length; i++)
            {
                string path = Path.GetFullPath(Path.Combine(root, suffixes[i]));
                if (File.Exists(path))
                {
                    return path;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Builds a window and a width × height backbuffer, seeds it with the background and presents
    /// it once outside dry runs. Calling it again first tears down everything from the previous
    /// call.
    /// </summary>
    internal void InitWindow(int width, int height, string title)
    {
        if (width <= 0 || height <= 0)
        {
            throw new CbVmRuntimeException("init_window width and height must be positive.");
        }

        // Release any previous surface before the new backbuffer is created.
        Cleanup();

        // A null title falls back to a fixed default, which is also what result reports as the
        // title.
        string safeTitle = title ?? "RalnoTor App";
        if (!dryRun)
        {
            // A zero handle means the bridge offered no window, and the WinForms form below is
            // used instead.
            nativeWindow = CbRasterBridge.TryCreateWindow(width, height, safeTitle);
            if (nativeWindow != IntPtr.Zero)
            {
                CbRasterBridge.TrySetPresentationMode(adaptivePresentation);
                activeRendererBackend = adaptivePresentation
                    ? "native-win32-window+adaptive-240hz-present"
                    : "native-win32-window+win32-gdi";
            }
        }

        var windowHandle = nativeWindow;
        if (windowHandle == IntPtr.Zero)
        {
            form = new CanvasForm();
            form.Text = safeTitle;
            ApplyProjectIcon(form);
            form.ClientSize = new Size(width, height);
            form.KeyPreview = true;
            // Closing the form only sets a flag; ShouldClose and SwapBuffers read it.
            form.FormClosing += delegate { closeRequested = true; };
            // While locked, each move is measured from the center of the presented image and the
            // cursor is warped back there, so the deltas add up relative motion. With an 800×600
            // image at 0,0 the center is 400,300, and a move to 410,295 adds +10 and -5. A move
            // landing on the center adds nothing and triggers no warp.
            form.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                mouseX = e.X;
                mouseY = e.Y;
                if (cursorLocked)
                {
                    var center = LockedCursorClientCenter();
                    int deltaX = e.X - center.X;
                    int deltaY = e.Y - center.Y;
                    if (deltaX != 0 || deltaY != 0)
                    {
                        mouseDeltaX += deltaX;
                        mouseDeltaY += deltaY;
                        CenterLockedCursor();
                    }
                }
            };
            // Pointer coordinates are refreshed on every button event; the click latch survives
            // until SwapBuffers clears it.
            form.MouseDown += delegate(object sender, MouseEventArgs e)
            {
                mouseX = e.X;
                mouseY = e.Y;
                mouseClicked = true;
                mouseDown = true;
            };
            form.MouseUp += delegate(object sender, MouseEventArgs e)
            {
                mouseX = e.X;
                mouseY = e.Y;
                mouseDown = false;
            };
            // A held key's repeated KeyDown events find it already in keysDown, so only the first
            // press is added to keysPressed.
            form.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (!keysDown.Contains(e.KeyCode))
                {
                    keysPressed.Add(e.KeyCode);
                }

                keysDown.Add(e.KeyCode);
            };
            form.KeyUp += delegate(object sender, KeyEventArgs e)
            {
                keysDown.Remove(e.KeyCode);
            };
            // Gaining focus recenters a locked cursor. Losing focus clears cursorLocked, and since
            // ApplyCursorLock does nothing while unlocked, the script must lock the cursor again
            // after focus returns.
            form.GotFocus += delegate { ApplyCursorLock(); };
            form.LostFocus += delegate { cursorLocked = false; };
            // Reading Handle creates the native window if needed, so GetDC below has a real window
            // to work with.
            windowHandle = form.Handle;
        }

        windowDc = GetDC(windowHandle);
        memoryDc = CreateCompatibleDC(windowDc);
        var bitmap = new BitmapInfo();
        bitmap.Header.Size = (uint)Marshal.SizeOf(typeof(BitmapInfoHeader));
        bitmap.Header.Width = width;
        bitmap.Header.Height = -height; // Top-down rows match game coordinates.
        bitmap.Header.Planes = 1;
        // 32 bits per pixel makes each pixel exactly one int, which the pointer loops in
        // FillPixels and ClearPixels depend on.
        bitmap.Header.BitCount = 32;
        surfaceBitmap = CreateDIBSection(windowDc, ref bitmap, 0, out surfaceBits,
            IntPtr.Zero, 0);
        if (windowDc == IntPtr.Zero || memoryDc == IntPtr.Zero
            || surfaceBitmap == IntPtr.Zero || surfaceBits == IntPtr.Zero)
        {
            throw new CbVmRuntimeException("init_window could not create the Win32 backbuffer.");
        }

        // Selecting the DIB into memoryDc routes every GDI draw on memoryDc into surfaceBits; the
        // returned bitmap is kept for Cleanup.
        previousBitmap = SelectObject(memoryDc, surfaceBitmap);
        surfaceWidth = width;
        surfaceHeight = height;
        presentX = 0;
        presentY = 0;
        presentWidth = width;
        presentHeight = height;
        // The pointer starts at the surface center until the first mouse event arrives.
        mouseX = width / 2;
        mouseY = height / 2;
        // GPU operation capacity is reserved before the first frame.
        EnsureGpuSubmitOperationCapacity(8);
        if (renderOperations.Capacity < 8)
        {
            renderOperations.Capacity = 8;
        }

        if (form != null)
        {
            // Paint messages re-present the backbuffer through the same Present path that swaps
            // use.
            form.PaintSurface = delegate(IntPtr target) { Present(target); };
        }

        // After Cleanup surfaceIsBackground is false, so this Clear always marks the new surface
        // as needing a clear.
        Clear();
        result.NativeUiUsed = true;
        result.NativeUiTitle = safeTitle;
        // Runs after Clear so warm-up draws go through the normal queue; it erases their pixels
        // itself.
        WarmPlannedSurfacePaths();
        // Native mode shows the window during init_window.
        if (!dryRun && form != null)
        {
            form.Show();
            CbRasterBridge.TryPumpMessages();
        }

        if (!dryRun)
        {
            // A surface the native bridge has already filled with the background
            // needs no further clear before the first present.
            bool seededSurface = CbRasterBridge.TryPrepareSurface(
                surfaceBits, surfaceWidth, surfaceHeight, background);
            if (seededSurface)
            {
                MarkCpuSurfaceCleared();
            }

            // Shows the background-filled surface once, before the script draws anything.
            Present(windowDc);
        }
    }

    internal void SetBackground(int rgb)
    {
        // Takes effect at the next clear, which HandleEvents schedules, and in Present's fill of
        // the client area; pixels already drawn keep their color.
        background = rgb;
    }

    /// <summary>
    /// Ends one frame and begins the next: it flushes queued shapes, pumps input, then resets the
    /// per-frame queues and schedules a clear.
    /// </summary>
    internal void HandleEvents()
    {
        RequireWindow("handle_events");
        // Flushing must come before Clear, because Clear discards any commands still queued.
        FlushRenderCommands();
        keysPressed.Clear();

        if (nativeWindow != IntPtr.Zero)
        {
            // The native window runs its own message loop, so relative movement
            // is sampled without waiting for a WinForms pump.
            ApplyCursorLock();
            CbRasterBridge.TryBeginFrame();
        }
        else if (!CbRasterBridge.TryPumpMessages())
        {
            // Deltas are zeroed before dispatch, so only this call's MouseMove events add to them.
            mouseDeltaX = 0;
            mouseDeltaY = 0;
            ApplyCursorLock();

            NativeMessage message;
            // Drains every queued message for the thread without blocking, so the script loop
            // never waits here.
            while (PeekMessage(out message, IntPtr.Zero, 0, 0, RemoveMessage))
            {
                TranslateMessage(ref message);
                DispatchMessage(ref message);
            }
        }

        // Every new frame starts by marking last frame's pixels for clearing.
        Clear();

        if (dryRun)
        {
            // A dry run therefore stops after a single frame, once the script checks ShouldClose.
            closeRequested = true;
        }
    }

    /// <summary>
    /// A queued kind-1 command uses X2 and Y2 as width and height. A zero width or height is
    /// accepted and draws nothing.
    /// </summary>
    internal void DrawRect(int x, int y, int width, int height, int rgb)
    {
        RequireWindow("draw_rect");
        if (width < 0 || height < 0)
        {
            throw new CbVmRuntimeException("draw_rect width and height cannot be negative.");
        }

        // surfaceBits is always set after a successful InitWindow, which RequireWindow enforces,
        // so rectangles are queued and drawn at the next flush instead of by Fill.
        if (TryQueueRenderCommand(1, x, y, width, height, rgb, 0))
        {
            return;
        }

        Fill(x, y, width, height, rgb);
    }

    /// <summary>
    /// Text is never queued: queued shapes are flushed first so the text lands above them, then GDI
    /// draws it straight into memoryDc.
    /// </summary>
    internal unsafe void DrawText(int x, int y, string text, int rgb, int size)
    {
        RequireWindow("draw_text");
        if (size <= 0 || size > 512)
        {
            throw new CbVmRuntimeException("draw_text font size must be 1..512.");
        }

        FlushRenderCommands();

        // Marking the CPU overlay keeps the rest of this frame off the GPU path, so later shapes
        // layer over the text.
        cpuOverlayDrawn = true;
        EnsureCpuSurfaceCleared();
        surfaceIsBackground = false;

        var safeText = text ?? string.Empty;
        IntPtr font = FontFor(size);
        // A font is selected only when the size changes; the first font replaced is saved so
        // Cleanup can put it back.
        if (font != selectedFont)
        {
            IntPtr previous = SelectObject(memoryDc, font);
            if (previousFont == IntPtr.Zero)
            {
                previousFont = previous;
            }

            selectedFont = font;
        }

        if (!textModeReady)
        {
            SetBkMode(memoryDc, Transparent);
            textModeReady = true;
        }

        // GDI expects blue in the low byte, so 0x123456 becomes 0x563412; SetTextColor is called
        // only when that value changes.
        int color = ColorRef(rgb);
        if (color != selectedTextColor)
        {
            SetTextColor(memoryDc, selectedTextColor = color);
        }

        // Pinning the string keeps its characters in place while TextOutW reads them through the
        // raw pointer.
        fixed (char* buffer = safeText)
        {
            TextOutW(memoryDc, x, y, (IntPtr)buffer, safeText.Length);
        }
    }

    /// <summary>
    /// For queued kind-3 commands X2 and Y2 hold the end point, unlike rectangles, where they hold
    /// a size.
    /// </summary>
    internal void DrawLine(int x1, int y1, int x2, int y2, int rgb, int width)
    {
        RequireWindow("draw_line");
        if (width <= 0 || width > 512)
        {
            throw new CbVmRuntimeException("draw_line width must be 1..512.");
        }

        if (TryQueueRenderCommand(3, x1, y1, x2, y2, rgb, width))
        {
            return;
        }

        DrawLineImmediate(x1, y1, x2, y2, rgb, width);
    }

    /// <summary>
    /// Selects the cached pen only for this one segment and restores the previous pen in the
    /// finally block, so memoryDc keeps its former selection.
    /// </summary>
    private void DrawLineImmediate(int x1, int y1, int x2, int y2, int rgb, int width)
    {
        EnsureCpuSurfaceCleared();
        surfaceIsBackground = false;

        IntPtr previousPen = SelectObject(memoryDc, PenFor(rgb, width));
        try
        {
            MoveToEx(memoryDc, x1, y1, IntPtr.Zero);
            LineTo(memoryDc, x2, y2);
        }
        finally
        {
            SelectObject(memoryDc, previousPen);
        }
    }

    /// <summary>
    /// x and y are the top-left corner of the bounding square, not the center; the queued command
    /// repeats the diameter in both X2 and Y2.
    /// </summary>
    internal void DrawCircle(int x, int y, int diameter, int rgb)
    {
        RequireWindow("draw_circle");
        if (diameter < 0)
        {
            throw new CbVmRuntimeException("draw_circle diameter cannot be negative.");
        }

        if (TryQueueRenderCommand(2, x, y, diameter, diameter, rgb, 0))
        {
            return;
        }

        DrawCircleImmediate(x, y, diameter, rgb);
    }

    /// <summary>
    /// Swapping in the null pen means Ellipse fills the square from x,y to x+diameter,y+diameter
    /// with no border.
    /// </summary>
    private void DrawCircleImmediate(int x, int y, int diameter, int rgb)
    {
        EnsureCpuSurfaceCleared();
        surfaceIsBackground = false;

        IntPtr previousBrush = SelectObject(memoryDc, BrushFor(rgb));
        IntPtr previousPen = SelectObject(memoryDc, GetStockObject(NullPen));
        try
        {
            Ellipse(memoryDc, x, y, x + diameter, y + diameter);
        }
        finally
        {
            SelectObject(memoryDc, previousPen);
            SelectObject(memoryDc, previousBrush);
        }
    }

    /// <summary>
    /// Draws columns+1 vertical and rows+1 horizontal one-pixel lines. With columns 3, rows 2 and
    /// 10-pixel cells, verticals run at x, x+10, x+20 and x+30 from y to y+20, and three
    /// horizontals follow, seven lines in all.
    /// </summary>
    internal void DrawGrid(int x, int y, int columns, int rows, int cellWidth, int cellHeight, int rgb)
    {
        RequireWindow("CB-Render.grid");
        int maximum = uncapped ? int.MaxValue : GpuCommandThreshold;
        if (columns < 0 || rows < 0 || columns > maximum || rows > maximum)
        {
            throw new CbVmRuntimeException("CB-Render.grid columns and rows must be 0.." +
                maximum.ToString(CultureInfo.InvariantCulture) + ".");
        }
        if (cellWidth < 0 || cellHeight < 0)
        {
            throw new CbVmRuntimeException("CB-Render.grid cell sizes cannot be negative.");
        }

        // Queued shapes are drawn first so the grid appears above them; the grid itself bypasses
        // the queue.
        FlushRenderCommands();
        EnsureCpuSurfaceCleared();
        if (CbRasterBridge.TryGrid(memoryDc, x, y, columns, rows, cellWidth, cellHeight, rgb))
        {
            cpuOverlayDrawn = true;
            surfaceIsBackground = false;
            return;
        }

        int lines;
        try
        {
            // When uncapped, columns and rows may each reach int.MaxValue, so the line count is
            // checked and overflow becomes a runtime error.
            lines = checked(columns + rows + 2);
        }
        catch (OverflowException)
        {
            throw new CbVmRuntimeException("CB-Render.grid exceeds the Runtime line representation limit.");
        }
        EnsureLineCapacity(lines);
        int line = 0;
        for (int column = 0; column <= columns; column++)
        {
            SetLine(line++, x + column * cellWidth, y, x + column * cellWidth, y + rows * cellHeight);
        }
        for (int row = 0; row <= rows; row++)
        {
            SetLine(line++, x, y + row * cellHeight, x + columns * cellWidth, y + row * cellHeight);
        }
        DrawLineBatch(lines, rgb, 1);
    }

    /// <summary>
    /// The border is four rectangles drawn inside the panel after the fill, so corners are painted
    /// twice. Math.Max keeps the bottom and right strips from starting above or left of the panel
    /// when the border is wider than the panel.
    /// </summary>
    internal void DrawPanel(int x, int y, int width, int height, int fill, int border, int borderWidth)
    {
        RequireWindow("CB-Render.panel");
        if (width < 0 || height < 0)
        {
            throw new CbVmRuntimeException("CB-Render.panel width and height cannot be negative.");
        }
        if (borderWidth < 0 || borderWidth > 512)
        {
            throw new CbVmRuntimeException("CB-Render.panel border width must be 0..512.");
        }

        DrawRect(x, y, width, height, fill);
        if (borderWidth == 0)
        {
            return;
        }
        DrawRect(x, y, width, borderWidth, border);
        DrawRect(x, y + Math.Max(0, height - borderWidth), width, borderWidth, border);
        DrawRect(x, y, borderWidth, height, border);
        DrawRect(x + Math.Max(0, width - borderWidth), y, borderWidth, height, border);
    }

    /// <summary>
    /// The filled part's width is width × clamp(value / maximum, 0, 1). With value 30, maximum 120
    /// and width 200 it is 50 pixels; values above maximum fill it fully and negative values leave
    /// only the track.
    /// </summary>
    internal void DrawBar(int x, int y, int width, int height, double value, double maximum, int fill, int track)
    {
        RequireWindow("CB-Render.bar");
        if (width < 0 || height < 0)
        {
            throw new CbVmRuntimeException("CB-Render.bar width and height cannot be negative.");
        }
        if (double.IsNaN(value) || double.IsInfinity(value) || double.IsNaN(maximum) || double.IsInfinity(maximum) || maximum <= 0)
        {
            throw new CbVmRuntimeException("CB-Render.bar maximum must be a finite number above zero.");
        }

        double normalized = Math.Max(0, Math.Min(1, value / maximum));
        DrawRect(x, y, width, height, track);
        // Math.Round uses round-half-to-even by default, so a width of 2.5 pixels becomes 2.
        DrawRect(x, y, (int)Math.Round(width * normalized), height, fill);
    }

    /// <summary>
    /// Draws a filled box with a stripe and a small square that alternates sides each frame. At
    /// 40×30, inset is 6 and marker is 3; the square sits at x+6 on even frames, at x+31 on odd
    /// frames, and at y+21 in both.
    /// </summary>
    internal void DrawSprite(int x, int y, int width, int height, int fill, int accent, int frame)
    {
        RequireWindow("CB-Render.sprite");
        if (width < 0 || height < 0)
        {
            throw new CbVmRuntimeException("CB-Render.sprite width and height cannot be negative.");
        }
        DrawRect(x, y, width, height, fill);
        int inset = Math.Max(1, Math.Min(width, height) / 5);
        int marker = Math.Max(1, Math.Min(width, height) / 8);
        DrawRect(x + inset, y + inset, Math.Max(1, width - inset * 2), marker, accent);
        DrawRect(x + (frame % 2 == 0 ? inset : Math.Max(inset, width - inset - marker)),
            y + Math.Max(inset, height - inset - marker), marker, marker, accent);
    }

    /// <summary>
    /// Subtracts the camera from the world position and nothing more; there is no culling, so
    /// off-screen rectangles are still queued.
    /// </summary>
    internal void DrawWorldRect(int worldX, int worldY, int width, int height, int cameraX, int cameraY, int rgb)
    {
        DrawRect(worldX - cameraX, worldY - cameraY, width, height, rgb);
    }

    internal void DrawWorldCircle(int worldX, int worldY, int diameter, int cameraX, int cameraY, int rgb)
    {
        DrawCircle(worldX - cameraX, worldY - cameraY, diameter, rgb);
    }

    /// <summary>
    /// Draws columns × rows checkerboard cells as individual rectangles: a cell whose column plus
    /// row is even gets colorA, so the top-left cell is always colorA.
    /// </summary>
    internal void DrawTilemap(int x, int y, int columns, int rows, int cellWidth, int cellHeight, int colorA, int colorB)
    {
        RequireWindow("CB-Render.tilemap");
        int maximum = uncapped ? int.MaxValue : GpuCommandThreshold;
        if (columns < 0 || rows < 0 || columns > maximum || rows > maximum)
        {
            throw new CbVmRuntimeException("CB-Render.tilemap columns and rows must be 0.." +
                maximum.ToString(CultureInfo.InvariantCulture) + ".");
        }
        if (cellWidth < 0 || cellHeight < 0)
        {
            throw new CbVmRuntimeException("CB-Render.tilemap cell sizes cannot be negative.");
        }

        int cells;
        try
        {
            // When uncapped, columns × rows can exceed int range, so the product is checked before
            // the loop.
            cells = checked(columns * rows);
        }
        catch (OverflowException)
        {
            throw new CbVmRuntimeException("CB-Render.tilemap exceeds the Runtime cell representation limit.");
        }
        // The cells themselves are queued as explicit rectangles; opening a batch here lets later,
        // smaller bulk draws join the GPU batch as well.
        if (CanStartGpuBatch(cells))
        {
            gpuBatchActive = true;
        }
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                DrawRect(x + column * cellWidth, y + row * cellHeight, cellWidth, cellHeight,
                    ((column + row) & 1) == 0 ? colorA : colorB);
            }
        }
    }

    internal void DrawRectField(int count, int frame, int colorA, int colorB)
    {
        RequireWindow("CB-Render.rect_field");
        ValidateBulkCount(count, "CB-Render.rect_field");
        // A deferred starfield is drawn first so it stays beneath this field, in submission order.
        FlushPendingStarfield();
        if (CanStartGpuBatch(count))
        {
            gpuBatchActive = true;
            // Only the parameters are stored; the rectangles are generated either on the GPU or
            // later by AppendGpuOperationForCpuFallback.
            AddGpuOperation(5, count, frame, colorA, colorB, count);
        }
        else
        {
            FlushRenderCommands();
            if (CbRasterBridge.TryRectField(surfaceBits, surfaceWidth, surfaceHeight,
                count, frame, colorA, colorB, background, surfaceNeedsClear))
            {
                // The native bridge also performs any pending clear.
                MarkCpuSurfaceDrawn(count != 0);
                cpuOverlayDrawn = true;
                return;
            }

            EnsureCpuSurfaceCleared();
            cpuOverlayDrawn = true;
            for (int item = 0; item < count; item++)
            {
                // The same RectFieldCommand generator feeds the CPU expansion, so both CPU paths
                // place identical rectangles for a given frame; X2 and Y2 are the rectangle's
                // size.
                CbGpuRenderCommand command = RectFieldCommand(item, frame, colorA, colorB);
                FillPixels(command.X1, command.Y1, command.X2, command.Y2, (int)command.Color);
            }
        }
    }

    /// <summary>
    /// On the CPU route the stars are only recorded; FlushPendingStarfield draws them.
    /// </summary>
    internal void DrawStarfield(int count, int frame, int rgb)
    {
        RequireWindow("CB-Render.starfield");
        ValidateBulkCount(count, "CB-Render.starfield");
        FlushPendingStarfield();
        if (CanStartGpuBatch(count))
        {
            gpuBatchActive = true;
            AddGpuOperation(1, count, frame, rgb, 0, count);
        }
        else
        {
            // The star pixels are drawn later, together with the next
            // operation that flushes them.
            FlushRenderCommands();
            pendingStarfield = true;
            pendingStarfieldCount = count;
            pendingStarfieldFrame = frame;
            pendingStarfieldColor = rgb;
        }
    }

    /// <summary>
    /// Draws a deferred starfield through the bridge or, failing that, by writing pixels directly.
    /// Every path that flushes render commands calls this first.
    /// </summary>
    private void FlushPendingStarfield()
    {
        if (!pendingStarfield)
        {
            return;
        }

        int count = pendingStarfieldCount;
        int frame = pendingStarfieldFrame;
        int color = pendingStarfieldColor;
        // The request is consumed before drawing, so it is not drawn twice whichever path
        // succeeds.
        pendingStarfield = false;
        if (CbRasterBridge.TryStarfield(surfaceBits, surfaceWidth, surfaceHeight,
            count, frame, color, background, surfaceNeedsClear))
        {
            MarkCpuSurfaceDrawn(count != 0);
            cpuOverlayDrawn = true;
            return;
        }

        EnsureCpuSurfaceCleared();
        cpuOverlayDrawn = true;
        // Large counts are split across threads; each star writes its own small rectangle through
        // FillPixels.
        if (threadedGraphics && count >= GpuCommandThreshold)
        {
            Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = threadCount },
                star => DrawStar(star, frame, color));
            return;
        }

        for (int star = 0; star < count; star++)
        {
            DrawStar(star, frame, color);
        }
    }

    /// <summary>
    /// Places particles on a spiral around the surface center: each item steps a fixed angle from
    /// the previous one and the whole spiral turns 0.037 rad per frame. Radius cycles 20..169 every
    /// 150 items, size 3..7, colors alternate. Item 0 on frame 0 is a 3-pixel colorA square at
    /// (w/2+20, h/2).
    /// </summary>
    internal void DrawParticles(int count, int frame, int colorA, int colorB)
    {
        RequireWindow("CB-Render.particles");
        ValidateBulkCount(count, "CB-Render.particles");
        FlushPendingStarfield();
        // Computed before the branch but read only by the managed CPU loop.
        double angle = frame * 0.037;
        if (CanStartGpuBatch(count))
        {
            gpuBatchActive = true;
            AddGpuOperation(2, count, frame, colorA, colorB, count);
        }
        else
        {
            FlushRenderCommands();
            if (CbRasterBridge.TryParticles(surfaceBits, surfaceWidth, surfaceHeight,
                count, frame, colorA, colorB, background, surfaceNeedsClear))
            {
                MarkCpuSurfaceDrawn(count != 0);
                cpuOverlayDrawn = true;
                return;
            }

            EnsureCpuSurfaceCleared();
            cpuOverlayDrawn = true;
            for (int item = 0; item < count; item++)
            {
                double theta = item * 2.399963229728653 + angle;
                double radius = 20 + (item % 150);
                int x = surfaceWidth / 2 + (int)(Math.Cos(theta) * radius);
                int y = surfaceHeight / 2 + (int)(Math.Sin(theta) * radius);
                FillPixels(x, y, 3 + (item % 5), 3 + (item % 5), item % 2 == 0 ? colorA : colorB);
            }
        }
    }

    /// <summary>
    /// Draws one cube turned angle degrees about the vertical axis as 12 segments of the given pen
    /// width; on a GPU batch the segments are queued instead.
    /// </summary>
    internal void DrawCube(int centerX, int centerY, int size, int angle, int rgb, int width)
    {
        RequireWindow("CB-Render.cube");
        if (size < 0)
        {
            throw new CbVmRuntimeException("CB-Render.cube size cannot be negative.");
        }

        double radians = angle * Math.PI / 180.0;
        double sin = Math.Sin(radians);
        double cos = Math.Cos(radians);
        EnsureLineCapacity(12);
        SetCubeLines(0, centerX, centerY, size, sin, cos);
        DrawLineBatch(12, rgb, width);
    }

    /// <summary>
    /// Always drawn on the CPU path, after flushing the queue, with one segment per mesh edge. Yaw
    /// turns about the vertical axis, then pitch about the horizontal one, and y is negated because
    /// screen rows grow downward.
    /// </summary>
    internal void DrawModelWire(string path, int centerX, int centerY,
        int size, double yawDegrees, double pitchDegrees, int rgb, int width)
    {
        RequireWindow("CB-Render.model_wire");
        if (size < 0)
        {
            throw new CbVmRuntimeException("CB-Render.model_wire size cannot be negative.");
        }

        FlushRenderCommands();
        EnsureCpuSurfaceCleared();
        cpuOverlayDrawn = true;
        surfaceIsBackground = false;
        ModelWireMesh loaded = LoadModelWire(path);
        // An empty mesh draws nothing, but the frame stays marked as a CPU overlay.
        if (loaded.Vertices.Length == 0 || loaded.EdgeA.Length == 0)
        {
            return;
        }

        EnsureLineCapacity(loaded.EdgeA.Length);
        double yaw = yawDegrees * Math.PI / 180.0;
        double pitch = pitchDegrees * Math.PI / 180.0;
        double yawSin = Math.Sin(yaw);
        double yawCos = Math.Cos(yaw);
        double pitchSin = Math.Sin(pitch);
        double pitchCos = Math.Cos(pitch);
        int[] projectedX = new int[loaded.Vertices.Length];
        int[] projectedY = new int[loaded.Vertices.Length];
        for (int i = 0; i < loaded.Vertices.Length; i++)
        {
            ModelWireVertex vertex = loaded.Vertices[i];
            double x1 = vertex.X * yawCos - vertex.Z * yawSin;
            double z1 = vertex.X * yawSin + vertex.Z * yawCos;
            double y2 = vertex.Y * pitchCos - z1 * pitchSin;
            double depth = vertex.Y * pitchSin + z1 * pitchCos;
            // Depth is floored so the divisor never drops below 0.35. Vertex (0.5,0,0) with no
            // rotation has depth 0 and factor 2.25/2.8 ≈ 0.804, so at size 100 it lands 40 pixels
            // right of center.
            double perspective = 2.25 / Math.Max(0.35, 2.8 + depth);
            projectedX[i] = centerX + (int)Math.Round(x1 * size * perspective);
            projectedY[i] = centerY - (int)Math.Round(y2 * size * perspective);
        }

        for (int i = 0; i < loaded.EdgeA.Length; i++)
        {
            int a = loaded.EdgeA[i];
            int b = loaded.EdgeB[i];
            SetLine(i, projectedX[a], projectedY[a], projectedX[b], projectedY[b]);
        }
        DrawLineBatch(loaded.EdgeA.Length, rgb, width);
    }

    /// <summary>
    /// Both the cache check and any file read happen under the lock, so concurrent first loads of a
    /// model wait for each other.
    /// </summary>
    private static ModelWireMesh LoadModelWire(string path)
    {
        string resolved = ResolveModelPath(path);
        // Unresolved paths are cached under their raw text, so later calls with the same missing
        // path reuse the fallback cube.
        string cacheKey = resolved ?? (path ?? "");
        lock (ModelWireLock)
        {
            ModelWireMesh cached;
            if (ModelWireCache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }

            ModelWireMesh loaded = resolved == null ? FallbackModelWireMesh() : TryReadObjWire(resolved);
            ModelWireCache[cacheKey] = loaded;
            return loaded;
        }
    }

    /// <summary>
    /// Returns an existing full path or null. A blank path gives null; forward slashes are
    /// normalized; a rooted path must exist as given. A relative path is tried under the working
    /// directory, then beside the executable.
    /// </summary>
    private static string ResolveModelPath(string path)
    {
        string value = (path ?? "").Trim();
        if (value.Length == 0)
        {
            return null;
        }
        value = value.Replace('/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(value))
        {
            return File.Exists(value) ? Path.GetFullPath(value) : null;
        }
        string local = Path.Combine(Environment.CurrentDirectory, value);
        if (File.Exists(local))
        {
            return Path.GetFullPath(local);
        }
        string beside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value);
        return File.Exists(beside) ? Path.GetFullPath(beside) : null;
    }

    /// <summary>
    /// Reads only v and f lines of OBJ text and turns each face into its unique outline edges. An
    /// empty result or any exception falls back to the cube.
    /// </summary>
    private static ModelWireMesh TryReadObjWire(string path)
    {
        try
        {
            var vertices = new List<ModelWireVertex>(256);
            var edgeA = new List<int>(512);
            var edgeB = new List<int>(512);
            var seenEdges = new HashSet<long>();
            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                string[] fields = Regex.Split(line, @"\s+");
                // Lines with fewer than four fields are skipped, which drops vertices missing a
                // coordinate and faces with fewer than three corners.
                if (fields.Length < 4)
                {
                    continue;
                }
                if (fields[0] == "v")
                {
                    // Vertices past the first 20000 are ignored; any face that refers to them is
                    // dropped by AddModelEdge's range check.
                    if (vertices.Count >= 20000)
                    {
                        continue;
                    }
                    double x, y, z;
                    if (!double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                        !double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                        !double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    {
                        continue;
                    }
                    vertices.Add(new ModelWireVertex(x, y, z));
                }
                else if (fields[0] == "f")
                {
                    // Each face contributes edges between consecutive corners plus a closing edge:
                    // f 1 2 3 yields 0–1, 1–2 and 2–0. Indices are resolved against the vertices
                    // read so far.
                    int first = ParseObjIndex(fields[1], vertices.Count);
                    int previous = first;
                    for (int i = 2; i < fields.Length; i++)
                    {
                        int current = ParseObjIndex(fields[i], vertices.Count);
                        AddModelEdge(previous, current, vertices.Count, seenEdges, edgeA, edgeB);
                        previous = current;
                    }
                    AddModelEdge(previous, first, vertices.Count, seenEdges, edgeA, edgeB);
                }
            }
            if (vertices.Count == 0 || edgeA.Count == 0)
            {
                return FallbackModelWireMesh();
            }
            return new ModelWireMesh(NormalizeModelVertices(vertices), edgeA.ToArray(), edgeB.ToArray());
        }
        catch (Exception)
        {
            // A malformed or unreadable model falls back to the cube
            // instead of terminating the graphical scene.
            return FallbackModelWireMesh();
        }
    }

    /// <summary>
    /// Keeps only the part before the first slash, so 7/2/5 reads as 7. Positive indices are
    /// 1-based, giving 6. Negative ones count back from the current vertex count, so -1 is the last
    /// vertex. Unparsable text gives -1, which AddModelEdge rejects.
    /// </summary>
    private static int ParseObjIndex(string token, int vertexCount)
    {
        string value = token ?? "";
        int slash = value.IndexOf('/');
        if (slash >= 0)
        {
            value = value.Substring(0, slash);
        }
        int raw;
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out raw))
        {
            return -1;
        }
        // An index of 0 maps to vertexCount, which is out of range and therefore rejected.
        return raw > 0 ? raw - 1 : vertexCount + raw;
    }

    /// <summary>
    /// Adds edge a–b unless an index is out of range, both are equal, or the same pair was already
    /// added in either direction; the stored order is the one first seen.
    /// </summary>
    private static void AddModelEdge(int a, int b, int vertexCount,
        HashSet<long> edges, List<int> edgeA, List<int> edgeB)
    {
        if (a < 0 || b < 0 || a >= vertexCount || b >= vertexCount || a == b)
        {
            return;
        }
        int low = Math.Min(a, b);
        int high = Math.Max(a, b);
        // Ordering the pair makes 5–2 and 2–5 share the key (2<<32)^5.
        long key = ((long)low << 32) ^ (uint)high;
        if (!edges.Add(key))
        {
            return;
        }
        edgeA.Add(a);
        edgeB.Add(b);
    }

    /// <summary>
    /// Centers the bounding box on the origin and divides by its largest extent, so the longest
    /// side spans 1. For x 0..4, y 0..2 and z 0..1 the center is (2,1,0.5), the span 4, and vertex
    /// (4,2,1) becomes (0.5,0.25,0.125). The caller guarantees at least one vertex.
    /// </summary>
    private static ModelWireVertex[] NormalizeModelVertices(List<ModelWireVertex> vertices)
    {
        double minX = vertices[0].X, maxX = vertices[0].X;
        double minY = vertices[0].Y, maxY = vertices[0].Y;
        double minZ = vertices[0].Z, maxZ = vertices[0].Z;
        for (int i = 1; i < vertices.Count; i++)
        {
            ModelWireVertex vertex = vertices[i];
            minX = Math.Min(minX, vertex.X); maxX = Math.Max(maxX, vertex.X);
            minY = Math.Min(minY, vertex.Y); maxY = Math.Max(maxY, vertex.Y);
            minZ = Math.Min(minZ, vertex.Z); maxZ = Math.Max(maxZ, vertex.Z);
        }
        double cx = (minX + maxX) * 0.5;
        double cy = (minY + maxY) * 0.5;
        double cz = (minZ + maxZ) * 0.5;
        // The 0.001 floor avoids dividing by zero when every vertex is the same point.
        double span = Math.Max(0.001, Math.Max(maxX - minX, Math.Max(maxY - minY, maxZ - minZ)));
        var normalized = new ModelWireVertex[vertices.Count];
        for (int i = 0; i < vertices.Count; i++)
        {
            ModelWireVertex vertex = vertices[i];
            normalized[i] = new ModelWireVertex((vertex.X - cx) / span, (vertex.Y - cy) / span, (vertex.Z - cz) / span);
        }
        return normalized;
    }

    /// <summary>
    /// A unit cube with 12 edges: the front ring 0-1-2-3, the back ring 4-5-6-7 and four
    /// connectors; each call builds a new instance.
    /// </summary>
    private static ModelWireMesh FallbackModelWireMesh()
    {
        return new ModelWireMesh(
            new[]
            {
                new ModelWireVertex(-0.5, -0.5, -0.5), new ModelWireVertex(0.5, -0.5, -0.5),
                new ModelWireVertex(0.5, 0.5, -0.5), new ModelWireVertex(-0.5, 0.5, -0.5),
                new ModelWireVertex(-0.5, -0.5, 0.5), new ModelWireVertex(0.5, -0.5, 0.5),
                new ModelWireVertex(0.5, 0.5, 0.5), new ModelWireVertex(-0.5, 0.5, 0.5)
            },
            new[] { 0, 1, 2, 3, 4, 5, 6, 7, 0, 1, 2, 3 },
            new[] { 1, 2, 3, 0, 5, 6, 7, 4, 4, 5, 6, 7 });
    }

    /// <summary>
    /// Draws count rotating cubes of 12 segments each. The count is queued as one operation during
    /// a GPU batch, fused with a pending starfield when the queue is empty, then tried through the
    /// bridge, and finally drawn with PolyPolyline.
    /// </summary>
    internal void DrawCubeField(int count, int frame, int rgb)
    {
        RequireWindow("CB-Render.cube_field");
        int maximum = uncapped ? 178956970 : 256;
        if (count < 0 || count > maximum)
        {
            throw new CbVmRuntimeException("CB-Render.cube_field count must be 0.." +
                maximum.ToString(CultureInfo.InvariantCulture) + ".");
        }

        if (UseGpuCommandBuffer)
        {
            // Queued operations keep the order in which they were submitted.
            AddGpuOperation(4, count, frame, rgb, 0, count * 12);
            return;
        }
        // The fused bridge call is tried only when nothing else is queued, so the stars and cubes
        // cannot jump ahead of earlier shapes.
        if (pendingStarfield && queuedRenderCommandCount == 0 && renderOperations.Count == 0)
        {
            int starCount = pendingStarfieldCount;
            int starFrame = pendingStarfieldFrame;
            int starColor = pendingStarfieldColor;
            pendingStarfield = false;
            if (CbRasterBridge.TryStarfieldCubeField(
                surfaceBits, memoryDc, surfaceWidth, surfaceHeight,
                starCount, starFrame, starColor,
                count, frame, rgb, background, surfaceNeedsClear))
            {
                MarkCpuSurfaceDrawn(starCount != 0 || count != 0);
                cpuOverlayDrawn = true;
                return;
            }
            // Restore the pending request when the fused native path is unavailable.
            pendingStarfield = true;
        }
        // This flush also draws a starfield that is still pending, so stars stay underneath the
        // cubes.
        FlushRenderCommands();
        EnsureCpuSurfaceCleared();
        if (CbRasterBridge.TryCubeField(memoryDc, surfaceWidth, surfaceHeight, count, frame, rgb))
        {
            cpuOverlayDrawn = true;
            surfaceIsBackground = false;
            return;
        }

        EnsureLineCapacity(count * 12);
        for (int item = 0; item < count; item++)
        {
            // Centers step by 137 and 83 pixels, wrapping inside a 55/62-pixel margin. Rotation
            // runs 1..5 degrees per frame and sizes 52..79. On an 800×600 surface item 1 sits at
            // (192,145), size 61, turning 2 degrees per frame.
            int centerX = 55 + (item * 137) % Math.Max(1, surfaceWidth - 110);
            int centerY = 62 + (item * 83) % Math.Max(1, surfaceHeight - 124);
            double radians = frame * (item % 5 + 1) * Math.PI / 180.0;
            SetCubeLines(item * 12, centerX, centerY, 52 + (item % 4) * 9,
                Math.Sin(radians), Math.Cos(radians));
        }
        DrawLineBatch(count * 12, rgb, 1);
    }

    /// <summary>
    /// Draws count 5-pixel squares bouncing inside the surface minus a 12-pixel margin, through a
    /// GPU operation, the bridge, or direct pixel writes.
    /// </summary>
    internal void DrawPhysicsSwarm(int count, int frame, int rgb)
    {
        RequireWindow("CB-Physics.swarm");
        ValidateBulkCount(count, "CB-Physics.swarm");
        FlushPendingStarfield();
        // The spans are computed before the branch but used only by the managed loops.
        int spanX = Math.Max(1, surfaceWidth - 12);
        int spanY = Math.Max(1, surfaceHeight - 12);
        if (CanStartGpuBatch(count))
        {
            gpuBatchActive = true;
            AddGpuOperation(3, count, frame, rgb, 0, count);
        }
        else
        {
            FlushRenderCommands();
            if (CbRasterBridge.TrySwarm(surfaceBits, surfaceWidth, surfaceHeight,
                count, frame, rgb, background, surfaceNeedsClear))
            {
                MarkCpuSurfaceDrawn(count != 0);
                cpuOverlayDrawn = true;
                return;
            }

            EnsureCpuSurfaceCleared();
            cpuOverlayDrawn = true;
            if (threadedGraphics && count >= GpuCommandThreshold)
            {
                Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = threadCount },
                    body => DrawSwarmBody(body, frame, rgb, spanX, spanY));
            }
            else
            {
                for (int body = 0; body < count; body++)
                {
                    DrawSwarmBody(body, frame, rgb, spanX, spanY);
                }
            }
        }
    }

    /// <summary>
    /// Reuses StarCommand so direct drawing and CPU expansion place identical stars.
    /// </summary>
    private void DrawStar(int star, int frame, int rgb)
    {
        CbGpuRenderCommand command = StarCommand(star, frame, rgb);
        FillPixels(command.X1, command.Y1, command.X2, command.Y2, rgb);
    }

    private void DrawSwarmBody(int body, int frame, int rgb, int spanX, int spanY)
    {
        CbGpuRenderCommand command = SwarmCommand(body, frame, rgb, spanX, spanY);
        FillPixels(command.X1, command.Y1, command.X2, command.Y2, rgb);
    }

    /// <summary>
    /// Hashes star and frame into a seed: x is the seed modulo the width, y drifts downward 1..3
    /// rows per frame depending on star % 3, and size is 1 or 2 from one seed bit. The uint
    /// arithmetic wraps without overflow checks.
    /// </summary>
    private CbGpuRenderCommand StarCommand(int star, int frame, int rgb)
    {
        uint seed = (uint)star * 747796405u + (uint)frame * 2891336453u;
        int x = (int)(seed % (uint)surfaceWidth);
        int y = (int)(((uint)((seed >> 11) + frame * (star % 3 + 1))) % (uint)surfaceHeight);
        int size = 1 + (int)((seed >> 27) & 1);
        return RenderCommand(1, x, y, size, size, rgb, 0);
    }

    /// <summary>
    /// Each coordinate moves through 0..2×span and is folded back, so it bounces between 0 and
    /// span. With spanX 100, a raw 130 folds to 70; speeds vary per body from 2..8 and 3..7 pixels
    /// per frame.
    /// </summary>
    private static CbGpuRenderCommand SwarmCommand(int body, int frame, int rgb, int spanX, int spanY)
    {
        int cycleX = spanX * 2;
        int cycleY = spanY * 2;
        int rawX = (body * 97 + frame * (body % 7 + 2)) % cycleX;
        int rawY = (body * 53 + frame * (body % 5 + 3)) % cycleY;
        int x = rawX <= spanX ? rawX : cycleX - rawX;
        int y = rawY <= spanY ? rawY : cycleY - rawY;
        return RenderCommand(1, x, y, 5, 5, rgb, 0);
    }

    /// <summary>
    /// Hash-based placement like StarCommand: width and height are 3..10 from separate seed bits, y
    /// drifts 1..5 rows per frame, and the lowest seed bit picks colorA or colorB.
    /// </summary>
    private CbGpuRenderCommand RectFieldCommand(int item, int frame, int colorA, int colorB)
    {
        uint seed = (uint)item * 2246822519u + (uint)frame * 3266489917u;
        int width = 3 + (int)((seed >> 26) & 7);
        int height = 3 + (int)((seed >> 22) & 7);
        int x = (int)(seed % (uint)Math.Max(1, surfaceWidth));
        int y = (int)(((uint)(((seed >> 10) + frame * (item % 5 + 1)))) %
            (uint)Math.Max(1, surfaceHeight));
        return RenderCommand(1, x, y, width, height,
            (seed & 1) == 0 ? colorA : colorB, 0);
    }

    /// <summary>
    /// Left and top edges are inclusive, right and bottom exclusive. The native path refreshes the
    /// cached position from the bridge; the WinForms path maps the client coordinates into surface
    /// pixels, as MouseX and MouseY do.
    /// </summary>
    internal bool IsMouseOver(int x, int y, int width, int height)
    {
        RequireWindow("is_mouse_over");
        if (nativeWindow != IntPtr.Zero)
        {
            mouseX = CbRasterBridge.TryMouseX(mouseX);
            mouseY = CbRasterBridge.TryMouseY(mouseY);
        }
        int surfaceX = nativeWindow != IntPtr.Zero ? mouseX : MapMouseX(mouseX);
        int surfaceY = nativeWindow != IntPtr.Zero ? mouseY : MapMouseY(mouseY);
        return surfaceX >= x && surfaceY >= y && surfaceX < x + width && surfaceY < y + height;
    }

    internal bool IsMouseClicked()
    {
        RequireWindow("is_mouse_clicked");
        return nativeWindow != IntPtr.Zero ? CbRasterBridge.TryMouseClicked() : mouseClicked;
    }

    internal bool IsMouseDown()
    {
        RequireWindow("is_mouse_down");
        return nativeWindow != IntPtr.Zero ? CbRasterBridge.TryMouseDown() : mouseDown;
    }

    /// <summary>
    /// In the WinForms path raw client coordinates are mapped back through the current letterbox
    /// into surface pixels.
    /// </summary>
    internal int MouseX
    {
        get { return nativeWindow != IntPtr.Zero ? CbRasterBridge.TryMouseX(mouseX) : MapMouseX(mouseX); }
    }

    internal int MouseY
    {
        get { return nativeWindow != IntPtr.Zero ? CbRasterBridge.TryMouseY(mouseY) : MapMouseY(mouseY); }
    }

    internal int MouseDeltaX
    {
        get { return nativeWindow != IntPtr.Zero ? CbRasterBridge.TryMouseDeltaX() : mouseDeltaX; }
    }

    internal int MouseDeltaY
    {
        get { return nativeWindow != IntPtr.Zero ? CbRasterBridge.TryMouseDeltaY() : mouseDeltaY; }
    }

    /// <summary>
    /// The first read can trigger the one-time GPU probe.
    /// </summary>
    internal bool GpuRendererAvailable
    {
        get { return EnsureGpuRendererAvailable(); }
    }

    internal string RendererBackend
    {
        get { return activeRendererBackend; }
    }

    internal int QueuedRenderCommandCount
    {
        get { return queuedRenderCommandCount; }
    }

    /// <summary>
    /// Key names are parsed case-insensitively into Keys; the native path hands the numeric Keys
    /// value to the bridge. No window check is made here.
    /// </summary>
    internal bool IsKeyDown(string name)
    {
        Keys key = ParseKey(name);
        return nativeWindow != IntPtr.Zero ? CbRasterBridge.TryIsKeyDown((int)key) : keysDown.Contains(key);
    }

    internal bool IsKeyPressed(string name)
    {
        Keys key = ParseKey(name);
        return nativeWindow != IntPtr.Zero ? CbRasterBridge.TryIsKeyPressed((int)key) : keysPressed.Contains(key);
    }

    internal void SetCursorLocked(bool locked)
    {
        RequireWindow("lock_cursor");
        cursorLocked = locked;
        if (nativeWindow != IntPtr.Zero)
        {
            CbRasterBridge.TrySetCursorLocked(locked);
        }
        else
        {
            ApplyCursorLock();
        }
    }

    /// <summary>
    /// In the WinForms path state is tracked so Cursor.Hide and Cursor.Show calls stay balanced,
    /// since those calls change a display counter. The native path forwards every request.
    /// </summary>
    internal void SetCursorHidden(bool hidden)
    {
        RequireWindow("CB-Mouse.hide");
        if (nativeWindow != IntPtr.Zero)
        {
            cursorHidden = hidden;
            CbRasterBridge.TrySetCursorHidden(hidden);
            return;
        }
        if (cursorHidden == hidden)
        {
            return;
        }
        cursorHidden = hidden;
        if (form != null && !form.IsDisposed)
        {
            if (hidden)
            {
                Cursor.Hide();
            }
            else
            {
                Cursor.Show();
            }
        }
    }

    internal void SetMouseCapture(bool locked, bool hidden)
    {
        RequireWindow("CB-Mouse.capture");
        SetCursorLocked(locked);
        SetCursorHidden(hidden);
    }

    /// <summary>
    /// Passing false changes nothing; passing true releases both the lock and the hidden cursor.
    /// </summary>
    internal void SetMouseUiMode(bool enabled)
    {
        RequireWindow("CB-Mouse.ui");
        if (!enabled)
        {
            return;
        }
        SetCursorLocked(false);
        SetCursorHidden(false);
    }

    internal void Flush()
    {
        RequireWindow("CB-Render.flush");
        FlushRenderCommands();
    }

    internal void SwapBuffers()
    {
        SwapBuffers(true);
    }

    internal void SwapBuffersFast()
    {
        SwapBuffers(false);
    }

    /// <summary>
    /// Presents the finished frame: queued shapes are flushed, the surface is copied, the click
    /// latch is cleared and, on the throttled path, the thread sleeps 8 ms.
    /// </summary>
    private void SwapBuffers(bool throttle)
    {
        RequireWindow("swap_buffers");
        FlushRenderCommands();

        // A closed window skips presenting but still clears the click latch.
        if ((closeRequested || (form != null && form.IsDisposed)) && !dryRun)
        {
            mouseClicked = false;
            return;
        }

        // One whole-backbuffer copy presents the frame.
        if (nativeWindow != IntPtr.Zero || (form != null && !form.IsDisposed))
        {
            Present(windowDc);
        }

        if (dryRun)
        {
            // Every dry-run frame overwrites the same PNG in the temp folder, so the file holds
            // the last frame swapped.
            string directory = Path.Combine(Path.GetTempPath(), "RalnoTor", "runtime-ui");
            Directory.CreateDirectory(directory);
            result.NativeUiFramePath = Path.Combine(directory, "native-ui-preview.png");
            using (var bitmap = Image.FromHbitmap(surfaceBitmap))
            {
                bitmap.Save(result.NativeUiFramePath, ImageFormat.Png);
            }
        }
        // The click latch covers one frame: it stays true from MouseDown until this point.
        mouseClicked = false;
        if (!dryRun && throttle)
        {
            // The throttled path waits briefly after each frame; the fast path does not.
            Thread.Sleep(8);
        }
    }

    internal bool ShouldClose()
    {
        if (nativeWindow != IntPtr.Zero)
        {
            return closeRequested || CbRasterBridge.TryWindowShouldClose();
        }
        // The form path also reports closing when no form exists or it has been disposed.
        return closeRequested || form == null || form.IsDisposed;
    }

    // Explicit manual cleanup. There is intentionally no finalizer because this
    // type owns unmanaged GDI handles and must be disposed deterministically.
    internal void Cleanup()
    {
        // Captured before the reset so the cursor is shown again only if this instance hid it.
        bool wasCursorHidden = cursorHidden;
        if (form != null)
        {
            cursorLocked = false;
            cursorHidden = false;
            if (wasCursorHidden)
            {
                Cursor.Show();
            }
            form.PaintSurface = null;
            if (windowDc != IntPtr.Zero)
            {
                // The DC is released while the form's handle is still valid, before Dispose
                // destroys the window. A form the user closed is already disposed and has no handle
                // to read; ReleaseDC needs only the DC then.
                ReleaseDC(form.IsDisposed ? IntPtr.Zero : form.Handle, windowDc);
                windowDc = IntPtr.Zero;
            }
            if (!form.IsDisposed)
            {
                form.Dispose();
            }
            form = null;
        }
        else if (nativeWindow != IntPtr.Zero && windowDc != IntPtr.Zero)
        {
            CbRasterBridge.TrySetCursorLocked(false);
            CbRasterBridge.TrySetCursorHidden(false);
            ReleaseDC(nativeWindow, windowDc);
            windowDc = IntPtr.Zero;
        }
        if (nativeWindow != IntPtr.Zero)
        {
            CbRasterBridge.TryDestroyWindow();
            nativeWindow = IntPtr.Zero;
        }

        // The original bitmap and font go back into memoryDc before deletion, because GDI does not
        // delete objects still selected into a DC.
        if (memoryDc != IntPtr.Zero && previousBitmap != IntPtr.Zero)
        {
            SelectObject(memoryDc, previousBitmap);
        }
        if (memoryDc != IntPtr.Zero && previousFont != IntPtr.Zero)
        {
            SelectObject(memoryDc, previousFont);
        }

        if (surfaceBitmap != IntPtr.Zero)
        {
            DeleteObject(surfaceBitmap);
            surfaceBitmap = IntPtr.Zero;
        }
        surfaceBits = IntPtr.Zero;
        if (memoryDc != IntPtr.Zero)
        {
            DeleteDC(memoryDc);
            memoryDc = IntPtr.Zero;
        }
        previousBitmap = IntPtr.Zero;

        // Cached GDI objects are deleted only after memoryDc is gone, so none is still selected.
        foreach (IntPtr brush in brushes.Values)
        {
            DeleteObject(brush);
        }
        foreach (IntPtr pen in pens.Values)
        {
            DeleteObject(pen);
        }
        foreach (IntPtr font in fonts.Values)
        {
            DeleteObject(font);
        }
        brushes.Clear();
        pens.Clear();
        fonts.Clear();
        renderCommands.Clear();
        renderCommands.TrimExcess();
        renderOperations.Clear();
        renderOperations.TrimExcess();
        keysDown.Clear();
        keysPressed.Clear();
        linePoints = new NativePoint[0];
        linePointCounts = new uint[0];
        generatedCommands = new CbGpuRenderCommand[0];
        gpuSubmitCommands = new CbGpuRenderCommand[0];
        gpuSubmitOperations = new CbGpuRenderOperation[0];
        queuedRenderCommandCount = 0;
        gpuEstimatedCommandCount = 0;

        // background, the option fields and the GPU probe result survive Cleanup, so a later
        // InitWindow reuses them.
        surfaceWidth = 0;
        surfaceHeight = 0;
        presentX = 0;
        presentY = 0;
        presentWidth = 0;
        presentHeight = 0;
        mouseX = 0;
        mouseY = 0;
        mouseDeltaX = 0;
        mouseDeltaY = 0;
        cursorLocked = false;
        cursorHidden = false;
        mouseClicked = false;
        mouseDown = false;
        closeRequested = false;
        selectedFont = IntPtr.Zero;
        previousFont = IntPtr.Zero;
        selectedTextColor = -1;
        textModeReady = false;
        cpuOverlayDrawn = false;
        gpuBatchActive = false;
        pendingStarfield = false;
        surfaceNeedsClear = false;
        surfaceIsBackground = false;
        CbGpuBridge.TryTrimRenderContext();
        CbRasterBridge.TryTrim();
    }

    /// <summary>
    /// Takes effect only if called before InitWindow, which reads these flags once.
    /// </summary>
    internal void SetPlannedWarmups(bool text, bool line, bool circle)
    {
        plannedTextWarmup = text;
        plannedLineWarmup = line;
        plannedCircleWarmup = circle;
    }

    public void Dispose()
    {
        Cleanup();
    }

    /// <summary>
    /// Queued shapes are drawn before the queues and scratch arrays are dropped; the arrays grow
    /// again on demand.
    /// </summary>
    internal void TrimRetainedMemory()
    {
        FlushRenderCommands();
        renderCommands.Clear();
        renderCommands.TrimExcess();
        renderOperations.Clear();
        renderOperations.TrimExcess();
        linePoints = new NativePoint[0];
        linePointCounts = new uint[0];
        generatedCommands = new CbGpuRenderCommand[0];
        gpuSubmitCommands = new CbGpuRenderCommand[0];
        gpuSubmitOperations = new CbGpuRenderOperation[0];
        queuedRenderCommandCount = 0;
        gpuEstimatedCommandCount = 0;
        CbGpuBridge.TryTrimRenderContext();
    }

    private void RequireWindow(string operation)
    {
        // All three checks are needed: a window of either kind, the memory DC and the DIB.
        if ((nativeWindow == IntPtr.Zero && form == null) || memoryDc == IntPtr.Zero || surfaceBitmap == IntPtr.Zero)
        {
            throw new CbVmRuntimeException(operation + " requires init_window first.");
        }
    }

    /// <summary>
    /// Resets per-frame queues and flags and decides lazily whether the next draw must clear. If
    /// the surface was cleared to 0x000000 and untouched since, no clear is needed; after
    /// SetBackground(0x102030) one is.
    /// </summary>
    private void Clear()
    {
        renderCommands.Clear();
        renderOperations.Clear();
        queuedRenderCommandCount = 0;
        gpuEstimatedCommandCount = 0;
        cpuOverlayDrawn = false;
        gpuBatchActive = false;
        // A starfield still pending at this point is dropped; HandleEvents flushes before calling
        // Clear, so nothing is lost there.
        pendingStarfield = false;
        surfaceNeedsClear = !surfaceIsBackground ||
            surfaceBackgroundColor != (background & 0xffffff);
    }

    private void Fill(int x, int y, int width, int height, int rgb)
    {
        // Zero-sized fills still call FillRect with an empty rectangle but leave the surface
        // counted as background.
        EnsureCpuSurfaceCleared();
        if (width > 0 && height > 0)
        {
            surfaceIsBackground = false;
        }
        var rect = new NativeRect { Left = x, Top = y, Right = x + width, Bottom = y + height };
        FillRect(memoryDc, ref rect, BrushFor(rgb));
    }

    /// <summary>
    /// Copies the backbuffer to target, letting the bridge do it when it can. Otherwise it performs
    /// any pending clear, fills the client area with the background, then blits 1:1 or stretches
    /// into the letterboxed rectangle.
    /// </summary>
    private void Present(IntPtr target)
    {
        if (target == IntPtr.Zero || memoryDc == IntPtr.Zero)
        {
            return;
        }

        if (CbRasterBridge.TryPresent(target, memoryDc, surfaceBits,
            surfaceWidth, surfaceHeight, background, surfaceNeedsClear))
        {
            // The native bridge copied the surface and performed any pending clear.
            if (surfaceNeedsClear)
            {
                MarkCpuSurfaceCleared();
            }
            return;
        }

        EnsureCpuSurfaceCleared();
        NativeRect clientRect = ClientRect();
        int clientWidth = Math.Max(1, clientRect.Right - clientRect.Left);
        int clientHeight = Math.Max(1, clientRect.Bottom - clientRect.Top);
        UpdatePresentationBounds(clientWidth, clientHeight);
        // Filling the whole client area first gives the bars around a scaled image the background
        // color.
        FillRect(target, ref clientRect, BrushFor(background));
        if (presentX == 0 && presentY == 0 && presentWidth == surfaceWidth && presentHeight == surfaceHeight)
        {
            BitBlt(target, 0, 0, surfaceWidth, surfaceHeight, memoryDc, 0, 0, CopySource);
        }
        else
        {
            // COLORONCOLOR scales by dropping or repeating pixels without blending.
            SetStretchBltMode(target, ColorOnColor);
            StretchBlt(target, presentX, presentY, presentWidth, presentHeight, memoryDc,
                0, 0, surfaceWidth, surfaceHeight, CopySource);
        }
    }

    /// <summary>
    /// Uses the active window's client rectangle, falling back to the surface size when there is no
    /// handle or the rectangle is empty.
    /// </summary>
    private NativeRect ClientRect()
    {
        IntPtr handle = nativeWindow != IntPtr.Zero ? nativeWindow : (form != null && !form.IsDisposed ? form.Handle : IntPtr.Zero);
        NativeRect rect;
        if (handle != IntPtr.Zero && GetClientRect(handle, out rect) &&
            rect.Right > rect.Left && rect.Bottom > rect.Top)
        {
            return rect;
        }
        return new NativeRect { Left = 0, Top = 0, Right = surfaceWidth, Bottom = surfaceHeight };
    }

    /// <summary>
    /// Fits the surface into the client area with one uniform scale and centers it. A 640×480
    /// surface in a 1600×900 client scales by 1.875 to 1200×900 at x=200, y=0.
    /// </summary>
    private void UpdatePresentationBounds(int clientWidth, int clientHeight)
    {
        presentX = 0;
        presentY = 0;
        presentWidth = surfaceWidth;
        presentHeight = surfaceHeight;
        if (surfaceWidth <= 0 || surfaceHeight <= 0 || clientWidth <= 0 || clientHeight <= 0)
        {
            return;
        }

        double scale = Math.Min((double)clientWidth / surfaceWidth, (double)clientHeight / surfaceHeight);
        presentWidth = Math.Max(1, (int)Math.Floor(surfaceWidth * scale));
        presentHeight = Math.Max(1, (int)Math.Floor(surfaceHeight * scale));
        presentX = (clientWidth - presentWidth) / 2;
        presentY = (clientHeight - presentHeight) / 2;
    }

    /// <summary>
    /// Inverse of the letterbox mapping, clamped to the surface. With the 1200×900 placement at
    /// x=200, raw 800 maps to 320, and raw 100 in the bar clamps to 0.
    /// </summary>
    private int MapMouseX(int rawX)
    {
        if (surfaceWidth <= 0 || presentWidth <= 0)
        {
            return rawX;
        }
        double normalized = (double)(rawX - presentX) / presentWidth;
        int mapped = (int)Math.Floor(normalized * surfaceWidth);
        return Math.Max(0, Math.Min(surfaceWidth - 1, mapped));
    }

    private int MapMouseY(int rawY)
    {
        if (surfaceHeight <= 0 || presentHeight <= 0)
        {
            return rawY;
        }
        double normalized = (double)(rawY - presentY) / presentHeight;
        int mapped = (int)Math.Floor(normalized * surfaceHeight);
        return Math.Max(0, Math.Min(surfaceHeight - 1, mapped));
    }

    /// <summary>
    /// The center of the presented image, which is where the lock keeps the cursor.
    /// </summary>
    private Point LockedCursorClientCenter()
    {
        return new Point(presentX + Math.Max(1, presentWidth) / 2,
            presentY + Math.Max(1, presentHeight) / 2);
    }

    private void CenterLockedCursor()
    {
        if (!cursorLocked || form == null || form.IsDisposed)
        {
            return;
        }
        var center = LockedCursorClientCenter();
        Cursor.Position = form.PointToScreen(center);
    }

    /// <summary>
    /// The native path forwards the lock flag either way. The WinForms path acts only while locked:
    /// it refreshes the letterbox for the current client size, then warps the cursor to the image
    /// center.
    /// </summary>
    private void ApplyCursorLock()
    {
        if (nativeWindow != IntPtr.Zero)
        {
            CbRasterBridge.TrySetCursorLocked(cursorLocked);
            return;
        }
        if (form == null || form.IsDisposed)
        {
            return;
        }
        if (!cursorLocked)
        {
            return;
        }

        NativeRect client = ClientRect();
        int clientWidth = Math.Max(1, client.Right - client.Left);
        int clientHeight = Math.Max(1, client.Bottom - client.Top);
        UpdatePresentationBounds(clientWidth, clientHeight);
        CenterLockedCursor();
    }

    /// <summary>
    /// The lazy clear: every CPU write must call this first, or the previous frame's pixels would
    /// remain under the new drawing.
    /// </summary>
    private void EnsureCpuSurfaceCleared()
    {
        if (!surfaceNeedsClear)
        {
            return;
        }
        ClearPixels(background);
        MarkCpuSurfaceCleared();
    }

    private void MarkCpuSurfaceCleared()
    {
        surfaceNeedsClear = false;
        surfaceIsBackground = true;
        surfaceBackgroundColor = background & 0xffffff;
    }

    /// <summary>
    /// A drewPixels of false, such as a zero-count field, leaves the surface counted as pure
    /// background.
    /// </summary>
    private void MarkCpuSurfaceDrawn(bool drewPixels)
    {
        // The native bridge clears the surface first when a clear was pending.
        if (surfaceNeedsClear)
        {
            MarkCpuSurfaceCleared();
        }
        if (drewPixels)
        {
            surfaceIsBackground = false;
        }
    }

    private IntPtr BrushFor(int rgb)
    {
        IntPtr brush;
        if (!brushes.TryGetValue(rgb, out brush))
        {
            brush = CreateSolidBrush(ColorRef(rgb));
            brushes.Add(rgb, brush);
        }
        return brush;
    }

    /// <summary>
    /// The key packs color and width, so 0xFF0000 at width 3 becomes 0x00FF0000_00000003; style 0
    /// creates a solid pen.
    /// </summary>
    private IntPtr PenFor(int rgb, int width)
    {
        long key = ((long)rgb << 32) | unchecked((uint)width);
        IntPtr pen;
        if (!pens.TryGetValue(key, out pen))
        {
            pen = CreatePen(0, width, ColorRef(rgb));
            pens.Add(key, pen);
        }
        return pen;
    }

    private IntPtr FontFor(int size)
    {
        IntPtr font;
        if (!fonts.TryGetValue(size, out font))
        {
            // Negative height requests a character height rather than cell height.
            font = CreateFontW(-size, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 1, 0, "Segoe UI");
            fonts.Add(size, font);
        }
        return font;
    }

    /// <summary>
    /// Converts 0xRRGGBB to GDI's 0x00BBGGRR byte order and drops any bits above 24: 0x123456
    /// becomes 0x563412.
    /// </summary>
    private static int ColorRef(int rgb)
    {
        return ((rgb & 0xff) << 16) | (rgb & 0xff00) | ((rgb >> 16) & 0xff);
    }

    /// <summary>
    /// Exercises the planned draw kinds once so their GDI objects exist before the first frame,
    /// then wipes the results and resets frame flags so the first frame can still use the GPU.
    /// </summary>
    private void WarmPlannedSurfacePaths()
    {
        if (!plannedTextWarmup && !plannedLineWarmup && !plannedCircleWarmup)
        {
            return;
        }

        // These tiny operations prepare the GDI pen, font, color, and
        // text objects before the first frame.
        if (plannedLineWarmup)
        {
            // With surfaceBits set, the line and circle are queued, and the FlushRenderCommands
            // below actually draws them.
            DrawLine(0, 0, 0, 0, 0, 1);
        }
        if (plannedCircleWarmup)
        {
            DrawCircle(0, 0, 1, 0);
        }
        if (plannedTextWarmup)
        {
            DrawText(0, 0, " ", 0, 18);
        }

        FlushRenderCommands();
        // Erase the warm-up pixels before the first frame.
        ClearPixels(background);
        MarkCpuSurfaceCleared();
        cpuOverlayDrawn = false;
        gpuBatchActive = false;
        pendingStarfield = false;
    }

    /// <summary>
    /// Shared count check for bulk draws: 0..10000, or 0..int.MaxValue when uncapped.
    /// </summary>
    private void ValidateBulkCount(int count, string operation)
    {
        int maximum = uncapped ? int.MaxValue : 10000;
        if (count < 0 || count > maximum)
        {
            throw new CbVmRuntimeException(operation + " count must be 0.." +
                maximum.ToString(CultureInfo.InvariantCulture) + ".");
        }
    }

    /// <summary>
    /// Clips the rectangle to the surface before writing, so x=-5 with width 10 writes columns 0..4
    /// only. Pixels get the color masked to 24 bits, leaving the top byte zero.
    /// </summary>
    private unsafe void FillPixels(int x, int y, int width, int height, int rgb)
    {
        if (surfaceBits == IntPtr.Zero || width <= 0 || height <= 0)
        {
            return;
        }

        int left = Math.Max(0, x);
        int top = Math.Max(0, y);
        int right = Math.Min(surfaceWidth, x + width);
        int bottom = Math.Min(surfaceHeight, y + height);
        if (left >= right || top >= bottom)
        {
            return;
        }

        surfaceIsBackground = false;
        int color = rgb & 0xffffff;
        int* pixels = (int*)surfaceBits.ToPointer();
        for (int row = top; row < bottom; row++)
        {
            int* cursor = pixels + row * surfaceWidth + left;
            for (int i = left; i < right; i++)
            {
                *cursor++ = color;
            }
        }
    }

    /// <summary>
    /// Fills every pixel with one color, letting the bridge do it when it can.
    /// </summary>
    private unsafe void ClearPixels(int rgb)
    {
        if (surfaceBits == IntPtr.Zero || surfaceWidth <= 0 || surfaceHeight <= 0)
        {
            return;
        }

        // The native bridge fills the surface when it is available.
        if (CbRasterBridge.TryPrepareSurface(surfaceBits, surfaceWidth, surfaceHeight, rgb))
        {
            return;
        }

        int color = rgb & 0xffffff;
        int* pixels = (int*)surfaceBits.ToPointer();
        int count = surfaceWidth * surfaceHeight;
        int i = 0;
        // The loop writes eight pixels per step and the tail loop finishes the rest: 10 pixels
        // take one step of 8 plus 2 single writes.
        for (; i <= count - 8; i += 8)
        {
            pixels[i] = color;
            pixels[i + 1] = color;
            pixels[i + 2] = color;
            pixels[i + 3] = color;
            pixels[i + 4] = color;
            pixels[i + 5] = color;
            pixels[i + 6] = color;
            pixels[i + 7] = color;
        }
        for (; i < count; i++)
        {
            pixels[i] = color;
        }
    }

    /// <summary>
    /// Grows the line arrays to at least count segments, doubling from a minimum of 64, so needing
    /// 100 with 64 present gives 128. Array.Resize keeps existing points, and only new count slots
    /// are set to 2.
    /// </summary>
    private void EnsureLineCapacity(int count)
    {
        if (linePointCounts.Length >= count)
        {
            return;
        }

        int newCount = Math.Max(count, Math.Max(64, linePointCounts.Length * 2));
        Array.Resize(ref linePoints, newCount * 2);
        int oldCount = linePointCounts.Length;
        Array.Resize(ref linePointCounts, newCount);
        for (int i = oldCount; i < newCount; i++)
        {
            linePointCounts[i] = 2;
        }
    }

    /// <summary>
    /// Writes segment index into its two point slots; callers must have called EnsureLineCapacity
    /// first.
    /// </summary>
    private void SetLine(int index, int x1, int y1, int x2, int y2)
    {
        int p = index * 2;
        linePoints[p].X = x1;
        linePoints[p].Y = y1;
        linePoints[p + 1].X = x2;
        linePoints[p + 1].Y = y2;
    }

    /// <summary>
    /// Draws the first count staged segments. During a GPU batch each segment becomes a queued
    /// kind-3 command; otherwise the queue is flushed and GDI draws them all with one PolyPolyline
    /// call.
    /// </summary>
    private void DrawLineBatch(int count, int rgb, int width)
    {
        if (count == 0)
        {
            return;
        }

        if (UseGpuCommandBuffer)
        {
            // As with PolyPolyline, every point pair is a separate segment.
            for (int i = 0; i < count; i++)
            {
                int p = i * 2;
                QueueRenderCommand(RenderCommand(3,
                    linePoints[p].X, linePoints[p].Y, linePoints[p + 1].X,
                    linePoints[p + 1].Y, rgb, width));
            }
            return;
        }

        FlushRenderCommands();
        EnsureCpuSurfaceCleared();
        cpuOverlayDrawn = true;
        surfaceIsBackground = false;
        IntPtr previousPen = SelectObject(memoryDc, PenFor(rgb, width));
        try
        {
            PolyPolyline(memoryDc, linePoints, linePointCounts, count);
        }
        finally
        {
            SelectObject(memoryDc, previousPen);
        }
    }

    /// <summary>
    /// Builds one cube's 12 segments starting at line startLine. Corners at ±1 turn about the
    /// vertical axis, a fixed tilt then mixes y with rotated z, and size/depth × 2.4 scales them.
    /// Corner 0 at angle 0 and size 62 lands at (cx−48, cy−25), since int casts truncate toward
    /// zero.
    /// </summary>
    private void SetCubeLines(int startLine, int centerX, int centerY, int size,
        double sin, double cos)
    {
        for (int i = 0; i < 8; i++)
        {
            double ox = (i & 1) == 0 ? -1 : 1;
            double oy = (i & 2) == 0 ? -1 : 1;
            double oz = (i & 4) == 0 ? -1 : 1;
            double x1 = ox * cos - oz * sin;
            double z1 = ox * sin + oz * cos;
            double y2 = oy * 0.92 - z1 * 0.38;
            double depth = 4.4 + oy * 0.38 + z1 * 0.92;
            double perspective = size / depth;
            cubePointX[i] = centerX + (int)(x1 * perspective * 2.4);
            cubePointY[i] = centerY + (int)(y2 * perspective * 2.4);
        }

        for (int edge = 0; edge < 12; edge++)
        {
            SetLine(startLine + edge, cubePointX[CubeEdgeA[edge]],
                cubePointY[CubeEdgeA[edge]], cubePointX[CubeEdgeB[edge]],
                cubePointY[CubeEdgeB[edge]]);
        }
    }

    private bool UseRenderCommandBuffer
    {
        get { return surfaceBits != IntPtr.Zero; }
    }

    private bool UseGpuCommandBuffer
    {
        get { return directXGraphics && gpuBatchActive && !cpuOverlayDrawn; }
    }

    /// <summary>
    /// The probe is the last operand, so it runs only when GPU graphics are enabled, no CPU overlay
    /// exists and the batch is open or at least GpuCommandThreshold shapes.
    /// </summary>
    private bool CanStartGpuBatch(int count)
    {
        return directXGraphics && !cpuOverlayDrawn && (gpuBatchActive || count >= GpuCommandThreshold) && EnsureGpuRendererAvailable();
    }

    /// <summary>
    /// Probes CbGpuBridge once per instance and caches the answer; a failed probe switches the
    /// backend label to the GDI fallback.
    /// </summary>
    private bool EnsureGpuRendererAvailable()
    {
        if (!directXGraphics)
        {
            return false;
        }
        if (gpuProbeComplete)
        {
            return gpuRendererAvailable;
        }

        ulong dedicatedVideoMemory;
        string adapterName;
        gpuRendererAvailable = CbGpuBridge.TryProbe(out dedicatedVideoMemory, out adapterName);
        gpuProbeComplete = true;
        if (!gpuRendererAvailable)
        {
            activeRendererBackend = "win32-gdi-fallback";
        }
        return gpuRendererAvailable;
    }

    private bool TryQueueRenderCommand(int kind, int x1, int y1, int x2, int y2,
        int rgb, int width)
    {
        if (!UseRenderCommandBuffer)
        {
            return false;
        }

        QueueRenderCommand(RenderCommand(kind, x1, y1, x2, y2, rgb, width));
        return true;
    }

    private void QueueRenderCommand(CbGpuRenderCommand command)
    {
        EnsureGpuSubmitCommandCapacity(queuedRenderCommandCount + 1);
        gpuSubmitCommands[queuedRenderCommandCount++] = command;
    }

    /// <summary>
    /// Field meanings depend on kind: 1 is a rectangle with X2/Y2 as size, 2 a circle with X2 as
    /// diameter, 3 a line with X2/Y2 as end point. Color is masked to 24 bits.
    /// </summary>
    private static CbGpuRenderCommand RenderCommand(int kind, int x1, int y1,
        int x2, int y2, int rgb, int width)
    {
        return new CbGpuRenderCommand
        {
            Kind = kind,
            X1 = x1,
            Y1 = y1,
            X2 = x2,
            Y2 = y2,
            Color = unchecked((uint)(rgb & 0xffffff)),
            Width = width
        };
    }

    /// <summary>
    /// ExplicitOffset records how many explicit commands were queued before this operation, which
    /// fixes its place in the CPU expansion. The checked sum makes an estimate beyond int range
    /// throw.
    /// </summary>
    private void AddGpuOperation(int kind, int count, int frame,
        int colorA, int colorB, int estimatedCommands)
    {
        renderOperations.Add(new CbGpuRenderOperation
        {
            Kind = kind,
            Count = count,
            Frame = frame,
            ColorA = unchecked((uint)(colorA & 0xffffff)),
            ColorB = unchecked((uint)(colorB & 0xffffff)),
            ExplicitOffset = queuedRenderCommandCount
        });
        gpuEstimatedCommandCount = checked(gpuEstimatedCommandCount + estimatedCommands);
    }

    /// <summary>
    /// Each index is built and stored exactly once, so the parallel writes never overlap; the
    /// results are then appended to the explicit queue in index order.
    /// </summary>
    private void AppendGeneratedCommands(int count, Func<int, CbGpuRenderCommand> build)
    {
        if (count == 0)
        {
            return;
        }

        EnsureGeneratedCommandCapacity(count);
        if (threadedGraphics && count >= GpuCommandThreshold)
        {
            Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = threadCount },
                index => generatedCommands[index] = build(index));
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                generatedCommands[i] = build(i);
            }
        }

        EnsureGpuSubmitCommandCapacity(queuedRenderCommandCount + count);
        for (int i = 0; i < count; i++)
        {
            gpuSubmitCommands[queuedRenderCommandCount++] = generatedCommands[i];
        }
    }

    /// <summary>
    /// Submits everything queued this frame. A deferred starfield is drawn first. Large batches
    /// with no CPU overlay go to CbGpuBridge; otherwise operations are expanded and the CPU paths
    /// are tried in turn, with managed drawing last. The queues are always emptied afterward.
    /// </summary>
    private void FlushRenderCommands()
    {
        FlushPendingStarfield();
        if (queuedRenderCommandCount == 0 && renderOperations.Count == 0)
        {
            return;
        }

        int explicitCount = queuedRenderCommandCount;
        EnsureGpuSubmitCommandCapacity(explicitCount);
        int operationCount = renderOperations.Count;
        EnsureGpuSubmitOperationCapacity(operationCount);
        if (operationCount > 0)
        {
            renderOperations.CopyTo(gpuSubmitOperations, 0);
        }

        int estimatedShapes = checked(explicitCount + gpuEstimatedCommandCount);
        // The GPU is chosen only with no CPU overlay and at least GpuCommandThreshold estimated
        // shapes; 3000 explicit rectangles plus a 2000-star starfield count as 5000.
        bool usedGpu = !cpuOverlayDrawn && estimatedShapes >= GpuCommandThreshold &&
            (operationCount > 0
                ? CbGpuBridge.TryRenderOperations(gpuSubmitOperations, operationCount,
                    gpuSubmitCommands, explicitCount, surfaceWidth, surfaceHeight,
                    background, surfaceBits, renderBudgetBytes)
                : CbGpuBridge.TryRenderCommands(gpuSubmitCommands, explicitCount,
                    surfaceWidth, surfaceHeight, background, surfaceBits, renderBudgetBytes));
        // The GPU path leaves its result in surfaceBits, so the surface counts as cleared and no
        // longer background.
        if (usedGpu)
        {
            activeRendererBackend = "direct3d12-compute-raster+win32-present";
            surfaceNeedsClear = false;
            surfaceIsBackground = false;
        }
        else
        {
            if (operationCount > 0)
            {
                // Procedural operations are expanded into explicit commands
                // for the CPU paths.
                ExpandGpuOperationsForCpuFallback();
                explicitCount = renderCommands.Count;
                EnsureGpuSubmitCommandCapacity(explicitCount);
                renderCommands.CopyTo(gpuSubmitCommands, 0);
            }

            // Small batches over a CPU overlay try the GDI bridge first; all
            // others try the native rasterizer first and the GDI bridge second.
            bool preferGdiBridge = cpuOverlayDrawn && explicitCount <= 4;
            bool rendered = preferGdiBridge &&
                CbRasterBridge.TryRenderGdiCommands(surfaceBits, surfaceWidth,
                    surfaceHeight, memoryDc, gpuSubmitCommands, explicitCount,
                    background, surfaceNeedsClear);
            if (!rendered)
            {
                rendered = CbRasterBridge.TryRenderCommands(surfaceBits, surfaceWidth, surfaceHeight,
                    gpuSubmitCommands, explicitCount, background, surfaceNeedsClear);
            }
            if (!rendered && !preferGdiBridge)
            {
                rendered = CbRasterBridge.TryRenderGdiCommands(surfaceBits, surfaceWidth,
                    surfaceHeight, memoryDc, gpuSubmitCommands, explicitCount,
                    background, surfaceNeedsClear);
            }

            if (rendered)
            {
                MarkCpuSurfaceDrawn(explicitCount != 0);
                activeRendererBackend = "native-cpu-raster";
            }
            else
            {
                // The managed fallback handles kinds 1, 2 and 3 only; a command of any other kind
                // is skipped.
                EnsureCpuSurfaceCleared();
                activeRendererBackend = gpuRendererAvailable
                    ? "win32-gdi-small-batch-fallback"
                    : "win32-gdi-fallback";
                for (int i = 0; i < explicitCount; i++)
                {
                    CbGpuRenderCommand command = gpuSubmitCommands[i];
                    if (command.Kind == 1)
                    {
                        FillPixels(command.X1, command.Y1, command.X2,
                            command.Y2, (int)command.Color);
                    }
                    else if (command.Kind == 2)
                    {
                        DrawCircleImmediate(command.X1, command.Y1, command.X2,
                            (int)command.Color);
                    }
                    else if (command.Kind == 3)
                    {
                        DrawLineImmediate(command.X1, command.Y1,
                            command.X2, command.Y2, (int)command.Color, command.Width);
                    }
                }
            }
            // Once any CPU path has run, later batches this frame also stay off the GPU.
            cpuOverlayDrawn = true;
        }

        renderCommands.Clear();
        renderOperations.Clear();
        queuedRenderCommandCount = 0;
        gpuEstimatedCommandCount = 0;
        gpuBatchActive = false;
    }

    /// <summary>
    /// The minimum growth is GpuCommandThreshold entries, since parallel generation starts only at
    /// that count.
    /// </summary>
    private void EnsureGeneratedCommandCapacity(int count)
    {
        if (generatedCommands.Length >= count)
        {
            return;
        }
        Array.Resize(ref generatedCommands,
            Math.Max(count, Math.Max(GpuCommandThreshold, generatedCommands.Length * 2)));
    }

    private void EnsureGpuSubmitCommandCapacity(int count)
    {
        if (gpuSubmitCommands.Length >= count)
        {
            return;
        }
        Array.Resize(ref gpuSubmitCommands,
            Math.Max(count, Math.Max(64, gpuSubmitCommands.Length * 2)));
    }

    private void EnsureGpuSubmitOperationCapacity(int count)
    {
        if (gpuSubmitOperations.Length >= count)
        {
            return;
        }
        Array.Resize(ref gpuSubmitOperations,
            Math.Max(count, Math.Max(8, gpuSubmitOperations.Length * 2)));
    }

    /// <summary>
    /// Merges explicit commands and expanded operations back into submission order. For rect A, a
    /// starfield at offset 1, then rect B, the result is A, every star, then B.
    /// </summary>
    private void ExpandGpuOperationsForCpuFallback()
    {
        var preserved = new List<CbGpuRenderCommand>(queuedRenderCommandCount);
        for (int i = 0; i < queuedRenderCommandCount; i++)
        {
            preserved.Add(gpuSubmitCommands[i]);
        }

        renderCommands.Clear();
        if (renderCommands.Capacity < preserved.Count + gpuEstimatedCommandCount)
        {
            renderCommands.Capacity = preserved.Count + gpuEstimatedCommandCount;
        }
        int preservedIndex = 0;
        for (int operationIndex = 0; operationIndex < renderOperations.Count; operationIndex++)
        {
            CbGpuRenderOperation operation = renderOperations[operationIndex];
            while (preservedIndex < operation.ExplicitOffset)
            {
                renderCommands.Add(preserved[preservedIndex++]);
            }
            AppendGpuOperationForCpuFallback(operation);
        }
        while (preservedIndex < preserved.Count)
        {
            renderCommands.Add(preserved[preservedIndex++]);
        }
    }

    /// <summary>
    /// Expands one operation with the same generators the direct CPU paths use, so results match
    /// for a given frame: kind 1 stars, 2 particles, 3 swarm, 4 cube field, 5 rectangle field.
    /// </summary>
    private void AppendGpuOperationForCpuFallback(CbGpuRenderOperation operation)
    {
        if (operation.Kind == 1)
        {
            for (int i = 0; i < operation.Count; i++)
            {
                renderCommands.Add(StarCommand(i, operation.Frame, (int)operation.ColorA));
            }
            return;
        }

        if (operation.Kind == 2)
        {
            double angle = operation.Frame * 0.037;
            for (int i = 0; i < operation.Count; i++)
            {
                double theta = i * 2.399963229728653 + angle;
                double radius = 20 + (i % 150);
                int x = surfaceWidth / 2 + (int)(Math.Cos(theta) * radius);
                int y = surfaceHeight / 2 + (int)(Math.Sin(theta) * radius);
                int size = 3 + (i % 5);
                renderCommands.Add(RenderCommand(1, x, y,
                    size, size, (int)(i % 2 == 0 ? operation.ColorA : operation.ColorB), 0));
            }
            return;
        }

        if (operation.Kind == 3)
        {
            int spanX = Math.Max(1, surfaceWidth - 12);
            int spanY = Math.Max(1, surfaceHeight - 12);
            for (int i = 0; i < operation.Count; i++)
            {
                renderCommands.Add(SwarmCommand(i, operation.Frame, (int)operation.ColorA, spanX, spanY));
            }
            return;
        }

        if (operation.Kind == 4)
        {
            // Cube expansion reuses linePoints as scratch, overwriting staged segments, and emits
            // one-pixel lines in ColorA.
            EnsureLineCapacity(operation.Count * 12);
            for (int item = 0; item < operation.Count; item++)
            {
                int centerX = 55 + (item * 137) % Math.Max(1, surfaceWidth - 110);
                int centerY = 62 + (item * 83) % Math.Max(1, surfaceHeight - 124);
                double radians = operation.Frame * (item % 5 + 1) * Math.PI / 180.0;
                SetCubeLines(item * 12, centerX, centerY, 52 + (item % 4) * 9,
                    Math.Sin(radians), Math.Cos(radians));
            }
            for (int i = 0; i < operation.Count * 12; i++)
            {
                int p = i * 2;
                renderCommands.Add(RenderCommand(3,
                    linePoints[p].X, linePoints[p].Y, linePoints[p + 1].X,
                    linePoints[p + 1].Y, (int)operation.ColorA, 1));
            }
            return;
        }

        if (operation.Kind == 5)
        {
            for (int item = 0; item < operation.Count; item++)
            {
                renderCommands.Add(RectFieldCommand(item, operation.Frame,
                    (int)operation.ColorA, (int)operation.ColorB));
            }
            return;
        }

        throw new CbVmRuntimeException("Unknown GPU procedural operation.");
    }

    /// <summary>
    /// Parsing ignores case and surrounding spaces; because Enum.TryParse also accepts numeric
    /// text, a string such as "65" parses as well. Any other name, null or empty, throws.
    /// </summary>
    private static Keys ParseKey(string name)
    {
        Keys key;
        if (!Enum.TryParse((name ?? string.Empty).Trim(), true, out key))
        {
            throw new CbVmRuntimeException("Unknown key '" + name +
                "'. Use names such as Left, Right, Space, A, or Escape.");
        }
        return key;
    }

}
