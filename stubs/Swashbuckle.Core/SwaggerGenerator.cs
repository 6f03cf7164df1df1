// Stand-in for Swashbuckle.Core, which no registry here serves: builds the Swagger 2.0 document
// from Web API's own ApiExplorer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Http.Controllers;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    internal static class SwaggerGenerator
    {
        internal static SwaggerDocument Generate(SwaggerDocsConfig config, IApiExplorer apiExplorer)
        {
            var registry = new SchemaRegistry(config.SchemaIdSelector, config.SchemaFilters);
            var paths = new SortedDictionary<string, PathItem>(StringComparer.Ordinal);
            var groups = apiExplorer.ApiDescriptions
                .GroupBy(d => new { Path = PathOf(d), Method = d.HttpMethod.Method.ToLowerInvariant() });
            foreach (var group in groups)
            {
                // With several actions on one path and method and no resolver, the first is taken
                // here, while Swashbuckle throws a NotSupportedException.
                ApiDescription description = group.Count() > 1 && config.ConflictResolver != null
                    ? config.ConflictResolver(group) : group.First();
                PathItem item;
                if (!paths.TryGetValue(group.Key.Path, out item))
                {
                    item = new PathItem();
                }
                if (SetOperation(item, group.Key.Method, CreateOperation(config, registry, description, group.Key.Path)))
                {
                    paths[group.Key.Path] = item;
                }
            }

            // Host, basePath and schemes are never set here, while Swashbuckle fills them from the
            // request's root URL.
            var document = new SwaggerDocument
            {
                info = new Info { version = config.Version, title = config.Title },
                paths = new Dictionary<string, PathItem>(paths),
            };
            foreach (IDocumentFilter filter in config.DocumentFilters)
            {
                filter.Apply(document, registry, apiExplorer);
            }
            document.definitions = registry.Definitions;
            return document;
        }

        // "/" + the relative path without its query string, with {name:constraint}, {name?} and
        // {*name} written as {name}.
        private static string PathOf(ApiDescription description)
        {
            string path = description.RelativePath ?? "";
            int query = path.IndexOf('?');
            if (query >= 0)
            {
                path = path.Substring(0, query);
            }
            return "/" + Regex.Replace(path, @"\{\*?([^}:?=]+)[^}]*\}", "{$1}");
        }

        private static bool SetOperation(PathItem item, string method, Operation operation)
        {
            switch (method)
            {
                case "get": item.get = operation; return true;
                case "put": item.put = operation; return true;
                case "post": item.post = operation; return true;
                case "delete": item.delete = operation; return true;
                case "options": item.options = operation; return true;
                case "head": item.head = operation; return true;
                case "patch": item.patch = operation; return true;
                default: return false;
            }
        }

        private static Operation CreateOperation(SwaggerDocsConfig config, SchemaRegistry registry, ApiDescription description, string path)
        {
            HttpActionDescriptor action = description.ActionDescriptor;
            // No tags, consumes or produces are written here, while Swashbuckle tags each
            // operation with its controller name.
            var operation = new Operation
            {
                operationId = action.ControllerDescriptor.ControllerName + "_" + action.ActionName,
                summary = string.IsNullOrWhiteSpace(description.Documentation) ? XmlSummary(config, action) : description.Documentation,
                responses = new Dictionary<string, Response>(),
            };
            foreach (ApiParameterDescription parameterDescription in description.ParameterDescriptions)
            {
                Parameter parameter = CreateParameter(registry, parameterDescription, path);
                if (parameter != null)
                {
                    if (operation.parameters == null)
                    {
                        operation.parameters = new List<Parameter>();
                    }
                    operation.parameters.Add(parameter);
                }
            }
            ResponseDescription response = description.ResponseDescription;
            // Every operation gets a 200 response here, void actions included, while Swashbuckle
            // gives those a 204 No Content response.
            operation.responses["200"] = new Response
            {
                description = "OK",
                schema = registry.GetOrRegister(response.ResponseType ?? response.DeclaredType),
            };
            foreach (IOperationFilter filter in config.OperationFilters)
            {
                filter.Apply(operation, registry, description);
            }
            return operation;
        }

        private static Parameter CreateParameter(SchemaRegistry registry, ApiParameterDescription description, string path)
        {
            HttpParameterDescriptor descriptor = description.ParameterDescriptor;
            Type type = descriptor == null ? typeof(string) : descriptor.ParameterType;
            if (type == typeof(CancellationToken) || typeof(HttpRequestMessage).IsAssignableFrom(type))
            {
                return null;
            }
            bool optional = descriptor != null && descriptor.IsOptional;
            string simpleType = SchemaRegistry.SimpleType(type);
            var parameter = new Parameter { name = description.Name };
            if (path.IndexOf("{" + description.Name + "}", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                parameter.@in = "path";
                parameter.required = true;
                parameter.type = simpleType ?? "string";
            }
            else if (description.Source == ApiParameterSource.FromBody
                || (description.Source != ApiParameterSource.FromUri && simpleType == null))
            {
                parameter.@in = "body";
                parameter.required = !optional;
                parameter.schema = registry.GetOrRegister(type) ?? new Schema { type = "object" };
            }
            else
            {
                parameter.@in = "query";
                parameter.required = !optional;
                parameter.type = simpleType ?? "string";
            }
            return parameter;
        }

        // The <summary> of the action's method: by its full member name, else by the
        // "M:Full.Type.Name.Method" prefix.
        private static string XmlSummary(SwaggerDocsConfig config, HttpActionDescriptor action)
        {
            var reflected = action as ReflectedHttpActionDescriptor;
            string prefix = reflected != null
                ? "M:" + XmlTypeName(reflected.MethodInfo.DeclaringType) + "." + reflected.MethodInfo.Name
                : "M:" + XmlTypeName(action.ControllerDescriptor.ControllerType) + "." + action.ActionName;
            string full = prefix;
            if (reflected != null && reflected.MethodInfo.GetParameters().Length > 0)
            {
                full += "(" + string.Join(",", reflected.MethodInfo.GetParameters().Select(p => XmlTypeName(p.ParameterType))) + ")";
            }
            string summary;
            return config.XmlSummaries.TryGetValue(full, out summary) || config.XmlSummaries.TryGetValue(prefix, out summary)
                ? summary : null;
        }

        // A type as XML documentation writes it, for example System.Collections.Generic.List{System.Int32}.
        private static string XmlTypeName(Type type)
        {
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                string name = type.GetGenericTypeDefinition().FullName;
                int tick = name.IndexOf('`');
                return (tick < 0 ? name : name.Substring(0, tick)).Replace('+', '.')
                    + "{" + string.Join(",", type.GetGenericArguments().Select(XmlTypeName)) + "}";
            }
            return (type.FullName ?? type.Name).Replace('+', '.').Replace('&', '@');
        }
    }
}
