/* Stand-in for HCNetSDK.dll, Hikvision's Device Network SDK (Windows only), with just the functions that
 * HikvisionSdkHost's OfficialBindings declares, and for the NVR it talks to (a device): one stand-in NVR
 * described by the folder that HIKVISION_STUB_NVR_DIR names (see stubs/nvr/device.conf):
 *   device.conf                           address, port, users, device facts, one line per digital slot
 *   channels/<sdkChannel>/picture.jpg     the channel's current picture
 *   channels/<sdkChannel>/<start>-<stop>.<ext>  recordings, times as yyyyMMddHHmmss in NVR local time
 * Struct layouts follow HCNetSDK.h (64-bit); fields the stand-in does not touch are reserved bytes. */
#include <dirent.h>
#include <iconv.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint8_t BYTE;
typedef uint16_t WORD;
typedef uint32_t DWORD;

#define NET_DVR_PASSWORD_ERROR 1
#define NET_DVR_NOINIT 3
#define NET_DVR_CHANNEL_ERROR 4
#define NET_DVR_NETWORK_FAIL_CONNECT 7
#define NET_DVR_PARAMETER_ERROR 17
#define NET_DVR_NOSUPPORT 23
#define NET_DVR_CREATEFILE_ERROR 34
#define NET_DVR_NOENOUGH_BUF 43
#define NET_DVR_USERNOTEXIST 47
#define NET_DVR_IPCHAN_NOTALIVE 83
#define NET_DVR_FILE_SUCCESS 1000
#define NET_DVR_FILE_NOFIND 1001
#define NET_DVR_ISFINDING 1002
#define NET_DVR_NOMOREFILE 1003
#define NET_DVR_GET_PICCFG_V40 1002
#define NET_DVR_GET_TIMECFG 118
#define NET_DVR_GET_IPPARACFG_V40 1062
#define NET_DVR_GET_DEVICECFG_V40 1100
#define NET_DVR_PLAYSTART 1
#define NET_DVR_STREAMDATA 2
#define NVR_UTC_OFFSET (-6 * 3600) /* the NVR's clock runs in UTC-6 */
#define MAX_SLOTS 64
#define MAX_HANDLES 16

typedef struct { DWORD dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond; } NET_DVR_TIME;

typedef struct {
    char sDeviceAddress[129]; BYTE byUseTransport; WORD wPort;
    char sUserName[64]; char sPassword[64];
    void *cbLoginResult; void *pUser; BOOL bUseAsynLogin;
    BYTE byRes[4 + 4 + 1 + 119];
} NET_DVR_USER_LOGIN_INFO;

typedef struct {
    BYTE sSerialNumber[48];
    BYTE byAlarmInPortNum, byAlarmOutPortNum, byDiskNum, byDVRType, byChanNum, byStartChan, byAudioChanNum,
        byIPChanNum, byZeroChanNum, byMainProto, bySubProto, bySupport, bySupport1, bySupport2;
    WORD wDevType;
    BYTE bySupport3, byMultiStreamProto, byStartDChan, byStartDTalkChan, byHighDChanNum, bySupport4, byLanguageType;
    BYTE byRes2[9];
} NET_DVR_DEVICEINFO_V30;

typedef struct {
    NET_DVR_DEVICEINFO_V30 struDeviceV30;
    BYTE byRes0[4]; DWORD dwSurplusLockTime;
    BYTE byCharEncodeType, byRes1[3]; DWORD dwOEMCode; int32_t iResidualValidity; BYTE byResidualValidity;
    BYTE byRes2[243];
} NET_DVR_DEVICEINFO_V40;

typedef struct {
    DWORD dwSize, dwGroupNum, dwAChanNum, dwDChanNum, dwStartDChan;
    BYTE byAnalogChanEnableAndIPDevInfo[64 + 64 * 296];
    struct { BYTE byGetStreamType, byRes[3], byUnion[492]; } struStreamMode[64];
    BYTE byRes2[20];
} NET_DVR_IPPARACFG_V40;

