/*
 * Drives a USB HID wireless adaptor found by vendor and product ID and opened exclusively with
 * overlapped I/O. Each input report carries one byte. ReadCompleted frames those bytes into
 * packets, PacketReceived joins the packets into a message, and ProcessIncomingUsbMessage
 * dispatches on class and ID pair. That dispatch updates the tables of logged-in contacts and
 * cached friend lists, raises events and writes replies. Outgoing messages go the reverse way:
 * they are split into packets, framed with 0xFA 0xFB and a length, and written one byte per output
 * report under a lock. Sent texts wait in an outbox under a random text ID until the adaptor
 * acknowledges them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace IMMeDotNet
{
	internal class Host : IDisposable
	{
		#region Connected Contacts

		/// <summary>
		/// Logged-in contacts keyed by contact ID. An entry is added on a successful log-in and
		/// removed on log-off or on a repeat log-in.
		/// </summary>
		Dictionary<uint, Contact> connectedContacts = new Dictionary<uint, Contact>();
		/// <summary>
		/// For each logged-in contact ID, that contact's friends keyed by friend ID. An entry
		/// exists only after a friend-list request, and incoming texts from senders missing here
		/// are refused.
		/// </summary>
		Dictionary<uint, Dictionary<uint, Contact>> connectedContactContacts = new Dictionary<uint, Dictionary<uint, Contact>>();

		#endregion

		#region Message reading logic

		/// <summary>
		/// Bytes of the packet being assembled, not counting the 0xFA 0xFB prelude or the length
		/// byte. incomingPacketLength holds how many are expected.
		/// </summary>
		List<byte> incomingPacketData = new List<byte>( 64 );
		int incomingPacketLength = 0;
		/// <summary>
		/// Stages of the receive state machine in ReadCompleted: wait for 0xFA, then 0xFB, then a
		/// length byte, then that many packet bytes.
		/// </summary>
		enum PacketReadStage
		{
			Idle = 0,
			Prelude,
			Length,
			Data
		}
		PacketReadStage packetReadStage = PacketReadStage.Idle;

		/// <summary>
		/// Packets received so far for the current multi-part message, in part order. It is cleared
		/// when the message completes or when any packet is rejected.
		/// </summary>
		List<Packet> incomingMessage = new List<Packet>( 4 );
		/// <summary>
		/// Transaction number for messages this host starts. SendMessage increments it and skips
		/// zero.
		/// </summary>
		byte messageCounter = 0;

		/// <summary>
		/// Sent texts keyed by text ID, waiting for the adaptor's acknowledgement. They are guarded
		/// by locking the outbox itself, and the same lock also covers messageToContactMap.
		/// </summary>
		Dictionary<uint, Message> outbox = new Dictionary<uint, Message>();
		/// <summary>
		/// Acknowledged text IDs mapped to their (recipient, sender) pair. Only the latest text ID
		/// per pair is kept, and a discussion-ended request removes it.
		/// </summary>
		Dictionary<uint, KeyValuePair<Contact, Contact>> messageToContactMap = new Dictionary<uint, KeyValuePair<Contact, Contact>>();
		/// <summary>
		/// Seeded with the current time in whole seconds. Uniqueness of the drawn IDs is enforced
		/// by the loop in SendMessage, not by the generator.
		/// </summary>
		Random textIDGenerator = new Random( (int)( DateTime.Now.Ticks / TimeSpan.TicksPerSecond ) );
		/// <summary>
		/// Serialises whole outgoing messages so that packets written from different threads never
		/// interleave on the device.
		/// </summary>
		object writeLock = new object();

		#endregion

		#region Event dispatchers

		/// <summary>
		/// Handlers decide the log-in by setting Success on the event data. Success starts false,
		/// so with no handler attached every attempt is refused.
		/// </summary>
		public event AuthenticatedContactEventHandler AttemptedLogIn;
		protected virtual void OnAttemptedLogIn( AuthenticatedContactEventArgs e )
		{
			if( AttemptedLogIn != null )
				AttemptedLogIn( this, e );
		}

		public event ContactEventHandler LogIn;
		protected virtual void OnLogIn( ContactEventArgs e )
		{
			if( LogIn != null )
				LogIn( this, e );
		}

		public event ContactEventHandler LogOff;
		protected virtual void OnLogOff( ContactEventArgs e )
		{
			if( LogOff != null )
				LogOff( this, e );
		}

		/// <summary>
		/// Handlers fill Friends on the event data. The result is cached as the contact's friend
		/// list and sent to the adaptor with usernames.
		/// </summary>
		public event FriendListEventHandler RequestFriendList;
		protected virtual void OnRequestFriendList( FriendListEventArgs e )
		{
			if( RequestFriendList != null )
				RequestFriendList( this, e );
		}

		/// <summary>
		/// Handlers fill Friends with the contacts to report as online. Only their IDs are sent,
		/// and nothing is cached.
		/// </summary>
		public event FriendListEventHandler RequestOnlineFriendList;
		protected virtual void OnRequestOnlineFriendList( FriendListEventArgs e )
		{
			if( RequestOnlineFriendList != null )
				RequestOnlineFriendList( this, e );
		}



		public event MessageEventHandler MessageReceived;
		protected virtual void OnMessageReceived( MessageEventArgs e )
		{
			if( MessageReceived != null )
				MessageReceived( this, e );
		}

		public event MessageEventHandler MessageSent;
		protected virtual void OnMessageSent( MessageEventArgs e )
		{
			if( MessageSent != null )
				MessageSent( this, e );
		}

		public event FriendEventHandler FriendRemoved;
		protected virtual void OnFriendRemoved( FriendEventArgs e )
		{
			if( FriendRemoved != null )
				FriendRemoved( this, e );
		}

		public event FriendEventHandler FriendAdded;
		protected virtual void OnFriendAdded( FriendEventArgs e )
		{
			if( FriendAdded != null )
				FriendAdded( this, e );
		}

		public event FriendEventHandler DiscussionEnded;
		protected virtual void OnDiscussionEnded( FriendEventArgs e )
		{
			if( DiscussionEnded != null )
				DiscussionEnded( this, e );
		}

		#endregion

		/// <summary>
		/// Sends a framed byte sequence one byte per output report. Each zero-filled report of
		/// OutputReportByteLength bytes holds the byte's position at index NumberOutputDataIndices
		/// and the byte itself in the next slot.
		/// </summary>
		private void Write( byte[] data )
		{
			for( byte i = 0; i < data.Length; i++ )
			{
				byte[] reportData = new byte[ wirelessAdaptorCapabilities.OutputReportByteLength ];
				reportData[ wirelessAdaptorCapabilities.NumberOutputDataIndices ] = i;
				reportData[ wirelessAdaptorCapabilities.NumberOutputDataIndices + 1 ] = data[ i ];
				this.wirelessAdaptorStream.Write( reportData, 0, reportData.Length );
			}
		}

		/// <summary>
		/// Frames a packet as 0xFA, 0xFB, a length byte and the packet bytes, matching what
		/// ReadCompleted expects on input. For a one-byte payload the length is 4, and the length
		/// must fit in a byte.
		/// </summary>
		private void Write( Packet packet )
		{
			byte[] packetData = packet.ToBytes();
			byte[] data = new byte[ packetData.Length + 3 ];
			data[ 0 ] = 250;
			data[ 1 ] = 251;
			data[ 2 ] = (byte)packetData.Length;
			Array.Copy( packetData, 0, data, 3, packetData.Length );
			this.Write( data );
		}

		/// <summary>
		/// The lock spans every packet of the message, so two callers cannot interleave the parts
		/// of different messages.
		/// </summary>
		private void Write( OutgoingUsbMessage message )
		{
			Packet[] packets = message.ToPackets();
			lock( this.writeLock )
			{
				foreach( Packet packet in packets )
					this.Write( packet );
			}
		}

		/// <summary>
		/// Returns a snapshot array of the logged-in contacts; later log-ins and log-offs do not
		/// change an array already returned.
		/// </summary>
		public Contact[] Contacts
		{
			get
			{
				Contact[] result = new Contact[ this.connectedContacts.Values.Count ];
				this.connectedContacts.Values.CopyTo( result, 0 );
				return result;
			}
		}

		/// <summary>
		/// Enumerates the HID device interfaces that are present. It returns the path of the first
		/// one whose lower-cased path contains the vendor and product IDs formatted as four
		/// lower-case hex digits each, or null when none matches.
		/// </summary>
		private static string GetDevicePath()
		{
			string lowerCaseMatch = String.Format( "vid_{0:x4}&pid_{1:x4}", VendorID, ProductID );
			Guid hidClass;

			Win32.HidD_GetHidGuid( out hidClass );

			IntPtr deviceInfoSet = Win32.SetupDiGetClassDevs( ref hidClass, null, IntPtr.Zero, Win32.DIGCF.DIGCF_DEVICEINTERFACE | Win32.DIGCF.DIGCF_PRESENT );
			try
			{
				Win32.SP_DEVICE_INTERFACE_DATA deviceInterfaceData = new Win32.SP_DEVICE_INTERFACE_DATA();
				deviceInterfaceData.cbSize = Marshal.SizeOf( deviceInterfaceData );

				uint i = 0;
				// i++ advances the member index on every call. Enumeration ends when
				// SetupDiEnumDeviceInterfaces returns false after the last interface.
				while( Win32.SetupDiEnumDeviceInterfaces( deviceInfoSet, IntPtr.Zero, ref hidClass, i++, ref deviceInterfaceData ) )
				{
					Win32.SP_DEVINFO_DATA devInfoDataDummy = new Win32.SP_DEVINFO_DATA();
					devInfoDataDummy.cbSize = Marshal.SizeOf( devInfoDataDummy );

					Win32.SP_DEVICE_INTERFACE_DETAIL_DATA deviceInterfaceDetailData = new Win32.SP_DEVICE_INTERFACE_DETAIL_DATA();
					// SetupAPI expects cbSize to be the fixed header size of the detail structure,
					// not its marshalled size. That is 8 in a 64-bit process and 4 plus one
					// character in a 32-bit process.
					deviceInterfaceDetailData.cbSize = ( IntPtr.Size == 8 ) ? 8 : 4 + Marshal.SystemDefaultCharSize;
					uint requiredSize;
					if( Win32.SetupDiGetDeviceInterfaceDetail( deviceInfoSet, ref deviceInterfaceData, ref deviceInterfaceDetailData, (uint)Marshal.SizeOf( deviceInterfaceDetailData ), out requiredSize, ref devInfoDataDummy ) )
					{
						if( deviceInterfaceDetailData.DevicePath.ToLowerInvariant().Contains( lowerCaseMatch ) )
							return deviceInterfaceDetailData.DevicePath;
					}
				}
			}
			finally
			{
				// Frees the device information set on every path, including the early return on a
				// match.
				Win32.SetupDiDestroyDeviceInfoList( deviceInfoSet );
			}
			return null;
		}

		const ushort VendorID = 0x0E4C;
		const ushort ProductID = 0x7272;

		private FileStream wirelessAdaptorStream = null;
		/// <summary>
		/// HID report sizes and data-index counts, read once in the constructor. Both Write and
		/// ReadCompleted locate the payload byte from them.
		/// </summary>
		private Win32.HIDP_CAPS wirelessAdaptorCapabilities;
		private byte[] inputBuffer;

		/// <summary>
		/// Opens the device, reads its report sizes, wraps the handle in an asynchronous FileStream
		/// and starts the first read. The order matters, because BeginRead needs both the stream
		/// and the input report length.
		/// </summary>
		public Host()
		{
			//	Find out the path
			string devicePath = GetDevicePath();

			//	Normally the system has already loaded HidUsb.sys and opened the device for exclusive
			//	access, and we'd have to jump through some hoops to communicate with it.
			//	Now since we've dominated the system uninstalling HidUsb.sys at bootup, we can
			//	forget that detail and just open the file exclusively for ourselves
			Microsoft.Win32.SafeHandles.SafeFileHandle wirelessAdaptor = Win32.CreateFile(
				devicePath,
				Win32.GENERIC_ACCESS.GENERIC_READ | Win32.GENERIC_ACCESS.GENERIC_WRITE,
				FileShare.None,
				IntPtr.Zero,
				FileMode.Open,
				(FileAttributes)FileOptions.Asynchronous,
				IntPtr.Zero );

			// CreateFile reports failure through an invalid handle rather than by throwing.
			if( wirelessAdaptor.IsInvalid )
				throw new FileNotFoundException( "Could not open wireless adaptor." );

			try
			{
				//	We need to know what the input and output lengths of the device's HID
				//	reports are, so by way of this rube goldberg device we shall retrieve them.
				IntPtr preparsedDataPointer = IntPtr.Zero;
				if( Win32.HidD_GetPreparsedData( wirelessAdaptor, ref preparsedDataPointer ) )
				{
					try
					{
						wirelessAdaptorCapabilities = new Win32.HIDP_CAPS();
						// HidP_GetCaps returns a status code, and zero is treated as failure.
						if( Win32.HidP_GetCaps( preparsedDataPointer, ref wirelessAdaptorCapabilities ) != 0 )
						{
							//	This is the FileStream that we shall be reading from for the rest
							//	of that device's life.
							wirelessAdaptorStream = new FileStream( wirelessAdaptor, FileAccess.ReadWrite, wirelessAdaptorCapabilities.InputReportByteLength, true );
						}
						else
						{
							throw new Exception( "Could not get wireless adaptor capabilties." );
						}
					}
					finally
					{
						// Preparsed data is freed whether or not reading the capabilities
						// succeeded.
						Win32.HidD_FreePreparsedData( ref preparsedDataPointer );
					}
				}
				else
				{
					throw new Exception( "Could not get wireless adaptor capabilties." );
				}
			}
			catch
			{
				// On any failure in the block, the raw handle is closed here and the original
				// exception is rethrown.
				Win32.CloseHandle( wirelessAdaptor );
				throw;
			}

			//	Process asynchronous reads from the device.
			this.BeginRead();
		}


		#region Implementation of the Disposable Pattern.

		/// <summary>
		/// Nulling the field after closing the stream makes any pending read completion find no
		/// device in ReadCompleted and stop instead of scheduling another read.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if( this.wirelessAdaptorStream != null )
			{
				this.wirelessAdaptorStream.Close();
				this.wirelessAdaptorStream.Dispose();
				this.wirelessAdaptorStream = null;
			}
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		~Host()
		{
			Dispose( false );
		}

		#endregion

		/// <summary>
		/// Allocates a fresh buffer for each read and passes it as the async state, so the callback
		/// reads exactly the buffer this request filled.
		/// </summary>
		private void BeginRead()
		{
			this.inputBuffer = new byte[ wirelessAdaptorCapabilities.InputReportByteLength ];
			this.wirelessAdaptorStream.BeginRead( this.inputBuffer, 0, this.wirelessAdaptorCapabilities.InputReportByteLength, this.ReadCompleted, this.inputBuffer );
		}

		/// <summary>
		/// Runs on the completion thread for each input report and advances the framing state
		/// machine by that report's one stream byte. Unless the device was closed or the read was
		/// cancelled or failed, it schedules the next read. For example, the stream FA FB 04 01 01
		/// 10 16 yields a four-byte packet: part 1 of 1 with payload 10 and a valid checksum. Event
		/// handlers reached from here run on this thread.
		/// </summary>
		private void ReadCompleted( IAsyncResult iResult )
		{
			byte[] buffer = (byte[])iResult.AsyncState;
			FileStream dev = this.wirelessAdaptorStream;
			if( dev == null )
				//	Device is closed.
				return;
			try
			{
				dev.EndRead( iResult );

				// Each input report carries one byte of the stream, at index
				// NumberInputDataIndices.
				byte b = buffer[ wirelessAdaptorCapabilities.NumberInputDataIndices ];

				switch( this.packetReadStage )
				{
					case PacketReadStage.Idle:
						if( b == 0xfa )
							this.packetReadStage = PacketReadStage.Prelude;
						break;
					// Any byte other than 0xFB, including another 0xFA, returns to Idle, so the
					// prelude must start over.
					case PacketReadStage.Prelude:
						if( b == 0xfb )
						{
							this.packetReadStage = PacketReadStage.Length;
							this.incomingPacketData.Clear();
							break;
						}
						else
						{
							this.packetReadStage = PacketReadStage.Idle;
							break;
						}
					case PacketReadStage.Length:
						//	A packet holds at least its part number, part count and checksum.
						if( b < 3 )
						{
							this.packetReadStage = PacketReadStage.Idle;
							break;
						}
						// The length counts the packet bytes that follow: part number, part count,
						// payload and checksum, so anything under 3 is rejected above.
						this.incomingPacketLength = b;
						this.packetReadStage = PacketReadStage.Data;
						break;
					case PacketReadStage.Data:
						this.incomingPacketData.Add( b );
						if( this.incomingPacketData.Count == this.incomingPacketLength )
						{
							//	End of stage.
							this.packetReadStage = PacketReadStage.Idle;

							// The stage is reset to Idle before parsing, so a rejected packet
							// still leaves the machine ready for the next prelude.
							Packet packet = Packet.FromBytes( this.incomingPacketData.ToArray() );
							if( !packet.IsValid )
							{
								throw new InvalidDataException( "Incoming packet has an invalid checksum." );
							}
							this.PacketReceived( packet );
						}
						break;
				}

				// Exceptions other than the three caught below, including ones thrown by event
				// handlers, leave this call before this line, and no further read is scheduled.
				this.BeginRead();
			}
			catch( OperationCanceledException )
			{}
			catch( IOException )
			{}
			catch( InvalidDataException )
			{
				//	Drop the damaged packet and the message that it was part of, and read on.
				this.incomingMessage.Clear();
				this.BeginRead();
			}
		}

		/// <summary>
		/// Accepts packets only in order, starting at part 1, and all with the same part count. A
		/// violation throws InvalidDataException, which ReadCompleted handles by dropping the whole
		/// partial message. When part N of N arrives, the payloads are joined in order and parsed
		/// as one message. For example, parts 1, 2 and 3 of 3 with 10, 10 and 4 payload bytes yield
		/// a 24-byte message.
		/// </summary>
		private void PacketReceived( Packet packet )
		{
			if( packet.PartNumber != this.incomingMessage.Count + 1 )
				throw new InvalidDataException( "Incoming packet has the wrong part number." );
			if( this.incomingMessage.Exists( p => p.PartCount != packet.PartCount ) )
				throw new InvalidDataException( "Incoming packet has the wrong part count." );

			this.incomingMessage.Add( packet );
			if( this.incomingMessage.Count == packet.PartCount )
			{
				List<byte> buffer = new List<byte>( 64 );
				foreach( Packet p in this.incomingMessage )
				{
					buffer.AddRange( p.Data );
				}
				this.incomingMessage.Clear();

				IncomingUsbMessage message = new IncomingUsbMessage( buffer.ToArray() );
				this.ProcessIncomingUsbMessage( message );
			}
		}

		/// <summary>
		/// Dispatches on MessageClass, then on the ID1/ID2 pair. Unrecognised combinations are
		/// printed to the console and get no reply. Most replies begin with the request's
		/// transaction byte, then 1, then the contact ID. The byte after the transaction byte in
		/// each request is read and discarded.
		/// </summary>
		private void ProcessIncomingUsbMessage( IncomingUsbMessage message )
		{
			switch( message.MessageClass )
			{
				case 0x80:
					{
					// Replies with a zero byte, a zero word and this machine's host name.
					OutgoingUsbMessage response = new OutgoingUsbMessage( 0, 1, 0x80 );
					response.Write( (byte)0 );
					response.Write( (uint)0 );
					response.Write( Dns.GetHostName() );
					this.Write( response );
					break;
					}
				case 0x00:		//	Friends
					// Adds or removes a friend for a logged-in contact; a request for an unknown
					// contact gets no reply.
					if( message.ID1 == 1 && message.ID2 == 0 )
					{
						byte transID = message.ReadByte();
						message.ReadByte();
						uint contactID = message.ReadUInt32();
						bool add = ( message.ReadByte() != 0 );
						IMMeString friendName = message.ReadString();

						Contact contact;
						if( this.connectedContacts.TryGetValue( contactID, out contact ) )
						{
							if( add )
							{
								// The new friend's ID comes from the Contact constructor and is
								// sent back to the adaptor. The friend joins the cached list only
								// if a friend list was requested earlier.
								Contact friend = new Contact( friendName );
								Dictionary<uint, Contact> friends = null;
								if( this.connectedContactContacts.TryGetValue( contactID, out friends ) )
								{
									friends[ friend.ID ] = friend;
								}

								OutgoingUsbMessage response = message.CreateResponse();
								response.Write( transID );
								response.Write( (byte)1 );
								response.Write( contactID );
								response.Write( Error.OK );
								response.Write( friend.ID );
								this.Write( response );

								this.OnFriendAdded( new FriendEventArgs( contact, friend ) );
							}
							else
							{
								// Finds the friend by username, and with several matches the last
								// one wins. With no match, friendID stays 0 and is still sent
								// back, but no FriendRemoved event is raised.
								Contact friend = null;
								uint friendID = 0;
								Dictionary<uint, Contact> friends = null;
								if( this.connectedContactContacts.TryGetValue( contactID, out friends ) )
								{
									foreach( KeyValuePair<uint, Contact> kvp in friends )
										if( kvp.Value.Username == friendName )
										{
											friend = kvp.Value;
											friendID = kvp.Key;
										}
									if( friends.ContainsKey( friendID ) )
										friends.Remove( friendID );
								}

								OutgoingUsbMessage response = message.CreateResponse();
								response.Write( transID );
								response.Write( (byte)1 );
								response.Write( contactID );
								response.Write( Error.OK );
								response.Write( friendID );
								this.Write( response );

								if( friend != null )
									this.OnFriendRemoved( new FriendEventArgs( contact, friend ) );
							}
						}
					}
					else
						Console.WriteLine( message );
					break;
				case 0x01:		//	Authentication
					if( message.ID1 == 1 && message.ID2 == 0 )
					{
						byte transID = message.ReadByte();
						message.ReadByte();
						uint contactID = message.ReadUInt32();
						IMMeString username = message.ReadString();
						IMMeString password = message.ReadString();

						// Handlers see a fresh contact and may accept it through Success. The
						// reply carries the contact's ID on success and 0 otherwise, and it ends
						// with the contact ID taken from the request.
						Contact contact = new Contact( username );
						AuthenticatedContactEventArgs args = new AuthenticatedContactEventArgs( contact, password, false );
						this.OnAttemptedLogIn( args );

						OutgoingUsbMessage response = new OutgoingUsbMessage( 0, 1, 0x01 );
						response.Write( transID );
						response.Write( (byte)( args.Success ? 1 : 0 ) );
						response.Write( args.Success ? args.Contact.ID : (uint)0 );
						response.Write( args.Success ? Error.OK : Error.IncorrectPassword );
						response.Write( contactID );
						this.Write( response );

						if( args.Success )
						{
							// A repeat log-in under the same ID replaces the old entry and drops
							// its cached friend list, so the Add below cannot meet a duplicate
							// key.
							if( this.connectedContacts.ContainsKey( contact.ID ) )
							{
								this.connectedContacts.Remove( contact.ID );
							}
							if( this.connectedContactContacts.ContainsKey( contact.ID ) )
							{
								this.connectedContactContacts.Remove( contact.ID );
							}
							this.connectedContacts.Add( contact.ID, contact );
							this.OnLogIn( new ContactEventArgs( contact ) );
						}
					}
					else if( message.ID1 == 1 && message.ID2 == 8 )
					{
						byte transID = message.ReadByte();
						message.ReadByte();
						uint contactID = message.ReadUInt32();

						Contact contact = null;
						if( this.connectedContacts.TryGetValue( contactID, out contact ) )
						{
							// Handlers fill args.Friends and the cache is rebuilt from it. Friend
							// IDs must therefore be distinct, or Add throws. The count is written
							// as one byte, so at most 255 friends fit.
							FriendListEventArgs args = new FriendListEventArgs( contact );
							this.OnRequestFriendList( args );

							Dictionary<uint, Contact> friends;
							if( !this.connectedContactContacts.TryGetValue( contactID, out friends ) )
							{
								this.connectedContactContacts.Add( contactID, friends = new Dictionary<uint, Contact>() );
							}
							friends.Clear();
							foreach( Contact f in args.Friends )
								friends.Add( f.ID, f );

							// The reply lists an ID and a username for each friend, in the
							// handler's order.
							OutgoingUsbMessage response = new OutgoingUsbMessage( 0, 9, 1 );
							response.Write( transID );
							response.Write( (byte)1 );
							response.Write( contactID );
							response.Write( (byte)0 );
							response.Write( (byte)( args.Friends.Length ) );
							foreach( Contact friend in args.Friends )
							{
								response.Write( friend.ID );
								response.Write( friend.Username );
							}
							this.Write( response );
						}
					}
					else if( message.ID1 == 1 && message.ID2 == 4 )
					{
						byte transID = message.ReadByte();
						message.ReadByte();
						uint contactID = message.ReadUInt32();

						Contact contact;
						if( this.connectedContacts.TryGetValue( contactID, out contact ) )
						{
							// Online friends supplied by the handlers are sent as IDs only and are
							// not cached.
							FriendListEventArgs args = new FriendListEventArgs( contact );
							this.OnRequestOnlineFriendList( args );
							OutgoingUsbMessage response = new OutgoingUsbMessage( 0, 5, 1 );
							response.Write( transID );
							response.Write( (byte)1 );
							response.Write( contactID );
							response.Write( (byte)0 );
							response.Write( (byte)( args.Friends.Length ) );
							foreach( Contact friend in args.Friends )
							{
								response.Write( friend.ID );
							}
							this.Write( response );
						}
					}
					else if( message.ID1 == 1 && message.ID2 == 2 )
					{
						byte transID = message.ReadByte();
						message.ReadByte();
						uint contactID = message.ReadUInt32();

						Contact contact;
						if( this.connectedContacts.TryGetValue( contactID, out contact ) )
						{
							// Replies before removing anything, then drops the contact and its
							// cached friends and raises LogOff. An unknown contact gets no reply.
							OutgoingUsbMessage response = new OutgoingUsbMessage( 0, 3, 1 );
							response.Write( transID );
							response.Write( (byte)1 );
							response.Write( contactID );
							response.Write( (byte)0 );
							this.Write( response );

							this.connectedContacts.Remove( contactID );
							if( this.connectedContactContacts.ContainsKey( contactID ) )
								this.connectedContactContacts.Remove( contactID );
							this.OnLogOff( new ContactEventArgs( contact ) );
						}
					}
					else
						Console.WriteLine( message );
					break;
				case 0x02:		//	Messaging
					if( message.ID1 == 1 && message.ID2 == 4 )
					{
						byte transID = message.ReadByte();
						message.ReadByte();
						uint recipientID = message.ReadUInt32();
						uint textID = message.ReadUInt32();
						uint senderID = message.ReadUInt32();
						IMMeString text = message.ReadString();

						Contact recipient = null;
						if( this.connectedContacts.TryGetValue( recipientID, out recipient ) )
						{
							// The sender must be in the recipient's cached friend list. Otherwise
							// the reply reports NotInFriendList and no MessageReceived event is
							// raised, though the reply is still sent.
							Contact sender = null;
							{
								Dictionary<uint, Contact> contacts = null;
								if( this.connectedContactContacts.TryGetValue( recipientID, out contacts ) )
								{
									if( !contacts.TryGetValue( senderID, out sender ) )
									{
										sender = null;
									}
								}
							}

							OutgoingUsbMessage response = message.CreateResponse();
							response.Write( transID );
							response.Write( (byte)1 );
							response.Write( recipientID );
							response.Write( textID );
							response.Write( sender == null ? Error.NotInFriendList : Error.OK );
							this.Write( response );

							MessageEventArgs args = new MessageEventArgs( new Message( recipient, sender, text ) );

							if( recipient != null && sender != null )
							{
								//	Log the message into our received messages.
								this.OnMessageReceived( args );							
							}
						}
					}
					else if( message.ID1 == 0 && message.ID2 == 7 )
					{
						// Acknowledgement of a text sent by SendMessage. Text IDs not found in the
						// outbox are ignored.
						byte transID = message.ReadByte();
						message.ReadByte();
						uint recipientID = message.ReadUInt32();
						uint textID = message.ReadUInt32();
						uint senderID = message.ReadUInt32();
						Error error = (Error)message.ReadByte();

						Message msg = null;
						lock( this.outbox )
						{
							if( this.outbox.TryGetValue( textID, out msg ) )
							{
								//	Remove the outbox version of this message and generate a full
								//	version
								List<uint> extraneousKeys = new List<uint>();
								// Drops earlier text IDs for the same recipient and sender so that
								// the map holds one ID per pair, then records this one.
								foreach( KeyValuePair<uint, KeyValuePair<Contact, Contact>> kvp in this.messageToContactMap )
								{
									if( kvp.Value.Key.ID == recipientID && kvp.Value.Value.ID == senderID )
									{
										extraneousKeys.Add( kvp.Key );
									}
								}
								foreach( uint u in extraneousKeys )
								{
									this.messageToContactMap.Remove( u );
								}
								this.messageToContactMap.Add( textID, new KeyValuePair<Contact, Contact>( msg.Recipient, msg.Sender ) );

								// The text ID leaves the outbox only after entering
								// messageToContactMap, so SendMessage's uniqueness check still
								// avoids reusing it.
								this.outbox.Remove( textID );

								this.OnMessageSent( new MessageEventArgs( msg ) );
							}
						}
					}
					else if( message.ID1 == 1 && message.ID2 == 8 )
					{
						byte transID = message.ReadByte();
						message.ReadByte();
						uint contactID = message.ReadUInt32();
						uint textID = message.ReadUInt32();
						// A discussion ends only for a text ID recorded by an acknowledgement.
						// That ID is removed, and the event reports the acknowledged message's
						// sender as the friend.
						uint friendID = message.ReadByte();

						Contact contact;
						KeyValuePair<Contact, Contact> discussion;
						// Locked because messageToContactMap is shared with the acknowledgement
						// path and with SendMessage.
						lock( this.outbox )
						{
							if( this.connectedContacts.TryGetValue( contactID, out contact ) && this.messageToContactMap.TryGetValue( textID, out discussion ) )
							{
								this.messageToContactMap.Remove( textID );

								OutgoingUsbMessage response = message.CreateResponse();
								response.Write( transID );
								response.Write( (byte)1 );
								response.Write( contactID );
								response.Write( textID );
								response.Write( Error.OK );
								this.Write( response );

								this.OnDiscussionEnded( new FriendEventArgs( contact, discussion.Value ) );
							}
						}
					}
					else
						Console.WriteLine( message );
					break;
				default:
					Console.WriteLine( message );
					break;
			}
		}

		/// <summary>
		/// Succeeds only when the contact is logged in, its friend list has been cached and that
		/// list holds friendID. Otherwise friend is null.
		/// </summary>
		private bool TryGetContactAndFriend( uint contactID, uint friendID, out Contact contact, out Contact friend )
		{
			if( this.connectedContacts.TryGetValue( contactID, out contact ) )
			{
				Dictionary<uint, Contact> friends;
				if( this.connectedContactContacts.TryGetValue( contactID, out friends ) )
				{
					return friends.TryGetValue( friendID, out friend );
				}
			}
			friend = null;
			return false;
		}

		/// <summary>
		/// Registers a random text ID in the outbox, then sends the text under the next transaction
		/// number. The message stays in the outbox until the adaptor's acknowledgement moves it to
		/// messageToContactMap and raises MessageSent.
		/// </summary>
		public void SendMessage( Message message )
		{
			uint textID;
			lock( this.outbox )
			{
				//	textID must be a unique value. Whatever unique value we generate, until we know
				//	the remote receiver has received the actual IDs (which registers the ID with
				//	both parties), we must keep the message in the outbox just in case.
				//	No point in going to extra effort though.
				do
				{
					// Random.Next never returns a negative value, so the cast keeps the ID at or
					// below int.MaxValue.
					textID = (uint)this.textIDGenerator.Next();
				} while( this.outbox.ContainsKey( textID ) || this.messageToContactMap.ContainsKey( textID ) );
				this.outbox.Add( textID, message );
			}

			OutgoingUsbMessage request = new OutgoingUsbMessage( 0, 6, 2 );
			// Transaction numbers skip zero: after 255 the counter wraps to 0 and is incremented
			// again to 1.
			do
			{
				++this.messageCounter;
			}
			while( this.messageCounter == 0 );
			request.Write( this.messageCounter );
			request.Write( (byte)1 );
			// Field order matches the acknowledgement read back later: recipient ID, text ID, then
			// sender ID.
			request.Write( message.Recipient.ID );
			request.Write( textID );
			request.Write( message.Sender.ID );
			request.Write( message.Text );
			this.Write( request );
		}
	}
}
