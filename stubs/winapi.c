/*
 * Stand-in for the Windows libraries that src/ calls directly (user32, gdi32, dwmapi, dwrite),
 * which do not exist under Mono on Linux. The build puts it beside the exe as libuser32.so,
 * libdwmapi.so and libdwrite.so, which Mono finds for those DLL names by itself, and as
 * libwinapi.so, to which Design.exe.config maps gdi32 on Linux only. Each function answers as
 * Windows does when it has nothing to do: no font is made, no message is handled, no window is a
 * child, no DirectWrite factory exists. The callers then go on along their own paths: the text box
 * keeps the font WinForms gave it, and Lettertypen falls back to SkiaSharp's lookups.
 */
#include <stddef.h>
#include <stdint.h>

#define E_NOTIMPL ((int32_t)0x80004001)
#define HRESULT_INVALID_WINDOW ((int32_t)0x80070578)

/* user32 */
int32_t EnableWindow(void *hwnd, int32_t enable) { (void)hwnd; (void)enable; return 0; }
int32_t IsChild(void *parent, void *child) { (void)parent; (void)child; return 0; }
intptr_t SendMessageW(void *hwnd, int32_t msg, intptr_t w, intptr_t l) { (void)hwnd; (void)msg; (void)w; (void)l; return 0; }
intptr_t SendMessage(void *hwnd, int32_t msg, intptr_t w, intptr_t l) { return SendMessageW(hwnd, msg, w, l); }

/* gdi32 */
void *CreateFontW(int32_t h, int32_t w, int32_t esc, int32_t orient, int32_t weight, int32_t italic, int32_t underline,
                  int32_t strike, int32_t charset, int32_t outprec, int32_t clipprec, int32_t quality, int32_t pitch, const void *face)
{
    (void)h; (void)w; (void)esc; (void)orient; (void)weight; (void)italic; (void)underline; (void)strike;
    (void)charset; (void)outprec; (void)clipprec; (void)quality; (void)pitch; (void)face;
    return NULL;
}
void *SelectObject(void *dc, void *obj) { (void)dc; (void)obj; return NULL; }
int32_t GetTextFaceW(void *dc, int32_t n, void *name) { (void)dc; (void)n; (void)name; return 0; }
int32_t DeleteObject(void *obj) { (void)obj; return 0; }

/* dwmapi */
int32_t DwmSetWindowAttribute(void *hwnd, int32_t attr, const void *value, int32_t size) { (void)hwnd; (void)attr; (void)value; (void)size; return HRESULT_INVALID_WINDOW; }

/* dwrite */
int32_t DWriteCreateFactory(int32_t type, const void *iid, void **factory) { (void)type; (void)iid; if (factory) *factory = NULL; return E_NOTIMPL; }
