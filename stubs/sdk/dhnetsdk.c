/*
 * Stand-in for Dahua's NetSDK (dhnetsdk.dll), which can't be had here: the calls that
 * DahuaSDK.cs declares, with the structures laid out as that file marshals them (C# long is
 * 64-bit, bool a 4-byte BOOL), against the one simulated recorder in recorder.h. Nothing is
 * drawn on the window handles, and the simulated link never drops, so the disconnect and
 * reconnect callbacks are never called.
 * Built by .ci/run as dhnetsdk.dll.so, the name .NET loads for DllImport("dhnetsdk.dll") on Linux.
 */
#include "recorder.h"

typedef struct {
    char sSerialNumber[64];
    int32_t nAlarmInPortNum, nAlarmOutPortNum, nDiskNum, nDVRType, nChanNum;
    uint8_t byStartChan, byLimitLoginTime, byLeftLogTimes;
    uint8_t byRes[13];
} NET_DEVICEINFO_Ex;

typedef calendar_time NET_TIME;

typedef struct {
    uint32_t ch;
    char filename[128];
    uint32_t framenum, size;
    NET_TIME starttime, endtime;
    uint32_t driveno, startcluster;
    uint8_t nRecordFileType, bImportantRecID, bHint, bRecType;
} NET_RECORDFILE_INFO;

typedef void (*disconnect_cb)(int64_t login_id, char *ip, int port, int64_t user);

enum { ERR_PASSWORD = 1, ERR_NOINIT = 3, ERR_PARAMETER = 7 };
enum { LOGIN_BASE = 0x1000, LIVE_BASE = 0x2000, PLAYBACK_BASE = 0x3000, FIND_BASE = 0x4000 };

static int g_initialized;
static unsigned g_last_error;
static struct { int used; } g_sessions[MAX_SLOTS];
static struct { int used; int session; int channel; } g_live[MAX_SLOTS];
static playback_t g_playback[MAX_SLOTS];
static search_t g_search[MAX_SLOTS];

static int fail(unsigned error) { g_last_error = error; return 0; }

static int session_of(int64_t login_id)
{
    int64_t i = login_id - LOGIN_BASE;
    return (g_initialized && i >= 0 && i < MAX_SLOTS && g_sessions[i].used) ? (int)i : -1;
}

static playback_t *playback_of(int64_t handle)
{
    int64_t i = handle - PLAYBACK_BASE;
    return (i >= 0 && i < MAX_SLOTS && g_playback[i].used) ? &g_playback[i] : NULL;
}

int CLIENT_Init(disconnect_cb on_disconnect, int64_t user)
{
    (void)on_disconnect; (void)user;
    g_initialized = 1;
    return 1;
}

void CLIENT_Cleanup(void)
{
    memset(g_sessions, 0, sizeof g_sessions);
    memset(g_live, 0, sizeof g_live);
    memset(g_playback, 0, sizeof g_playback);
    memset(g_search, 0, sizeof g_search);
    g_initialized = 0;
}

void CLIENT_SetConnectTime(int wait_ms, int tries) { (void)wait_ms; (void)tries; }

void CLIENT_SetAutoReconnect(disconnect_cb on_reconnect, int64_t user) { (void)on_reconnect; (void)user; }

unsigned CLIENT_GetLastError(void) { return g_last_error; }

int64_t CLIENT_LoginEx2(const char *ip, int port, const char *user, const char *password, int spec_cap,
                        void *cap_param, NET_DEVICEINFO_Ex *info, int *error)
{
    (void)ip; (void)port; (void)spec_cap; (void)cap_param;
    unsigned reason = !g_initialized ? ERR_NOINIT : (!recorder_account_ok(user, password) ? ERR_PASSWORD : 0);
    int i = reason ? -1 : FREE_SLOT(g_sessions);
    if (i < 0) {
        fail(reason ? reason : ERR_PARAMETER);
        if (error) *error = (int)g_last_error;
        return 0;
    }

    g_sessions[i].used = 1;
    if (error) *error = 0;
    if (info) {
        memset(info, 0, sizeof *info);
        snprintf(info->sSerialNumber, sizeof info->sSerialNumber, "STUBDVR0001");
        info->nChanNum = recorder_channels();
        info->byStartChan = 1;
    }
    return LOGIN_BASE + i;
}

int CLIENT_Logout(int64_t login_id)
{
    int s = session_of(login_id);
    if (s < 0) return fail(ERR_PARAMETER);
    g_sessions[s].used = 0;
    return 1;
}

int64_t CLIENT_RealPlayEx(int64_t login_id, int channel, void *window, int stream_type)
{
    (void)window; (void)stream_type;
    int s = session_of(login_id);
    int i = (s >= 0 && recorder_channel_ok(channel)) ? FREE_SLOT(g_live) : -1;
    if (i < 0) return fail(ERR_PARAMETER);

    g_live[i].used = 1;
    g_live[i].session = s;
    g_live[i].channel = channel;
    return LIVE_BASE + i;
}

