// Stand-in for Swashbuckle.Core, which no registry here serves: the Swagger 2.0 document model
// and the filter interfaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Description;
using Newtonsoft.Json;

namespace Swashbuckle.Swagger
{
    public interface IOperationFilter
    {
        void Apply(Operation operation, SchemaRegistry schemaRegistry, ApiDescription apiDescription);
    }

    public interface IDocumentFilter
    {
        void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer);
    }

    public interface ISchemaFilter
    {
        void Apply(Schema schema, SchemaRegistry schemaRegistry, Type type);
    }

    public class SwaggerDocument
    {
        public string swagger = "2.0";
        public Info info;
        public IDictionary<string, PathItem> paths;
        public IDictionary<string, Schema> definitions;
    }

    public class Info
    {
        public string version;
        public string title;
    }

    public class PathItem
    {
        public Operation get;
        public Operation put;
        public Operation post;
        public Operation delete;
        public Operation options;
        public Operation head;
        public Operation patch;
    }

    public class Operation
    {
        public string operationId;
        public string summary;
        public IList<Parameter> parameters;
        public IDictionary<string, Response> responses;
    }

    public class Response
    {
        public string description;
        public Schema schema;
    }

    /// <summary>
    /// This stub has no description, format or default members, unlike Swashbuckle's Parameter.
    /// </summary>
    public class Parameter
    {
        public string name;
        public string @in;
        public bool required;
        public string type;
        public Schema schema;
    }

    /// <summary>
    /// This stub has no format, enum, required or additionalProperties members, which Swashbuckle's
    /// Schema carries.
    /// </summary>
    public class Schema
    {
        [JsonProperty("$ref")]
        public string @ref;
        public string description;
        public string type;
        public IDictionary<string, Schema> properties;
        public Schema items;
    }

    public static class TypeExtensions
    {
        // The type's name; a generic one as Name[Arg,...], for example List[Item].
        public static string FriendlyId(this Type type)
        {
            if (!type.IsGenericType)
            {
                return type.Name;
            }
            int tick = type.Name.IndexOf('`');
            string name = tick < 0 ? type.Name : type.Name.Substring(0, tick);
            return name + "[" + string.Join(",", type.GetGenericArguments().Select(a => a.FriendlyId())) + "]";
        }
    }
}
