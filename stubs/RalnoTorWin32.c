/*
 * Stand-in for the Win32 kernel32.dll, user32.dll and gdi32.dll calls of the runtime (built as
 * libRalnoTorWin32.so, which the program's .exe.config maps all three names to under Mono). It is
 * no Windows: kernel32's loader maps "Name.dll" to libName.so beside this library over
 * dlopen/dlsym; device contexts, brushes, pens and fonts are small records drawn with libgdiplus;
 * a DIB section is a libgdiplus bitmap over pixel memory of its own, so Image.FromHbitmap can read
 * it; a window device context draws on the window's X11 drawable; PeekMessage runs the WinForms
 * loop of Mono once and reports no Win32 message; MessageBoxW shows nothing and answers OK.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { uint32_t version; void *callback; int no_thread; int no_codecs; } GdiplusStartupInput;
typedef struct { float x, y, width, height; } RectF;
int GdiplusStartup(uintptr_t *token, const GdiplusStartupInput *input, void *output);
int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, void *scan0, void **bitmap);
int GdipGetImageGraphicsContext(void *image, void **graphics);
int GdipCreateFromXDrawable_linux(unsigned long drawable, void *display, void **graphics);
int GdipDeleteGraphics(void *graphics);
int GdipDisposeImage(void *image);
int GdipCreateSolidFill(uint32_t argb, void **brush);
int GdipDeleteBrush(void *brush);
int GdipCreatePen1(uint32_t argb, float width, int unit, void **pen);
int GdipDeletePen(void *pen);
int GdipCreateFontFamilyFromName(const uint16_t *name, void *collection, void **family);
int GdipGetGenericFontFamilySansSerif(void **family);
int GdipCreateFont(void *family, float size, int style, int unit, void **font);
int GdipDeleteFont(void *font);
int GdipFillRectangleI(void *graphics, void *brush, int x, int y, int width, int height);
int GdipFillEllipseI(void *graphics, void *brush, int x, int y, int width, int height);
int GdipDrawEllipseI(void *graphics, void *pen, int x, int y, int width, int height);
int GdipDrawLineI(void *graphics, void *pen, int x1, int y1, int x2, int y2);
int GdipDrawString(void *graphics, const uint16_t *text, int length, void *font, const RectF *layout, void *format, void *brush);
int GdipSetInterpolationMode(void *graphics, int mode);
int GdipDrawImageRectRectI(void *graphics, void *image, int x, int y, int width, int height,
    int sx, int sy, int swidth, int sheight, int unit, void *attributes, void *callback, void *data);
void *XOpenDisplay(const char *name);
int XFlush(void *display);
int XSync(void *display, int discard);
int XGetGeometry(void *display, unsigned long drawable, unsigned long *root, int *x, int *y,
    unsigned int *width, unsigned int *height, unsigned int *border, unsigned int *depth);

enum { KindDc = 0x43440001, KindBrush, KindPen, KindFont };
enum { UnitPixel = 2, Format32bppRgb = 0x22009, NearestNeighbor = 5 };

typedef struct { int kind; void *handle; } Object; /* handle: GpSolidFill, GpPen (NULL for the null pen) or GpFont */
typedef struct Bitmap { void *image; void *graphics; uint32_t *pixels; size_t count; struct Bitmap *next; } Bitmap;
typedef struct { int kind; unsigned long window; Bitmap *bitmap; Object *brush, *pen, *font; int text_color, bk_mode, stretch_mode, x, y; } Dc;
typedef struct { int left, top, right, bottom; } Rect;
typedef struct { int x, y; } Point;
typedef struct { uint32_t size; int32_t width, height; uint16_t planes, bit_count; } BitmapInfoHeader;

static Bitmap *bitmaps;
static Object null_pen = { KindPen, NULL };
static void *x_display;
static char dll_directory[4096];

static uint32_t argb(int colorref)
{
    return 0xFF000000u | (colorref & 0xFF) << 16 | (colorref & 0xFF00) | (colorref >> 16 & 0xFF);
}

static void *display(void)
{
    if (!x_display) x_display = XOpenDisplay(NULL);
    return x_display;
}

