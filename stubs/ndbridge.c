/*
 * ndbridge.c - stand-in for the native profiler agent's bridge (libndbridge.so).
 *
 * The real native CLR profiler agent and its collector cannot be had here. The
 * managed helper (002_Callouts, NativeMethods.cs, [DllImport("ndbridge")]) only
 * needs the functions it declares, so this small library exports exactly those
 * and does the agent's work plainly, written from the callers:
 *
 *   - Instrumentation profile: a text file, one function a line:
 *         <function id> <kind> <Full.Type.Method> [log argument position]
 *     The id is decimal, or hex with a 0x prefix. Blank lines and lines whose
 *     first non-blank character is '#' are ignored; a line with a missing or
 *     unparsable column is ignored too. When an id (or a name) is listed more
 *     than once, the last line wins. getName / isCallOut /
 *     getArgsPosForCustomLog answer from it. The file is read on first need and
 *     read again whenever NDBRIDGE_PROFILE differs from the path last read. A
 *     missing or unreadable file counts as an empty profile. Names are interned
 *     and never freed, so getName results stay valid for the process lifetime.
 *
 *   - Transactions (flowpaths): startFP_BridgeCore opens one and makes it the
 *     calling thread's data. A handle is the transaction id (1, 2, 3, ...; never
 *     reused) cast to a pointer, never an address. A handle that was released or
 *     never issued is reported with one "error" record and the call returns
 *     0/NULL; it never crashes. A zero handle means "no transaction" and is
 *     recorded normally with fp=0.
 *
 *   - Records: every call that carries data appends exactly one line:
 *         <function>\t<key>=<value>\t<key>=<value>...
 *     keys named after the NativeMethods.cs parameters, in argument order
 *     ("fp" for the handle = transaction id, 0 for none). NULL strings are
 *     written "(null)"; backslash, TAB, CR and LF inside strings are written
 *     \\ \t \r \n. Calls returning a span string add span=<returned value>,
 *     getCallOutInfoHeader adds header=<returned value>. Errors:
 *         error\tfn=<function>\thandle=<decimal>\treason=released|never-issued
 *
 *   - Span strings: W3C traceparent "00-<trace id>-<span id>-01"; the trace id
 *     is a per-process random 64-bit seed (16 hex) followed by the transaction
 *     id (16 hex); the span id is a process-wide counter (16 hex, from 1).
 *
 * Environment (read when needed, so tests may change it with setenv):
 *   NDBRIDGE_PROFILE          path of the instrumentation profile (unset: empty)
 *   NDBRIDGE_OUT              record file, opened in append mode per record
 *                             (unset or empty: standard error)
 *   NDBRIDGE_LOG_LEVEL        getLogLevel                    (default 1)
 *   NDBRIDGE_DB_BACKEND_NAME  enableDBBackendName_Bidge      (default 1)
 *   NDBRIDGE_DATA_TRANSFER    SetenableNDNFDataTransferForPH (default 1)
 *   NDBRIDGE_STACK_TRACE      enableStackTraceFromPH_Bridge  (default 1)
 *   NDBRIDGE_BACKEND_NAMING   getConfigBackendName_Bridge    (default 0)
 */

#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <inttypes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

/* ------------------------------------------------------------------------ */
/* Settings                                                                 */
/* ------------------------------------------------------------------------ */

static int32_t env_int(const char *name, int32_t dflt)
{
    const char *v = getenv(name);
    char *end;
    long n;

    if (v == NULL || *v == '\0')
        return dflt;
    errno = 0;
    n = strtol(v, &end, 10);
    while (*end == ' ' || *end == '\t')
        end++;
    if (errno != 0 || *end != '\0' || end == v || n < INT32_MIN || n > INT32_MAX)
        return dflt;
    return (int32_t)n;
}

/* ------------------------------------------------------------------------ */
/* Record output                                                            */
/* ------------------------------------------------------------------------ */

struct line {
    char *p;
    size_t n, cap;
    int bad;
};

static pthread_mutex_t out_mu = PTHREAD_MUTEX_INITIALIZER;

