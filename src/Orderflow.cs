/*
 * Decodes a Protocol Buffers message from a byte array into an Orderflow object with a timestamp,
 * a ticker string and six signed orderflow figures stored as hundredths. ParseFrom reads the
 * buffer key by key. ReadVarint reads keys and values, ReadLength bounds payloads, and
 * DecodeZigZag32 decodes the signed fields. SkipField and Advance step over fields the parser does
 * not handle. ReadLengthDelimitedField uses the same scan to return the raw bytes of one
 * length-delimited field. Every reader advances a shared offset passed by reference, and truncated
 * or malformed input throws instead of returning partial results.
 */
using System;
using System.IO;
using System.Text;

namespace orderflow_proto
{
    public sealed class Orderflow
    {
        /// <summary>
        /// The six orderflow numbers form the contiguous range 32 to 37, which ParseFrom relies on
        /// for its single range check.
        /// </summary>
        private static class FieldNumber
        {
            public const int Timestamp = 1;
            public const int Ticker = 2;
            public const int DexOrderflow = 32;
            public const int GexOrderflow = 33;
            public const int ConvexityOrderflow = 34;
            public const int OneDexOrderflow = 35;
            public const int OneGexOrderflow = 36;
            public const int OneConvexityOrderflow = 37;
        }

        /// <summary>
        /// These are the values of the low three bits of each key; any other wire type makes
        /// SkipField throw.
        /// </summary>
        private static class WireType
        {
            public const int Varint = 0;
            public const int Fixed64 = 1;
            public const int LengthDelimited = 2;
            public const int Fixed32 = 5;
        }

        /// <summary>
        /// Raw decoded values in hundredths; each stays zero when its field is absent from the
        /// input.
        /// </summary>
        private int dexOrderflow;
        private int gexOrderflow;
        private int convexityOrderflow;
        private int oneDexOrderflow;
        private int oneGexOrderflow;
        private int oneConvexityOrderflow;

        public long Timestamp { get; private set; }

        public string Ticker { get; private set; }

        public double DexOrderflowValue
        {
            // Scales hundredths to units, so a stored -1234 reads as -12.34.
            get { return dexOrderflow / 100.0; }
        }

        public double GexOrderflowValue
        {
            get { return gexOrderflow / 100.0; }
        }

        public double ConvexityOrderflowValue
        {
            get { return convexityOrderflow / 100.0; }
        }

        public double OneDexOrderflowValue
        {
            get { return oneDexOrderflow / 100.0; }
        }

        public double OneGexOrderflowValue
        {
            get { return oneGexOrderflow / 100.0; }
        }

        public double OneConvexityOrderflowValue
        {
            get { return oneConvexityOrderflow / 100.0; }
        }

        /// <summary>
        /// Only ParseFrom creates instances, and Ticker starts empty so a message without field 2
        /// yields an empty string rather than null.
        /// </summary>
        private Orderflow()
        {
            Ticker = String.Empty;
        }

        public static Orderflow ParseFrom(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            var message = new Orderflow();
            var offset = 0;

            while (offset < data.Length)
            {
                var key = ReadVarint(data, ref offset);
                // Field number zero is not valid in Protocol Buffers, so a zero key is treated as
                // corrupt data.
                if (key == 0)
                {
                    throw new InvalidDataException("The Protocol Buffers field key is zero.");
                }

                // For example, key byte 0x12 (18) gives field 2 and wire type 2, the ticker, while
                // field 32 as a varint has key 256, encoded as bytes 0x80 0x02.
                var fieldNumber = (int) (key >> 3);
                var wireType = (int) (key & 0x07UL);

                // A repeated field overwrites the earlier value, so the last occurrence wins.
                if (fieldNumber == FieldNumber.Timestamp && wireType == WireType.Varint)
                {
                    // The cast keeps all 64 bits, so a varint above long.MaxValue becomes
                    // negative.
                    message.Timestamp = (long) ReadVarint(data, ref offset);
                    continue;
                }

                if (fieldNumber == FieldNumber.Ticker && wireType == WireType.LengthDelimited)
                {
                    // ReadLength has already confirmed that length bytes remain, so GetString and
                    // the offset advance stay inside the array.
                    var length = ReadLength(data, ref offset);
                    message.Ticker = Encoding.UTF8.GetString(data, offset, length);
                    offset += length;
                    continue;
                }

                if (fieldNumber >= FieldNumber.DexOrderflow &&
                    fieldNumber <= FieldNumber.OneConvexityOrderflow &&
                    wireType == WireType.Varint)
                {
                    // DecodeZigZag32 keeps only the low 32 bits, so any higher bits in a larger
                    // varint are dropped.
                    var value = DecodeZigZag32(ReadVarint(data, ref offset));

                    switch (fieldNumber)
                    {
                        case FieldNumber.DexOrderflow:
                            message.dexOrderflow = value;
                            break;
                        case FieldNumber.GexOrderflow:
                            message.gexOrderflow = value;
                            break;
                        case FieldNumber.ConvexityOrderflow:
                            message.convexityOrderflow = value;
                            break;
                        case FieldNumber.OneDexOrderflow:
                            message.oneDexOrderflow = value;
                            break;
                        case FieldNumber.OneGexOrderflow:
                            message.oneGexOrderflow = value;
                            break;
                        case FieldNumber.OneConvexityOrderflow:
                            message.oneConvexityOrderflow = value;
                            break;
                    }

                    continue;
                }

                // This step skips unrecognised fields, and also known field numbers that arrive
                // with an unexpected wire type, instead of rejecting the message.
                SkipField(data, ref offset, wireType);
            }

            return message;
        }

