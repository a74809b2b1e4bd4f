/*
 * Stand-in for Hikvision's HCNetSDK (HCNetSDK.dll), which can't be had here: the calls that
 * HikvisionSDK*.cs declares, with the structures laid out as those files marshal them, against
 * the one simulated recorder in recorder.h. Nothing is drawn on the window handles.
 * Built by .ci/run as HCNetSDK.dll.so, the name .NET loads for DllImport("HCNetSDK.dll") on Linux.
 */
#include "recorder.h"

typedef struct {
    char sSerialNumber[48];
    uint8_t byAlarmInPortNum, byAlarmOutPortNum, byDiskNum, byDVRType, byChanNum, byStartChan,
            byAudioChanNum, byIPChanNum, byZeroChanNum, byMainProto, bySubProto, bySupport,
            bySupport1, bySupport2;
    uint16_t wDevType;
    uint8_t bySupport3, byMultiStreamProto, byStartDChan, byStartDTalkChan, byHighDChanNum,
            bySupport4, byLanguageType, byVoiceInChanNum, byStartVoiceInChanNo, bySupport5,
            bySupport6, byMirrorChanNum;
    uint16_t wStartMirrorChanNo;
    uint8_t bySupport7;
    uint8_t byRes2[2];
} NET_DVR_DEVICEINFO_V30;

typedef struct {
    int32_t lChannel;
    uint32_t dwStreamType, dwLinkMode;
    void *hPlayWnd;
    uint8_t byPreviewMode, byProtoType, byRes1, byVideoCodingType;
    uint32_t dwDisplayBufNum;
    uint8_t byNPQMode;
    uint8_t byRes[215];
} NET_DVR_PREVIEWINFO;

typedef calendar_time NET_DVR_TIME;

typedef struct {
    int32_t lChannel;
    uint32_t dwFileType, dwIsLocked, dwUseCardNo;
    uint8_t sCardNumber[32];
    NET_DVR_TIME struStartTime, struStopTime;
} NET_DVR_FILECOND;

typedef struct {
    char sFileName[100];
    NET_DVR_TIME struStartTime, struStopTime;
    uint32_t dwFileSize;
    char sCardNum[32];
    uint8_t byLocked, byFileType, byQuickSearch, byRes1, byStreamType, byRes2, byAudioSampleRate, byRes;
} NET_DVR_FINDDATA_V30;

enum { ERR_PASSWORD = 1, ERR_NOINIT = 3, ERR_USERID = 9, ERR_PARAMETER = 12, ERR_FILE_NOT_FOUND = 14 };
enum { LIVE_BASE = 1000, PLAYBACK_BASE = 2000, FIND_BASE = 3000 };
enum { PLAYSTART = 1, PLAYPAUSE = 3, PLAYRESTART = 4, PLAYFAST = 5, PLAYSLOW = 6, PLAYNORMAL = 7,
       SET_PLAYPOS = 12, GET_PLAYPOS = 13, GET_PLAYEDTIME = 14 };

static int g_initialized;
static unsigned g_last_error;
static struct { int used; } g_sessions[MAX_SLOTS];
static struct { int used; int session; int channel; } g_live[MAX_SLOTS];
static playback_t g_playback[MAX_SLOTS];
static search_t g_search[MAX_SLOTS];

static int fail(unsigned error) { g_last_error = error; return 0; }

static int session_ok(int user_id)
{
    return g_initialized && user_id >= 0 && user_id < MAX_SLOTS && g_sessions[user_id].used;
}

static playback_t *playback_of(int handle)
{
    int i = handle - PLAYBACK_BASE;
    return (i >= 0 && i < MAX_SLOTS && g_playback[i].used) ? &g_playback[i] : NULL;
}

int NET_DVR_Init(void) { g_initialized = 1; return 1; }

int NET_DVR_Cleanup(void)
{
    memset(g_sessions, 0, sizeof g_sessions);
    memset(g_live, 0, sizeof g_live);
    memset(g_playback, 0, sizeof g_playback);
    memset(g_search, 0, sizeof g_search);
    g_initialized = 0;
    return 1;
}

int NET_DVR_SetSDKInitCfg(int type, void *in_buffer) { (void)type; (void)in_buffer; return 1; }

unsigned NET_DVR_GetLastError(void) { return g_last_error; }

int NET_DVR_Login_V30(const char *ip, int port, const char *user, const char *password, NET_DVR_DEVICEINFO_V30 *info)
{
    (void)ip; (void)port;
    if (!g_initialized) { fail(ERR_NOINIT); return -1; }
    if (!recorder_account_ok(user, password)) { fail(ERR_PASSWORD); return -1; }
    int id = FREE_SLOT(g_sessions);
    if (id < 0) { fail(ERR_PARAMETER); return -1; }

    g_sessions[id].used = 1;
    if (info) {
        memset(info, 0, sizeof *info);
        snprintf(info->sSerialNumber, sizeof info->sSerialNumber, "STUBDVR0001");
        info->byChanNum = (uint8_t)recorder_channels();
        info->byStartChan = 1;
    }
    return id;
}

