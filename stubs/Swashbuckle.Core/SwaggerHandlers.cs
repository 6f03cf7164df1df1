// Stand-in for Swashbuckle.Core, which no registry here serves: the route handlers that answer
// the document and the browser UI (the npm package swagger-ui-dist, copied to swagger-ui/).
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;

namespace Swashbuckle.Application
{
    internal class SwaggerDocsHandler : HttpMessageHandler
    {
        private readonly HttpConfiguration httpConfig;
        private readonly SwaggerDocsConfig docsConfig;

        internal SwaggerDocsHandler(HttpConfiguration httpConfig, SwaggerDocsConfig docsConfig)
        {
            this.httpConfig = httpConfig;
            this.docsConfig = docsConfig;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            object version;
            request.GetRouteData().Values.TryGetValue("apiVersion", out version);
            if (!string.Equals(version as string, docsConfig.Version, StringComparison.Ordinal))
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound) { RequestMessage = request });
            }
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            string json = JsonConvert.SerializeObject(
                SwaggerGenerator.Generate(docsConfig, httpConfig.Services.GetApiExplorer()), Formatting.Indented, settings);
            return Task.FromResult(new HttpResponseMessage
            {
                RequestMessage = request,
                Content = new StringContent(json, Encoding.UTF8, "application/json"),
            });
        }
    }

    internal class SwaggerUiHandler : HttpMessageHandler
    {
        private const string IndexPage = @"<!DOCTYPE html>
<html lang=""en"">
<head>
    <meta charset=""utf-8"" />
    <title>{title}</title>
    <link rel=""stylesheet"" href=""{root}/swagger/ui/swagger-ui.css"" />
</head>
<body>
    <div id=""swagger-ui""></div>
    <script src=""{root}/swagger/ui/swagger-ui-bundle.js""></script>
    <script src=""{root}/swagger/ui/swagger-ui-standalone-preset.js""></script>
    <script>
        window.onload = function () {
            window.ui = SwaggerUIBundle({
                url: {url},
                dom_id: ""#swagger-ui"",
                presets: [SwaggerUIBundle.presets.apis, SwaggerUIStandalonePreset],
                layout: ""StandaloneLayout""
            });
        };
    </script>
</body>
</html>
";

        private readonly SwaggerDocsConfig docsConfig;
        /// <summary>
        /// Assets are read from a swagger-ui folder beside the assembly, while Swashbuckle serves
        /// its UI files from resources embedded in its own assembly.
        /// </summary>
        private readonly string assetFolder = Path.Combine(
            Path.GetDirectoryName(typeof(SwaggerUiHandler).Assembly.Location), "swagger-ui");

        internal SwaggerUiHandler(SwaggerDocsConfig docsConfig)
        {
            this.docsConfig = docsConfig;
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = new HttpResponseMessage { RequestMessage = request };
            string asset = request.GetRouteData().Values["assetPath"] as string ?? "index";
            if (asset == "index")
            {
                var context = request.GetRequestContext();
                string root = ((context == null ? null : context.VirtualPathRoot) ?? "").TrimEnd('/');
                string page = IndexPage
                    .Replace("{title}", WebUtility.HtmlEncode(docsConfig.Title ?? "Swagger UI"))
                    .Replace("{root}", root)
                    .Replace("{url}", JsonConvert.ToString(root + "/swagger/docs/" + Uri.EscapeDataString(docsConfig.Version)));
                response.Content = new StringContent(page, Encoding.UTF8, "text/html");
                return Task.FromResult(response);
            }
            // Only plain file names inside the folder; anything with a directory part is absent.
            string file = Path.Combine(assetFolder, Path.GetFileName(asset));
            if (Path.GetFileName(asset) != asset || !File.Exists(file))
            {
                response.StatusCode = HttpStatusCode.NotFound;
                return Task.FromResult(response);
            }
            response.Content = new ByteArrayContent(File.ReadAllBytes(file));
            response.Content.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeOf(file));
            return Task.FromResult(response);
        }

        private static string ContentTypeOf(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".css": return "text/css";
                case ".js": return "application/javascript";
                case ".html": return "text/html";
                case ".json":
                case ".map": return "application/json";
                case ".png": return "image/png";
                default: return "application/octet-stream";
            }
        }
    }
}