static void put(struct line *l, const char *s, size_t n)
{
    if (l->bad)
        return;
    if (l->n + n + 1 > l->cap) {
        size_t cap = l->cap ? l->cap : 256;
        char *p;
        while (l->n + n + 1 > cap)
            cap *= 2;
        p = realloc(l->p, cap);
        if (p == NULL) {
            l->bad = 1;
            return;
        }
        l->p = p;
        l->cap = cap;
    }
    memcpy(l->p + l->n, s, n);
    l->n += n;
    l->p[l->n] = '\0';
}

static void put_s(struct line *l, const char *s)
{
    put(l, s, strlen(s));
}

static void key(struct line *l, const char *k)
{
    put(l, "\t", 1);
    put_s(l, k);
    put(l, "=", 1);
}

static void kv_str(struct line *l, const char *k, const char *v)
{
    const char *run;

    key(l, k);
    if (v == NULL) {
        put_s(l, "(null)");
        return;
    }
    for (run = v; *v; v++) {
        const char *esc = NULL;
        switch (*v) {
        case '\\': esc = "\\\\"; break;
        case '\t': esc = "\\t"; break;
        case '\r': esc = "\\r"; break;
        case '\n': esc = "\\n"; break;
        default: continue;
        }
        put(l, run, (size_t)(v - run));
        put(l, esc, 2);
        run = v + 1;
    }
    put(l, run, (size_t)(v - run));
}

static void kv_u64(struct line *l, const char *k, uint64_t v)
{
    char b[32];
    snprintf(b, sizeof b, "%" PRIu64, v);
    key(l, k);
    put_s(l, b);
}

static void kv_i64(struct line *l, const char *k, int64_t v)
{
    char b[32];
    snprintf(b, sizeof b, "%" PRId64, v);
    key(l, k);
    put_s(l, b);
}

static void write_all(int fd, const char *p, size_t n)
{
    while (n > 0) {
        ssize_t w = write(fd, p, n);
        if (w < 0) {
            if (errno == EINTR)
                continue;
            return;
        }
        p += w;
        n -= (size_t)w;
    }
}

/* Terminates the line, appends it to NDBRIDGE_OUT (or stderr) and frees it. */
static void emit(struct line *l)
{
    const char *path;
    int fd = -1;

    put(l, "\n", 1);
    if (!l->bad) {
        pthread_mutex_lock(&out_mu);
        path = getenv("NDBRIDGE_OUT");
        if (path != NULL && *path != '\0')
            fd = open(path, O_WRONLY | O_APPEND | O_CREAT | O_CLOEXEC, 0644);
        if (fd >= 0) {
            write_all(fd, l->p, l->n);
            close(fd);
        } else {
            write_all(STDERR_FILENO, l->p, l->n);
        }
        pthread_mutex_unlock(&out_mu);
    }
    free(l->p);
    l->p = NULL;
    l->n = l->cap = 0;
}

static void begin(struct line *l, const char *fn)
{
    l->p = NULL;
    l->n = l->cap = 0;
    l->bad = 0;
    put_s(l, fn);
}

/* ------------------------------------------------------------------------ */
/* Profile                                                                  */
/* ------------------------------------------------------------------------ */

struct pentry {
    uint64_t id;
    int32_t kind;
    int32_t argpos;
    const char *name; /* interned, never freed */
};

static pthread_mutex_t prof_mu = PTHREAD_MUTEX_INITIALIZER;
static struct pentry *prof;
static size_t nprof;
static int prof_loaded;
static char *prof_path; /* value of NDBRIDGE_PROFILE last loaded, NULL = unset */

/*
 * Names are interned and never freed, so a getName result stays valid across
 * profile reloads while a reload of the same names allocates nothing new.
 * Call with prof_mu held.
 */
struct iname {
    struct iname *next;
    char name[];
};

static struct iname *names[256];

static const char *intern(const char *s)
{
    unsigned h = 5381;
    const char *c;
    struct iname *n;
    size_t len = strlen(s);

    for (c = s; *c; c++)
        h = h * 33 + (unsigned char)*c;
    for (n = names[h % 256]; n != NULL; n = n->next)
        if (strcmp(n->name, s) == 0)
            return n->name;
    n = malloc(sizeof *n + len + 1);
    if (n == NULL)
        return NULL;
    memcpy(n->name, s, len + 1);
    n->next = names[h % 256];
    names[h % 256] = n;
    return n->name;
}

