namespace IMMeDotNet
{
	public delegate void ContactEventHandler( object sender, ContactEventArgs e );

	public delegate void AuthenticatedContactEventHandler( object sender, AuthenticatedContactEventArgs e );

	public delegate void FriendEventHandler( object sender, FriendEventArgs e );

	public delegate void FriendListEventHandler( object sender, FriendListEventArgs e );

	public delegate void MessageEventHandler( object sender, MessageEventArgs e );
}
