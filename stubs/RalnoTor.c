/*
 * Stand-in for the native RalnoTor.dll (built as libRalnoTor.so): the package validator that
 * Program.Run calls before it reads any offset, and the two raw kernels of CbRawRuntimeBridge.
 * A package opens with a 256-byte header whose first 8 bytes are "RALNOTOR"; the header's u64 at
 * byte 48 is the root, its u64 at byte 144 the record count, and the record at root + count * 128
 * holds the payload offset at byte 16 and the payload length at byte 48, all little-endian.
 */
#include <stdint.h>
#include <string.h>

static uint64_t read_u64(const uint8_t *bytes)
{
    uint64_t value = 0;
    for (int i = 7; i >= 0; i--) value = value << 8 | bytes[i];
    return value;
}

/* 0 accepts; 1 no header, 2 wrong magic, 3 record out of range, 4 payload out of range. */
int RalnoTor_ValidateBuffer(const uint8_t *buffer, uint64_t length)
{
    if (!buffer || length < 256) return 1;
    if (memcmp(buffer, "RALNOTOR", 8) != 0) return 2;
    uint64_t root = read_u64(buffer + 48);
    uint64_t count = read_u64(buffer + 144);
    if (root < 256 || root > length || count >= (length - root) / 128) return 3;
    const uint8_t *record = buffer + root + count * 128;
    uint64_t offset = read_u64(record + 16);
    uint64_t size = read_u64(record + 48);
    if (size == 0 || offset > length || size > length - offset) return 4;
    return 0;
}

static uint64_t mix(uint64_t x)
{
    x += 0x9E3779B97F4A7C15ull;
    x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9ull;
    x = (x ^ (x >> 27)) * 0x94D049BB133111EBull;
    return x ^ (x >> 31);
}

/* Feeds the seed through the mixer iterations times. */
int RalnoTor_RawMixKernel(uint64_t iterations, uint64_t seed, uint64_t *value)
{
    uint64_t x = seed;
    for (uint64_t i = 0; i < iterations; i++) x = mix(x);
    *value = x;
    return 0;
}

/* Sums the mixed value of seed ^ i over the lane [begin, end); status 1 when begin > end. */
int RalnoTor_RawParallelKernelLane(uint64_t begin, uint64_t end, uint64_t seed, uint64_t *value)
{
    if (begin > end) return 1;
    uint64_t sum = 0;
    for (uint64_t i = begin; i < end; i++) sum += mix(seed ^ i);
    *value = sum;
    return 0;
}
