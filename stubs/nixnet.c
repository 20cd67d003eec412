/*
 * libnixnet.so: stand-in for the NI-XNET driver (nixnet.dll), not NI's code. It answers the calls
 * that NiXnetDotNet makes, for two simulated devices: an "NI USB-8502" with interfaces CAN1 and CAN2
 * on one CAN bus, which also holds the simulated target board (bootnode.c), and an "NI USB-8476s"
 * with LIN1. Frame stream sessions carry raw 24-byte frames; signal single-point sessions encode
 * and decode signals of a database: ":memory:" (empty), a .dbc file or an .ldf file (subsets).
 */
#include <ctype.h>
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#include "bootnode.h"

typedef int32_t nxStatus_t;

#define ERR(code) ((nxStatus_t)(0xBFF63000u | (code)))
#define nxErrEventTimeout ERR(0x00A)
#define nxErrInvalidSessionHandle ERR(0x020)
#define nxErrInvalidSystemHandle ERR(0x021)
#define nxErrCannotOpenDatabaseFile ERR(0x081)
#define nxErrClusterNotFound ERR(0x082)
#define nxErrSignalNotFound ERR(0x084)
#define nxErrInvalidInterface ERR(0x08A)
#define nxErrInvalidPropertyValue ERR(0x0C0)

static const struct { nxStatus_t status; const char *text; } status_texts[] = {
    { nxErrEventTimeout, "The operation timed out." },
    { nxErrInvalidSessionHandle, "An invalid reference has been passed to a NI-XNET session function." },
    { nxErrInvalidSystemHandle, "An invalid reference has been passed to a NI-XNET system function." },
    { nxErrCannotOpenDatabaseFile, "The database specified could not be opened." },
    { nxErrClusterNotFound, "The cluster was not found in the database." },
    { nxErrSignalNotFound, "The signal was not found in the database." },
    { nxErrInvalidInterface, "The interface name given does not specify a valid and existing interface." },
    { nxErrInvalidPropertyValue, "A property value was out of range or incorrect." },
};

/* ---- hardware ---- */

enum { PROTOCOL_CAN = 0, PROTOCOL_LIN = 2 };

static const struct { const char *name; uint32_t product_number, serial; } devices[] = {
    { "NI USB-8502", 0x7820, 0x01B2C3D4 },
    { "NI USB-8476s", 0x76D4, 0x01B2C3D5 },
};

static const struct { const char *name; uint32_t number, port, protocol, device; } interfaces[] = {
    { "CAN1", 1, 1, PROTOCOL_CAN, 0 },
    { "CAN2", 2, 2, PROTOCOL_CAN, 0 },
    { "LIN1", 1, 1, PROTOCOL_LIN, 1 },
};
#define INTERFACE_COUNT 3

#define SYSTEM_HANDLE 0x00010001u
#define DEVICE_HANDLE(i) (0x00020001u + (uint32_t)(i))
#define INTERFACE_HANDLE(i) (0x00030001u + (uint32_t)(i))
#define SESSION_HANDLE(i) (0x00040001u + (uint32_t)(i))
#define DB_HANDLE(i) (0x10000000u + (uint32_t)(i))

/* ---- databases ---- */

enum { OBJ_DATABASE = 1, OBJ_CLUSTER, OBJ_ECU, OBJ_FRAME, OBJ_SIGNAL, OBJ_SCHEDULE };

typedef struct object {
    int type, parent;
    char name[256];
    char unit[32];
    char receivers[512];   /* signal: " ECU1 ECU2 " */
    uint32_t protocol;     /* cluster */
    uint32_t id, length;   /* frame */
    char transmitter[64];  /* frame */
    int frame;             /* signal */
    uint32_t start_bit, bits, byte_order, data_type;
    double factor, offset, minimum, maximum, default_value;
    int lin_master;        /* ECU */
    uint32_t lin_version;
    uint32_t priority, run_mode; /* schedule */
} object;

static object *objects;
static int object_count, object_size;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t arrived = PTHREAD_COND_INITIALIZER;

static int new_object(int type, int parent, const char *name)
{
    if (object_count == object_size) {
        object_size = object_size ? object_size * 2 : 256;
        objects = realloc(objects, sizeof(object) * (size_t)object_size);
    }
    object *o = &objects[object_count];
    memset(o, 0, sizeof(object));
    o->type = type;
    o->parent = parent;
    o->frame = -1;
    o->factor = 1;
    snprintf(o->name, sizeof(o->name), "%s", name);
    return object_count++;
}

static int find_child(int parent, int type, const char *name)
{
    for (int i = 0; i < object_count; i++)
        if (objects[i].parent == parent && objects[i].type == type && strcmp(objects[i].name, name) == 0)
            return i;
    return -1;
}

static int find_or_add_ecu(int cluster, const char *name)
{
    int ecu = find_child(cluster, OBJ_ECU, name);
    return ecu >= 0 ? ecu : new_object(OBJ_ECU, cluster, name);
}

static void add_receiver(object *signal, const char *ecu)
{
    size_t used = strlen(signal->receivers);
    if (used == 0)
        used = (size_t)snprintf(signal->receivers, sizeof(signal->receivers), " ");
    snprintf(signal->receivers + used, sizeof(signal->receivers) - used, "%s ", ecu);
}

static int receives(const object *signal, const char *ecu)
{
    char key[80];
    snprintf(key, sizeof(key), " %s ", ecu);
    return strstr(signal->receivers, key) != NULL;
}

