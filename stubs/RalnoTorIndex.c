/*
 * Stand-in for the native RalnoTorIndex.dll (built as libRalnoTorIndex.so): the tagged index
 * reader that CbNativeIndexBridge calls. It keeps the last index it read in a one-entry cache and
 * counts cache hits, misses and the records each ranking scans.
 */
#include <string.h>
#include "TaggedIndex.h"

static char cached_path[4096];
static uint64_t *cached_masks;
static uint32_t cached_count;
static uint64_t hits, misses, scanned;

static int load(const uint16_t *index_path)
{
    char path[4096];
    tagged_path(index_path, path, sizeof path);
    if (cached_masks && strcmp(path, cached_path) == 0) { hits++; return 0; }
    misses++;
    uint64_t *masks;
    uint32_t count;
    int status = tagged_load(path, &masks, &count);
    if (status != 0) return status;
    free(cached_masks);
    cached_masks = masks;
    cached_count = count;
    strcpy(cached_path, path);
    return 0;
}

int RalnoTorIndex_TopTags(const uint16_t *index_path, uint64_t query_mask, uint32_t limit,
    uint32_t *top_indexes, uint32_t *top_scores, uint32_t *returned)
{
    *returned = 0;
    int status = load(index_path);
    if (status != 0) return status;
    scanned += cached_count;
    tagged_rank(cached_masks, cached_count, query_mask, limit, top_indexes, top_scores, returned);
    return 0;
}

int RalnoTorIndex_Warm(const uint16_t *index_path, uint32_t *count)
{
    *count = 0;
    int status = load(index_path);
    if (status == 0) *count = cached_count;
    return status;
}

void RalnoTorIndex_ClearCache(void)
{
    free(cached_masks);
    cached_masks = NULL;
    cached_count = 0;
}

uint64_t RalnoTorIndex_CacheHits(void) { return hits; }
uint64_t RalnoTorIndex_CacheMisses(void) { return misses; }
uint64_t RalnoTorIndex_RecordsScanned(void) { return scanned; }
