/* Stand-in for the BASS audio library: a software output device for builds and tests where the
 * real library and a sound card are absent. It exports only the functions src/Bass.cs binds, with
 * BASS's meanings. A device thread runs on the clock: it takes each playing stream's data at the
 * stream's own rate, applies the channel DSPs, volume and pan, mixes to stereo float at the device
 * rate, runs the DSPs set on the device's mix stream, and, while the environment variable
 * BASS_STANDIN_CAPTURE names a file, appends the mixed output there so a test can measure what
 * was heard. Nothing reaches a sound card.
 * Build: gcc -shared -fPIC -O2 -o bass.dll.so bass.c -lpthread -lm */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void (*DSPPROC)(DWORD handle, DWORD channel, void *buffer, DWORD length, void *user);

enum { OK = 0, ERROR_MEM = 1, ERROR_HANDLE = 5, ERROR_INIT = 8, ERROR_ALREADY = 14, ERROR_ILLTYPE = 19,
       ERROR_ILLPARAM = 20, ERROR_DEVICE = 23, ERROR_NOPLAY = 24, ERROR_NOTAVAIL = 37, ERROR_ENDED = 45 };
enum { ACTIVE_STOPPED = 0, ACTIVE_PLAYING = 1, ACTIVE_STALLED = 2, ACTIVE_PAUSED = 3 };
#define SAMPLE_FLOAT 0x100
#define STREAM_END 0x80000000u
#define DATA_FFT 0x80000000u
#define DATA_FFT_INDIVIDUAL 0x10
#define DATA_FLOAT 0x40000000u
#define HISTORY 4096 /* frames kept for BASS_ChannelGetData */
#define CHUNK 256    /* device frames mixed per step */
#define DEVICES 2

typedef struct { const char *name, *driver; DWORD flags; } DEVICEINFO;
typedef struct { DWORD freq, chans, flags, ctype, origres, plugin, sample; const char *filename; } CHANNELINFO;

typedef struct Dsp { DWORD handle, channel; DSPPROC proc; void *user; struct Dsp *next; } Dsp;

typedef struct Stream {
    DWORD handle;
    int device, rate, chans, isfloat, playing, paused, ended;
    unsigned char *queue;
    size_t head, size, capacity; /* queued bytes are queue[head..size) */
    long long played;            /* bytes taken from the queue */
    double phase;                /* resampling position between the first two queued frames */
    float volume, pan;
    float history[HISTORY * 8];
    int written, filled;         /* history ring position and fill, in frames */
    struct Stream *next;
} Stream;

typedef struct {
    int init, rate, stop;
    DWORD mix;
    double started;
    long long frames;
    pthread_t thread;
} Device;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static const DEVICEINFO known[DEVICES] = { { "No sound", "", 1 }, { "Stand-in output", "standin", 1 | 2 } };
static Device devices[DEVICES];
static Stream *streams;
static Dsp *dsps;
static DWORD next_handle = 0x10000;
static int current = -1;
static __thread int last_error;

static int fail(int code) { last_error = code; return 0; }