static int parse_dbc(FILE *file, int cluster)
{
    char line[1024];
    int frame = -1;
    while (fgets(line, sizeof(line), file)) {
        char *p = line;
        while (isspace((unsigned char)*p))
            p++;
        char name[128], other[128];
        unsigned id, length, start, bits;
        if (strncmp(p, "BU_:", 4) == 0) {
            for (char *t = strtok(p + 4, " \t\r\n"); t; t = strtok(NULL, " \t\r\n"))
                find_or_add_ecu(cluster, t);
        } else if (sscanf(p, "BO_ %u %127[^:]: %u %127s", &id, name, &length, other) == 4) {
            frame = new_object(OBJ_FRAME, cluster, name);
            objects[frame].id = id & 0x1FFFFFFFu;
            objects[frame].length = length;
            snprintf(objects[frame].transmitter, sizeof(objects[frame].transmitter), "%s", other);
        } else if (frame >= 0 && strncmp(p, "SG_ ", 4) == 0) {
            char order, sign, *quote;
            double factor, offset, minimum, maximum;
            int used = 0;
            if (sscanf(p, "SG_ %127s : %u|%u@%c%c (%lf,%lf) [%lf|%lf] %n", name, &start, &bits, &order,
                       &sign, &factor, &offset, &minimum, &maximum, &used) < 9 || !used || p[used] != '"')
                return -1;
            int s = new_object(OBJ_SIGNAL, cluster, name);
            object *o = &objects[s];
            o->frame = frame;
            o->start_bit = start;
            o->bits = bits;
            o->byte_order = order == '0';
            o->data_type = sign == '-' ? 0 : 1;
            o->factor = factor;
            o->offset = offset;
            o->minimum = minimum;
            o->maximum = maximum;
            o->default_value = offset;
            quote = strchr(p + used + 1, '"');
            if (!quote)
                return -1;
            snprintf(o->unit, sizeof(o->unit), "%.*s", (int)(quote - (p + used + 1)), p + used + 1);
            for (char *t = strtok(quote + 1, " ,\t\r\n"); t; t = strtok(NULL, " ,\t\r\n"))
                if (strcmp(t, "Vector__XXX") != 0) {
                    find_or_add_ecu(cluster, t);
                    add_receiver(&objects[s], t);
                }
        } else {
            double value;
            int s = -1;
            if (sscanf(p, "SIG_VALTYPE_ %u %127s : %u", &id, name, &bits) == 3)
                s = find_child(cluster, OBJ_SIGNAL, name);
            if (s >= 0 && (bits == 1 || bits == 2))
                objects[s].data_type = 2;
            if (sscanf(p, "BA_ \"GenSigStartValue\" SG_ %u %127s %lf", &id, name, &value) == 3 &&
                (s = find_child(cluster, OBJ_SIGNAL, name)) >= 0)
                objects[s].default_value = value * objects[s].factor + objects[s].offset;
        }
    }
    return 0;
}

/* LDF: a tokenizer over the whole file, then the sections the wrapper reads. */
static char **tokens;
static int token_count, token_at;

static void tokenize(FILE *file)
{
    int c, size = 0;
    token_count = token_at = 0;
    while ((c = fgetc(file)) != EOF) {
        char word[256];
        int n = 0;
        if (isspace(c))
            continue;
        if (c == '/' && (c = fgetc(file)) == '/') {
            while ((c = fgetc(file)) != EOF && c != '\n')
                ;
            continue;
        }
        if (c == '"') {
            while ((c = fgetc(file)) != EOF && c != '"' && n < 255)
                word[n++] = (char)c;
        } else if (isalnum(c) || c == '_' || c == '.') {
            do
                word[n++] = (char)c;
            while ((c = fgetc(file)) != EOF && (isalnum(c) || c == '_' || c == '.') && n < 255);
            ungetc(c, file);
        } else
            word[n++] = (char)c;
        word[n] = 0;
        if (token_count == size)
            tokens = realloc(tokens, sizeof(char *) * (size_t)(size = size ? size * 2 : 1024));
        tokens[token_count++] = strdup(word);
    }
}

static const char *next_token(void) { return token_at < token_count ? tokens[token_at++] : ""; }
static const char *peek_token(void) { return token_at < token_count ? tokens[token_at] : ""; }
static int accept_token(const char *t) { return strcmp(peek_token(), t) == 0 ? (token_at++, 1) : 0; }

static void skip_block(void)
{
    int depth = 0;
    do {
        const char *t = next_token();
        if (!*t)
            return;
        depth += strcmp(t, "{") == 0;
        depth -= strcmp(t, "}") == 0;
    } while (depth > 0);
}

/* Skips to the token after the next ';' of this level. */
static void skip_statement(void)
{
    while (token_at < token_count && !accept_token(";") && strcmp(peek_token(), "}") != 0)
        if (strcmp(peek_token(), "{") == 0)
            skip_block();
        else
            token_at++;
}

