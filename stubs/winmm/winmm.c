/* Stand-in for Windows' winmm waveOut calls (an audio device, not available here): each sound
 * handed to waveOutWrite is written to a .wav file (in $WINMM_STANDIN_DIR, else the current
 * folder, as waveout-<n>.wav), and its header is marked done once the sound's length has passed. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <pthread.h>
#include <unistd.h>

typedef struct {
    int16_t wFormatTag, nChannels;
    int32_t nSamplesPerSec, nAvgBytesPerSec;
    int16_t nBlockAlign, wBitsPerSample, cbSize;
} WaveFormatEx;

typedef struct {
    char *lpData;
    int32_t dwBufferLength, dwBytesRecorded;
    void *dwUser;
    int32_t dwFlags, dwLoops;
    void *lpNext, *reserved;
} WaveHdr;

enum { WHDR_DONE = 1, WHDR_PREPARED = 2 };

typedef struct {
    WaveFormatEx format;
    WaveHdr *playing;
    unsigned generation;
    pthread_mutex_t lock;
} Device;

typedef struct {
    Device *device;
    unsigned generation;
    useconds_t length;
} Playback;

static int written;

/* the device marks the sound done once it has had time to play it, unless it was reset first */
static void *play(void *arg)
{
    Playback *p = arg;
    usleep(p->length);
    pthread_mutex_lock(&p->device->lock);
    if (p->device->playing && p->device->generation == p->generation) {
        p->device->playing->dwFlags |= WHDR_DONE;
        p->device->playing = NULL;
    }
    pthread_mutex_unlock(&p->device->lock);
    free(p);
    return NULL;
}

static void put32(FILE *f, uint32_t v) { fwrite(&v, 4, 1, f); }
static void put16(FILE *f, uint16_t v) { fwrite(&v, 2, 1, f); }

static void save(const WaveFormatEx *fmt, const char *data, uint32_t size)
{
    const char *dir = getenv("WINMM_STANDIN_DIR");
    char path[4096];
    snprintf(path, sizeof path, "%s/waveout-%d.wav", dir && *dir ? dir : ".", ++written);
    FILE *f = fopen(path, "wb");
    if (!f) return;
    fwrite("RIFF", 1, 4, f); put32(f, 36 + size); fwrite("WAVEfmt ", 1, 8, f);
    put32(f, 16); put16(f, fmt->wFormatTag); put16(f, fmt->nChannels);
    put32(f, fmt->nSamplesPerSec); put32(f, fmt->nAvgBytesPerSec);
    put16(f, fmt->nBlockAlign); put16(f, fmt->wBitsPerSample);
    fwrite("data", 1, 4, f); put32(f, size); fwrite(data, 1, size, f);
    fclose(f);
}

int waveOutOpen(void **handle, int device, const WaveFormatEx *format, void *callback, void *instance, int flags)
{
    if (!format || format->nAvgBytesPerSec <= 0) return 32; /* WAVERR_BADFORMAT */
    Device *d = calloc(1, sizeof *d);
    d->format = *format;
    pthread_mutex_init(&d->lock, NULL);
    *handle = d;
    return 0;
}

int waveOutPrepareHeader(void *handle, WaveHdr *hdr, int size)
{
    hdr->dwFlags |= WHDR_PREPARED;
    hdr->dwFlags &= ~WHDR_DONE;
    return 0;
}

int waveOutUnprepareHeader(void *handle, WaveHdr *hdr, int size)
{
    hdr->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

int waveOutWrite(void *handle, WaveHdr *hdr, int size)
{
    Device *d = handle;
    save(&d->format, hdr->lpData, (uint32_t)hdr->dwBufferLength);
    Playback *p = malloc(sizeof *p);
    pthread_mutex_lock(&d->lock);
    d->playing = hdr;
    p->device = d;
    p->generation = ++d->generation;
    p->length = (useconds_t)(1e6 * hdr->dwBufferLength / d->format.nAvgBytesPerSec);
    pthread_mutex_unlock(&d->lock);
    pthread_t thread;
    pthread_create(&thread, NULL, play, p);
    pthread_detach(thread);
    return 0;
}

int waveOutReset(void *handle)
{
    Device *d = handle;
    pthread_mutex_lock(&d->lock);
    if (d->playing) d->playing->dwFlags |= WHDR_DONE;
    d->playing = NULL;
    d->generation++;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

/* the device itself is kept: a playback thread may still look at it */
int waveOutClose(void *handle)
{
    return waveOutReset(handle);
}
