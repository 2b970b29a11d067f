/*
 * Event data pairing a contact with one friend, used for friend-added, friend-removed and
 * discussion-ended events.
 */
namespace IMMeDotNet
{
	public class FriendEventArgs : ContactEventArgs
	{
		Contact friend;
		public Contact Friend
		{
			get { return this.friend; }
			set { this.friend = value; }
		}

		public FriendEventArgs( Contact contact, Contact friend )
			: base( contact )
		{
			this.Friend = friend;
		}
	}
}
