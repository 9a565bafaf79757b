/*
 * Stand-in for the Windows DLLs that the library calls (user32.dll and the BNCS DLLs bncs32.dll,
 * handleShare.dll, grd32fix.dll and info32fix.dll). Not the real thing: the build compiles this one
 * file into libuser32.so, libbncs32.so, libhandleShare.so, libgrd32fix.so and libinfo32fix.so so
 * that Mono resolves the library's DllImports to them. Every export only forwards to the managed
 * stand-in (BncsHost), which registers its dispatcher through StandInSetDispatch at start.
 */
typedef int (*dispatch_fn)(int call, int hWnd, int msg, int wParam, int lParam, void *data, int length);

static dispatch_fn dispatch;

void StandInSetDispatch(dispatch_fn fn) { dispatch = fn; }

static int forward(int call, int hWnd, int msg, int wParam, int lParam, void *data, int length)
{
    return dispatch ? dispatch(call, hWnd, msg, wParam, lParam, data, length) : 0;
}

int SendMessage(int hWnd, int msg, int wParam, int lParam) { return forward(0, hWnd, msg, wParam, lParam, 0, 0); }
int SendNotifyMessage(int hWnd, int msg, int wParam, int lParam) { return forward(1, hWnd, msg, wParam, lParam, 0, 0); }
int BNCS32TxMessage(int hWnd, int msg, int wParam, void *data, int lastPiece, int length) { return forward(2, hWnd, msg, wParam, lastPiece, data, length); }
int BNCS32RxMessage(int hWnd, int wParam, int lParam) { return forward(3, hWnd, 0, wParam, lParam, 0, 0); }
int GetCSIHandleFromDLL(void) { return forward(4, 0, 0, 0, 0, 0, 0); }
int GetGRDHandleFromDLL(unsigned int device) { return forward(5, 0, 0, (int)device, 0, 0, 0); }
int GetIDHandleFromDLL(unsigned int device) { return forward(6, 0, 0, (int)device, 0, 0, 0); }
