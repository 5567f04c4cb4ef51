using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace XnbDecoder
{
    public static class XNA
    {        
        /// <summary>
        /// Writes the decompressed body in exactly the order DecodedXNB_Text reads it: readers,
        /// shared-resource count, reader index 1, entry count, entries. The reader count is a
        /// single byte, so at most 255 readers fit.
        /// </summary>
        private static void WriteXnbStruct_TEXT(BinaryWriter bw, ReadXNB_TEXT xnb)
        {
            // -------------- Reader 작성 -------------------
            bw.Write((byte)xnb.readerData.Count);

            for(int i = 0; i < xnb.readerData.Count; ++i)
            {
                // type_reader 타입 이름 길이 기록
                write7BitEncodedNumber(bw, xnb.readerData[i].Key.Length);

                // type_reader 타입 이름 
                foreach (var c in xnb.readerData[i].Key)
                    bw.Write(c);
                
                // type_reader 버전 넘버
                bw.Write(xnb.readerData[i].Value);
            }
            // SharedResources 사용 숫자 7비트 인코딩 == 0
            bw.Write((byte)0x00);

            // -------------- 텍스트 작성 ------------------
            bw.Write((byte)0x01);                               // KVP<string,string>의 숫자
            // This is a 4-byte int, matching the ReadInt32 in the decoder.
            bw.Write(xnb.texts.Count);                          // KVP<string,string> 개수

            // textKeys holds two prefix bytes per entry for "string" (key at i*2, value at i*2+1)
            // and one per entry for "int" (at i).
            for(int i = 0; i < xnb.texts.Count; ++i)
            {
                // Tools.TKeyValuePair<string, string>가 들어와서
                // key(string) 쓰고, value(string) 쓰기. int의 경우 약간 다름.

                if (xnb.isType == "string")
                {
                    // Key 바로 쓰기
                    bw.Write(xnb.textKeys[i * 2]);                                      // 텍스트 시작을 쓰는 시작값(KeyString)
                    // The prefix is the UTF-8 byte count, not the char count, because TextStruct
                    // reads that many bytes. For example, "é" is 1 char but 2 bytes.
                    write7BitEncodedNumber(bw, Encoding.UTF8.GetByteCount(xnb.texts[i].Key));   // KeyString 길이
                    bw.Write(Encoding.UTF8.GetBytes(xnb.texts[i].Key));                 // KeyString 내용

                    // Value 바로 쓰기.
                    bw.Write(xnb.textKeys[i * 2 + 1]);                                  // 텍스트 시작을 쓰는 시작값(ValueString)
                    write7BitEncodedNumber(bw, Encoding.UTF8.GetByteCount(xnb.texts[i].Value)); // ValueString 길이
                    bw.Write(Encoding.UTF8.GetBytes(xnb.texts[i].Value));               // ValueString 내용

                }
                else if (xnb.isType == "int")
                {
                    // KEY는 문자열인데 Int32 형식 갖는 식으로 만들어서 XNB 추가. 리더는 2번째 리더가 Int32가 되고
                    bw.Write(Convert.ToUInt32(xnb.texts[i].Key));
                    // Int keys are written as raw UInt32 with no prefix byte. Convert.ToUInt32
                    // throws if the key text is not a number in the UInt32 range.
                    bw.Write(xnb.textKeys[i]);
                    write7BitEncodedNumber(bw, Encoding.UTF8.GetByteCount(xnb.texts[i].Value));
                    bw.Write(Encoding.UTF8.GetBytes(xnb.texts[i].Value));
                }
            }
        }

        /// <summary>
        /// Header: "XNB", three bytes, total file size, then uncompressed body size, then the LZX
        /// data.
        /// </summary>
        public static void Compress(BinaryWriter bw, ReadXNB_TEXT xnb)
        {
            // xnb 표시
            foreach (var c in "XNB")
                bw.Write(c);

            // Decompress skips this byte, requires the next byte to be 5, and treats bit 128 of
            // 0x81 as the compressed flag.
            bw.Write((byte)0x77);
            bw.Write((byte)0x05);
            bw.Write((byte)0x81);

            // 데이터 길이 버퍼는 비워두고, 나중에 다시 돌아와서 쓴다.
            long oriposition = bw.BaseStream.Position;

            //이 길이는 마지막에 입력해주기

            bw.Write(0);

            //하나의 바이너리 생성

            MemoryStream ms = new MemoryStream();
            // Both wrap the same MemoryStream, so the reader sees what the writer produced.
            BinaryWriter xnb_bw = new BinaryWriter(ms);
            BinaryReader xnb_br = new BinaryReader(ms);
            WriteXnbStruct_TEXT(xnb_bw, xnb);


            //압축 전 데이터 길이

            bw.Write((int)ms.Length);

            // Rewinds, because writing left the position at the end and ReadBytes would otherwise
            // return nothing.
            ms.Position = 0;

            byte[] xnb_data = xnb_br.ReadBytes((int)xnb_br.BaseStream.Length);

            ms.Close();

            byte[] data = xcompress.Compress(xnb_data);

            //바이트 기록

            bw.Write(data);

            // Seeks back to the placeholder, so bw must wrap a seekable stream.
            bw.BaseStream.Position = oriposition;

            // This is the 14 header bytes plus the compressed data. For example, 100 compressed
            // bytes give a file size of 114.
            bw.Write(data.Length + 14);

            // Closing the writer also closes its base stream, so the caller cannot keep using it.
            bw.Close();
        }

        /// <summary>
        /// Same layout as the text overload, but xnb must already be the complete uncompressed
        /// body.
        /// </summary>
        public static void Compress(BinaryWriter bw, byte[] xnb)
        {
            // xnb 표시
            foreach (var c in "XNB")
                bw.Write(c);

            bw.Write((byte)0x77);
            bw.Write((byte)0x05);
            bw.Write((byte)0x81);

            // 데이터 길이 버퍼는 비워두고, 나중에 다시 돌아와서 쓴다.
            long oriposition = bw.BaseStream.Position;

            //이 길이는 마지막에 입력해주기

            bw.Write(0);

            bw.Write(xnb.Length);

            byte[] data = xcompress.Compress(xnb);

            //바이트 기록

            bw.Write(data);

            bw.BaseStream.Position = oriposition;

            bw.Write(data.Length + 14);

            bw.Close();
        }

        /// <summary>
        /// Returns only the body after the header. The header is 14 bytes when compressed and 10
        /// when not.
        /// </summary>
        public static byte[] Decompress(BinaryReader xna)
        {
            // XNB 파일인지 확인해준다.
            if (new string(xna.ReadChars(3)) != "XNB")
            {
                throw new Exception("XNA 파일이 아니거나 Stardew Valley 게임이 아닙니다. support@mail.example으로 문의하세요.");
            }

            // This byte is not checked. Compress writes 0x77 here.
            xna.ReadByte();

            // 버전 숫자는 5여야 함.
            if (xna.ReadByte() != 5)
            {
                throw new Exception("XNB 파일의 버전이 5가 아닙니다.");
            }

            // 플래그 값에서 128 비트를 확인해서 isCompressed 확인
            // 나머지는 중요치 않음.
            int isCompressed = xna.ReadByte() & 128;

            // 파일 크기는 몇 바이트인지 확인해보기 위함.
            // 어차피 디코딩 후 다시 확인 중.
            xna.ReadInt32();

            // 디코딩 후 크기
            int decompressedSize = 0;

            // The decompressed-size field is present only when the compressed flag is set.
            if (isCompressed > 0)
            {
                // 압축 해제 후 데이터 길이
                decompressedSize = xna.ReadInt32();
                // Zero is accepted. A negative value would make the array allocation below throw.
                if (decompressedSize < 0)
                {
                    throw new Exception("올바른 파일이 아닙니다. 압축 해제 크기가 잘못되었습니다.");
                }
            }

            // 압축 데이터 - 14byte 헤더 + XNBData
            // 압축 아닌 - 10byte 헤더 + XNBData

            byte[] decompressedData = new byte[decompressedSize];
            // Reads to the end of the stream instead of trusting the file-size field, which was
            // skipped.
            byte[] rawData = xna.ReadBytes((int)xna.BaseStream.Length - (int)xna.BaseStream.Position);

            if (isCompressed > 0)
            {
                // 압축 해제
                xcompress.Decompress(rawData, ref decompressedData);
            }
            else
            {
                // 압축되지 않은 경우 그대로 사용한다.
                decompressedData = rawData;
            }
            
            // For uncompressed files decompressedSize stays 0, and the empty array was replaced by
            // rawData.
            return decompressedData;
        }

        /// <summary>
        /// Low 7-bit groups come first. For example, bytes 0xAC 0x02 give 44 + (2 &lt;&lt; 7) =
        /// 300.
        /// </summary>
        public static int consume7BitEncodedNumber(BinaryReader br)
        {
            int number = 0;
            int shift = 0;
            int current = 0;
            do
            {
                // 1바이트씩 읽어서 하위 7비트를 자리에 맞게 더함
                current = br.ReadByte();
                // The groups never overlap, so += gives the same result as |=.
                number += (current & 127) << shift;
                shift += 7;
            }
            while ((current & 128) > 0);
            return number;
        }

        /// <summary>
        /// Expects a non-negative number. For example, 300 is written as 0xAC then 0x02.
        /// </summary>
        public static void write7BitEncodedNumber(BinaryWriter bw, int number)
        {
            // 7비트씩 바이트에 규칙적으로 기록해주는 함수
            do
            {
                // 하위 7비트를 기록하고, 남은 값이 있으면 최상위 비트(128)를 켠다.

                byte outNum = (byte)(number & 127);
                number >>= 7;
                // When number is negative this check fails, so only one byte is written.
                if (number > 0)
                {
                    outNum = (byte)(outNum | 128);
                }
                bw.Write(outNum);
            }
            while (number > 0);
        }

        /// <summary>
        /// The constructor consumes the given reader to its end. The lists are the decoder's own
        /// instances, shared rather than copied.
        /// </summary>
        public class ReadXNB_TEXT
        {
            public string isType;
            public List<KeyValuePair<string, int>> readerData { get; }
            public List<KeyValuePair<string, string>> texts { get; set; }
            public List<byte> textKeys { get; }
            public ReadXNB_TEXT(BinaryReader xnb)
            {
                DecodedXNB_Text decodedXNB = new DecodedXNB_Text(new BinaryReader(new MemoryStream(Decompress(xnb))));

                // 이벤트 텍스트에서 우리가 원하는 것들
                readerData = decodedXNB.readerData;
                texts = decodedXNB.texts;
                textKeys = decodedXNB.textKeys;
                isType = decodedXNB.isType;
             
            }
        }

        /// <summary>
        /// Parses a decompressed body that is a dictionary with string values and either string or
        /// Int32 keys; anything else throws.
        /// </summary>
        class DecodedXNB_Text
        {
            /// <summary>
            /// Key로 타입을 확인해보기(리더가 String==2개 or Int32==3개)
            /// </summary>
            public string isType;
            /// <summary>
            /// 타입 리더
            /// </summary>
            public List<KeyValuePair<string, int>> readerData { get; }

            /// <summary>
            /// KVP<string, string> 텍스트 내용
            /// </summary>
            public List<KeyValuePair<string, string>> texts { get; }

            /// <summary>
            /// 각 텍스트 앞에 있는 시작값. 다시 쓸 때 원본 값을 그대로 기록하기 위해 보관함.
            /// </summary>
            public List<byte> textKeys { get; }

            public DecodedXNB_Text(BinaryReader br)
            {
                // Stays "string" unless reader 1 is Int32Reader.
                isType = "string";
                readerData = new List<KeyValuePair<string, int>>();
                texts = new List<KeyValuePair<string, string>>();
                textKeys = new List<byte>();

                // 타입 리더 개수(byte)
                byte typeReaderCount = br.ReadByte();
                for (int idx = 0; idx < typeReaderCount; ++idx)
                {
                    // 타입 리더 이름 길이(7비트 인코딩하여 크기(대략 int) 표시)를 KVP<string, readerVersionInt>로
                    int length = consume7BitEncodedNumber(br);
                    // 타입 리더 버전 (4바이트 int)
                    readerData.Add(new KeyValuePair<string, int>(new string(br.ReadChars(length)), br.ReadInt32()));
                }
                // SharedResources 체크. 있으면 오류
                if (br.ReadByte() != 0)
                    throw new Exception("올바른 파일이 아닙니다. SharedResources가 0보다 큼");

                // dictionary 파일인지 확인해보기 위함. 아니면 오류.
                bool isTextFile = false;
                // With fewer readers than are indexed here, the indexing throws
                // ArgumentOutOfRangeException before the KeyNotFoundException check.
                if (readerData[0].Key.Contains("Microsoft.Xna.Framework.Content.DictionaryReader"))
                {
                    // An Int32 key layout is accepted only if reader 2 is StringReader. Otherwise
                    // isTextFile stays false and the code throws below.
                    if (readerData[1].Key.Contains("Microsoft.Xna.Framework.Content.Int32Reader"))
                    {
                        isType = "int";
                    }
                    else if(readerData[1].Key.Contains("Microsoft.Xna.Framework.Content.StringReader"))
                    {
                        isTextFile = true;
                    }
                    // 타입이 3개(int 리더, 텍스트 리더) 파일인지 검사해보기
                    if( readerData.Count > 2)
                    {
                        
                        if (readerData[2].Key.Contains("Microsoft.Xna.Framework.Content.StringReader"))
                        {
                            isTextFile = true;
                        }
                    }
                }
                else if(readerData.Count > 3) // Dictionary 리더가 아니면 텍스트 파일 아님.
                {
                    isTextFile = false;
                }
                else
                {
                    isTextFile = false;
                }

                if (isTextFile == false)
                {
                    
                    throw new KeyNotFoundException("텍스트 데이터가 있는 XNB 파일이 아닙니다.");
                }


                // 이 값은 1이 나와야 XNB파일이 맞음.
                var valueIdx = br.ReadByte();
                // The writer always emits 0x01 at this position.
                if (valueIdx != 1)
                {
                    throw new Exception("올바른 파일이 아닙니다. 확인해주세요.");
                }
                // 4바이트 int : KVP의 갯수
                int childCount = br.ReadInt32();

                if(isType == "string")
                {
                    for (int i = 0; i < childCount; ++i)
                    {
                        TextStruct key = new TextStruct(br);
                        TextStruct value = new TextStruct(br);

                        texts.Add(new KeyValuePair<string, string>(key.text, value.text));

                        // KEY와 VALUE의 시작값을 순서대로 보관
                        textKeys.Add(key.key);
                        textKeys.Add(value.key);
                    }
                }
                else if (isType == "int")
                {
                    // Int keys are raw 4-byte values with no prefix byte, so only the value gets a
                    // TextStruct.
                    for (int i = 0; i < childCount; ++i)
                    {
                        uint keyInt = br.ReadUInt32();
                        TextStruct value = new TextStruct(br);

                        texts.Add(new KeyValuePair<string, string>(Convert.ToString(keyInt), value.text));
                        textKeys.Add(value.key);
                    }
                }
            }
            /// <summary>
            /// One prefixed string: a prefix byte, a 7-bit encoded UTF-8 byte length, then that
            /// many bytes.
            /// </summary>
            public class TextStruct
            {
                /// <summary>
                /// 텍스트 앞의 시작값(1바이트).
                /// </summary>
                public byte key { get; }
                /// <summary>
                /// 그냥 내용물 넣어주면 됨.
                /// </summary>
                public string text { get; set; }
                public TextStruct(BinaryReader br)
                {
                    key = br.ReadByte();
                    int length = consume7BitEncodedNumber(br);
                    // length counts bytes, not chars, so multi-byte UTF-8 text yields fewer chars
                    // than length.
                    text = new string(Encoding.UTF8.GetChars(br.ReadBytes(length)));
                }
            }
        }
    }

}
