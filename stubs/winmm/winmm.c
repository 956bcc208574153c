/* Stand-in for the Windows waveOut API of winmm.dll (waveOutOpen, waveOutPrepareHeader,
 * waveOutWrite, waveOutReset, waveOutUnprepareHeader, waveOutClose). It is built with gcc as
 * winmm.dll so that .NET on Linux loads it under that name for [DllImport("winmm.dll")].
 * Each open device has a thread that plays the queued buffers in order, each taking its real
 * time (length / (blockAlign * rate) seconds), then marks it WHDR_DONE. When the environment
 * variable WINMM_CAPTURE is set at open, every played buffer is appended to that file. */
#define _POSIX_C_SOURCE 200809L
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

enum { MMSYSERR_NOERROR = 0, MMSYSERR_BADDEVICEID = 2, MMSYSERR_INVALHANDLE = 5, MMSYSERR_NOMEM = 7,
       MMSYSERR_NOTSUPPORTED = 8, MMSYSERR_INVALPARAM = 11,
       WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 16 };
#define WAVE_MAPPER 0xFFFFFFFFu
#define WAVE_FORMAT_QUERY 1u
#define CALLBACK_TYPEMASK 0x00070000u
#define DEVICE_MAGIC 0x57415645u

#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, bytesPerSecond; uint16_t blockAlign, bits, extra; } WAVEFORMATEX;
#pragma pack(pop)

typedef struct wavehdr {
    char *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    struct wavehdr *next; /* the queue link while the header is in the device's queue */
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    uint32_t magic;
    WAVEFORMATEX format;
    char *capture;            /* NULL when WINMM_CAPTURE was not set at open */
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    WAVEHDR *head, *tail;
    unsigned generation;      /* bumped by reset, so a buffer cut off mid-play is not finished */
    struct timespec playhead; /* when the last queued sound ends; the next buffer starts there */
    int closing;
} Device;

static double seconds(struct timespec t) { return t.tv_sec + t.tv_nsec / 1e9; }

static struct timespec at(double s) { struct timespec t = { (time_t)s, (long)((s - (time_t)s) * 1e9) }; return t; }

static void *play(void *arg)
{
    Device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        WAVEHDR *h = d->head;
        if (!h) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        struct timespec now;
        clock_gettime(CLOCK_MONOTONIC, &now);
        /* Buffers follow each other without a gap; after the queue ran dry, play starts now. */
        double start = seconds(d->playhead) > seconds(now) ? seconds(d->playhead) : seconds(now);
        double end = start + (double)h->length / ((double)d->format.blockAlign * d->format.rate);
        struct timespec deadline = at(end);
        unsigned generation = d->generation;
        while (!d->closing && d->generation == generation && seconds(now) < end) {
            pthread_cond_timedwait(&d->wake, &d->lock, &deadline);
            clock_gettime(CLOCK_MONOTONIC, &now);
        }
        if (d->closing || d->generation != generation)
            continue;
        d->playhead = deadline;
        FILE *file = d->capture ? fopen(d->capture, "ab") : NULL;
        if (file) { fwrite(h->data, 1, h->length, file); fclose(file); }
        d->head = h->next;
        if (!d->head) d->tail = NULL;
        h->next = NULL;
        h->flags = (h->flags & ~(uint32_t)WHDR_INQUEUE) | WHDR_DONE;
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

static Device *device_of(void *handle)
{
    Device *d = handle;
    return d && d->magic == DEVICE_MAGIC ? d : NULL;
}

uint32_t waveOutOpen(void **device, uint32_t id, const WAVEFORMATEX *f, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)callback; (void)instance;
    if (!f || (!device && !(flags & WAVE_FORMAT_QUERY))) return MMSYSERR_INVALPARAM;
    if (id != WAVE_MAPPER && id != 0) return MMSYSERR_BADDEVICEID;
    if (flags & CALLBACK_TYPEMASK) return MMSYSERR_NOTSUPPORTED; /* only CALLBACK_NULL: callers poll WHDR_DONE */
    if (f->tag != 1 || f->channels < 1 || f->channels > 2 || (f->bits != 8 && f->bits != 16) || f->rate == 0
        || f->blockAlign != f->channels * f->bits / 8 || f->bytesPerSecond != f->rate * f->blockAlign)
        return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    Device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    d->format = *f;
    const char *capture = getenv("WINMM_CAPTURE");
    if (capture && *capture && !(d->capture = strdup(capture))) { free(d); return MMSYSERR_NOMEM; }
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, &attr);
    pthread_condattr_destroy(&attr);
    if (pthread_create(&d->thread, NULL, play, d) != 0) {
        pthread_cond_destroy(&d->wake);
        pthread_mutex_destroy(&d->lock);
        free(d->capture);
        free(d);
        return MMSYSERR_NOMEM;
    }
    d->magic = DEVICE_MAGIC;
    *device = d;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(void *device, WAVEHDR *h, uint32_t size)
{
    Device *d = device_of(device);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR) || (!h->data && h->length)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    uint32_t result = MMSYSERR_NOERROR;
    if (h->flags & WHDR_INQUEUE) result = WAVERR_STILLPLAYING;
    else h->flags = (h->flags | WHDR_PREPARED) & ~(uint32_t)WHDR_DONE;
    pthread_mutex_unlock(&d->lock);
    return result;
}

uint32_t waveOutWrite(void *device, WAVEHDR *h, uint32_t size)
{
    Device *d = device_of(device);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    uint32_t result = MMSYSERR_NOERROR;
    if (!(h->flags & WHDR_PREPARED)) result = WAVERR_UNPREPARED;
    else if (h->flags & WHDR_INQUEUE) result = WAVERR_STILLPLAYING;
    else {
        h->flags = (h->flags & ~(uint32_t)WHDR_DONE) | WHDR_INQUEUE;
        h->next = NULL;
        if (d->tail) d->tail->next = h; else d->head = h;
        d->tail = h;
        pthread_cond_signal(&d->wake);
    }
    pthread_mutex_unlock(&d->lock);
    return result;
}

uint32_t waveOutReset(void *device)
{
    Device *d = device_of(device);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    for (WAVEHDR *h = d->head, *next; h; h = next) {
        next = h->next;
        h->next = NULL;
        h->flags = (h->flags & ~(uint32_t)WHDR_INQUEUE) | WHDR_DONE;
    }
    d->head = d->tail = NULL;
    d->generation++;
    clock_gettime(CLOCK_MONOTONIC, &d->playhead);
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(void *device, WAVEHDR *h, uint32_t size)
{
    Device *d = device_of(device);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || size < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    uint32_t result = MMSYSERR_NOERROR;
    if (h->flags & WHDR_INQUEUE) result = WAVERR_STILLPLAYING;
    else h->flags &= ~(uint32_t)WHDR_PREPARED;
    pthread_mutex_unlock(&d->lock);
    return result;
}

uint32_t waveOutClose(void *device)
{
    Device *d = device_of(device);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->lock);
    if (d->head) { pthread_mutex_unlock(&d->lock); return WAVERR_STILLPLAYING; } /* as Windows: reset first */
    d->closing = 1;
    d->magic = 0;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    pthread_cond_destroy(&d->wake);
    pthread_mutex_destroy(&d->lock);
    free(d->capture);
    free(d);
    return MMSYSERR_NOERROR;
}