static double now(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static Stream *find(DWORD handle) {
    for (Stream *s = streams; s; s = s->next) if (s->handle == handle) return s;
    return NULL;
}

static Device *mix_device(DWORD handle) {
    for (int i = 0; i < DEVICES; i++) if (devices[i].init && devices[i].mix == handle && handle) return &devices[i];
    return NULL;
}

static void run_dsps(DWORD channel, float *buffer, int count) {
    for (Dsp *d = dsps; d; d = d->next)
        if (d->channel == channel) d->proc(d->handle, channel, buffer, (DWORD)(count * sizeof(float)), d->user);
}

static float sample_at(Stream *s, size_t frame, int channel) {
    unsigned char *p = s->queue + s->head + frame * s->chans * (s->isfloat ? 4 : 2);
    return s->isfloat ? ((float *)p)[channel] : ((int16_t *)p)[channel] / 32768.0f;
}

/* Renders up to count device frames of one stream into out (stream channels, float), taking source
 * frames at the stream's own rate with linear interpolation; returns the frames rendered. */
static int take(Stream *s, float *out, int count, int rate) {
    size_t frame = (size_t)s->chans * (s->isfloat ? 4 : 2);
    double step = (double)s->rate / rate;
    int done = 0;
    for (; done < count; done++) {
        size_t available = (s->size - s->head) / frame;
        if (available == 0) break;
        for (int c = 0; c < s->chans; c++) {
            float a = sample_at(s, 0, c), b = available > 1 ? sample_at(s, 1, c) : a;
            out[done * s->chans + c] = a + (b - a) * (float)s->phase;
        }
        s->phase += step;
        while (s->phase >= 1 && s->head < s->size) {
            for (int c = 0; c < s->chans; c++) s->history[s->written * s->chans + c] = sample_at(s, 0, c);
            s->written = (s->written + 1) % HISTORY;
            if (s->filled < HISTORY) s->filled++;
            s->head += frame;
            s->played += frame;
            s->phase -= 1;
        }
    }
    if (s->head == s->size) s->head = s->size = 0;
    return done;
}

static void render(int index, float *mix, float *part, int count) {
    Device *d = &devices[index];
    memset(mix, 0, sizeof(float) * 2 * count);
    for (Stream *s = streams; s; s = s->next) {
        if (s->device != index || !s->playing || s->paused) continue;
        int frames = take(s, part, count, d->rate);
        if (frames == 0 && s->ended) s->playing = 0;
        run_dsps(s->handle, part, frames * s->chans);
        float left = s->volume * (s->pan > 0 ? 1 - s->pan : 1), right = s->volume * (s->pan < 0 ? 1 + s->pan : 1);
        for (int i = 0; i < frames; i++) {
            float *f = part + i * s->chans;
            mix[2 * i] += f[0] * left;
            mix[2 * i + 1] += f[s->chans > 1 ? 1 : 0] * right;
        }
    }
    run_dsps(d->mix, mix, 2 * count);
    const char *capture = getenv("BASS_STANDIN_CAPTURE");
    FILE *file = capture && *capture ? fopen(capture, "ab") : NULL;
    if (file) {
        fwrite(mix, sizeof(float), 2 * (size_t)count, file);
        fclose(file);
    }
}

static void *device_thread(void *argument) {
    int index = (int)(intptr_t)argument;
    Device *d = &devices[index];
    float *mix = malloc(sizeof(float) * 2 * CHUNK), *part = malloc(sizeof(float) * 8 * CHUNK);
    pthread_mutex_lock(&lock);
    while (!d->stop) {
        long long due = (long long)((now() - d->started) * d->rate) - d->frames;
        while (due > 0) {
            int count = due > CHUNK ? CHUNK : (int)due;
            render(index, mix, part, count);
            d->frames += count;
            due -= count;
        }
        pthread_mutex_unlock(&lock);
        usleep(5000);
        pthread_mutex_lock(&lock);
    }
    pthread_mutex_unlock(&lock);
    free(mix);
    free(part);
    return NULL;
}

BOOL BASS_Init(int device, DWORD freq, DWORD flags, void *window, void *clsid) {
    (void)flags; (void)window; (void)clsid;
    if (device == -1) device = 1;
    if (device < 0 || device >= DEVICES) return fail(ERROR_DEVICE);
    pthread_mutex_lock(&lock);
    Device *d = &devices[device];
    if (d->init) { pthread_mutex_unlock(&lock); return fail(ERROR_ALREADY); }
    *d = (Device){ .init = 1, .rate = freq ? (int)freq : 44100, .started = now() };
    current = device;
    pthread_create(&d->thread, NULL, device_thread, (void *)(intptr_t)device);
    pthread_mutex_unlock(&lock);
    last_error = OK;
    return 1;
}

BOOL BASS_SetDevice(DWORD device) {
    if (device >= DEVICES) return fail(ERROR_DEVICE);
    pthread_mutex_lock(&lock);
    int init = devices[device].init;
    if (init) current = (int)device;
    pthread_mutex_unlock(&lock);
    if (!init) return fail(ERROR_INIT);
    last_error = OK;
    return 1;
}

DWORD BASS_GetDevice(void) {
    pthread_mutex_lock(&lock);
    int device = current >= 0 && devices[current].init ? current : -1;
    pthread_mutex_unlock(&lock);
    if (device < 0) { fail(ERROR_INIT); return (DWORD)-1; }
    last_error = OK;
    return (DWORD)device;
}

BOOL BASS_GetDeviceInfo(DWORD device, DEVICEINFO *info) {
    if (device >= DEVICES) return fail(ERROR_DEVICE);
    pthread_mutex_lock(&lock);
    *info = known[device];
    if (devices[device].init) info->flags |= 4;
    pthread_mutex_unlock(&lock);
    last_error = OK;
    return 1;
}

/* Frees the current device with its streams, its mix stream and their DSPs. */
BOOL BASS_Free(void) {
    pthread_mutex_lock(&lock);
    if (current < 0 || !devices[current].init) { pthread_mutex_unlock(&lock); return fail(ERROR_INIT); }
    int index = current;
    Device *d = &devices[index];
    d->stop = 1;
    pthread_mutex_unlock(&lock);
    pthread_join(d->thread, NULL);
    pthread_mutex_lock(&lock);
    for (Stream **link = &streams; *link;) {
        Stream *s = *link;
        if (s->device != index) { link = &s->next; continue; }
        *link = s->next;
        for (Dsp **dsp = &dsps; *dsp;) {
            if ((*dsp)->channel == s->handle) { Dsp *gone = *dsp; *dsp = gone->next; free(gone); }
            else dsp = &(*dsp)->next;
        }
        free(s->queue);
        free(s);
    }
    for (Dsp **dsp = &dsps; *dsp;) {
        if ((*dsp)->channel == d->mix) { Dsp *gone = *dsp; *dsp = gone->next; free(gone); }
        else dsp = &(*dsp)->next;
    }
    *d = (Device){ 0 };
    current = -1;
    pthread_mutex_unlock(&lock);
    last_error = OK;
    return 1;
}

int BASS_ErrorGetCode(void) { return last_error; }

/* proc -1 makes a push stream; proc -2 gives the current device's final mix stream. */
DWORD BASS_StreamCreate(DWORD freq, DWORD chans, DWORD flags, intptr_t proc, void *user) {
    (void)user;
    pthread_mutex_lock(&lock);
    if (current < 0 || !devices[current].init) { pthread_mutex_unlock(&lock); return fail(ERROR_INIT); }
    DWORD handle = 0;
    if (proc == -2) {
        if (!devices[current].mix) devices[current].mix = next_handle++;
        handle = devices[current].mix;
    } else if (proc == -1 && freq > 0 && chans >= 1 && chans <= 8) {
        Stream *s = calloc(1, sizeof(Stream));
        if (!s) { pthread_mutex_unlock(&lock); return fail(ERROR_MEM); }
        *s = (Stream){ .handle = next_handle++, .device = current, .rate = (int)freq, .chans = (int)chans,
                       .isfloat = (flags & SAMPLE_FLOAT) != 0, .volume = 1, .next = streams };
        streams = s;
        handle = s->handle;
    }
    pthread_mutex_unlock(&lock);
    if (!handle) return fail(proc == -1 ? ERROR_ILLPARAM : ERROR_NOTAVAIL);
    last_error = OK;
    return handle;
}

/* Appends data and returns the bytes queued; a null buffer or zero length only asks, and the
 * STREAM_END flag in the length ends the stream once its queue has played. */
DWORD BASS_StreamPutData(DWORD handle, const void *buffer, DWORD length) {
    pthread_mutex_lock(&lock);
    Stream *s = find(handle);
    DWORD bytes = length & ~STREAM_END, queued = (DWORD)-1;
    int error = !s ? ERROR_HANDLE : s->ended && buffer && bytes ? ERROR_ENDED : OK;
    if (!error && buffer && bytes) {
        if (s->size + bytes > s->capacity) {
            if (s->head) {
                memmove(s->queue, s->queue + s->head, s->size - s->head);
                s->size -= s->head;
                s->head = 0;
            }
            if (s->size + bytes > s->capacity) {
                size_t capacity = s->size + bytes > 2 * s->capacity ? s->size + bytes : 2 * s->capacity;
                unsigned char *grown = realloc(s->queue, capacity);
                if (!grown) error = ERROR_MEM;
                else { s->queue = grown; s->capacity = capacity; }
            }
        }
        if (!error) { memcpy(s->queue + s->size, buffer, bytes); s->size += bytes; }
    }
    if (!error) {
        if (length & STREAM_END) s->ended = 1;
        queued = (DWORD)(s->size - s->head);
    }
    pthread_mutex_unlock(&lock);
    if (error) fail(error); else last_error = OK;
    return queued;
}

BOOL BASS_StreamFree(DWORD handle) {
    pthread_mutex_lock(&lock);
    Stream **link = &streams;
    while (*link && (*link)->handle != handle) link = &(*link)->next;
    Stream *s = *link;
    Device *d = mix_device(handle);
    if (s) *link = s->next;
    if (d) d->mix = 0;
    if (s || d)
        for (Dsp **dsp = &dsps; *dsp;) {
            if ((*dsp)->channel == handle) { Dsp *gone = *dsp; *dsp = gone->next; free(gone); }
            else dsp = &(*dsp)->next;
        }
    pthread_mutex_unlock(&lock);
    if (!s && !d) return fail(ERROR_HANDLE);
    if (s) { free(s->queue); free(s); }
    last_error = OK;
    return 1;
}

BOOL BASS_ChannelPlay(DWORD handle, BOOL restart) {
    pthread_mutex_lock(&lock);
    Stream *s = find(handle);
    if (s) {
        if (restart) { s->head = s->size = 0; s->phase = 0; s->filled = 0; }
        s->playing = 1;
        s->paused = 0;
    }
    pthread_mutex_unlock(&lock);
    if (!s) return fail(ERROR_HANDLE);
    last_error = OK;
    return 1;
}

BOOL BASS_ChannelPause(DWORD handle) {
    pthread_mutex_lock(&lock);
    Stream *s = find(handle);
    int error = !s ? ERROR_HANDLE : !s->playing ? ERROR_NOPLAY : OK;
    if (!error) s->paused = 1;
    pthread_mutex_unlock(&lock);
    if (error) return fail(error);
    last_error = OK;
    return 1;
}

/* 0 stopped (never played, or ended and drained), 1 playing, 2 stalled, 3 paused. */
DWORD BASS_ChannelIsActive(DWORD handle) {
    pthread_mutex_lock(&lock);
    Stream *s = find(handle);
    int state = !s ? (mix_device(handle) ? ACTIVE_PLAYING : -1)
        : !s->playing ? ACTIVE_STOPPED : s->paused ? ACTIVE_PAUSED
        : s->size > s->head ? ACTIVE_PLAYING : s->ended ? ACTIVE_STOPPED : ACTIVE_STALLED;
    pthread_mutex_unlock(&lock);
    if (state < 0) return fail(ERROR_HANDLE);
    last_error = OK;
    return (DWORD)state;
}

BOOL BASS_ChannelGetInfo(DWORD handle, CHANNELINFO *info) {
    pthread_mutex_lock(&lock);
    Stream *s = find(handle);
    Device *d = mix_device(handle);
    if (s || d)
        *info = (CHANNELINFO){ .freq = s ? (DWORD)s->rate : (DWORD)d->rate, .chans = s ? (DWORD)s->chans : 2,
                               .flags = s && !s->isfloat ? 0 : SAMPLE_FLOAT, .ctype = 0x10000 };
    pthread_mutex_unlock(&lock);
    if (!s && !d) return fail(ERROR_HANDLE);
    last_error = OK;
    return 1;
}

/* Mode 0 (bytes) is the only position mode: the bytes of the stream played so far. */
int64_t BASS_ChannelGetPosition(DWORD handle, DWORD mode) {
    pthread_mutex_lock(&lock);
    Stream *s = find(handle);
    int64_t position = s ? s->played : -1;
    pthread_mutex_unlock(&lock);
    if (!s) { fail(ERROR_HANDLE); return -1; }
    if (mode != 0) { fail(ERROR_NOTAVAIL); return -1; }
    last_error = OK;
    return position;
}

/* Attribute 2 is the volume, 3 the pan (-1 left to +1 right). */
BOOL BASS_ChannelSetAttribute(DWORD handle, DWORD attribute, float value) {
    pthread_mutex_lock(&lock);
    Stream *s = find(handle);
    int error = !s ? ERROR_HANDLE : attribute != 2 && attribute != 3 ? ERROR_ILLTYPE : OK;
    if (!error && attribute == 2) s->volume = value < 0 ? 0 : value;
    if (!error && attribute == 3) s->pan = value < -1 ? -1 : value > 1 ? 1 : value;
    pthread_mutex_unlock(&lock);
    if (error) return fail(error);
    last_error = OK;
    return 1;
}

/* In-place radix-2 FFT of n complex values, n a power of two. */
static void fft(double *re, double *im, int n) {
    for (int i = 1, j = 0; i < n; i++) {
        int bit = n >> 1;
        for (; j & bit; bit >>= 1) j ^= bit;
        j |= bit;
        if (i < j) { double t = re[i]; re[i] = re[j]; re[j] = t; t = im[i]; im[i] = im[j]; im[j] = t; }
    }
    for (int size = 2; size <= n; size <<= 1) {
        double angle = -2 * M_PI / size;
        for (int start = 0; start < n; start += size)
            for (int k = 0; k < size / 2; k++) {
                double wr = cos(angle * k), wi = sin(angle * k);
                double *ar = &re[start + k], *ai = &im[start + k], *br = &re[start + k + size / 2], *bi = &im[start + k + size / 2];
                double tr = *br * wr - *bi * wi, ti = *br * wi + *bi * wr;
                *br = *ar - tr; *bi = *ai - ti; *ar += tr; *ai += ti;
            }
    }
}

/* FFT flags give n/2 magnitudes (Hann window) of the latest n frames, per channel interleaved with
 * DATA_FFT_INDIVIDUAL, else of the channels' mean; DATA_FLOAT | bytes gives the latest samples. */
int BASS_ChannelGetData(DWORD handle, float *buffer, DWORD length) {
    pthread_mutex_lock(&lock);
    Stream *s = find(handle);
    if (!s) { pthread_mutex_unlock(&lock); fail(ERROR_HANDLE); return -1; }
    int result = -1, chans = s->chans;
    if (length & DATA_FFT) {
        int n = 256 << (length & 7), lanes = length & DATA_FFT_INDIVIDUAL ? chans : 1;
        if (n <= HISTORY) {
            double *re = malloc(sizeof(double) * n), *im = malloc(sizeof(double) * n);
            for (int lane = 0; lane < lanes; lane++) {
                for (int i = 0; i < n; i++) {
                    double value = 0;
                    if (i >= n - s->filled) {
                        int frame = ((s->written - (n - i)) % HISTORY + HISTORY) % HISTORY;
                        for (int c = 0; c < chans; c++)
                            if (lanes == 1 || c == lane) value += s->history[frame * chans + c];
                        if (lanes == 1) value /= chans;
                    }
                    re[i] = value * (0.5 - 0.5 * cos(2 * M_PI * i / (n - 1)));
                    im[i] = 0;
                }
                fft(re, im, n);
                for (int bin = 0; bin < n / 2; bin++)
                    buffer[bin * lanes + lane] = (float)(sqrt(re[bin] * re[bin] + im[bin] * im[bin]) * 2 / n);
            }
            free(re);
            free(im);
            result = n * chans * 4;
        }
    } else if (length & DATA_FLOAT) {
        int frames = (int)((length & 0x0fffffff) / 4 / chans);
        if (frames > s->filled) frames = s->filled;
        for (int i = 0; i < frames; i++) {
            int frame = ((s->written - frames + i) % HISTORY + HISTORY) % HISTORY;
            memcpy(buffer + i * chans, s->history + frame * chans, sizeof(float) * chans);
        }
        result = frames * chans * 4;
    }
    pthread_mutex_unlock(&lock);
    if (result < 0) fail(ERROR_NOTAVAIL); else last_error = OK;
    return result;
}

DWORD BASS_ChannelSetDSP(DWORD handle, DSPPROC proc, void *user, int priority) {
    (void)priority;
    pthread_mutex_lock(&lock);
    int valid = find(handle) || mix_device(handle);
    Dsp *d = valid && proc ? malloc(sizeof(Dsp)) : NULL;
    if (d) { *d = (Dsp){ next_handle++, handle, proc, user, dsps }; dsps = d; }
    pthread_mutex_unlock(&lock);
    if (!d) return fail(valid ? ERROR_ILLPARAM : ERROR_HANDLE);
    last_error = OK;
    return d->handle;
}

BOOL BASS_ChannelRemoveDSP(DWORD handle, DWORD dsp) {
    pthread_mutex_lock(&lock);
    Dsp **link = &dsps;
    while (*link && ((*link)->handle != dsp || (*link)->channel != handle)) link = &(*link)->next;
    Dsp *gone = *link;
    if (gone) *link = gone->next;
    pthread_mutex_unlock(&lock);
    if (!gone) return fail(ERROR_HANDLE);
    free(gone);
    last_error = OK;
    return 1;
}