static void startup(void)
{
    static int started;
    uintptr_t token;
    GdiplusStartupInput input = { 1, NULL, 0, 0 };
    if (!started) started = GdiplusStartup(&token, &input, NULL) == 0;
}

static Bitmap *find_bitmap(void *image)
{
    for (Bitmap *b = bitmaps; b; b = b->next) if (b->image == image) return b;
    return NULL;
}

/* A memory DC draws on its bitmap; a window DC on a graphics made for the call and freed by end. */
static void *begin(Dc *dc)
{
    void *graphics = NULL;
    if (!dc) return NULL;
    if (dc->bitmap) return dc->bitmap->graphics;
    if (dc->window && display() && GdipCreateFromXDrawable_linux(dc->window, display(), &graphics) != 0) graphics = NULL;
    return graphics;
}

static void end(Dc *dc, void *graphics)
{
    if (!graphics || dc->bitmap) return;
    GdipDeleteGraphics(graphics);
    XFlush(display());
}

static char *utf8(const uint16_t *wide, char *out, size_t capacity)
{
    size_t n = 0;
    for (; wide && *wide && n + 1 < capacity; wide++) out[n++] = *wide < 0x80 ? (char)*wide : '?';
    out[n] = 0;
    return out;
}

/* kernel32 */

int SetDllDirectoryW(const uint16_t *path)
{
    utf8(path, dll_directory, sizeof dll_directory);
    return 1;
}
int SetDllDirectory(const uint16_t *path) { return SetDllDirectoryW(path); }

/* "RalnoTorGpu.dll" is looked for as libRalnoTorGpu.so in the SetDllDirectory folder, then here. */
void *LoadLibrary(const uint16_t *file_name)
{
    char name[1024], path[8192], self[4096] = { 0 };
    Dl_info info;
    char *stem = basename(utf8(file_name, name, sizeof name));
    size_t length = strlen(stem);
    if (length > 4 && strcasecmp(stem + length - 4, ".dll") == 0) stem[length - 4] = 0;
    dladdr((void *)LoadLibrary, &info);
    strncpy(self, info.dli_fname, sizeof self - 1);
    const char *folders[2] = { dll_directory, dirname(self) };
    for (int i = 0; i < 2; i++) {
        if (!folders[i][0]) continue;
        snprintf(path, sizeof path, "%s/lib%s.so", folders[i], stem);
        void *library = dlopen(path, RTLD_NOW | RTLD_LOCAL);
        if (library) return library;
    }
    return NULL;
}
void *LoadLibraryW(const uint16_t *file_name) { return LoadLibrary(file_name); }

void *GetProcAddress(void *library, const char *name) { return library ? dlsym(library, name) : NULL; }

int FreeLibrary(void *library) { return library && dlclose(library) == 0; }

/* user32 */

void *GetDC(unsigned long window)
{
    Dc *dc = calloc(1, sizeof *dc);
    startup();
    dc->kind = KindDc;
    dc->window = window;
    dc->bk_mode = 2;
    return dc;
}

/* The program releases a window's DC before it closes the window, so this waits until the X server
   has drawn all that was sent for it: a closed window is then never drawn on. */
int ReleaseDC(unsigned long window, Dc *dc)
{
    if (dc->window && x_display) XSync(x_display, 0);
    free(dc);
    return 1;
}

int FillRect(Dc *dc, const Rect *rect, Object *brush)
{
    void *graphics = begin(dc);
    if (!graphics || !brush) return 0;
    if (rect->right > rect->left && rect->bottom > rect->top)
        GdipFillRectangleI(graphics, brush->handle, rect->left, rect->top, rect->right - rect->left, rect->bottom - rect->top);
    end(dc, graphics);
    return 1;
}

int GetClientRect(unsigned long window, Rect *rect)
{
    unsigned long root;
    int x, y;
    unsigned int width, height, border, depth;
    if (!window || !display() || !XGetGeometry(display(), window, &root, &x, &y, &width, &height, &border, &depth)) return 0;
    rect->left = rect->top = 0;
    rect->right = (int)width;
    rect->bottom = (int)height;
    return 1;
}

