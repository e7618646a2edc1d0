/*
 * Stand-in for the native binary-patch library that PatchBot imports as bdiff_utils.dll (built
 * here as libbdiff_utils.so); the real library is not part of this project.
 *
 * Patch format of this stand-in: a sequence of hunks, each
 *     start, end, length   three 32-bit big-endian unsigned numbers
 *     length bytes         the new content
 * Each hunk replaces old[start:end] with its bytes. Hunks come in order (start not before the
 * previous hunk's end); what follows the last hunk is copied from the old file unchanged.
 *
 * int bdiff_apply_patch(oldfile, newfile, patchfile) returns 0 on success, and non-zero for a
 * file that cannot be read or written, or a short or bad patch. Paths may use '\' as separator.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *to_unix_path(const char *path)
{
    char *copy = strdup(path);
    for (char *p = copy; p && *p; p++)
        if (*p == '\\')
            *p = '/';
    return copy;
}

static unsigned char *read_all(const char *path, long *size)
{
    char *unix_path = to_unix_path(path);
    FILE *f = fopen(unix_path, "rb");
    free(unix_path);
    if (!f)
        return NULL;
    unsigned char *data = NULL;
    if (fseek(f, 0, SEEK_END) == 0 && (*size = ftell(f)) >= 0 && fseek(f, 0, SEEK_SET) == 0) {
        data = malloc(*size + 1);
        if (data && fread(data, 1, *size, f) != (size_t)*size) {
            free(data);
            data = NULL;
        }
    }
    fclose(f);
    return data;
}

static unsigned long be32(const unsigned char *p)
{
    return ((unsigned long)p[0] << 24) | ((unsigned long)p[1] << 16) | ((unsigned long)p[2] << 8) | p[3];
}

int bdiff_apply_patch(const char *oldfile, const char *newfile, const char *patchfile)
{
    long old_size = 0, patch_size = 0;
    unsigned char *old = read_all(oldfile, &old_size);
    unsigned char *patch = read_all(patchfile, &patch_size);
    int result = 0;
    FILE *out = NULL;

    if (!old || !patch) {
        result = 1;
        goto done;
    }
    char *unix_path = to_unix_path(newfile);
    out = fopen(unix_path, "wb");
    free(unix_path);
    if (!out) {
        result = 2;
        goto done;
    }

    unsigned long cursor = 0;
    long pos = 0;
    while (pos < patch_size) {
        if (patch_size - pos < 12) {
            result = 3;
            goto done;
        }
        unsigned long start = be32(patch + pos), end = be32(patch + pos + 4), length = be32(patch + pos + 8);
        pos += 12;
        if (start < cursor || end < start || end > (unsigned long)old_size || length > (unsigned long)(patch_size - pos)) {
            result = 4;
            goto done;
        }
        fwrite(old + cursor, 1, start - cursor, out);
        fwrite(patch + pos, 1, length, out);
        pos += length;
        cursor = end;
    }
    fwrite(old + cursor, 1, old_size - cursor, out);

done:
    if (out && fclose(out) != 0 && result == 0)
        result = 5;
    free(old);
    free(patch);
    return result;
}
