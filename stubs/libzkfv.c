/* Stand-in for libzkfv.dll, the native finger vein and fingerprint library, and for the one device
 * behind it, so that the caldevo.zkfv wrapper runs where neither can be had. It is not the real
 * library: it has no sensor, and its templates, scores and rules are plain ones of its own. The
 * finger on the device is the bytes set as device parameter FINGER_PARAM; a capture derives fixed
 * size templates from all of them, and two templates of one kind score the share of their equal
 * bytes, from 0 to 100. stubs/libzkfv.targets builds it into libzkfv.dll.so beside the program. */
#include <stdlib.h>
#include <string.h>

/* The codes of zkfverrdef that the stand-in gives. */
#define ZKFV_ERR_ALREADY_INIT 1
#define ZKFV_ERR_OK 0
#define ZKFV_ERR_NOT_SUPPORT -4
#define ZKFV_ERR_INVALID_PARAM -5
#define ZKFV_ERR_INVALID_HANDLE -7
#define ZKFV_ERR_CAPTURE -8
#define ZKFV_ERR_MEMORY_NOT_ENOUGH -11
#define ZKFV_ERR_ADD_FINGER -13
#define ZKFV_ERR_DEL_FINGER -14
#define ZKFV_ERR_VERIFY_FP -20
#define ZKFV_ERR_VERIFY_FV -21
#define ZKFV_ERR_MERGE -22

#define FINGER_PARAM 10000   /* device parameter that holds the finger placed on the sensor */
#define THRESHOLD_FP 1       /* DBSetThreshold and DBGetThreshold codes */
#define THRESHOLD_FV 2
#define DEFAULT_THRESHOLD 70
#define FP_SIZE 256          /* template sizes */
#define FV_SIZE 512
#define MAX_PARAMS 32
#define ANY_FID -1

enum { FP, FV };   /* template kinds, in the order of the threshold codes */

typedef unsigned char byte;
typedef struct { int code, len; byte *value; } Param;
typedef struct Entry { int fid; byte fv[3][FV_SIZE], fp[FP_SIZE]; struct Entry *next; } Entry;
typedef struct Cache { int threshold[2]; Entry *entries; struct Cache *next; } Cache;

static int initialised;
static struct { int open, count; Param params[MAX_PARAMS]; } device;
static Cache *caches;

static int device_ok(void *handle) { return handle == &device && device.open; }

static Param *find_param(int code)
{
    for (int i = 0; i < device.count; i++)
        if (device.params[i].code == code) return &device.params[i];
    return NULL;
}

static Cache **find_cache(void *handle)
{
    Cache **p = &caches;
    while (*p && *p != handle) p = &(*p)->next;
    return p;
}

static Entry **find_entry(Cache *c, int fid)
{
    Entry **p = &c->entries;
    while (*p && (*p)->fid != fid) p = &(*p)->next;
    return p;
}

int ZKFVM_Init(void)
{
    if (initialised) return ZKFV_ERR_ALREADY_INIT;
    initialised = 1;
    return ZKFV_ERR_OK;
}

int ZKFVM_CloseDevice(void *handle)
{
    if (!device_ok(handle)) return ZKFV_ERR_INVALID_HANDLE;
    while (device.count) free(device.params[--device.count].value);
    device.open = 0;
    return ZKFV_ERR_OK;
}

int ZKFVM_DBDel(void *handle, int fid)
{
    Cache *c = *find_cache(handle);
    if (!c) return ZKFV_ERR_INVALID_HANDLE;
    Entry **p = find_entry(c, fid), *e = *p;
    if (!e) return ZKFV_ERR_DEL_FINGER;
    *p = e->next;
    free(e);
    return ZKFV_ERR_OK;
}

int ZKFVM_DBClear(void *handle)
{
    Cache *c = *find_cache(handle);
    if (!c) return ZKFV_ERR_INVALID_HANDLE;
    while (c->entries) ZKFVM_DBDel(c, c->entries->fid);
    return ZKFV_ERR_OK;
}

int ZKFVM_DBFree(void *handle)
{
    Cache **p = find_cache(handle), *c = *p;
    if (!c) return ZKFV_ERR_INVALID_HANDLE;
    ZKFVM_DBClear(c);
    *p = c->next;
    free(c);
    return ZKFV_ERR_OK;
}

int ZKFVM_Terminate(void)
{
    ZKFVM_CloseDevice(&device);
    while (caches) ZKFVM_DBFree(caches);
    initialised = 0;
    return ZKFV_ERR_OK;
}

