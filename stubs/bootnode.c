/*
 * Stand-in for the target board that PelveTor programs (not a real device). See bootnode.h.
 * CAN ids: a request is (dest << 5) | src, its reply (src << 5) | dest. Replies are sent by a
 * thread about 10 ms after the request. The board holds one reply at a time: a request that
 * arrives before the previous reply went out replaces it.
 */
#include "bootnode.h"

#include <stdlib.h>
#include <string.h>
#include <time.h>

enum {
    FW_UPDATE_MODE = 0x55, READ_BOOT_INFO = 0xD0, READ_SNO = 0xD2, WRITE_BOOT_INFO = 0xD3,
    PROGRAM_FLASH = 0xD4, DECRYPT_ENABLE = 0xD5, MODIFY_FLASH = 0xD6, READ_MEMORY_LOCATION = 0xD7,
    ERASE_FLASH = 0xD8, VERIFY_FLASH_ENCRYPT = 0xDA, DECRYPT_TRUNCATED = 0xDB,
    CAN_START_OF_DATA = 0xDC, CAN_DATA_FRAME = 0xDD, CAN_DATA_FRAME_NACK = 0xDE,
    EXIT_FW_UPDATE = 0xDF, APP_READ_INFO = 0x20, APP_REPLY = 0x02
};

#define REPLY_DELAY_NS 10000000ull

static uint64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000000000ull + (uint64_t)ts.tv_nsec;
}

/* ---- memory ---- */

static int mem_slot(bootnode *b, uint32_t address)
{
    int i = (int)((address * 2654435761u) % (uint32_t)b->mem_size);
    while (b->mem_used[i] && b->mem_address[i] != address)
        i = (i + 1) % b->mem_size;
    return i;
}

static void mem_set(bootnode *b, uint32_t address, uint8_t value)
{
    if (2 * (b->mem_count + 1) > b->mem_size) {
        bootnode old = *b;
        b->mem_size = old.mem_size ? old.mem_size * 2 : 1024;
        b->mem_address = calloc(b->mem_size, sizeof(uint32_t));
        b->mem_value = calloc(b->mem_size, 1);
        b->mem_used = calloc(b->mem_size, 1);
        b->mem_count = 0;
        for (int i = 0; i < old.mem_size; i++)
            if (old.mem_used[i])
                mem_set(b, old.mem_address[i], old.mem_value[i]);
        free(old.mem_address);
        free(old.mem_value);
        free(old.mem_used);
    }
    int i = mem_slot(b, address);
    if (!b->mem_used[i]) {
        b->mem_used[i] = 1;
        b->mem_address[i] = address;
        b->mem_count++;
    }
    b->mem_value[i] = value;
}

/* Erased flash reads 0xFF. */
static uint8_t mem_get(bootnode *b, uint32_t address)
{
    if (!b->mem_size)
        return 0xFF;
    int i = mem_slot(b, address);
    return b->mem_used[i] ? b->mem_value[i] : 0xFF;
}

void bootnode_erase(bootnode *b)
{
    free(b->mem_address);
    free(b->mem_value);
    free(b->mem_used);
    b->mem_address = NULL;
    b->mem_value = b->mem_used = NULL;
    b->mem_count = b->mem_size = 0;
    b->encrypted = b->chunks = b->bad = 0;
    b->upper_address = 0;
}

uint32_t bootnode_sum(bootnode *b, uint32_t start, uint32_t length)
{
    uint32_t sum = 0;
    for (uint32_t i = 0; i < length; i++)
        sum += mem_get(b, start + i);
    return sum;
}

/* ---- checksums ---- */

/* Nibble-table CRC of the legacy protocol and of the upload CRC (poly 0x1021, no reflection). */
uint16_t bootnode_crc_nibble(const uint8_t *data, int length, uint16_t crc)
{
    for (int i = 0; i < length; i++) {
        for (int half = 0; half < 2; half++) {
            int nibble = ((crc >> 12) ^ (half ? data[i] : data[i] >> 4)) & 0x0F;
            uint16_t entry = 0;
            for (int bit = 0; bit < 4; bit++)
                if (nibble & (1 << bit))
                    entry ^= (uint16_t)(0x1021 << bit);
            crc = (uint16_t)(entry ^ (crc << 4));
        }
    }
    return crc;
}

/* CRC-16/CCITT, initial 0xFFFF, as the Rev2 messages carry it (high byte first): over a whole
 * message including its CRC it gives 0. */
uint16_t bootnode_crc_ccitt(const uint8_t *data, int length)
{
    uint16_t crc = 0xFFFF;
    for (int i = 0; i < length; i++) {
        uint16_t x = (uint16_t)((crc >> 8) | (crc << 8));
        x ^= data[i];
        x ^= (uint16_t)((x & 0xFF) >> 4);
        x ^= (uint16_t)(x << 12);
        x ^= (uint16_t)((x & 0xFF) << 5);
        crc = x;
    }
    return crc;
}

