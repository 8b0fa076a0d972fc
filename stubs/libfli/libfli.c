/*
 * Stand-in for FLI's SDK libfli.dll: simulated USB filter wheels, only the functions the driver calls.
 * The wheels come from FLI_STUB_WHEELS, a comma list of slot counts (unset: one wheel of 5 slots;
 * empty: no wheel), read again each time a device list is made. Every long, size_t and handle of
 * the SDK is an int here, as in the C# declarations. 0 is success, a negative errno is failure.
 * A move blocks for a short time for each slot it crosses, counting the steps remaining down.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define MAX_WHEELS 16
#define DOMAIN_USB_FILTERWHEEL 0x202
#define STEPS_PER_SLOT 10
#define STEP_USEC 10000

static int slots[MAX_WHEELS];        /* slot count of each wheel */
static int wheel_count;
static int positions[MAX_WHEELS];    /* kept while the process runs */
static int is_open[MAX_WHEELS];
static volatile int steps_remaining[MAX_WHEELS];
static int list_next = -1;           /* next wheel to list, -1 without a list */

static void read_wheels(void)
{
    const char *env = getenv("FLI_STUB_WHEELS");
    char *end;

    if (env == NULL)
        env = "5";
    wheel_count = 0;
    while (*env != '\0' && wheel_count < MAX_WHEELS) {
        long n = strtol(env, &end, 10);
        if (end == env)
            break;
        slots[wheel_count++] = (int)n;
        env = (*end == ',') ? end + 1 : end;
    }
}

/* The wheel behind a handle from FLIOpen (its index + 1), or -1. */
static int wheel(int dev)
{
    return (dev >= 1 && dev <= wheel_count && is_open[dev - 1]) ? dev - 1 : -1;
}

static int text(char *buf, int len, const char *fmt, int n)
{
    if (buf == NULL || len <= 0)
        return -EINVAL;
    snprintf(buf, (size_t)len, fmt, n);
    return 0;
}

int FLIGetLibVersion(char *ver, int len)
{
    return text(ver, len, "libfli stand-in %d.0", 1);
}

int FLICreateList(int domain)
{
    read_wheels();
    list_next = (domain == DOMAIN_USB_FILTERWHEEL) ? 0 : wheel_count;
    return 0;
}

int FLIListNext(int *domain, char *filename, int flen, char *name, int nlen)
{
    int w = list_next;

    if (w < 0 || w >= wheel_count)
        return -ENODEV;
    list_next++;
    *domain = DOMAIN_USB_FILTERWHEEL;
    text(filename, flen, "fliusb%d", w);
    return text(name, nlen, "FLI stand-in wheel %d", w);
}

int FLIListFirst(int *domain, char *filename, int flen, char *name, int nlen)
{
    if (list_next < 0)
        return -EINVAL;
    list_next = 0;
    return FLIListNext(domain, filename, flen, name, nlen);
}

int FLIDeleteList(void)
{
    list_next = -1;
    return 0;
}

int FLIOpen(int *dev, const char *filename, int domain)
{
    int w;

    for (w = 0; w < wheel_count; w++) {
        char fn[32];
        snprintf(fn, sizeof fn, "fliusb%d", w);
        if (domain == DOMAIN_USB_FILTERWHEEL && strcmp(fn, filename) == 0) {
            is_open[w] = 1;
            *dev = w + 1;
            return 0;
        }
    }
    return -ENODEV;
}

int FLIClose(int dev)
{
    int w = wheel(dev);

    if (w < 0)
        return -EINVAL;
    is_open[w] = 0;
    return 0;
}

int FLIGetHWRevision(int dev, int *rev)
{
    if (wheel(dev) < 0)
        return -EINVAL;
    *rev = 1;
    return 0;
}

int FLIGetFWRevision(int dev, int *rev)
{
    if (wheel(dev) < 0)
        return -EINVAL;
    *rev = 2;
    return 0;
}

int FLIGetModel(int dev, char *model, int len)
{
    int w = wheel(dev);

    return w < 0 ? -EINVAL : text(model, len, "Stand-in CFW %d-slot", slots[w]);
}

int FLIGetSerialString(int dev, char *serial, int len)
{
    int w = wheel(dev);

    return w < 0 ? -EINVAL : text(serial, len, "SIM%04d", w);
}

int FLIGetFilterCount(int dev, int *count)
{
    int w = wheel(dev);

    if (w < 0)
        return -EINVAL;
    *count = slots[w];
    return 0;
}

int FLIGetFilterPos(int dev, int *pos)
{
    int w = wheel(dev);

    if (w < 0)
        return -EINVAL;
    *pos = positions[w];
    return 0;
}

int FLISetFilterPos(int dev, int pos)
{
    int w = wheel(dev);

    if (w < 0)
        return -EINVAL;
    if (pos < 0 || pos >= slots[w])
        return -EINVAL;
    steps_remaining[w] = abs(pos - positions[w]) * STEPS_PER_SLOT;
    while (steps_remaining[w] > 0) {
        usleep(STEP_USEC);
        steps_remaining[w]--;
        if (steps_remaining[w] % STEPS_PER_SLOT == 0)
            positions[w] += (pos > positions[w]) ? 1 : -1;
    }
    return 0;
}

int FLIGetStepsRemaining(int dev, int *steps)
{
    int w = wheel(dev);

    if (w < 0)
        return -EINVAL;
    *steps = steps_remaining[w];
    return 0;
}
