/*
 * Event data through which handlers supply a contact's friend list. The list starts as an empty
 * array and Friends rejects null, so readers never get a null list.
 */
using System;

namespace IMMeDotNet
{
	public class FriendListEventArgs : ContactEventArgs
	{
		Contact[] friends;
		public Contact[] Friends
		{
			get { return this.friends; }
			set
			{
				if( value == null )
					throw new ArgumentNullException();
				this.friends = value;
			}
		}

		public FriendListEventArgs( Contact contact )
			: base( contact )
		{
			this.friends = new Contact[ 0 ];
		}

		public FriendListEventArgs( Contact contact, Contact[] contacts )
			: base( contact )
		{
			this.Friends = contacts;
		}
	}
}
