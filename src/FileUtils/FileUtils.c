/* FileUtils：采集卡保存帧图像的本地辅助库(libFileUtils.so)。文件名为 UTF-16(调用方 CharSet.Unicode)，
 * '\\' 按路径分隔符处理。图像按 BMP 格式从下到上逐行写出，每行补齐到 4 字节。 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

/* 准备保存：无需预先加载任何资源 */
int Prepare(void)
{
    return 1;
}

static void to_path(const uint16_t *w, char *out, size_t cap)
{
    size_t n = 0;
    for (; *w && n + 4 < cap; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static void le(uint8_t *p, uint32_t v, int n)
{
    for (int i = 0; i < n; i++) p[i] = v >> (8 * i);
}

/* bits = 8 写灰度调色板，bits = 24 为 BGR */
static int write_bmp(const uint16_t *filename, const uint8_t *data, int width, int height, int stride, int bits)
{
    char path[4096];
    uint8_t head[54 + 1024] = { 'B', 'M' }, pad[3] = { 0 };
    int palette = bits == 8 ? 1024 : 0, row = width * bits / 8, line = (row + 3) & ~3;
    if (!filename || !data || width <= 0 || height <= 0 || stride < row) return -1;
    to_path(filename, path, sizeof path);
    FILE *f = fopen(path, "wb");
    if (!f) return -1;
    le(head + 2, 54 + palette + line * height, 4);
    le(head + 10, 54 + palette, 4);
    le(head + 14, 40, 4);
    le(head + 18, width, 4);
    le(head + 22, height, 4);
    le(head + 26, 1, 2);
    le(head + 28, bits, 2);
    le(head + 34, line * height, 4);
    le(head + 46, palette / 4, 4);
    for (int i = 0; i < palette / 4; i++) head[54 + 4 * i] = head[55 + 4 * i] = head[56 + 4 * i] = i;
    int ok = fwrite(head, 54 + palette, 1, f) == 1;
    for (int y = height - 1; ok && y >= 0; y--)
        ok = fwrite(data + (size_t)y * stride, row, 1, f) == 1 && fwrite(pad, line - row, 1, f) == (line > row);
    return fclose(f) == 0 && ok ? 0 : -1;
}

int GrayToBmpFile(const uint16_t *filename, const uint8_t *gray, int width, int height, int stride)
{
    return write_bmp(filename, gray, width, height, stride, 8);
}

int BgrToBmpFile(const uint16_t *filename, const uint8_t *bgr, int width, int height, int stride)
{
    return write_bmp(filename, bgr, width, height, stride, 24);
}
