/*
 * Stand-in, not product code: the three symbols that Photino.Native.so (NuGet Photino.Native 4.0.22,
 * the only version served) takes from glibc 2.38 and libstdc++ 3.4.31, which Debian 12 (glibc 2.36,
 * GCC 12) lacks. Preloaded (LD_PRELOAD) only to start the desktop window on such a system; see
 * prepare.sh beside this file.
 */
#include <stdlib.h>
#include <string.h>

/* C23 forms of strtoll/strtoull; they differ only in also reading a "0b" prefix. */
long long __isoc23_strtoll(const char *s, char **end, int base) { return strtoll(s, end, base); }
unsigned long long __isoc23_strtoull(const char *s, char **end, int base) { return strtoull(s, end, base); }

/* std::string::_M_replace_cold(char* p, size_t len1, const char* s, size_t len2, size_t how_much):
 * the in-place branch of std::string::replace when source and target overlap (GCC 13). */
void mz_replace_cold(void *self, char *p, size_t len1, const char *s, size_t len2, size_t how_much)
    __asm__("_ZNSt7__cxx1112basic_stringIcSt11char_traitsIcESaIcEE15_M_replace_coldEPcmPKcmm");
void mz_replace_cold(void *self, char *p, size_t len1, const char *s, size_t len2, size_t how_much)
{
    (void)self;
    if (len2 && len2 <= len1) memmove(p, s, len2);
    if (how_much && len1 != len2) memmove(p + len2, p + len1, how_much);
    if (len2 > len1) {
        if (s + len2 <= p + len1) memmove(p, s, len2);
        else if (s >= p + len1) memcpy(p, s + (len2 - len1), len2);
        else {
            size_t nleft = (size_t)((p + len1) - s);
            memmove(p, s, nleft);
            memcpy(p + nleft, p + len2, len2 - nleft);
        }
    }
}
