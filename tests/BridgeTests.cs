/*
 * The native bridges as VM programs reach them: the tagged index reader, the GPU device library
 * loaded through LoadLibrary, and the raw kernels, each with its status rules.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Cba;

public class BridgeTests
{
    private static readonly string Index = TempFile("tags.idx",
        new ulong[] { 0b1011, 0b0001, 0b1111, 0, 0b0011 }.SelectMany(BitConverter.GetBytes).ToArray());

    private static string Saved(string library, byte[] value)
    {
        return VmTests.Saved(Node(CbNodeKind.Library, library), Save(value));
    }

    private static string Error(string library, byte[] value)
    {
        return VmTests.Error(CbVmProfileFlags.None, Node(CbNodeKind.Library, library), Save(value));
    }

    private static long Counter(string name)
    {
        return long.Parse(Saved("CB-GenerationOptimized", Call("CB-GenerationOptimized." + name)));
    }

    [Fact]
    public void IndexQueryRanksByMatchingTagsAndCountsItsCache()
    {
        Saved("CB-GenerationOptimized", Call("CB-GenerationOptimized.clear_cache"));
        long hits = Counter("cache_hits"), misses = Counter("cache_misses"), scanned = Counter("records_scanned");
        Assert.Equal("[0, 2, 4]", Saved("CB-GenerationOptimized", Call("CB-GenerationOptimized.query", String(Index), Integer(0b1011), Integer(3))));
        Assert.Equal("5", Saved("CB-GenerationOptimized", Call("CB-GenerationOptimized.warm", String(Index))));
        Assert.Equal(new[] { hits + 1, misses + 1, scanned + 5 }, new[] { Counter("cache_hits"), Counter("cache_misses"), Counter("records_scanned") });
        Assert.Equal("RalnoTor native index reader could not read tagged index 'absent.idx'.",
            Error("CB-GenerationOptimized", Call("CB-GenerationOptimized.query", String("absent.idx"), Integer(1), Integer(3))));
    }

    [Fact]
    public void GpuLibraryScoresAndRanksWithinItsBudget()
    {
        Assert.Equal("[true, 0, RalnoTor GPU stand-in (no device)]", Saved("CB-GPU", Call("CB-GPU.probe")));
        Assert.Equal("[1, 2]", Saved("CB-GPU", Call("CB-GPU.score_tags", Node(CbNodeKind.Array, "", Integer(3), Integer(-1)), Integer(0b110), Integer(1024))));
        Assert.Equal("[2, 0]", Saved("CB-GPU", Call("CB-GPU.top_tags", String(Index), Integer(0b1100), Integer(2), Integer(1024))));
        Assert.Equal("CB-GPU budget must be positive.",
            Error("CB-GPU", Call("CB-GPU.top_tags", String(Index), Integer(1), Integer(2), Integer(0))));
        Assert.Equal("CB-GPU request exceeds the configured VRAM budget.",
            Error("CB-GPU", Call("CB-GPU.top_tags", String(Index), Integer(1), Integer(2), Integer(39))));
    }

    [Fact]
    public void RawKernelsComputeFromTheirInputs()
    {
        Assert.Equal("9", Saved("CB-Runtime", Call("CB-Runtime.mix_kernel", Integer(0), Integer(9))));
        Assert.NotEqual(Saved("CB-Runtime", Call("CB-Runtime.mix_kernel", Integer(1), Integer(9))),
            Saved("CB-Runtime", Call("CB-Runtime.mix_kernel", Integer(2), Integer(9))));
        Assert.Equal(Saved("CB-Runtime", Call("CB-Runtime.mix_kernel", Integer(1), Integer(9 ^ 4))),
            Saved("CB-Runtime", Call("CB-Runtime.parallel_lane", Integer(4), Integer(5), Integer(9))));
        Assert.Equal("RalnoTor raw Runtime scheduler lane failed with status 1.",
            Error("CB-Runtime", Call("CB-Runtime.parallel_lane", Integer(5), Integer(4), Integer(0))));
    }
}
