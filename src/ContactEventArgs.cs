/*
 * Base event data carrying the one contact an event concerns, fixed at construction.
 */
using System;

namespace IMMeDotNet
{
	public class ContactEventArgs : EventArgs
	{
		Contact contact;
		public Contact Contact
		{
			get { return this.contact; }
			private set { this.contact = value; }
		}

		public ContactEventArgs( Contact contact )
		{
			this.Contact = contact;
		}
	}
}
