/*
 * LLHelpers: the native helper of NetFSTools, for POSIX systems.
 *
 * The entry points follow the DllImports of NetFSTools (OSFileSpace, OSSlicedFileSpace, RecoverJob,
 * NTFSCompressedSpace). A handle is a file descriptor carried in an intptr_t; -1 is the failed
 * handle. Functions the managed side declares as bool return an int (1 true, 0 false), and on
 * failure leave the reason in errno, which SetLastError hands to Marshal.GetLastWin32Error.
 * Names declared with CharSet.Unicode arrive as UTF-16; other strings arrive as UTF-8.
 */
#define _FILE_OFFSET_BITS 64
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <unistd.h>
#ifdef __linux__
#include <linux/fs.h>
#include <linux/hdreg.h>
#endif

#define EXPORT __attribute__((visibility("default")))

/* Converts a NUL-terminated UTF-16 string to a newly allocated UTF-8 string. */
static char *utf16_to_utf8(const uint16_t *s)
{
	size_t n = 0, i, o = 0;
	char *r;
	while (s[n])
		n++;
	r = malloc(n * 3 + 1);
	if (!r)
		return NULL;
	for (i = 0; i < n; i++) {
		uint32_t c = s[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) {
			c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
			i++;
		}
		if (c < 0x80) {
			r[o++] = (char)c;
		} else if (c < 0x800) {
			r[o++] = (char)(0xC0 | c >> 6);
			r[o++] = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			r[o++] = (char)(0xE0 | c >> 12);
			r[o++] = (char)(0x80 | (c >> 6 & 0x3F));
			r[o++] = (char)(0x80 | (c & 0x3F));
		} else {
			r[o++] = (char)(0xF0 | c >> 18);
			r[o++] = (char)(0x80 | (c >> 12 & 0x3F));
			r[o++] = (char)(0x80 | (c >> 6 & 0x3F));
			r[o++] = (char)(0x80 | (c & 0x3F));
		}
	}
	r[o] = 0;
	return r;
}

static intptr_t open_utf16(const uint16_t *name, int flags)
{
	char *path = utf16_to_utf8(name);
	int fd, err;
	if (!path) {
		errno = ENOMEM;
		return -1;
	}
	fd = open(path, flags, 0666);
	err = errno;
	free(path);
	errno = err;
	return fd;
}

EXPORT intptr_t OpenDeviceWRO(const uint16_t *name)
{
	return open_utf16(name, O_RDONLY);
}

EXPORT intptr_t OpenDeviceWRW(const uint16_t *name)
{
	return open_utf16(name, O_RDWR);
}

EXPORT int CloseDevice(intptr_t handle)
{
	return close((int)handle) == 0;
}

/* Sector size and count of a block device; false for anything else, such as a plain file. */
EXPORT int GetDeviceGeometry(intptr_t handle, uint32_t *sector_size, uint64_t *sector_count)
{
#ifdef __linux__
	struct stat st;
	int ssz;
	uint64_t bytes;
	if (fstat((int)handle, &st) != 0 || !S_ISBLK(st.st_mode))
		return 0;
	if (ioctl((int)handle, BLKSSZGET, &ssz) != 0 || ssz <= 0)
		return 0;
	if (ioctl((int)handle, BLKGETSIZE64, &bytes) != 0)
		return 0;
	*sector_size = (uint32_t)ssz;
	*sector_count = bytes / (uint32_t)ssz;
	return 1;
#else
	return 0;
#endif
}

EXPORT int ReadDevice(intptr_t handle, uint64_t start_sector, uint32_t sector_count, uint32_t sector_size,
	void *dst)
{
	size_t left = (size_t)sector_count * sector_size;
	off_t pos = (off_t)(start_sector * sector_size);
	char *p = dst;
	while (left > 0) {
		ssize_t r = pread((int)handle, p, left, pos);
		if (r < 0) {
			if (errno == EINTR)
				continue;
			return 0;
		}
		if (r == 0) {
			errno = EIO;
			return 0;
		}
		p += r;
		pos += r;
		left -= (size_t)r;
	}
	return 1;
}

