/* Stand-in for Microsoft's Windows-only xcompress32.dll: the six XMem LZX functions that
 * src/XCompressNet/xcompress.cs imports. Decompression hands the LZX stream to libmspack's
 * CAB decompressor; compression writes uncompressed LZX blocks (it stores, it does not compress).
 * The XMem stream is a series of chunks, one 32 KB LZX frame each: a 2-byte big-endian compressed
 * size, or for a frame of another size 0xFF, its 2-byte size and then the compressed size. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <mspack.h>

typedef struct { int Flags; int WindowSize; int CompressionPartitionSize; } XMEMCODEC_PARAMETERS_LZX;

/* mspack_system over memory: the "filename" is a struct mem, each open gets its own position */
struct mem { unsigned char *data; size_t size, pos; };

static struct mspack_file *mem_open(struct mspack_system *self, const char *name, int mode)
{
    struct mem *file = malloc(sizeof *file);
    if (file) { *file = *(const struct mem *)name; file->pos = 0; }
    return (struct mspack_file *)file;
}
static void mem_close(struct mspack_file *file) { free(file); }
static int mem_read(struct mspack_file *file, void *buffer, int bytes)
{
    struct mem *m = (struct mem *)file;
    size_t n = m->size - m->pos < (size_t)bytes ? m->size - m->pos : (size_t)bytes;
    memcpy(buffer, m->data + m->pos, n);
    m->pos += n;
    return (int)n;
}
static int mem_write(struct mspack_file *file, void *buffer, int bytes)
{
    struct mem *m = (struct mem *)file;
    if (m->size - m->pos < (size_t)bytes) return -1;
    memcpy(m->data + m->pos, buffer, bytes);
    m->pos += bytes;
    return bytes;
}
static int mem_seek(struct mspack_file *file, off_t offset, int mode)
{
    struct mem *m = (struct mem *)file;
    off_t base = mode == MSPACK_SYS_SEEK_START ? 0 : mode == MSPACK_SYS_SEEK_CUR ? (off_t)m->pos : (off_t)m->size;
    if (base + offset < 0 || base + offset > (off_t)m->size) return -1;
    m->pos = base + offset;
    return 0;
}
static off_t mem_tell(struct mspack_file *file) { return ((struct mem *)file)->pos; }
static void mem_message(struct mspack_file *file, const char *format, ...) { }
static void *mem_alloc(struct mspack_system *self, size_t bytes) { return malloc(bytes); }
static void mem_copy(void *src, void *dest, size_t bytes) { memmove(dest, src, bytes); }
static struct mspack_system mem_system = {
    mem_open, mem_close, mem_read, mem_write, mem_seek, mem_tell, mem_message, mem_alloc, free, mem_copy, NULL
};

static void put16(unsigned char *p, unsigned v) { p[0] = v; p[1] = v >> 8; }
static void put32(unsigned char *p, uint32_t v) { put16(p, v); put16(p + 2, v >> 16); }

int XMemCreateDecompressionContext(int CodecType, XMEMCODEC_PARAMETERS_LZX *pCodecParams, int Flags, void **pContext)
{
    int *windowBits = malloc(sizeof *windowBits);
    if (!windowBits || CodecType != 1 || pCodecParams->WindowSize <= 0) { free(windowBits); return 1; }
    *windowBits = __builtin_ctz(pCodecParams->WindowSize);
    *pContext = windowBits;
    return 0;
}

int XMemDestroyDecompressionContext(void *Context) { free(Context); return 0; }