/* ---- replies ---- */

static void *reply_thread(void *arg)
{
    bootnode *b = arg;
    pthread_mutex_lock(&b->lock);
    for (;;) {
        while (!b->reply_waiting)
            pthread_cond_wait(&b->wake, &b->lock);
        uint64_t now = now_ns();
        if (b->reply.due_ns > now) {
            uint64_t wait = b->reply.due_ns - now;
            struct timespec until;
            clock_gettime(CLOCK_REALTIME, &until);
            until.tv_nsec += (long)wait;
            until.tv_sec += until.tv_nsec / 1000000000L;
            until.tv_nsec %= 1000000000L;
            pthread_cond_timedwait(&b->wake, &b->lock, &until);
            continue;
        }
        bootnode_reply r = b->reply;
        b->reply_waiting = 0;
        pthread_mutex_unlock(&b->lock);
        b->send(b->ctx, r.id, r.data, r.length);
        pthread_mutex_lock(&b->lock);
    }
    return NULL;
}

bootnode *bootnode_new(bootnode_send_fn send, void *ctx)
{
    bootnode *b = calloc(1, sizeof(bootnode));
    b->send = send;
    b->ctx = ctx;
    b->boot_info[0] = 0x55AA55AAu;
    b->chunk_length = -1;
    pthread_mutex_init(&b->lock, NULL);
    pthread_cond_init(&b->wake, NULL);
    if (send) {
        pthread_t thread;
        pthread_create(&thread, NULL, reply_thread, b);
        pthread_detach(thread);
    }
    return b;
}

/* The board holds one reply at a time: a new request replaces a reply not yet sent. */
static void hold_reply(bootnode *b, const bootnode_reply *r)
{
    pthread_mutex_lock(&b->lock);
    b->reply_waiting = r != NULL;
    if (r)
        b->reply = *r;
    pthread_cond_signal(&b->wake);
    pthread_mutex_unlock(&b->lock);
}

static void reply(bootnode *b, uint32_t id, const uint8_t *data, uint8_t length)
{
    bootnode_reply r = { id, { 0 }, length, now_ns() + REPLY_DELAY_NS };
    memcpy(r.data, data, length);
    hold_reply(b, &r);
}

/* ---- uploads ---- */

/* An Intel HEX record (count, address, type, data, checksum): data records are stored, type 04
 * sets the upper address, type 0xFF carries start, length and byte sum to compare with memory. */
void bootnode_hex_record(bootnode *b, const uint8_t *record, int length)
{
    uint8_t total = 0;
    for (int i = 0; i < length; i++)
        total += record[i];
    if (length < 5 || record[0] + 5 != length || total != 0) {
        b->bad = 1;
        return;
    }
    uint32_t address = (uint32_t)record[1] << 8 | record[2];
    const uint8_t *data = record + 4;
    if (record[3] == 0x00) {
        for (int i = 0; i < record[0]; i++)
            mem_set(b, (b->upper_address | address) + (uint32_t)i, data[i]);
    } else if (record[3] == 0x04 && record[0] == 2) {
        b->upper_address = (uint32_t)data[0] << 24 | (uint32_t)data[1] << 16;
    } else if (record[3] == 0xFF && record[0] == 12) {
        uint32_t start = (uint32_t)data[0] << 24 | (uint32_t)data[1] << 16 | (uint32_t)data[2] << 8 | data[3];
        uint32_t count = (uint32_t)data[4] << 24 | (uint32_t)data[5] << 16 | (uint32_t)data[6] << 8 | data[7];
        uint32_t sum = (uint32_t)data[8] << 24 | (uint32_t)data[9] << 16 | (uint32_t)data[10] << 8 | data[11];
        if (bootnode_sum(b, start, count) != sum)
            b->bad = 1;
    }
}

static void put_le(uint8_t *out, uint32_t value, int bytes)
{
    for (int i = 0; i < bytes; i++)
        out[i] = (uint8_t)(value >> (8 * i));
}

static uint32_t get_le(const uint8_t *in, int bytes)
{
    uint32_t value = 0;
    for (int i = 0; i < bytes; i++)
        value |= (uint32_t)in[i] << (8 * i);
    return value;
}

static void start_upload(bootnode *b, int encrypted)
{
    b->encrypted = encrypted;
    b->chunks = b->bad = 0;
    b->chunk_length = -1;
}

/* ---- CAN ---- */