typedef struct { int32_t lChannel; } NET_DVR_PREVIEWINFO; /* leading field; the rest is not read */

typedef struct {
    int32_t lChannel; DWORD dwFileType, dwIsLocked, dwUseCardNo; BYTE sCardNumber[32];
    NET_DVR_TIME struStartTime, struStopTime; /* the rest is not read */
} NET_DVR_FILECOND_V40;

typedef struct {
    char sFileName[100]; NET_DVR_TIME struStartTime, struStopTime; DWORD dwFileSize;
    char sCardNum[32]; BYTE byLocked, byFileType, byRes[2];
} NET_DVR_FINDDATA_V30;

typedef struct { DWORD dwChannel; NET_DVR_TIME struStartTime, struStopTime; } NET_DVR_PLAYCOND; /* leading fields */

_Static_assert(sizeof(NET_DVR_USER_LOGIN_INFO) == 416, "NET_DVR_USER_LOGIN_INFO");
_Static_assert(sizeof(NET_DVR_DEVICEINFO_V40) == 344, "NET_DVR_DEVICEINFO_V40");
_Static_assert(sizeof(NET_DVR_IPPARACFG_V40) == 50792, "NET_DVR_IPPARACFG_V40");
_Static_assert(sizeof(NET_DVR_FINDDATA_V30) == 188, "NET_DVR_FINDDATA_V30");

typedef void (*REALDATACALLBACK)(int32_t lRealHandle, DWORD dwDataType, BYTE *pBuffer, DWORD dwBufSize, void *pUser);

typedef struct { unsigned ipid, online; char name[128]; } slot_t;

typedef struct {
    int used;
    char dir[PATH_MAX - 512], address[130], name[64], serial[49], users[8][2][64];
    unsigned port, nusers, verMajor, verMinor, build, recycle, disks, analog, startD, nslots;
    slot_t slots[MAX_SLOTS];
} nvr_t;

typedef struct { char name[100], path[PATH_MAX]; time_t start, stop; long size; } rec_t;

typedef struct { int used, next, count, polled; rec_t *recs; } find_t;
typedef struct { int used, started; FILE *out; BYTE *data; size_t total, written; } download_t;
typedef struct {
    int used; volatile int stop; pthread_t thread; REALDATACALLBACK cb; void *user; char path[PATH_MAX];
} preview_t;

static int initialized;
static DWORD lastError;
static nvr_t users[MAX_HANDLES];
static find_t finds[MAX_HANDLES];
static download_t downloads[MAX_HANDLES];
static preview_t previews[MAX_HANDLES];

static BOOL fail(DWORD code) { lastError = code; return 0; }
static int32_t failHandle(DWORD code) { lastError = code; return -1; }

static time_t toSeconds(const NET_DVR_TIME *t)
{
    struct tm tm = { .tm_year = (int)t->dwYear - 1900, .tm_mon = (int)t->dwMonth - 1, .tm_mday = (int)t->dwDay,
                     .tm_hour = (int)t->dwHour, .tm_min = (int)t->dwMinute, .tm_sec = (int)t->dwSecond };
    return timegm(&tm);
}

static void toSdkTime(time_t seconds, NET_DVR_TIME *t)
{
    struct tm tm;
    gmtime_r(&seconds, &tm);
    *t = (NET_DVR_TIME){ tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec };
}

static int parseStamp(const char *s, time_t *out)
{
    NET_DVR_TIME t;
    if (sscanf(s, "%4u%2u%2u%2u%2u%2u", &t.dwYear, &t.dwMonth, &t.dwDay, &t.dwHour, &t.dwMinute, &t.dwSecond) != 6)
        return 0;
    *out = toSeconds(&t);
    return 1;
}

