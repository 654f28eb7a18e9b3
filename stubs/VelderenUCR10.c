/*
 * A stand-in for the UCR10 reader and its driver VelderenUCR10.dll: no reader is plugged in on
 * these machines, so this simulates the reader and the tags on its antenna, as a field file
 * describes them, behind the entry points that the library calls, with the signatures of
 * src/Ucr10Native.cs. stubs/VelderenUCR10.targets builds it as VelderenUCR10.dll.so in the
 * program's output folder.
 *
 * The field file is UCR10_FIELD, else ucr10-field.txt in the current directory; the README
 * describes its lines. No file means no reader: OpenUSBPort fails and every other call answers
 * 0x30. Each call reads it again, and a text other than the one last loaded loads the reader and
 * its tags afresh; while it stays the same, what the calls changed stays in memory.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_TAGS 64
#define MAX_WORDS 128
#define EPC_BANK_WORDS 17 /* CRC, PC, then up to 15 words of EPC */
#define NO_REPLY 0x30
#define BAD_HANDLE 55
#define NO_TAG 0xFB
#define TAG_ERROR 0xFC
#define PARAMETER_ERROR 0xFF

typedef unsigned char u8;

typedef struct {
    u8 mem[4][MAX_WORDS * 2]; /* Reserved, EPC, TID, User, big-endian words */
    int words[4];
    u8 lock[5];               /* per LockArea: a LockAction, 0 when never locked */
    u8 flag[2];               /* inventoried flags of sessions 2 and 3: 0 A, 1 B */
    int rssi, dead;
} Tag;

static char loaded[65536];
static int present;
static u8 fw[2], serial[4], type, max_freq, min_freq, power, work_mode, rep_condition, filter_time;
static u8 cfg[256][256];
static int cfg_len[256];
static Tag tags[MAX_TAGS];
static int tag_count;
static u8 opened[1024];
static int next_handle = 1;

static int hex_bytes(const char *s, u8 *out, int max)
{
    int n = 0;
    for (; s[0] && s[1] && n < max; s += 2) {
        char two[3] = { s[0], s[1], 0 };
        out[n++] = (u8)strtol(two, NULL, 16);
    }
    return n;
}

static int epc_words(const Tag *t)
{
    int n = t->mem[1][2] >> 3;
    return n > EPC_BANK_WORDS - 2 ? EPC_BANK_WORDS - 2 : n;
}

/* The CRC-16 of PC and EPC that a tag keeps in word 0 of its EPC bank. */
static void update_crc(Tag *t)
{
    unsigned crc = 0xFFFF;
    for (int i = 2; i < 4 + epc_words(t) * 2; i++) {
        crc ^= (unsigned)t->mem[1][i] << 8;
        for (int b = 0; b < 8; b++) crc = crc & 0x8000 ? (crc << 1) ^ 0x1021 : crc << 1;
    }
    crc = ~crc & 0xFFFF;
    t->mem[1][0] = (u8)(crc >> 8);
    t->mem[1][1] = (u8)crc;
}

static void parse_reader(char *key, char *val)
{
    int major = 0, minor = 0;
    if (!strcmp(key, "firmware") && sscanf(val, "%d.%d", &major, &minor) >= 1) { fw[0] = (u8)major; fw[1] = (u8)minor; }
    else if (!strcmp(key, "serial")) hex_bytes(val, serial, 4);
    else if (!strcmp(key, "type")) type = (u8)strtol(val, NULL, 0);
    else if (!strcmp(key, "band")) {
        int band = (int)strtol(val, NULL, 0);
        max_freq = (u8)((band & 0x0C) << 4 | (max_freq & 0x3F));
        min_freq = (u8)((band & 3) << 6 | (min_freq & 0x3F));
    }
    else if (!strcmp(key, "min")) min_freq = (u8)((min_freq & 0xC0) | (strtol(val, NULL, 0) & 0x3F));
    else if (!strcmp(key, "max")) max_freq = (u8)((max_freq & 0xC0) | (strtol(val, NULL, 0) & 0x3F));
    else if (!strcmp(key, "power")) power = (u8)strtol(val, NULL, 0);
    else if (!strcmp(key, "mode")) work_mode = (u8)strtol(val, NULL, 0);
}