static int parse_ldf(FILE *file, int cluster)
{
    uint32_t version = 0;
    char master[128] = "";
    tokenize(file);
    while (token_at < token_count) {
        const char *t = next_token();
        if (strcmp(t, "LIN_protocol_version") == 0 && accept_token("=")) {
            const char *v = next_token();
            version = strcmp(v, "1.2") == 0 ? 2 : strcmp(v, "1.3") == 0 ? 3 : strcmp(v, "2.0") == 0 ? 4 : 5;
        } else if (strcmp(t, "Nodes") == 0 && accept_token("{")) {
            while (token_at < token_count && !accept_token("}")) {
                const char *kind = next_token();
                accept_token(":");
                if (strcmp(kind, "Master") == 0) {
                    snprintf(master, sizeof(master), "%s", next_token());
                    find_or_add_ecu(cluster, master);
                    skip_statement();
                } else {
                    while (token_at < token_count && !accept_token(";")) {
                        find_or_add_ecu(cluster, next_token());
                        accept_token(",");
                    }
                }
            }
        } else if (strcmp(t, "Signals") == 0 && accept_token("{")) {
            while (token_at < token_count && !accept_token("}")) {
                int s = new_object(OBJ_SIGNAL, cluster, next_token());
                accept_token(":");
                objects[s].bits = (uint32_t)strtoul(next_token(), NULL, 0);
                accept_token(",");
                objects[s].default_value = strtod(next_token(), NULL);
                objects[s].data_type = 1;
                objects[s].maximum = ldexp(1, (int)objects[s].bits) - 1;
                accept_token(",");
                next_token(); /* publisher */
                while (token_at < token_count && !accept_token(";"))
                    if (!accept_token(","))
                        add_receiver(&objects[s], next_token());
            }
        } else if (strcmp(t, "Frames") == 0 && accept_token("{")) {
            while (token_at < token_count && !accept_token("}")) {
                int f = new_object(OBJ_FRAME, cluster, next_token());
                accept_token(":");
                objects[f].id = (uint32_t)strtoul(next_token(), NULL, 0);
                accept_token(",");
                snprintf(objects[f].transmitter, sizeof(objects[f].transmitter), "%s", next_token());
                accept_token(",");
                objects[f].length = (uint32_t)strtoul(next_token(), NULL, 0);
                if (!accept_token("{"))
                    return -1;
                while (token_at < token_count && !accept_token("}")) {
                    int s = find_child(cluster, OBJ_SIGNAL, next_token());
                    accept_token(",");
                    uint32_t offset = (uint32_t)strtoul(next_token(), NULL, 0);
                    accept_token(";");
                    if (s >= 0) {
                        objects[s].frame = f;
                        objects[s].start_bit = offset;
                    }
                }
            }
        } else if (strcmp(t, "Schedule_tables") == 0 && accept_token("{")) {
            while (token_at < token_count && !accept_token("}")) {
                new_object(OBJ_SCHEDULE, cluster, next_token());
                skip_block();
            }
        } else if (strcmp(t, "{") == 0) {
            token_at--;
            skip_block();
        }
    }
    for (int i = 0; i < object_count; i++)
        if (objects[i].parent == cluster && objects[i].type == OBJ_ECU) {
            objects[i].lin_master = strcmp(objects[i].name, master) == 0;
            objects[i].lin_version = version;
        }
    for (int i = 0; i < token_count; i++)
        free(tokens[i]);
    return 0;
}

/* Opens (or finds, when already open) a database; returns its object index or an error. */
static nxStatus_t open_database(const char *path, int *database)
{
    for (int i = 0; i < object_count; i++)
        if (objects[i].type == OBJ_DATABASE && strcmp(objects[i].name, path) == 0)
            return *database = i, 0;
    if (strcmp(path, ":memory:") == 0)
        return *database = new_object(OBJ_DATABASE, -1, path), 0;
    const char *dot = strrchr(path, '.');
    FILE *file = fopen(path, "r");
    if (!file || !dot || (strcasecmp(dot, ".dbc") != 0 && strcasecmp(dot, ".ldf") != 0)) {
        if (file)
            fclose(file);
        return nxErrCannotOpenDatabaseFile;
    }
    int first = object_count;
    int db = new_object(OBJ_DATABASE, -1, path);
    const char *base = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
    char name[256];
    snprintf(name, sizeof(name), "%.*s", (int)(strrchr(base, '.') - base), base);
    int cluster = new_object(OBJ_CLUSTER, db, name);
    int ldf = strcasecmp(dot, ".ldf") == 0;
    objects[cluster].protocol = ldf ? PROTOCOL_LIN : PROTOCOL_CAN;
    int result = ldf ? parse_ldf(file, cluster) : parse_dbc(file, cluster);
    fclose(file);
    if (result < 0) {
        object_count = first;
        return nxErrCannotOpenDatabaseFile;
    }
    *database = db;
    return 0;
}

/* ---- property answers ---- */

typedef struct answer {
    uint8_t bytes[8192];
    uint32_t size;
} answer;

static void answer_u32(answer *a, uint32_t v) { memcpy(a->bytes, &v, 4); a->size = 4; }
static void answer_f64(answer *a, double v) { memcpy(a->bytes, &v, 8); a->size = 8; }
static void answer_bool(answer *a, int v) { a->bytes[0] = (uint8_t)(v != 0); a->size = 1; }
static void answer_string(answer *a, const char *s)
{
    snprintf((char *)a->bytes, sizeof(a->bytes), "%s", s);
    a->size = (uint32_t)strlen((char *)a->bytes) + 1;
}
static void answer_ref(answer *a, uint32_t ref)
{
    if (a->size + 4 <= sizeof(a->bytes)) {
        memcpy(a->bytes + a->size, &ref, 4);
        a->size += 4;
    }
}

/* Children of parent of one type, in the order they were read. */
static void answer_children(answer *a, int parent, int type)
{
    a->size = 0;
    for (int i = 0; i < object_count; i++)
        if (objects[i].parent == parent && objects[i].type == type)
            answer_ref(a, DB_HANDLE(i));
}

