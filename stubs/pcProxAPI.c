/* A stand-in for the pcProx reader's native library (pcProxAPI.dll) and for the reader, with
 * only the functions that src/RFID.cs calls. The reader is the folder "pcProx" in the working
 * directory: "pcProx/card" holds the card on the reader as its bits, '0' and '1' in the order
 * they arrive (no file, or an empty one: no card), and "pcProx/config" the stored keyboard
 * flag, '1' when keyboard sends are halted. */
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>

static int connected;
static short halt_kb_sends;

unsigned short USBConnect(long long *deviceID) {
    struct stat folder;
    connected = stat("pcProx", &folder) == 0 && S_ISDIR(folder.st_mode);
    if (connected) {
        *deviceID = 1;
    }
    return connected;
}

unsigned short USBDisconnect(void) {
    connected = 0;
    return 1;
}

short GetActiveID32(unsigned char *buffer, short bufferMaxSize) {
    char bits[256];
    short count = 0;
    memset(buffer, 0, bufferMaxSize);
    FILE *card = connected ? fopen("pcProx/card", "r") : NULL;
    if (card == NULL) {
        return 0;
    }
    for (int c; (c = fgetc(card)) != EOF && count < (short)sizeof bits;) {
        if (c == '0' || c == '1') {
            bits[count++] = (char)c;
        }
    }
    fclose(card);
    /* The last bit to arrive is bit 0 of byte 0. */
    for (short i = 0; i < count && i / 8 < bufferMaxSize; i++) {
        if (bits[count - 1 - i] == '1') {
            buffer[i / 8] |= (unsigned char)(1 << (i % 8));
        }
    }
    return count;
}

unsigned short ReadCfg(void) {
    FILE *config = fopen("pcProx/config", "r");
    halt_kb_sends = 0;
    if (config != NULL) {
        halt_kb_sends = fgetc(config) == '1';
        fclose(config);
    }
    return 1;
}

unsigned short setCfgFlags_bHaltKBSnd(short dontUseKeyboard) {
    halt_kb_sends = dontUseKeyboard != 0;
    return 1;
}

unsigned short WriteCfg(void) {
    FILE *config = fopen("pcProx/config", "w");
    if (config == NULL) {
        return 0;
    }
    fputc(halt_kb_sends ? '1' : '0', config);
    return fclose(config) == 0;
}
