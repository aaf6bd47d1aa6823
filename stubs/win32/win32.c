/* Stand-in for the Windows DLL functions the suite P/Invokes (user32, kernel32, shell32, dwmapi).
 * It answers as a Windows desktop on which no Claude window is open unless the Claude Desktop
 * stand-in runs (then its one window is found, below): other windows are not found,
 * attaching a console and the DPI calls report failure, SetWindowPos succeeds, SHAppBarMessage and
 * the DWM calls fail, keybd_event does nothing, the Recycle Bin is the desktop trash, a
 * microphone only where MICROPHONE_PCM names a sound file; the one monitor is the X display's screen. OpenProcess and QueryFullProcessImageName read this
 * machine's processes from /proc, naming a Mono process by the .exe it runs.
 * Built with gcc into libwin32.so beside each program; App.config maps each DLL to it. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <limits.h>
#include <strings.h>
#include <dlfcn.h>
#include <sys/stat.h>
#include <pthread.h>

typedef int BOOL;
typedef void *HWND;
typedef intptr_t LRESULT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*ENUMPROC)(HWND, intptr_t);

#define E_FAIL ((int32_t)0x80004005)

/* user32: the one window there is to find is the Claude Desktop stand-in's (stubs/ClaudeDesktop),
 * which keeps it in $HOME/.claude-desktop as "pid shown left top right bottom title" while that
 * process lives; its handle is 0x7E000000 | pid. Hidden means minimized. */
