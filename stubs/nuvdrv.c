/*
 * Stand-in for the NuvDrv port I/O driver and the board's chip behind it, built as libNuvDrv.so
 * where the real driver cannot be had. It is not the driver: it keeps a model of the AST2500's
 * Super I/O at ports 0x2E/0x2F, its LPC-to-AHB bridge (logical device 0x0D), plain AHB cells and
 * the watchdog at 0x1E785000, so that the library's port sequences do real work.
 */
#include <stdint.h>
#include <time.h>

#define SIO_INDEX_PORT 0x2E
#define SIO_DATA_PORT 0x2F
#define LPC2AHB_DEVICE 0x0D
#define WDT_BASE 0x1E785000u
#define WDT_RELOAD_MAGIC 0x4755u
#define AHB_CELLS 1024

static int driver_loaded;
static int driver_open;

static int unlock_count;
static int config_open;
static uint8_t sio_index;
static uint8_t logical_device;
static uint8_t device_regs[256][256];

static struct { uint32_t address; uint32_t value; } ahb_cells[AHB_CELLS];
static int ahb_used;
static uint64_t wdt_last_us;

static uint32_t *ahb_cell(uint32_t address)
{
    for (int i = 0; i < ahb_used; i++)
        if (ahb_cells[i].address == address)
            return &ahb_cells[i].value;
    if (ahb_used == AHB_CELLS)
        return &ahb_cells[AHB_CELLS - 1].value;
    ahb_cells[ahb_used].address = address;
    ahb_cells[ahb_used].value = 0;
    return &ahb_cells[ahb_used++].value;
}

/* Counts the watchdog down at 1 MHz for the time since the last AHB access, while it is enabled. */
static void wdt_tick(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    uint64_t now_us = (uint64_t)now.tv_sec * 1000000u + (uint64_t)now.tv_nsec / 1000u;
    uint32_t *counter = ahb_cell(WDT_BASE);
    if (*ahb_cell(WDT_BASE + 0x0C) & 1) {
        uint64_t elapsed = now_us - wdt_last_us;
        *counter = elapsed >= *counter ? 0 : *counter - (uint32_t)elapsed;
    }
    wdt_last_us = now_us;
}

static uint32_t ahb_read(uint32_t address)
{
    wdt_tick();
    return *ahb_cell(address);
}

static void ahb_write(uint32_t address, uint32_t value)
{
    wdt_tick();
    *ahb_cell(address) = value;
    if (address == WDT_BASE + 0x08 && value == WDT_RELOAD_MAGIC)
        *ahb_cell(WDT_BASE) = *ahb_cell(WDT_BASE + 0x04);
}

static uint32_t bridge_bytes(const uint8_t *regs, int first)
{
    return (uint32_t)regs[first] << 24 | (uint32_t)regs[first + 1] << 16 |
           (uint32_t)regs[first + 2] << 8 | regs[first + 3];
}

static uint8_t sio_read(void)
{
    if (sio_index == 0x07)
        return logical_device;
    uint8_t *regs = device_regs[logical_device];
    if (logical_device == LPC2AHB_DEVICE && regs[0x30] == 1 && sio_index == 0xFE) {
        uint32_t data = ahb_read(bridge_bytes(regs, 0xF0));
        for (int i = 0; i < 4; i++)
            regs[0xF4 + i] = (uint8_t)(data >> (24 - 8 * i));
    }
    return regs[sio_index];
}

static void sio_write(uint8_t value)
{
    if (sio_index == 0x07) {
        logical_device = value;
        return;
    }
    uint8_t *regs = device_regs[logical_device];
    regs[sio_index] = value;
    if (logical_device == LPC2AHB_DEVICE && regs[0x30] == 1 && sio_index == 0xFE && value == 0xCF)
        ahb_write(bridge_bytes(regs, 0xF0), bridge_bytes(regs, 0xF4));
}

int InitDriver(void)
{
    driver_open = driver_loaded;
    return driver_open;
}

int LoadDriver(void)
{
    driver_loaded = 1;
    return 1;
}

void ReleaseDriver(void)
{
    driver_open = 0;
}

void UnLoadDriver(void)
{
    driver_open = 0;
    driver_loaded = 0;
}

void outportb(uint16_t port, uint8_t value)
{
    if (!driver_open)
        return;
    if (port == SIO_INDEX_PORT) {
        if (!config_open) {
            unlock_count = value == 0xA5 ? unlock_count + 1 : 0;
            config_open = unlock_count == 2;
        } else if (value == 0xAA) {
            config_open = 0;
            unlock_count = 0;
        } else {
            sio_index = value;
        }
    } else if (port == SIO_DATA_PORT && config_open) {
        sio_write(value);
    }
}

void inportb(uint16_t port, uint8_t *value)
{
    *value = driver_open && port == SIO_DATA_PORT && config_open ? sio_read() : 0xFF;
}