static int parse_u64(const char *s, uint64_t *out)
{
    char *end;
    int base = 10;

    if (*s == '-' || *s == '+')
        return 0;
    if (s[0] == '0' && (s[1] == 'x' || s[1] == 'X')) {
        base = 16;
        s += 2;
        if (*s == '-' || *s == '+')
            return 0;
    }
    if (*s == '\0')
        return 0;
    errno = 0;
    *out = strtoull(s, &end, base);
    return errno == 0 && *end == '\0';
}

static int parse_i32(const char *s, int32_t *out)
{
    char *end;
    long n;

    errno = 0;
    n = strtol(s, &end, 10);
    if (errno != 0 || end == s || *end != '\0' || n < INT32_MIN || n > INT32_MAX)
        return 0;
    *out = (int32_t)n;
    return 1;
}

static void prof_add(const char *line)
{
    static const char ws[] = " \t\r\n\v\f";
    char *copy, *save = NULL, *tid, *tkind, *tname, *tpos;
    struct pentry e;
    struct pentry *grown;

    copy = strdup(line);
    if (copy == NULL)
        return;
    tid = strtok_r(copy, ws, &save);
    if (tid == NULL || tid[0] == '#')
        goto out;
    tkind = strtok_r(NULL, ws, &save);
    tname = strtok_r(NULL, ws, &save);
    tpos = strtok_r(NULL, ws, &save);
    e.argpos = 0;
    if (tkind == NULL || tname == NULL || !parse_u64(tid, &e.id) ||
        !parse_i32(tkind, &e.kind) || (tpos != NULL && !parse_i32(tpos, &e.argpos)))
        goto out;
    e.name = intern(tname);
    if (e.name == NULL)
        goto out;
    grown = realloc(prof, (nprof + 1) * sizeof *prof);
    if (grown == NULL)
        goto out;
    prof = grown;
    prof[nprof++] = e;
out:
    free(copy);
}

/* Call with prof_mu held: (re)loads the profile when NDBRIDGE_PROFILE changed. */
static void prof_refresh(void)
{
    const char *path = getenv("NDBRIDGE_PROFILE");
    FILE *f;
    char *buf = NULL;
    size_t cap = 0;

    if (path != NULL && *path == '\0')
        path = NULL;
    if (prof_loaded && ((path == NULL && prof_path == NULL) ||
                        (path != NULL && prof_path != NULL && strcmp(path, prof_path) == 0)))
        return;

    /* Names live on in the intern table: earlier getName results stay valid. */
    free(prof);
    prof = NULL;
    nprof = 0;
    free(prof_path);
    prof_path = path ? strdup(path) : NULL;
    prof_loaded = 1;
    if (path == NULL || (f = fopen(path, "r")) == NULL)
        return;
    while (getline(&buf, &cap, f) != -1)
        prof_add(buf);
    free(buf);
    fclose(f);
}

static const struct pentry *prof_by_id(uint64_t id)
{
    size_t i;

    prof_refresh();
    for (i = nprof; i-- > 0;)
        if (prof[i].id == id)
            return &prof[i];
    return NULL;
}

static const char *prof_name(uint64_t id)
{
    const struct pentry *e;
    const char *name;

    pthread_mutex_lock(&prof_mu);
    e = prof_by_id(id);
    name = e ? e->name : NULL;
    pthread_mutex_unlock(&prof_mu);
    return name;
}

EXPORT int32_t isCallOut(uint64_t functionId)
{
    const struct pentry *e;
    int32_t kind;

    pthread_mutex_lock(&prof_mu);
    e = prof_by_id(functionId);
    kind = e ? e->kind : 0;
    pthread_mutex_unlock(&prof_mu);
    return kind;
}

EXPORT void *getName(uint64_t functionId)
{
    return (void *)prof_name(functionId);
}

EXPORT int32_t getArgsPosForCustomLog(const char *method)
{
    int32_t pos = 0;
    size_t i;

    if (method == NULL)
        return 0;
    pthread_mutex_lock(&prof_mu);
    prof_refresh();
    for (i = nprof; i-- > 0;) {
        if (strcmp(prof[i].name, method) == 0) {
            pos = prof[i].argpos;
            break;
        }
    }
    pthread_mutex_unlock(&prof_mu);
    return pos;
}

/* ------------------------------------------------------------------------ */
/* Span strings and thread-local return buffers                             */
/* ------------------------------------------------------------------------ */