/* Runs System.Windows.Forms.Application.DoEvents through Mono's embedding API. */
int PeekMessage(void *message, void *window, unsigned minimum, unsigned maximum, unsigned remove)
{
    void *(*image_loaded)(const char *) = dlsym(RTLD_DEFAULT, "mono_image_loaded");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method_from_name)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*runtime_invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *image = image_loaded ? image_loaded("System.Windows.Forms") : NULL;
    void *application = image ? class_from_name(image, "System.Windows.Forms", "Application") : NULL;
    void *do_events = application ? method_from_name(application, "DoEvents", 0) : NULL;
    void *error = NULL;
    if (do_events) runtime_invoke(do_events, NULL, NULL, &error);
    return 0;
}

int TranslateMessage(const void *message) { return 0; }
intptr_t DispatchMessage(const void *message) { return 0; }

int MessageBoxW(void *window, const uint16_t *text, const uint16_t *caption, unsigned type) { return 1; }

/* gdi32 */

void *CreateCompatibleDC(Dc *dc) { return GetDC(0); }

int DeleteDC(Dc *dc) { return ReleaseDC(0, dc); }

/* Only the top-down 32-bit layout that CbImmediateUi asks for is made. */
void *CreateDIBSection(Dc *dc, const BitmapInfoHeader *info, unsigned usage, void **bits, void *section, unsigned offset)
{
    int width = info->width, height = info->height < 0 ? -info->height : info->height;
    Bitmap *bitmap = calloc(1, sizeof *bitmap);
    *bits = NULL;
    startup();
    bitmap->count = (size_t)width * height;
    bitmap->pixels = calloc(bitmap->count, 4);
    if (!bitmap->pixels || GdipCreateBitmapFromScan0(width, height, width * 4, Format32bppRgb, bitmap->pixels, &bitmap->image) != 0) {
        free(bitmap->pixels); free(bitmap); return NULL;
    }
    GdipGetImageGraphicsContext(bitmap->image, &bitmap->graphics);
    bitmap->next = bitmaps;
    bitmaps = bitmap;
    *bits = bitmap->pixels;
    return bitmap->image;
}

void *SelectObject(Dc *dc, void *value)
{
    Bitmap *bitmap = find_bitmap(value);
    Object *object = value, **slot;
    void *previous;
    if (!dc || !value) return NULL;
    if (bitmap) { previous = dc->bitmap ? dc->bitmap->image : NULL; dc->bitmap = bitmap; return previous; }
    slot = object->kind == KindBrush ? &dc->brush : object->kind == KindPen ? &dc->pen : object->kind == KindFont ? &dc->font : NULL;
    if (!slot) return NULL;
    previous = *slot;
    *slot = object;
    return previous;
}

int DeleteObject(void *value)
{
    Bitmap *bitmap = find_bitmap(value), **link;
    Object *object = value;
    if (bitmap) {
        for (link = &bitmaps; *link != bitmap; link = &(*link)->next) {}
        *link = bitmap->next;
        GdipDeleteGraphics(bitmap->graphics);
        GdipDisposeImage(bitmap->image);
        free(bitmap->pixels);
        free(bitmap);
        return 1;
    }
    if (!object || object == &null_pen) return 0;
    if (object->kind == KindBrush) GdipDeleteBrush(object->handle);
    else if (object->kind == KindPen) GdipDeletePen(object->handle);
    else if (object->kind == KindFont) GdipDeleteFont(object->handle);
    else return 0;
    free(object);
    return 1;
}

static Object *object(int kind, void *handle)
{
    Object *made = malloc(sizeof *made);
    made->kind = kind;
    made->handle = handle;
    return made;
}

void *CreateSolidBrush(int color)
{
    void *brush = NULL;
    startup();
    GdipCreateSolidFill(argb(color), &brush);
    return object(KindBrush, brush);
}

void *CreatePen(int style, int width, int color)
{
    void *pen = NULL;
    startup();
    GdipCreatePen1(argb(color), (float)(width < 1 ? 1 : width), UnitPixel, &pen);
    return object(KindPen, pen);
}

