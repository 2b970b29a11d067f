namespace IMMeDotNet
{
	public class Message
	{
		Contact recipient;
		public Contact Recipient
		{
			get { return this.recipient; }
			private set { this.recipient = value; }
		}

		Contact sender;
		public Contact Sender
		{
			get { return this.sender; }
			private set { this.sender = value; }
		}

		IMMeString text;
		public IMMeString Text
		{
			get { return this.text; }
			private set { this.text = value; }
		}

		public Message( Contact recipient, Contact sender, IMMeString text )
		{
			this.Recipient = recipient;
			this.Sender = sender;
			this.Text = text;
		}
	}
}