static void bootloader_command(bootnode *b, uint32_t reply_id, const uint8_t *d, uint8_t length)
{
    uint8_t out[8] = { d[0] };
    switch (d[0]) {
    case FW_UPDATE_MODE:
        if (length >= 5 && get_le(d + 1, 4) != BOARD_SERIAL)
            return;
        out[1] = 0;           /* revision */
        put_le(out + 2, 3, 2); /* minor */
        out[4] = 2;           /* major */
        reply(b, reply_id, out, 5);
        return;
    case READ_SNO:
        put_le(out + 1, BOARD_SERIAL, 4);
        reply(b, reply_id, out, 5);
        return;
    case READ_BOOT_INFO:
        if (length < 2 || d[1] > 31)
            return;
        put_le(out + 1, b->boot_info[d[1]], 4);
        reply(b, reply_id, out, 5);
        return;
    case WRITE_BOOT_INFO:
        if (length < 6 || d[1] > 31)
            return;
        b->boot_info[d[1]] = get_le(d + 2, 4);
        reply(b, reply_id, out, 1);
        return;
    case MODIFY_FLASH:
        if (length < 6)
            return;
        for (int i = 0; i < length - 4; i++)
            mem_set(b, get_le(d + 1, 3) + (uint32_t)i, d[4 + i]);
        reply(b, reply_id, out, 1);
        return;
    case READ_MEMORY_LOCATION: {
        if (length < 4)
            return;
        uint32_t address = get_le(d + 1, 3);
        memcpy(out + 1, d + 1, 3);
        for (int i = 0; i < 4; i++)
            out[4 + i] = mem_get(b, address + (uint32_t)i);
        reply(b, reply_id, out, 8);
        return;
    }
    case ERASE_FLASH:
        bootnode_erase(b);
        reply(b, reply_id, out, 1);
        return;
    case DECRYPT_ENABLE:
    case DECRYPT_TRUNCATED:
        start_upload(b, 1);
        reply(b, reply_id, out, 1);
        return;
    case CAN_START_OF_DATA:
        b->chunk_length = 0;
        return;
    case CAN_DATA_FRAME:
        if (b->chunk_length >= 0 && b->chunk_length + length - 1 <= (int)sizeof(b->chunk)) {
            memcpy(b->chunk + b->chunk_length, d + 1, (size_t)(length - 1));
            b->chunk_length += length - 1;
        }
        return;
    case PROGRAM_FLASH: {
        uint32_t sum = 0;
        for (int i = 0; i < b->chunk_length; i++)
            sum += b->chunk[i];
        if (b->chunk_length <= 0 || length < 3 || (sum & 0xFFFF) != get_le(d + 1, 2)) {
            b->bad = 1;
            out[0] = CAN_DATA_FRAME_NACK;
            reply(b, reply_id, out, 1);
        } else {
            if (!b->encrypted)
                bootnode_hex_record(b, b->chunk, b->chunk_length);
            b->chunks++;
            reply(b, reply_id, out, 1);
        }
        b->chunk_length = -1;
        return;
    }
    case VERIFY_FLASH_ENCRYPT:
        out[1] = b->chunks > 0 && !b->bad;
        reply(b, reply_id, out, 2);
        return;
    default: /* EXIT_FW_UPDATE and anything unknown: no reply */
        return;
    }
}

void bootnode_can_frame(bootnode *b, uint32_t id, const uint8_t *data, uint8_t length)
{
    uint32_t dest = (id >> 5) & 0x1F, src = id & 0x1F;
    uint32_t reply_id = src << 5 | dest;
    if (length == 0 || (dest != BOOT_ADDRESS && dest != APP_ADDRESS))
        return;
    hold_reply(b, NULL);
    if (dest == BOOT_ADDRESS) {
        bootloader_command(b, reply_id, data, length);
    } else if (data[0] == APP_READ_INFO && length >= 2) {
        uint32_t value;
        if (data[1] == 0xE0)
            value = BOARD_SERIAL;
        else if (data[1] == 0xE4)
            value = 0x04D20C1Au; /* hardware info */
        else if (data[1] == 0xE6)
            value = 0x00020005u; /* firmware info */
        else
            return;
        uint8_t out[8] = { APP_REPLY, data[1] };
        put_le(out + 2, value, 4);
        reply(b, reply_id, out, 6);
    }
}

/* ---- serial (wireline) ---- */

/* An unframed Rev2 message on the wireline link: PROGRAM_FLASH chunks add their data to the
 * running upload CRC; the final message carries that CRC (high byte first) under the legacy
 * nibble CRC, low byte first. No replies. */
void bootnode_serial_message(bootnode *b, const uint8_t *msg, int length)
{
    if (length < 6 || msg[2] != length)
        return;
    if (bootnode_crc_ccitt(msg, length) == 0) {
        if (msg[3] == PROGRAM_FLASH)
            b->wireline_crc = bootnode_crc_nibble(msg + 4, length - 6, b->wireline_crc);
        return;
    }
    uint16_t crc = bootnode_crc_nibble(msg, length - 2, 0);
    if (length == 8 && msg[3] == PROGRAM_FLASH && crc == (msg[6] | msg[7] << 8))
        b->wireline_match = b->wireline_crc == (uint16_t)(msg[4] << 8 | msg[5]);
}