        /// <summary>
        /// Returns a copy of the payload of the first length-delimited field with the given number,
        /// or null if none exists; later duplicates are ignored.
        /// </summary>
        internal static byte[] ReadLengthDelimitedField(byte[] data, int targetFieldNumber)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            if (targetFieldNumber <= 0)
            {
                throw new ArgumentOutOfRangeException("targetFieldNumber");
            }

            var offset = 0;
            while (offset < data.Length)
            {
                var key = ReadVarint(data, ref offset);
                if (key == 0)
                {
                    throw new InvalidDataException("The Protocol Buffers field key is zero.");
                }

                var fieldNumber = (int) (key >> 3);
                var wireType = (int) (key & 0x07UL);

                if (fieldNumber == targetFieldNumber && wireType == WireType.LengthDelimited)
                {
                    var length = ReadLength(data, ref offset);
                    var value = new byte[length];
                    Buffer.BlockCopy(data, offset, value, 0, length);
                    return value;
                }

                SkipField(data, ref offset, wireType);
            }

            return null;
        }

        /// <summary>
        /// Reads base-128 groups least significant first, seven bits per byte, with the high bit
        /// flagging continuation. For example, bytes 0xAC 0x02 give 44 + (2 &lt;&lt; 7) = 300.
        /// </summary>
        private static ulong ReadVarint(byte[] data, ref int offset)
        {
            ulong value = 0;

            for (var index = 0; index < 10; index++)
            {
                if (offset >= data.Length)
                {
                    throw new EndOfStreamException("The Protocol Buffers variable-length integer is incomplete.");
                }

                var current = data[offset++];

                // The tenth byte can only supply bit 63, so any set bit other than its lowest
                // would overflow a ulong.
                if (index == 9 && (current & 0xFE) != 0)
                {
                    throw new InvalidDataException("The Protocol Buffers variable-length integer is too large.");
                }

                value |= (ulong) (current & 0x7F) << (7 * index);

                if ((current & 0x80) == 0)
                {
                    return value;
                }
            }

            throw new InvalidDataException("The Protocol Buffers variable-length integer is too long.");
        }

        /// <summary>
        /// Rejects lengths above int.MaxValue or beyond the remaining bytes, so callers can use
        /// data[offset] through data[offset + length - 1] without further checks.
        /// </summary>
        private static int ReadLength(byte[] data, ref int offset)
        {
            var length = ReadVarint(data, ref offset);
            if (length > Int32.MaxValue)
            {
                throw new InvalidDataException("The Protocol Buffers field is too large.");
            }

            var value = (int) length;
            // The check compares against the remaining count rather than computing offset + value,
            // which avoids int overflow.
            if (value > data.Length - offset)
            {
                throw new EndOfStreamException("The Protocol Buffers field is incomplete.");
            }

            return value;
        }

        /// <summary>
        /// ZigZag maps 0, 1, 2, 3 to 0, -1, 1, -2. For example, 3 gives (3 &gt;&gt; 1) ^ -(3 &amp;
        /// 1) = 1 ^ -1 = -2.
        /// </summary>
        private static int DecodeZigZag32(ulong value)
        {
            var encoded = (uint) value;
            return (int) (encoded >> 1) ^ -((int) encoded & 1);
        }

        /// <summary>
        /// Moves offset past one value whose key has already been consumed, without interpreting
        /// it.
        /// </summary>
        private static void SkipField(byte[] data, ref int offset, int wireType)
        {
            switch (wireType)
            {
                case WireType.Varint:
                    ReadVarint(data, ref offset);
                    break;
                case WireType.Fixed64:
                    Advance(data, ref offset, 8);
                    break;
                case WireType.LengthDelimited:
                    // ReadLength validates the declared length first, and Advance then moves past
                    // the payload.
                    Advance(data, ref offset, ReadLength(data, ref offset));
                    break;
                case WireType.Fixed32:
                    Advance(data, ref offset, 4);
                    break;
                default:
                    throw new InvalidDataException(
                        "The Protocol Buffers wire type is not supported: " + wireType + ".");
            }
        }

        /// <summary>
        /// The negative-count test and the comparison with the remaining bytes keep offset within 0
        /// and data.Length.
        /// </summary>
        private static void Advance(byte[] data, ref int offset, int count)
        {
            if (count < 0 || count > data.Length - offset)
            {
                throw new EndOfStreamException("The Protocol Buffers field is incomplete.");
            }

            offset += count;
        }
    }
}
