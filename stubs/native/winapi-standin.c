/*
 * Stand-in for the Windows system libraries (user32, uxtheme, winmm, ole32, kernel32, advapi32,
 * sas, ntdll) that EndpointPilot calls through P/Invoke. Under Mono, src/App.config maps those DLL names
 * to this library, built by src/EndpointPilot.csproj on machines other than Windows. Each call is
 * accepted and answered as an idle machine without that Windows service would answer it; nothing
 * is done to this machine.
 */
#include <stdint.h>
#include <unistd.h>

typedef int32_t BOOL;
typedef uint32_t UINT;
typedef int32_t HRESULT;

/* user32: the clipboard sequence moves on at every look, so every read counts as a change. */
static UINT clipboard_sequence;
UINT GetClipboardSequenceNumber(void) { return __atomic_add_fetch(&clipboard_sequence, 1, __ATOMIC_SEQ_CST); }

/* uxtheme: no visual themes here. */
HRESULT SetWindowTheme(void *hwnd, const void *app, const void *list) { return 0; }

/* winmm: the timer resolution is accepted (TIMERR_NOERROR). */
UINT timeBeginPeriod(UINT period) { return 0; }
UINT timeEndPeriod(UINT period) { return 0; }

/* ole32: no COM classes are registered (REGDB_E_CLASSNOTREG). */
HRESULT CoCreateInstance(const void *clsid, void *outer, UINT context, const void *iid, void **result)
{
    if (result) *result = 0;
    return (HRESULT)0x80040154u;
}

/* user32: no pointer shape to report (RemoteCursor then sends the arrow); the mouse hook is
 * accepted and never called, since no mouse input arrives here. */
BOOL GetCursorInfo(void *info) { return 0; }
void *LoadCursorW(void *instance, const void *name) { return 0; }
void *SetWindowsHookExW(int type, void *procedure, void *module, UINT thread) { return (void *)1; }
intptr_t CallNextHookEx(void *hook, int code, intptr_t wparam, intptr_t lparam) { return 0; }
/* The hook's thread never gets a message here, so its message loop waits for good. */
BOOL GetMessageW(void *message, void *window, UINT first, UINT last) { for (;;) pause(); }

/* kernel32: the program's own module handle. sas.dll's SendSAS is left out: this machine has no
 * secure desktop, so Ctrl+Alt+Del reports itself unavailable. */
void *GetModuleHandleW(const void *name) { return (void *)1; }

/* user32 and ntdll for the remote session: injected input is accepted and drives nothing; a
 * restart or shutdown is refused (ExitWindowsEx fails), so the requester hears that it failed and
 * nothing happens to this machine. kernel32: keeping the machine awake is accepted. */
UINT SendInput(UINT count, void *inputs, int size) { return count; }
BOOL ExitWindowsEx(UINT flags, UINT reason) { return 0; }
int32_t RtlAdjustPrivilege(UINT privilege, unsigned char enable, unsigned char thread, unsigned char *was) { if (was) *was = 0; return 0; }
UINT SetThreadExecutionState(UINT flags) { return 0x80000000u; }
