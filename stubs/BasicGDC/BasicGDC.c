/*
 * STAND-IN, not the real driver: it replaces the native BasicGDC driver, the USB GDC adapter and
 * the sensor wired to it, none of which can be had here, so that the project's own code runs.
 * Built with gcc into libBasicGDC.so, which Mono loads for [DllImport("BasicGDC.dll")].
 *
 * As the driver does, it answers from its own thread: every event and every acyclic answer is
 * queued with the time it is due and handed to the callbacks by that thread, never while a call
 * from the program is still running.
 *
 * Settings, read at BGDC_DriverLoad from the environment:
 *   BGDC_ADAPTERS       adapters plugged in (default 1, 0 means none)
 *   BGDC_CG_NUMBER      the sensor's CG number, object 0x7F06 sub 0x1D (default CG0245A0B1)
 *   BGDC_SERIAL_NUMBER  the sensor's serial number, object 0x7F02 sub 0x21 (default S1234567)
 * For tests only, two calls act on the hardware as a person would: Stub_SwitchSensor and
 * Stub_PullUsbCable.
 */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* The values of Jaldeto.BasicGDC.GdcEventCode. */
enum
{
    GDC_OK = 0,
    GDC_ERROR_UNKNOWN_USB_ADDRESS = 11,
    GDC_ERROR_OUT_OF_RANGE = 17,
    GDC_ERROR_ADAPTER_NOT_READY = 21,
    GDC_SYSTEM_GDC_CONNECT = 30,
    GDC_SYSTEM_ADAPTER_FIRMWARE_LOADING = 32,
    GDC_SYSTEM_ADAPTER_FIRMWARE_READY = 33,
    GDC_SYSTEM_ADAPTER_LOGIN = 34,
    GDC_SYSTEM_ADAPTER_LOGOUT = 35,
    GDC_SYSTEM_USB_DISCONNECT = 36
};

enum { STANDARD_REQUEST = 0x05, BROADCAST = 0x07 };
enum { CYUSB = 2 };

#define LATENCY_MS 20    /* bus latency before an answer */
#define STORE_MS 300     /* delay announced when the sensor stores a defaults object */
#define RESTART_MS 500   /* from log-out to log-in when the sensor restarts */
#define MAX_JOBS 256
#define MAX_OBJECTS 1024
#define MAX_MONITOR 256

typedef struct { int gdcEventCode; } GdcEvent;
typedef struct { int type, objectNo, subNo, controlByte, dataCount; unsigned char data[128]; } AcyclicRequest;
typedef struct { int objectNo, subNo, controlByte, dataCount; unsigned char data[128]; int error, delay; } AcyclicResponse;
typedef struct { int objectNo, subNo, controlByte, dataCount; } GdcTelegram;
typedef struct { int hexPort, usbNo, type; } AdapterInfo;
typedef struct { int usbConnected, adapterLoggedIn, recordingStatus; } DriverStatus;

typedef void (*CallbackGdcEvent)(void *pt2Object, GdcEvent *gdcEvent);
typedef void (*CallbackMonitor)(void *pt2Object, int index, int telegramArraySize, GdcTelegram *telegramArray);
typedef void (*CallbackAcyclic)(void *pt2Object, int index, AcyclicResponse *response);

/* A job is an event to report (callback == NULL) or an answer to work out and report. */
typedef struct
{
    long due;
    int eventCode;
    AcyclicRequest request;
    AcyclicResponse answer;
    int final;           /* the answer is already worked out: a delayed final answer */
    CallbackAcyclic callback;
    void *pt2Object;
} Job;

typedef struct { int objectNo, subNo, dataCount, readOnly; unsigned char data[128]; } SensorObject;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;
static pthread_t worker;
static int running;

static CallbackGdcEvent eventCallback;
static void *eventObject;
static Job jobs[MAX_JOBS];
static int jobCount;

