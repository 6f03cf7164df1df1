/*
 * Wraps each response from the inner handlers: once the inner call completes, a non-null body is
 * read as text and replaced by the same text with an XML declaration in front, labelled text/xml.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Principal;
using Microsoft.Practices.Unity;
using BxServiceBrokerWebAPIBase;
using NLog;

namespace BxServiceBroker
{
	public class AppendPagerHandler : DelegatingHandler
	{
		protected override Task<HttpResponseMessage> SendAsync( HttpRequestMessage request, CancellationToken cancellationToken )
		{
			return base.SendAsync( request, cancellationToken ).ContinueWith( 
				(task) =>
				{
					HttpResponseMessage response = task.Result;
					if ( response.Content == null )
						return response;
					var responseStr = response.Content.ReadAsStringAsync().Result;
                    string newXMLhead = "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"no\" ?>";
                    string newRes = newXMLhead + responseStr;
					response.Content = new StringContent( newRes );
					// StringContent encodes as UTF-8, which matches the declaration; this header
					// replaces its text/plain type and drops the charset.
					response.Content.Headers.ContentType = new MediaTypeHeaderValue( "text/xml" );
					return response;
				}
			);
		}
	}
}
