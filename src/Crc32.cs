/*
 * Computes the standard reflected CRC-32 with polynomial 0xEDB88320. The static constructor builds
 * a 256-entry lookup table once, indexed by the low byte. Calculate runs the data through that
 * table from an all-ones start and inverts the result.
 */
namespace IMMeDotNet
{
	internal static class Crc32
	{
		private static uint[] Crc32Table;

		static Crc32()
		{
			Crc32Table = new uint[ 256 ];
			uint crc;
			for( uint i = 0; i < 256; i++ )
			{
				crc = i;
				for( int j = 8; j > 0; j-- )
				{
					if( ( crc & 1 ) == 1 )
					{
						crc = ( crc >> 1 ) ^ 0xEDB88320;
					}
					else
					{
						crc >>= 1;
					}
				}
				Crc32Table[ i ] = crc;
			}
		}

		public static int Calculate( byte[] data )
		{
			uint crc = 0xffffffff;
			byte index;
			foreach( byte b in data )
			{
				index = (byte)( ( crc ^ b ) & 0xFF );
				crc = ( crc >> 8 ) ^ Crc32Table[ index ];
			}
			return ~unchecked( (int)crc );
		}
	}
}