static void toGbk(const char *utf8, BYTE *out, size_t size)
{
    memset(out, 0, size);
    iconv_t cd = iconv_open("GBK", "UTF-8");
    if (cd == (iconv_t)-1) return;
    char *in = (char *)utf8, *o = (char *)out;
    size_t inLeft = strlen(utf8), outLeft = size;
    iconv(cd, &in, &inLeft, &o, &outLeft);
    iconv_close(cd);
}

static int loadNvr(nvr_t *nvr)
{
    const char *dir = getenv("HIKVISION_STUB_NVR_DIR");
    char path[PATH_MAX], line[512], key[32];
    if (dir == NULL) return 0;
    memset(nvr, 0, sizeof *nvr);
    snprintf(nvr->dir, sizeof nvr->dir, "%s", dir);
    snprintf(path, sizeof path, "%s/device.conf", dir);
    FILE *f = fopen(path, "r");
    if (f == NULL) return 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = '\0';
        int at = 0;
        if (line[0] == '#' || sscanf(line, "%31s %n", key, &at) != 1) continue;
        const char *v = line + at;
        if (!strcmp(key, "address")) snprintf(nvr->address, sizeof nvr->address, "%s", v);
        else if (!strcmp(key, "port")) nvr->port = (unsigned)atoi(v);
        else if (!strcmp(key, "user") && nvr->nusers < 8 &&
                 sscanf(v, "%63s %63s", nvr->users[nvr->nusers][0], nvr->users[nvr->nusers][1]) == 2) nvr->nusers++;
        else if (!strcmp(key, "name")) snprintf(nvr->name, sizeof nvr->name, "%s", v);
        else if (!strcmp(key, "serial")) snprintf(nvr->serial, sizeof nvr->serial, "%s", v);
        else if (!strcmp(key, "version")) sscanf(v, "%u.%u", &nvr->verMajor, &nvr->verMinor);
        else if (!strcmp(key, "build")) nvr->build = (unsigned)strtoul(v, NULL, 16);
        else if (!strcmp(key, "recycle")) nvr->recycle = (unsigned)atoi(v);
        else if (!strcmp(key, "disks")) nvr->disks = (unsigned)atoi(v);
        else if (!strcmp(key, "analog")) nvr->analog = (unsigned)atoi(v);
        else if (!strcmp(key, "start-digital")) nvr->startD = (unsigned)atoi(v);
        else if (!strcmp(key, "slot") && nvr->nslots < MAX_SLOTS) {
            slot_t *s = &nvr->slots[nvr->nslots++];
            at = 0;
            sscanf(v, "%u %u %n", &s->ipid, &s->online, &at);
            if (at > 0) snprintf(s->name, sizeof s->name, "%s", v + at);
        }
    }
    fclose(f);
    return 1;
}

static nvr_t *session(int32_t userId)
{
    if (!initialized) return fail(NET_DVR_NOINIT), NULL;
    if (userId < 0 || userId >= MAX_HANDLES || !users[userId].used) return fail(NET_DVR_PARAMETER_ERROR), NULL;
    return &users[userId];
}

/* The digital slot behind an SDK channel, or NULL (with the SDK's error) when there is none. */
static slot_t *slotOf(nvr_t *nvr, int32_t channel)
{
    int32_t index = channel - (int32_t)nvr->startD;
    if (index < 0 || index >= (int32_t)nvr->nslots) return fail(NET_DVR_CHANNEL_ERROR), NULL;
    return &nvr->slots[index];
}

static slot_t *liveSlot(nvr_t *nvr, int32_t channel)
{
    slot_t *s = slotOf(nvr, channel);
    if (s != NULL && s->ipid == 0) return fail(NET_DVR_CHANNEL_ERROR), NULL;
    if (s != NULL && !s->online) return fail(NET_DVR_IPCHAN_NOTALIVE), NULL;
    return s;
}

