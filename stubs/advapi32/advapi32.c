/*
 * Stand-in for the event trace (ETW) functions of Windows' advapi32.dll, for machines without Windows.
 * It is not Windows' ETW: a small replacement that the project's code calls as it would call Windows.
 *
 * An .etl file for it is text, one record a line, fields separated by spaces, '#' starting a comment line:
 *   header <StartTime> <EndTime> <BufferSize> <BuffersWritten> <BuffersLost> <PointerSize> <NumberOfProcessors>
 *   event <ProviderGuid> <Level> <ProcessId> <ThreadId> <TimeStamp> <ProcessorNumber> <UserDataHex, or - for none>
 * Times are FILETIMEs in decimal. Real-time sessions live in the process that uses this library; the events
 * that providers write come from the file named by ETW_STANDIN_EVENTS, in the 'event' line form, read from
 * its start and then as lines are appended.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_BAD_FORMAT 11
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_CANCELLED 1223
#define ERROR_WMI_INSTANCE_NOT_FOUND 4201
#define PROCESS_TRACE_MODE_REAL_TIME 0x100
#define EVENT_TRACE_CONTROL_STOP 1
#define INVALID_PROCESSTRACE_HANDLE UINT64_MAX
#define MAX_TRACES 256
#define MAX_SESSIONS 64
#define MAX_PROVIDERS 64

typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

typedef struct {
    uint16_t Size, HeaderType, Flags, EventProperty;
    uint32_t ThreadId, ProcessId;
    int64_t TimeStamp;
    GUID ProviderId;
    uint16_t Id; uint8_t Version, Channel, Level, Opcode; uint16_t Task; uint64_t Keyword;
    uint32_t KernelTime, UserTime;
    GUID ActivityId;
} EVENT_HEADER;

typedef struct {
    EVENT_HEADER EventHeader;
    uint8_t ProcessorNumber, Alignment; uint16_t LoggerId;
    uint16_t ExtendedDataCount, UserDataLength;
    void *ExtendedData, *UserData, *UserContext;
} EVENT_RECORD;

typedef struct {
    uint32_t BufferSize, Version, ProviderVersion, NumberOfProcessors;
    int64_t EndTime;
    uint32_t TimerResolution, MaximumFileSize, LogFileMode, BuffersWritten;
    uint32_t StartBuffers, PointerSize, EventsLost, CpuSpeedInMHz;
    uint16_t *LoggerName, *LogFileName;
    uint8_t TimeZone[172];
    int64_t BootTime, PerfFreq, StartTime;
    uint32_t ReservedFlags, BuffersLost;
} TRACE_LOGFILE_HEADER;

typedef void (*EVENT_RECORD_CALLBACK)(EVENT_RECORD *);

typedef struct {
    uint16_t *LogFileName, *LoggerName;
    int64_t CurrentTime;
    uint32_t BuffersRead, ProcessTraceMode;
    uint8_t CurrentEvent[88];
    TRACE_LOGFILE_HEADER LogfileHeader;
    void *BufferCallback;
    uint32_t BufferSize, Filled, EventsLost;
    EVENT_RECORD_CALLBACK EventRecordCallback;
    uint32_t IsKernelTrace;
    void *Context;
} EVENT_TRACE_LOGFILEW;

/* A handle of 0 marks a free slot. */
struct session { uint64_t handle; char name[256]; int providers; GUID guids[MAX_PROVIDERS]; uint8_t levels[MAX_PROVIDERS]; };
struct trace { uint64_t handle, session; int busy, closed; FILE *file; EVENT_RECORD_CALLBACK callback; void *context; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct session sessions[MAX_SESSIONS];
static struct trace traces[MAX_TRACES];
static uint64_t last_handle;

/* Windows' UTF-16 names to UTF-8, for file and session names (characters of the basic plane). */
static void to_utf8(const uint16_t *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n + 4 < size; w++) {
        if (*w < 0x80) out[n++] = (char)*w;
        else if (*w < 0x800) { out[n++] = 0xC0 | (*w >> 6); out[n++] = 0x80 | (*w & 0x3F); }
        else { out[n++] = 0xE0 | (*w >> 12); out[n++] = 0x80 | ((*w >> 6) & 0x3F); out[n++] = 0x80 | (*w & 0x3F); }
    }
    out[n] = '\0';
}

/* The running session with that handle, or by name when the handle is 0; call with the lock held. */
static struct session *find_session(uint64_t handle, const char *name)
{
    for (int i = 0; i < MAX_SESSIONS; i++)
        if (sessions[i].handle && (handle ? sessions[i].handle == handle : !strcmp(sessions[i].name, name)))
            return &sessions[i];
    return NULL;
}

static struct trace *find_trace(uint64_t handle)
{
    for (int i = 0; i < MAX_TRACES; i++)
        if (handle && traces[i].handle == handle) return &traces[i];
    return NULL;
}