int ZKFVM_GetDeviceCount(void) { return initialised ? 1 : 0; }

void *ZKFVM_OpenDevice(int index)
{
    if (!initialised || index != 0) return NULL;
    device.open = 1;
    return &device;
}

int ZKFVM_SetParameters(void *handle, int code, byte *value, int len)
{
    if (!device_ok(handle)) return ZKFV_ERR_INVALID_HANDLE;
    if (len <= 0) return ZKFV_ERR_INVALID_PARAM;
    Param *p = find_param(code);
    if (!p) {
        if (device.count == MAX_PARAMS) return ZKFV_ERR_MEMORY_NOT_ENOUGH;
        p = &device.params[device.count++];
        *p = (Param){ code, 0, NULL };
    }
    byte *copy = realloc(p->value, len);
    if (!copy) return ZKFV_ERR_MEMORY_NOT_ENOUGH;
    memcpy(copy, value, len);
    p->value = copy;
    p->len = len;
    return ZKFV_ERR_OK;
}

/* len comes in as the size of value, and goes out as the length of the parameter. */
int ZKFVM_GetParameters(void *handle, int code, byte *value, int *len)
{
    if (!device_ok(handle)) return ZKFV_ERR_INVALID_HANDLE;
    Param *p = find_param(code);
    if (!p) return ZKFV_ERR_NOT_SUPPORT;
    int fits = *len >= p->len;
    *len = p->len;
    if (!fits) return ZKFV_ERR_MEMORY_NOT_ENOUGH;
    memcpy(value, p->value, p->len);
    return ZKFV_ERR_OK;
}

/* Fills out with bytes drawn from a generator (splitmix64) seeded by an FNV-1a hash of all of the
 * finger's bytes and of the kind, so that one finger always gives the same template of a kind. */
static void derive(const Param *finger, int kind, byte *out, int len)
{
    unsigned long long h = 14695981039346656037ULL ^ (unsigned long long)(kind + 1);
    for (int i = 0; i < finger->len; i++) h = (h ^ finger->value[i]) * 1099511628211ULL;
    for (int i = 0; i < len; i++) {
        unsigned long long z = h += 0x9E3779B97F4A7C15ULL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ULL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBULL;
        out[i] = (byte)(z ^ (z >> 31));
    }
}

int ZKFVM_AcquireFingerVein(void *handle, byte *fpImg, int cbfpImg, byte *fvImg, int cbfvImg,
                            byte *fpTemplate, int *cbfpTemplate, byte *fvTemplate, int *cbfvTemplate)
{
    if (!device_ok(handle)) return ZKFV_ERR_INVALID_HANDLE;
    Param *finger = find_param(FINGER_PARAM);
    if (!finger) return ZKFV_ERR_CAPTURE;
    if (*cbfpTemplate < FP_SIZE || *cbfvTemplate < FV_SIZE) return ZKFV_ERR_MEMORY_NOT_ENOUGH;
    for (int i = 0; i < cbfpImg; i++) fpImg[i] = finger->value[i % finger->len];
    for (int i = 0; i < cbfvImg; i++) fvImg[i] = finger->value[i % finger->len];
    derive(finger, FP, fpTemplate, *cbfpTemplate = FP_SIZE);
    derive(finger, FV, fvTemplate, *cbfvTemplate = FV_SIZE);
    return ZKFV_ERR_OK;
}

void *ZKFVM_DBInit(void)
{
    if (!initialised) return NULL;
    Cache *c = calloc(1, sizeof *c);
    if (!c) return NULL;
    c->threshold[FP] = c->threshold[FV] = DEFAULT_THRESHOLD;
    c->next = caches;
    caches = c;
    return c;
}

int ZKFVM_DBCount(void *handle, int *fpcount, int *fvcount)
{
    Cache *c = *find_cache(handle);
    if (!c) return ZKFV_ERR_INVALID_HANDLE;
    *fpcount = 0;
    for (Entry *e = c->entries; e; e = e->next) ++*fpcount;
    *fvcount = 3 * *fpcount;
    return ZKFV_ERR_OK;
}

