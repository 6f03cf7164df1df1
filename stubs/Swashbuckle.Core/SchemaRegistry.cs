// Stand-in for Swashbuckle.Core, which no registry here serves: schemas for .NET types, with one
// definition per complex type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using Newtonsoft.Json.Linq;

namespace Swashbuckle.Swagger
{
    public class SchemaRegistry
    {
        private readonly Func<Type, string> schemaId;
        private readonly IEnumerable<ISchemaFilter> schemaFilters;
        private readonly Dictionary<Type, string> ids = new Dictionary<Type, string>();

        internal SchemaRegistry(Func<Type, string> schemaId, IEnumerable<ISchemaFilter> schemaFilters)
        {
            this.schemaId = schemaId ?? (t => t.FriendlyId());
            this.schemaFilters = schemaFilters;
            Definitions = new Dictionary<string, Schema>();
        }

        public IDictionary<string, Schema> Definitions { get; private set; }

        // "string", "integer", "number" or "boolean" for a simple type, else null.
        internal static string SimpleType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(bool))
            {
                return "boolean";
            }
            // An enum becomes a plain integer here, with no list of its values and no format,
            // while Swashbuckle writes format int32 and an enum list.
            if (type.IsEnum || type == typeof(int) || type == typeof(long) || type == typeof(short)
                || type == typeof(byte) || type == typeof(sbyte) || type == typeof(uint)
                || type == typeof(ulong) || type == typeof(ushort))
            {
                return "integer";
            }
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                return "number";
            }
            if (type == typeof(string) || type == typeof(char) || type == typeof(Guid) || type == typeof(DateTime)
                || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Uri)
                || type == typeof(byte[]))
            {
                return "string";
            }
            return null;
        }

        // The schema of a parameter or result; null for void and for raw HTTP results.
        internal Schema GetOrRegister(Type type)
        {
            if (type == null || type == typeof(void) || typeof(HttpResponseMessage).IsAssignableFrom(type)
                || typeof(IHttpActionResult).IsAssignableFrom(type))
            {
                return null;
            }
            string simple = SimpleType(type);
            if (simple != null)
            {
                return new Schema { type = simple };
            }
            if (type == typeof(object) || typeof(JToken).IsAssignableFrom(type) || typeof(IDictionary).IsAssignableFrom(type)
                || type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>)))
            {
                return new Schema { type = "object" };
            }
            if (typeof(IEnumerable).IsAssignableFrom(type))
            {
                Type item = type.IsArray ? type.GetElementType() : type.GetInterfaces().Concat(new[] { type })
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                    .Select(i => i.GetGenericArguments()[0]).FirstOrDefault();
                return new Schema { type = "array", items = GetOrRegister(item ?? typeof(object)) };
            }
            return new Schema { @ref = "#/definitions/" + Register(type) };
        }

        private string Register(Type type)
        {
            string id;
            if (ids.TryGetValue(type, out id))
            {
                return id;
            }
            id = schemaId(type);
            Type other = ids.Where(kv => kv.Value == id).Select(kv => kv.Key).FirstOrDefault();
            if (other != null)
            {
                throw new InvalidOperationException("Conflicting schema id '" + id + "' for " + type.FullName
                    + " and " + other.FullName + "; give SchemaId a function that tells them apart.");
            }
            // The id is taken before the properties are read, so self-references end here.
            ids[type] = id;
            Schema schema = new Schema { type = "object", properties = new Dictionary<string, Schema>() };
            // Properties go in under their .NET names and no JSON.NET contract resolver is
            // consulted, so a JsonProperty name or camel-case setting has no effect here as it
            // does in Swashbuckle.
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                schema.properties[property.Name] = GetOrRegister(property.PropertyType) ?? new Schema { type = "object" };
            }
            foreach (ISchemaFilter filter in schemaFilters)
            {
                filter.Apply(schema, this, type);
            }
            Definitions[id] = schema;
            return id;
        }
    }
}
