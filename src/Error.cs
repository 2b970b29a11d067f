namespace IMMeDotNet
{
	internal enum Error : byte
	{
		OK = 0,
		IncorrectPassword = 1,
		NotInFriendList = 2
	}
}