int NET_DVR_Logout(int user_id)
{
    if (!session_ok(user_id)) return fail(ERR_USERID);
    g_sessions[user_id].used = 0;
    return 1;
}

int NET_DVR_RealPlay_V40(int user_id, NET_DVR_PREVIEWINFO *preview, void *callback, void *user)
{
    (void)callback; (void)user;
    if (!session_ok(user_id)) { fail(ERR_USERID); return -1; }
    if (!preview || !recorder_channel_ok(preview->lChannel)) { fail(ERR_PARAMETER); return -1; }
    int i = FREE_SLOT(g_live);
    if (i < 0) { fail(ERR_PARAMETER); return -1; }

    g_live[i].used = 1;
    g_live[i].session = user_id;
    g_live[i].channel = preview->lChannel;
    return LIVE_BASE + i;
}

int NET_DVR_StopRealPlay(int handle)
{
    int i = handle - LIVE_BASE;
    if (i < 0 || i >= MAX_SLOTS || !g_live[i].used) return fail(ERR_PARAMETER);
    g_live[i].used = 0;
    return 1;
}

int NET_DVR_PlayBackByTime(int user_id, int channel, NET_DVR_TIME *start, NET_DVR_TIME *stop, void *window)
{
    (void)window;
    if (!session_ok(user_id)) { fail(ERR_USERID); return -1; }
    if (!recorder_channel_ok(channel) || !start || !stop || time_of(start) >= time_of(stop)) { fail(ERR_PARAMETER); return -1; }
    int i = FREE_SLOT(g_playback);
    if (i < 0) { fail(ERR_PARAMETER); return -1; }

    /* The clock starts with NET_DVR_PLAYSTART. */
    pb_open(&g_playback[i], user_id, channel, time_of(start), time_of(stop), 0);
    return PLAYBACK_BASE + i;
}

int NET_DVR_PlayBackControl(int handle, unsigned code, unsigned in_value, unsigned *out_value)
{
    playback_t *p = playback_of(handle);
    if (!p) return fail(ERR_PARAMETER);

    switch (code) {
    case PLAYSTART:
    case PLAYRESTART: pb_run(p, 1); break;
    case PLAYPAUSE: pb_run(p, 0); break;
    case PLAYFAST: pb_speed(p, p->speed * 2); break;
    case PLAYSLOW: pb_speed(p, p->speed / 2); break;
    case PLAYNORMAL: pb_speed(p, 1.0); break;
    case SET_PLAYPOS:
        if (in_value > 100) return fail(ERR_PARAMETER);
        pb_set_percent(p, in_value);
        break;
    case GET_PLAYPOS: if (out_value) *out_value = pb_percent(p); break;
    case GET_PLAYEDTIME: if (out_value) *out_value = (unsigned)pb_played(p); break;
    default: return fail(ERR_PARAMETER);
    }
    return 1;
}

int NET_DVR_StopPlayBack(int handle)
{
    playback_t *p = playback_of(handle);
    if (!p) return fail(ERR_PARAMETER);
    p->used = 0;
    return 1;
}

int NET_DVR_FindFile_V30(int user_id, NET_DVR_FILECOND *cond)
{
    if (!session_ok(user_id)) { fail(ERR_USERID); return -1; }
    if (!cond || !recorder_channel_ok(cond->lChannel)) { fail(ERR_PARAMETER); return -1; }
    int i = FREE_SLOT(g_search);
    if (i < 0) { fail(ERR_PARAMETER); return -1; }

    g_search[i].used = 1;
    g_search[i].channel = cond->lChannel;
    g_search[i].next = time_of(&cond->struStartTime);
    g_search[i].stop = time_of(&cond->struStopTime);
    return FIND_BASE + i;
}

int NET_DVR_FindNextFile_V30(int find_handle, NET_DVR_FINDDATA_V30 *data)
{
    int i = find_handle - FIND_BASE;
    if (i < 0 || i >= MAX_SLOTS || !g_search[i].used || !data) { fail(ERR_PARAMETER); return -1; }

    time_t from, to;
    char name[100];
    unsigned size;
    if (!search_next(&g_search[i], &from, &to, name, sizeof name, &size))
        return 1003; /* NET_DVR_NOMOREFILE */

    memset(data, 0, sizeof *data);
    memcpy(data->sFileName, name, sizeof name);
    set_calendar(&data->struStartTime, from);
    set_calendar(&data->struStopTime, to);
    data->dwFileSize = size;
    return 1000; /* NET_DVR_FILE_SUCCESS */
}

int NET_DVR_FindClose_V30(int find_handle)
{
    int i = find_handle - FIND_BASE;
    if (i < 0 || i >= MAX_SLOTS || !g_search[i].used) return fail(ERR_PARAMETER);
    g_search[i].used = 0;
    return 1;
}
