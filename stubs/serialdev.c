/*
 * serialdev: stand-in for the serial target board (not a real device). "serialdev LINK" makes a
 * pseudo-terminal, links LINK to it, prints its path and serves until killed. By first byte:
 * 0x01 a legacy rev1 frame (SOM 01, escape 10, EOM 04, nibble-table CRC low byte first),
 * 0x02 a 7-byte wireline status message, 0x1E an unframed Rev2 message (no reply). Frames with a
 * wrong CRC get no answer. The board's memory and upload state are bootnode.c's.
 */
#define _GNU_SOURCE
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

#include "bootnode.h"

static int master;
static bootnode *board;
static uint32_t status_word;

static int read_byte(void)
{
    uint8_t c;
    return read(master, &c, 1) == 1 ? c : -1;
}

static void write_all(const uint8_t *data, int length)
{
    while (length > 0) {
        ssize_t n = write(master, data, (size_t)length);
        if (n <= 0)
            return;
        data += n;
        length -= (int)n;
    }
}

static void put_le(uint8_t *out, uint32_t value)
{
    for (int i = 0; i < 4; i++)
        out[i] = (uint8_t)(value >> (8 * i));
}

static uint32_t get_le(const uint8_t *in)
{
    return (uint32_t)in[0] | (uint32_t)in[1] << 8 | (uint32_t)in[2] << 16 | (uint32_t)in[3] << 24;
}

/* ---- legacy rev1 ---- */

static int escape(uint8_t *out, int at, uint8_t byte)
{
    if (byte == 0x01 || byte == 0x04 || byte == 0x10)
        out[at++] = 0x10;
    out[at++] = byte;
    return at;
}

static void legacy_reply(const uint8_t *body, int length)
{
    uint8_t frame[64];
    int at = 0;
    uint16_t crc = bootnode_crc_nibble(body, length, 0);
    frame[at++] = 0x01;
    for (int i = 0; i < length; i++)
        at = escape(frame, at, body[i]);
    at = escape(frame, at, (uint8_t)crc);
    at = escape(frame, at, (uint8_t)(crc >> 8));
    frame[at++] = 0x04;
    write_all(frame, at);
}

/* After the SOM: the bytes up to the unescaped EOM, unescaped. The checksum command 0x10 is
 * itself the escape byte, so it is told by the first raw byte. */
static void legacy_frame(void)
{
    uint8_t body[1024];
    int length = 0, escaped = 0, first = -1, c;
    while ((c = read_byte()) >= 0) {
        if (first < 0)
            first = c;
        if (escaped) {
            escaped = 0;
        } else if (c == 0x10) {
            escaped = 1;
            continue;
        } else if (c == 0x04) {
            break;
        } else if (c == 0x01) {
            length = 0;
            first = -1;
            continue;
        }
        if (length < (int)sizeof(body))
            body[length++] = (uint8_t)c;
    }
    if (c < 0 || length < 3 || bootnode_crc_nibble(body, length - 2, 0) != (body[length - 2] | body[length - 1] << 8))
        return;
    int command = first == 0x10 ? 0x10 : body[0];
    const uint8_t *args = first == 0x10 ? body : body + 1;
    int count = length - 2 - (first == 0x10 ? 0 : 1);
    uint8_t out[8] = { (uint8_t)command };
    switch (command) {
    case 0x06: /* erase before an encrypted upload */
        bootnode_erase(board);
        board->encrypted = 1;
        legacy_reply(out, 1);
        break;
    case 0x02: /* erase */
        bootnode_erase(board);
        legacy_reply(out, 1);
        break;
    case 0x03: /* program data: an encrypted chunk, or an Intel HEX record */
        if (!board->encrypted)
            bootnode_hex_record(board, args, count);
        board->chunks++;
        legacy_reply(out, 1);
        break;
    case 0x10: /* checksum: size 1 connect, 8 the encrypted upload, 4 the byte sum of an area */
        if (count >= 1 && args[0] == 0x04 && count >= 9) {
            put_le(out + 1, bootnode_sum(board, get_le(args + 1), get_le(args + 5)));
            legacy_reply(out, 5);
        } else {
            out[1] = count >= 1 && args[0] == 0x08 ? board->encrypted && board->chunks > 0 && !board->bad : 1;
            legacy_reply(out, 2);
        }
        break;
    case 0x05: /* jump to the application */
        legacy_reply(out, 1);
        break;
    }
}

/* ---- wireline status port ---- */

static void status_message(void)
{
    uint8_t msg[7] = { 0x02 };
    for (int i = 1; i < 7; i++) {
        int c = read_byte();
        if (c < 0)
            return;
        msg[i] = (uint8_t)c;
    }
    if (msg[6] != 0x03)
        return;
    uint32_t value = (uint32_t)msg[2] << 24 | (uint32_t)msg[3] << 16 | (uint32_t)msg[4] << 8 | msg[5];
    if (msg[1] == 0x89) {
        /* entering FW upload mode erases the upload area and starts a new upload CRC */
        if ((value & 0x8000) && !(status_word & 0x8000)) {
            board->wireline_crc = 0;
            board->wireline_match = 0;
        }
        status_word = (value & 0x8000) ? value | 0x4000 : value & ~0x4000u;
        status_word &= ~0x0800u;
    } else if (msg[1] != 0x09 && msg[1] != 0x12) {
        return;
    }
    uint32_t answer = msg[1] == 0x12 ? !(status_word & 0x1000) : status_word | (board->wireline_match ? 0x0800 : 0);
    uint8_t reply[7] = { 0x02, msg[1], (uint8_t)(answer >> 24), (uint8_t)(answer >> 16), (uint8_t)(answer >> 8), (uint8_t)answer, 0x03 };
    write_all(reply, 7);
}

/* ---- unframed Rev2 ---- */

static void rev2_message(void)
{
    uint8_t msg[256] = { BOOT_ADDRESS };
    for (int i = 1; i < 3; i++) {
        int c = read_byte();
        if (c < 0)
            return;
        msg[i] = (uint8_t)c;
    }
    for (int i = 3; i < msg[2]; i++) {
        int c = read_byte();
        if (c < 0)
            return;
        msg[i] = (uint8_t)c;
    }
    bootnode_serial_message(board, msg, msg[2]);
}

int main(int argc, char **argv)
{
    if (argc != 2) {
        fprintf(stderr, "usage: serialdev LINK\n");
        return 2;
    }
    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
        perror("serialdev: pseudo-terminal");
        return 1;
    }
    const char *path = ptsname(master);
    /* The terminal side stays open here too, in raw mode, so the board is there between clients. */
    int terminal = open(path, O_RDWR | O_NOCTTY);
    struct termios t;
    tcgetattr(terminal, &t);
    cfmakeraw(&t);
    tcsetattr(terminal, TCSANOW, &t);
    unlink(argv[1]);
    if (symlink(path, argv[1]) != 0) {
        perror("serialdev: link");
        return 1;
    }
    printf("%s\n", path);
    fflush(stdout);
    board = bootnode_new(NULL, NULL);
    for (;;) {
        int c = read_byte();
        if (c < 0)
            return 1;
        if (c == 0x01)
            legacy_frame();
        else if (c == 0x02)
            status_message();
        else if (c == BOOT_ADDRESS)
            rev2_message();
    }
}
