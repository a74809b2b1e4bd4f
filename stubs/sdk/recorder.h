/*
 * One simulated recorder, shared by the stand-ins for the recorders' native SDKs
 * (hcnetsdk.c for Hikvision's HCNetSDK, dhnetsdk.c for Dahua's dhnetsdk). A recorder is a
 * device that can't be had here, so this plays one:
 *   - one account, STUB_DVR_USER / STUB_DVR_PASSWORD (default admin / 12345),
 *     with STUB_DVR_CHANNELS channels (default 16);
 *   - one recording per whole hour on every channel;
 *   - a playback clock that runs from the start time at the current speed.
 * Times are the SDKs' broken-down calendar fields, handled without a time zone (timegm).
 */
#ifndef RECORDER_H
#define RECORDER_H

#define _DEFAULT_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_SLOTS 64
#define BYTES_PER_SECOND 4096u

static const char *env_or(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return (value && *value) ? value : fallback;
}

static int recorder_account_ok(const char *user, const char *password)
{
    return user && password &&
           strcmp(user, env_or("STUB_DVR_USER", "admin")) == 0 &&
           strcmp(password, env_or("STUB_DVR_PASSWORD", "12345")) == 0;
}

static int recorder_channels(void)
{
    int n = atoi(env_or("STUB_DVR_CHANNELS", "16"));
    return n > 0 ? n : 16;
}

static int recorder_channel_ok(int channel) { return channel >= 1 && channel <= recorder_channels(); }

/* Both SDKs pass times as six 32-bit calendar fields in this order (NET_DVR_TIME, NET_TIME). */
typedef struct { uint32_t dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond; } calendar_time;

static time_t time_of(const calendar_time *t)
{
    struct tm tm = {0};
    tm.tm_year = (int)t->dwYear - 1900;
    tm.tm_mon = (int)t->dwMonth - 1;
    tm.tm_mday = (int)t->dwDay;
    tm.tm_hour = (int)t->dwHour;
    tm.tm_min = (int)t->dwMinute;
    tm.tm_sec = (int)t->dwSecond;
    return timegm(&tm);
}

static void set_calendar(calendar_time *t, time_t value)
{
    struct tm tm;
    gmtime_r(&value, &tm);
    t->dwYear = (uint32_t)tm.tm_year + 1900;
    t->dwMonth = (uint32_t)tm.tm_mon + 1;
    t->dwDay = (uint32_t)tm.tm_mday;
    t->dwHour = (uint32_t)tm.tm_hour;
    t->dwMinute = (uint32_t)tm.tm_min;
    t->dwSecond = (uint32_t)tm.tm_sec;
}

/* ---- record search: one file per whole hour overlapping the span, clipped to it ---- */

typedef struct { int used; int channel; time_t next, stop; } search_t;

static int search_next(search_t *s, time_t *from, time_t *to, char *name, size_t name_len, unsigned *size)
{
    if (s->next >= s->stop) return 0;
    time_t hour_end = s->next - (s->next % 3600) + 3600;
    *from = s->next;
    *to = hour_end < s->stop ? hour_end : s->stop;
    s->next = *to;

    calendar_time hour;
    set_calendar(&hour, *from - (*from % 3600));
    snprintf(name, name_len, "ch%02d_%04u%02u%02u_%02u0000.mp4", s->channel, hour.dwYear, hour.dwMonth, hour.dwDay, hour.dwHour);
    *size = (unsigned)(*to - *from) * BYTES_PER_SECOND;
    return 1;
}

/* ---- playback clock ---- */

typedef struct {
    int used, session, channel;
    time_t start, stop;
    double played;  /* seconds from start, up to the last change */
    double since;   /* monotonic time of the last change */
    double speed;
    int running;
} playback_t;

static double now_monotonic(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static double pb_played(const playback_t *p)
{
    double played = p->played;
    if (p->running) played += (now_monotonic() - p->since) * p->speed;
    double span = (double)(p->stop - p->start);
    return played < 0 ? 0 : (played > span ? span : played);
}

static void pb_settle(playback_t *p)
{
    p->played = pb_played(p);
    p->since = now_monotonic();
}

static void pb_run(playback_t *p, int running) { pb_settle(p); p->running = running; }
static void pb_speed(playback_t *p, double speed) { pb_settle(p); p->speed = speed; }

static void pb_set_percent(playback_t *p, unsigned percent)
{
    pb_settle(p);
    p->played = (double)(p->stop - p->start) * percent / 100.0;
}

static unsigned pb_percent(const playback_t *p)
{
    double span = (double)(p->stop - p->start);
    return span > 0 ? (unsigned)(pb_played(p) * 100.0 / span) : 0;
}

static void pb_open(playback_t *p, int session, int channel, time_t start, time_t stop, int running)
{
    memset(p, 0, sizeof *p);
    p->used = 1;
    p->session = session;
    p->channel = channel;
    p->start = start;
    p->stop = stop;
    p->speed = 1.0;
    p->since = now_monotonic();
    p->running = running;
}

/* ---- handle tables: each kind of handle has its own range, so a handle of one kind fails
   where another is expected ---- */

#define FREE_SLOT(table) ({                   \
    int free_ = -1;                                  \
    for (int k_ = 0; k_ < MAX_SLOTS && free_ < 0; k_++) \
        if (!(table)[k_].used) free_ = k_;           \
    free_;                                           \
})

#endif
