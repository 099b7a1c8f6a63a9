/*
 * Stand-in for the Windows spooler API (winspool.Drv) that RawPrinterHelper calls, for running
 * VeltaVo under Mono on Linux. Built as libwinspool.Drv.so so that Mono loads it for the
 * DllImport name "winspool.Drv". Each document is handed to the CUPS queue of the same name as
 * one raw job through libcups. Only the entry points RawPrinterHelper imports are exported.
 */
#include <cups/cups.h>
#include <errno.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef unsigned int DWORD;

typedef struct
{
  char *pDocName;
  char *pOutputFile;
  char *pDatatype;
} DOC_INFO_1A;

typedef struct
{
  char *name;
  http_t *http;
  int job_id;
  int started;
  size_t written;
} printer_t;

BOOL OpenPrinterA(const char *name, void **handle, void *defaults)
{
  (void)defaults;
  *handle = NULL;
  if (!name) { errno = EINVAL; return 0; }

  http_t *http = httpConnect2(cupsServer(), ippPort(), NULL, AF_UNSPEC, cupsEncryption(), 1, 30000, NULL);
  if (!http) { errno = ECONNREFUSED; return 0; }

  cups_dest_t *dest = cupsGetNamedDest(http, name, NULL);
  if (!dest) { httpClose(http); errno = ENOENT; return 0; }
  cupsFreeDests(1, dest);

  printer_t *p = calloc(1, sizeof(printer_t));
  p->name = strdup(name);
  p->http = http;
  *handle = p;
  return 1;
}

DWORD StartDocPrinterA(void *handle, DWORD level, DOC_INFO_1A *info)
{
  printer_t *p = handle;
  (void)level;
  if (!p) return 0;
  const char *title = (info && info->pDocName) ? info->pDocName : "Document";
  p->job_id = cupsCreateJob(p->http, p->name, title, 0, NULL);
  p->started = 0;
  p->written = 0;
  /* RawPrinterHelper reads the result as a bool, so a job id such as 256 would read as false. */
  return p->job_id > 0 ? 1 : 0;
}

BOOL StartPagePrinter(void *handle)
{
  printer_t *p = handle;
  if (!p || p->job_id <= 0) return 0;
  if (p->started) return 1;
  if (cupsStartDocument(p->http, p->name, p->job_id, "VeltaVo", CUPS_FORMAT_RAW, 1) != HTTP_STATUS_CONTINUE)
    return 0;
  p->started = 1;
  return 1;
}

BOOL WritePrinter(void *handle, const void *bytes, DWORD count, DWORD *written)
{
  printer_t *p = handle;
  if (written) *written = 0;
  if (!p || !p->started) return 0;
  if (count > 0 && cupsWriteRequestData(p->http, bytes, count) != HTTP_STATUS_CONTINUE) return 0;
  p->written += count;
  if (written) *written = count;
  return 1;
}

BOOL EndPagePrinter(void *handle)
{
  return handle != NULL;
}

BOOL EndDocPrinter(void *handle)
{
  printer_t *p = handle;
  if (!p || p->job_id <= 0) return 0;
  BOOL ok = 1;
  if (p->started) ok = cupsFinishDocument(p->http, p->name) == IPP_STATUS_OK;
  /* A job that got no bytes would wait in the queue for ever. */
  if (p->written == 0) { cupsCancelJob2(p->http, p->name, p->job_id, 0); ok = 0; }
  p->job_id = 0;
  p->started = 0;
  return ok;
}

BOOL ClosePrinter(void *handle)
{
  printer_t *p = handle;
  if (!p) return 0;
  httpClose(p->http);
  free(p->name);
  free(p);
  return 1;
}
