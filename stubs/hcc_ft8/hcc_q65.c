/* Stand-in for the native hcc_q65 library (Q65 pack, tones, synthesis, decode, averaging): the real
 * work is handed on to Debian's wsjtx tools through hcc_common.c. */
#include "hcc_common.h"
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define AVG_MAX 8

/* Averaging keeps the earlier periods' WAV files, named hhmmss by start times two periods apart
 * (one T/R sequence); one jt9 run with the averaging bit (16) in its depth reads them in turn and
 * averages the periods of that sequence. */
typedef struct { char dir[512]; int count; int seq; char files[AVG_MAX][600]; } hcc_q65_avg;

static int symbol_samples(int period)
{
    switch (period) { case 15: return 1800; case 30: return 3600; case 120: return 16000; case 300: return 41472; default: return 7200; }
}

int hcc_q65_pack77(const char *message, uint8_t *payload) { return hcc_pack(message, payload); }

int hcc_q65_encode_tones(const uint8_t *payload, uint8_t *itone)
{
    return hcc_tones("q65code", payload, itone, 85) == 85 ? 0 : 1;
}

int hcc_q65_wave_samples(int period, char letter) { (void)letter; return 85 * symbol_samples(period); }

/* Tone spacing: the baud rate times the submode's factor (A 1, B 2, C 4, D 8, E 16). */
int hcc_q65_synthesize(const uint8_t *itone, int period, char letter, int audio_hz, int rate, int16_t *pcm, int max)
{
    int nsps = symbol_samples(period), factor = 1 << (letter >= 'A' && letter <= 'E' ? letter - 'A' : 0);
    return hcc_fsk(itone, 85, nsps, 12000.0 / nsps * factor, audio_hz, rate, pcm, max);
}

void *hcc_q65_avg_new(void)
{
    hcc_q65_avg *avg = calloc(1, sizeof *avg);
    if (avg && hcc_tempdir(avg->dir, sizeof avg->dir) != 0) { free(avg); return NULL; }
    return avg;
}

void hcc_q65_avg_clear(void *handle)
{
    hcc_q65_avg *avg = handle;
    if (!avg) return;
    for (int i = 0; i < avg->count; i++) unlink(avg->files[i]);
    avg->count = 0;
}

void hcc_q65_avg_free(void *handle)
{
    hcc_q65_avg *avg = handle;
    if (!avg) return;
    hcc_rmdir(avg->dir);
    free(avg);
}

/* The drift limit is accepted and unused (jt9 has no such option); the budget likewise. */
int hcc_q65_decode_avg(const int16_t *pcm, int n, int rate, int period, char letter, float fmin, float fmax,
    int rx_hz, int ftol, int drift, void *handle, const char *my_call, const char *dx_call,
    hcc_q65_hit *hits, int max, int budget_ms)
{
    (void)drift; (void)budget_ms;
    if (!pcm || n <= 0 || !hits || max <= 0) return 0;
    hcc_q65_avg *avg = handle, own = { 0 };
    if (!avg) { avg = &own; if (hcc_tempdir(own.dir, sizeof own.dir) != 0) return 0; }
    if (avg->count == AVG_MAX) {
        unlink(avg->files[0]);
        memmove(avg->files[0], avg->files[1], sizeof avg->files[0] * (AVG_MAX - 1));
        avg->count--;
    }
    char *wav = avg->files[avg->count], name[sizeof avg->files[0]];
    long t = (long)avg->seq++ * 2 * period % 86400;
    snprintf(name, sizeof name, "%s/%02ld%02ld%02ld.wav", avg->dir, t / 3600, t / 60 % 60, t % 60);
    memcpy(wav, name, sizeof name);
    if (hcc_write_wav(wav, pcm, n, rate, rate * period) != 0) { if (avg == &own) hcc_rmdir(own.dir); return 0; }
    avg->count++;
    char p[8], sub[2] = { letter, 0 }, lo[16], hi[16], f[16], ft[16];
    snprintf(p, sizeof p, "%d", period);
    snprintf(lo, sizeof lo, "%d", (int)fmin);
    snprintf(hi, sizeof hi, "%d", (int)fmax);
    snprintf(f, sizeof f, "%d", rx_hz);
    snprintf(ft, sizeof ft, "%d", ftol);
    char *args[24];
    int a = 0;
    args[a++] = "-3"; args[a++] = "-p"; args[a++] = p; args[a++] = "-b"; args[a++] = sub; args[a++] = "-d"; args[a++] = handle ? "19" : "3";
    args[a++] = "-L"; args[a++] = lo; args[a++] = "-H"; args[a++] = hi;
    if (rx_hz > 0 && ftol > 0) { args[a++] = "-f"; args[a++] = f; args[a++] = "-F"; args[a++] = ft; }
    if (my_call && strlen(my_call) >= 3) { args[a++] = "-c"; args[a++] = (char *)my_call; }
    if (dx_call && strlen(dx_call) >= 3) { args[a++] = "-x"; args[a++] = (char *)dx_call; }
    args[a] = NULL;
    char *files[AVG_MAX];
    for (int i = 0; i < avg->count; i++) files[i] = avg->files[i];
    hcc_line lines[32];
    int count = hcc_jt9(args, files, avg->count, lines, max < 32 ? max : 32);
    int navg = avg->count;
    if (avg == &own) hcc_rmdir(own.dir);
    for (int i = 0; i < count; i++) {
        memset(&hits[i], 0, sizeof hits[i]);
        memcpy(hits[i].message, lines[i].message, sizeof hits[i].message);
        hits[i].freq_hz = lines[i].freq_hz; hits[i].dt = lines[i].dt; hits[i].snr = lines[i].snr;
        hits[i].qflag = lines[i].low_confidence; hits[i].navg = navg;
        hcc_pack(lines[i].message, hits[i].payload);
    }
    return count;
}

int hcc_q65_decode_drift(const int16_t *pcm, int n, int rate, int period, char letter, float fmin, float fmax,
    int rx_hz, int ftol, int drift, const char *my_call, const char *dx_call, hcc_q65_hit *hits, int max, int budget_ms)
{
    return hcc_q65_decode_avg(pcm, n, rate, period, letter, fmin, fmax, rx_hz, ftol, drift, NULL, my_call, dx_call, hits, max, budget_ms);
}

int hcc_q65_decode(const int16_t *pcm, int n, int rate, int period, char letter, float fmin, float fmax,
    int rx_hz, int ftol, const char *my_call, const char *dx_call, hcc_q65_hit *hits, int max, int budget_ms)
{
    return hcc_q65_decode_avg(pcm, n, rate, period, letter, fmin, fmax, rx_hz, ftol, -1, NULL, my_call, dx_call, hits, max, budget_ms);
}