static pthread_once_t init_once = PTHREAD_ONCE_INIT;
static uint64_t trace_seed;
static uint64_t span_counter;
static pthread_key_t header_key;

static uint64_t mix64(uint64_t x)
{
    x += 0x9e3779b97f4a7c15ULL;
    x = (x ^ (x >> 30)) * 0xbf58476d1ce4e5b9ULL;
    x = (x ^ (x >> 27)) * 0x94d049bb133111ebULL;
    return x ^ (x >> 31);
}

static void init(void)
{
    uint64_t seed = 0;
    int fd = open("/dev/urandom", O_RDONLY | O_CLOEXEC);

    if (fd >= 0) {
        if (read(fd, &seed, sizeof seed) != (ssize_t)sizeof seed)
            seed = 0;
        close(fd);
    }
    if (seed == 0) {
        struct timespec ts;
        clock_gettime(CLOCK_REALTIME, &ts);
        seed = mix64((uint64_t)ts.tv_sec * 1000000000ULL + (uint64_t)ts.tv_nsec) ^
               mix64((uint64_t)getpid());
    }
    trace_seed = seed ? seed : 1;
    pthread_key_create(&header_key, free);
}

static __thread char span_buf[64];
static __thread char *header_buf;
static __thread size_t header_cap;

/* Builds the span string for transaction fp in this thread's buffer. */
static const char *make_span(uint64_t fp)
{
    uint64_t span = __atomic_add_fetch(&span_counter, 1, __ATOMIC_RELAXED);

    pthread_once(&init_once, init);
    snprintf(span_buf, sizeof span_buf, "00-%016" PRIx64 "%016" PRIx64 "-%016" PRIx64 "-01",
             trace_seed, fp, span);
    return span_buf;
}

/* ------------------------------------------------------------------------ */
/* Transactions                                                             */
/* ------------------------------------------------------------------------ */

struct txn {
    uint64_t id;
    int ended;
    uint64_t seq; /* correlation headers handed out */
    struct txn *next;
};

#define NBUCKETS 1024

static pthread_mutex_t txn_mu = PTHREAD_MUTEX_INITIALIZER;
static struct txn *buckets[NBUCKETS];
static uint64_t last_id;
static __thread uint64_t tls_fp; /* the calling thread's data, 0 = none */

/* Call with txn_mu held. */
static struct txn **txn_slot(uint64_t id)
{
    struct txn **pp = &buckets[id % NBUCKETS];

    while (*pp != NULL && (*pp)->id != id)
        pp = &(*pp)->next;
    return pp;
}

/* Call with txn_mu held, after a failed lookup of a non-zero handle. */
static const char *bad_reason(uint64_t id)
{
    return id <= last_id ? "released" : "never-issued";
}

static void error_record(const char *fn, uint64_t id, const char *reason)
{
    struct line l;

    begin(&l, "error");
    kv_str(&l, "fn", fn);
    kv_u64(&l, "handle", id);
    kv_str(&l, "reason", reason);
    emit(&l);
}

/*
 * Call with txn_mu held, for a non-zero handle. Returns the slot of the live
 * transaction it names, or writes the error record for fn and returns NULL.
 */
static struct txn **find_txn(const char *fn, uint64_t id)
{
    struct txn **pp = txn_slot(id);

    if (*pp != NULL)
        return pp;
    error_record(fn, id, bad_reason(id));
    return NULL;
}

/*
 * Checks a handle. Returns 1 when it is zero or names a live transaction,
 * otherwise writes the error record for fn and returns 0.
 */
static int check_handle(const char *fn, uint64_t id)
{
    int live;

    if (id == 0)
        return 1;
    pthread_mutex_lock(&txn_mu);
    live = find_txn(fn, id) != NULL;
    pthread_mutex_unlock(&txn_mu);
    return live;
}