static int frame_has_receiver(int frame, const char *ecu)
{
    for (int i = 0; i < object_count; i++)
        if (objects[i].type == OBJ_SIGNAL && objects[i].frame == frame && receives(&objects[i], ecu))
            return 1;
    return 0;
}

static nxStatus_t database_property(uint32_t ref, uint32_t id, answer *a)
{
    int i = (int)(ref - DB_HANDLE(0));
    if (ref < DB_HANDLE(0) || i >= object_count)
        return nxErrInvalidPropertyValue;
    object *o = &objects[i];
    switch (o->type * 0x10000000u + id) {
    case OBJ_DATABASE * 0x10000000u + 0x06000002u: answer_children(a, i, OBJ_CLUSTER); return 0;
    case OBJ_CLUSTER * 0x10000000u + 0x03010005u: answer_string(a, o->name); return 0;
    case OBJ_CLUSTER * 0x10000000u + 0x00010006u: answer_u32(a, o->protocol); return 0;
    case OBJ_CLUSTER * 0x10000000u + 0x06010003u: answer_children(a, i, OBJ_ECU); return 0;
    case OBJ_CLUSTER * 0x10000000u + 0x06010004u: answer_children(a, i, OBJ_FRAME); return 0;
    case OBJ_CLUSTER * 0x10000000u + 0x06010007u: answer_children(a, i, OBJ_SIGNAL); return 0;
    case OBJ_CLUSTER * 0x10000000u + 0x06010070u: answer_children(a, i, OBJ_SCHEDULE); return 0;
    case OBJ_ECU * 0x10000000u + 0x03050002u: answer_string(a, o->name); return 0;
    case OBJ_ECU * 0x10000000u + 0x02050020u: answer_bool(a, o->lin_master); return 0;
    case OBJ_ECU * 0x10000000u + 0x00050021u: answer_u32(a, o->lin_version); return 0;
    case OBJ_ECU * 0x10000000u + 0x06050003u:
    case OBJ_ECU * 0x10000000u + 0x06050004u:
        a->size = 0;
        for (int f = 0; f < object_count; f++)
            if (objects[f].parent == o->parent && objects[f].type == OBJ_FRAME &&
                (id == 0x06050004u ? strcmp(objects[f].transmitter, o->name) == 0 : frame_has_receiver(f, o->name)))
                answer_ref(a, DB_HANDLE(f));
        return 0;
    case OBJ_FRAME * 0x10000000u + 0x03020004u: answer_string(a, o->name); return 0;
    case OBJ_FRAME * 0x10000000u + 0x00020003u: answer_u32(a, o->id); return 0;
    case OBJ_FRAME * 0x10000000u + 0x06020008u:
        a->size = 0;
        for (int s = 0; s < object_count; s++)
            if (objects[s].type == OBJ_SIGNAL && objects[s].frame == i)
                answer_ref(a, DB_HANDLE(s));
        return 0;
    case OBJ_SIGNAL * 0x10000000u + 0x03030008u: answer_string(a, o->name); return 0;
    case OBJ_SIGNAL * 0x10000000u + 0x03030010u: {
        char unique[600];
        snprintf(unique, sizeof(unique), "%s.%s", o->frame >= 0 ? objects[o->frame].name : "", o->name);
        answer_string(a, unique);
        return 0;
    }
    case OBJ_SIGNAL * 0x10000000u + 0x00030001u: answer_u32(a, o->byte_order); return 0;
    case OBJ_SIGNAL * 0x10000000u + 0x00030003u: answer_u32(a, o->data_type); return 0;
    case OBJ_SIGNAL * 0x10000000u + 0x01030004u: answer_f64(a, o->default_value); return 0;
    case OBJ_SIGNAL * 0x10000000u + 0x01030006u: answer_f64(a, o->maximum); return 0;
    case OBJ_SIGNAL * 0x10000000u + 0x01030007u: answer_f64(a, o->minimum); return 0;
    case OBJ_SIGNAL * 0x10000000u + 0x00030015u: answer_u32(a, o->start_bit); return 0;
    case OBJ_SIGNAL * 0x10000000u + 0x00030012u: answer_u32(a, o->bits); return 0;
    case OBJ_SIGNAL * 0x10000000u + 0x01030013u: answer_f64(a, o->factor); return 0;
    case OBJ_SIGNAL * 0x10000000u + 0x01030014u: answer_f64(a, o->offset); return 0;
    case OBJ_SIGNAL * 0x10000000u + 0x03030016u: answer_string(a, o->unit); return 0;
    case OBJ_SCHEDULE * 0x10000000u + 0x03060002u: answer_string(a, o->name); return 0;
    case OBJ_SCHEDULE * 0x10000000u + 0x00060003u: answer_u32(a, o->priority); return 0;
    case OBJ_SCHEDULE * 0x10000000u + 0x00060004u: answer_u32(a, o->run_mode); return 0;
    }
    return nxErrInvalidPropertyValue;
}

/* ---- sessions and the buses ---- */

enum { MODE_SIGNAL_IN = 0, MODE_SIGNAL_OUT = 3, MODE_FRAME_IN_STREAM = 6, MODE_FRAME_OUT_STREAM = 9 };
#define FRAME_SIZE 24
#define QUEUE_FRAMES 4096
#define MAX_SESSIONS 64
#define MAX_ITEMS 64

