/* Stand-in for the native hcc_ft8 / hcc_q65 libraries (see README): the real work is handed on to
 * the tools of Debian's wsjtx package (ft8code, ft4code, q65code, jt9). */
#ifndef HCC_COMMON_H
#define HCC_COMMON_H
#include <stdint.h>

/* The hit layouts of the engine's HccFt8Hit and HccQ65Hit. */
typedef struct { char message[36]; float freq_hz; float dt; int32_t snr; int32_t ldpc_errors; uint8_t payload[10]; } hcc_ft8_hit;
typedef struct { char message[36]; float freq_hz; float dt; int32_t snr; int32_t qflag; int32_t navg; float sync; uint8_t payload[10]; } hcc_q65_hit;

/* One decoded line of jt9. */
typedef struct { char message[36]; float freq_hz; float dt; int snr; int low_confidence; } hcc_line;

/* Packs with ft8code (77 bits, shared by FT8, FT4 and Q65); non-zero when the tool changes the text. */
int hcc_pack(const char *message, uint8_t packed[10]);
/* The channel tones the tool prints for the message behind a packed payload; the count, or -1. */
int hcc_tones(const char *tool, const uint8_t packed[10], uint8_t *tones, int count);
/* Continuous-phase FSK at 12 kHz scale; returns the samples written, never past max. */
int hcc_fsk(const uint8_t *tones, int ntones, int nsps12k, double spacing12k, int audio_hz, int rate, int16_t *pcm, int max);
/* Runs jt9 on the given files with the given mode arguments; fills at most max lines of the last
 * file's output and returns their count. */
int hcc_jt9(char *const *mode_args, char *const *files, int nfiles, hcc_line *out, int max);
/* Writes PCM as a 12 kHz mono WAV of at least min_samples (padded with silence); 0 on success. */
int hcc_write_wav(const char *path, const int16_t *pcm, int n, int rate, int min_samples);
/* A private temporary folder; removes it with its files. */
int hcc_tempdir(char *path, int size);
void hcc_rmdir(const char *path);
#endif
