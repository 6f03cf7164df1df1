using System;
using System.IO;

using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Web;

using Newtonsoft.Json;

namespace BxServiceBroker
{
  // Writes string results as text/html
  public class HTMLFormatter : BufferedMediaTypeFormatter
  {
    public HTMLFormatter()
    {
      SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/html"));
    }

    /// <summary>
    /// Checks if object can be written by this formatter - in our case only strings
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public override bool CanWriteType(Type type)
    {
      if (type == typeof(string))
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    public override bool CanReadType(Type type)
    {
      return false;
    }

    public override void WriteToStream(Type type, object value, Stream stream, HttpContent content)
    {
      using (var writer = new StreamWriter(stream))
      {
        writer.Write((string)value);
      }
      stream.Close();
    }
  }
}
