/* Stand-in for the Windows input device API (User32.dll) that SAC's operators import:
 * mouse_event, SetCursorPos, GetKeyState. Not a device driver: it keeps the button/key state and the
 * cursor position in memory, answers GetKeyState from that state, and reports each call on stderr.
 * Built with gcc into libUser32.so beside the programs that run scripts for real (Mono finds it for User32.dll). */
#include <stdio.h>

static unsigned char keys[256]; /* bit 7: down, bit 0: toggled (flips on each press), as GetKeyState answers */
static int cur_x, cur_y;

/* down/up flag pairs of mouse_event, in the order of the button codes 1, 2, 4, 5, 6 that the operators use;
 * the extra buttons 5 and 6 share the X flags and are told apart by dwData (1 or 2) */
static const unsigned down_flags[] = { 2, 8, 32, 128, 128 };
static const unsigned up_flags[] = { 4, 16, 64, 256, 256 };
static const unsigned char buttons[] = { 1, 2, 4, 5, 6 };

void mouse_event(unsigned dwFlags, unsigned dx, unsigned dy, unsigned dwData, unsigned dwExtraInfo)
{
	for (int i = 0; i < 5; i++) {
		if (i >= 3 && !(dwData & (i - 2)))
			continue;
		if (dwFlags & down_flags[i])
			keys[buttons[i]] = (unsigned char)(128 | (~keys[buttons[i]] & 1));
		if (dwFlags & up_flags[i])
			keys[buttons[i]] &= 127;
	}
	fprintf(stderr, "User32: mouse_event(flags=%u, dx=%u, dy=%u, data=%u)\n", dwFlags, dx, dy, dwData);
}

void SetCursorPos(int x, int y)
{
	cur_x = x;
	cur_y = y;
	fprintf(stderr, "User32: SetCursorPos(%d, %d)\n", cur_x, cur_y);
}

unsigned char GetKeyState(unsigned char nVirtKey)
{
	fprintf(stderr, "User32: GetKeyState(%u) = %u\n", nVirtKey, keys[nVirtKey]);
	return keys[nVirtKey];
}
