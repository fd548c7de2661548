/*
 * Stand-in for the PC/SC card reader service (winscard.dll), which this machine lacks.
 * Windows ABI: LONG and DWORD are 32-bit, contexts and card handles pointer-sized. Under Mono the
 * W functions declared CharSet.Auto receive UTF-8 names, those declared CharSet.Unicode UTF-16; all
 * names written back are UTF-16 (uint16_t, never wchar_t).
 *
 * Settings, read at every call so a tester can change them while a program runs:
 *   WINSCARD_STUB_READERS  reader names separated by ';' (default "MATSUMURA EXC-9000CR 0";
 *                          empty or ";": no reader is connected)
 *   WINSCARD_STUB_CARD     a file; a card is in the reader while it exists (unset: always in)
 *   WINSCARD_STUB_LOG      a file that receives the trace of calls (default: standard error)
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef uintptr_t SCARDCONTEXT;
typedef uintptr_t SCARDHANDLE;

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((LONG)0x80100003)
#define SCARD_E_INVALID_PARAMETER ((LONG)0x80100004)
#define SCARD_E_UNKNOWN_READER ((LONG)0x80100009)
#define SCARD_E_TIMEOUT ((LONG)0x8010000A)
#define SCARD_E_NO_SMARTCARD ((LONG)0x8010000C)
#define SCARD_E_INSUFFICIENT_BUFFER ((LONG)0x80100008)
#define SCARD_E_NO_READERS_AVAILABLE ((LONG)0x8010002E)
#define SCARD_AUTOALLOCATE 0xFFFFFFFFu
#define SCARD_STATE_CHANGED 0x2
#define SCARD_STATE_UNKNOWN 0x4
#define SCARD_STATE_EMPTY 0x10
#define SCARD_STATE_PRESENT 0x20
#define SCARD_PROTOCOL_T1 0x2
#define CONTEXT_MAGIC 0x5C5C0001u
#define CARD_MAGIC 0x5C5C1001u

typedef struct {
	const char *szReader;
	void *pvUserData;
	DWORD dwCurrentState;
	DWORD dwEventState;
	DWORD cbAtr;
	unsigned char rgbAtr[36];
} SCARD_READERSTATE;

typedef struct {
	DWORD dwProtocol;
	DWORD cbPciLength;
} SCARD_IO_REQUEST;

#define TRACE_NAME "winscard stand-in"
#define TRACE_LOG_VARIABLE "WINSCARD_STUB_LOG"
#include "stub_trace.h"

static const char *readers(void)
{
	const char *list = getenv("WINSCARD_STUB_READERS");
	return list ? list : "MATSUMURA EXC-9000CR 0";
}

/* Whether name (UTF-8) is one of the connected readers. */
static int known_reader(const char *name)
{
	const char *list = readers();
	size_t length = strlen(name);
	while (*list) {
		const char *end = strchr(list, ';');
		size_t item = end ? (size_t)(end - list) : strlen(list);
		if (item == length && length > 0 && strncmp(list, name, length) == 0)
			return 1;
		list += item + (end ? 1 : 0);
	}
	return 0;
}

static int card_present(void)
{
	const char *path = getenv("WINSCARD_STUB_CARD");
	return !path || access(path, F_OK) == 0;
}

static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
	size_t n = 0;
	for (; in && *in && n + 4 < size; ++in) {
		uint32_t c = *in;
		if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
			++in;
		}
		if (c < 0x80) {
			out[n++] = (char)c;
		} else if (c < 0x800) {
			out[n++] = (char)(0xC0 | (c >> 6));
			out[n++] = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			out[n++] = (char)(0xE0 | (c >> 12));
			out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		} else {
			out[n++] = (char)(0xF0 | (c >> 18));
			out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
			out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
			out[n++] = (char)(0x80 | (c & 0x3F));
		}
	}
	out[n] = 0;
}

/* UTF-8 text to UTF-16 code units; returns the count written, ';' written as NUL when split is set. */
static size_t utf8_to_utf16(const char *in, uint16_t *out, int split)
{
	size_t n = 0;
	const unsigned char *p = (const unsigned char *)in;
	while (*p) {
		uint32_t c = *p++;
		if (c >= 0xF0 && p[0] && p[1] && p[2]) {
			c = ((c & 0x07) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F);
			p += 3;
		} else if (c >= 0xE0 && p[0] && p[1]) {
			c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F);
			p += 2;
		} else if (c >= 0xC0 && p[0]) {
			c = ((c & 0x1F) << 6) | (p[0] & 0x3F);
			p += 1;
		}
		if (split && c == ';')
			c = 0;
		if (c >= 0x10000) {
			c -= 0x10000;
			if (out) {
				out[n] = (uint16_t)(0xD800 + (c >> 10));
				out[n + 1] = (uint16_t)(0xDC00 + (c & 0x3FF));
			}
			n += 2;
		} else {
			if (out)
				out[n] = (uint16_t)c;
			n += 1;
		}
	}
	return n;
}

/* Hands a UTF-16 multi-string back the Windows way: auto-allocated, a size query, or the caller's buffer. */
static LONG give_utf16(const char *text, int split, void *target, DWORD *length)
{
	DWORD needed = (DWORD)utf8_to_utf16(text, NULL, split) + 1 + (split ? 1 : 0);
	if (*length == SCARD_AUTOALLOCATE) {
		uint16_t *buffer = calloc(needed, sizeof(uint16_t));
		utf8_to_utf16(text, buffer, split);
		*(uint16_t **)target = buffer;
	} else if (target) {
		if (*length < needed) {
			*length = needed;
			return SCARD_E_INSUFFICIENT_BUFFER;
		}
		memset(target, 0, needed * sizeof(uint16_t));
		utf8_to_utf16(text, target, split);
	}
	*length = needed;
	return SCARD_S_SUCCESS;
}

