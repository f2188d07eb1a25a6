/*
 * STAND-IN for the Windows printer spooler (gdi32.dll) and for DPAPI (crypt32.dll + kernel32.dll),
 * so the shipped P/Invoke code (Core/Printing/PrintJobDevice.cs, Core/Persistence/SegredoDoWindows.cs)
 * runs on Linux. Built by the test project into gdi32.dll.so, crypt32.dll.so and kernel32.dll.so
 * (the same file under three names); only the functions the project calls.
 *
 * gdi32: a printer exists when the folder $OBTATEC_SPOOL/<printer> exists (default /tmp/obtatec-spool).
 *   The HDC is the libgdiplus graphics of a white A4 page at 100 dpi (landscape when the DEVMODE says
 *   dmOrientation = 2); EndPage saves the page as "<document> - <n>.png" in the printer's folder
 *   ("... (2).png" when that name is taken); AbortDoc deletes the pages of its document.
 * crypt32/kernel32: CryptProtectData puts a tag made from the user id and the entropy in front of the
 *   scrambled data; CryptUnprotectData refuses another tag; LocalFree frees.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;

/* ------------------------------------------------------------------ libgdiplus */

typedef struct { uint32_t version; void *callback; int suppressThread; int suppressCodecs; } StartupInput;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } CLSID;

extern int GdiplusStartup(uintptr_t *token, const StartupInput *input, void *output);
extern int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, void **bitmap);
extern int GdipBitmapSetResolution(void *bitmap, float dpix, float dpiy);
extern int GdipGetImageGraphicsContext(void *image, void **graphics);
extern int GdipGraphicsClear(void *graphics, uint32_t argb);
extern int GdipSaveImageToFile(void *image, const WCHAR *file, const CLSID *encoder, const void *params);
extern int GdipDeleteGraphics(void *graphics);
extern int GdipDisposeImage(void *image);

static const CLSID PngEncoder = { 0x557CF406, 0x1A04, 0x11D3, { 0x9A, 0x73, 0x00, 0x00, 0xF8, 0x1E, 0xF3, 0x2E } };

#define DPI 100
#define A4_W 827
#define A4_H 1169

/* ------------------------------------------------------------------ gdi32: one open printer */

typedef struct Printer {
    void *graphics;              /* the HDC handed out */
    void *bitmap;
    int landscape;
    char folder[1024];
    char document[256];
    int pages;
    char **written;              /* pages of the open document, dropped by AbortDoc */
    struct Printer *next;
} Printer;

static Printer *printers;

static Printer *find(void *hdc)
{
    for (Printer *p = printers; p; p = p->next)
        if (p->graphics == hdc) return p;
    return NULL;
}

/* UTF-16 (what CharSet.Unicode passes) to UTF-8. */
static void to_utf8(const WCHAR *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n + 4 < size; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16, for the file name libgdiplus wants. */
static void to_utf16(const char *s, WCHAR *out, size_t size)
{
    size_t n = 0;
    const unsigned char *u = (const unsigned char *)s;
    while (*u && n + 2 < size) {
        uint32_t c;
        if (*u < 0x80) c = *u++;
        else if (*u < 0xE0) { c = (*u++ & 0x1F) << 6; c |= *u ? (*u++ & 0x3F) : 0; }
        else if (*u < 0xF0) { c = (*u++ & 0x0F) << 12; for (int i = 1; i >= 0 && *u; i--) c |= (*u++ & 0x3F) << (6 * i); }
        else { c = (*u++ & 0x07) << 18; for (int i = 2; i >= 0 && *u; i--) c |= (*u++ & 0x3F) << (6 * i); }
        if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 + (c >> 10); out[n++] = 0xDC00 + (c & 0x3FF); }
        else out[n++] = (WCHAR)c;
    }
    out[n] = 0;
}

