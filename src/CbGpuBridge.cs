/*
 * Loads the optional GPU library by hand with LoadLibrary and GetProcAddress and turns six of its
 * exports into delegates. These probe the adapter, score tag masks and rank an index within a byte
 * budget. Every call that touches the library holds BridgeLock, loads on demand through
 * EnsureLoaded and reads the cached delegates. TryTrimRenderContext unloads the library again, and
 * the next call reloads it. Status codes 2 and 3, plus 5 when ranking, get dedicated messages; any
 * other nonzero status is reported with its number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

internal static class CbGpuBridge {
    /// <summary>
    /// Guards module and all six delegate fields; EnsureLoaded and UnloadLocked assume the caller
    /// already holds it.
    /// </summary>
    private static readonly object BridgeLock = new object();
    /// <summary>
    /// Handle returned by LoadLibrary. IntPtr.Zero means unloaded, and whenever it is zero every
    /// delegate field is null under the lock.
    /// </summary>
    private static IntPtr module;
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
    private delegate int ProbeDelegate(out ulong dedicatedVideoMemory, StringBuilder adapterName, uint adapterNameCapacity);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int RenderCommandsDelegate(IntPtr commands, uint commandCount, uint width, uint height, uint background, IntPtr pixels, ulong budgetBytes);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int RenderOperationsDelegate(
        IntPtr operations,
        uint operationCount,
        IntPtr commands,
        uint commandCount,
        uint width,
        uint height,
        uint background,
        IntPtr pixels,
        ulong budgetBytes);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int ScoreTagsDelegate([In] ulong[] documentMasks, uint count, ulong queryMask, [Out] uint[] scores, ulong budgetBytes);
    [UnmanagedFunctionPointer(CallingConvention.Winapi, CharSet = CharSet.Unicode)]
    private delegate int TopTagsDelegate(string indexPath, ulong queryMask, uint limit, [Out] uint[] topIndexes, [Out] uint[] topScores, out uint returned, ulong budgetBytes);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int TrimRenderContextDelegate();
    private static ProbeDelegate probe;
    private static ScoreTagsDelegate scoreTags;
    private static TopTagsDelegate topTags;
    private static RenderCommandsDelegate renderCommands;
    private static RenderOperationsDelegate renderOperations;
    private static TrimRenderContextDelegate trimRenderContext;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string fileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr library, string name);

    [DllImport("kernel32.dll")]
    private static extern bool FreeLibrary(IntPtr library);

    /// <summary>
    /// Returns false with zero memory and an empty name when the library cannot load. Otherwise it
    /// reads the name buffer back even when the status is nonzero.
    /// </summary>
    internal static bool TryProbe(out ulong dedicatedVideoMemory, out string adapterName) {
        dedicatedVideoMemory = 0;
        adapterName = "";
        lock (BridgeLock) {
            if (!EnsureLoaded()) return false;
            // The capacity passed to the export matches the builder's 256 characters.
            StringBuilder name = new StringBuilder(256);
            int status = probe(out dedicatedVideoMemory, name, 256u);
            adapterName = name.ToString();
            return status == 0;
        }
    }

    internal static uint[] ScoreTags(ulong[] documentMasks, ulong queryMask, ulong budgetBytes) {
        // Null or empty input returns an empty array before the budget check, so a zero budget is
        // accepted in that case.
        if (documentMasks == null || documentMasks.Length == 0) return new uint[0];
        RequireBudget(budgetBytes);
        uint[] scores = new uint[documentMasks.Length];
        int status;
        lock (BridgeLock) {
            if (!EnsureLoaded())
                throw new CbVmRuntimeException(
                    "RalnoTorGpu.dll was not found or is incompatible. Reinstall RalnoTor or use the native index query.");
            // scores has one slot per mask, so three masks give three scores.
            status = scoreTags(documentMasks, (uint)documentMasks.Length, queryMask, scores, budgetBytes);
        }
        // The status is checked after the lock is released, so the exception is thrown without
        // holding it.
        ThrowGpuStatus(status, "score tag masks");
        return scores;
    }

    internal static List<int> TopTags(string indexPath, ulong queryMask, int limit, ulong budgetBytes) {
        RequireBudget(budgetBytes);
        uint[] indexes = new uint[limit];
        uint[] scores = new uint[limit];
        uint returned;
        int status;
        lock (BridgeLock) {
            if (!EnsureLoaded())
                throw new CbVmRuntimeException(
                    "RalnoTorGpu.dll was not found or is incompatible. Reinstall RalnoTor or use CB-GenerationOptimized.query.");
            status = topTags(indexPath, queryMask, (uint)limit, indexes, scores, out returned, budgetBytes);
        }
        // Status 5 is tested first because ThrowGpuStatus would report it only as a generic
        // failure.
        if (status == 5)
            throw new CbVmRuntimeException("RalnoTor GPU backend could not read tagged index '" + indexPath + "'.");
        ThrowGpuStatus(status, "rank tagged records");
        List<int> result = new List<int>((int)returned);
        for (int i = 0; i < returned; i++) result.Add((int)indexes[i]);
        return result;
    }

    /// <summary>
    /// Draws the commands into pixels on the device. False when the library cannot load or the
    /// device refuses, which leaves the frame to the CPU rasteriser.
    /// </summary>
    internal static unsafe bool TryRenderCommands(CbGpuRenderCommand[] commands, int count, int width, int height, int background, IntPtr pixels, ulong budgetBytes) {
        lock (BridgeLock) {
            if (!EnsureLoaded()) return false;
            fixed (CbGpuRenderCommand* native = commands)
                return renderCommands((IntPtr)native, (uint)count, (uint)width, (uint)height, (uint)background, pixels, budgetBytes) == 0;
        }
    }

    /// <summary>
    /// Like TryRenderCommands, with the procedural operations generated on the device between the
    /// explicit commands at their offsets.
    /// </summary>
    internal static unsafe bool TryRenderOperations(CbGpuRenderOperation[] operations, int operationCount, CbGpuRenderCommand[] commands, int commandCount, int width, int height, int background, IntPtr pixels, ulong budgetBytes) {
        lock (BridgeLock) {
            if (!EnsureLoaded()) return false;
            fixed (CbGpuRenderOperation* nativeOperations = operations)
            fixed (CbGpuRenderCommand* nativeCommands = commands)
                return renderOperations((IntPtr)nativeOperations, (uint)operationCount, (IntPtr)nativeCommands, (uint)commandCount, (uint)width, (uint)height, (uint)background, pixels, budgetBytes) == 0;
        }
    }

    internal static bool TryTrimRenderContext() {
        bool success;
        lock (BridgeLock) {
            // With nothing loaded there is nothing to trim. This is reported as success, and the
            // library is not loaded.
            if (module == IntPtr.Zero) return true;
            success = trimRenderContext != null && trimRenderContext() == 0;
            // The library is unloaded even when trimming fails, so the next call loads it afresh.
            UnloadLocked();
            return success;
        }
    }

    private static bool EnsureLoaded() {
        // Once loaded, the handle and delegates are reused until TryTrimRenderContext unloads
        // them.
        if (module != IntPtr.Zero) return true;
        module = LoadLibrary("RalnoTorGpu.dll");
        if (module == IntPtr.Zero) return false;
        // All six exports must resolve. If any one is missing, the catch unloads the module and
        // the library counts as unavailable.
        try {
            probe = LoadFunction<ProbeDelegate>("RalnoTorGpu_Probe");
            scoreTags = LoadFunction<ScoreTagsDelegate>("RalnoTorGpu_ScoreTags");
            topTags = LoadFunction<TopTagsDelegate>("RalnoTorGpu_TopTags");
            renderCommands = LoadFunction<RenderCommandsDelegate>("RalnoTorGpu_RenderCommands");
            renderOperations = LoadFunction<RenderOperationsDelegate>("RalnoTorGpu_RenderOperations");
            trimRenderContext = LoadFunction<TrimRenderContextDelegate>("RalnoTorGpu_TrimRenderContext");
            return true;
        } catch {
            UnloadLocked();
            return false;
        }
    }

    private static T LoadFunction<T>(string name) where T : class {
        IntPtr address = GetProcAddress(module, name);
        // A missing export throws so that EnsureLoaded's catch can roll back the whole load.
        if (address == IntPtr.Zero) throw new EntryPointNotFoundException(name);
        return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
    }

    private static void UnloadLocked() {
        // The delegates are cleared before FreeLibrary so none is left pointing into a freed
        // module.
        probe = null;
        scoreTags = null;
        topTags = null;
        renderCommands = null;
        renderOperations = null;
        trimRenderContext = null;
        if (module == IntPtr.Zero) return;
        FreeLibrary(module);
        module = IntPtr.Zero;
    }

    private static void RequireBudget(ulong budgetBytes) {
        // Zero is the only value rejected; any positive budget is passed on to the native side.
        if (budgetBytes == 0UL) throw new CbVmRuntimeException("CB-GPU budget must be positive.");
    }

    private static void ThrowGpuStatus(int status, string operation) {
        if (status == 0) return;
        // Status 2 reports a missing Direct3D 12 GPU and 3 an over-budget request. Any other
        // status fills the generic message with the operation text, as in "could not score tag
        // masks. Status 7."
        if (status == 2) throw new CbVmRuntimeException("No Direct3D 12 GPU is available.");
        if (status == 3) throw new CbVmRuntimeException("CB-GPU request exceeds the configured VRAM budget.");
        throw new CbVmRuntimeException(
            "RalnoTor Direct3D 12 backend could not " + operation + ". Status " +
            status.ToString(CultureInfo.InvariantCulture) + ".");
    }
}
