/*
 * Wraps a native LZX codec library through P/Invoke to compress and decompress byte arrays. Each
 * public method builds the same LZX parameters, creates a context, makes one codec call and then
 * destroys the context, so no state is kept between calls. Decompression fills a buffer sized by
 * the caller. Compression allocates a scratch buffer from the input length and trims it to the
 * length the native call reports.
 */
using System;
using System.Runtime.InteropServices;

namespace XnbDecoder
{
    public class xcompress
    {
        /// <summary>
        /// Explicit offsets 0, 4 and 8 lay the three ints out as a 12-byte block that is passed to
        /// the native create calls by reference.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        public struct XMEMCODEC_PARAMETERS_LZX
        {
            [FieldOffset(0)]
            public int Flags;
            [FieldOffset(4)]
            public int WindowSize;
            [FieldOffset(8)]
            public int CompressionPartitionSize;
        }

        enum XMEMCODEC_TYPE
        {
            XMEMCODEC_DEFAULT = 0,
            XMEMCODEC_LZX = 1
        }

        [DllImport("xcompress32.dll")]
        static extern int XMemCreateDecompressionContext(XMEMCODEC_TYPE CodecType, ref XMEMCODEC_PARAMETERS_LZX pCodecParams, int Flags, ref IntPtr pContext);
        [DllImport("xcompress32.dll")]
        static extern int XMemDecompress(IntPtr Context, byte[] pDestination, ref Int32 pDestSize, byte[] pSource, int SrcSize);
        [DllImport("xcompress32.dll")]
        static extern int XMemDestroyDecompressionContext(IntPtr pContext);

        [DllImport("xcompress32.dll")]
        static extern int XMemCreateCompressionContext(XMEMCODEC_TYPE CodecType, ref XMEMCODEC_PARAMETERS_LZX pCodecParams, int Flags, ref IntPtr pContext);
        [DllImport("xcompress32.dll")]
        static extern int XMemCompress(Int32 Context, byte[] pDestination, ref Int32 pDestSize, byte[] pSource, Int32 SrcSize);
        [DllImport("xcompress32.dll")]
        static extern void XMemDestroyCompressionContext(Int32 Context);

        public static void Decompress(byte[] data, ref byte[] decompressedBuffer)
        {
            XMEMCODEC_PARAMETERS_LZX codecParams;
            codecParams.Flags = 0;
            // 1 << 16 gives a 65536-byte window and 1 << 18 a 262144-byte partition; all three
            // methods use these same values.
            codecParams.WindowSize = 1 << 16;
            codecParams.CompressionPartitionSize = 1 << 18;

            IntPtr pContext = IntPtr.Zero;
            XMemCreateDecompressionContext(XMEMCODEC_TYPE.XMEMCODEC_LZX, ref codecParams, 0, ref pContext);

            // size goes in as the buffer capacity and the native call may update it, but the
            // updated value is not read afterwards.
            Int32 size = decompressedBuffer.Length;
            XMemDecompress(pContext, decompressedBuffer, ref size, data, data.Length);
            XMemDestroyDecompressionContext(pContext);
        }

        public static byte[] Decompress(byte[] data, int decompressedSize)
        {
            XMEMCODEC_PARAMETERS_LZX codecParams;
            codecParams.Flags = 0;
            codecParams.WindowSize = 1 << 16;
            codecParams.CompressionPartitionSize = 1 << 18;

            IntPtr pContext = IntPtr.Zero;
            XMemCreateDecompressionContext(XMEMCODEC_TYPE.XMEMCODEC_LZX, ref codecParams, 0, ref pContext);

            // The array is returned at its full requested length, whatever length the native call
            // writes back into decompressedSize.
            byte[] decompressedBuffer = new byte[decompressedSize];

            XMemDecompress(pContext, decompressedBuffer, ref decompressedSize, data, data.Length);

            XMemDestroyDecompressionContext(pContext);

            return decompressedBuffer;
        }

        public static byte[] Compress(byte[] data)
        {
            XMEMCODEC_PARAMETERS_LZX codecParams;
            codecParams.Flags = 0;
            codecParams.WindowSize = 1 << 16;
            codecParams.CompressionPartitionSize = 1 << 18;

            IntPtr pContext = IntPtr.Zero;
            XMemCreateCompressionContext(XMEMCODEC_TYPE.XMEMCODEC_LZX, ref codecParams, 0, ref pContext);

            // currentSize goes in as the capacity and comes back as the compressed length; for
            // example, a 1000-byte input gives a 2000-byte scratch buffer.
            int currentSize = data.Length * 2;
            byte[] buffer = new byte[currentSize];
            XMemCompress(pContext.ToInt32(), buffer, ref currentSize, data, data.Length);
            XMemDestroyCompressionContext(pContext.ToInt32());

            // Only the first currentSize bytes are copied, so if 640 of the 2000 bytes were
            // written, a 640-byte array is returned.
            byte[] ret = new byte[currentSize];
            Array.Copy(buffer, ret, currentSize);

            return ret;
        }
    }
}
