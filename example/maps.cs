/*
 * Console peer on the maps link: it prints connection changes, acknowledges and images, and sends
 * each typed line until an empty one, "ack text" as an acknowledge and anything else as an image.
 */
#:project ../src/till.shared.memory.csproj
using Till.Browser.Connector;
using till.shared.memory;

var maps = new MapsCommunication();
maps.ConnectionChanged += state => Console.WriteLine( state );
maps.ReceivedAcknowledge += text => Console.WriteLine( "ack " + text );
maps.ImageReceived += image => Console.WriteLine( $"image {image.Width}x{image.Height}: {string.Join( " ", image.Pixels )}" );
maps.Open();
string? line;
while( !string.IsNullOrEmpty( line = Console.ReadLine() ) ) {
	if( line.StartsWith( "ack " ) )
		maps.SendAcknowledge( line.Substring( 4 ) );
	else {
		// "1 65535" becomes a 2x1 image; a word outside 0 to 65535 makes ushort.Parse throw.
		var pixels = line.Split( ' ', StringSplitOptions.RemoveEmptyEntries ).Select( ushort.Parse ).ToArray();
		maps.SendImage( new Image16BitDeviceData( pixels.Length, 1, pixels ) );
	}
}
maps.Dispose();
