/*
 * libnican.so: stand-in for the NI-CAN driver (nican.dll), not NI's code. It answers the calls
 * that PelveTor's NiUsbCan makes, for one simulated NI USB-847x card with one port, interface
 * CAN0, whose CAN bus holds its own simulated target board (bootnode.c).
 */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <time.h>

#include "bootnode.h"

typedef int32_t NCTYPE_STATUS;

#define CanErrFunctionTimeout ((NCTYPE_STATUS)0xBFF62001u)
#define CanErrBadParam ((NCTYPE_STATUS)0xBFF62004u)

#define NC_ATTR_BAUD_RATE 0x80000007u
#define NC_ATTR_READ_PENDING 0x80000011u
#define NC_ST_READ_AVAIL 0x1u
#define NC_ST_WRITE_SUCCESS 0x2u
#define OBJECT_HANDLE 1u
#define QUEUE_FRAMES 1024

#pragma pack(push, 1)
typedef struct { uint32_t id; uint8_t is_remote, length, data[8]; } can_frame;                 /* ncWrite: 14 bytes */
typedef struct { uint64_t timestamp; uint32_t id; uint8_t type, length, data[8]; } can_struct; /* ncRead: 22 bytes */
#pragma pack(pop)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;
static can_struct queue[QUEUE_FRAMES];
static int head, count, is_open;
static uint32_t baud_rate = 125000;
static bootnode *board;

/* A reply of the board reaches the open object's read queue. */
static void board_send(void *ctx, uint32_t id, const uint8_t *data, uint8_t length)
{
    (void)ctx;
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    pthread_mutex_lock(&lock);
    if (is_open && count < QUEUE_FRAMES) {
        can_struct *f = &queue[(head + count++) % QUEUE_FRAMES];
        memset(f, 0, sizeof(*f));
        f->timestamp = (uint64_t)ts.tv_sec * 10000000ull + (uint64_t)ts.tv_nsec / 100 + 116444736000000000ull;
        f->id = id;
        f->length = length;
        memcpy(f->data, data, length);
        pthread_cond_broadcast(&arrived);
    }
    pthread_mutex_unlock(&lock);
}

NCTYPE_STATUS ncGetHardwareInfo(uint32_t card, uint32_t port, uint32_t attr, uint32_t size, uint32_t *value)
{
    if (size < 4 || (attr != 0x80020002u && (card != 1 || port != 1)))
        return CanErrBadParam;
    switch (attr) {
    case 0x80020002u: *value = 1; return 0;            /* number of cards */
    case 0x80020003u: *value = 0x01A2B3C4u; return 0;  /* serial number */
    case 0x80020005u: *value = 2; return 0;            /* series: NI USB-847x */
    case 0x80020006u: *value = 1; return 0;            /* ports */
    case 0x80020008u: *value = 0; return 0;            /* interface number: CAN0 */
    case 0x80020009u: *value = 2; return 0;            /* version major */
    case 0x8002000Au: *value = 7; return 0;            /* version minor */
    case 0x8002000Bu: *value = 5; return 0;            /* version update */
    }
    return CanErrBadParam;
}

NCTYPE_STATUS ncConfig(const char *name, uint32_t attr_count, const uint32_t *attrs, const uint32_t *values)
{
    if (strcmp(name, "CAN0") != 0)
        return CanErrBadParam;
    for (uint32_t i = 0; i < attr_count; i++)
        if (attrs[i] == NC_ATTR_BAUD_RATE)
            baud_rate = values[i];
    return 0;
}

NCTYPE_STATUS ncOpenObject(const char *name, uint32_t *handle)
{
    if (strcmp(name, "CAN0") != 0)
        return CanErrBadParam;
    pthread_mutex_lock(&lock);
    if (!board)
        board = bootnode_new(board_send, NULL);
    is_open = 1;
    count = 0;
    pthread_mutex_unlock(&lock);
    *handle = OBJECT_HANDLE;
    return 0;
}

NCTYPE_STATUS ncCloseObject(uint32_t handle)
{
    if (handle != OBJECT_HANDLE)
        return CanErrBadParam;
    pthread_mutex_lock(&lock);
    is_open = 0;
    count = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Start, stop and reset: frames flow whenever the object is open. */
NCTYPE_STATUS ncAction(uint32_t handle, uint32_t opcode, uint32_t param)
{
    (void)opcode, (void)param;
    return handle == OBJECT_HANDLE ? 0 : CanErrBadParam;
}

/* The receive filter is accepted; every frame passes. */
NCTYPE_STATUS ncSetAttribute(uint32_t handle, uint32_t attr, uint32_t size, const uint32_t *value)
{
    (void)attr, (void)size, (void)value;
    return handle == OBJECT_HANDLE ? 0 : CanErrBadParam;
}

NCTYPE_STATUS ncGetAttribute(uint32_t handle, uint32_t attr, uint32_t size, uint32_t *value)
{
    if (handle != OBJECT_HANDLE || size < 4)
        return CanErrBadParam;
    pthread_mutex_lock(&lock);
    NCTYPE_STATUS status = 0;
    if (attr == NC_ATTR_READ_PENDING)
        *value = (uint32_t)count;
    else if (attr == NC_ATTR_BAUD_RATE)
        *value = baud_rate;
    else
        status = CanErrBadParam;
    pthread_mutex_unlock(&lock);
    return status;
}

NCTYPE_STATUS ncWrite(uint32_t handle, uint32_t size, const can_frame *frame)
{
    if (handle != OBJECT_HANDLE || size < sizeof(can_frame) || !is_open)
        return CanErrBadParam;
    bootnode_can_frame(board, frame->id, frame->data, frame->length > 8 ? 8 : frame->length);
    return 0;
}

/* Pops the oldest frame; with none queued the frame reads as zeros. */
NCTYPE_STATUS ncRead(uint32_t handle, uint32_t size, can_struct *frame)
{
    if (handle != OBJECT_HANDLE || size < sizeof(can_struct))
        return CanErrBadParam;
    pthread_mutex_lock(&lock);
    memset(frame, 0, sizeof(*frame));
    if (count > 0) {
        *frame = queue[head];
        head = (head + 1) % QUEUE_FRAMES;
        count--;
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

/* Read available waits up to timeout milliseconds for a frame; a write has always succeeded. */
NCTYPE_STATUS ncWaitForState(uint32_t handle, uint32_t state, uint32_t timeout, uint32_t *current)
{
    if (handle != OBJECT_HANDLE)
        return CanErrBadParam;
    if (state & NC_ST_WRITE_SUCCESS) {
        *current = NC_ST_WRITE_SUCCESS;
        return 0;
    }
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += timeout / 1000;
    until.tv_nsec += (long)(timeout % 1000) * 1000000L;
    until.tv_sec += until.tv_nsec / 1000000000L;
    until.tv_nsec %= 1000000000L;
    pthread_mutex_lock(&lock);
    while (count == 0 && pthread_cond_timedwait(&arrived, &lock, &until) == 0)
        ;
    NCTYPE_STATUS status = count > 0 ? 0 : CanErrFunctionTimeout;
    *current = count > 0 ? NC_ST_READ_AVAIL : 0;
    pthread_mutex_unlock(&lock);
    return status;
}