int ZKFVM_DBAddEx(void *handle, int fid, byte *fvTemplate1, int cbfvTemplate1, byte *fvTemplate2,
                  int cbfvTemplate2, byte *fvTemplate3, int cbfvTemplate3, byte *fpTemplate, int cbfpTemplate)
{
    Cache *c = *find_cache(handle);
    if (!c) return ZKFV_ERR_INVALID_HANDLE;
    if (cbfvTemplate1 != FV_SIZE || cbfvTemplate2 != FV_SIZE || cbfvTemplate3 != FV_SIZE || cbfpTemplate != FP_SIZE)
        return ZKFV_ERR_INVALID_PARAM;
    if (*find_entry(c, fid)) return ZKFV_ERR_ADD_FINGER;
    Entry *e = malloc(sizeof *e);
    if (!e) return ZKFV_ERR_MEMORY_NOT_ENOUGH;
    e->fid = fid;
    memcpy(e->fv[0], fvTemplate1, FV_SIZE);
    memcpy(e->fv[1], fvTemplate2, FV_SIZE);
    memcpy(e->fv[2], fvTemplate3, FV_SIZE);
    memcpy(e->fp, fpTemplate, FP_SIZE);
    e->next = c->entries;
    c->entries = e;
    return ZKFV_ERR_OK;
}

static int score(const byte *a, const byte *b, int len)
{
    int same = 0;
    for (int i = 0; i < len; i++) same += a[i] == b[i];
    return same * 100 / len;
}

static int match(void *handle, const byte *t1, unsigned cb1, const byte *t2, unsigned cb2, unsigned size)
{
    if (!*find_cache(handle)) return ZKFV_ERR_INVALID_HANDLE;
    if (cb1 != size || cb2 != size) return ZKFV_ERR_INVALID_PARAM;
    return score(t1, t2, size);
}

int ZKFVM_MatchFinger(void *handle, byte *fpTemplate1, unsigned cbfpTemplate1, byte *fpTemplate2, unsigned cbfpTemplate2)
{
    return match(handle, fpTemplate1, cbfpTemplate1, fpTemplate2, cbfpTemplate2, FP_SIZE);
}

int ZKFVM_MatchFingerVein(void *handle, byte *fvTemplate1, unsigned cbfvTemplate1, byte *fvTemplate2, unsigned cbfvTemplate2)
{
    return match(handle, fvTemplate1, cbfvTemplate1, fvTemplate2, cbfvTemplate2, FV_SIZE);
}

/* The fid whose templates of the kind score best against t (a fingerprint's one, a finger's three
 * veins), looking at the fid only unless it is ANY_FID; below the cache's threshold it fails. */
static int identify(Cache *c, int kind, const byte *t, unsigned cb, int only, int *fid, int *score_out)
{
    unsigned size = kind == FP ? FP_SIZE : FV_SIZE;
    if (cb != size) return ZKFV_ERR_INVALID_PARAM;
    int best = -1, bestfid = 0;
    for (Entry *e = c->entries; e; e = e->next) {
        if (only != ANY_FID && e->fid != only) continue;
        for (int i = 0; i < (kind == FP ? 1 : 3); i++) {
            int s = score(kind == FP ? e->fp : e->fv[i], t, size);
            if (s > best) { best = s; bestfid = e->fid; }
        }
    }
    if (best < 0 || best < c->threshold[kind]) return kind == FP ? ZKFV_ERR_VERIFY_FP : ZKFV_ERR_VERIFY_FV;
    *fid = bestfid;
    *score_out = best;
    return ZKFV_ERR_OK;
}

int ZKFVM_IdentifyFP(void *handle, byte *fpTemplate, unsigned cbTemplate, int *FID, int *score)
{
    Cache *c = *find_cache(handle);
    return c ? identify(c, FP, fpTemplate, cbTemplate, ANY_FID, FID, score) : ZKFV_ERR_INVALID_HANDLE;
}

int ZKFVM_IdentifyFV(void *handle, byte *fvTemplate, unsigned cbTemplate, int *FID, int *score)
{
    Cache *c = *find_cache(handle);
    return c ? identify(c, FV, fvTemplate, cbTemplate, ANY_FID, FID, score) : ZKFV_ERR_INVALID_HANDLE;
}

enum { NORMAL, FAKE, SECURITY };

/* Normal takes whichever of the fingerprint and the vein identifies, the better where both do.
 * Fake needs the fingerprint to identify and the vein to pass against that fid's veins; Security
 * needs both to identify the same fid. Those two give the lower score. */
