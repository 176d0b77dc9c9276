/*
 * Stand-in for the Windows system libraries (user32, uxtheme, winmm, ole32, kernel32, advapi32,
 * sas) that EndpointPilot calls through P/Invoke. Under Mono, src/App.config maps those DLL names
 * to this library, built by src/EndpointPilot.csproj on machines other than Windows. Each call is
 * accepted and answered as an idle machine without that Windows service would answer it; nothing
 * is done to this machine.
 */
#include <stdint.h>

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