static int adapters;
static int selected, firmwareReady, loggedIn;
static int sensorOff;    /* the power switch is the hardware's, so a driver reload keeps it */
static int token[2], attempts;

static SensorObject objects[MAX_OBJECTS];
static int objectCount;

static int monitoring, monitorCount;
static CallbackMonitor monitorCallback;
static void *monitorObject;
static GdcTelegram recorded[MAX_MONITOR];
static int recordedCount;

static long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L;
}

/* Callers hold the lock. */
static Job *queue(long delayMs)
{
    if (jobCount == MAX_JOBS)
        return NULL;
    Job *job = &jobs[jobCount++];
    memset(job, 0, sizeof *job);
    job->due = now_ms() + delayMs;
    pthread_cond_signal(&wake);
    return job;
}

static void queue_event(int code, long delayMs)
{
    Job *job = queue(delayMs);
    if (job)
        job->eventCode = code;
}

static SensorObject *find_object(int objectNo, int subNo)
{
    for (int i = 0; i < objectCount; i++)
        if (objects[i].objectNo == objectNo && objects[i].subNo == subNo)
            return &objects[i];
    return NULL;
}

static void put_object(int objectNo, int subNo, const unsigned char *data, int count, int readOnly)
{
    SensorObject *o = find_object(objectNo, subNo);
    if (!o && objectCount < MAX_OBJECTS)
        o = &objects[objectCount++];
    if (!o)
        return;
    o->objectNo = objectNo;
    o->subNo = subNo;
    o->readOnly = readOnly;
    o->dataCount = count;
    memcpy(o->data, data, count);
}

static void put_setting(int objectNo, int subNo, const char *name, const char *fallback)
{
    const char *value = getenv(name);
    if (!value)
        value = fallback;
    int count = (int)strlen(value);
    if (count > 128)
        count = 128;
    put_object(objectNo, subNo, (const unsigned char *)value, count, 1);
}

/* Records a telegram that crossed the bus. Holds the lock. */
static void record(int objectNo, int subNo, int controlByte, int dataCount)
{
    if (!monitoring || recordedCount == MAX_MONITOR)
        return;
    GdcTelegram *t = &recorded[recordedCount++];
    t->objectNo = objectNo;
    t->subNo = subNo;
    t->controlByte = controlByte;
    t->dataCount = dataCount;
}

/* Takes the recorded telegrams once the count is reached; returns how many. Holds the lock. */
static int take_recorded(GdcTelegram *handOver)
{
    if (!monitoring || recordedCount == 0 || (recordedCount < monitorCount && recordedCount < MAX_MONITOR))
        return 0;
    int count = recordedCount;
    memcpy(handOver, recorded, count * sizeof *recorded);
    recordedCount = 0;
    return count;
}

/* A restart of the sensor: it logs out, then in again a moment later. */
static void restart(void)
{
    queue_event(GDC_SYSTEM_ADAPTER_LOGOUT, LATENCY_MS);
    queue_event(GDC_SYSTEM_ADAPTER_LOGIN, RESTART_MS);
}

