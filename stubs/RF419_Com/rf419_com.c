/*
 * Stand-in for the native RF419_Com library of the EvdaRio Engage base stations, which no
 * package registry serves. It exports only the functions that Devices/RF419Proxy.cs calls, with
 * their declared signatures. A base is there only when one is named: the environment variable
 * RF419_BASES lists the serials of the bases, comma-separated (none when unset). Connect succeeds
 * for a listed serial; every other call succeeds on a connected port and fails on another.
 * Native code cannot post window messages into a Mono window, so no keypad data arrives here.
 */
#include <stdlib.h>
#include <string.h>

#define PORTS 256

static int connected[PORTS];
static char bases[1024];

static int listed(const char *serial)
{
    const char *env = getenv("RF419_BASES");
    size_t len = strlen(serial);
    if (env == NULL || len == 0)
        return 0;
    for (const char *p = env; (p = strstr(p, serial)) != NULL; p += len)
        if ((p == env || p[-1] == ',') && (p[len] == ',' || p[len] == '\0'))
            return 1;
    return 0;
}

static int on(unsigned char port)
{
    return connected[port] ? 1 : 0;
}

int Set_Hnd_MsgNo(void *app, void *wnd, int msgNo) { return 1; }

int CloseHnd(void) { return 1; }

int GetAvailableBases(char **cableSn, int *strLen)
{
    const char *env = getenv("RF419_BASES");
    int count = 0;
    strncpy(bases, env ? env : "", sizeof bases - 1);
    *cableSn = bases;
    *strLen = (int)strlen(bases);
    if (*strLen > 0)
        for (count = 1; *env; env++)
            count += *env == ',';
    return count;
}

int Connect(unsigned char cNo, int maxId, int minId, const char *cableSn, unsigned char isDynamic,
            unsigned char cableType, int tcpPort)
{
    if (cableSn == NULL || !listed(cableSn))
        return 0;
    connected[cNo] = 1;
    return 1;
}

int DisConnect(int commPort)
{
    if (commPort < 0 || commPort >= PORTS || !connected[commPort])
        return 0;
    connected[commPort] = 0;
    return 1;
}

int Open_Receiver(unsigned char cNo) { return on(cNo); }

int Start_SingleDigit(unsigned char cNo, int sessionVote, int voteRevisable, int showSending, int showReceive,
                      int returnSn, int returnBat, int returnTime, int submissionKeyEnabled,
                      unsigned char numberOfOptions, int showNumbersEnabled, int secretVote, int waitForAck,
                      unsigned char newOrRepeat) { return on(cNo); }

int Start_MultiDigit(unsigned char cNo, int sessionVote, int voteRevisable, int showSending, int showReceive,
                     int returnSn, int returnBat, int returnTime, int symEnabled, unsigned char numberOfOptions,
                     int showNumbersEnabled, unsigned char minLen, unsigned char maxLen, int noRepeat,
                     int waitForAck, unsigned char newOrRepeat) { return on(cNo); }

int Start_YNA(unsigned char cNo, int sessionVote, int voteRevisable, int showSending, int showReceive,
              int returnSn, int returnBat, int returnTime, int submissionKeyEnabled, int abstainEnabled,
              int secretVote, int waitForAck, int disVoting, unsigned char newOrRepeat) { return on(cNo); }

int Start_SpeakersList(unsigned char cNo, int sessionVote, int showSending, int returnSn, int returnBat,
                       int returnTime, int waitForAck, unsigned char newOrRepeat) { return on(cNo); }

int Start_Ping(unsigned char cNo) { return on(cNo); }

int Stop_Receiver(unsigned char cNo, unsigned char keypadDisMode, int freeTextEnabled, int showSending,
                  int showReceive, int returnSn, int returnBat, int returnTime, int canPowerOff) { return on(cNo); }

int AddAMsg(unsigned char cNo, unsigned char mode, unsigned char snU, unsigned char snH, unsigned char snL,
            int id, const char *msg) { return on(cNo); }

int Reset_Time(unsigned char cNo) { return on(cNo); }

int Control_Command(unsigned char cNo, unsigned char downComNo, unsigned char commandPara,
                    unsigned char receiveMode, int firstId, int lastId, int keyPadId,
                    unsigned char snU, unsigned char snH, unsigned char snL) { return on(cNo); }

int Stop_Down(unsigned char cNo, unsigned char keypadDisMode, int freeTextEnabled, int showSending,
              int showReceive, int returnSn, int returnBat, int returnTime) { return on(cNo); }

int PreSetString(unsigned char cNo, const char *st0, const char *st1, const char *st2, const char *st3, const char *st4, const char *st5, const char *st6, const char *st7, const char *st8, const char *st9, const char *st10, const char *st11, const char *st12, const char *st13, const char *st14, const char *st15, const char *st16, const char *st17, const char *st18, const char *st19, const char *st20, const char *st21, const char *st22, const char *st23,
                 unsigned char receiveMode, int firstId, int lastId, int keyPadId,
                 unsigned char snU, unsigned char snH, unsigned char snL) { return on(cNo); }

int ReadBaseId(unsigned char cNo) { return on(cNo); }
