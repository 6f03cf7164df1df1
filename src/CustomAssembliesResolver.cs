/*
 * Gives Web API the default assembly list plus the assemblies passed in, so controllers in those
 * assemblies can be found.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Web.Http.Dispatcher;

namespace BxServiceBroker
{
  class CustomAssembliesResolver: DefaultAssembliesResolver
  {
    List<Assembly> myAssemblies;
    public CustomAssembliesResolver(List<Assembly> assemblies)
    {
      // Assemblies already in the default list are skipped. The list is built once and returned by
      // every GetAssemblies call.
      myAssemblies = new List<Assembly>(base.GetAssemblies());
      foreach (var assembly in assemblies)
      {
        if (!myAssemblies.Contains(assembly))
        {
          myAssemblies.Add(assembly);
        }
      }
    }
    public override ICollection<Assembly> GetAssemblies()
    {
      return myAssemblies;
    }
  }
}