typedef struct session {
    int used, interface, started, cluster;
    uint32_t mode, baud_rate, lin_sleep;
    int lin_master;
    int items[MAX_ITEMS], item_count;
    char list[2048];
    uint8_t (*queue)[FRAME_SIZE];
    int head, count;
} session;

static session sessions[MAX_SESSIONS];

/* Latest frame of each identifier seen by each interface, for signal input. */
typedef struct latest {
    uint32_t id;
    uint8_t data[8];
    uint64_t timestamp;
} latest;
static latest latest_frames[INTERFACE_COUNT][256];
static int latest_count[INTERFACE_COUNT];
static bootnode *board;

/* 100 ns units since 1601-01-01 UTC. */
static uint64_t timestamp_now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return (uint64_t)ts.tv_sec * 10000000ull + (uint64_t)ts.tv_nsec / 100 + 116444736000000000ull;
}

/* A frame seen on the bus of from_interface (or from the board, -1) reaches every other
 * interface of that bus. Called with the lock held. */
static void deliver(int from_interface, uint32_t protocol, const uint8_t *frame)
{
    uint8_t stamped[FRAME_SIZE];
    memcpy(stamped, frame, FRAME_SIZE);
    uint64_t now = timestamp_now();
    memcpy(stamped, &now, 8);
    uint32_t id;
    memcpy(&id, stamped + 8, 4);
    for (int i = 0; i < INTERFACE_COUNT; i++) {
        if (i == from_interface || interfaces[i].protocol != protocol)
            continue;
        int l = 0;
        while (l < latest_count[i] && latest_frames[i][l].id != id)
            l++;
        if (l < 256) {
            latest_count[i] += l == latest_count[i];
            latest_frames[i][l].id = id;
            memcpy(latest_frames[i][l].data, stamped + 16, 8);
            latest_frames[i][l].timestamp = now;
        }
        for (int s = 0; s < MAX_SESSIONS; s++) {
            session *q = &sessions[s];
            if (q->used && q->started && q->interface == i && q->mode == MODE_FRAME_IN_STREAM && q->count < QUEUE_FRAMES) {
                memcpy(q->queue[(q->head + q->count) % QUEUE_FRAMES], stamped, FRAME_SIZE);
                q->count++;
            }
        }
    }
    pthread_cond_broadcast(&arrived);
}

static void board_send(void *ctx, uint32_t id, const uint8_t *data, uint8_t length)
{
    (void)ctx;
    uint8_t frame[FRAME_SIZE] = { 0 };
    memcpy(frame + 8, &id, 4);
    frame[15] = length;
    memcpy(frame + 16, data, length);
    pthread_mutex_lock(&lock);
    deliver(-1, PROTOCOL_CAN, frame);
    pthread_mutex_unlock(&lock);
}

/* Sends frames written on an interface; the board hears the CAN bus. Called without the lock. */
static void transmit(int interface, const uint8_t *frames, int count)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count; i++)
        deliver(interface, interfaces[interface].protocol, frames + FRAME_SIZE * i);
    if (!board)
        board = bootnode_new(board_send, NULL);
    pthread_mutex_unlock(&lock);
    if (interfaces[interface].protocol == PROTOCOL_CAN)
        for (int i = 0; i < count; i++) {
            const uint8_t *f = frames + FRAME_SIZE * i;
            uint32_t id;
            memcpy(&id, f + 8, 4);
            bootnode_can_frame(board, id, f + 16, f[15] > 8 ? 8 : f[15]);
        }
}

static session *find_session(uint32_t ref)
{
    uint32_t i = ref - SESSION_HANDLE(0);
    return i < MAX_SESSIONS && sessions[i].used ? &sessions[i] : NULL;
}

static int find_interface(const char *name)
{
    for (int i = 0; i < INTERFACE_COUNT; i++)
        if (strcmp(interfaces[i].name, name) == 0)
            return i;
    return -1;
}

/* A signal of the cluster by its name or its "Frame.Signal" name. */
static int find_signal(int cluster, const char *name)
{
    for (int i = 0; i < object_count; i++) {
        object *o = &objects[i];
        if (o->parent != cluster || o->type != OBJ_SIGNAL || o->frame < 0)
            continue;
        char unique[600];
        snprintf(unique, sizeof(unique), "%s.%s", objects[o->frame].name, o->name);
        if (strcmp(o->name, name) == 0 || strcmp(unique, name) == 0)
            return i;
    }
    return -1;
}

