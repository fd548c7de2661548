/*
 * Stand-in for the FTDI D2XX driver (FTD2XX.DLL) behind the adapter that switches the tablet's
 * power and the reader's light. It takes the calls as an adapter would and reads the SPI frames
 * that the program clocks out in synchronous bit-bang mode, tracing each register write to the
 * port expander (e.g. "GPIOB <- 0x01"), so a run shows the power and the light switching. Each
 * byte written is answered by one sampled byte, as the device does in that mode.
 * Trace: standard error, or the file named by FTD2XX_STUB_LOG.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef int32_t FT_STATUS;
#define FT_OK 0
#define FT_INVALID_HANDLE 1
#define HANDLE_BASE 0x100
#define PIN_CLOCK 0x01
#define PIN_DATA_OUT 0x02

static int32_t last_written = 0;

#define TRACE_NAME "ftd2xx stand-in"
#define TRACE_LOG_VARIABLE "FTD2XX_STUB_LOG"
#include "stub_trace.h"

static const char *register_name(unsigned char address)
{
	switch (address) {
	case 0x00: return "IODIRA";
	case 0x01: return "IODIRB";
	case 0x12: return "GPIOA";
	case 0x13: return "GPIOB";
	default: return "register";
	}
}

FT_STATUS FT_Open(int16_t device, int32_t *handle)
{
	*handle = HANDLE_BASE + device;
	trace("FT_Open device %d", device);
	return FT_OK;
}

int32_t FT_Close(int32_t handle)
{
	return handle >= HANDLE_BASE ? FT_OK : FT_INVALID_HANDLE;
}

int32_t FT_SetBitMode(int32_t handle, unsigned char mask, unsigned char mode)
{
	(void)mask;
	(void)mode;
	return handle >= HANDLE_BASE ? FT_OK : FT_INVALID_HANDLE;
}

int32_t FT_SetBaudRate(int32_t handle, int32_t baud)
{
	(void)baud;
	return handle >= HANDLE_BASE ? FT_OK : FT_INVALID_HANDLE;
}

int32_t FT_SetTimeouts(int32_t handle, int32_t read, int32_t write)
{
	(void)read;
	(void)write;
	return handle >= HANDLE_BASE ? FT_OK : FT_INVALID_HANDLE;
}

int32_t FT_ResetDevice(int32_t handle)
{
	return handle >= HANDLE_BASE ? FT_OK : FT_INVALID_HANDLE;
}

int32_t FT_SetLatencyTimer(int32_t handle, unsigned char timer)
{
	(void)timer;
	return handle >= HANDLE_BASE ? FT_OK : FT_INVALID_HANDLE;
}

int32_t FT_Purge(int32_t handle, int32_t mask)
{
	(void)mask;
	return handle >= HANDLE_BASE ? FT_OK : FT_INVALID_HANDLE;
}

/*
 * A frame is two select bytes, then each data bit as a clock-low and a clock-high byte (most
 * significant bit first, on PIN_DATA_OUT), then a closing byte.
 */
FT_STATUS FT_Write(int32_t handle, unsigned char *buffer, int32_t length, int32_t *written)
{
	if (handle < HANDLE_BASE)
		return FT_INVALID_HANDLE;
	*written = length;
	last_written = length;
	if (length < 3 || (length - 3) % 16 != 0)
		return FT_OK;
	int count = (length - 3) / 16;
	unsigned char data[16];
	for (int i = 0; i < count && i < 16; ++i) {
		data[i] = 0;
		for (int bit = 0; bit < 8; ++bit) {
			unsigned char sample = buffer[2 + i * 16 + bit * 2 + 1];
			if (sample & PIN_CLOCK)
				data[i] = (unsigned char)(data[i] << 1 | ((sample & PIN_DATA_OUT) ? 1 : 0));
		}
	}
	if (count == 3)
		trace("SPI opcode 0x%02X: %s <- 0x%02X", data[0], register_name(data[1]), data[2]);
	return FT_OK;
}

FT_STATUS FT_Read(int32_t handle, unsigned char *buffer, int32_t length, int32_t *returned)
{
	if (handle < HANDLE_BASE)
		return FT_INVALID_HANDLE;
	int32_t n = length < last_written ? length : last_written;
	for (int32_t i = 0; i < n; ++i)
		buffer[i] = 0;
	*returned = n;
	return FT_OK;
}
