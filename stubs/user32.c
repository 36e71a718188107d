/* Stand-in for Windows' user32.dll, the host, so the manager's window opens under Mono.
   Built off Windows into the program folder as libuser32.so, where Mono looks for "user32.dll".
   Only the three functions that Manager imports: window messages get one id per distinct name in
   0xC000-0xFFFF as on Windows, and the hot key calls report success (no global hot key here). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static uint16_t *names[0x4000];
static unsigned count;

static int same(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

unsigned int RegisterWindowMessage(const uint16_t *name)
{
    size_t length = 0;
    unsigned i;
    if (!name || !*name) return 0;
    for (i = 0; i < count; i++)
        if (same(names[i], name)) return 0xC000 + i;
    if (count == 0x4000) return 0;
    while (name[length]) length++;
    names[count] = malloc((length + 1) * sizeof *name);
    if (!names[count]) return 0;
    memcpy(names[count], name, (length + 1) * sizeof *name);
    return 0xC000 + count++;
}

int RegisterHotKey(void *window, int id, unsigned int modifiers, unsigned int key)
{
    return 1;
}

int UnregisterHotKey(void *window, int id)
{
    return 1;
}
