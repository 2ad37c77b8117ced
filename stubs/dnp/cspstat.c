/*
 * Stand-in for cspstat.dll, the DNP printer status library that LandaLor.DnpProbe calls.
 * No DNP printer or driver exists on this machine: this library answers the probe's getters from
 * a small state file named by the environment variable DNP_STUB_STATE, one attached printer a
 * line, written as key=value pairs separated by blanks:
 *
 *   type=4 port=1 status=65537 media=300 initial=400 offset=50 counterL=1200 counterA=30
 *   counterB=12 pqty=0 mediacode=CX serial=DS80-0001 firmware=1.05
 *
 * A key left out makes its getter fail as the real one does (-1); no variable or no file means
 * no printer is attached. Built by stubs/dnp/build.sh into an ELF shared object named cspstat.dll.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_PRINTERS 8
#define LINE_SIZE 1024

/* Copies the value of key on the given printer line into out; returns 0 when the key is absent. */
static int find_value(int portno, const char *key, char *out, size_t out_size)
{
    const char *path = getenv("DNP_STUB_STATE");
    if (path == NULL || portno < 0)
        return 0;
    FILE *f = fopen(path, "r");
    if (f == NULL)
        return 0;
    char line[LINE_SIZE];
    int row = 0, found = 0;
    size_t key_len = strlen(key);
    while (!found && fgets(line, sizeof line, f) != NULL) {
        if (strspn(line, " \t\r\n") == strlen(line) || line[0] == '#')
            continue;
        if (row++ != portno)
            continue;
        for (char *tok = strtok(line, " \t\r\n"); tok != NULL; tok = strtok(NULL, " \t\r\n")) {
            if (strncmp(tok, key, key_len) == 0 && tok[key_len] == '=') {
                snprintf(out, out_size, "%s", tok + key_len + 1);
                found = 1;
                break;
            }
        }
    }
    fclose(f);
    return found;
}

static int printer_count(void)
{
    char value[64];
    int n = 0;
    while (n < MAX_PRINTERS && find_value(n, "type", value, sizeof value))
        n++;
    return n;
}

static long get_number(int portno, const char *key)
{
    char value[64];
    return find_value(portno, key, value, sizeof value) ? strtol(value, NULL, 0) : -1;
}

/* Writes an ANSI string into the caller's 256-byte buffer; returns its length, or -1. */
static int get_string(int portno, const char *key, char *buffer)
{
    char value[256];
    if (buffer == NULL || !find_value(portno, key, value, sizeof value))
        return -1;
    snprintf(buffer, 256, "%s", value);
    return (int)strlen(buffer);
}

/* Fills one row of two bytes per printer (device type, port id) within arraysize bytes. */
int GetPrinterPortNum(unsigned char *array, int arraysize)
{
    int n = printer_count();
    if (n > arraysize / 2)
        n = arraysize / 2;
    for (int i = 0; i < n; i++) {
        array[2 * i] = (unsigned char)get_number(i, "type");
        array[2 * i + 1] = (unsigned char)get_number(i, "port");
    }
    return n;
}

unsigned int GetStatus(int portno) { return (unsigned int)get_number(portno, "status"); }
int GetMediaCounter(int portno) { return (int)get_number(portno, "media"); }
int GetInitialMediaCount(int portno) { return (int)get_number(portno, "initial"); }
int GetMediaCountOffset(int portno) { return (int)get_number(portno, "offset"); }
int GetCounterL(int portno) { return (int)get_number(portno, "counterL"); }
int GetCounterA(int portno) { return (int)get_number(portno, "counterA"); }
int GetCounterB(int portno) { return (int)get_number(portno, "counterB"); }
int GetPQTY(int portno) { return (int)get_number(portno, "pqty"); }
int GetMedia(int portno, char *media) { return get_string(portno, "mediacode", media); }
int GetSerialNo(int portno, char *ret) { return get_string(portno, "serial", ret); }
int GetFirmwVersion(int portno, char *ret) { return get_string(portno, "firmware", ret); }
