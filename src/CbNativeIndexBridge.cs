/*
 * Calls the native tagged-index library for ranked tag lookups, index warm-up, cache clearing and
 * three running counters. Each call goes straight to an export of RalnoTorIndex.dll. A missing
 * library or export is rethrown as CbVmRuntimeException, and a nonzero status becomes the same
 * exception type with a readable message. ClearCache differs: it stays silent when the library is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

internal static class CbNativeIndexBridge {
    /// <summary>
    /// The two caller-allocated arrays receive up to limit entries each, and returned reports how
    /// many of them the native side filled.
    /// </summary>
    [DllImport("RalnoTorIndex.dll", CharSet = CharSet.Unicode)]
    private static extern int RalnoTorIndex_TopTags(
        string indexPath,
        ulong queryMask,
        uint limit,
        [Out] uint[] topIndexes,
        [Out] uint[] topScores,
        out uint returned
    );

    [DllImport("RalnoTorIndex.dll", CharSet = CharSet.Unicode)]
    private static extern int RalnoTorIndex_Warm(string indexPath, out uint count);

    [DllImport("RalnoTorIndex.dll")]
    private static extern void RalnoTorIndex_ClearCache();

    [DllImport("RalnoTorIndex.dll")]
    private static extern ulong RalnoTorIndex_CacheHits();

    [DllImport("RalnoTorIndex.dll")]
    private static extern ulong RalnoTorIndex_CacheMisses();

    [DllImport("RalnoTorIndex.dll")]
    private static extern ulong RalnoTorIndex_RecordsScanned();

    internal static List<int> TopTags(string indexPath, ulong queryMask, int limit) {
        // Both buffers are sized to limit, so limit must be zero or more; a negative value fails
        // here before any native call.
        uint[] indexes = new uint[limit];
        uint[] scores = new uint[limit];
        uint returned;
        int code;

        try {
            // P/Invoke loads the library and binds the export on first call, so the
            // missing-library and missing-export exceptions surface from this call and not
            // earlier.
            code = RalnoTorIndex_TopTags(indexPath, queryMask, (uint)limit, indexes, scores, out returned);
        } catch (DllNotFoundException) {
            throw new CbVmRuntimeException("RalnoTorIndex.dll was not found. Reinstall RalnoTor.");
        } catch (EntryPointNotFoundException) {
            throw new CbVmRuntimeException("RalnoTorIndex.dll is incompatible. Reinstall RalnoTor.");
        }

        // Status 5 is reported as an unreadable index and names the path; any other nonzero status
        // gets the generic message with its number.
        if (code == 5) throw new CbVmRuntimeException("RalnoTor native index reader could not read tagged index '" + indexPath + "'.");
        if (code != 0) throw new CbVmRuntimeException("RalnoTor native index filtering failed with status " + code.ToString(CultureInfo.InvariantCulture) + ".");
        List<int> result = new List<int>((int)returned);
        // Only the first returned slots are copied and the scores buffer is dropped, so the result
        // keeps the order the native side wrote; returned 2 with indexes {7, 3, 0, 0} yields [7,
        // 3].
        for (int i = 0; i < returned; i++) result.Add((int)indexes[i]);
        return result;
    }

    internal static int Warm(string indexPath) {
        uint count;
        int code;

        try {
            code = RalnoTorIndex_Warm(indexPath, out count);
        } catch (DllNotFoundException) {
            throw new CbVmRuntimeException("RalnoTorIndex.dll was not found. Reinstall RalnoTor.");
        } catch (EntryPointNotFoundException) {
            throw new CbVmRuntimeException("RalnoTorIndex.dll is incompatible. Reinstall RalnoTor.");
        }

        if (code == 5) throw new CbVmRuntimeException("RalnoTor native index reader could not read tagged index '" + indexPath + "'.");
        if (code != 0) throw new CbVmRuntimeException("RalnoTor native index warm-up failed with status " + code.ToString(CultureInfo.InvariantCulture) + ".");
        // checked makes a count above int.MaxValue throw OverflowException instead of wrapping to
        // a negative number.
        return checked((int)count);
    }

    /// <summary>
    /// A missing library or export is swallowed, so clearing does nothing when the index library is
    /// unavailable; unlike the counters below, nothing is thrown.
    /// </summary>
    internal static void ClearCache() {
        try { RalnoTorIndex_ClearCache(); }
        catch (DllNotFoundException) {}
        catch (EntryPointNotFoundException) {}
    }

    internal static ulong CacheHits { get { return ReadCounter(RalnoTorIndex_CacheHits); } }
    internal static ulong CacheMisses { get { return ReadCounter(RalnoTorIndex_CacheMisses); } }
    internal static ulong RecordsScanned { get { return ReadCounter(RalnoTorIndex_RecordsScanned); } }

    /// <summary>
    /// The extern is passed as a method-group delegate, but binding still happens when it is
    /// invoked, so load failures are caught here and mapped to the same messages as the other
    /// calls.
    /// </summary>
    private static ulong ReadCounter(Func<ulong> counter) {
        try { return counter(); }
        catch (DllNotFoundException) { throw new CbVmRuntimeException("RalnoTorIndex.dll was not found. Reinstall RalnoTor."); }
        catch (EntryPointNotFoundException) { throw new CbVmRuntimeException("RalnoTorIndex.dll is incompatible. Reinstall RalnoTor."); }
    }
}
