/* Stand-in for the native hcc_ft8 library (FT8/FT4 pack, tones, synthesis, decode, SuperFox check):
 * the real work is handed on to Debian's wsjtx tools through hcc_common.c. */
#include "hcc_common.h"
#include <stdio.h>
#include <string.h>

int hcc_ft8_pack77(const char *message, uint8_t *packed) { return hcc_pack(message, packed); }

int hcc_ft8_encode_tones(const uint8_t *packed, uint8_t *itone)
{
    return hcc_tones("ft8code", packed, itone, 79) == 79 ? 0 : 1;
}

int hcc_ft4_encode_tones(const uint8_t *packed, uint8_t *itone)
{
    return hcc_tones("ft4code", packed, itone, 105) == 105 ? 0 : 1;
}

int hcc_ft8_synthesize(const uint8_t *itone, int audio_hz, int rate, int16_t *pcm, int max)
{
    return hcc_fsk(itone, 79, 1920, 6.25, audio_hz, rate, pcm, max);
}

int hcc_ft4_synthesize(const uint8_t *itone, int audio_hz, int rate, int16_t *pcm, int max)
{
    return hcc_fsk(itone, 105, 576, 12000.0 / 576, audio_hz, rate, pcm, max);
}

/* protocol: 0 FT4, 1 FT8 (the engine's FtxProtocol). A short budget (early passes, FT4) decodes at
 * depth 1, anything else at depth 3. Hints and decoys are accepted and unused. */
int hcc_ftx_decode_mem(const int16_t *pcm, int n, int rate, int protocol, float fmin, float fmax,
    hcc_ft8_hit *hits, int max, int ldpc_iters, int budget_ms, const char *my_call,
    const void *hints, int hint_count, int decoys)
{
    (void)ldpc_iters; (void)hints; (void)hint_count; (void)decoys;
    if (!pcm || n <= 0 || !hits || max <= 0) return 0;
    char dir[512], wav[600], lo[16], hi[16];
    if (hcc_tempdir(dir, sizeof dir) != 0) return 0;
    snprintf(wav, sizeof wav, "%s/000000_000000.wav", dir);
    int ft4 = protocol == 0;
    if (hcc_write_wav(wav, pcm, n, rate, ft4 ? rate * 15 / 2 : rate * 15) != 0) { hcc_rmdir(dir); return 0; }
    snprintf(lo, sizeof lo, "%d", (int)fmin);
    snprintf(hi, sizeof hi, "%d", (int)fmax);
    char *args[16];
    int a = 0;
    args[a++] = ft4 ? "-5" : "-8";
    if (!ft4) { args[a++] = "-p"; args[a++] = "15"; }
    args[a++] = "-d"; args[a++] = budget_ms > 0 && budget_ms < 2500 ? "1" : "3";
    args[a++] = "-L"; args[a++] = lo; args[a++] = "-H"; args[a++] = hi;
    if (my_call && strlen(my_call) >= 3) { args[a++] = "-c"; args[a++] = (char *)my_call; }
    args[a] = NULL;
    hcc_line lines[400];
    char *files[] = { wav };
    int count = hcc_jt9(args, files, 1, lines, max < 400 ? max : 400);
    hcc_rmdir(dir);
    for (int i = 0; i < count; i++) {
        memset(&hits[i], 0, sizeof hits[i]);
        memcpy(hits[i].message, lines[i].message, sizeof hits[i].message);
        hits[i].freq_hz = lines[i].freq_hz; hits[i].dt = lines[i].dt; hits[i].snr = lines[i].snr;
        hits[i].ldpc_errors = lines[i].low_confidence;
        hcc_pack(lines[i].message, hits[i].payload);
    }
    return count;
}

int hcc_ftx_decode_ap(const int16_t *pcm, int n, int rate, int protocol, float fmin, float fmax,
    hcc_ft8_hit *hits, int max, int ldpc_iters, int budget_ms, const char *my_call)
{
    return hcc_ftx_decode_mem(pcm, n, rate, protocol, fmin, fmax, hits, max, ldpc_iters, budget_ms, my_call, NULL, 0, 0);
}

int hcc_ftx_decode(const int16_t *pcm, int n, int rate, int protocol, float fmin, float fmax,
    hcc_ft8_hit *hits, int max, int ldpc_iters, int budget_ms)
{
    return hcc_ftx_decode_mem(pcm, n, rate, protocol, fmin, fmax, hits, max, ldpc_iters, budget_ms, NULL, NULL, 0, 0);
}

int hcc_ft8_decode_pcm_budget(const int16_t *pcm, int n, int rate, hcc_ft8_hit *hits, int max, int ldpc_iters, int budget_ms)
{
    return hcc_ftx_decode_mem(pcm, n, rate, 1, 50, 3100, hits, max, ldpc_iters, budget_ms, NULL, NULL, 0, 0);
}

int hcc_ft8_decode_pcm(const int16_t *pcm, int n, int rate, hcc_ft8_hit *hits, int max, int ldpc_iters)
{
    return hcc_ftx_decode_mem(pcm, n, rate, 1, 50, 3100, hits, max, ldpc_iters, 0, NULL, NULL, 0, 0);
}

/* The SuperFox signature check is not in wsjtx: native verification is unavailable. */
int hcc_sf_verify(const uint8_t *payload, int payload_len, const uint8_t *sig, int sig_len,
    const uint8_t *key, int key_len, uint8_t *fox, int fox_len)
{
    (void)payload; (void)payload_len; (void)sig; (void)sig_len; (void)key; (void)key_len; (void)fox; (void)fox_len;
    return -1;
}