typedef struct { int pid, shown; RECT r; char title[256]; } CLAUDEWIN;
static int claude_file(char *p, size_t n) { const char *home = getenv("HOME"); return home && snprintf(p, n, "%s/.claude-desktop", home) > 0; }
static int claude_window(CLAUDEWIN *w)
{
  char p[PATH_MAX];
  FILE *f;
  int n;
  if (!claude_file(p, sizeof p) || !(f = fopen(p, "r"))) return 0;
  n = fscanf(f, "%d %d %d %d %d %d %255[^\n]", &w->pid, &w->shown, &w->r.left, &w->r.top, &w->r.right, &w->r.bottom, w->title);
  fclose(f);
  snprintf(p, sizeof p, "/proc/%d", w->pid);
  return n == 7 && w->pid > 0 && access(p, F_OK) == 0;
}
#define CLAUDE_HWND(pid) ((HWND)(intptr_t)(0x7E000000 | (pid)))
static int is_claude(HWND h, CLAUDEWIN *w) { return h && claude_window(w) && h == CLAUDE_HWND(w->pid); }
static void claude_save(const CLAUDEWIN *w)
{
  char p[PATH_MAX], tmp[PATH_MAX + 8];
  FILE *f;
  if (!claude_file(p, sizeof p)) return;
  snprintf(tmp, sizeof tmp, "%s.win32", p);
  if (!(f = fopen(tmp, "w"))) return;
  fprintf(f, "%d %d %d %d %d %d %s\n", w->pid, w->shown, w->r.left, w->r.top, w->r.right, w->r.bottom, w->title);
  fclose(f);
  rename(tmp, p);
}
BOOL EnumWindows(ENUMPROC cb, intptr_t l) { CLAUDEWIN w; if (cb && claude_window(&w)) cb(CLAUDE_HWND(w.pid), l); return 1; }
BOOL IsWindow(HWND h) { CLAUDEWIN w; return is_claude(h, &w); }
BOOL IsWindowVisible(HWND h) { CLAUDEWIN w; return is_claude(h, &w) && w.shown; }
BOOL IsIconic(HWND h) { CLAUDEWIN w; return is_claude(h, &w) && !w.shown; }
HWND GetWindow(HWND h, uint32_t cmd) { (void)h; (void)cmd; return 0; }
uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{ CLAUDEWIN w; int c = is_claude(h, &w); if (pid) *pid = c ? (uint32_t)w.pid : 0; return c ? (uint32_t)w.pid : 0; }
BOOL GetWindowRect(HWND h, RECT *r) { CLAUDEWIN w; int c = is_claude(h, &w); if (r) { if (c) *r = w.r; else memset(r, 0, sizeof *r); } return c; }
/* Moving or sizing Claude's window moves the stand-in's. */
BOOL SetWindowPos(HWND h, HWND after, int x, int y, int w, int hh, uint32_t flags)
{
  CLAUDEWIN c;
  (void)after;
  if (!is_claude(h, &c)) return 1;
  if (!(flags & 2)) { c.r.right += x - c.r.left; c.r.bottom += y - c.r.top; c.r.left = x; c.r.top = y; }  /* SWP_NOMOVE */
  if (!(flags & 1)) { c.r.right = c.r.left + w; c.r.bottom = c.r.top + hh; }                               /* SWP_NOSIZE */
  claude_save(&c);
  return 1;
}
int GetWindowTextLength(HWND h) { CLAUDEWIN w; return is_claude(h, &w) ? (int)strlen(w.title) : 0; }
int GetWindowTextLengthW(HWND h) { return GetWindowTextLength(h); }
intptr_t GetWindowLongPtrW(HWND h, int i) { (void)h; (void)i; return 0; }
intptr_t SetWindowLongPtrW(HWND h, int i, intptr_t v) { (void)h; (void)i; (void)v; return 0; }
intptr_t GetWindowLong(HWND h, int i) { (void)h; (void)i; return 0; }
intptr_t SetWindowLong(HWND h, int i, intptr_t v) { (void)h; (void)i; (void)v; return 0; }
HWND SetWinEventHook(uint32_t min, uint32_t max, void *mod, void *cb, uint32_t pid, uint32_t tid, uint32_t flags)
{ (void)min; (void)max; (void)mod; (void)cb; (void)pid; (void)tid; (void)flags; return (HWND)(intptr_t)1; }
BOOL UnhookWinEvent(HWND hook) { (void)hook; return 1; }
BOOL SetProcessDpiAwarenessContext(intptr_t ctx) { (void)ctx; return 0; }
BOOL SetProcessDPIAware(void) { return 0; }
uint32_t GetDpiForWindow(HWND h) { (void)h; return 0; }
HWND FindWindow(const void *cls, const void *title) { (void)cls; (void)title; return 0; }
HWND FindWindowW(const void *cls, const void *title) { (void)cls; (void)title; return 0; }
BOOL SetForegroundWindow(HWND h) { (void)h; return 0; }
HWND GetForegroundWindow(void) { return 0; }
BOOL ShowWindow(HWND h, int cmd) { (void)h; (void)cmd; return 0; }
LRESULT SendMessage(HWND h, int msg, intptr_t w, void *l) { (void)h; (void)msg; (void)w; (void)l; return 0; }
LRESULT SendMessageW(HWND h, int msg, intptr_t w, void *l) { (void)h; (void)msg; (void)w; (void)l; return 0; }
LRESULT SendMessageTimeoutW(HWND h, int msg, intptr_t w, void *l, int flags, int timeout, intptr_t *result)
{ (void)h; (void)msg; (void)w; (void)l; (void)flags; (void)timeout; if (result) *result = 0; return 0; }
LRESULT SendMessageTimeout(HWND h, int msg, intptr_t w, void *l, int flags, int timeout, intptr_t *result)
{ return SendMessageTimeoutW(h, msg, w, l, flags, timeout, result); }
int GetClassName(HWND h, void *s, int n) { (void)h; (void)s; (void)n; return 0; }
int GetClassNameW(HWND h, void *s, int n) { (void)h; (void)s; (void)n; return 0; }
/* One monitor: the X display's screen, read through libX11 when there is a display. */
typedef struct { int32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; } MONITORINFO;
static int screen_size(int *w, int *h)
{
  void *x = dlopen("libX11.so.6", RTLD_LAZY);
  void *(*open)(const char *); int (*width)(void *, int), (*height)(void *, int), (*close)(void *);
  void *d;
  if (!x) return 0;
  open = (void *(*)(const char *))dlsym(x, "XOpenDisplay");
  width = (int (*)(void *, int))dlsym(x, "XDisplayWidth");
  height = (int (*)(void *, int))dlsym(x, "XDisplayHeight");
  close = (int (*)(void *))dlsym(x, "XCloseDisplay");
  d = open && width && height && close ? open(NULL) : NULL;
  if (!d) return 0;
  *w = width(d, 0); *h = height(d, 0);
  close(d);
  return 1;
}
HWND MonitorFromWindow(HWND h, uint32_t flags) { int w, hh; (void)h; (void)flags; return screen_size(&w, &hh) ? (HWND)(intptr_t)1 : 0; }
BOOL GetMonitorInfoW(HWND m, MONITORINFO *info)
{
  int w, h;
  if (!m || !info || !screen_size(&w, &h)) return 0;
  info->rcMonitor.left = info->rcMonitor.top = 0; info->rcMonitor.right = w; info->rcMonitor.bottom = h;
  info->rcWork = info->rcMonitor;
  info->dwFlags = 1;  /* MONITORINFOF_PRIMARY */
  return 1;
}
BOOL GetMonitorInfo(HWND m, MONITORINFO *info) { return GetMonitorInfoW(m, info); }
void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra) { (void)vk; (void)scan; (void)flags; (void)extra; }

