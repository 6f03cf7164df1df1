/*
 * Builds the responses for non-API paths by exact, case-insensitive path match. The root gets a
 * generated welcome page listing ServerAddressesForWelcomePage, the admin pages are read as files
 * beside the executing assembly, and any other path gets 404. The admin page is served only when
 * the password cookie passes CheckPassword; otherwise the login page comes back with status 200.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;

namespace BxServiceBroker
{
	// The other part of the handler: answers the paths outside /api/ and /swagger/
	public partial class BasicAuthenticationMessageHandler
	{
		protected HttpResponseMessage CreateNonApiResponse( HttpRequestMessage request )
		{
			string path = request.RequestUri.AbsolutePath.ToLower();
			if ( path == "/" )
			{
				StringBuilder page = new StringBuilder( "<html><head><title>BxServiceBroker</title></head><body><h1>BxServiceBroker</h1><ul>" );
				foreach ( string address in ServerAddressesForWelcomePage )
					page.AppendFormat( "<li><a href=\"{0}\">{0}</a></li>", WebUtility.HtmlEncode( address ) );
				page.Append( "</ul><p><a href=\"/admin/index.html\">Administration</a></p></body></html>" );
				return CreateHtmlResponse( page.ToString() );
			}
			if ( path == "/admin/index.html" )
				return CreateHtmlResponse( ReadPage( LOGINPAGE ) );
			if ( path == "/admin/admin.html" )
				return CreateHtmlResponse( ReadPage( myModuleManager.CheckPassword( GetAdminPasswordCookie( request ) ) ? ADMINPAGE : LOGINPAGE ) );

			return new HttpResponseMessage( HttpStatusCode.NotFound );
		}

		// The base64 of the admin password from the BXADMINPWD cookie; no cookie gives an empty password
		public static string GetAdminPasswordCookie( HttpRequestMessage request )
		{
			IEnumerable<string> cookies;
			if ( request.Headers.TryGetValues( "Cookie", out cookies ) )
			{
				// Each Cookie header value is split on ';' and trimmed, so "a=1; X=2" yields "a=1"
				// and "X=2"; the first pair whose name equals COOKIE_ADMINPASS wins.
				foreach ( string cookie in cookies.SelectMany( x => x.Split( ';' ) ).Select( x => x.Trim() ) )
				{
					if ( cookie.StartsWith( COOKIE_ADMINPASS + "=" ) )
						return Uri.UnescapeDataString( cookie.Substring( COOKIE_ADMINPASS.Length + 1 ) );
				}
			}
			return "";
		}

		private static string ReadPage( string page )
		{
			string dir = Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location );
			// Backslashes in the page path become the platform separator, so the same constant
			// works on Windows and Unix.
			return File.ReadAllText( Path.Combine( dir, page.Replace( '\\', Path.DirectorySeparatorChar ) ) );
		}

		private static HttpResponseMessage CreateHtmlResponse( string html )
		{
			HttpResponseMessage response = new HttpResponseMessage( HttpStatusCode.OK );
			response.Content = new StringContent( html, Encoding.UTF8, "text/html" );
			return response;
		}
	}
}
