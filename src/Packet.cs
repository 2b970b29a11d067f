/*
 * Models one chunk of a message: part number, part count, payload and a trailing checksum byte.
 * FromBytes parses that layout, and ToBytes writes it back using the stored Checksum. IsValid
 * compares the stored checksum with CalculateChecksum.
 */
using System;

namespace IMMeDotNet
{
	internal class Packet
	{
		byte partNumber;
		byte partCount;
		byte[] data;
		byte checksum;

		public byte PartNumber
		{
			get { return this.partNumber; }
			set { this.partNumber = value; }
		}

		public byte PartCount
		{
			get { return this.partCount; }
			set { this.partCount = value; }
		}

		public byte[] Data
		{
			get { return this.data; }
			set { this.data = value; }
		}

		public byte Checksum
		{
			get { return this.checksum; }
			set { this.checksum = value; }
		}

		public Packet()
		{
			this.PartNumber = 1;
			this.PartCount = 1;
			this.Data = new byte[ 0 ];
		}

		public static Packet FromBytes( byte[] data )
		{
			Packet p = new Packet();
			p.Data = new byte[ data.Length - 3 ];
			p.PartNumber = data[ 0 ];
			p.PartCount = data[ 1 ];
			Array.Copy( data, 2, p.Data, 0, p.Data.Length );
			p.Checksum = data[ data.Length - 1 ];
			return p;
		}

		public byte CalculateChecksum()
		{
			// Seeds the sum with the framed length byte (payload length plus 3) and the two header
			// bytes, then adds each payload byte, wrapping modulo 256. For part 1 of 1 with
			// payload 10: 4 + 1 + 1 + 0x10 = 0x16.
			byte cs = (byte)( this.Data.Length + 3 + this.PartNumber + this.PartCount );
			foreach( byte b in this.Data )
				cs += b;
			return cs;
		}

		public bool IsValid
		{
			get
			{
				return this.Checksum == this.CalculateChecksum();
			}
		}

		public byte[] ToBytes()
		{
			byte[] data = new byte[ this.Data.Length + 3 ];
			data[ 0 ] = this.PartNumber;
			data[ 1 ] = this.PartCount;
			Array.Copy( this.Data, 0, data, 2, this.Data.Length );
			data[ data.Length - 1 ] = this.Checksum;
			return data;
		}
	}
}
