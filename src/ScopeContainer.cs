/*
 * Adapts a Unity container to Web API dependency resolution. The root resolver wraps the main
 * container, and each scope wraps a child container that is disposed with the scope.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Microsoft.Practices.Unity;

namespace BxServiceBroker
{
  using System.Net.Http;
  using System.Web.Http.Dependencies;


  public class ScopeContainer: IDependencyScope
  {
    protected IUnityContainer container;

    public ScopeContainer(IUnityContainer container)
    {
      if (container == null)
      {
        throw new ArgumentNullException("container");
      }
      this.container = container;
    }

    /// <summary>
    /// Returns null for an unregistered type, which Web API treats as not handled before falling
    /// back to its default creation.
    /// </summary>
    public object GetService(Type serviceType)
    {
      if (container.IsRegistered(serviceType))
      {
        return container.Resolve(serviceType);
      }
      else
      {
        return null;
      }
    }

    /// <summary>
    /// An unregistered type gives an empty list rather than null.
    /// </summary>
    public IEnumerable<object> GetServices(Type serviceType)
    {
      if (container.IsRegistered(serviceType))
      {
        return container.ResolveAll(serviceType);
      }
      else
      {
        return new List<object>();
      }
    }

    /// <summary>
    /// Disposes the wrapped container. Disposing a scope therefore releases its child container,
    /// and disposing the resolver disposes the root container.
    /// </summary>
    public void Dispose()
    {
      container.Dispose();
    }
  }

  public class IoCContainer : ScopeContainer, IDependencyResolver
  {
    public IoCContainer(IUnityContainer container)
      : base(container)
    {
    }

    public IDependencyScope BeginScope()
    {
      var child = container.CreateChildContainer();

      return new ScopeContainer(child);
    }
  }
}