int CLIENT_StopRealPlayEx(int64_t handle)
{
    int64_t i = handle - LIVE_BASE;
    if (i < 0 || i >= MAX_SLOTS || !g_live[i].used) return fail(ERR_PARAMETER);
    g_live[i].used = 0;
    return 1;
}

int64_t CLIENT_PlayBackByTimeEx2(int64_t login_id, int channel, NET_TIME *start, NET_TIME *stop, void *window,
                                 void *pos_callback, void *pos_user, void *data_callback, void *data_user)
{
    (void)window; (void)pos_callback; (void)pos_user; (void)data_callback; (void)data_user;
    int s = session_of(login_id);
    if (s < 0 || !recorder_channel_ok(channel) || !start || !stop || time_of(start) >= time_of(stop)) return fail(ERR_PARAMETER);
    int i = FREE_SLOT(g_playback);
    if (i < 0) return fail(ERR_PARAMETER);

    pb_open(&g_playback[i], s, channel, time_of(start), time_of(stop), 1);
    return PLAYBACK_BASE + i;
}

int CLIENT_StopPlayBack(int64_t handle)
{
    playback_t *p = playback_of(handle);
    if (!p) return fail(ERR_PARAMETER);
    p->used = 0;
    return 1;
}

int CLIENT_PausePlayBack(int64_t handle, int pause)
{
    playback_t *p = playback_of(handle);
    if (!p) return fail(ERR_PARAMETER);
    pb_run(p, !pause);
    return 1;
}

static int change_speed(int64_t handle, double factor, int reset)
{
    playback_t *p = playback_of(handle);
    if (!p) return fail(ERR_PARAMETER);
    pb_speed(p, reset ? 1.0 : p->speed * factor);
    return 1;
}

int CLIENT_FastPlayBack(int64_t handle) { return change_speed(handle, 2.0, 0); }
int CLIENT_SlowPlayBack(int64_t handle) { return change_speed(handle, 0.5, 0); }
int CLIENT_NormalPlayBack(int64_t handle) { return change_speed(handle, 1.0, 1); }

int CLIENT_GetPlayBackOsdTime(int64_t handle, NET_TIME *osd, NET_TIME *start, NET_TIME *end)
{
    playback_t *p = playback_of(handle);
    if (!p) return fail(ERR_PARAMETER);
    if (osd) set_calendar(osd, p->start + (time_t)pb_played(p));
    if (start) set_calendar(start, p->start);
    if (end) set_calendar(end, p->stop);
    return 1;
}

int CLIENT_SetPlayPos(int64_t handle, int percent)
{
    playback_t *p = playback_of(handle);
    if (!p || percent < 0 || percent > 100) return fail(ERR_PARAMETER);
    pb_set_percent(p, (unsigned)percent);
    return 1;
}

unsigned CLIENT_GetPlayPos(int64_t handle)
{
    playback_t *p = playback_of(handle);
    if (!p) { fail(ERR_PARAMETER); return 0; }
    return pb_percent(p);
}

int64_t CLIENT_FindFile(int64_t login_id, int channel, unsigned file_type, NET_TIME *start, NET_TIME *end,
                        const char *card_id, int wait_ms)
{
    (void)file_type; (void)card_id; (void)wait_ms;
    int i = (session_of(login_id) >= 0 && recorder_channel_ok(channel) && start && end) ? FREE_SLOT(g_search) : -1;
    if (i < 0) return fail(ERR_PARAMETER);

    g_search[i].used = 1;
    g_search[i].channel = channel;
    g_search[i].next = time_of(start);
    g_search[i].stop = time_of(end);
    return FIND_BASE + i;
}

int CLIENT_FindNextFile(int64_t find_handle, NET_RECORDFILE_INFO *info)
{
    int64_t i = find_handle - FIND_BASE;
    if (i < 0 || i >= MAX_SLOTS || !g_search[i].used || !info) { fail(ERR_PARAMETER); return -1; }

    time_t from, to;
    char name[128];
    unsigned size;
    if (!search_next(&g_search[i], &from, &to, name, sizeof name, &size))
        return 3; /* DH_FILE_QUERY_END */

    memset(info, 0, sizeof *info);
    info->ch = (uint32_t)g_search[i].channel;
    memcpy(info->filename, name, sizeof name);
    info->size = size;
    set_calendar(&info->starttime, from);
    set_calendar(&info->endtime, to);
    return 1; /* DH_FILE_QUERY_SUCCESS */
}

int CLIENT_FindClose(int64_t find_handle)
{
    int64_t i = find_handle - FIND_BASE;
    if (i < 0 || i >= MAX_SLOTS || !g_search[i].used) return fail(ERR_PARAMETER);
    g_search[i].used = 0;
    return 1;
}