/* dwmapi: DWM gives no answer */
int32_t DwmGetWindowAttribute(HWND h, int attr, void *v, int size) { (void)h; (void)attr; (void)v; (void)size; return E_FAIL; }
int32_t DwmSetWindowAttribute(HWND h, int attr, void *v, int size) { (void)h; (void)attr; (void)v; (void)size; return E_FAIL; }

/* shell32: no app bars */
uintptr_t SHAppBarMessage(uint32_t msg, void *data) { (void)msg; (void)data; return 0; }

/* shell32: the Recycle Bin is the desktop trash, $HOME/.local/share/Trash (FO_DELETE with
 * FOF_ALLOWUNDO moves each item of the double-null list there; anything else is refused) */
typedef struct { HWND hwnd; uint32_t func; const uint16_t *from, *to; uint16_t flags; BOOL aborted; void *map; const uint16_t *title; } SHFILEOP;
static void utf8(const uint16_t *w, char *out, size_t n)
{
  size_t o = 0;
  for (; *w && o + 4 < n; w++) {
    if (*w < 0x80) out[o++] = (char)*w;
    else if (*w < 0x800) { out[o++] = (char)(0xC0 | *w >> 6); out[o++] = (char)(0x80 | (*w & 0x3F)); }
    else { out[o++] = (char)(0xE0 | *w >> 12); out[o++] = (char)(0x80 | (*w >> 6 & 0x3F)); out[o++] = (char)(0x80 | (*w & 0x3F)); }
  }
  out[o] = 0;
}
int SHFileOperationW(SHFILEOP *op)
{
  static const char *levels[] = { "/.local", "/.local/share", "/.local/share/Trash", "/.local/share/Trash/files" };
  char from[PATH_MAX], to[PATH_MAX];
  const uint16_t *w;
  const char *home = getenv("HOME"), *name;
  int i;
  if (!op || op->func != 3 || !(op->flags & 0x40) || !home) return 0x78;
  for (i = 0; i < 4; i++) { snprintf(to, sizeof to, "%s%s", home, levels[i]); mkdir(to, 0700); }
  for (w = op->from; w && *w; ) {
    utf8(w, from, sizeof from);
    while (*w++) ;
    name = strrchr(from, '/') ? strrchr(from, '/') + 1 : from;
    snprintf(to, sizeof to, "%s%s/%s", home, levels[3], name);
    for (i = 2; access(to, F_OK) == 0; i++) snprintf(to, sizeof to, "%s%s/%s.%d", home, levels[3], name, i);
    if (rename(from, to) != 0) { op->aborted = 1; return 0x7C; }
  }
  return 0;
}

