/*
 * Wraps a shared-memory connector on the "maps" channel and turns its open, close and error
 * callbacks into a ConnectionState that raises ConnectionChanged on each change. It also forwards
 * received 16-bit images and acknowledgement text to subscribers. The constructor creates the
 * connector and hooks its events, and Open starts the connection. When the link closes it is
 * reopened if AutoReconnect is set, which is the default. Dispose closes and releases the
 * connector and clears all subscribers.
 */
using System;
using Till.Browser.Connector;

namespace till.shared.memory {

	public enum ConnectionState {
		Disconnected, Connected, Error
	}

	public class MapsCommunication:IDisposable {

		private SharedMemoryConnector handle_;
		
		private bool disposed_;
		private ConnectionState connectionState_;

		public event Action<ConnectionState> ConnectionChanged;
		public event Action<string> ReceivedAcknowledge;
		public event Action<Image16BitDeviceData> ImageReceived;
		
		public MapsCommunication() {
			handle_ = new SharedMemoryConnector( "maps", new SharedMemoryConnectionDescriptor() );
			handle_.ConnectionClosedEvent += connectionClosedHandler;
			handle_.ConnectionOpenedEvent += connectionOpenedHandler;
			handle_.ErrorOccurredEvent += errorOccurredHandler;
			handle_.ReceivedDataEvent += receivedDataHandler;
			handle_.ReceivedAcknowledgeEvent += receivedAcknowledgeHandler;
		}
		
		~MapsCommunication() {
			Dispose( false );
		}

		public ConnectionState ConnectionState {
			get { return connectionState_; }

			// Every assignment raises ConnectionChanged, even when the new value equals the old
			// one.
			private set {
				connectionState_ = value;
				onConnectionChanged( value );
			}
		}
		
		private bool autoReconnect_ = true;
		
		public bool AutoReconnect {
			get { return autoReconnect_; }

			set { autoReconnect_ = value; }
		}

		public bool Open() {
			return handle_.openConnection();
		}

		public bool Close() {
			if( disposed_ )
				return true;
			return closeConnection();
		}

		public void SendImage( Image16BitDeviceData image ) {
			handle_.sendData( image );
		}

		public void SendAcknowledge( string descr ) {
			handle_.sendAcknowledge( descr );
		}

		#region IDisposable impl

		public void Dispose() {
			Dispose( true );
			GC.SuppressFinalize( this );
		}
		
		/// <summary>
		/// Only the disposing path tears down the connector, and it does so once. The finalizer
		/// path only clears the event subscribers.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if( disposing ) {
				if( disposed_ )
					return;
				destroyConnection();
				disposed_ = true;
			}
			ConnectionChanged = null;
			ReceivedAcknowledge = null;
			ImageReceived = null;
		}

		/// <summary>
		/// The null check makes repeated calls harmless. Unhooking before Dispose stops later
		/// connector callbacks from reaching this object.
		/// </summary>
		private void destroyConnection() {
			if( handle_ == null )
				return;
			closeConnection();
			handle_.ConnectionClosedEvent -= connectionClosedHandler;
			handle_.ConnectionOpenedEvent -= connectionOpenedHandler;
			handle_.ErrorOccurredEvent -= errorOccurredHandler;
			handle_.ReceivedDataEvent -= receivedDataHandler;
			handle_.ReceivedAcknowledgeEvent -= receivedAcknowledgeHandler;
			handle_.Dispose();
			handle_ = null;
		}

		/// <summary>
		/// With no connector, this reports success, so Close after teardown returns true.
		/// </summary>
		private bool closeConnection() {
			if( handle_ == null )
				return true;
			return handle_.closeConnection();
		}

		#endregion

		#region private members
		/// <summary>
		/// Returning early when nobody is subscribed avoids invoking a null delegate.
		/// </summary>
		private void onConnectionChanged( ConnectionState cs ) {
			if( ConnectionChanged == null )
				return;
			ConnectionChanged( cs );
		}

		private void onReceivedAcknowledge( string s ) {
			if( ReceivedAcknowledge == null )
				return;
			ReceivedAcknowledge( s );
		}

		private void connectionOpenedHandler() {
			ConnectionState = ConnectionState.Connected;
		}

		/// <summary>
		/// Either reopens immediately or closes for good.
		/// </summary>
		private void connectionClosedHandler() {
			ConnectionState = ConnectionState.Disconnected;
			if( autoReconnect_)
				Open();
			else
				Close();
		}

		/// <summary>
		/// The error message is discarded; only the state changes.
		/// </summary>
		private void errorOccurredHandler( String errorMessage ) {
			ConnectionState = ConnectionState.Error;
		}

		private void receivedDataHandler( ConnectionSession session, DeviceData data ) {
			if( ImageReceived == null )
				return;
			// Data of any other type is silently dropped.
			var img = data as Image16BitDeviceData;
			if( img == null )
				return;
			ImageReceived( img );
		}

		private void receivedAcknowledgeHandler( ConnectionSession session, String text ) {
			onReceivedAcknowledge( text );
		}
		#endregion
	}
}
