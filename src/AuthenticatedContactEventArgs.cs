/*
 * Event data for a log-in attempt. It carries the contact and the supplied password, plus Success,
 * which handlers may set to accept the log-in.
 */
namespace IMMeDotNet
{
	public class AuthenticatedContactEventArgs : ContactEventArgs
	{
		IMMeString password;
		public IMMeString Password
		{
			get { return this.password; }
			private set { this.password = value; }
		}

		bool success;
		public bool Success
		{
			get { return this.success; }
			set { this.success = value; }
		}

		public AuthenticatedContactEventArgs( Contact contact, IMMeString password, bool success )
			: base( contact )
		{
			this.Password = password;
			this.Success = success;
		}
	}
}