/* kernel32 */
BOOL AttachConsole(int pid) { (void)pid; return 0; }
BOOL CloseHandle(HWND h) { (void)h; return 1; }

/* A process handle here is its pid; zero when there is no such process. */
HWND OpenProcess(uint32_t rights, BOOL inherit, int pid)
{
  char p[64];
  (void)rights; (void)inherit;
  snprintf(p, sizeof p, "/proc/%d", pid);
  return pid > 0 && access(p, F_OK) == 0 ? (HWND)(intptr_t)pid : 0;
}

/* The image's full path, as UTF-16; for a Mono process, the .exe it runs. */
BOOL QueryFullProcessImageNameW(HWND h, int flags, uint16_t *name, int *size)
{
  char p[64], path[PATH_MAX], cwd[PATH_MAX], args[8192];
  int pid = (int)(intptr_t)h, i;
  ssize_t n;
  (void)flags;
  snprintf(p, sizeof p, "/proc/%d/exe", pid);
  n = readlink(p, path, sizeof path - 1);
  if (n <= 0) return 0;
  path[n] = 0;
  if (strstr(strrchr(path, '/') ? strrchr(path, '/') : path, "mono")) {
    FILE *f;
    snprintf(p, sizeof p, "/proc/%d/cmdline", pid);
    f = fopen(p, "rb");
    if (!f) return 0;
    n = (ssize_t)fread(args, 1, sizeof args - 1, f);
    fclose(f);
    args[n > 0 ? n : 0] = 0;
    for (i = 0; i < n; i += (int)strlen(args + i) + 1) {
      size_t len = strlen(args + i);
      if (len > 4 && strcasecmp(args + i + len - 4, ".exe") == 0) {
        if (args[i] == '/') snprintf(path, sizeof path, "%s", args + i);
        else {
          snprintf(p, sizeof p, "/proc/%d/cwd", pid);
          n = readlink(p, cwd, sizeof cwd - 1);
          if (n <= 0) return 0;
          cwd[n] = 0;
          snprintf(path, sizeof path, "%s/%s", cwd, args + i);
        }
        break;
      }
    }
  }
  n = (ssize_t)strlen(path);
  if (!size || n + 1 > *size) return 0;
  for (i = 0; i <= n; i++) name[i] = (unsigned char)path[i];
  *size = (int)n;
  return 1;
}
BOOL QueryFullProcessImageName(HWND h, int flags, uint16_t *name, int *size) { return QueryFullProcessImageNameW(h, flags, name, size); }

/* winmm: no microphones, unless MICROPHONE_PCM names a raw 16 kHz mono 16-bit PCM file: then one
 * microphone, which "hears" that file over and over at its real pace, filling each buffer it is
 * handed in turn and marking it done. */
