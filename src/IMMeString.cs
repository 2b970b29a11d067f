using System;
using System.Text;

namespace IMMeDotNet
{
	public class IMMeString
	{
		byte[] bytes;
		public byte[] Bytes
		{
			get { return this.bytes; }
			private set { this.bytes = value; }
		}

		public IMMeString( byte[] bytes )
		{
			this.Bytes = bytes;
		}

		public static implicit operator IMMeString( string text )
		{
			return new IMMeString( Encoding.Latin1.GetBytes( text ) );
		}

		public static bool operator ==( IMMeString a, IMMeString b )
		{
			if( ReferenceEquals( a, null ) || ReferenceEquals( b, null ) )
				return ReferenceEquals( a, b );
			return a.Bytes.AsSpan().SequenceEqual( b.Bytes );
		}

		public static bool operator !=( IMMeString a, IMMeString b )
		{
			return !( a == b );
		}

		public override bool Equals( object obj )
		{
			return this == ( obj as IMMeString );
		}

		public override int GetHashCode()
		{
			return Crc32.Calculate( this.Bytes );
		}

		public override string ToString()
		{
			return Encoding.Latin1.GetString( this.Bytes );
		}
	}
}
