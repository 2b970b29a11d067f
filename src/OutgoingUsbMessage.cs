using System;
using System.Collections.Generic;

namespace IMMeDotNet
{
	internal class OutgoingUsbMessage
	{
		const int PacketDataLength = 32;

		List<byte> data = new List<byte>( 64 );

		public OutgoingUsbMessage( byte id1, byte id2, byte messageClass )
		{
			this.data.Add( id1 );
			this.data.Add( id2 );
			this.data.Add( messageClass );
		}

		public void Write( byte value )
		{
			this.data.Add( value );
		}

		public void Write( uint value )
		{
			for( int i = 0; i < 4; i++ )
				this.data.Add( (byte)( value >> ( 8 * i ) ) );
		}

		public void Write( Error value )
		{
			this.Write( (byte)value );
		}

		public void Write( IMMeString value )
		{
			this.data.AddRange( value.Bytes );
			this.data.Add( 0 );
		}

		public Packet[] ToPackets()
		{
			int count = ( this.data.Count + PacketDataLength - 1 ) / PacketDataLength;
			Packet[] packets = new Packet[ count ];
			for( int i = 0; i < count; i++ )
			{
				Packet packet = new Packet();
				packet.PartNumber = (byte)( i + 1 );
				packet.PartCount = (byte)count;
				packet.Data = this.data.GetRange( i * PacketDataLength, Math.Min( PacketDataLength, this.data.Count - i * PacketDataLength ) ).ToArray();
				packet.Checksum = packet.CalculateChecksum();
				packets[ i ] = packet;
			}
			return packets;
		}
	}
}
