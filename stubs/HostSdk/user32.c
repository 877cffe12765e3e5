/* Stand-in for Windows' user32.dll: the captured window, and the mouse buttons read from the X display. */
#include <X11/Xlib.h>

static void *sCapture;
static Display *sDisplay;

static Display *display(void) { return sDisplay ? sDisplay : (sDisplay = XOpenDisplay(0)); }

void *GetCapture(void) { return sCapture; }

void *SetCapture(void *hWnd)
{
	void *old = sCapture;
	sCapture = hWnd;
	return old;
}

int ReleaseCapture(void)
{
	sCapture = 0;
	return 1;
}

/* SM_SWAPBUTTON (23): the first button acts as the right one */
int GetSystemMetrics(int index)
{
	unsigned char map[1];
	return index == 23 && display() && XGetPointerMapping(display(), map, 1) && map[0] == 3;
}

/* VK_LBUTTON (1), VK_RBUTTON (2): the high bit is set while it is down */
short GetAsyncKeyState(int key)
{
	Window root, child;
	int x, y;
	unsigned int mask = 0;
	if (display())
		XQueryPointer(display(), DefaultRootWindow(display()), &root, &child, &x, &y, &x, &y, &mask);
	return mask & (key == 1 ? Button1Mask : key == 2 ? Button3Mask : 0) ? (short)0x8000 : 0;
}
