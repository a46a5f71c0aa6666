/* Yer tutucu: Linux'ta Mono altinda Windows'un user32.dll'i yerine gecer, yalnizca GetAsyncKeyState.
   Tusun durumunu X ekraninin ($DISPLAY) gercek klavyesinden okur. Harf, rakam, bosluk ve F1-F24
   sanal tus kodlari eslenir; baska her kod basili degil okunur. */
#include <X11/Xlib.h>
#include <X11/keysym.h>

static Display *ekran;

static KeySym tus_sembolu(int vk) {
  if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
  if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
  if (vk == 0x20) return XK_space;
  if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
  return NoSymbol;
}

short GetAsyncKeyState(int vk) {
  char durum[32];
  KeySym s = tus_sembolu(vk);
  KeyCode k;
  if (s == NoSymbol) return 0;
  if (!ekran && !(ekran = XOpenDisplay(NULL))) return 0;
  k = XKeysymToKeycode(ekran, s);
  if (!k) return 0;
  XQueryKeymap(ekran, durum);
  return (durum[k / 8] & (1 << (k % 8))) ? (short)0x8000 : 0;
}