static void parse_tag(Tag *t, char *key, char *val)
{
    if (!strcmp(key, "epc")) {
        int words = hex_bytes(val, t->mem[1] + 4, (EPC_BANK_WORDS - 2) * 2) / 2;
        t->mem[1][2] = (u8)(words << 3);
    }
    else if (!strcmp(key, "rssi")) t->rssi = (int)strtol(val, NULL, 0);
    else if (!strcmp(key, "tid")) t->words[2] = hex_bytes(val, t->mem[2], MAX_WORDS * 2) / 2;
    else if (!strcmp(key, "user")) t->words[3] = hex_bytes(val, t->mem[3], MAX_WORDS * 2) / 2;
    else if (!strcmp(key, "kill")) hex_bytes(val, t->mem[0], 4);
    else if (!strcmp(key, "access")) hex_bytes(val, t->mem[0] + 4, 4);
}

static void load(char *text)
{
    char *line_end, *word_end;
    present = 0; tag_count = 0;
    memset(cfg_len, 0, sizeof cfg_len);
    rep_condition = filter_time = 0;
    for (char *line = strtok_r(text, "\n", &line_end); line; line = strtok_r(NULL, "\n", &line_end)) {
        char *hash = strchr(line, '#');
        if (hash) *hash = 0;
        char *word = strtok_r(line, " \t\r", &word_end);
        Tag *t = NULL;
        if (!word) continue;
        if (!strcmp(word, "reader")) {
            present = 1;
            fw[0] = 1; fw[1] = 0; memset(serial, 0, 4); type = 0x0F;
            max_freq = (4 & 0x0C) << 4 | 14; min_freq = 0; power = 26; work_mode = 0; /* EU: band 4, 0..14 */
        }
        else if (!strcmp(word, "tag") && tag_count < MAX_TAGS) {
            t = &tags[tag_count++];
            memset(t, 0, sizeof *t);
            t->words[0] = 4; t->words[1] = EPC_BANK_WORDS; t->rssi = 100;
            t->mem[1][2] = 6 << 3;
        }
        else continue;
        while ((word = strtok_r(NULL, " \t\r", &word_end))) {
            char *eq = strchr(word, '=');
            if (!eq) continue;
            *eq = 0;
            if (t) parse_tag(t, word, eq + 1); else parse_reader(word, eq + 1);
        }
        if (t) update_crc(t);
    }
}

/* Reads the field file: 0 when no reader is plugged in. */
static int refresh(void)
{
    static char text[sizeof loaded];
    const char *path = getenv("UCR10_FIELD");
    FILE *f = fopen(path && *path ? path : "ucr10-field.txt", "rb");
    if (!f) return 0;
    size_t n = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[n] = 0;
    if (strcmp(text, loaded) != 0) {
        strcpy(loaded, text);
        load(text);
    }
    return present;
}

/* The status every call after OpenUSBPort starts with. */
static int begin(int handle)
{
    if (!refresh()) return NO_REPLY;
    return handle > 0 && handle < (int)sizeof opened && opened[handle] ? 0 : BAD_HANDLE;
}

/* The live tag with this EPC, or with epcWords 0 the one on the air: the strongest. */
static Tag *find(const u8 *epc, int epcWords)
{
    Tag *best = NULL;
    for (int i = 0; i < tag_count; i++) {
        Tag *t = &tags[i];
        if (t->dead) continue;
        if (epcWords == 0) { if (!best || t->rssi > best->rssi) best = t; }
        else if (epc_words(t) == epcWords && !memcmp(t->mem[1] + 4, epc, epcWords * 2)) return t;
    }
    return best;
}

static int is_zero(const u8 *b) { return !b[0] && !b[1] && !b[2] && !b[3]; }

/* The LockArea a word of a bank lies in. */
static int area_of(int bank, int word) { return bank == 0 ? word / 2 : bank + 1; }

/* The status of reading or writing words [ptr, ptr + count) of a bank under this access password. */
static int check_access(Tag *t, int bank, int ptr, int count, const u8 *pwd, int writing, int *tagError)
{
    if (bank > 3) return PARAMETER_ERROR;
    if (ptr + count > t->words[bank]) { *tagError = 3; return TAG_ERROR; }
    int authorised = !memcmp(pwd, t->mem[0] + 4, 4);
    if (!is_zero(pwd) && !authorised) return 5;
    if (writing && bank == 2) { *tagError = 4; return TAG_ERROR; }
    for (int w = ptr; w < ptr + count; w++) {
        u8 state = t->lock[area_of(bank, w)];
        if ((writing && state == 3) || ((writing || bank == 0) && state >= 2 && !authorised)) { *tagError = 4; return TAG_ERROR; }
    }
    return 0;
}

