/*
 * Exposes the software raster library: a native window with message pumping, mouse and keyboard
 * polling, cursor control, and clear, present and procedural drawing routines over caller-owned
 * pixel buffers. Every public method is a Try wrapper that never lets a missing
 * RalnoTorRaster.dll or export escape. Instead it returns false, IntPtr.Zero, zero or a
 * caller-supplied fallback. Status-returning exports count as success only on 0, while the query
 * exports count any nonzero reply as true. Colors travel as int and are reinterpreted as uint on
 * the way in.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// The class keeps no fields. The window-related exports take no handle, so the native library
/// tracks the current window itself.
/// </summary>
internal static class CbRasterBridge {
    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_Clear(IntPtr pixels, int width, int height, uint color);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_PrepareSurface(IntPtr pixels, int width, int height, uint background);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_PumpMessages();

    /// <summary>
    /// CharSet.Unicode marshals the title as a UTF-16 string.
    /// </summary>
    [DllImport("RalnoTorRaster.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr RalnoTorRaster_CreateWindow(int width, int height, string title);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_DestroyWindow();

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_BeginFrame();

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_SetPresentationMode(int adaptive);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_WindowShouldClose();

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_MouseX();

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_MouseY();

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_MouseClicked();

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_MouseDown();

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_MouseDeltaX();

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_MouseDeltaY();

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_SetCursorLocked(int locked);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_SetCursorHidden(int hidden);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_IsKeyDown(int key);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_IsKeyPressed(int key);

    /// <summary>
    /// Takes two handles and the pixel buffer; the wrapper passes all three through untouched.
    /// </summary>
    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_Present(IntPtr target, IntPtr source, IntPtr pixels, int width, int height, uint background, int clearFirst);

    /// <summary>
    /// commands is a raw pointer to count packed command structs; clearFirst is an int flag that
    /// the wrappers convert from bool to 1 or 0.
    /// </summary>
    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_RenderCommands(IntPtr pixels, int width, int height, IntPtr commands, int count, uint background, int clearFirst);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_RenderGdiCommands(IntPtr pixels, int width, int height, IntPtr target, IntPtr commands, int count, uint background, int clearFirst);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_Grid(IntPtr target, int x, int y, int columns, int rows, int cellWidth, int cellHeight, uint color);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_CubeField(IntPtr target, int surfaceWidth, int surfaceHeight, int count, int frame, uint color);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_Trim();

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_Starfield(IntPtr pixels, int width, int height, int count, int frame, uint color, uint background, int clearFirst);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_StarfieldCubeField(IntPtr pixels, IntPtr target, int width, int height, int starCount, int starFrame, uint starColor, int cubeCount, int cubeFrame, uint cubeColor, uint background, int clearFirst);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_Particles(IntPtr pixels, int width, int height, int count, int frame, uint colorA, uint colorB, uint background, int clearFirst);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_Swarm(IntPtr pixels, int width, int height, int count, int frame, uint color, uint background, int clearFirst);

    [DllImport("RalnoTorRaster.dll")]
    private static extern int RalnoTorRaster_RectField(IntPtr pixels, int width, int height, int count, int frame, uint colorA, uint colorB, uint background, int clearFirst);

    /// <summary>
    /// Does nothing, unlike the raw runtime bridge. The raster library is bound lazily by the first
    /// wrapper that calls it, and a missing library then shows up as that wrapper's fallback value.
    /// </summary>
    internal static void WarmUp() {}
    /// <summary>
    /// A missing library or export yields IntPtr.Zero, so callers should treat a zero handle as no
    /// window, whatever the cause.
    /// </summary>
    internal static IntPtr TryCreateWindow(int width, int height, string title) { try { return RalnoTorRaster_CreateWindow(width, height, title); } catch (DllNotFoundException) { return IntPtr.Zero; } catch (EntryPointNotFoundException) { return IntPtr.Zero; } }
    /// <summary>
    /// True only on status 0; false covers both a native failure and an absent library, with no way
    /// to tell them apart.
    /// </summary>
    internal static bool TryDestroyWindow() { try { return RalnoTorRaster_DestroyWindow() == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    internal static bool TryBeginFrame() { try { return RalnoTorRaster_BeginFrame() == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// adaptive is sent as 1 or 0 because the export takes an int flag.
    /// </summary>
    internal static bool TrySetPresentationMode(bool adaptive) { try { return RalnoTorRaster_SetPresentationMode(adaptive ? 1 : 0) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// A nonzero reply means the window asks to close. With no library this reports false and never
    /// true, so it cannot end a loop that polls it.
    /// </summary>
    internal static bool TryWindowShouldClose() { try { return RalnoTorRaster_WindowShouldClose() != 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// The caller's fallback is returned when the library is missing, not zero, so a caller can
    /// pass its last known position and keep it.
    /// </summary>
    internal static int TryMouseX(int fallback) { try { return RalnoTorRaster_MouseX(); } catch (DllNotFoundException) { return fallback; } catch (EntryPointNotFoundException) { return fallback; } }
    internal static int TryMouseY(int fallback) { try { return RalnoTorRaster_MouseY(); } catch (DllNotFoundException) { return fallback; } catch (EntryPointNotFoundException) { return fallback; } }
    internal static bool TryMouseClicked() { try { return RalnoTorRaster_MouseClicked() != 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    internal static bool TryMouseDown() { try { return RalnoTorRaster_MouseDown() != 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// Deltas fall back to 0, which reads as no movement.
    /// </summary>
    internal static int TryMouseDeltaX() { try { return RalnoTorRaster_MouseDeltaX(); } catch (DllNotFoundException) { return 0; } catch (EntryPointNotFoundException) { return 0; } }
    internal static int TryMouseDeltaY() { try { return RalnoTorRaster_MouseDeltaY(); } catch (DllNotFoundException) { return 0; } catch (EntryPointNotFoundException) { return 0; } }
    /// <summary>
    /// locked and hidden are sent as 1 or 0; true means the export returned status 0.
    /// </summary>
    internal static bool TrySetCursorLocked(bool locked) { try { return RalnoTorRaster_SetCursorLocked(locked ? 1 : 0) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    internal static bool TrySetCursorHidden(bool hidden) { try { return RalnoTorRaster_SetCursorHidden(hidden ? 1 : 0) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// key is passed through unchanged, and any nonzero reply counts as true.
    /// </summary>
    internal static bool TryIsKeyDown(int key) { try { return RalnoTorRaster_IsKeyDown(key) != 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    internal static bool TryIsKeyPressed(int key) { try { return RalnoTorRaster_IsKeyPressed(key) != 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// (uint)color keeps the int's bit pattern in an unchecked context, so -16777216 arrives as
    /// 0xFF000000.
    /// </summary>
    internal static bool TryClear(IntPtr pixels, int width, int height, int color) { try { return RalnoTorRaster_Clear(pixels, width, height, (uint)color) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    internal static bool TryPrepareSurface(IntPtr pixels, int width, int height, int background) { try { return RalnoTorRaster_PrepareSurface(pixels, width, height, (uint)background) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// Status 0 is success; an absent library reports false.
    /// </summary>
    internal static bool TryPumpMessages() { try { return RalnoTorRaster_PumpMessages() == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// Only the buffer's address crosses over, together with width and height, so the caller's
    /// pixel memory must stay valid for the whole call.
    /// </summary>
    internal static bool TryPresent(IntPtr target, IntPtr source, IntPtr pixels, int width, int height, int background, bool clearFirst) { try { return RalnoTorRaster_Present(target, source, pixels, width, height, (uint)background, clearFirst ? 1 : 0) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// count and frame are sent unchanged, both colors are reinterpreted as uint, and clearFirst
    /// becomes 1 or 0.
    /// </summary>
    internal static bool TryStarfield(IntPtr pixels, int width, int height, int count, int frame, int color, int background, bool clearFirst) { try { return RalnoTorRaster_Starfield(pixels, width, height, count, frame, (uint)color, (uint)background, clearFirst ? 1 : 0) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// Passes star and cube parameters in a single export call, each set with its own count, frame
    /// and color, along with both the pixel buffer and target.
    /// </summary>
    internal static bool TryStarfieldCubeField(IntPtr pixels, IntPtr target, int width, int height, int starCount, int starFrame, int starColor, int cubeCount, int cubeFrame, int cubeColor, int background, bool clearFirst) { try { return RalnoTorRaster_StarfieldCubeField(pixels, target, width, height, starCount, starFrame, (uint)starColor, cubeCount, cubeFrame, (uint)cubeColor, (uint)background, clearFirst ? 1 : 0) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// fixed pins commands so the garbage collector cannot move the array during the native call; a
    /// null or empty array is passed as a null pointer. Only the pointer and count cross over, so
    /// count must not exceed commands.Length.
    /// </summary>
    internal static unsafe bool TryRenderCommands(IntPtr pixels, int width, int height, CbGpuRenderCommand[] commands, int count, int background, bool clearFirst) { try { fixed (CbGpuRenderCommand* native = commands) return RalnoTorRaster_RenderCommands(pixels, width, height, (IntPtr)native, count, (uint)background, clearFirst ? 1 : 0) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// Pins the array the same way as TryRenderCommands and passes target alongside the pixel
    /// buffer.
    /// </summary>
    internal static unsafe bool TryRenderGdiCommands(IntPtr pixels, int width, int height, IntPtr target, CbGpuRenderCommand[] commands, int count, int background, bool clearFirst) { try { fixed (CbGpuRenderCommand* native = commands) return RalnoTorRaster_RenderGdiCommands(pixels, width, height, target, (IntPtr)native, count, (uint)background, clearFirst ? 1 : 0) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// Passes the origin, the column and row counts and the cell size unchanged; only the color is
    /// reinterpreted.
    /// </summary>
    internal static bool TryGrid(IntPtr target, int x, int y, int columns, int rows, int cellWidth, int cellHeight, int color) { try { return RalnoTorRaster_Grid(target, x, y, columns, rows, cellWidth, cellHeight, (uint)color) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    internal static bool TryCubeField(IntPtr target, int surfaceWidth, int surfaceHeight, int count, int frame, int color) { try { return RalnoTorRaster_CubeField(target, surfaceWidth, surfaceHeight, count, frame, (uint)color) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// Takes no arguments; returns true only when the export returns status 0.
    /// </summary>
    internal static bool TryTrim() { try { return RalnoTorRaster_Trim() == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    /// <summary>
    /// Particles and RectField take two colors and Swarm takes one. All three follow the same
    /// status-0 and clearFirst conventions.
    /// </summary>
    internal static bool TryParticles(IntPtr pixels, int width, int height, int count, int frame, int colorA, int colorB, int background, bool clearFirst) { try { return RalnoTorRaster_Particles(pixels, width, height, count, frame, (uint)colorA, (uint)colorB, (uint)background, clearFirst ? 1 : 0) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    internal static bool TrySwarm(IntPtr pixels, int width, int height, int count, int frame, int color, int background, bool clearFirst) { try { return RalnoTorRaster_Swarm(pixels, width, height, count, frame, (uint)color, (uint)background, clearFirst ? 1 : 0) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
    internal static bool TryRectField(IntPtr pixels, int width, int height, int count, int frame, int colorA, int colorB, int background, bool clearFirst) { try { return RalnoTorRaster_RectField(pixels, width, height, count, frame, (uint)colorA, (uint)colorB, (uint)background, clearFirst ? 1 : 0) == 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } }
}
