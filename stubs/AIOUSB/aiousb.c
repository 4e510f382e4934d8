/* Stand-in for the vendor's AIOUSB USB data-acquisition driver: simulates one board at index 0
   (4 analog outputs wired to analog inputs 0-3, digital outputs 1-16 wired to inputs 1-16).
   Build: gcc -shared -fPIC -o libAIOUSB.so aiousb.c  (place libAIOUSB.so next to the app or on LD_LIBRARY_PATH) */
#include <stdint.h>
#include <string.h>

#define OK 0
#define NO_DEVICE 1
#define BAD_ARGUMENT 2
#define CONFIG_SIZE 20
#define AO_COUNT 4

static uint8_t dio_out[2];
static uint8_t config[CONFIG_SIZE];
static uint8_t oversample;
static uint32_t scan_start, scan_end = 15;
static uint32_t dac_range;
static uint16_t dac_counts[AO_COUNT];

uint32_t ClearDevices(void) { return OK; }

uint32_t GetDevices(void) { return 1; }

uint32_t QueryDeviceInformation(uint32_t idx, uint32_t *pid, uint32_t *name_size, char *name,
                                uint32_t *dio_bytes, uint32_t *counters)
{
    static const char board[] = "AIO16-16 Stand-in";
    uint32_t n = sizeof board - 1;
    if (idx != 0) return NO_DEVICE;
    if (n > *name_size) n = *name_size;
    memcpy(name, board, n);
    *name_size = n;
    *pid = 0x8140;
    *dio_bytes = 4;
    *counters = 0;
    return OK;
}

uint32_t GetDeviceSerialNumber(uint32_t idx, uint64_t *serial)
{
    if (idx != 0) return NO_DEVICE;
    *serial = 0x40E3A1B2C3D4ULL;
    return OK;
}

uint32_t DIO_WriteAll(uint32_t idx, const uint8_t *buf)
{
    if (idx != 0) return NO_DEVICE;
    memcpy(dio_out, buf, 2);
    return OK;
}

uint32_t DIO_ReadAll(uint32_t idx, uint8_t *buf)
{
    if (idx != 0) return NO_DEVICE;
    buf[0] = buf[2] = dio_out[0];
    buf[1] = buf[3] = dio_out[1];
    return OK;
}

uint32_t ADC_GetConfig(uint32_t idx, uint8_t *buf, uint32_t *size)
{
    if (idx != 0) return NO_DEVICE;
    if (*size > CONFIG_SIZE) *size = CONFIG_SIZE;
    memcpy(buf, config, *size);
    return OK;
}

uint32_t ADC_SetConfig(uint32_t idx, const uint8_t *buf, uint32_t *size)
{
    if (idx != 0) return NO_DEVICE;
    if (*size > CONFIG_SIZE) *size = CONFIG_SIZE;
    memcpy(config, buf, *size);
    return OK;
}

uint32_t ADC_SetOversample(uint32_t idx, uint8_t count)
{
    if (idx != 0) return NO_DEVICE;
    oversample = count;
    return OK;
}

uint32_t ADC_SetScanLimits(uint32_t idx, uint32_t start, uint32_t end)
{
    if (idx != 0) return NO_DEVICE;
    if (start > end || end > 15) return BAD_ARGUMENT;
    scan_start = start;
    scan_end = end;
    return OK;
}

uint32_t DACSetBoardRange(uint32_t idx, uint32_t range)
{
    if (idx != 0) return NO_DEVICE;
    if (range > 3) return BAD_ARGUMENT;
    dac_range = range;
    return OK;
}

uint32_t DACMultiDirect(uint32_t idx, const uint16_t *pairs, uint32_t count)
{
    if (idx != 0) return NO_DEVICE;
    for (uint32_t i = 0; i < count; i++)
        if (pairs[2 * i] >= AO_COUNT) return BAD_ARGUMENT;
    for (uint32_t i = 0; i < count; i++)
        dac_counts[pairs[2 * i]] = pairs[2 * i + 1];
    return OK;
}

/* Board range codes: 0 = 0..5 V, 1 = -5..5 V, 2 = 0..10 V, 3 = -10..10 V; full scale is 65535 counts. */
uint32_t ADC_GetScanV(uint32_t idx, double *volts)
{
    static const double min[] = {0, -5, 0, -10}, span[] = {5, 10, 10, 20};
    if (idx != 0) return NO_DEVICE;
    for (uint32_t ch = scan_start; ch <= scan_end; ch++)
        volts[ch - scan_start] = ch < AO_COUNT ? min[dac_range] + dac_counts[ch] / 65535.0 * span[dac_range] : 0.0;
    return OK;
}