/* Each chunk becomes one CFDATA block of a one-folder, one-file cabinet built in memory. */
int XMemDecompress(void *Context, unsigned char *pDestination, int *pDestSize, const unsigned char *pSource, int SrcSize)
{
    size_t cap = 64 + (size_t)SrcSize * 4, len = 62, blocks = 0, total = 0, pos = 0;
    unsigned char *cab = calloc(cap, 1);
    if (!cab) return 1;
    while (pos + 2 <= (size_t)SrcSize) {
        unsigned usize = 0x8000, csize = pSource[pos] << 8 | pSource[pos + 1];
        if (pSource[pos] == 0xFF && pos + 5 <= (size_t)SrcSize) {
            usize = pSource[pos + 1] << 8 | pSource[pos + 2];
            csize = pSource[pos + 3] << 8 | pSource[pos + 4];
            pos += 3;
        }
        pos += 2;
        if (usize == 0 || csize == 0) break;
        if (pos + csize > (size_t)SrcSize) { free(cab); return 1; }
        put16(cab + len + 4, csize);
        put16(cab + len + 6, usize);
        memcpy(cab + len + 8, pSource + pos, csize);
        len += 8 + csize;
        pos += csize;
        total += usize;
        blocks++;
    }
    memcpy(cab, "MSCF", 4);
    put32(cab + 8, len);                                  /* cabinet size */
    put32(cab + 16, 44);                                  /* first file entry */
    cab[24] = 3; cab[25] = 1;                             /* version 1.3 */
    put16(cab + 26, 1); put16(cab + 28, 1);               /* one folder, one file */
    put32(cab + 36, 62);                                  /* folder: first data block */
    put16(cab + 40, blocks);
    put16(cab + 42, 3 | *(int *)Context << 8);            /* LZX with the context's window */
    put32(cab + 44, total);                               /* file: its size, then offset 0, folder 0 */
    cab[60] = 'x';                                        /* file name "x" */

    struct mem in = { cab, len, 0 }, out = { pDestination, (size_t)*pDestSize, 0 };
    struct mscab_decompressor *cabd = mspack_create_cab_decompressor(&mem_system);
    struct mscabd_cabinet *cabinet = cabd ? cabd->open(cabd, (const char *)&in) : NULL;
    int error = !cabinet || cabd->extract(cabd, cabinet->files, (const char *)&out);
    if (cabinet) cabd->close(cabd, cabinet);
    if (cabd) mspack_destroy_cab_decompressor(cabd);
    free(cab);
    *pDestSize = error ? 0 : (int)total;
    return error;
}

/* The stored-block encoder keeps no state: the context is only a non-zero handle that fits the
 * 32 bits that xcompress.cs passes on. */
int XMemCreateCompressionContext(int CodecType, XMEMCODEC_PARAMETERS_LZX *pCodecParams, int Flags, void **pContext)
{
    *pContext = (void *)1;
    return CodecType != 1;
}

void XMemDestroyCompressionContext(int Context) { }

/* One uncompressed LZX block a frame; bits go most significant first into 16-bit little-endian
 * words: the Intel-translation bit 0 (first frame only), block type 3, the 24-bit block size and
 * zero bits up to the word boundary; then R0, R1, R2 = 1, the bytes, and a pad byte if odd. */
int XMemCompress(int Context, unsigned char *pDestination, int *pDestSize, const unsigned char *pSource, int SrcSize)
{
    size_t pos = 0;
    for (int off = 0; off < SrcSize; off += 0x8000) {
        unsigned size = SrcSize - off < 0x8000 ? SrcSize - off : 0x8000, csize = 16 + size + (size & 1);
        size_t head = size == 0x8000 ? 2 : 5;
        if (pos + head + csize > (size_t)*pDestSize) { *pDestSize = pos; return 1; }
        if (head == 5) { pDestination[pos++] = 0xFF; pDestination[pos++] = size >> 8; pDestination[pos++] = size; }
        pDestination[pos++] = csize >> 8; pDestination[pos++] = csize;
        uint32_t bits = off == 0 ? 3u << 28 | size << 4 : 3u << 29 | size << 5;
        put16(pDestination + pos, bits >> 16); put16(pDestination + pos + 2, bits);
        put32(pDestination + pos + 4, 1); put32(pDestination + pos + 8, 1); put32(pDestination + pos + 12, 1);
        memcpy(pDestination + pos + 16, pSource + off, size);
        if (size & 1) pDestination[pos + 16 + size] = 0;
        pos += csize;
    }
    *pDestSize = pos;
    return 0;
}
