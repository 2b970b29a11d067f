using System.Net;
using Xunit;

namespace IMMeDotNet.Tests
{
	public class JobTests
	{
		const string Alice = "663665735";
		const string Carol = "1782484163";

		static Session LoggedIn( params string[] users )
		{
			Session session = new Session();
			foreach( string user in users )
			{
				session.Type( "login " + user + " secret" );
				Assert.StartsWith( "login " + user + " ok ", Session.Next( session.AdaptorLines ) );
				Session.Expect( session.ProgramLines, user + " logged in" );
			}
			return session;
		}

		[Fact]
		public void HelloAnswersWithTheHostName()
		{
			using( Session session = new Session() )
			{
				session.Type( "hello" );
				Session.Expect( session.AdaptorLines, "host " + Dns.GetHostName() );
			}
		}

		[Fact]
		public void DamagedPacketsAreDroppedAndReadingGoesOn()
		{
			using( Session session = new Session() )
			{
				//	A hello packet with a bad checksum.
				session.Type( "raw fa fb 06 01 01 01 00 80 00" );
				session.Type( "hello" );
				Session.Expect( session.AdaptorLines, "host " + Dns.GetHostName() );
				//	Part 1 of 2 whose part 2 is lost: the next packet is dropped with it.
				session.Type( "raw fa fb 06 01 02 01 00 80 8a" );
				session.Type( "hello" );
				session.Type( "hello" );
				Session.Expect( session.AdaptorLines, "host " + Dns.GetHostName() );
			}
		}

		[Fact]
		public void LogInGivesTheCrc32OfTheName()
		{
			using( Session session = new Session() )
			{
				session.Type( "login alice secret" );
				Session.Expect( session.AdaptorLines, "login alice ok " + Alice );
				Session.Expect( session.ProgramLines, "alice logged in" );
			}
		}

		[Fact]
		public void FriendListsHoldTheOtherUsers()
		{
			using( Session session = LoggedIn( "alice", "bob" ) )
			{
				session.Type( "friends alice" );
				Session.Expect( session.AdaptorLines, "friends alice: bob" );
				session.Type( "online alice" );
				Session.Expect( session.AdaptorLines, "online alice: bob" );
			}
		}

		[Fact]
		public void FriendsAreAddedAndRemoved()
		{
			using( Session session = LoggedIn( "alice" ) )
			{
				session.Type( "friends alice" );
				Session.Expect( session.AdaptorLines, "friends alice: " );
				session.Type( "add alice carol" );
				Session.Expect( session.AdaptorLines, "add alice carol: " + Carol );
				Session.Expect( session.ProgramLines, "alice added carol" );
				session.Type( "add alice carol" );
				Session.Expect( session.AdaptorLines, "add alice carol: " + Carol );
				Session.Expect( session.ProgramLines, "alice added carol" );
				session.Type( "remove alice carol" );
				Session.Expect( session.AdaptorLines, "remove alice carol: " + Carol );
				Session.Expect( session.ProgramLines, "alice removed carol" );
				session.Type( "remove alice carol" );
				Session.Expect( session.AdaptorLines, "remove alice carol: 0" );
			}
		}

		[Fact]
		public void MessagesGoOnToTheFriend()
		{
			string text = "Hello bob, this text is well over forty characters long.";
			using( Session session = LoggedIn( "alice", "bob" ) )
			{
				session.Type( "friends alice" );
				Session.Expect( session.AdaptorLines, "friends alice: bob" );
				session.Type( "say alice bob " + text );
				Session.Expect( session.AdaptorLines, "say alice bob: ok" );
				Session.Expect( session.AdaptorLines, "message bob from alice: " + text );
				Session.Expect( session.ProgramLines, "alice wrote to bob: " + text );
				Session.Expect( session.ProgramLines, "bob got from alice: " + text );

				session.Type( "say alice dave hi" );
				Session.Expect( session.AdaptorLines, "say alice dave: not in friend list" );
				session.Type( "hello" );
				Session.Expect( session.AdaptorLines, "host " + Dns.GetHostName() );
				Assert.Empty( session.ProgramLines );
			}
		}

		[Fact]
		public void DiscussionsEnd()
		{
			using( Session session = LoggedIn( "alice", "bob" ) )
			{
				session.Type( "friends alice" );
				session.Type( "say alice bob hi" );
				Session.Expect( session.AdaptorLines, "friends alice: bob" );
				Session.Expect( session.AdaptorLines, "say alice bob: ok" );
				Session.Expect( session.AdaptorLines, "message bob from alice: hi" );
				session.Type( "end bob alice" );
				Session.Expect( session.AdaptorLines, "end bob alice: ok" );
				Session.Expect( session.ProgramLines, "alice wrote to bob: hi" );
				Session.Expect( session.ProgramLines, "bob got from alice: hi" );
				Session.Expect( session.ProgramLines, "bob ended the discussion with alice" );
			}
		}

		[Fact]
		public void LogOffEndsTheAnswers()
		{
			using( Session session = LoggedIn( "alice" ) )
			{
				session.Type( "logoff alice" );
				Session.Expect( session.AdaptorLines, "logoff alice: ok" );
				Session.Expect( session.ProgramLines, "alice logged off" );
				session.Type( "friends alice" );
				session.Type( "hello" );
				Session.Expect( session.AdaptorLines, "host " + Dns.GetHostName() );
			}
		}

		[Fact]
		public void WithoutTheAdaptorTheProgramStops()
		{
			using( Session session = new Session( false ) )
			{
				Assert.NotEqual( 0, session.ProgramExitCode() );
				Assert.Contains( session.ProgramLines, line => line.Contains( "Could not open wireless adaptor." ) );
			}
		}
	}
}
