/*
 * Self-host configuration that turns on transport security for https base addresses and leaves
 * http bindings as the base class sets them.
 */
using System;
using System.Web.Http.Dependencies;
using System.Web.Http.SelfHost;
using System.Web.Http.SelfHost.Channels;

namespace BxServiceBroker
{
  public class CustomHttpSelfHostConfiguration : HttpSelfHostConfiguration
  {
    public CustomHttpSelfHostConfiguration(string baseAddress)
      : base(baseAddress)
    {
    }

    public CustomHttpSelfHostConfiguration(Uri baseAddress)
      : base(baseAddress)
    {
    }

    /// <summary>
    /// The scheme is lowercased before the comparison, so "HTTPS" also gets transport security. The
    /// base class then builds the binding parameters from the adjusted binding.
    /// </summary>
    protected override System.ServiceModel.Channels.BindingParameterCollection OnConfigureBinding(HttpBinding httpBinding)
    {
      // Use transport security for https addresses
      if (httpBinding.Scheme.ToLower() == "https")
      {
        httpBinding.Security.Mode = System.Web.Http.SelfHost.Channels.HttpBindingSecurityMode.Transport;
      }
      return base.OnConfigureBinding(httpBinding);
    }
  }
}
