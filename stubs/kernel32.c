/*
 * Stand-in for a Windows volume device, for the engine tests on Linux. It exports the two kernel32
 * calls that RawVolume makes, under the same names: CreateFile opens a volume path such as \\.\E:
 * by mapping it to the image file that the environment variable TEADISK_VOLUME_E names (the test
 * sets it), read-only; DeviceIoControl answers IOCTL_DISK_GET_LENGTH_INFO with the image's length.
 * Built as libkernel32.dll.so beside the test assembly, where .NET looks for "kernel32.dll".
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>

#define IOCTL_DISK_GET_LENGTH_INFO 0x0007405C

/* The name arrives as UTF-16; only the form \\.\X: is a volume. Returns -1 (INVALID_HANDLE_VALUE) with errno set on failure. */
intptr_t CreateFile(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *template_file)
{
    char variable[] = "TEADISK_VOLUME_?";
    const char *image;
    if (name == NULL || name[0] != '\\' || name[1] != '\\' || name[2] != '.' || name[3] != '\\'
        || name[4] < 'A' || name[4] > 'Z' || name[5] != ':' || name[6] != 0) {
        errno = ENOENT;
        return -1;
    }
    variable[sizeof variable - 2] = (char)name[4];
    image = getenv(variable);
    if (image == NULL) {
        errno = ENOENT;
        return -1;
    }
    return open(image, O_RDONLY);
}

/* Writes the image length as one 8-byte value; any other control code is refused. Returns a Win32 BOOL. */
int32_t DeviceIoControl(intptr_t handle, uint32_t code, void *in_buffer, int32_t in_size,
                        int64_t *out_buffer, int32_t out_size, int32_t *returned, void *overlapped)
{
    struct stat info;
    if (code != IOCTL_DISK_GET_LENGTH_INFO || out_size < 8 || fstat((int)handle, &info) != 0) {
        errno = EINVAL;
        return 0;
    }
    *out_buffer = info.st_size;
    *returned = 8;
    return 1;
}
