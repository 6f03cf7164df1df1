/*
 * Sends another content's body gzip- or deflate-compressed, or unchanged for any other encoding
 * name. The constructor copies the inner headers and labels the encoding, TryComputeLength reports
 * no length, and SerializeToStreamAsync pipes the inner body through the chosen compressor.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace BxServiceBroker
{
	// Writes another content gzip- or deflate-compressed, as the request's Accept-Encoding names it
	public class CompressedContent : HttpContent
	{
		private readonly HttpContent myOriginalContent;
		private readonly string myEncodingType;

		public CompressedContent( HttpContent content, string encodingType )
		{
			myOriginalContent = content;
			// Lower-cased once, so "GZIP" matches the comparisons below.
			myEncodingType = encodingType.ToLowerInvariant();

			foreach ( var header in content.Headers )
			{
				// The inner length is dropped because the compressed size differs from it.
				if ( header.Key != "Content-Length" )
					Headers.TryAddWithoutValidation( header.Key, header.Value );
			}
			if ( myEncodingType == "gzip" || myEncodingType == "deflate" )
				Headers.ContentEncoding.Add( myEncodingType );
		}

		protected override bool TryComputeLength( out long length )
		{
			length = -1;
			return false;
		}

		protected override async Task SerializeToStreamAsync( Stream stream, TransportContext context )
		{
			Stream compressed = null;
			if ( myEncodingType == "gzip" )
				compressed = new GZipStream( stream, CompressionMode.Compress, true );
			else if ( myEncodingType == "deflate" )
				compressed = new DeflateStream( stream, CompressionMode.Compress, true );

			if ( compressed == null )
			{
				// Other encodings pass through unchanged, matching the constructor, which then
				// adds no Content-Encoding.
				await myOriginalContent.CopyToAsync( stream );
				return;
			}
			using ( compressed )
			{
				await myOriginalContent.CopyToAsync( compressed );
			}
		}
	}
}