/* The channel's recordings that overlap [from, to), oldest first; returns the count or -1. */
static int recordings(nvr_t *nvr, int32_t channel, time_t from, time_t to, rec_t **out)
{
    char dir[PATH_MAX - 256];
    struct dirent **names = NULL;
    snprintf(dir, sizeof dir, "%s/channels/%d", nvr->dir, channel);
    int n = scandir(dir, &names, NULL, alphasort), count = 0;
    *out = calloc(n > 0 ? (size_t)n : 1, sizeof(rec_t));
    for (int i = 0; i < n; i++) {
        rec_t *r = &(*out)[count];
        const char *name = names[i]->d_name;
        if (strlen(name) > 29 && name[14] == '-' && parseStamp(name, &r->start) && parseStamp(name + 15, &r->stop) &&
            r->start < to && r->stop > from && r->stop > r->start) {
            snprintf(r->name, sizeof r->name, "%s", name);
            snprintf(r->path, sizeof r->path, "%s/%s", dir, name);
            FILE *f = fopen(r->path, "rb");
            if (f != NULL) {
                fseek(f, 0, SEEK_END);
                r->size = ftell(f);
                fclose(f);
                count++;
            }
        }
        free(names[i]);
    }
    free(names);
    return count;
}

static BYTE *readFile(const char *path, size_t *size)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL) return NULL;
    fseek(f, 0, SEEK_END);
    long length = ftell(f);
    fseek(f, 0, SEEK_SET);
    BYTE *data = malloc(length > 0 ? (size_t)length : 1);
    *size = fread(data, 1, (size_t)length, f);
    fclose(f);
    return data;
}

BOOL NET_DVR_Init(void) { initialized = 1; lastError = 0; return 1; }

BOOL NET_DVR_SetLogToFile(DWORD level, const char *dir, BOOL autoDelete)
{
    (void)level; (void)dir; (void)autoDelete;
    return initialized ? 1 : fail(NET_DVR_NOINIT);
}

DWORD NET_DVR_GetLastError(void) { return lastError; }

int32_t NET_DVR_Login_V40(NET_DVR_USER_LOGIN_INFO *login, NET_DVR_DEVICEINFO_V40 *device)
{
    if (!initialized) return failHandle(NET_DVR_NOINIT);
    int32_t id = 0;
    while (id < MAX_HANDLES && users[id].used) id++;
    if (id == MAX_HANDLES) return failHandle(NET_DVR_PARAMETER_ERROR);
    nvr_t *nvr = &users[id];
    if (!loadNvr(nvr) || strcmp(login->sDeviceAddress, nvr->address) || login->wPort != nvr->port)
        return failHandle(NET_DVR_NETWORK_FAIL_CONNECT);
    unsigned u = 0;
    while (u < nvr->nusers && strcmp(nvr->users[u][0], login->sUserName)) u++;
    if (u == nvr->nusers) return failHandle(NET_DVR_USERNOTEXIST);
    if (strcmp(nvr->users[u][1], login->sPassword)) return failHandle(NET_DVR_PASSWORD_ERROR);

    memset(device, 0, sizeof *device);
    NET_DVR_DEVICEINFO_V30 *v30 = &device->struDeviceV30;
    memcpy(v30->sSerialNumber, nvr->serial, strlen(nvr->serial));
    v30->byDiskNum = (BYTE)nvr->disks;
    v30->byChanNum = (BYTE)nvr->analog;
    v30->byStartChan = 1;
    v30->byIPChanNum = (BYTE)(nvr->nslots & 0xFF);
    v30->byHighDChanNum = (BYTE)(nvr->nslots >> 8);
    v30->byStartDChan = (BYTE)nvr->startD;
    device->byCharEncodeType = 2; /* GBK */
    nvr->used = 1;
    return id;
}

BOOL NET_DVR_Logout(int32_t userId)
{
    nvr_t *nvr = session(userId);
    if (nvr == NULL) return 0;
    nvr->used = 0;
    return 1;
}

