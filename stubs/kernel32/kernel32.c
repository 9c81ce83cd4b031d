/*
 * Stand-in for the two kernel32.dll timing calls that TimeCounter imports, which Mono on Linux
 * lacks. DsPlayer.dll.config maps them here (os="!windows"). See shared/STANDINS.md and README.md.
 */
#include <stdint.h>
#include <time.h>

/* 性能カウンタの現在値（ナノ秒単位の単調時計） */
int QueryPerformanceCounter(int64_t *count_)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    *count_ = (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
    return 1;
}

/* 性能カウンタの周波数（1 秒あたりのカウント） */
int QueryPerformanceFrequency(int64_t *frequency_)
{
    *frequency_ = 1000000000;
    return 1;
}