static int hybrid(int mode, void *handle, byte *fpTemplate, unsigned cbfpTemplate, byte *fvTemplate,
                  unsigned cbfvTemplate, int *FID, int *score)
{
    Cache *c = *find_cache(handle);
    if (!c) return ZKFV_ERR_INVALID_HANDLE;
    int fpfid = 0, fpscore = 0, fvfid = 0, fvscore = 0;
    int fp = identify(c, FP, fpTemplate, cbfpTemplate, ANY_FID, &fpfid, &fpscore);
    int fv = identify(c, FV, fvTemplate, cbfvTemplate, mode == FAKE && fp == ZKFV_ERR_OK ? fpfid : ANY_FID,
                      &fvfid, &fvscore);
    if (mode == NORMAL) {
        if (fp != ZKFV_ERR_OK && fv != ZKFV_ERR_OK) return fp;
        int vein = fv == ZKFV_ERR_OK && (fp != ZKFV_ERR_OK || fvscore > fpscore);
        *FID = vein ? fvfid : fpfid;
        *score = vein ? fvscore : fpscore;
        return ZKFV_ERR_OK;
    }
    if (fp != ZKFV_ERR_OK) return fp;
    if (fv != ZKFV_ERR_OK) return fv;
    if (fvfid != fpfid) return ZKFV_ERR_VERIFY_FV;
    *FID = fpfid;
    *score = fpscore < fvscore ? fpscore : fvscore;
    return ZKFV_ERR_OK;
}

int ZKFVM_NormalHybridIdentify(void *handle, byte *fpTemplate, unsigned cbfpTemplate, byte *fvTemplate,
                               unsigned cbfvTemplate, int *FID, int *score)
{
    return hybrid(NORMAL, handle, fpTemplate, cbfpTemplate, fvTemplate, cbfvTemplate, FID, score);
}

int ZKFVM_FakeHybridIdentify(void *handle, byte *fpTemplate, unsigned cbfpTemplate, byte *fvTemplate,
                             unsigned cbfvTemplate, int *FID, int *score)
{
    return hybrid(FAKE, handle, fpTemplate, cbfpTemplate, fvTemplate, cbfvTemplate, FID, score);
}

int ZKFVM_SecurityHybridIdentify(void *handle, byte *fpTemplate, unsigned cbfpTemplate, byte *fvTemplate,
                                 unsigned cbfvTemplate, int *FID, int *score)
{
    return hybrid(SECURITY, handle, fpTemplate, cbfpTemplate, fvTemplate, cbfvTemplate, FID, score);
}

/* The three templates carry no length: each is a fingerprint template of FP_SIZE bytes. The
 * registration template takes, byte by byte, the value that at least two of them share, or else
 * the first's. */
int ZKFVM_MergeFP(void *handle, byte *fpTemplate1, byte *fpTemplate2, byte *fpTemplate3, byte *regfpTemplate, int *size)
{
    Cache *c = *find_cache(handle);
    if (!c) return ZKFV_ERR_INVALID_HANDLE;
    if (*size < FP_SIZE) return ZKFV_ERR_MEMORY_NOT_ENOUGH;
    if (score(fpTemplate1, fpTemplate2, FP_SIZE) < c->threshold[FP] || score(fpTemplate1, fpTemplate3, FP_SIZE) < c->threshold[FP])
        return ZKFV_ERR_MERGE;
    for (int i = 0; i < FP_SIZE; i++)
        regfpTemplate[i] = fpTemplate2[i] == fpTemplate3[i] ? fpTemplate2[i] : fpTemplate1[i];
    *size = FP_SIZE;
    return ZKFV_ERR_OK;
}

int ZKFVM_DBSetThreshold(void *handle, int nParamCode, int paramValue)
{
    Cache *c = *find_cache(handle);
    if (!c) return ZKFV_ERR_INVALID_HANDLE;
    if (nParamCode != THRESHOLD_FP && nParamCode != THRESHOLD_FV) return ZKFV_ERR_INVALID_PARAM;
    c->threshold[nParamCode - THRESHOLD_FP] = paramValue;
    return ZKFV_ERR_OK;
}

int ZKFVM_DBGetThreshold(void *handle, int nParamCode, int *paramValue)
{
    Cache *c = *find_cache(handle);
    if (!c) return ZKFV_ERR_INVALID_HANDLE;
    if (nParamCode != THRESHOLD_FP && nParamCode != THRESHOLD_FV) return ZKFV_ERR_INVALID_PARAM;
    *paramValue = c->threshold[nParamCode - THRESHOLD_FP];
    return ZKFV_ERR_OK;
}
