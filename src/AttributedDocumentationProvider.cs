/*
 * Supplies Web API description text. Parameters are described by their type name, actions by the
 * text of a WebAPIDescription attribute on the action method, and controllers and responses by an
 * empty string.
 */
using System;
using System.Web.Http.Description;
using System.Web.Http.Controllers;
using BxServiceBrokerWebAPIBase;

namespace BxServiceBroker
{
	public class AttributedDocumentationProvider : IDocumentationProvider
	{
		public string GetDocumentation( System.Web.Http.Controllers.HttpParameterDescriptor parameterDescriptor )
		{
			// For example, System.Int32 gives "Int32", and a generic list gives "List`1", since
			// Name keeps the arity suffix.
			if ( parameterDescriptor.ParameterType.FullName.StartsWith( "System." ) )
				return parameterDescriptor.ParameterType.Name; // We don't need the whole namespace.

			return parameterDescriptor.ParameterType.FullName; // return the whole string for not .Net type parameters.			
		}

		public string GetDocumentation( HttpActionDescriptor actionDescriptor )
		{
			var attrs = ( (ReflectedHttpActionDescriptor)actionDescriptor ).MethodInfo.GetCustomAttributes( typeof( WebAPIDescription ), false );
			// Only the first attribute is used when several are present; with none, the result is
			// an empty string.
			if ( attrs.Length > 0 )
			{
				return ( (WebAPIDescription)attrs[0] ).Text;
			}
			return "";
		}

		public string GetDocumentation( HttpControllerDescriptor controllerDescriptor )
		{
			return "";
		}

		public string GetResponseDocumentation( HttpActionDescriptor actionDescriptor )
		{
			return "";
		}
	}
}