static void release(struct trace *t)
{
    if (t->file) fclose(t->file);
    memset(t, 0, sizeof *t);
}

/* Reads the next record line, passing over blank and comment lines; 0 at the end of what is written.
 * When following a file that is being appended to, a line without its newline is left to be read again. */
static int next_line(FILE *f, char **line, size_t *cap, int follow)
{
    char *p;
    do {
        long at = ftell(f);
        ssize_t n = getline(line, cap, f);
        if (n > 0 && follow && (*line)[n - 1] != '\n') { fseek(f, at, SEEK_SET); n = -1; }
        if (n <= 0) { clearerr(f); return 0; }
        p = *line + strspn(*line, " \t\r\n");
    } while (*p == '\0' || *p == '#');
    return 1;
}

static int parse_guid(const char *s, GUID *g)
{
    unsigned d[8];
    int n = 0;
    if (sscanf(s, "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x%n", &g->Data1, &g->Data2, &g->Data3,
               &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7], &n) != 11 || s[n]) return 0;
    for (int i = 0; i < 8; i++) g->Data4[i] = (uint8_t)d[i];
    return 1;
}

/* Fills the record from an 'event' line; the user data is decoded in place, in the line. 0 if unreadable. */
static int parse_event(char *line, EVENT_RECORD *r)
{
    char guid[64];
    unsigned level, pid, tid, cpu;
    long long time;
    int at = 0;
    memset(r, 0, sizeof *r);
    if (sscanf(line, " event %63s %u %u %u %lld %u %n", guid, &level, &pid, &tid, &time, &cpu, &at) != 6 ||
        !at || !parse_guid(guid, &r->EventHeader.ProviderId)) return 0;
    r->EventHeader.Size = sizeof(EVENT_HEADER);
    r->EventHeader.Level = (uint8_t)level;
    r->EventHeader.ProcessId = pid;
    r->EventHeader.ThreadId = tid;
    r->EventHeader.TimeStamp = time;
    r->ProcessorNumber = (uint8_t)cpu;

    char *hex = line + at;
    size_t len = strcspn(hex, " \t\r\n");
    if (len == 1 && *hex == '-') return 1;
    if (len == 0 || len % 2 || len / 2 > UINT16_MAX || strspn(hex, "0123456789abcdefABCDEF") < len) return 0;
    for (size_t i = 0; i < len / 2; i++) {
        unsigned byte;
        sscanf(hex + 2 * i, "%2x", &byte);
        hex[i] = (char)byte;
    }
    r->UserData = hex;
    r->UserDataLength = (uint16_t)(len / 2);
    return 1;
}

/* Opens an .etl file and fills the header from its 'header' line. */
static uint32_t open_etl(const char *path, TRACE_LOGFILE_HEADER *h, FILE **file)
{
    char *line = NULL;
    size_t cap = 0;
    long long start, end;
    if (!(*file = fopen(path, "r"))) return ERROR_FILE_NOT_FOUND;
    int ok = next_line(*file, &line, &cap, 0) &&
             sscanf(line, " header %lld %lld %u %u %u %u %u", &start, &end, &h->BufferSize, &h->BuffersWritten,
                    &h->BuffersLost, &h->PointerSize, &h->NumberOfProcessors) == 7;
    free(line);
    if (!ok) { fclose(*file); *file = NULL; return ERROR_BAD_FORMAT; }
    h->StartTime = start;
    h->EndTime = end;
    return ERROR_SUCCESS;
}

/* Whether the event's provider is enabled on the session, and the event's level is 0 or at most the enabled one. */
static int enabled(uint64_t session, const EVENT_RECORD *r)
{
    int yes = 0;
    pthread_mutex_lock(&lock);
    struct session *s = find_session(session, NULL);
    for (int i = 0; s && i < s->providers; i++)
        if (!memcmp(&s->guids[i], &r->EventHeader.ProviderId, sizeof(GUID)))
            yes = r->EventHeader.Level == 0 || r->EventHeader.Level <= s->levels[i];
    pthread_mutex_unlock(&lock);
    return yes;
}

uint64_t OpenTraceW(EVENT_TRACE_LOGFILEW *logfile)
{
    char name[1024];
    FILE *file = NULL;
    struct session *s = NULL;
    struct trace *t = NULL;
    uint32_t error;
    pthread_mutex_lock(&lock);
    if (logfile->ProcessTraceMode & PROCESS_TRACE_MODE_REAL_TIME) {
        to_utf8(logfile->LoggerName, name, sizeof name);
        error = (s = find_session(0, name)) ? ERROR_SUCCESS : ERROR_WMI_INSTANCE_NOT_FOUND;
    } else {
        to_utf8(logfile->LogFileName, name, sizeof name);
        error = open_etl(name, &logfile->LogfileHeader, &file);
    }
    for (int i = 0; !error && !t && i < MAX_TRACES; i++)
        if (!traces[i].handle) t = &traces[i];
    if (!error && !t) { error = ERROR_NOT_ENOUGH_MEMORY; if (file) fclose(file); }
    uint64_t handle = t ? (t->handle = ++last_handle) : INVALID_PROCESSTRACE_HANDLE;
    if (t) {
        t->session = s ? s->handle : 0;
        t->file = file;
        t->callback = logfile->EventRecordCallback;
        t->context = logfile->Context;
    }
    pthread_mutex_unlock(&lock);
    errno = error;
    return handle;
}