EXPORT int WriteDevice(intptr_t handle, uint64_t start_sector, uint32_t sector_count, uint32_t sector_size,
	const void *data)
{
	size_t left = (size_t)sector_count * sector_size;
	off_t pos = (off_t)(start_sector * sector_size);
	const char *p = data;
	while (left > 0) {
		ssize_t r = pwrite((int)handle, p, left, pos);
		if (r < 0) {
			if (errno == EINTR)
				continue;
			return 0;
		}
		p += r;
		pos += r;
		left -= (size_t)r;
	}
	return 1;
}

/*
 * Reads the 512-byte ATA IDENTIFY DEVICE block of a drive through HDIO_GET_IDENTITY. False when
 * the device does not answer it.
 */
EXPORT int WinATAReadIdentifySector(const char *device_name, void *buffer512)
{
#ifdef __linux__
	int fd = open(device_name, O_RDONLY | O_NONBLOCK);
	int ok, err;
	if (fd < 0)
		return 0;
	ok = ioctl(fd, HDIO_GET_IDENTITY, buffer512) == 0;
	err = errno;
	close(fd);
	errno = err;
	return ok;
#else
	(void)device_name;
	(void)buffer512;
	errno = ENOTSUP;
	return 0;
#endif
}

/*
 * LZNT1 decompression of one NTFS compression unit. The compressed data is a run of chunks,
 * each with a 16-bit header: bits 0-11 are the chunk length minus 3 (header included), bit 15
 * says it is compressed; a zero header ends the data. A chunk stands for 4096 bytes of output.
 * A stored chunk is copied; a compressed one is groups of a flag byte and 8 items, where a clear
 * bit is a literal byte and a set bit a 16-bit back-reference whose split between offset and
 * length depends on how far into the chunk the output is. A chunk that yields less than 4096
 * bytes, and the output after the last chunk, are zero-filled. Returns 0 on success, -1 on
 * corrupt data.
 */
EXPORT int NTFSDecompress(void *dest, uint32_t dest_size, const void *cb_start, uint32_t cb_size)
{
	unsigned char *out = dest, *out_end = out + dest_size;
	const unsigned char *cb = cb_start, *cb_end = cb + cb_size;

	while (out < out_end && cb + 2 <= cb_end) {
		unsigned header = cb[0] | cb[1] << 8;
		const unsigned char *chunk_end;
		unsigned char *chunk_out = out, *chunk_out_end;
		if (header == 0)
			break;
		chunk_end = cb + (header & 0xFFF) + 3;
		if (chunk_end > cb_end)
			return -1;
		chunk_out_end = out + 4096 < out_end ? out + 4096 : out_end;
		cb += 2;
		if (!(header & 0x8000)) {
			size_t n = (size_t)(chunk_end - cb);
			if (n > (size_t)(chunk_out_end - out))
				return -1;
			memcpy(out, cb, n);
			out += n;
		} else {
			while (cb < chunk_end) {
				unsigned flags = *cb++, bit;
				for (bit = 0; bit < 8 && cb < chunk_end; bit++, flags >>= 1) {
					if (!(flags & 1)) {
						if (out >= chunk_out_end)
							return -1;
						*out++ = *cb++;
					} else {
						unsigned token, len_mask = 0xFFF, shift = 12, length, offset;
						size_t pos = (size_t)(out - chunk_out), i;
						if (cb + 2 > chunk_end || pos == 0)
							return -1;
						token = cb[0] | cb[1] << 8;
						cb += 2;
						for (i = pos - 1; i >= 0x10; i >>= 1) {
							len_mask >>= 1;
							shift--;
						}
						length = (token & len_mask) + 3;
						offset = (token >> shift) + 1;
						if (offset > pos || length > (size_t)(chunk_out_end - out))
							return -1;
						for (i = 0; i < length; i++, out++)
							*out = *(out - offset);
					}
				}
			}
		}
		memset(out, 0, (size_t)(chunk_out_end - out));
		out = chunk_out_end;
		cb = chunk_end;
	}
	memset(out, 0, (size_t)(out_end - out));
	return 0;
}

EXPORT intptr_t __CreateFile(const uint16_t *name)
{
	return open_utf16(name, O_WRONLY | O_CREAT | O_TRUNC);
}

EXPORT int __WriteFile(intptr_t handle, const void *data, uint32_t size)
{
	const char *p = data;
	size_t left = size;
	while (left > 0) {
		ssize_t r = write((int)handle, p, left);
		if (r < 0) {
			if (errno == EINTR)
				continue;
			return 0;
		}
		p += r;
		left -= (size_t)r;
	}
	return 1;
}
