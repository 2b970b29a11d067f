using System.Collections.Generic;
using System.Text;
using Xunit;

namespace IMMeDotNet.Tests
{
	public class RuleTests
	{
		[Fact]
		public void Crc32IsTheStandardOne()
		{
			Assert.Equal( 0xCBF43926, (uint)Crc32.Calculate( Encoding.ASCII.GetBytes( "123456789" ) ) );
		}

		[Fact]
		public void AMessageGoesThroughPacketsAndReadsBackWhole()
		{
			string text = "a text that is longer than one packet of 32 bytes";
			OutgoingUsbMessage outgoing = new OutgoingUsbMessage( 1, 4, 2 );
			outgoing.Write( (byte)7 );
			outgoing.Write( 0x12345678u );
			outgoing.Write( text );

			Packet[] packets = outgoing.ToPackets();
			Assert.Equal( 2, packets.Length );
			List<byte> joined = new List<byte>();
			for( int i = 0; i < packets.Length; i++ )
			{
				Packet packet = Packet.FromBytes( packets[ i ].ToBytes() );
				Assert.True( packet.IsValid );
				Assert.Equal( i + 1, packet.PartNumber );
				Assert.Equal( 2, packet.PartCount );
				joined.AddRange( packet.Data );
			}
			packets[ 1 ].Data[ 0 ]++;
			Assert.False( packets[ 1 ].IsValid );

			IncomingUsbMessage incoming = new IncomingUsbMessage( joined.ToArray() );
			Assert.Equal( new byte[] { 1, 4, 2 }, new byte[] { incoming.ID1, incoming.ID2, incoming.MessageClass } );
			Assert.Equal( 7, incoming.ReadByte() );
			Assert.Equal( 0x12345678u, incoming.ReadUInt32() );
			Assert.Equal( text, incoming.ReadString().ToString() );
		}

		[Fact]
		public void AResponseAnswersWithTheNextSecondID()
		{
			OutgoingUsbMessage response = new IncomingUsbMessage( new byte[] { 1, 8, 1 } ).CreateResponse();
			Assert.Equal( new byte[] { 0, 9, 1 }, response.ToPackets()[ 0 ].Data );
		}

		[Fact]
		public void StringsOfTheSameTextAreEqual()
		{
			IMMeString a = "carol";
			IMMeString b = new IMMeString( Encoding.Latin1.GetBytes( "carol" ) );
			Assert.True( a == b );
			Assert.False( a != b );
			Assert.False( a == "alice" );
		}
	}
}
