/*
 * The device stand-ins' trace: one line a call, prefixed with the stand-in's name, to the file
 * that TRACE_LOG_VARIABLE names or else to standard error. A stand-in defines TRACE_NAME and
 * TRACE_LOG_VARIABLE before including this.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>

static void trace(const char *format, ...)
{
	const char *path = getenv(TRACE_LOG_VARIABLE);
	FILE *out = path && *path ? fopen(path, "a") : stderr;
	if (!out)
		out = stderr;
	va_list args;
	va_start(args, format);
	fprintf(out, TRACE_NAME ": ");
	vfprintf(out, format, args);
	fprintf(out, "\n");
	va_end(args);
	if (out != stderr)
		fclose(out);
	else
		fflush(out);
}