BOOL NET_DVR_GetDVRConfig(int32_t userId, DWORD command, int32_t channel, void *out, DWORD size, DWORD *returned)
{
    nvr_t *nvr = session(userId);
    if (nvr == NULL) return 0;
    BYTE *b = out;
    DWORD need;
    switch (command) {
    case NET_DVR_GET_IPPARACFG_V40: {
        need = sizeof(NET_DVR_IPPARACFG_V40);
        if (size < need) return fail(NET_DVR_PARAMETER_ERROR);
        NET_DVR_IPPARACFG_V40 *ip = out;
        memset(ip, 0, need);
        *ip = (NET_DVR_IPPARACFG_V40){ need, 1, nvr->analog, nvr->nslots, nvr->startD };
        for (unsigned i = 0; i < nvr->nslots; i++) {
            BYTE *chan = ip->struStreamMode[i].byUnion; /* NET_DVR_IPCHANINFO */
            chan[0] = (BYTE)(nvr->slots[i].ipid ? nvr->slots[i].online : 0);
            chan[1] = (BYTE)(nvr->slots[i].ipid & 0xFF);
            chan[2] = 1;
            chan[3] = (BYTE)(nvr->slots[i].ipid >> 8);
        }
        break;
    }
    case NET_DVR_GET_PICCFG_V40: {
        slot_t *s = slotOf(nvr, channel);
        need = 4 + 32;
        if (s == NULL) return 0;
        if (size < need) return fail(NET_DVR_PARAMETER_ERROR);
        memcpy(b, &need, 4);
        toGbk(s->name, b + 4, 32);
        break;
    }
    case NET_DVR_GET_TIMECFG:
        need = sizeof(NET_DVR_TIME);
        if (size < need) return fail(NET_DVR_PARAMETER_ERROR);
        toSdkTime(time(NULL) + NVR_UTC_OFFSET, out);
        break;
    case NET_DVR_GET_DEVICECFG_V40: {
        DWORD version = (nvr->verMajor << 16) | nvr->verMinor;
        need = 100;
        if (size < need) return fail(NET_DVR_PARAMETER_ERROR);
        memset(b, 0, need);
        memcpy(b, &need, 4);
        toGbk(nvr->name, b + 4, 32);
        memcpy(b + 40, &nvr->recycle, 4);
        memcpy(b + 44, nvr->serial, strlen(nvr->serial));
        memcpy(b + 92, &version, 4);
        memcpy(b + 96, &nvr->build, 4);
        break;
    }
    default:
        return fail(NET_DVR_NOSUPPORT);
    }
    if (returned != NULL) *returned = need;
    return 1;
}

/* Sends the channel's newest recording as its live stream, over and over, until the preview stops. */
static void *streamLoop(void *arg)
{
    preview_t *p = arg;
    size_t size = 0;
    BYTE *data = readFile(p->path, &size);
    for (size_t at = 0, chunk = 0; data != NULL && size > 0 && !p->stop; at = (at + chunk) % size) {
        chunk = size - at < 4096 ? size - at : 4096;
        if (p->cb != NULL) p->cb((int32_t)(p - previews), NET_DVR_STREAMDATA, data + at, (DWORD)chunk, p->user);
        usleep(40000);
    }
    free(data);
    return NULL;
}

int32_t NET_DVR_RealPlay_V40(int32_t userId, NET_DVR_PREVIEWINFO *info, REALDATACALLBACK cb, void *user)
{
    nvr_t *nvr = session(userId);
    rec_t *recs = NULL;
    if (nvr == NULL || liveSlot(nvr, info->lChannel) == NULL) return -1;
    int32_t h = 0;
    while (h < MAX_HANDLES && previews[h].used) h++;
    if (h == MAX_HANDLES) return failHandle(NET_DVR_PARAMETER_ERROR);
    preview_t *p = &previews[h];
    *p = (preview_t){ .used = 1, .cb = cb, .user = user };
    int n = recordings(nvr, info->lChannel, 0, INT64_MAX, &recs);
    if (n > 0) snprintf(p->path, sizeof p->path, "%s", recs[n - 1].path);
    free(recs);
    pthread_create(&p->thread, NULL, streamLoop, p);
    return h;
}

