/*
 * xUnit tests that open MapsCommunication peers on the name "maps" and follow their
 * ConnectionChanged states through blocking queues. They cover exchanging images and acknowledges,
 * receiving an image that follows plain data, reopening a dropped link only with AutoReconnect, an
 * Error state when sending with no peer, and silence after Dispose.
 */
using System.Collections.Concurrent;
using Till.Browser.Connector;
using till.shared.memory;
using Xunit;
using static till.shared.memory.ConnectionState;

// The tests all meet on the link "maps", so they share one class and run one after another.
public class MapsCommunicationTests {

	/// <summary>
	/// The handler is attached before Open, so no state raised by opening is missed.
	/// </summary>
	static MapsCommunication open( out BlockingCollection<ConnectionState> states, bool autoReconnect = false ) {
		states = new();
		var maps = new MapsCommunication { AutoReconnect = autoReconnect };
		maps.ConnectionChanged += states.Add;
		maps.Open();
		return maps;
	}

	static T next<T>( BlockingCollection<T> queue ) {
		Assert.True( queue.TryTake( out var item, 5000 ) );
		return item;
	}

	[Fact]
	public void PeersExchangeImagesAndAcknowledges() {
		using var a = open( out var aStates );
		using var b = open( out var bStates );
		Assert.Equal( Connected, next( aStates ) );
		Assert.Equal( Connected, next( bStates ) );
		var got = new BlockingCollection<object>();
		b.ImageReceived += got.Add;
		a.ReceivedAcknowledge += got.Add;
		a.SendImage( new Image16BitDeviceData( 2, 1, [1, 65535] ) );
		var image = (Image16BitDeviceData)next( got );
		Assert.Equal( (2, 1), (image.Width, image.Height) );
		Assert.Equal( [1, 65535], image.Pixels );
		b.SendAcknowledge( "done" );
		Assert.Equal( "done", next( got ) );
	}

	[Fact]
	public void OnlyImagesArePassedOn() {
		using var maps = open( out _ );
		var images = new BlockingCollection<Image16BitDeviceData>();
		maps.ImageReceived += images.Add;
		// A raw connector on the same name joins as the peer and goes round MapsCommunication, so
		// it can send a plain DeviceData.
		using var bare = new SharedMemoryConnector( "maps", new() );
		bare.openConnection();
		bare.sendData( new DeviceData() );
		bare.sendData( new Image16BitDeviceData( 1, 1, [7] ) );
		Assert.Equal( 7, next( images ).Pixels[0] );
	}

	[Fact]
	public void DroppedLinkReopensOnlyWithAutoReconnect() {
		using var a = open( out var states, true );
		// b joins a and is then disposed, which drops a's link; with AutoReconnect on, a opens
		// again and c joins, so a reports Connected, Disconnected, Connected.
		using( var b = open( out var bStates ) )
			Assert.Equal( Connected, next( bStates ) );
		using var c = open( out var cStates );
		Assert.Equal( Connected, next( cStates ) );
		Assert.Equal( [Connected, Disconnected, Connected], new[] { next( states ), next( states ), next( states ) } );
		a.AutoReconnect = false;
		c.Dispose();
		Assert.Equal( Disconnected, next( states ) );
		// With AutoReconnect off, a has not reopened, so d has no peer and reports nothing within
		// 500 ms.
		using var d = open( out var dStates );
		Assert.False( dStates.TryTake( out _, 500 ) );
	}

	[Fact]
	public void SendingWithoutPeerIsAnError() {
		using var maps = open( out var states );
		maps.SendAcknowledge( "nobody" );
		Assert.Equal( Error, next( states ) );
	}

	[Fact]
	public void NothingFiresAfterDispose() {
		var a = open( out var states );
		using var b = open( out var bStates );
		Assert.Equal( Connected, next( states ) );
		Assert.Equal( Connected, next( bStates ) );
		a.Dispose();
		// A second Dispose and a Close after Dispose must raise nothing on a, and Close still
		// returns true.
		a.Dispose();
		Assert.True( a.Close() );
		Assert.Equal( Disconnected, next( bStates ) );
		Assert.Empty( states );
	}
}
