/* Stand-in for the one call the launcher makes into Windows' user32.dll: GetAsyncKeyState,
   answered from X11's XQueryKeymap for the modifier keys that KeyChip asks about. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static int down(Display *display, const char *keys, KeySym sym)
{
    KeyCode code = XKeysymToKeycode(display, sym);
    return code != 0 && (keys[code / 8] & (1 << (code % 8))) != 0;
}

short GetAsyncKeyState(int vk)
{
    static Display *display;
    char keys[32];
    KeySym left, right;
    switch (vk) {
    case 0x10: left = XK_Shift_L; right = XK_Shift_R; break;     /* VK_SHIFT */
    case 0x11: left = XK_Control_L; right = XK_Control_R; break; /* VK_CONTROL */
    case 0x12: left = XK_Alt_L; right = XK_Alt_R; break;         /* VK_MENU */
    case 0xA1: left = right = XK_Shift_R; break;                 /* VK_RSHIFT */
    case 0xA3: left = right = XK_Control_R; break;               /* VK_RCONTROL */
    case 0xA5: left = right = XK_Alt_R; break;                   /* VK_RMENU */
    default: return 0;
    }
    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL) return 0;
    XQueryKeymap(display, keys);
    /* The high bit is set while the key is down. */
    return down(display, keys, left) || down(display, keys, right) ? (short)0x8000 : 0;
}