BOOL NET_DVR_StopRealPlay(int32_t handle)
{
    if (handle < 0 || handle >= MAX_HANDLES || !previews[handle].used) return fail(NET_DVR_PARAMETER_ERROR);
    previews[handle].stop = 1;
    pthread_join(previews[handle].thread, NULL);
    previews[handle].used = 0;
    return 1;
}

static BYTE *picture(int32_t userId, int32_t channel, size_t *size)
{
    char path[PATH_MAX];
    nvr_t *nvr = session(userId);
    if (nvr == NULL || liveSlot(nvr, channel) == NULL) return NULL;
    snprintf(path, sizeof path, "%s/channels/%d/picture.jpg", nvr->dir, channel);
    BYTE *data = readFile(path, size);
    if (data == NULL) fail(NET_DVR_CHANNEL_ERROR);
    return data;
}

BOOL NET_DVR_CaptureJPEGPicture_NEW(int32_t userId, int32_t channel, void *para, char *buffer, DWORD bufferSize,
                                    DWORD *returned)
{
    (void)para;
    size_t size = 0;
    BYTE *data = picture(userId, channel, &size);
    if (data == NULL) return 0;
    if (size > bufferSize) {
        free(data);
        return fail(NET_DVR_NOENOUGH_BUF);
    }
    memcpy(buffer, data, size);
    *returned = (DWORD)size;
    free(data);
    return 1;
}

BOOL NET_DVR_CaptureJPEGPicture(int32_t userId, int32_t channel, void *para, const char *fileName)
{
    (void)para;
    size_t size = 0;
    BYTE *data = picture(userId, channel, &size);
    if (data == NULL) return 0;
    FILE *f = fopen(fileName, "wb");
    size_t written = f != NULL ? fwrite(data, 1, size, f) : 0;
    if (f != NULL) fclose(f);
    free(data);
    return f != NULL && written == size ? 1 : fail(NET_DVR_CREATEFILE_ERROR);
}

int32_t NET_DVR_FindFile_V40(int32_t userId, NET_DVR_FILECOND_V40 *cond)
{
    nvr_t *nvr = session(userId);
    if (nvr == NULL || slotOf(nvr, cond->lChannel) == NULL) return -1;
    int32_t h = 0;
    while (h < MAX_HANDLES && finds[h].used) h++;
    if (h == MAX_HANDLES) return failHandle(NET_DVR_PARAMETER_ERROR);
    find_t *f = &finds[h];
    *f = (find_t){ .used = 1 };
    f->count = recordings(nvr, cond->lChannel, toSeconds(&cond->struStartTime), toSeconds(&cond->struStopTime),
                          &f->recs);
    return h;
}

int32_t NET_DVR_FindNextFile_V30(int32_t handle, NET_DVR_FINDDATA_V30 *data)
{
    if (handle < 0 || handle >= MAX_HANDLES || !finds[handle].used) return failHandle(NET_DVR_PARAMETER_ERROR);
    find_t *f = &finds[handle];
    if (!f->polled++) return NET_DVR_ISFINDING;
    if (f->count == 0) return NET_DVR_FILE_NOFIND;
    if (f->next == f->count) return NET_DVR_NOMOREFILE;
    rec_t *r = &f->recs[f->next++];
    memset(data, 0, sizeof *data);
    snprintf(data->sFileName, sizeof data->sFileName, "%s", r->name);
    toSdkTime(r->start, &data->struStartTime);
    toSdkTime(r->stop, &data->struStopTime);
    data->dwFileSize = (DWORD)r->size;
    return NET_DVR_FILE_SUCCESS;
}

BOOL NET_DVR_FindClose_V30(int32_t handle)
{
    if (handle < 0 || handle >= MAX_HANDLES || !finds[handle].used) return fail(NET_DVR_PARAMETER_ERROR);
    free(finds[handle].recs);
    finds[handle] = (find_t){ 0 };
    return 1;
}