/* dmFields (72) has DM_ORIENTATION and dmOrientation (76) is DMORIENT_LANDSCAPE. */
static int wants_landscape(const uint8_t *devmode, int current)
{
    if (!devmode) return current;
    uint32_t fields; int16_t orientation;
    memcpy(&fields, devmode + 72, 4);
    memcpy(&orientation, devmode + 76, 2);
    return (fields & 1) ? orientation == 2 : current;
}

static int new_page(Printer *p)
{
    int w = p->landscape ? A4_H : A4_W, h = p->landscape ? A4_W : A4_H;
    if (GdipCreateBitmapFromScan0(w, h, 0, 0x00021808 /* 24bppRGB */, NULL, &p->bitmap) != 0) return 0;
    GdipBitmapSetResolution(p->bitmap, DPI, DPI);
    if (GdipGetImageGraphicsContext(p->bitmap, &p->graphics) != 0) return 0;
    GdipGraphicsClear(p->graphics, 0xFFFFFFFF);
    return 1;
}

static void drop_page(Printer *p)
{
    if (p->graphics) GdipDeleteGraphics(p->graphics);
    if (p->bitmap) GdipDisposeImage(p->bitmap);
    p->graphics = p->bitmap = NULL;
}

static void forget_written(Printer *p, int delete_files)
{
    for (int i = 0; i < p->pages && p->written; i++) {
        if (delete_files) unlink(p->written[i]);
        free(p->written[i]);
    }
    free(p->written);
    p->written = NULL;
    p->pages = 0;
}

void *CreateDC(const WCHAR *driver, const WCHAR *device, const WCHAR *output, const void *devmode)
{
    static uintptr_t token;
    (void)driver; (void)output;
    if (!token) {
        StartupInput input = { 1, NULL, 0, 0 };
        if (GdiplusStartup(&token, &input, NULL) != 0) return NULL;
    }

    char name[256], folder[1024];
    to_utf8(device, name, sizeof name);
    const char *spool = getenv("OBTATEC_SPOOL");
    snprintf(folder, sizeof folder, "%s/%s", spool && *spool ? spool : "/tmp/obtatec-spool", name);
    struct stat st;
    if (!*name || strchr(name, '/') || stat(folder, &st) != 0 || !S_ISDIR(st.st_mode)) return NULL;

    Printer *p = calloc(1, sizeof *p);
    strcpy(p->folder, folder);
    p->landscape = wants_landscape(devmode, 0);
    if (!new_page(p)) { drop_page(p); free(p); return NULL; }
    p->next = printers;
    printers = p;
    return p->graphics;
}

int DeleteDC(void *hdc)
{
    for (Printer **pp = &printers; *pp; pp = &(*pp)->next) {
        if ((*pp)->graphics != hdc) continue;
        Printer *p = *pp;
        *pp = p->next;
        drop_page(p);
        forget_written(p, 0);
        free(p);
        return 1;
    }
    return 0;
}

int GetDeviceCaps(void *hdc, int index)
{
    Printer *p = find(hdc);
    if (!p) return 0;
    switch (index) {
    case 8: return p->landscape ? A4_H : A4_W;   /* HORZRES */
    case 10: return p->landscape ? A4_W : A4_H;  /* VERTRES */
    case 88: case 90: return DPI;                /* LOGPIXELSX, LOGPIXELSY */
    default: return 0;
    }
}

/* The next page takes the orientation of the DEVMODE; the HDC changes. */
void *ResetDC(void *hdc, const void *devmode)
{
    Printer *p = find(hdc);
    if (!p) return NULL;
    drop_page(p);
    p->landscape = wants_landscape(devmode, p->landscape);
    return new_page(p) ? p->graphics : NULL;
}

typedef struct { int cbSize; const WCHAR *docName, *output, *datatype; int fwType; } DocInfo;

int StartDoc(void *hdc, const DocInfo *di)
{
    Printer *p = find(hdc);
    if (!p) return 0;
    to_utf8(di && di->docName ? di->docName : (const WCHAR *)u"ObtaTec", p->document, sizeof p->document);
    for (char *c = p->document; *c; c++) if (*c == '/') *c = '_';
    forget_written(p, 0);
    return 1;
}

