/*
 * Trims the Swagger document to paths starting with "/api/wms". It also drops schema definitions
 * that the schema filter marked with the "Remove" description, which are those for types whose
 * full name starts with the prefix checked below.
 */
using System.Linq;
using System.Web.Http.Description;
using Swashbuckle.Swagger;

namespace BxServiceBroker
{
  class HideDocumentsFilter : IDocumentFilter, ISchemaFilter
  {
    private const string Remove = "Remove";

    public void Apply(SwaggerDocument swaggerDoc, SchemaRegistry schemaRegistry, IApiExplorer apiExplorer)
    {
      swaggerDoc.paths = swaggerDoc.paths.
        Where(x => x.Key.StartsWith("/api/wms")).
        ToDictionary(x => x.Key, x => x.Value);

      // ToList takes a snapshot of the matches so entries can be removed from Definitions inside
      // the loop.
      foreach (var kv in schemaRegistry.Definitions.Where(kv => kv.Value.description == Remove).ToList())
        schemaRegistry.Definitions.Remove(kv);
    }

    public void Apply(Schema schema, SchemaRegistry schemaRegistry, System.Type type)
    {
      if (type.FullName.StartsWith("Aldero"))
        schema.description = Remove;
    }
  }
}
