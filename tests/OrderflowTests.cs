/*
 * Checks Orderflow.ParseFrom against protobuf bytes built by hand: every known field, unknown
 * fields of several wire types mixed in, and the exceptions for malformed input.
 */
using System;
using System.IO;
using Google.Protobuf;
using orderflow_proto;
using Xunit;

namespace Calvoria.Tests
{
	public class OrderflowTests
	{
		[Fact]
		public void ParseFrom_reads_every_field_and_skips_unknown_ones()
		{
			var stream = new MemoryStream();
			var output = new CodedOutputStream(stream);
			output.WriteTag(1, WireFormat.WireType.Varint);
			output.WriteInt64(1765400000123);
			// Fields 3 and 4 are unknown, and the ticker comes after field 3, so this also checks
			// that field order does not matter.
			output.WriteTag(3, WireFormat.WireType.Varint);
			output.WriteInt64(-5);
			output.WriteTag(2, WireFormat.WireType.LengthDelimited);
			output.WriteString("ES_SPX");
			output.WriteTag(4, WireFormat.WireType.Fixed64);
			output.WriteFixed64(42);
			// These are zigzag sint32 hundredths for fields 32 to 37, so 1234 reads 12.34 and
			// -99999 reads -999.99.
			int[] hundredths = { 1234, -567, 0, -1, 250000, -99999 };
			for (int index = 0; index < hundredths.Length; index++)
			{
				output.WriteTag(32 + index, WireFormat.WireType.Varint);
				output.WriteSInt32(hundredths[index]);
				if (index == 2)
				{
					// Unknown length-delimited and fixed32 fields sit between known ones, so
					// skipping them must leave the next value intact.
					output.WriteTag(40, WireFormat.WireType.LengthDelimited);
					output.WriteString("unknown");
					output.WriteTag(41, WireFormat.WireType.Fixed32);
					output.WriteFixed32(7);
				}
			}
			output.Flush();

			Orderflow message = Orderflow.ParseFrom(stream.ToArray());

			Assert.Equal(1765400000123, message.Timestamp);
			Assert.Equal("ES_SPX", message.Ticker);
			Assert.Equal(12.34, message.DexOrderflowValue);
			Assert.Equal(-5.67, message.GexOrderflowValue);
			Assert.Equal(0.0, message.ConvexityOrderflowValue);
			Assert.Equal(-0.01, message.OneDexOrderflowValue);
			Assert.Equal(2500.0, message.OneGexOrderflowValue);
			Assert.Equal(-999.99, message.OneConvexityOrderflowValue);
		}

		[Fact]
		public void ParseFrom_refuses_malformed_data()
		{
			Assert.Throws<ArgumentNullException>(() => Orderflow.ParseFrom(null));
			// 0x00 is a tag with field number 0, which protobuf does not allow.
			Assert.Throws<InvalidDataException>(() => Orderflow.ParseFrom(new byte[] { 0x00 }));
			// Field 1 whose varint is cut short.
			Assert.Throws<EndOfStreamException>(() => Orderflow.ParseFrom(new byte[] { 0x08, 0x80 }));
			// Field 2 whose length runs past the end.
			Assert.Throws<EndOfStreamException>(() => Orderflow.ParseFrom(new byte[] { 0x12, 0x05, 0x41 }));
			// Wire type 3 (start group) is not supported.
			Assert.Throws<InvalidDataException>(() => Orderflow.ParseFrom(new byte[] { 0x1B }));
		}
	}
}
