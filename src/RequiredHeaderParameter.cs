/*
 * Swashbuckle operation filter for Swagger operations whose operationId starts with wms in any
 * case. It adds a required Database header and, unless the action carries AllowAnonymous, a
 * required Token header.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using System.Web.Http.Description;
using System.Diagnostics;

using Swashbuckle.Swagger;
using System.Web.Http.Controllers;

namespace BxServiceBroker
{
    public class RequiredHeaderParameter : IOperationFilter
    {
        public void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription)
        {
            // Debug.WriteLine output appears only in builds with DEBUG defined.
            Debug.WriteLine("Operation: " + operation.operationId);
            if (operation.operationId.ToLower().StartsWith("wms"))
            {
                if (operation.parameters == null)
                {
                    operation.parameters = new List<Parameter>();
                }

                // Only AllowAnonymous on the action itself is checked here; one placed on the
                // controller does not remove Token.
                if (apiDescription.ActionDescriptor.GetCustomAttributes<AllowAnonymousAttribute>().Count == 0)
                    operation.parameters.Add(new Parameter { name = "Token", type="string", @in = "header", required = true });
                operation.parameters.Add(new Parameter { name = "Database", type = "string", @in = "header", required = true });
            }
        }
    }
}
