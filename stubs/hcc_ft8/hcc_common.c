/* Stand-in for the native hcc_ft8 / hcc_q65 libraries: helpers that hand the work on to wsjtx's tools. */
#define _GNU_SOURCE
#include "hcc_common.h"
#include <ctype.h>
#include <dirent.h>
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

/* The tools take message text, so each packed payload keeps the text it came from. */
#define TABLE 512
static struct { uint8_t packed[10]; char text[64]; } table[TABLE];
static int table_next;
static pthread_mutex_t table_gate = PTHREAD_MUTEX_INITIALIZER;

/* Runs argv with stdout captured into a growing buffer; returns it (caller frees) or NULL. */
static char *run(char *const *argv, const char *cwd)
{
    int fd[2];
    if (pipe(fd) != 0) return NULL;
    pid_t pid = fork();
    if (pid < 0) { close(fd[0]); close(fd[1]); return NULL; }
    if (pid == 0) {
        dup2(fd[1], 1);
        close(fd[0]); close(fd[1]);
        if (cwd && chdir(cwd) != 0) _exit(127);
        freopen("/dev/null", "w", stderr);
        execvp(argv[0], argv);
        _exit(127);
    }
    close(fd[1]);
    size_t cap = 8192, len = 0;
    char *buf = malloc(cap);
    ssize_t r;
    while (buf && (r = read(fd[0], buf + len, cap - len - 1)) > 0) {
        len += (size_t)r;
        if (cap - len < 1024) { cap *= 2; buf = realloc(buf, cap); }
    }
    close(fd[0]);
    int status;
    waitpid(pid, &status, 0);
    if (buf) buf[len] = 0;
    return buf;
}

static void normalize(const char *in, char *out, int size)
{
    int n = 0, space = 1;
    for (; *in && n < size - 1; in++) {
        if (isspace((unsigned char)*in)) { if (!space) out[n++] = ' '; space = 1; }
        else { out[n++] = (char)toupper((unsigned char)*in); space = 0; }
    }
    while (n > 0 && out[n - 1] == ' ') n--;
    out[n] = 0;
}

int hcc_pack(const char *message, uint8_t packed[10])
{
    char text[64];
    normalize(message ? message : "", text, sizeof text);
    if (!text[0]) return 1;
    char *argv[] = { "ft8code", text, NULL };
    char *out = run(argv, NULL);
    if (!out) return 2;
    int rc = 3;
    char *head = strstr(out, "Decoded"), *line = strstr(out, "\n 1. "), *bits = strstr(out, "77 bits:");
    if (head && line && bits) {
        char *head_start = head;
        while (head_start > out && head_start[-1] != '\n') head_start--;
        int col = (int)(head - head_start), err = (int)(strstr(head, "Err") - head_start);
        char decoded[64] = "";
        line++;
        if ((int)strlen(line) > err) {
            snprintf(decoded, sizeof decoded, "%.*s", err - col, line + col);
            normalize(decoded, decoded, sizeof decoded);
        }
        bits += 8;
        while (*bits && !isdigit((unsigned char)*bits)) bits++;
        if (strcmp(decoded, text) == 0 && strspn(bits, "01") >= 77) {
            memset(packed, 0, 10);
            for (int i = 0; i < 77; i++)
                if (bits[i] == '1') packed[i / 8] |= (uint8_t)(0x80 >> (i % 8));
            pthread_mutex_lock(&table_gate);
            int slot = -1;
            for (int i = 0; i < TABLE && slot < 0; i++)
                if (memcmp(table[i].packed, packed, 10) == 0 && table[i].text[0]) slot = i;
            if (slot < 0) { slot = table_next; table_next = (table_next + 1) % TABLE; }
            memcpy(table[slot].packed, packed, 10);
            snprintf(table[slot].text, sizeof table[slot].text, "%s", text);
            pthread_mutex_unlock(&table_gate);
            rc = 0;
        }
    }
    free(out);
    return rc;
}

int hcc_tones(const char *tool, const uint8_t packed[10], uint8_t *tones, int count)
{
    char text[64] = "";
    pthread_mutex_lock(&table_gate);
    for (int i = 0; i < TABLE; i++)
        if (table[i].text[0] && memcmp(table[i].packed, packed, 10) == 0)
            snprintf(text, sizeof text, "%s", table[i].text);
    pthread_mutex_unlock(&table_gate);
    if (!text[0]) return -1;
    char *argv[] = { (char *)tool, text, NULL };
    char *out = run(argv, NULL);
    if (!out) return -1;
    /* ft8code/ft4code: one line of digits after a header line; q65code: numbers over several lines. */
    char *p = strstr(out, "Channel symbols");
    int n = 0, q65 = strcmp(tool, "q65code") == 0;
    if (p) {
        p = strchr(p, '\n');
        if (p && !q65) p = strchr(p + 1, '\n');
        for (; p && *p && n < count; p++) {
            if (q65) {
                if (isdigit((unsigned char)*p)) { tones[n++] = (uint8_t)strtol(p, &p, 10); p--; }
            } else if (isdigit((unsigned char)*p)) tones[n++] = (uint8_t)(*p - '0');
            else if (*p == '\n' && n > 0) break;
        }
    }
    free(out);
    return n == count ? n : -1;
}

