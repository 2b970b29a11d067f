namespace IMMeDotNet
{
	public class Contact
	{
		IMMeString username;
		public IMMeString Username
		{
			get { return this.username; }
			private set { this.username = value; }
		}

		public uint ID
		{
			get { return (uint)Crc32.Calculate( this.Username.Bytes ); }
		}

		public Contact( IMMeString username )
		{
			this.Username = username;
		}
	}
}