/* Works out the sensor's answer; returns 0 when the sensor gives none. Holds the lock. */
static int answer(Job *job)
{
    AcyclicRequest *rq = &job->request;
    AcyclicResponse *rs = &job->answer;
    SensorObject *o = find_object(rq->objectNo, rq->subNo);

    if (rq->type == BROADCAST)
    {
        if (rq->objectNo == 1 && rq->controlByte == 3)
            restart();
        return 0;
    }
    rs->objectNo = rq->objectNo;
    rs->subNo = rq->subNo;
    rs->controlByte = rq->controlByte;
    if (rq->controlByte == 0xC0 && o)
    {
        rs->dataCount = o->dataCount;
        memcpy(rs->data, o->data, o->dataCount);
    }
    else if (rq->controlByte == 0xC1 && !(o && o->readOnly) && rq->dataCount >= 0 && rq->dataCount <= 128)
    {
        put_object(rq->objectNo, rq->subNo, rq->data, rq->dataCount, 0);
        int defaults = rq->objectNo == 15438 || rq->objectNo == 32767 || rq->objectNo == 32762;
        if (defaults && rq->subNo == 0x1D)
        {
            /* Storing takes a while: announce the delay now, answer for good once it passed. */
            Job *final = queue(STORE_MS);
            if (final)
            {
                *final = *job;
                final->due = now_ms() + STORE_MS;
                final->final = 1;
            }
            rs->delay = STORE_MS;
        }
    }
    else
    {
        /* Unknown object, read-only object or unknown service: an error control byte. */
        rs->controlByte = 0x80 | (o ? 0x06 : 0x05);
        rs->error = GDC_ERROR_OUT_OF_RANGE;
    }
    return 1;
}

/* Reports one due job outside the lock. */
static void run(Job job)
{
    GdcTelegram handOver[MAX_MONITOR];
    int handOverCount = 0, reply = 0;
    CallbackMonitor monitor;
    void *monitorObj;

    pthread_mutex_lock(&lock);
    if (!job.callback)
    {
        int code = job.eventCode;
        if (code == GDC_SYSTEM_ADAPTER_FIRMWARE_READY)
            firmwareReady = 1;
        if (code == GDC_SYSTEM_ADAPTER_LOGIN && (sensorOff || !firmwareReady || loggedIn))
            code = -1;
        if (code == GDC_SYSTEM_ADAPTER_LOGOUT && !loggedIn)
            code = -1;
        if (code == GDC_SYSTEM_ADAPTER_LOGIN || code == GDC_SYSTEM_ADAPTER_LOGOUT)
            loggedIn = code == GDC_SYSTEM_ADAPTER_LOGIN;
        CallbackGdcEvent callback = eventCallback;
        void *obj = eventObject;
        pthread_mutex_unlock(&lock);
        if (code >= 0 && callback)
        {
            GdcEvent event = { code };
            callback(obj, &event);
        }
        return;
    }
    if (!sensorOff && loggedIn)
    {
        if (!job.final)
            record(job.request.objectNo, job.request.subNo, job.request.controlByte, job.request.dataCount);
        reply = job.final || answer(&job);
        if (reply)
            record(job.answer.objectNo, job.answer.subNo, job.answer.controlByte, job.answer.dataCount);
        handOverCount = take_recorded(handOver);
    }
    monitor = monitorCallback;
    monitorObj = monitorObject;
    pthread_mutex_unlock(&lock);

    if (reply)
        job.callback(job.pt2Object, 0, &job.answer);
    if (handOverCount && monitor)
        monitor(monitorObj, 0, handOverCount, handOver);
}

