// Stand-in for Swashbuckle.Core, which no registry here serves: EnableSwagger and the settings
// it takes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Description;
using System.Xml.Linq;
using Swashbuckle.Swagger;

namespace Swashbuckle.Application
{
    public static class HttpConfigurationExtensions
    {
        // Serves the document at swagger/docs/{apiVersion} on this configuration.
        public static SwaggerEnabledConfiguration EnableSwagger(this HttpConfiguration httpConfig, Action<SwaggerDocsConfig> configure)
        {
            var docsConfig = new SwaggerDocsConfig();
            if (configure != null)
            {
                configure(docsConfig);
            }
            httpConfig.Routes.MapHttpRoute("swagger_docs", "swagger/docs/{apiVersion}", null, null,
                new SwaggerDocsHandler(httpConfig, docsConfig));
            return new SwaggerEnabledConfiguration(httpConfig, docsConfig);
        }
    }

    public class SwaggerEnabledConfiguration
    {
        private readonly HttpConfiguration httpConfig;
        private readonly SwaggerDocsConfig docsConfig;

        internal SwaggerEnabledConfiguration(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig)
        {
            this.httpConfig = httpConfig;
            this.docsConfig = docsConfig;
        }

        // Serves the browser page at swagger/ui/index and its files at swagger/ui/<file>.
        public void EnableSwaggerUi()
        {
            // Only this route is added here, while Swashbuckle also maps a plain swagger route
            // that redirects to swagger/ui/index.
            httpConfig.Routes.MapHttpRoute("swagger_ui", "swagger/ui/{*assetPath}", new { assetPath = "index" }, null,
                new SwaggerUiHandler(docsConfig));
        }
    }

    public class SwaggerDocsConfig
    {
        internal string Version = "v1";
        internal string Title;
        internal Func<IEnumerable<ApiDescription>, ApiDescription> ConflictResolver;
        internal Func<Type, string> SchemaIdSelector;
        internal readonly List<IOperationFilter> OperationFilters = new List<IOperationFilter>();
        internal readonly List<IDocumentFilter> DocumentFilters = new List<IDocumentFilter>();
        internal readonly List<ISchemaFilter> SchemaFilters = new List<ISchemaFilter>();
        // Summaries from the XML documentation files, keyed by the member name "M:Full.Type.Name.Method(Types)"
        // and by its "M:Full.Type.Name.Method" prefix (the first overload).
        internal readonly Dictionary<string, string> XmlSummaries = new Dictionary<string, string>();

        /// <summary>
        /// Returns nothing in this stub, while Swashbuckle returns an InfoBuilder for further
        /// document info.
        /// </summary>
        public void SingleApiVersion(string version, string title)
        {
            Version = version;
            Title = title;
        }

        public void ResolveConflictingActions(Func<IEnumerable<ApiDescription>, ApiDescription> conflictingActionsResolver)
        {
            ConflictResolver = conflictingActionsResolver;
        }

        public void OperationFilter<T>() where T : IOperationFilter, new()
        {
            OperationFilters.Add(new T());
        }

        public void DocumentFilter<T>() where T : IDocumentFilter, new()
        {
            DocumentFilters.Add(new T());
        }

        public void SchemaFilter<T>() where T : ISchemaFilter, new()
        {
            SchemaFilters.Add(new T());
        }

        public void SchemaId(Func<Type, string> schemaIdStrategy)
        {
            SchemaIdSelector = schemaIdStrategy;
        }

        /// <summary>
        /// Only method summaries are kept here, while Swashbuckle's XML comment filters also fill
        /// in remarks and parameter and property descriptions.
        /// </summary>
        public void IncludeXmlComments(string filePath)
        {
            foreach (XElement member in XDocument.Load(filePath).Descendants("member"))
            {
                string name = (string)member.Attribute("name") ?? "";
                XElement summary = member.Element("summary");
                if (!name.StartsWith("M:") || summary == null)
                {
                    continue;
                }
                int paren = name.IndexOf('(');
                string key = paren < 0 ? name : name.Substring(0, paren);
                string text = Regex.Replace(summary.Value, @"\s+", " ").Trim();
                if (text.Length > 0)
                {
                    XmlSummaries[name] = text;
                    if (!XmlSummaries.ContainsKey(key))
                    {
                        XmlSummaries[key] = text;
                    }
                }
            }
        }
    }
}