static int write_words(Tag *t, int bank, int ptr, const u8 *data, int count, const u8 *pwd, int *tagError)
{
    int rc = check_access(t, bank, ptr, count, pwd, 1, tagError);
    if (rc) return rc;
    memcpy(t->mem[bank] + ptr * 2, data, count * 2);
    if (bank == 1) update_crc(t);
    return 0;
}

static int mask_matches(Tag *t, u8 maskMem, const u8 *maskAdr, u8 maskLen, const u8 *maskData)
{
    int start = maskAdr[0] << 8 | maskAdr[1];
    if (maskMem > 3 || start + maskLen > t->words[maskMem] * 16) return 0;
    for (int i = 0; i < maskLen; i++) {
        int bit = start + i;
        if (((t->mem[maskMem][bit / 8] >> (7 - bit % 8)) & 1) != ((maskData[i / 8] >> (7 - i % 8)) & 1)) return 0;
    }
    return 1;
}

int OpenUSBPort(int *handle)
{
    if (!refresh() || next_handle >= (int)sizeof opened) return NO_REPLY;
    opened[next_handle] = 1;
    *handle = next_handle++;
    return 0;
}

int CloseUSBPort(int handle)
{
    int rc = begin(handle);
    if (rc) return rc;
    opened[handle] = 0;
    return 0;
}

int GetReaderInformation(u8 *address, u8 *version, u8 *readerType, u8 *protocols, u8 *maxFreq, u8 *minFreq,
    u8 *powerDbm, u8 *scanTime, u8 *antenna, u8 *beepEnabled, u8 *outputRep, u8 *checkAntenna, int handle)
{
    int rc = begin(handle);
    if (rc) return rc;
    version[0] = fw[0]; version[1] = fw[1];
    *readerType = type; *protocols = 2; *maxFreq = max_freq; *minFreq = min_freq; *powerDbm = power;
    *scanTime = 10; *antenna = 1; *beepEnabled = 0; *outputRep = 0; *checkAntenna = 0;
    return 0;
}

int GetSeriaNo(u8 *address, u8 *serialOut, int handle)
{
    int rc = begin(handle);
    if (rc) return rc;
    memcpy(serialOut, serial, 4);
    return 0;
}

int SetRfPower(u8 *address, u8 powerDbm, int handle)
{
    int rc = begin(handle);
    if (!rc) power = powerDbm;
    return rc;
}

int SetRegion(u8 *address, u8 maxFreq, u8 minFreq, int handle)
{
    int rc = begin(handle);
    if (!rc) { max_freq = maxFreq; min_freq = minFreq; }
    return rc;
}

int SetWorkMode(u8 *address, u8 workMode, int handle)
{
    int rc = begin(handle);
    if (!rc) work_mode = workMode;
    return rc;
}

int GetSystemParameter(u8 *address, u8 *workMode, u8 *accuracy, u8 *repCondition, u8 *tagFilterTime,
    u8 *readPauseTime, u8 *tagProtocol, u8 *maskMem, u8 *maskAdr, u8 *maskLen, u8 *maskData, u8 *triggerTime,
    u8 *memAdr, u8 *memLen, int handle)
{
    int rc = begin(handle);
    if (rc) return rc;
    *workMode = work_mode; *accuracy = 0; *repCondition = rep_condition; *tagFilterTime = filter_time;
    *readPauseTime = 0; *tagProtocol = 0; *maskMem = 0; maskAdr[0] = maskAdr[1] = 0; *maskLen = 0;
    *triggerTime = 0; *memAdr = 0; *memLen = 0;
    return 0;
}

int SetActiveModeTagFilterTime(u8 *address, u8 repCondition, u8 tagFilterTime, int handle)
{
    int rc = begin(handle);
    if (!rc) { rep_condition = repCondition; filter_time = tagFilterTime; }
    return rc;
}

int SetResponsePamametersofAuto_runningMode(u8 *address, u8 repCondition, u8 tagFilterTime, int handle)
{
    return SetActiveModeTagFilterTime(address, repCondition, tagFilterTime, handle);
}

