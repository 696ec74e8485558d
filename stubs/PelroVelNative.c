/* A stand-in for PelroVelNative.dll, the native engine of PelroVel Clipboard, which is not part of
   this repository. It keeps the state that the interface reads and applies the interface's commands
   to it; it has no network, devices or update service. It starts with the items of the data file
   that PELROVEL_STUB_DATA names (stubs/sample.txt is one), one a line:
     device ID OS REACHABLE NAME | paired ID NAME | transfer ID PERCENT NAME
     conflict ID TRANSFER DESTINATION | pairing ID CODE PEER
   Strings cross the boundary as UTF-16, as the interface's DllImports (CharSet.Unicode) pass them.
   Linux: cc -shared -fPIC -o PelroVelNative.dll stubs/PelroVelNative.c
   Windows x64: x86_64-w64-mingw32-gcc -shared -o PelroVelNative.dll stubs/PelroVelNative.c */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#include <windows.h>
#define API __declspec(dllexport) int __stdcall
static SRWLOCK lock = SRWLOCK_INIT;
static CONDITION_VARIABLE quit_signal = CONDITION_VARIABLE_INIT;
#define LOCK() AcquireSRWLockExclusive(&lock)
#define UNLOCK() ReleaseSRWLockExclusive(&lock)
#define WAIT() SleepConditionVariableSRW(&quit_signal, &lock, INFINITE, 0)
#define WAKE() WakeAllConditionVariable(&quit_signal)
#else
#include <pthread.h>
#define API int
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t quit_signal = PTHREAD_COND_INITIALIZER;
#define LOCK() pthread_mutex_lock(&lock)
#define UNLOCK() pthread_mutex_unlock(&lock)
#define WAIT() pthread_cond_wait(&quit_signal, &lock)
#define WAKE() pthread_cond_broadcast(&quit_signal)
#endif

typedef uint16_t wch;
#define MAX 1024
#define SIZE(field) (int)(sizeof field / sizeof *field)
#define REMOVE(items, count, i) memmove(&items[i], &items[i + 1], (--count - i) * sizeof *items)

typedef struct { wch id[64], name[256], session[64]; int os, reachable, connected; } Device;
typedef struct { wch id[64], name[256]; } Paired;
typedef struct { wch id[64], name[256]; int percent, phase, active, cancellable; } Transfer;
typedef struct { wch id[64], transfer[64], destination[256]; } Conflict;
typedef struct { wch id[64], code[64], peer[256]; } Pairing;

/* The state, guarded by lock: Run's thread and the interface's both call in. Conflicts and pairing
   requests wait in order; the snapshot shows the first of each. */
static Device devices[MAX];
static Paired paired[MAX];
static Transfer transfers[MAX];
static Conflict conflicts[MAX];
static Pairing pairings[MAX];
static int device_count, paired_count, transfer_count, conflict_count, pairing_count;
static int loaded, quitting, startup, notifications, sessions;

static void widen(const char *in, wch *out, int size) {
  int n = 0;
  while (*in && n < size - 1) {
    unsigned c = (unsigned char)*in++;
    if (c >= 0xC0) {
      int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
      c &= 0x3F >> more;
      while (more-- && (*in & 0xC0) == 0x80) c = c << 6 | (*in++ & 0x3F);
    }
    if (c > 0xFFFF) {
      if (n + 2 >= size) break;
      c -= 0x10000; out[n++] = 0xD800 | c >> 10; c = 0xDC00 | (c & 0x3FF);
    }
    out[n++] = (wch)c;
  }
  out[n] = 0;
}

static void copy(wch *to, const wch *from, int size) {
  int n = 0;
  for (; from[n] && n < size - 1; n++) to[n] = from[n];
  to[n] = 0;
}

static int same(const wch *a, const wch *b) {
  while (*a && *a == *b) a++, b++;
  return *a == *b;
}

static int is(const wch *text, const char *ascii) {
  while (*text && *text == (unsigned char)*ascii) text++, ascii++;
  return *text == (unsigned char)*ascii;
}

