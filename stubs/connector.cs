// Stand-in for the outside connector library, which no registry serves. Connectors of one name are
// peers: the first to open listens on a Unix socket of that name in the temp folder, the next joins.
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Till.Browser.Connector {

	public class DeviceData {}
	public class SharedMemoryConnectionDescriptor {}
	public class ConnectionSession {}

	public class Image16BitDeviceData( int width, int height, ushort[] pixels ):DeviceData {
		public int Width { get; } = width;
		public int Height { get; } = height;
		public ushort[] Pixels { get; } = pixels;
	}

	public class SharedMemoryConnector:IDisposable {
		public event Action ConnectionOpenedEvent, ConnectionClosedEvent;
		public event Action<String> ErrorOccurredEvent;
		public event Action<ConnectionSession, DeviceData> ReceivedDataEvent;
		public event Action<ConnectionSession, String> ReceivedAcknowledgeEvent;

		private readonly string path_;
		private Socket link_;
		private bool disposed_;

		public SharedMemoryConnector( string name, SharedMemoryConnectionDescriptor descriptor ) {
			path_ = Path.Combine( Path.GetTempPath(), name + ".sock" );
		}

		public bool openConnection() {
			if( disposed_ )
				return false;
			var s = new Socket( AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified );
			try {
				s.Connect( new UnixDomainSocketEndPoint( path_ ) );
			} catch( SocketException ) {
				// nobody listens: replace a stale socket file and wait for the peer
				File.Delete( path_ );
				s.Bind( new UnixDomainSocketEndPoint( path_ ) );
				s.Listen();
			}
			link_ = s;
			new Thread( () => run( s ) ) { IsBackground = true }.Start();
			return true;
		}

		private void run( Socket s ) {
			try {
				if( !s.Connected ) {
					var listener = s;
					s = listener.Accept();
					listener.Dispose();
					if( Interlocked.CompareExchange( ref link_, s, listener ) != listener ) {
						s.Dispose();
						return;
					}
				}
				var reader = new BinaryReader( new BufferedStream( new NetworkStream( s ) ) );
				var session = new ConnectionSession();
				ConnectionOpenedEvent?.Invoke();
				while( true ) {
					switch( reader.ReadByte() ) {
						case 0:
							ReceivedDataEvent?.Invoke( session, new DeviceData() );
							break;
						case 1:
							int width = reader.ReadInt32(), height = reader.ReadInt32();
							var pixels = new ushort[width * height];
							for( int i = 0; i < pixels.Length; i++ )
								pixels[i] = reader.ReadUInt16();
							ReceivedDataEvent?.Invoke( session, new Image16BitDeviceData( width, height, pixels ) );
							break;
						default:
							ReceivedAcknowledgeEvent?.Invoke( session, reader.ReadString() );
							break;
					}
				}
			} catch( Exception e ) when( Interlocked.CompareExchange( ref link_, null, s ) == s ) {
				s.Dispose();
				if( e is IOException )
					ConnectionClosedEvent?.Invoke();
				else
					ErrorOccurredEvent?.Invoke( e.Message );
			} catch( Exception ) {
				// closed by closeConnection
			}
		}

		public void sendData( DeviceData data ) {
			var image = data as Image16BitDeviceData;
			send( w => {
				w.Write( (byte)( image == null ? 0 : 1 ) );
				if( image == null )
					return;
				w.Write( image.Width );
				w.Write( image.Height );
				foreach( var p in image.Pixels )
					w.Write( p );
			} );
		}

		public void sendAcknowledge( string text ) {
			send( w => { w.Write( (byte)2 ); w.Write( text ); } );
		}

		private void send( Action<BinaryWriter> write ) {
			try {
				lock( this )
					using( var writer = new BinaryWriter( new BufferedStream( new NetworkStream( link_ ?? throw new IOException( "no link" ) ) ) ) )
						write( writer );
			} catch( Exception e ) {
				ErrorOccurredEvent?.Invoke( e.Message );
			}
		}

		public bool closeConnection() {
			Interlocked.Exchange( ref link_, null )?.Dispose();
			return true;
		}

		public void Dispose() {
			disposed_ = true;
			closeConnection();
		}
	}
}