nxStatus_t nxCreateSession(const char *database, const char *cluster_name, const char *list,
                           const char *interface_name, uint32_t mode, uint32_t *session_ref)
{
    int interface = find_interface(interface_name);
    if (interface < 0)
        return nxErrInvalidInterface;
    if (mode != MODE_SIGNAL_IN && mode != MODE_SIGNAL_OUT && mode != MODE_FRAME_IN_STREAM && mode != MODE_FRAME_OUT_STREAM)
        return nxErrInvalidPropertyValue;
    pthread_mutex_lock(&lock);
    int db, cluster = -1;
    nxStatus_t status = open_database(database, &db);
    for (int i = 0; status == 0 && i < object_count; i++)
        if (objects[i].parent == db && objects[i].type == OBJ_CLUSTER && (!*cluster_name || strcmp(objects[i].name, cluster_name) == 0))
            cluster = i;
    if (status == 0 && cluster < 0 && (*cluster_name || mode == MODE_SIGNAL_IN || mode == MODE_SIGNAL_OUT))
        status = nxErrClusterNotFound;
    session s = { 0 };
    s.used = 1;
    s.interface = interface;
    s.mode = mode;
    s.cluster = cluster;
    s.baud_rate = interfaces[interface].protocol == PROTOCOL_LIN ? 19200 : 500000;
    snprintf(s.list, sizeof(s.list), "%s", list);
    char items[2048];
    snprintf(items, sizeof(items), "%s", list);
    for (char *save, *t = strtok_r(items, ",", &save); status == 0 && t; t = strtok_r(NULL, ",", &save)) {
        while (*t == ' ')
            t++;
        int signal = mode == MODE_SIGNAL_IN || mode == MODE_SIGNAL_OUT ? find_signal(cluster, t) : -1;
        if (signal < 0 || s.item_count == MAX_ITEMS)
            status = nxErrSignalNotFound;
        else
            s.items[s.item_count++] = signal;
    }
    int slot = 0;
    while (status == 0 && slot < MAX_SESSIONS && sessions[slot].used)
        slot++;
    if (status == 0 && slot == MAX_SESSIONS)
        status = nxErrInvalidSessionHandle;
    if (status == 0) {
        s.queue = mode == MODE_FRAME_IN_STREAM ? malloc(FRAME_SIZE * QUEUE_FRAMES) : NULL;
        sessions[slot] = s;
        *session_ref = SESSION_HANDLE(slot);
    }
    pthread_mutex_unlock(&lock);
    return status;
}

nxStatus_t nxStart(uint32_t ref, uint32_t scope)
{
    (void)scope;
    pthread_mutex_lock(&lock);
    session *s = find_session(ref);
    if (s)
        s->started = 1;
    pthread_mutex_unlock(&lock);
    return s ? 0 : nxErrInvalidSessionHandle;
}

nxStatus_t nxStop(uint32_t ref, uint32_t scope)
{
    (void)scope;
    pthread_mutex_lock(&lock);
    session *s = find_session(ref);
    if (s)
        s->started = 0;
    pthread_mutex_unlock(&lock);
    return s ? 0 : nxErrInvalidSessionHandle;
}

nxStatus_t nxClear(uint32_t ref)
{
    pthread_mutex_lock(&lock);
    session *s = find_session(ref);
    if (s) {
        free(s->queue);
        memset(s, 0, sizeof(session));
    }
    pthread_mutex_unlock(&lock);
    return s ? 0 : nxErrInvalidSessionHandle;
}

nxStatus_t nxFlush(uint32_t ref)
{
    pthread_mutex_lock(&lock);
    session *s = find_session(ref);
    if (s)
        s->count = 0;
    pthread_mutex_unlock(&lock);
    return s ? 0 : nxErrInvalidSessionHandle;
}

/* Frames leave at once, so every condition is already met. */
nxStatus_t nxWait(uint32_t ref, uint32_t condition, uint32_t param_in, double timeout, uint32_t *param_out)
{
    (void)condition, (void)param_in, (void)timeout;
    if (param_out)
        *param_out = 0;
    return find_session(ref) ? 0 : nxErrInvalidSessionHandle;
}

nxStatus_t nxWriteFrame(uint32_t ref, const uint8_t *buffer, uint32_t size, double timeout)
{
    (void)timeout;
    pthread_mutex_lock(&lock);
    session *s = find_session(ref);
    int interface = s ? s->interface : -1;
    if (s)
        s->started = 1;
    pthread_mutex_unlock(&lock);
    if (!s)
        return nxErrInvalidSessionHandle;
    transmit(interface, buffer, (int)(size / FRAME_SIZE));
    return 0;
}

/* Returns once a frame is queued (as many as fit) or the timeout (seconds, negative: none)
 * passes. */
nxStatus_t nxReadFrame(uint32_t ref, uint8_t *buffer, uint32_t size, double timeout, uint32_t *returned)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    double end = (double)until.tv_sec + until.tv_nsec / 1e9 + (timeout > 0 ? timeout : 0);
    until.tv_sec = (time_t)end;
    until.tv_nsec = (long)((end - (double)until.tv_sec) * 1e9);
    *returned = 0;
    pthread_mutex_lock(&lock);
    session *s = find_session(ref);
    if (s)
        s->started = 1;
    while (s && s->used && s->count == 0 && timeout != 0)
        if (timeout < 0)
            pthread_cond_wait(&arrived, &lock);
        else if (pthread_cond_timedwait(&arrived, &lock, &until) != 0)
            break;
    nxStatus_t status = !s || !s->used ? nxErrInvalidSessionHandle : s->count == 0 ? nxErrEventTimeout : 0;
    while (status == 0 && s->count > 0 && *returned + FRAME_SIZE <= size) {
        memcpy(buffer + *returned, s->queue[s->head], FRAME_SIZE);
        s->head = (s->head + 1) % QUEUE_FRAMES;
        s->count--;
        *returned += FRAME_SIZE;
    }
    pthread_mutex_unlock(&lock);
    return status;
}

/* ---- signal encoding ---- */

/* Bit positions of a signal, least significant bit first. Little-endian signals run up from the
 * start bit; big-endian (Motorola) ones have their most significant bit at the start bit. */
static void signal_bits(const object *o, int *positions)
{
    if (o->byte_order == 0) {
        for (uint32_t i = 0; i < o->bits; i++)
            positions[i] = (int)(o->start_bit + i);
        return;
    }
    int p = (int)o->start_bit;
    for (int i = (int)o->bits - 1; i >= 0; i--) {
        positions[i] = p;
        p = p % 8 == 0 ? p + 15 : p - 1;
    }
}

