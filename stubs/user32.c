/* Stand-in for user32.dll (part of Windows), with only the functions that Foreground and Keys import. It plays the
   app in front, the keyboard and the clipboard from the window file of the desktop folder (STANDIN_DESKTOP): its
   first line the process id of the app in front, its second the window's title; no file, no window in front.
   Ctrl+C pressed while a window is in front counts as that app copying: the clipboard's sequence number goes up. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static uint32_t clipboard_sequence;
static int control_down;

static FILE *window_file(void)
{
    const char *folder = getenv("STANDIN_DESKTOP");
    char path[4096];
    if (!folder || !*folder) return NULL;
    snprintf(path, sizeof path, "%s/window", folder);
    return fopen(path, "r");
}

intptr_t GetForegroundWindow(void)
{
    FILE *file = window_file();
    if (!file) return 0;
    fclose(file);
    return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process_id)
{
    FILE *file = window ? window_file() : NULL;
    *process_id = 0;
    if (!file) return 0;
    if (fscanf(file, "%u", process_id) != 1) *process_id = 0;
    fclose(file);
    return *process_id;
}

/* The title in UTF-16, as CharSet.Unicode passes it, cut to count - 1 units and ended by a zero. */
int GetWindowText(intptr_t window, uint16_t *text, int count)
{
    char line[4096];
    int n = 0;
    FILE *file = window ? window_file() : NULL;
    if (file && fgets(line, sizeof line, file) && fgets(line, sizeof line, file))
    {
        for (const unsigned char *s = (const unsigned char *)line; *s && *s != '\n' && *s != '\r' && n < count - 1;)
        {
            uint32_t c = *s++;
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
            c &= more ? 0x3F >> more : 0x7F;
            while (more-- > 0 && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
            if (c >= 0x10000)
            {
                if (n + 2 > count - 1) break;
                c -= 0x10000;
                text[n++] = (uint16_t)(0xD800 | c >> 10);
                c = 0xDC00 | (c & 0x3FF);
            }
            text[n++] = (uint16_t)c;
        }
    }
    if (file) fclose(file);
    if (count > 0) text[n] = 0;
    return n;
}

void keybd_event(uint8_t key, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    int up = flags & 2; /* KEYEVENTF_KEYUP */
    (void)scan, (void)extra;
    if (key == 0x11) control_down = !up; /* VK_CONTROL */
    else if (key == 'C' && !up && control_down && GetForegroundWindow()) clipboard_sequence++;
}

uint32_t GetClipboardSequenceNumber(void)
{
    return clipboard_sequence;
}
