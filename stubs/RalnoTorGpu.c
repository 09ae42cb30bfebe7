/*
 * Stand-in for the Direct3D 12 device library RalnoTorGpu.dll (built as libRalnoTorGpu.so), which
 * CbGpuBridge loads through LoadLibrary. There is no GPU behind it: the probe names the stand-in
 * adapter with no video memory of its own, tag scoring and ranking run on the CPU within the
 * caller's byte budget, and both render calls refuse with status 2 (no device), so frames fall
 * back to the CPU rasteriser.
 */
#include "TaggedIndex.h"

int RalnoTorGpu_Probe(uint64_t *dedicated_video_memory, uint16_t *adapter_name, uint32_t capacity)
{
    static const char name[] = "RalnoTor GPU stand-in (no device)";
    uint32_t i = 0;
    for (; capacity > 0 && i < capacity - 1 && name[i]; i++) adapter_name[i] = (uint16_t)name[i];
    if (capacity > 0) adapter_name[i] = 0;
    *dedicated_video_memory = 0;
    return 0;
}

int RalnoTorGpu_ScoreTags(const uint64_t *document_masks, uint32_t count, uint64_t query_mask,
    uint32_t *scores, uint64_t budget_bytes)
{
    if ((uint64_t)count * 12u > budget_bytes) return 3;
    for (uint32_t i = 0; i < count; i++) scores[i] = (uint32_t)__builtin_popcountll(document_masks[i] & query_mask);
    return 0;
}

int RalnoTorGpu_TopTags(const uint16_t *index_path, uint64_t query_mask, uint32_t limit,
    uint32_t *top_indexes, uint32_t *top_scores, uint32_t *returned, uint64_t budget_bytes)
{
    char path[4096];
    uint64_t *masks;
    uint32_t count;
    *returned = 0;
    tagged_path(index_path, path, sizeof path);
    int status = tagged_load(path, &masks, &count);
    if (status != 0) return status;
    if ((uint64_t)count * 8u > budget_bytes) status = 3;
    else tagged_rank(masks, count, query_mask, limit, top_indexes, top_scores, returned);
    free(masks);
    return status;
}

int RalnoTorGpu_RenderCommands(const void *commands, uint32_t command_count, uint32_t width,
    uint32_t height, uint32_t background, void *pixels, uint64_t budget_bytes)
{
    return 2;
}

int RalnoTorGpu_RenderOperations(const void *operations, uint32_t operation_count,
    const void *commands, uint32_t command_count, uint32_t width, uint32_t height,
    uint32_t background, void *pixels, uint64_t budget_bytes)
{
    return 2;
}

int RalnoTorGpu_TrimRenderContext(void)
{
    return 0;
}