/* Only the null pen (8) is a stock object here. */
void *GetStockObject(int index) { return index == 8 ? &null_pen : NULL; }

void *CreateFontW(int height, int width, int escapement, int orientation, int weight, unsigned italic,
    unsigned underline, unsigned strike_out, unsigned char_set, unsigned output_precision,
    unsigned clip_precision, unsigned quality, unsigned pitch_and_family, const uint16_t *face_name)
{
    void *family = NULL, *font = NULL;
    startup();
    if (GdipCreateFontFamilyFromName(face_name, NULL, &family) != 0) GdipGetGenericFontFamilySansSerif(&family);
    GdipCreateFont(family, (float)(height < 0 ? -height : height), weight >= 700 ? 1 : 0, UnitPixel, &font);
    return object(KindFont, font);
}

int SetBkMode(Dc *dc, int mode) { int previous = dc->bk_mode; dc->bk_mode = mode; return previous; }
int SetTextColor(Dc *dc, int color) { int previous = dc->text_color; dc->text_color = color; return previous; }
int SetStretchBltMode(Dc *dc, int mode) { int previous = dc->stretch_mode; dc->stretch_mode = mode; return previous; }

int MoveToEx(Dc *dc, int x, int y, Point *previous)
{
    if (previous) { previous->x = dc->x; previous->y = dc->y; }
    dc->x = x;
    dc->y = y;
    return 1;
}

int LineTo(Dc *dc, int x, int y)
{
    void *graphics = begin(dc);
    if (graphics && dc->pen && dc->pen->handle) GdipDrawLineI(graphics, dc->pen->handle, dc->x, dc->y, x, y);
    end(dc, graphics);
    dc->x = x;
    dc->y = y;
    return graphics != NULL;
}

int PolyPolyline(Dc *dc, const Point *points, const uint32_t *counts, int polylines)
{
    for (int line = 0; line < polylines; points += counts[line++]) {
        for (uint32_t i = 0; i < counts[line]; i++) {
            if (i == 0) MoveToEx(dc, points[0].x, points[0].y, NULL);
            else LineTo(dc, points[i].x, points[i].y);
        }
    }
    return 1;
}

int Ellipse(Dc *dc, int left, int top, int right, int bottom)
{
    void *graphics = begin(dc);
    if (!graphics) return 0;
    if (dc->brush) GdipFillEllipseI(graphics, dc->brush->handle, left, top, right - left, bottom - top);
    if (dc->pen && dc->pen->handle) GdipDrawEllipseI(graphics, dc->pen->handle, left, top, right - left, bottom - top);
    end(dc, graphics);
    return 1;
}

int StretchBlt(Dc *target, int x, int y, int width, int height, Dc *source, int source_x, int source_y,
    int source_width, int source_height, int operation)
{
    void *graphics = source && source->bitmap ? begin(target) : NULL;
    if (!graphics) return 0;
    /* GDI leaves a DIB's fourth byte unused, libgdiplus reads it as alpha: the pixels that the
       program wrote itself are made opaque before they are copied. */
    for (size_t i = 0; i < source->bitmap->count; i++) source->bitmap->pixels[i] |= 0xFF000000u;
    GdipSetInterpolationMode(graphics, NearestNeighbor);
    GdipDrawImageRectRectI(graphics, source->bitmap->image, x, y, width, height,
        source_x, source_y, source_width, source_height, UnitPixel, NULL, NULL, NULL);
    end(target, graphics);
    return 1;
}

int BitBlt(Dc *target, int x, int y, int width, int height, Dc *source, int source_x, int source_y, int operation)
{
    return StretchBlt(target, x, y, width, height, source, source_x, source_y, width, height, operation);
}

int TextOutW(Dc *dc, int x, int y, const uint16_t *text, int length)
{
    void *graphics = begin(dc), *brush = NULL;
    RectF layout = { (float)x, (float)y, 0, 0 };
    if (!graphics || !dc->font) return 0;
    GdipCreateSolidFill(argb(dc->text_color), &brush);
    GdipDrawString(graphics, text, length, dc->font->handle, &layout, NULL, brush);
    GdipDeleteBrush(brush);
    end(dc, graphics);
    return 1;
}
