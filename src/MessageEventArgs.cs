using System;

namespace IMMeDotNet
{
	/// <summary>
	/// Event data wrapping one message, whether sent or received.
	/// </summary>
	public class MessageEventArgs : EventArgs
	{
		Message message;
		public Message Message
		{
			get { return this.message; }
			private set { this.message = value; }
		}

		public MessageEventArgs( Message message )
		{
			this.Message = message;
		}
	}
}
