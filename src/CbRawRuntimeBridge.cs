/*
 * Wraps two compute exports of RalnoTor.dll, a mixing kernel and a ranged lane, and returns each
 * one's 64-bit output value. Load and binding failures become CbVmRuntimeException with messages
 * naming the missing piece, and any nonzero status is thrown with its number.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;

internal static class CbRawRuntimeBridge {
    [DllImport("RalnoTor.dll")]
    private static extern int RalnoTor_RawMixKernel(ulong iterations, ulong seed, out ulong value);

    [DllImport("RalnoTor.dll")]
    private static extern int RalnoTor_RawParallelKernelLane(ulong begin, ulong end, ulong seed, out ulong value);

    /// <summary>
    /// Runs both kernels with all-zero arguments and discards the results. This binds the library
    /// and both exports at once, so a missing one fails here rather than partway through a run.
    /// </summary>
    internal static void WarmUp() { MixKernel(0UL, 0UL); ParallelKernelLane(0UL, 0UL, 0UL); }

    internal static ulong MixKernel(ulong iterations, ulong seed) {
        ulong value;
        int code;
        try { code = RalnoTor_RawMixKernel(iterations, seed, out value); }
        catch (DllNotFoundException) { throw new CbVmRuntimeException("RalnoTor.dll raw Runtime services were not found. Reinstall RalnoTor."); }
        catch (EntryPointNotFoundException) { throw new CbVmRuntimeException("RalnoTor.dll does not contain the raw Runtime kernel. Reinstall RalnoTor."); }
        // value is returned only after status 0; on failure the out value is never read.
        if (code != 0) throw new CbVmRuntimeException("RalnoTor raw Runtime kernel failed with status " + code.ToString(CultureInfo.InvariantCulture) + ".");
        return value;
    }

    internal static ulong ParallelKernelLane(ulong begin, ulong end, ulong seed) {
        ulong value;
        int code;
        try { code = RalnoTor_RawParallelKernelLane(begin, end, seed, out value); }
        catch (DllNotFoundException) { throw new CbVmRuntimeException("RalnoTor.dll raw Runtime services were not found. Reinstall RalnoTor."); }
        catch (EntryPointNotFoundException) { throw new CbVmRuntimeException("RalnoTor.dll does not contain the raw Runtime scheduler lane. Reinstall RalnoTor."); }
        // Same status rule as MixKernel, with its own message so a failure names the lane rather
        // than the kernel.
        if (code != 0) throw new CbVmRuntimeException("RalnoTor raw Runtime scheduler lane failed with status " + code.ToString(CultureInfo.InvariantCulture) + ".");
        return value;
    }
}