typedef struct WAVEHDR { char *data; uint32_t length, recorded; uintptr_t user; uint32_t flags, loops; struct WAVEHDR *next; uintptr_t reserved; } WAVEHDR;
typedef struct { FILE *f; WAVEHDR *queue[32]; int count, running; pthread_t thread; pthread_mutex_t lock; } WAVEIN;
#define WHDR_DONE 1
#define WHDR_PREPARED 2
uint32_t waveInGetNumDevs(void) { return getenv("MICROPHONE_PCM") ? 1 : 0; }
uint32_t waveInGetDevCapsW(uintptr_t id, void *caps, uint32_t size)
{
  static const char name[] = "Microphone (stand-in)";
  uint16_t *pname = (uint16_t *)((char *)caps + 8);
  size_t i;
  if (id != 0 || !getenv("MICROPHONE_PCM") || !caps || size < 80) return 2; /* MMSYSERR_BADDEVICEID */
  memset(caps, 0, size);
  for (i = 0; i < sizeof name; i++) pname[i] = (uint16_t)name[i];
  *(uint16_t *)((char *)caps + 76) = 1;  /* wChannels */
  return 0;
}
uint32_t waveInOpen(HWND *h, uintptr_t id, void *format, void *cb, void *inst, uint32_t flags)
{
  const char *file = getenv("MICROPHONE_PCM");
  WAVEIN *w;
  (void)format; (void)cb; (void)inst; (void)flags;
  if (h) *h = 0;
  if (id != 0 || !file) return 2;
  w = calloc(1, sizeof *w);
  if (!w || !(w->f = fopen(file, "rb"))) { free(w); return 1; } /* MMSYSERR_ERROR */
  pthread_mutex_init(&w->lock, NULL);
  *h = w;
  return 0;
}
uint32_t waveInPrepareHeader(HWND h, WAVEHDR *hdr, uint32_t size) { (void)h; (void)size; hdr->flags |= WHDR_PREPARED; return 0; }
uint32_t waveInUnprepareHeader(HWND h, WAVEHDR *hdr, uint32_t size) { (void)h; (void)size; hdr->flags &= ~WHDR_PREPARED; return 0; }
uint32_t waveInAddBuffer(HWND h, WAVEHDR *hdr, uint32_t size)
{
  WAVEIN *w = h;
  (void)size;
  if (!w) return 5; /* MMSYSERR_INVALHANDLE */
  pthread_mutex_lock(&w->lock);
  hdr->flags &= ~WHDR_DONE; hdr->recorded = 0;
  if (w->count < 32) w->queue[w->count++] = hdr;
  pthread_mutex_unlock(&w->lock);
  return 0;
}
static void *hear(void *arg)
{
  WAVEIN *w = arg;
  while (w->running) {
    WAVEHDR *hdr = NULL;
    size_t n;
    pthread_mutex_lock(&w->lock);
    if (w->count) { hdr = w->queue[0]; memmove(w->queue, w->queue + 1, --w->count * sizeof *w->queue); }
    pthread_mutex_unlock(&w->lock);
    if (!hdr) { usleep(10000); continue; }
    usleep(hdr->length * 1000000u / 32000u);  /* 32000 bytes a second */
    n = fread(hdr->data, 1, hdr->length, w->f);
    if (n < hdr->length) { rewind(w->f); n += fread(hdr->data + n, 1, hdr->length - n, w->f); }
    hdr->recorded = (uint32_t)n;
    __atomic_or_fetch(&hdr->flags, WHDR_DONE, __ATOMIC_RELEASE);
  }
  return NULL;
}
uint32_t waveInStart(HWND h)
{
  WAVEIN *w = h;
  if (!w) return 5;
  if (!w->running) { w->running = 1; pthread_create(&w->thread, NULL, hear, w); }
  return 0;
}
uint32_t waveInReset(HWND h)
{
  WAVEIN *w = h;
  int i;
  if (!w) return 5;
  if (w->running) { w->running = 0; pthread_join(w->thread, NULL); }
  pthread_mutex_lock(&w->lock);
  for (i = 0; i < w->count; i++) w->queue[i]->flags |= WHDR_DONE;
  w->count = 0;
  pthread_mutex_unlock(&w->lock);
  return 0;
}
uint32_t waveInClose(HWND h)
{
  WAVEIN *w = h;
  if (!w) return 0;
  waveInReset(h);
  fclose(w->f);
  pthread_mutex_destroy(&w->lock);
  free(w);
  return 0;
}

/* wintrust: no file here carries a signature Windows trusts */
int32_t WinVerifyTrust(HWND h, void *action, void *data) { (void)h; (void)action; (void)data; return (int32_t)0x800B0100; /* TRUST_E_NOSIGNATURE */ }

/* ntdll: no WNF state (Focus Assist unknown) */
int32_t NtQueryWnfStateData(void *name, void *type, void *scope, uint32_t *stamp, void *buf, uint32_t *size)
{ (void)name; (void)type; (void)scope; (void)buf; if (stamp) *stamp = 0; if (size) *size = 0; return (int32_t)0xC0000001; }
