/*
 * Authenticates Web API traffic in the message pipeline and post-processes its responses. Requests
 * outside /api/ and /swagger/ are answered directly by CreateNonApiResponse. The rest get empty
 * request properties, which are then filled from a Basic Authorization header or from Database and
 * Token headers before the request goes on. When the inner handlers reply, failures are logged and
 * returned as they are, and successful bodies are wrapped for compression if the client sent
 * Accept-Encoding.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using Microsoft.Practices.Unity;
using BxServiceBrokerWebAPIBase;
using NLog;
using System.Collections.Generic;
using System.Linq;

namespace BxServiceBroker
{
	public partial class BasicAuthenticationMessageHandler : DelegatingHandler
	{
		protected RequestLogger myRequestLogger;

		protected IModuleManager myModuleManager;


		private const string WWWAuthenticateHeader = "WWW-Authenticate";

		public const string COOKIE_ADMINPASS = "BXADMINPWD";

		private static Logger _logger = LogManager.GetCurrentClassLogger();

		public static string LOGINPAGE = @"admin\index.html";
		public static string ADMINPAGE = @"admin\admin.html";

		public static List<string> ServerAddressesForWelcomePage = new List<string>();

		public BasicAuthenticationMessageHandler( IUnityContainer container )
		{
			myRequestLogger = container.Resolve<RequestLogger>();
			myModuleManager = container.Resolve<IModuleManager>();
		}

		protected override Task<HttpResponseMessage> SendAsync( HttpRequestMessage request, CancellationToken cancellationToken )
		{
			if ( request.RequestUri.AbsolutePath.StartsWith( "/api/" ) || request.RequestUri.AbsolutePath.StartsWith( "/swagger/" ) )
			{
			}
			else
			{
				// The response is built on a pool task and never reaches the inner handlers, so
				// none of the properties below are set for such requests.
				return Task<HttpResponseMessage>
				  .Factory
				  .StartNew( () => CreateNonApiResponse( request ) );
			}

			// Buffered, so that the body is still there for the communication data log after the action's binding read it
			if ( request.Content != null && BrokerConfiguration.Me.LogCommunicationDataDetails )
				request.Content.LoadIntoBufferAsync().Wait();
			// Seeded so that downstream code always finds these keys; Add throws on a key that
			// already exists, so this handler must see each request only once.
			request.Properties.Add( "BX_DATABASE", "" );
			request.Properties.Add( "BX_USER", "" );
			request.Properties.Add( "BX_ACCESSTOKEN", "" );
			request.Properties.Add( "WMS_DATABASE", "" );


			if ( request.Headers.Authorization != null )
			{
				Credentials credentials = ExtractCredentials( request.Headers.Authorization );
				if ( credentials != null && ValidateUser( credentials ) )
				{
					var identity = new GenericIdentity( credentials.Username, "Basic" );
					IPrincipal principal = new GenericPrincipal( identity, new string[] { } );
					//BX_DATABASE a WMS database és/vagy BX_ACCESSTOKEN az RF azonosító jelenik meg a basic authentikáció mezőjében
					//formátum: (BX_ACCESSTOKEN@)BX_DATABASE\BX_USER
					string db = "";
					string accessToken = "";
					string user = credentials.Username;
					// For example, "tok@db1\alice" yields token "tok", database "db1" and user
					// "alice"; "db1\alice" leaves the token empty; a name without a backslash
					// keeps the whole name as the user and an empty database.
					if ( credentials.Username.Contains( '\\' ) )
					{
						string[] ACT_DB_USER = credentials.Username.Split( '\\' );
						if ( ACT_DB_USER[0].Contains( '@' ) )
						{
							string[] ACT_DB = ACT_DB_USER[0].Split( '@' );
							accessToken = ACT_DB[0];
							db = ACT_DB[1];
						}
						else
						{
							db = ACT_DB_USER[0];
						}
						user = ACT_DB_USER[1];
					}
					request.Properties[ "BX_DATABASE" ] = db;
					request.Properties[ "BX_USER" ] = user;
					request.Properties[ "BX_ACCESSTOKEN" ] = accessToken;
					// The identity has a non-empty name, so the principal counts as authenticated;
					// if the header cannot be decoded, no principal is set here.
					System.Threading.Thread.CurrentPrincipal = principal;
				}
			}
			else if ( request.Headers.Contains( "Database" ) )
			{
				// Only the first Database value is used, and it fills both database properties;
				// WMS_ACCESSTOKEN is not seeded above, so it exists only when a Token header is
				// sent.
				request.Properties[ "WMS_DATABASE" ] = request.Headers.GetValues( "Database" ).FirstOrDefault();
				request.Properties[ "BX_DATABASE" ] = request.Properties[ "WMS_DATABASE" ];
				IEnumerable<string> rftokens;
				if ( request.Headers.TryGetValues( "Token", out rftokens ) )
				{
					request.Properties[ "WMS_ACCESSTOKEN" ] = rftokens.First();
					request.Properties[ "BX_ACCESSTOKEN" ] = rftokens.First();
				}
			}
			else
			{
				// No credentials: an unauthenticated principal (an empty name is not authenticated)
				System.Threading.Thread.CurrentPrincipal = new GenericPrincipal( new GenericIdentity( "" ), new string[] { } );
			}

			return base.SendAsync( request, cancellationToken )
			 .ContinueWith(
				  responseToCompleteTask =>
				  {
					  // Result rethrows a fault from the inner pipeline wrapped in an
					  // AggregateException.
					  HttpResponseMessage responseCompleted = responseToCompleteTask.Result;
					  if ( !responseCompleted.IsSuccessStatusCode )
					  {
						  myRequestLogger.LogError( request, responseCompleted );
						  return responseCompleted;
					  }

					  if ( responseCompleted.RequestMessage != null &&
						responseCompleted.RequestMessage.Headers.AcceptEncoding != null
						&& responseCompleted.RequestMessage.Headers.AcceptEncoding.Count > 0 )
					  {
						  // The first listed encoding is used as given, ignoring quality values;
						  // for "gzip, deflate" that is "gzip". Error responses returned above are
						  // never compressed.
						  string enc = responseCompleted.RequestMessage.Headers.AcceptEncoding.First().Value;
						  if ( responseCompleted.Content != null && enc != null )
							  responseCompleted.Content = new CompressedContent( responseCompleted.Content, enc );
					  }
					  return responseCompleted;
				  }
			   );
		}

		private bool ValidateUser(Credentials credentials)
		{
			return true;
		}

		/// <summary>
		/// Only the exact, case-sensitive scheme "Basic" is accepted. For example, the parameter
		/// "YWxcN1T6w3LerkR7" decodes as ISO-8859-1 to "alice:secret", giving user "alice" and
		/// password "secret". A missing parameter, invalid Base64 or text without a colon throws
		/// inside the try and ends as null.
		/// </summary>
		private Credentials ExtractCredentials(AuthenticationHeaderValue authHeader)
		{
			try
			{
				if ( authHeader == null )
				{
					_logger.Debug( "BasicAuthenticationMessageHandler.ExtractCredentials: auth header is null, returning null" );
					return null;
				}

				if ( authHeader.Scheme != "Basic" )
				{
					_logger.Debug( string.Format( "BasicAuthenticationMessageHandler.ExtractCredentials: unsupported scheme ({0}), returning null", authHeader.Scheme ) );
					return null;
				}

				string authHeaderVal = authHeader.Parameter.Trim();
				Encoding encoding = Encoding.GetEncoding( "iso-8859-1" );
				string usernamePasswordFromBase64 = encoding.GetString( Convert.FromBase64String( authHeaderVal ) );

				string[] credArr = usernamePasswordFromBase64.Split( ":".ToCharArray() );

				return new Credentials() { Username = credArr[0], Password = credArr[1] };
			}
			catch ( Exception ex )
			{
				_logger.Error<Exception>( "BasicAuthenticationMessageHandler.ExtractCredentials: Cannot extract credentials.", ex );
				return null;
			}
		}

		private class Credentials
		{
			public string Username { get; set; }
			public string Password { get; set; }
		}
	}


}
