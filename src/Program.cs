using System;
using System.Linq;

namespace IMMeDotNet
{
	internal static class Program
	{
		static void Main()
		{
			Host host = new Host();

			host.AttemptedLogIn += ( sender, e ) => e.Success = true;

			FriendListEventHandler otherContacts = ( sender, e ) => e.Friends = host.Contacts.Where( c => c.ID != e.Contact.ID ).ToArray();
			host.RequestFriendList += otherContacts;
			host.RequestOnlineFriendList += otherContacts;

			host.MessageReceived += ( sender, e ) =>
			{
				Console.WriteLine( "{0} wrote to {1}: {2}", e.Message.Recipient.Username, e.Message.Sender.Username, e.Message.Text );
				Contact friend = host.Contacts.FirstOrDefault( c => c.ID == e.Message.Sender.ID );
				if( friend != null )
					host.SendMessage( new Message( friend, e.Message.Recipient, e.Message.Text ) );
			};

			host.LogIn += ( sender, e ) => Console.WriteLine( "{0} logged in", e.Contact.Username );
			host.LogOff += ( sender, e ) => Console.WriteLine( "{0} logged off", e.Contact.Username );
			host.FriendAdded += ( sender, e ) => Console.WriteLine( "{0} added {1}", e.Contact.Username, e.Friend.Username );
			host.FriendRemoved += ( sender, e ) => Console.WriteLine( "{0} removed {1}", e.Contact.Username, e.Friend.Username );
			host.MessageSent += ( sender, e ) => Console.WriteLine( "{0} got from {1}: {2}", e.Message.Recipient.Username, e.Message.Sender.Username, e.Message.Text );
			host.DiscussionEnded += ( sender, e ) => Console.WriteLine( "{0} ended the discussion with {1}", e.Contact.Username, e.Friend.Username );

			Console.WriteLine( "Host is running; press Enter to stop." );
			Console.ReadLine();
			host.Dispose();
		}
	}
}
