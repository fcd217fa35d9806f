/* Stand-in for Active Silicon's native Phoenix library phxlx64 (built as libphxlx64.so): only the functions this
 * project imports itself (PHX_ControlRead, PHX_ControlWrite, PHX_ErrCodeDecode, PHX_ErrHandlerDefault). It holds
 * the register space of the simulated CoaXPress camera behind the grabber: big-endian values, the bootstrap
 * registers 0x3000/0x3004/0x3014/0x300C/0x3010 point at the width, height, pixel-format, acquisition start and
 * stop registers, 0x2000/0x2020/0x20B0 hold the vendor, model and serial strings. Bootstrap registers (below
 * 0x8000) are read-only; writing 1 to the acquisition stop register clears the acquisition start register.
 * The managed stand-in ActiveSilicon.Phx reads the same registers through PHX_ControlRead. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

enum { PHX_OK = 0, PHX_ERROR_BAD_PARAM_VALUE = 1 };          /* etStat */
enum { PHX_REGISTER_DEVICE = 1 };                           /* etControlPort */
enum { REG_SIZE = 0x10000, REG_WRITABLE = 0x8000 };

static uint8_t regs[REG_SIZE];
static int inited;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void put32(uint32_t a, uint32_t v) { regs[a] = v >> 24; regs[a + 1] = v >> 16; regs[a + 2] = v >> 8; regs[a + 3] = v; }
static uint32_t get32(uint32_t a) { return (uint32_t)regs[a] << 24 | regs[a + 1] << 16 | regs[a + 2] << 8 | regs[a + 3]; }

/* 相机上电时的寄存器内容 */
static void init(void)
{
    if (inited) return;
    inited = 1;
    strcpy((char *)regs + 0x2000, "Adimec");
    strcpy((char *)regs + 0x2020, "Q-12A180-Fm/CXP-6");
    strcpy((char *)regs + 0x20B0, "AD0123456");
    put32(0x3000, 0x8100); put32(0x8100, 1024);             /* Width */
    put32(0x3004, 0x8104); put32(0x8104, 512);              /* Height */
    put32(0x3014, 0x8144); put32(0x8144, 0x01100003);       /* PixelFormat = Mono10 */
    put32(0x300C, 0x8204);                                  /* AcquisitionStart */
    put32(0x3010, 0x8208);                                  /* AcquisitionStop */
    put32(0x8220, 10000);                                   /* 帧周期 us */
    put32(0x8238, 0x10000);                                 /* TriggerSource = IO */
    put32(0x823C, 1);                                       /* TriggerActivation */
    put32(0x8250, 0);                                       /* ExposureMode = Timed */
    put32(0x8258, 1000);                                    /* ExposureTime us */
}

static int access_ok(uint32_t hCamera, int port, uint32_t addr, uint32_t num)
{
    return hCamera != 0 && port == PHX_REGISTER_DEVICE && addr < REG_SIZE && num <= REG_SIZE - addr;
}

int PHX_ControlRead(uint32_t hCamera, int eControlPort, uint32_t *pdwAddress, uint8_t *pcMessage, uint32_t *pdwNum, int dwMsTimeout)
{
    if (!access_ok(hCamera, eControlPort, *pdwAddress, *pdwNum)) return PHX_ERROR_BAD_PARAM_VALUE;
    pthread_mutex_lock(&lock);
    init();
    memcpy(pcMessage, regs + *pdwAddress, *pdwNum);
    pthread_mutex_unlock(&lock);
    return PHX_OK;
}

int PHX_ControlWrite(uint32_t hCamera, int eControlPort, uint32_t *pdwAddress, uint8_t *pcMessage, uint32_t *pdwNum, int dwMsTimeout)
{
    uint32_t a = *pdwAddress;
    if (!access_ok(hCamera, eControlPort, a, *pdwNum) || a < REG_WRITABLE) return PHX_ERROR_BAD_PARAM_VALUE;
    pthread_mutex_lock(&lock);
    init();
    memcpy(regs + a, pcMessage, *pdwNum);
    if (a == get32(0x3010) && get32(a) != 0) put32(get32(0x300C), 0);
    pthread_mutex_unlock(&lock);
    return PHX_OK;
}

void PHX_ErrCodeDecode(char *szDescString, int eErrCode)
{
    snprintf(szDescString, 512, "%s", eErrCode == PHX_OK ? "PHX_OK" : "PHX_ERROR_BAD_PARAM_VALUE: invalid parameter or handle");
}

/* 缺省错误处理：Windows 上弹窗，这里写到标准错误 */
void PHX_ErrHandlerDefault(const char *szFnName, int eErrCode, const char *szDescString)
{
    fprintf(stderr, "PHX error in %s (%d): %s\n", szFnName, eErrCode, szDescString);
}
