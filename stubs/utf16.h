/* Part of the stand-ins for Windows' kernel32 and hostfxr.dll: CoreHost hands them UTF-16
   strings, Linux takes UTF-8. The caller frees the result. */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>

static char *utf16_to_utf8(const uint16_t *text)
{
    size_t units = 0;
    while (text[units])
        units++;
    size_t in_left = units * 2, out_left = units * 3 + 1;
    char *in = (char *)text, *result = calloc(out_left, 1), *out = result;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    iconv(cd, &in, &in_left, &out, &out_left);
    iconv_close(cd);
    return result;
}