LONG SCardEstablishContext(DWORD scope, const void *reserved1, const void *reserved2, SCARDCONTEXT *context)
{
	(void)reserved1;
	(void)reserved2;
	if (!context)
		return SCARD_E_INVALID_PARAMETER;
	*context = CONTEXT_MAGIC;
	trace("SCardEstablishContext scope=%u", scope);
	return SCARD_S_SUCCESS;
}

LONG SCardReleaseContext(SCARDCONTEXT context)
{
	trace("SCardReleaseContext");
	return context == CONTEXT_MAGIC ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

LONG SCardFreeMemory(SCARDCONTEXT context, const void *memory)
{
	(void)context;
	free((void *)memory);
	return SCARD_S_SUCCESS;
}

LONG SCardListReadersW(SCARDCONTEXT context, const uint16_t *groups, uint16_t *list, DWORD *length)
{
	(void)groups;
	if (context != CONTEXT_MAGIC)
		return SCARD_E_INVALID_HANDLE;
	if (!length)
		return SCARD_E_INVALID_PARAMETER;
	const char *names = readers();
	trace("SCardListReadersW -> \"%s\"", names);
	if (!names[strspn(names, ";")])
		return SCARD_E_NO_READERS_AVAILABLE;
	return give_utf16(names, 1, list, length);
}

LONG SCardGetReaderDeviceInstanceIdW(SCARDCONTEXT context, const char *reader, uint16_t *id, DWORD *length)
{
	if (context != CONTEXT_MAGIC)
		return SCARD_E_INVALID_HANDLE;
	if (!reader || !length)
		return SCARD_E_INVALID_PARAMETER;
	if (!known_reader(reader))
		return SCARD_E_UNKNOWN_READER;
	const char *instance = strstr(reader, "PaSoRi") ? "USB\\VID_054C&PID_06C2\\0" : "USB\\VID_0000&PID_0000\\0";
	trace("SCardGetReaderDeviceInstanceIdW \"%s\" -> %s", reader, instance);
	return give_utf16(instance, 0, id, length);
}

LONG SCardGetStatusChangeW(SCARDCONTEXT context, DWORD timeout, SCARD_READERSTATE *states, DWORD count)
{
	if (context != CONTEXT_MAGIC)
		return SCARD_E_INVALID_HANDLE;
	if (!states && count)
		return SCARD_E_INVALID_PARAMETER;
	unsigned long waited = 0;
	for (;;) {
		int changed = 0;
		for (DWORD i = 0; i < count; ++i) {
			DWORD state = !known_reader(states[i].szReader) ? SCARD_STATE_UNKNOWN
				: card_present() ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY;
			DWORD seen = states[i].dwCurrentState & (SCARD_STATE_UNKNOWN | SCARD_STATE_EMPTY | SCARD_STATE_PRESENT);
			if (seen != state) {
				state |= SCARD_STATE_CHANGED;
				changed = 1;
			}
			states[i].dwEventState = state;
			states[i].cbAtr = 0;
		}
		if (changed || timeout == 0) {
			trace("SCardGetStatusChangeW -> %s", count && (states[0].dwEventState & SCARD_STATE_PRESENT) ? "card present" : "no card");
			return changed ? SCARD_S_SUCCESS : SCARD_E_TIMEOUT;
		}
		if (timeout != 0xFFFFFFFFu && waited >= timeout)
			return SCARD_E_TIMEOUT;
		usleep(50 * 1000);
		waited += 50;
	}
}

LONG SCardConnectW(SCARDCONTEXT context, const uint16_t *reader, DWORD share, DWORD protocols, SCARDHANDLE *card, DWORD *active)
{
	char name[512];
	if (context != CONTEXT_MAGIC)
		return SCARD_E_INVALID_HANDLE;
	if (!reader || !card || !active)
		return SCARD_E_INVALID_PARAMETER;
	utf16_to_utf8(reader, name, sizeof(name));
	trace("SCardConnectW \"%s\" share=%u protocols=%u", name, share, protocols);
	if (!known_reader(name))
		return SCARD_E_UNKNOWN_READER;
	if (!card_present())
		return SCARD_E_NO_SMARTCARD;
	*card = CARD_MAGIC;
	*active = SCARD_PROTOCOL_T1;
	return SCARD_S_SUCCESS;
}

LONG SCardDisconnect(SCARDHANDLE card, DWORD disposition)
{
	trace("SCardDisconnect disposition=%u", disposition);
	return card == CARD_MAGIC ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

/* The reader takes each command and answers the status word 90 00. */
LONG SCardTransmit(SCARDHANDLE card, const SCARD_IO_REQUEST *send_pci, const unsigned char *send, DWORD send_length,
	SCARD_IO_REQUEST *recv_pci, unsigned char *recv, DWORD *recv_length)
{
	(void)send_pci;
	(void)recv_pci;
	char hex[3 * 64 + 1] = "";
	size_t written = 0;
	for (DWORD i = 0; send && i < send_length && i < 64; ++i)
		written += sprintf(hex + written, i ? " %02X" : "%02X", send[i]);
	trace("SCardTransmit %s", hex);
	if (card != CARD_MAGIC)
		return SCARD_E_INVALID_HANDLE;
	if (!recv || !recv_length || *recv_length < 2)
		return SCARD_E_INSUFFICIENT_BUFFER;
	if (!card_present())
		return SCARD_E_NO_SMARTCARD;
	recv[0] = 0x90;
	recv[1] = 0x00;
	*recv_length = 2;
	trace("SCardTransmit -> 90 00");
	return SCARD_S_SUCCESS;
}