EXPORT void startFP_BridgeCore(const char *fpInstance, const char *url, const char *btName,
                               const char *query, const char *cookies, const char *headers,
                               int32_t nested, int64_t startTime, int32_t *status)
{
    struct txn *t = calloc(1, sizeof *t);
    struct line l;
    int32_t st = -1;
    uint64_t id = 0;

    if (t != NULL) {
        pthread_mutex_lock(&txn_mu);
        id = t->id = ++last_id;
        t->next = buckets[id % NBUCKETS];
        buckets[id % NBUCKETS] = t;
        pthread_mutex_unlock(&txn_mu);
        tls_fp = id;
        st = 0;
    }
    if (status != NULL)
        *status = st;

    begin(&l, "startFP_BridgeCore");
    kv_u64(&l, "fp", id);
    kv_str(&l, "fpInstance", fpInstance);
    kv_str(&l, "url", url);
    kv_str(&l, "btName", btName);
    kv_str(&l, "query", query);
    kv_str(&l, "cookies", cookies);
    kv_str(&l, "headers", headers);
    kv_i64(&l, "nested", nested);
    kv_i64(&l, "startTime", startTime);
    kv_i64(&l, "status", st);
    emit(&l);
}

EXPORT void *getTlsData_Bridge(void)
{
    return (void *)(uintptr_t)tls_fp;
}

EXPORT void setTlsData_Bridge(void *tlsData)
{
    uint64_t id = (uintptr_t)tlsData;

    if (check_handle("setTlsData_Bridge", id))
        tls_fp = id;
}

EXPORT int32_t getEndfpFlag(void *tlsData)
{
    uint64_t id = (uintptr_t)tlsData;
    struct txn **pp;
    int32_t ended = 0;

    if (id == 0)
        return 0;
    pthread_mutex_lock(&txn_mu);
    pp = find_txn("getEndfpFlag", id);
    if (pp != NULL)
        ended = (*pp)->ended ? 1 : 0;
    pthread_mutex_unlock(&txn_mu);
    return ended;
}

EXPORT void *endFP_Bridge(void *tlsData, uint64_t functionId, int32_t status, int64_t time)
{
    uint64_t id = (uintptr_t)tlsData;
    const char *span;
    struct txn **pp;
    struct line l;

    if (id != 0) {
        pthread_mutex_lock(&txn_mu);
        pp = find_txn("endFP_Bridge", id);
        if (pp != NULL)
            (*pp)->ended = 1;
        pthread_mutex_unlock(&txn_mu);
        if (pp == NULL)
            return NULL;
    }
    span = make_span(id);
    begin(&l, "endFP_Bridge");
    kv_u64(&l, "fp", id);
    kv_u64(&l, "functionId", functionId);
    kv_i64(&l, "status", status);
    kv_i64(&l, "time", time);
    kv_str(&l, "span", span);
    emit(&l);
    return (void *)span;
}

EXPORT void freeTLSData(void *tlsData)
{
    uint64_t id = (uintptr_t)tlsData;
    struct txn **pp, *t = NULL;
    struct line l;

    if (id != 0) {
        pthread_mutex_lock(&txn_mu);
        pp = find_txn("freeTLSData", id);
        if (pp != NULL) {
            t = *pp;
            *pp = t->next;
        }
        pthread_mutex_unlock(&txn_mu);
        if (t == NULL)
            return;
        free(t);
        if (tls_fp == id)
            tls_fp = 0;
    }
    begin(&l, "freeTLSData");
    kv_u64(&l, "fp", id);
    emit(&l);
}

/* ------------------------------------------------------------------------ */
/* Data calls                                                               */
/* ------------------------------------------------------------------------ */

EXPORT void *SendToNDC_BridgeCore(void *tlsData, uint64_t functionId, int32_t eventType,
                                  const char *text, int32_t status, int64_t time,
                                  uint64_t threadId, int32_t flag, const char *url,
                                  const char *args, int64_t childThreadId, int32_t handle)
{
    uint64_t id = (uintptr_t)tlsData;
    const char *span;
    struct line l;

    if (!check_handle("SendToNDC_BridgeCore", id))
        return NULL;
    span = make_span(id);
    begin(&l, "SendToNDC_BridgeCore");
    kv_u64(&l, "fp", id);
    kv_u64(&l, "functionId", functionId);
    kv_str(&l, "name", prof_name(functionId));
    kv_i64(&l, "eventType", eventType);
    kv_str(&l, "text", text);
    kv_i64(&l, "status", status);
    kv_i64(&l, "time", time);
    kv_u64(&l, "threadId", threadId);
    kv_i64(&l, "flag", flag);
    kv_str(&l, "url", url);
    kv_str(&l, "args", args);
    kv_i64(&l, "childThreadId", childThreadId);
    kv_i64(&l, "handle", handle);
    kv_str(&l, "span", span);
    emit(&l);
    return (void *)span;
}