static void load(void) {
  const char *path = getenv("PELROVEL_STUB_DATA");
  FILE *file = path ? fopen(path, "r") : NULL;
  char line[1024], a[64], b[64];
  int number, flag, n;
  loaded = 1;
  if (!file) return;
  while (fgets(line, sizeof line, file)) {
    line[strcspn(line, "\r\n")] = 0;
    n = 0;
    if (sscanf(line, "device %63s %d %d %n", a, &number, &flag, &n) == 3 && n && device_count < MAX) {
      Device *device = &devices[device_count++];
      widen(a, device->id, SIZE(device->id)); widen(line + n, device->name, SIZE(device->name));
      device->os = number; device->reachable = flag;
    } else if (sscanf(line, "paired %63s %n", a, &n) == 1 && n && paired_count < MAX) {
      widen(a, paired[paired_count].id, SIZE(paired->id)); widen(line + n, paired[paired_count++].name, SIZE(paired->name));
    } else if (sscanf(line, "transfer %63s %d %n", a, &number, &n) == 2 && n && transfer_count < MAX) {
      Transfer *transfer = &transfers[transfer_count++];
      widen(a, transfer->id, SIZE(transfer->id)); widen(line + n, transfer->name, SIZE(transfer->name));
      transfer->percent = number; transfer->phase = 1; transfer->active = transfer->cancellable = 1;
    } else if (sscanf(line, "conflict %63s %63s %n", a, b, &n) == 2 && n && conflict_count < MAX) {
      Conflict *conflict = &conflicts[conflict_count++];
      widen(a, conflict->id, SIZE(conflict->id)); widen(b, conflict->transfer, SIZE(conflict->transfer));
      widen(line + n, conflict->destination, SIZE(conflict->destination));
    } else if (sscanf(line, "pairing %63s %63s %n", a, b, &n) == 2 && n && pairing_count < MAX) {
      Pairing *pairing = &pairings[pairing_count++];
      widen(a, pairing->id, SIZE(pairing->id)); widen(b, pairing->code, SIZE(pairing->code));
      widen(line + n, pairing->peer, SIZE(pairing->peer));
    }
  }
  fclose(file);
}

typedef struct { wch *text; int length, size; } Out;

static void put(Out *out, wch c) {
  if (out->length == out->size) {
    out->size = out->size ? out->size * 2 : 4096;
    out->text = realloc(out->text, out->size * sizeof *out->text);
  }
  out->text[out->length++] = c;
}

/* Appends ASCII text in which %d is an int, %b a JSON boolean, %a ASCII text, %s a JSON string of
   UTF-16 text and %% a percent sign. */
static void emit(Out *out, const char *format, ...) {
  char number[16];
  const char *ascii;
  const wch *text;
  va_list args;
  va_start(args, format);
  for (; *format; format++) {
    if (*format != '%') { put(out, (unsigned char)*format); continue; }
    ascii = "";
    switch (*++format) {
    case 'd': sprintf(number, "%d", va_arg(args, int)); ascii = number; break;
    case 'b': ascii = va_arg(args, int) ? "true" : "false"; break;
    case 'a': ascii = va_arg(args, const char *); break;
    case '%': ascii = "%"; break;
    case 's':
      put(out, '"');
      for (text = va_arg(args, const wch *); *text; text++) {
        if (*text < 0x20) { sprintf(number, "\\u%04x", *text); emit(out, "%a", number); continue; }
        if (*text == '"' || *text == '\\') put(out, '\\');
        put(out, *text);
      }
      put(out, '"');
      break;
    }
    while (*ascii) put(out, (unsigned char)*ascii++);
  }
  va_end(args);
}

/* The snapshot in the shape of the interface's Envelope. */
static void snapshot(Out *out) {
  int i;
  emit(out, "{\"state\":{\"version\":\"stand-in\",\"show\":1,\"feedback\":0,\"status\":0,\"startup\":%b,\"startupAvailable\":true,"
       "\"notifications\":%b,\"message\":null,\"messageSerial\":0,\"devices\":[", startup, notifications);
  for (i = 0; i < device_count; i++)
    emit(out, "%a{\"id\":%s,\"name\":%s,\"connected\":%b,\"reachable\":%b,\"session\":%s,\"os\":%d}", i ? "," : "",
         devices[i].id, devices[i].name, devices[i].connected, devices[i].reachable, devices[i].session, devices[i].os);
  emit(out, "],\"paired\":[");
  for (i = 0; i < paired_count; i++) emit(out, "%a{\"id\":%s,\"name\":%s}", i ? "," : "", paired[i].id, paired[i].name);
  emit(out, "],\"transfers\":[");
  for (i = 0; i < transfer_count; i++)
    emit(out, "%a{\"id\":%s,\"name\":%s,\"phaseText\":\"%a\",\"amount\":\"%d%%\",\"phase\":%d,\"percent\":%d,\"known\":true,\"active\":%b,\"canCancel\":%b}",
         i ? "," : "", transfers[i].id, transfers[i].name, transfers[i].active ? "Receiving" : "Cancelled", transfers[i].percent,
         transfers[i].phase, transfers[i].percent, transfers[i].active, transfers[i].cancellable);
  emit(out, "],\"conflict\":");
  if (conflict_count) emit(out, "{\"id\":%s,\"transferId\":%s,\"destination\":%s,\"canReplace\":true}", conflicts->id, conflicts->transfer, conflicts->destination);
  else emit(out, "null");
  emit(out, "},\"pairing\":");
  if (pairing_count) emit(out, "{\"id\":%s,\"peer\":%s,\"code\":%s,\"changed\":false}}", pairings->id, pairings->peer, pairings->code);
  else emit(out, "null}");
}

