/*
 * Stand-in code shared by libRalnoTorIndex.so and libRalnoTorGpu.so, which stand in for the
 * native RalnoTorIndex.dll and RalnoTorGpu.dll: reading a tagged index and ranking its records.
 * A tagged index file is a run of little-endian 64-bit tag masks, one per record; record i scores
 * the number of tag bits its mask shares with the query.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* Paths arrive as UTF-16 (CharSet.Unicode); they are turned into UTF-8 for fopen. */
static void tagged_path(const uint16_t *wide, char *out, size_t capacity)
{
    size_t n = 0;
    for (; wide && *wide; wide++) {
        uint32_t c = *wide;
        if (c >= 0xD800 && c < 0xDC00 && wide[1] >= 0xDC00 && wide[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (*++wide - 0xDC00);
        }
        if (n + 4 >= capacity) break;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* Reads every mask of the file; returns 0, or 5 when the file cannot be read as an index. */
static int tagged_load(const char *path, uint64_t **masks, uint32_t *count)
{
    FILE *file = fopen(path, "rb");
    if (!file) return 5;
    long size = fseek(file, 0, SEEK_END) == 0 ? ftell(file) : -1;
    rewind(file);
    if (size < 0 || size % 8 != 0 || size / 8 > UINT32_MAX) { fclose(file); return 5; }
    unsigned char *bytes = malloc(size ? (size_t)size : 1);
    *masks = malloc(size ? (size_t)size : 1);
    if (!bytes || !*masks || fread(bytes, 1, (size_t)size, file) != (size_t)size) {
        fclose(file); free(bytes); free(*masks); *masks = NULL; return 5;
    }
    fclose(file);
    *count = (uint32_t)(size / 8);
    for (uint32_t i = 0; i < *count; i++) {
        uint64_t mask = 0;
        for (int b = 7; b >= 0; b--) mask = mask << 8 | bytes[i * 8 + b];
        (*masks)[i] = mask;
    }
    free(bytes);
    return 0;
}

/*
 * Keeps the best limit records by score, highest first and lower index first among equals;
 * records sharing no bit with the query are left out.
 */
static void tagged_rank(const uint64_t *masks, uint32_t count, uint64_t query, uint32_t limit,
    uint32_t *indexes, uint32_t *scores, uint32_t *returned)
{
    uint32_t filled = 0;
    for (uint32_t i = 0; i < count; i++) {
        uint32_t score = (uint32_t)__builtin_popcountll(masks[i] & query);
        if (score == 0) continue;
        uint32_t at = filled < limit ? filled++ : limit;
        while (at > 0 && scores[at - 1] < score) {
            if (at < limit) { indexes[at] = indexes[at - 1]; scores[at] = scores[at - 1]; }
            at--;
        }
        if (at < limit) { indexes[at] = i; scores[at] = score; }
    }
    *returned = filled;
}
