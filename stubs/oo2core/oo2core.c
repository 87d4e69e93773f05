/*
 * Stand-in for the game's compression library (oo2core_9_win64.dll), which cannot be had here.
 * It exports the five calls that OpenFM.Core's and the Sdk's Oodle classes bind, with the same
 * C signatures, and compresses for real with zlib, so data round-trips through the project's
 * block framing. Its output is zlib data, not the game's format. Built by stubs/build.sh.
 */
#include <stdint.h>
#include <stddef.h>
#include <string.h>
#include <zlib.h>

#define EXPORT __attribute__((visibility("default")))

/* The options block the callers copy (128 bytes); field 6 is 256 as the callers expect to patch. */
static int32_t default_options[32] = { 0, 0, 0, 0, 0, 0, 256 };

EXPORT intptr_t OodleLZ_Compress(int compressor, const uint8_t *raw, size_t raw_len, uint8_t *comp, int level,
    const void *options, const void *dict_base, const void *lrm, void *scratch, size_t scratch_size)
{
    (void)compressor; (void)options; (void)dict_base; (void)lrm; (void)scratch; (void)scratch_size;
    uLongf out_len = compressBound(raw_len);
    int zlevel = level <= 0 ? 1 : level > 9 ? 9 : level;
    if (compress2(comp, &out_len, raw, raw_len, zlevel) != Z_OK)
        return 0;
    return (intptr_t)out_len;
}

EXPORT intptr_t OodleLZ_Decompress(const uint8_t *src, size_t src_len, uint8_t *dst, size_t dst_len,
    int fuzz_safe, int check_crc, int verbosity, void *dec_buf_base, size_t dec_buf_size, void *callback,
    void *callback_data, void *decoder_mem, size_t decoder_mem_size, int thread_phase)
{
    (void)fuzz_safe; (void)check_crc; (void)verbosity; (void)dec_buf_base; (void)dec_buf_size;
    (void)callback; (void)callback_data; (void)decoder_mem; (void)decoder_mem_size; (void)thread_phase;
    uLongf out_len = dst_len;
    if (uncompress(dst, &out_len, src, src_len) != Z_OK)
        return 0;
    return (intptr_t)out_len;
}

EXPORT intptr_t OodleLZ_GetCompressedBufferSizeNeeded(int compressor, size_t raw_size)
{
    (void)compressor;
    return (intptr_t)compressBound(raw_size);
}

EXPORT const void *OodleLZ_CompressOptions_GetDefault(int compressor, int level)
{
    (void)compressor; (void)level;
    return default_options;
}

EXPORT int OodleLZ_CompressOptions_Validate(const void *options)
{
    return options != NULL && ((const int32_t *)options)[6] > 0;
}