EXPORT void *getCallOutInfoHeader(void *tlsData, const char *backendName)
{
    uint64_t id = (uintptr_t)tlsData;
    const char *be = backendName ? backendName : "";
    char *result = NULL;
    struct txn **pp;
    uint64_t seq = 0;
    struct line l;

    if (id != 0) {
        pthread_mutex_lock(&txn_mu);
        pp = find_txn("getCallOutInfoHeader", id);
        if (pp != NULL)
            seq = ++(*pp)->seq;
        pthread_mutex_unlock(&txn_mu);
        if (pp == NULL)
            return NULL;
    }
    if (id != 0) {
        size_t need = strlen(be) + 64;
        if (need > header_cap) {
            char *p = realloc(header_buf, need);
            if (p != NULL) {
                pthread_once(&init_once, init);
                pthread_setspecific(header_key, p); /* freed at thread exit */
                header_buf = p;
                header_cap = need;
            }
        }
        if (need <= header_cap) {
            snprintf(header_buf, header_cap, "fp=%" PRIu64 ";be=%s;seq=%" PRIu64, id, be, seq);
            result = header_buf;
        }
    }
    begin(&l, "getCallOutInfoHeader");
    kv_u64(&l, "fp", id);
    kv_str(&l, "backendName", backendName);
    kv_str(&l, "header", result);
    emit(&l);
    return result;
}

EXPORT void CaptureHttpReqRespHeaders(void *tlsData, const char *headers, const char *kind,
                                      int32_t status)
{
    uint64_t id = (uintptr_t)tlsData;
    struct line l;

    if (!check_handle("CaptureHttpReqRespHeaders", id))
        return;
    begin(&l, "CaptureHttpReqRespHeaders");
    kv_u64(&l, "fp", id);
    kv_str(&l, "headers", headers);
    kv_str(&l, "kind", kind);
    kv_i64(&l, "status", status);
    emit(&l);
}

EXPORT void sendStackTraceDetails(void *tlsData, const char *stackTrace, const char *fileName,
                                  const char *exceptionType, const char *className,
                                  const char *message, const char *method, int32_t line,
                                  const char *cause)
{
    uint64_t id = (uintptr_t)tlsData;
    struct line l;

    if (!check_handle("sendStackTraceDetails", id))
        return;
    begin(&l, "sendStackTraceDetails");
    kv_u64(&l, "fp", id);
    kv_str(&l, "stackTrace", stackTrace);
    kv_str(&l, "fileName", fileName);
    kv_str(&l, "exceptionType", exceptionType);
    kv_str(&l, "className", className);
    kv_str(&l, "message", message);
    kv_str(&l, "method", method);
    kv_i64(&l, "line", line);
    kv_str(&l, "cause", cause);
    emit(&l);
}

EXPORT int32_t SendStackTraceData(const char *stackTrace)
{
    struct line l;

    begin(&l, "SendStackTraceData");
    kv_str(&l, "stackTrace", stackTrace);
    emit(&l);
    return 1;
}

EXPORT void dumpLogMessage_Bridge(void *tlsData, const char *message)
{
    uint64_t id = (uintptr_t)tlsData;
    struct line l;

    if (!check_handle("dumpLogMessage_Bridge", id))
        return;
    begin(&l, "dumpLogMessage_Bridge");
    kv_u64(&l, "fp", id);
    kv_str(&l, "message", message);
    emit(&l);
}

/* ------------------------------------------------------------------------ */
/* Settings                                                                 */
/* ------------------------------------------------------------------------ */

EXPORT int32_t getLogLevel(void)
{
    return env_int("NDBRIDGE_LOG_LEVEL", 1);
}

EXPORT int32_t enableDBBackendName_Bidge(void)
{
    return env_int("NDBRIDGE_DB_BACKEND_NAME", 1);
}

EXPORT int32_t SetenableNDNFDataTransferForPH(void)
{
    return env_int("NDBRIDGE_DATA_TRANSFER", 1);
}

EXPORT int32_t enableStackTraceFromPH_Bridge(void)
{
    return env_int("NDBRIDGE_STACK_TRACE", 1);
}

EXPORT int32_t getConfigBackendName_Bridge(void)
{
    return env_int("NDBRIDGE_BACKEND_NAMING", 0);
}