static void *work(void *unused)
{
    (void)unused;
    pthread_mutex_lock(&lock);
    while (running)
    {
        int next = -1;
        for (int i = 0; i < jobCount; i++)
            if (next < 0 || jobs[i].due < jobs[next].due)
                next = i;
        if (next < 0)
        {
            pthread_cond_wait(&wake, &lock);
            continue;
        }
        long wait = jobs[next].due - now_ms();
        if (wait > 0)
        {
            struct timespec until;
            clock_gettime(CLOCK_REALTIME, &until);
            until.tv_sec += wait / 1000;
            until.tv_nsec += (wait % 1000) * 1000000L;
            if (until.tv_nsec >= 1000000000L)
            {
                until.tv_sec++;
                until.tv_nsec -= 1000000000L;
            }
            pthread_cond_timedwait(&wake, &lock, &until);
            continue;
        }
        Job job = jobs[next];
        jobs[next] = jobs[--jobCount];
        pthread_mutex_unlock(&lock);
        run(job);
        pthread_mutex_lock(&lock);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

static void write_text(char *buffer, const char *text)
{
    if (buffer)
        strcpy(buffer, text);
}

int BGDC_DriverUnload(void)
{
    pthread_mutex_lock(&lock);
    int wasRunning = running;
    running = 0;
    pthread_cond_broadcast(&wake);
    pthread_mutex_unlock(&lock);
    if (wasRunning && !pthread_equal(worker, pthread_self()))
        pthread_join(worker, NULL);

    pthread_mutex_lock(&lock);
    eventCallback = NULL;
    jobCount = 0;
    selected = firmwareReady = loggedIn = 0;
    objectCount = 0;
    monitoring = 0;
    monitorCallback = NULL;
    recordedCount = 0;
    pthread_mutex_unlock(&lock);
    return GDC_OK;
}

int BGDC_DriverLoad(int numberOfThreads, int logging, const char *logPath, CallbackGdcEvent callback,
                    void *pt2Object)
{
    (void)numberOfThreads;
    (void)logging;
    (void)logPath;
    BGDC_DriverUnload();

    pthread_mutex_lock(&lock);
    const char *count = getenv("BGDC_ADAPTERS");
    adapters = count ? atoi(count) : 1;
    put_setting(0x7F06, 0x1D, "BGDC_CG_NUMBER", "CG0245A0B1");
    put_setting(0x7F02, 0x21, "BGDC_SERIAL_NUMBER", "S1234567");
    eventCallback = callback;
    eventObject = pt2Object;
    running = 1;
    pthread_create(&worker, NULL, work, NULL);
    pthread_mutex_unlock(&lock);
    return GDC_OK;
}

int BGDC_BasicGDCVersion(char *version)
{
    write_text(version, "1.0.0");
    return GDC_OK;
}

int BGDC_AdapterFirmwareVersion(int threadIndex, char *version)
{
    (void)threadIndex;
    write_text(version, "2.0.0");
    return GDC_OK;
}

int BGDC_ScanUSB(void)
{
    pthread_mutex_lock(&lock);
    int count = adapters;
    pthread_mutex_unlock(&lock);
    return count;
}

int BGDC_ScanAdapter(int numberOfAdapters, AdapterInfo *info)
{
    pthread_mutex_lock(&lock);
    int known = adapters;
    pthread_mutex_unlock(&lock);
    if (numberOfAdapters > known)
        return GDC_ERROR_OUT_OF_RANGE;
    for (int i = 0; i < numberOfAdapters; i++)
    {
        info[i].hexPort = i;
        info[i].usbNo = i;
        info[i].type = CYUSB;
    }
    return GDC_OK;
}

int BGDC_SelectAdapter(int threadIndex, int addressType, int address, int lockingDisabled)
{
    (void)threadIndex;
    (void)addressType;
    (void)lockingDisabled;
    pthread_mutex_lock(&lock);
    int result = GDC_OK;
    if (address < 0 || address >= adapters)
        result = GDC_ERROR_UNKNOWN_USB_ADDRESS;
    else
    {
        selected = 1;
        queue_event(GDC_SYSTEM_ADAPTER_FIRMWARE_LOADING, LATENCY_MS);
        queue_event(GDC_SYSTEM_ADAPTER_FIRMWARE_READY, 5 * LATENCY_MS);
        queue_event(GDC_SYSTEM_GDC_CONNECT, 6 * LATENCY_MS);
        queue_event(GDC_SYSTEM_ADAPTER_LOGIN, 7 * LATENCY_MS);
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int BGDC_IsAdapterReadyForUse(int threadIndex)
{
    (void)threadIndex;
    pthread_mutex_lock(&lock);
    int ready = selected && firmwareReady;
    pthread_mutex_unlock(&lock);
    return ready;
}

int BGDC_IsAdapterLoggedIn(int threadIndex)
{
    (void)threadIndex;
    pthread_mutex_lock(&lock);
    int result = loggedIn;
    pthread_mutex_unlock(&lock);
    return result;
}

int BGDC_SetToken(int threadIndex, int tokenFrom, int tokenTo)
{
    (void)threadIndex;
    pthread_mutex_lock(&lock);
    token[0] = tokenFrom;
    token[1] = tokenTo;
    pthread_mutex_unlock(&lock);
    return GDC_OK;
}

int BGDC_SetAcyclicParameter(int acyclicAttempts)
{
    pthread_mutex_lock(&lock);
    attempts = acyclicAttempts;
    pthread_mutex_unlock(&lock);
    return GDC_OK;
}

int BGDC_SendAcyclicRequest(int threadIndex, AcyclicRequest *request, CallbackAcyclic callback, void *pt2Object)
{
    (void)threadIndex;
    pthread_mutex_lock(&lock);
    int result = GDC_ERROR_ADAPTER_NOT_READY;
    if (selected && firmwareReady)
    {
        Job *job = queue(LATENCY_MS);
        if (job)
        {
            job->request = *request;
            job->callback = callback;
            job->pt2Object = pt2Object;
            result = GDC_OK;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

int BGDC_SetMonitoringCallbackMode(int threadIndex, int mode, int telegramCount)
{
    (void)threadIndex;
    (void)mode;
    pthread_mutex_lock(&lock);
    monitorCount = telegramCount;
    pthread_mutex_unlock(&lock);
    return GDC_OK;
}

int BGDC_StartMonitoring(int threadIndex, void **monitorHandle, int logging, CallbackMonitor callback,
                         void *pt2Object)
{
    (void)threadIndex;
    (void)monitorHandle;
    (void)logging;
    pthread_mutex_lock(&lock);
    monitoring = 1;
    recordedCount = 0;
    monitorCallback = callback;
    monitorObject = pt2Object;
    pthread_mutex_unlock(&lock);
    return GDC_OK;
}

int BGDC_StopMonitoring(int threadIndex)
{
    (void)threadIndex;
    pthread_mutex_lock(&lock);
    monitoring = 0;
    recordedCount = 0;
    pthread_mutex_unlock(&lock);
    return GDC_OK;
}

int BGDC_RecordingStatus(int threadIndex)
{
    (void)threadIndex;
    pthread_mutex_lock(&lock);
    int status = monitoring ? 2 : 0;
    pthread_mutex_unlock(&lock);
    return status;
}

int BGDC_ForceColdstart(int threadIndex)
{
    (void)threadIndex;
    pthread_mutex_lock(&lock);
    restart();
    pthread_mutex_unlock(&lock);
    return GDC_OK;
}

int BGDC_DriverStatus(int threadIndex, DriverStatus *status)
{
    (void)threadIndex;
    pthread_mutex_lock(&lock);
    status->usbConnected = selected;
    status->adapterLoggedIn = loggedIn;
    status->recordingStatus = monitoring ? 2 : 0;
    pthread_mutex_unlock(&lock);
    return GDC_OK;
}

/* Test only: the sensor's power switch. Off, it logs out and leaves requests unanswered; on, it
   logs in again a moment later. */
void Stub_SwitchSensor(int on)
{
    pthread_mutex_lock(&lock);
    sensorOff = !on;
    if (on)
        queue_event(GDC_SYSTEM_ADAPTER_LOGIN, RESTART_MS);
    else
        queue_event(GDC_SYSTEM_ADAPTER_LOGOUT, LATENCY_MS);
    pthread_mutex_unlock(&lock);
}

/* Test only: the USB cable is pulled. The adapter is gone until the driver is loaded again. */
void Stub_PullUsbCable(void)
{
    pthread_mutex_lock(&lock);
    adapters = 0;
    selected = firmwareReady = loggedIn = 0;
    jobCount = 0;
    queue_event(GDC_SYSTEM_USB_DISCONNECT, 0);
    pthread_mutex_unlock(&lock);
}