int Inventory_G2(u8 *address, u8 qValue, u8 session, u8 maskMem, u8 *maskAdr, u8 maskLen, u8 *maskData,
    u8 maskFlag, u8 tidAddr, u8 tidLen, u8 tidFlag, u8 target, u8 antenna, u8 scanTime, u8 fastFlag,
    u8 *epcList, u8 *antennaOut, int *totalLen, int *tagCount, int handle)
{
    int rc = begin(handle), len = 0, count = 0;
    if (rc) return rc;
    for (int i = 0; i < tag_count; i++) {
        Tag *t = &tags[i];
        if (t->dead || (maskFlag == 1 && !mask_matches(t, maskMem, maskAdr, maskLen, maskData))) continue;
        if (session >= 2) {
            if (t->flag[session & 1] != target) continue;
            t->flag[session & 1] ^= 1;
        }
        int n = epc_words(t) * 2;
        epcList[len] = (u8)n;
        memcpy(epcList + len + 1, t->mem[1] + 4, n);
        epcList[len + 1 + n] = (u8)t->rssi;
        len += n + 2;
        count++;
    }
    *antennaOut = antenna; *totalLen = len; *tagCount = count;
    return count > 0 ? 1 : NO_TAG;
}

int ReadData_G2(u8 *address, u8 *epc, u8 epcWords, u8 bank, u8 wordPtr, u8 wordCount, u8 *password,
    u8 maskMem, u8 *maskAdr, u8 maskLen, u8 *maskData, u8 *data, int *tagError, int handle)
{
    int rc = begin(handle);
    if (rc) return rc;
    Tag *t = find(epc, epcWords);
    if (!t) return NO_TAG;
    rc = check_access(t, bank, wordPtr, wordCount, password, 0, tagError);
    if (!rc) memcpy(data, t->mem[bank] + wordPtr * 2, wordCount * 2);
    return rc;
}

int WriteData_G2(u8 *address, u8 *epc, u8 writeWords, u8 epcWords, u8 bank, u8 wordPtr, u8 *data,
    u8 *password, u8 maskMem, u8 *maskAdr, u8 maskLen, u8 *maskData, int *tagError, int handle)
{
    int rc = begin(handle);
    if (rc) return rc;
    Tag *t = find(epc, epcWords);
    return t ? write_words(t, bank, wordPtr, data, writeWords, password, tagError) : NO_TAG;
}

int WriteEPC_G2(u8 *address, u8 *password, u8 *newEpc, u8 epcWords, int *tagError, int handle)
{
    int rc = begin(handle);
    if (rc) return rc;
    Tag *t = find(NULL, 0);
    if (!t) return NO_TAG;
    u8 words[EPC_BANK_WORDS * 2];
    if (epcWords > EPC_BANK_WORDS - 2) { *tagError = 3; return TAG_ERROR; }
    words[0] = (u8)((t->mem[1][2] & 0x07) | epcWords << 3);
    words[1] = t->mem[1][3];
    memcpy(words + 2, newEpc, epcWords * 2);
    return write_words(t, 1, 1, words, epcWords + 1, password, tagError);
}

int KillTag_G2(u8 *address, u8 *epc, u8 epcWords, u8 *killPassword, u8 maskMem, u8 *maskAdr, u8 maskLen,
    u8 *maskData, int *tagError, int handle)
{
    int rc = begin(handle);
    if (rc) return rc;
    Tag *t = find(epc, epcWords);
    if (!t) return NO_TAG;
    if (is_zero(t->mem[0])) return 10;
    if (memcmp(killPassword, t->mem[0], 4)) return 9;
    t->dead = 1;
    return 0;
}

int Lock_G2(u8 *address, u8 *epc, u8 epcWords, u8 area, u8 action, u8 *password, u8 maskMem, u8 *maskAdr,
    u8 maskLen, u8 *maskData, int *tagError, int handle)
{
    int rc = begin(handle);
    if (rc) return rc;
    Tag *t = find(epc, epcWords);
    if (!t) return NO_TAG;
    if (area > 4 || action > 3) return PARAMETER_ERROR;
    if (is_zero(t->mem[0] + 4)) return 12;
    if (memcmp(password, t->mem[0] + 4, 4)) return 5;
    if (t->lock[area] == 3) { *tagError = 4; return TAG_ERROR; }
    t->lock[area] = action;
    return 0;
}

int SetCfgParameter(u8 *address, u8 option, u8 cfgNo, u8 *cfgData, int len, int handle)
{
    int rc = begin(handle);
    if (rc) return rc;
    if (len < 0 || len > 256) return PARAMETER_ERROR;
    memcpy(cfg[cfgNo], cfgData, len);
    cfg_len[cfgNo] = len;
    return 0;
}

int GetCfgParameter(u8 *address, u8 cfgNo, u8 *cfgData, int *len, int handle)
{
    int rc = begin(handle);
    if (rc) return rc;
    memcpy(cfgData, cfg[cfgNo], cfg_len[cfgNo]);
    *len = cfg_len[cfgNo];
    return 0;
}