int hcc_fsk(const uint8_t *tones, int ntones, int nsps12k, double spacing12k, int audio_hz, int rate, int16_t *pcm, int max)
{
    if (!tones || !pcm || max <= 0 || rate <= 0) return 0;
    long nsps = (long)nsps12k * rate / 12000;
    double phase = 0;
    int n = 0;
    for (int s = 0; s < ntones; s++)
        for (long k = 0; k < nsps && n < max; k++) {
            phase += 2 * M_PI * (audio_hz + tones[s] * spacing12k) / rate;
            if (phase > 2 * M_PI) phase -= 2 * M_PI;
            pcm[n++] = (int16_t)(sin(phase) * 28000);
        }
    return n;
}

int hcc_write_wav(const char *path, const int16_t *pcm, int n, int rate, int min_samples)
{
    FILE *f = fopen(path, "wb");
    if (!f) return -1;
    int total = n > min_samples ? n : min_samples;
    uint32_t data = (uint32_t)total * 2, riff = 36 + data, fmt = 16, byte_rate = (uint32_t)rate * 2;
    uint32_t r = (uint32_t)rate;
    uint16_t pcm_fmt = 1, mono = 1, align = 2, bits = 16;
    fwrite("RIFF", 1, 4, f); fwrite(&riff, 4, 1, f); fwrite("WAVEfmt ", 1, 8, f); fwrite(&fmt, 4, 1, f);
    fwrite(&pcm_fmt, 2, 1, f); fwrite(&mono, 2, 1, f); fwrite(&r, 4, 1, f); fwrite(&byte_rate, 4, 1, f);
    fwrite(&align, 2, 1, f); fwrite(&bits, 2, 1, f); fwrite("data", 1, 4, f); fwrite(&data, 4, 1, f);
    fwrite(pcm, 2, (size_t)n, f);
    for (int16_t zero = 0; n < total; n++) fwrite(&zero, 2, 1, f);
    return fclose(f);
}

int hcc_tempdir(char *path, int size)
{
    const char *tmp = getenv("TMPDIR");
    snprintf(path, (size_t)size, "%s/hcc_ft8.XXXXXX", tmp && *tmp ? tmp : "/tmp");
    return mkdtemp(path) ? 0 : -1;
}

void hcc_rmdir(const char *path)
{
    DIR *d = opendir(path);
    if (!d) return;
    struct dirent *e;
    char file[4096];
    while ((e = readdir(d)))
        if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) {
            snprintf(file, sizeof file, "%s/%s", path, e->d_name);
            unlink(file);
        }
    closedir(d);
    rmdir(path);
}

int hcc_jt9(char *const *mode_args, char *const *files, int nfiles, hcc_line *out, int max)
{
    char tmp[512];
    if (hcc_tempdir(tmp, sizeof tmp) != 0) return 0;
    /* jt9 keeps its FFT plans (wisdom) in the data folder, which is kept between runs to save
     * the planning on every decode. */
    char data[512];
    const char *root = getenv("TMPDIR");
    snprintf(data, sizeof data, "%s/hcc_ft8.jt9", root && *root ? root : "/tmp");
    mkdir(data, 0700);
    char *argv[64];
    int a = 0;
    argv[a++] = "jt9";
    for (; *mode_args && a < 40; mode_args++) argv[a++] = *mode_args;
    argv[a++] = "-a"; argv[a++] = data; argv[a++] = "-t"; argv[a++] = tmp;
    for (int i = 0; i < nfiles && a < 63; i++) argv[a++] = files[i];
    argv[a] = NULL;
    char *text = run(argv, tmp);
    hcc_rmdir(tmp);
    if (!text) return 0;
    /* Only the last file's lines count: skip the "<DecodeFinished>" of the earlier files. */
    char *p = text;
    for (int i = 0; i < nfiles - 1 && p; i++) {
        p = strstr(p, "<DecodeFinished>");
        if (p) p = strchr(p, '\n');
    }
    int n = 0;
    char *save = NULL;
    for (char *line = p ? strtok_r(p, "\n", &save) : NULL; line && n < max; line = strtok_r(NULL, "\n", &save)) {
        char stamp[16], mark[4];
        int snr, hz, used = 0;
        float dt;
        if (strstr(line, "<DecodeFinished>")) break;
        if (sscanf(line, "%15s %d %f %d %3s %n", stamp, &snr, &dt, &hz, mark, &used) < 5 || used == 0) continue;
        char *msg = line + used;
        /* Flags (?, a1..a7, q0..q9) stand after a gap of two or more spaces. */
        char *gap = strstr(msg, "  ");
        int low = 0;
        if (gap) { low = strchr(gap, '?') != NULL || strstr(gap, " a") != NULL; *gap = 0; }
        hcc_line *h = &out[n++];
        memset(h, 0, sizeof *h);
        normalize(msg, h->message, sizeof h->message);
        h->snr = snr; h->dt = dt; h->freq_hz = (float)hz; h->low_confidence = low;
    }
    free(text);
    return n;
}