/* Delivers the events of the first handle; a real-time trace waits for more until its session stops. */
uint32_t ProcessTrace(uint64_t *handles, uint32_t count, void *start, void *end)
{
    pthread_mutex_lock(&lock);
    struct trace *t = count ? find_trace(handles[0]) : NULL;
    if (t && !t->busy && !t->closed) t->busy = 1; else t = NULL;
    pthread_mutex_unlock(&lock);
    if (!t) return ERROR_INVALID_HANDLE;

    const char *events = t->session ? getenv("ETW_STANDIN_EVENTS") : NULL;
    FILE *file = t->session ? NULL : t->file;
    char *line = NULL;
    size_t cap = 0;
    uint32_t result = ERROR_SUCCESS;
    EVENT_RECORD record;
    for (;;) {
        pthread_mutex_lock(&lock);
        int closed = t->closed, stopped = t->session && !find_session(t->session, NULL);
        pthread_mutex_unlock(&lock);
        if (closed || stopped) break;
        if (!file && events) file = fopen(events, "r");
        if (!file || !next_line(file, &line, &cap, t->session != 0)) {
            if (!t->session) break;
            usleep(50000);
            continue;
        }
        if (!parse_event(line, &record)) { result = ERROR_INVALID_DATA; break; }
        if (t->session && !enabled(t->session, &record)) continue;
        record.UserContext = t->context;
        t->callback(&record);
    }
    free(line);
    if (t->session && file) fclose(file);

    pthread_mutex_lock(&lock);
    t->busy = 0;
    if (t->closed) { release(t); result = ERROR_CANCELLED; }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Releases the handle; a ProcessTrace running on it returns ERROR_CANCELLED. */
uint32_t CloseTrace(uint64_t handle)
{
    pthread_mutex_lock(&lock);
    struct trace *t = find_trace(handle);
    if (t && t->busy) t->closed = 1;
    else if (t) release(t);
    pthread_mutex_unlock(&lock);
    return t ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

uint32_t StartTraceW(uint64_t *handle, const uint16_t *name, void *properties)
{
    char n[256];
    struct session *s = NULL;
    to_utf8(name, n, sizeof n);
    pthread_mutex_lock(&lock);
    int exists = find_session(0, n) != NULL;
    for (int i = 0; !exists && !s && i < MAX_SESSIONS; i++)
        if (!sessions[i].handle) s = &sessions[i];
    if (s) {
        memset(s, 0, sizeof *s);
        s->handle = *handle = ++last_handle;
        strcpy(s->name, n);
    }
    pthread_mutex_unlock(&lock);
    return exists ? ERROR_ALREADY_EXISTS : s ? ERROR_SUCCESS : ERROR_NOT_ENOUGH_MEMORY;
}

/* Stops the session found by handle, or by name when the handle is 0; other control codes change nothing. */
uint32_t ControlTraceW(uint64_t handle, const uint16_t *name, void *properties, uint32_t code)
{
    char n[256];
    to_utf8(name, n, sizeof n);
    pthread_mutex_lock(&lock);
    struct session *s = find_session(handle, n);
    if (s && code == EVENT_TRACE_CONTROL_STOP) s->handle = 0;
    pthread_mutex_unlock(&lock);
    return s ? ERROR_SUCCESS : ERROR_WMI_INSTANCE_NOT_FOUND;
}

/* 1 enables the provider on the session at that level, 0 disables it; the enable flags are not used. */
uint32_t EnableTrace(uint32_t enable, uint32_t flags, uint32_t level, const GUID *provider, uint64_t session)
{
    pthread_mutex_lock(&lock);
    struct session *s = session ? find_session(session, NULL) : NULL;
    if (s) {
        int i = 0;
        while (i < s->providers && memcmp(&s->guids[i], provider, sizeof *provider)) i++;
        if (enable && i < MAX_PROVIDERS) {
            s->guids[i] = *provider;
            s->levels[i] = (uint8_t)level;
            if (i == s->providers) s->providers++;
        } else if (!enable && i < s->providers) {
            s->providers--;
            s->guids[i] = s->guids[s->providers];
            s->levels[i] = s->levels[s->providers];
        }
    }
    pthread_mutex_unlock(&lock);
    return s ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
}