static void encode(const object *o, double value, uint8_t *data)
{
    uint64_t raw;
    double scaled = (value - o->offset) / o->factor;
    if (o->data_type == 2 && o->bits == 32) {
        float f = (float)scaled;
        uint32_t r;
        memcpy(&r, &f, 4);
        raw = r;
    } else if (o->data_type == 2)
        memcpy(&raw, &scaled, 8);
    else
        raw = (uint64_t)(int64_t)llround(scaled);
    int positions[64];
    signal_bits(o, positions);
    for (uint32_t i = 0; i < o->bits && i < 64; i++) {
        int p = positions[i];
        if (p < 0 || p >= 64)
            continue;
        data[p / 8] = (uint8_t)((data[p / 8] & ~(1 << (p % 8))) | (((raw >> i) & 1) << (p % 8)));
    }
}

static double decode(const object *o, const uint8_t *data)
{
    uint64_t raw = 0;
    int positions[64];
    signal_bits(o, positions);
    for (uint32_t i = 0; i < o->bits && i < 64; i++) {
        int p = positions[i];
        if (p >= 0 && p < 64)
            raw |= (uint64_t)((data[p / 8] >> (p % 8)) & 1) << i;
    }
    double value;
    if (o->data_type == 2 && o->bits == 32) {
        float f;
        uint32_t r = (uint32_t)raw;
        memcpy(&f, &r, 4);
        value = f;
    } else if (o->data_type == 2)
        memcpy(&value, &raw, 8);
    else if (o->data_type == 0 && o->bits < 64 && (raw >> (o->bits - 1)) & 1)
        value = (double)(int64_t)(raw | (~0ull << o->bits));
    else
        value = (double)raw;
    return value * o->factor + o->offset;
}

/* Each frame of the listed signals is sent once, its other signals at their defaults. */
nxStatus_t nxWriteSignalSinglePoint(uint32_t ref, const double *values, uint32_t size)
{
    uint8_t frames[MAX_ITEMS][FRAME_SIZE];
    int frame_of[MAX_ITEMS], frame_count = 0;
    pthread_mutex_lock(&lock);
    session *s = find_session(ref);
    if (!s || s->mode != MODE_SIGNAL_OUT) {
        pthread_mutex_unlock(&lock);
        return s ? nxErrInvalidPropertyValue : nxErrInvalidSessionHandle;
    }
    s->started = 1;
    int interface = s->interface;
    for (int i = 0; i < s->item_count && (uint32_t)i < size / 8; i++) {
        int frame = objects[s->items[i]].frame, f = 0;
        while (f < frame_count && frame_of[f] != frame)
            f++;
        if (f == frame_count) {
            frame_of[frame_count++] = frame;
            memset(frames[f], 0, FRAME_SIZE);
            memcpy(frames[f] + 8, &objects[frame].id, 4);
            frames[f][12] = interfaces[interface].protocol == PROTOCOL_LIN ? 64 : 0;
            frames[f][15] = (uint8_t)(objects[frame].length > 8 ? 8 : objects[frame].length);
            for (int d = 0; d < object_count; d++)
                if (objects[d].type == OBJ_SIGNAL && objects[d].frame == frame)
                    encode(&objects[d], objects[d].default_value, frames[f] + 16);
        }
        encode(&objects[s->items[i]], values[i], frames[f] + 16);
    }
    pthread_mutex_unlock(&lock);
    transmit(interface, frames[0], frame_count);
    return 0;
}

/* The latest value of each listed signal on the session's interface, with its frame's
 * timestamp; a signal whose frame has not arrived reads its default and timestamp 0. */
