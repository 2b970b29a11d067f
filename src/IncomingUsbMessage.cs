using System;
using System.Collections.Generic;

namespace IMMeDotNet
{
	internal class IncomingUsbMessage
	{
		byte[] data;
		int position = 3;

		public byte ID1
		{
			get { return this.data[ 0 ]; }
		}

		public byte ID2
		{
			get { return this.data[ 1 ]; }
		}

		public byte MessageClass
		{
			get { return this.data[ 2 ]; }
		}

		public IncomingUsbMessage( byte[] data )
		{
			this.data = data;
		}

		public byte ReadByte()
		{
			return this.data[ this.position++ ];
		}

		public uint ReadUInt32()
		{
			uint value = 0;
			for( int i = 0; i < 4; i++ )
				value |= (uint)this.ReadByte() << ( 8 * i );
			return value;
		}

		public IMMeString ReadString()
		{
			List<byte> bytes = new List<byte>();
			byte b;
			while( ( b = this.ReadByte() ) != 0 )
				bytes.Add( b );
			return new IMMeString( bytes.ToArray() );
		}

		public OutgoingUsbMessage CreateResponse()
		{
			return new OutgoingUsbMessage( 0, (byte)( this.ID2 + 1 ), this.MessageClass );
		}

		public override string ToString()
		{
			return String.Format( "Message class 0x{0:x2}, IDs {1}/{2}: {3}", this.MessageClass, this.ID1, this.ID2, BitConverter.ToString( this.data ) );
		}
	}
}