/* The window's recorded bytes: each overlapping recording cut to the window, its bytes taken as even in time. */
int32_t NET_DVR_GetFileByTime_V40(int32_t userId, const char *fileName, NET_DVR_PLAYCOND *cond)
{
    nvr_t *nvr = session(userId);
    rec_t *recs = NULL;
    if (nvr == NULL || slotOf(nvr, (int32_t)cond->dwChannel) == NULL) return -1;
    int32_t h = 0;
    while (h < MAX_HANDLES && downloads[h].used) h++;
    if (h == MAX_HANDLES) return failHandle(NET_DVR_PARAMETER_ERROR);
    download_t *d = &downloads[h];
    *d = (download_t){ .used = 1, .out = fopen(fileName, "wb") };
    if (d->out == NULL) {
        d->used = 0;
        return failHandle(NET_DVR_CREATEFILE_ERROR);
    }
    time_t from = toSeconds(&cond->struStartTime), to = toSeconds(&cond->struStopTime);
    int n = recordings(nvr, (int32_t)cond->dwChannel, from, to, &recs);
    for (int i = 0; i < n; i++) {
        size_t size = 0;
        BYTE *data = readFile(recs[i].path, &size);
        time_t length = recs[i].stop - recs[i].start;
        size_t a = (size_t)(((from > recs[i].start ? from : recs[i].start) - recs[i].start) * (time_t)size / length);
        size_t b = (size_t)(((to < recs[i].stop ? to : recs[i].stop) - recs[i].start) * (time_t)size / length);
        d->data = realloc(d->data, d->total + (b - a) + 1);
        memcpy(d->data + d->total, data + a, b - a);
        d->total += b - a;
        free(data);
    }
    free(recs);
    return h;
}

BOOL NET_DVR_PlayBackControl_V40(int32_t handle, DWORD code, void *in, DWORD inLength, void *out, DWORD *outLength)
{
    (void)in; (void)inLength; (void)out;
    if (handle < 0 || handle >= MAX_HANDLES || !downloads[handle].used) return fail(NET_DVR_PARAMETER_ERROR);
    if (code != NET_DVR_PLAYSTART) return fail(NET_DVR_NOSUPPORT);
    downloads[handle].started = 1;
    if (outLength != NULL) *outLength = 0;
    return 1;
}

/* Each poll reports how far the file is written, then writes the next third of it. */
int32_t NET_DVR_GetDownloadPos(int32_t handle)
{
    if (handle < 0 || handle >= MAX_HANDLES || !downloads[handle].used) return failHandle(NET_DVR_PARAMETER_ERROR);
    download_t *d = &downloads[handle];
    if (!d->started || d->out == NULL) return 0;
    if (d->written == d->total) {
        fclose(d->out);
        d->out = NULL;
        return 100;
    }
    int32_t position = (int32_t)(d->written * 100 / d->total);
    size_t chunk = d->total / 3 + 1;
    if (chunk > d->total - d->written) chunk = d->total - d->written;
    d->written += fwrite(d->data + d->written, 1, chunk, d->out);
    fflush(d->out);
    return position;
}

BOOL NET_DVR_StopGetFile(int32_t handle)
{
    if (handle < 0 || handle >= MAX_HANDLES || !downloads[handle].used) return fail(NET_DVR_PARAMETER_ERROR);
    if (downloads[handle].out != NULL) fclose(downloads[handle].out);
    free(downloads[handle].data);
    downloads[handle] = (download_t){ 0 };
    return 1;
}

BOOL NET_DVR_Cleanup(void)
{
    if (!initialized) return fail(NET_DVR_NOINIT);
    for (int32_t h = 0; h < MAX_HANDLES; h++) {
        if (previews[h].used) NET_DVR_StopRealPlay(h);
        if (finds[h].used) NET_DVR_FindClose_V30(h);
        if (downloads[h].used) NET_DVR_StopGetFile(h);
        users[h].used = 0;
    }
    initialized = 0;
    return 1;
}