nxStatus_t nxReadSignalSinglePoint(uint32_t ref, double *values, uint32_t values_size, uint64_t *timestamps,
                                   uint32_t timestamps_size)
{
    pthread_mutex_lock(&lock);
    session *s = find_session(ref);
    if (!s || s->mode != MODE_SIGNAL_IN) {
        pthread_mutex_unlock(&lock);
        return s ? nxErrInvalidPropertyValue : nxErrInvalidSessionHandle;
    }
    s->started = 1;
    for (int i = 0; i < s->item_count; i++) {
        const object *o = &objects[s->items[i]];
        double value = o->default_value;
        uint64_t timestamp = 0;
        for (int l = 0; l < latest_count[s->interface]; l++)
            if (latest_frames[s->interface][l].id == objects[o->frame].id) {
                value = decode(o, latest_frames[s->interface][l].data);
                timestamp = latest_frames[s->interface][l].timestamp;
            }
        if ((uint32_t)i < values_size / 8)
            values[i] = value;
        if ((uint32_t)i < timestamps_size / 8)
            timestamps[i] = timestamp;
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

/* ---- properties of the system, devices, interfaces and sessions ---- */

static nxStatus_t session_property(uint32_t ref, uint32_t id, answer *a)
{
    a->size = 0;
    if (ref == SYSTEM_HANDLE && id == 0x06110002u) {
        for (int i = 0; i < 2; i++)
            answer_ref(a, DEVICE_HANDLE(i));
        return 0;
    }
    if (ref == SYSTEM_HANDLE && id == 0x06110003u) {
        for (int i = 0; i < INTERFACE_COUNT; i++)
            answer_ref(a, INTERFACE_HANDLE(i));
        return 0;
    }
    uint32_t d = ref - DEVICE_HANDLE(0), n = ref - INTERFACE_HANDLE(0);
    if (d < 2) {
        switch (id) {
        case 0x03120003u: answer_string(a, devices[d].name); return 0;
        case 0x00120008u: answer_u32(a, devices[d].product_number); return 0;
        case 0x00120005u: answer_u32(a, devices[d].serial); return 0;
        case 0x06120002u:
            for (int i = 0; i < INTERFACE_COUNT; i++)
                if (interfaces[i].device == d)
                    answer_ref(a, INTERFACE_HANDLE(i));
            return 0;
        }
        return nxErrInvalidPropertyValue;
    }
    if (n < INTERFACE_COUNT) {
        switch (id) {
        case 0x03130002u: answer_string(a, interfaces[n].name); return 0;
        case 0x00130003u: answer_u32(a, interfaces[n].number); return 0;
        case 0x00130004u: answer_u32(a, interfaces[n].port); return 0;
        case 0x00130005u: answer_u32(a, interfaces[n].protocol); return 0;
        }
        return nxErrInvalidPropertyValue;
    }
    session *s = find_session(ref);
    if (!s)
        return nxErrInvalidSessionHandle;
    switch (id) {
    case 0x00100005u: answer_u32(a, (uint32_t)s->item_count); return 0;
    case 0x04100003u: answer_string(a, s->list); return 0;
    case 0x00100016u: answer_u32(a, s->baud_rate); return 0;
    case 0x02100072u: answer_bool(a, s->lin_master); return 0;
    case 0x04100075u: {
        char names[4096] = "";
        for (int i = 0; i < object_count; i++)
            if (objects[i].type == OBJ_SCHEDULE && objects[i].parent == s->cluster && s->cluster >= 0)
                snprintf(names + strlen(names), sizeof(names) - strlen(names), "%s%s", *names ? "," : "", objects[i].name);
        answer_string(a, names);
        return 0;
    }
    }
    return nxErrInvalidPropertyValue;
}

typedef nxStatus_t (*property_answer)(uint32_t ref, uint32_t id, answer *a);

/* A property read: its value, when value is given, or its size. */
static nxStatus_t read_property(property_answer answer_of, uint32_t ref, uint32_t id, uint32_t size, void *value,
                                uint32_t *size_out)
{
    static answer a;
    pthread_mutex_lock(&lock);
    nxStatus_t status = answer_of(ref, id, &a);
    if (status == 0 && value)
        memcpy(value, a.bytes, size < a.size ? size : a.size);
    if (size_out)
        *size_out = a.size;
    pthread_mutex_unlock(&lock);
    return status;
}

nxStatus_t nxGetProperty(uint32_t ref, uint32_t id, uint32_t size, void *value)
{
    return read_property(session_property, ref, id, size, value, NULL);
}

nxStatus_t nxGetPropertySize(uint32_t ref, uint32_t id, uint32_t *size)
{
    return read_property(session_property, ref, id, 0, NULL, size);
}

nxStatus_t nxSetProperty(uint32_t ref, uint32_t id, uint32_t size, const void *value)
{
    uint32_t v = 0;
    memcpy(&v, value, size < 4 ? size : 4);
    pthread_mutex_lock(&lock);
    session *s = find_session(ref);
    nxStatus_t status = s ? 0 : nxErrInvalidSessionHandle;
    if (s && id == 0x00100016u && v > 0)
        s->baud_rate = v;
    else if (s && id == 0x02100072u && size == 1)
        s->lin_master = (v & 0xFF) != 0;
    else if (s && id == 0x00100073u && v <= 3)
        s->lin_sleep = v;
    else if (s)
        status = nxErrInvalidPropertyValue;
    pthread_mutex_unlock(&lock);
    return status;
}

/* ---- system, databases, status ---- */

nxStatus_t nxSystemOpen(uint32_t *system_ref)
{
    *system_ref = SYSTEM_HANDLE;
    return 0;
}

nxStatus_t nxSystemClose(uint32_t system_ref)
{
    return system_ref == SYSTEM_HANDLE ? 0 : nxErrInvalidSystemHandle;
}

nxStatus_t nxdbOpenDatabase(const char *path, uint32_t *database_ref)
{
    int db;
    pthread_mutex_lock(&lock);
    nxStatus_t status = open_database(path, &db);
    pthread_mutex_unlock(&lock);
    if (status == 0)
        *database_ref = DB_HANDLE(db);
    return status;
}

nxStatus_t nxdbCloseDatabase(uint32_t database_ref, uint32_t close_all)
{
    (void)close_all;
    uint32_t i = database_ref - DB_HANDLE(0);
    return (int)i < object_count && objects[i].type == OBJ_DATABASE ? 0 : nxErrInvalidPropertyValue;
}

nxStatus_t nxdbGetProperty(uint32_t ref, uint32_t id, uint32_t size, void *value)
{
    return read_property(database_property, ref, id, size, value, NULL);
}

nxStatus_t nxdbGetPropertySize(uint32_t ref, uint32_t id, uint32_t *size)
{
    return read_property(database_property, ref, id, 0, NULL, size);
}

void nxStatusToString(nxStatus_t status, uint32_t size, char *description)
{
    const char *text = status == 0 ? "Success." : "Unknown status.";
    for (size_t i = 0; i < sizeof(status_texts) / sizeof(status_texts[0]); i++)
        if (status_texts[i].status == status)
            text = status_texts[i].text;
    if (size > 0)
        snprintf(description, size, "%s", text);
}