static void print(const wch *text) {
  for (; *text; text++)
    if (*text < 0x80) fputc(*text, stderr);
    else if (*text < 0x800) fprintf(stderr, "%c%c", 0xC0 | *text >> 6, 0x80 | (*text & 0x3F));
    else fprintf(stderr, "%c%c%c", 0xE0 | *text >> 12, 0x80 | (*text >> 6 & 0x3F), 0x80 | (*text & 0x3F));
}

static int apply(const wch *verb, const wch *id, const wch *value) {
  char session[16];
  int i, j;
  if (is(verb, "quit")) { quitting = 1; WAKE(); return 1; }
  if ((is(verb, "startup") || is(verb, "notifications")) && (is(value, "1") || is(value, "0"))) {
    *(is(verb, "startup") ? &startup : &notifications) = is(value, "1");
    return 1;
  }
  if (is(verb, "website") || is(verb, "update") || is(verb, "bug") || is(verb, "uiError")) {
    fputs("PelroVelNative stand-in: ", stderr); print(verb); fputc(' ', stderr); print(id); fputc(' ', stderr); print(value); fputc('\n', stderr);
    return 1;
  }
  if (is(verb, "connect"))
    for (i = 0; i < device_count; i++)
      if (same(devices[i].id, id)) {
        sprintf(session, "s%d", ++sessions);
        widen(session, devices[i].session, SIZE(devices[i].session));
        devices[i].connected = 1;
        return 1;
      }
  if (is(verb, "disconnect"))
    for (i = 0; i < device_count; i++)
      if (devices[i].connected && same(devices[i].session, id)) { devices[i].connected = 0; devices[i].session[0] = 0; return 1; }
  if (is(verb, "forget"))
    for (i = 0; i < paired_count; i++)
      if (same(paired[i].id, id)) {
        for (j = 0; j < device_count; j++)
          if (same(devices[j].id, id)) { devices[j].connected = 0; devices[j].session[0] = 0; }
        REMOVE(paired, paired_count, i);
        return 1;
      }
  if (is(verb, "pair") && (is(value, "accept") || is(value, "reject")))
    for (i = 0; i < pairing_count; i++)
      if (same(pairings[i].id, id)) {
        if (is(value, "accept") && paired_count < MAX) {
          copy(paired[paired_count].id, pairings[i].id, SIZE(paired->id));
          copy(paired[paired_count++].name, pairings[i].peer, SIZE(paired->name));
        }
        REMOVE(pairings, pairing_count, i);
        return 1;
      }
  if (is(verb, "cancel"))
    for (i = 0; i < transfer_count; i++)
      if (transfers[i].active && same(transfers[i].id, id)) {
        transfers[i].phase = 9; transfers[i].active = transfers[i].cancellable = 0;
        return 1;
      }
  if (is(verb, "conflict"))
    for (i = 0; i < conflict_count; i++)
      if (same(conflicts[i].id, id)) { REMOVE(conflicts, conflict_count, i); return 1; }
  return 0;
}

/* Blocks until the quit command, then returns 0. */
API PelroVelRun(void) {
  LOCK();
  while (!quitting) WAIT();
  UNLOCK();
  return 0;
}

/* Returns the snapshot's length with its terminating null, and writes it only when that fits. */
API PelroVelSnapshot(wch *text, int capacity) {
  Out out = { 0 };
  LOCK();
  if (!loaded) load();
  snapshot(&out);
  UNLOCK();
  put(&out, 0);
  if (text && out.length <= capacity) memcpy(text, out.text, out.length * sizeof *out.text);
  free(out.text);
  return out.length;
}

/* 1 when the command was applied, 0 for a verb or id that the stand-in doesn't know. */
API PelroVelCommand(const wch *verb, const wch *id, const wch *value) {
  int applied;
  LOCK();
  if (!loaded) load();
  applied = apply(verb, id, value);
  UNLOCK();
  return applied;
}

/* Replies with what it received; 1 when the body has text, 0 when it is empty. */
API PelroVelFeedback(const wch *body, wch *result, int capacity) {
  char reply[96];
  int length = 0;
  while (body[length]) length++;
  if (length) sprintf(reply, "The stand-in engine received %d characters of feedback.", length);
  else strcpy(reply, "The stand-in engine received no feedback text.");
  if (result && capacity > 0) widen(reply, result, capacity);
  return length > 0;
}