int StartPage(void *hdc) { return find(hdc) ? 1 : 0; }

int EndPage(void *hdc)
{
    Printer *p = find(hdc);
    if (!p) return 0;
    char path[1400];
    WCHAR wpath[1400];
    snprintf(path, sizeof path, "%s/%s - %d.png", p->folder, p->document, p->pages + 1);
    for (int again = 2; access(path, F_OK) == 0; again++)     /* same name printed before: keep both */
        snprintf(path, sizeof path, "%s/%s - %d (%d).png", p->folder, p->document, p->pages + 1, again);
    to_utf16(path, wpath, sizeof wpath / sizeof *wpath);
    if (GdipSaveImageToFile(p->bitmap, wpath, &PngEncoder, NULL) != 0) return 0;
    p->written = realloc(p->written, sizeof(char *) * (p->pages + 1));
    p->written[p->pages++] = strdup(path);
    GdipGraphicsClear(p->graphics, 0xFFFFFFFF);
    return 1;
}

int EndDoc(void *hdc)
{
    Printer *p = find(hdc);
    if (!p) return 0;
    forget_written(p, 0);
    return 1;
}

int AbortDoc(void *hdc)
{
    Printer *p = find(hdc);
    if (!p) return 0;
    forget_written(p, 1);
    return 1;
}

/* ------------------------------------------------------------------ crypt32 + kernel32: DPAPI */

typedef struct { uint32_t cbData; uint8_t *pbData; } DataBlob;

#define TAG 8

static uint64_t tag_of(const DataBlob *entropy)
{
    uint64_t h = 1469598103934665603ULL;                /* FNV-1a over the user id and the entropy */
    uint32_t uid = (uint32_t)getuid();
    for (int i = 0; i < 4; i++) { h ^= (uid >> (8 * i)) & 0xFF; h *= 1099511628211ULL; }
    for (uint32_t i = 0; entropy && entropy->pbData && i < entropy->cbData; i++) {
        h ^= entropy->pbData[i];
        h *= 1099511628211ULL;
    }
    return h;
}

static void scramble(uint8_t *data, uint32_t n, uint64_t seed)
{
    for (uint32_t i = 0; i < n; i++) {                 /* splitmix64 key stream */
        uint64_t z = (seed += 0x9E3779B97F4A7C15ULL);
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ULL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBULL;
        data[i] ^= (uint8_t)(z ^ (z >> 31));
    }
}

int CryptProtectData(const DataBlob *in, const WCHAR *description, const DataBlob *entropy,
                     void *reserved, void *prompt, uint32_t flags, DataBlob *out)
{
    (void)description; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out) { errno = EINVAL; return 0; }
    uint64_t tag = tag_of(entropy);
    out->cbData = TAG + in->cbData;
    out->pbData = malloc(out->cbData ? out->cbData : 1);
    memcpy(out->pbData, &tag, TAG);
    if (in->cbData) memcpy(out->pbData + TAG, in->pbData, in->cbData);
    scramble(out->pbData + TAG, in->cbData, tag);
    return 1;
}

int CryptUnprotectData(const DataBlob *in, void *description, const DataBlob *entropy,
                       void *reserved, void *prompt, uint32_t flags, DataBlob *out)
{
    (void)description; (void)reserved; (void)prompt; (void)flags;
    uint64_t tag = tag_of(entropy);
    if (!in || !out || in->cbData < TAG || memcmp(in->pbData, &tag, TAG) != 0) {
        errno = EACCES;                                 /* another user or another "finalidade" */
        return 0;
    }
    out->cbData = in->cbData - TAG;
    out->pbData = malloc(out->cbData ? out->cbData : 1);
    memcpy(out->pbData, in->pbData + TAG, out->cbData);
    scramble(out->pbData, out->cbData, tag);
    return 1;
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
