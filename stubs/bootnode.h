/*
 * Stand-in for the target board that PelveTor programs (not a real device): its Rev2 bootloader
 * node (address 0x1E) and application node (address 1), shared by the NI-XNET and NI-CAN driver
 * stand-ins (CAN) and by serialdev (legacy rev1, wireline and unframed Rev2 messages).
 */
#ifndef BOOTNODE_H
#define BOOTNODE_H

#include <pthread.h>
#include <stdint.h>

#define BOOT_ADDRESS 0x1E
#define APP_ADDRESS 0x01
#define BOARD_SERIAL 12345u

typedef void (*bootnode_send_fn)(void *ctx, uint32_t id, const uint8_t *data, uint8_t length);

typedef struct bootnode_reply {
    uint32_t id;
    uint8_t data[8];
    uint8_t length;
    uint64_t due_ns;
} bootnode_reply;

typedef struct bootnode {
    uint32_t boot_info[32];
    /* sparse byte memory: an open-addressing table of the addresses written */
    uint32_t *mem_address;
    uint8_t *mem_value, *mem_used;
    int mem_count, mem_size;
    /* upload since the last erase or decrypt command */
    int encrypted, chunks, bad;
    uint32_t upper_address;
    uint8_t chunk[256];
    int chunk_length;
    /* wireline upload: running CRC of the data bytes, and whether the final CRC matched */
    uint16_t wireline_crc;
    int wireline_match;
    /* the reply sent by a thread about 10 ms after the request */
    bootnode_send_fn send;
    void *ctx;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    bootnode_reply reply;
    int reply_waiting;
} bootnode;

bootnode *bootnode_new(bootnode_send_fn send, void *ctx);
void bootnode_can_frame(bootnode *b, uint32_t id, const uint8_t *data, uint8_t length);
void bootnode_serial_message(bootnode *b, const uint8_t *msg, int length);
void bootnode_erase(bootnode *b);
void bootnode_hex_record(bootnode *b, const uint8_t *record, int length);
uint32_t bootnode_sum(bootnode *b, uint32_t start, uint32_t length);
uint16_t bootnode_crc_nibble(const uint8_t *data, int length, uint16_t crc);
uint16_t bootnode_crc_ccitt(const uint8_t *data, int length);

#endif
