// Stand-in for the sign-in service: it trusts a SOAP header
// <PKs xmlns="urn:minotia:security:authorization">3,4</PKs> and gives the caller one claim of type
// urn:minotia:security:authorization/PKs for each group PK named there.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Minotia.SignIn
{
  public class SignInBehaviorElement : BehaviorExtensionElement
  {
    public override Type BehaviorType
    {
      get { return typeof(SignInBehavior); }
    }

    protected override object CreateBehavior()
    {
      return new SignInBehavior();
    }
  }

  public class SignInBehavior : IServiceBehavior, IDispatchMessageInspector
  {
    private const string Namespace = "urn:minotia:security:authorization";

    // Mono's ServiceSecurityContext.Current returns this field, which Mono itself never sets.
    private static readonly FieldInfo Current = typeof(ServiceSecurityContext).GetField("current", BindingFlags.NonPublic | BindingFlags.Static);

    public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters) { }

    public void Validate(ServiceDescription description, ServiceHostBase host) { }

    public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
    {
      foreach (ChannelDispatcher channelDispatcher in host.ChannelDispatchers)
        foreach (EndpointDispatcher endpoint in channelDispatcher.Endpoints)
          endpoint.DispatchRuntime.MessageInspectors.Add(this);
    }

    public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
    {
      int header = request.Headers.FindHeader("PKs", Namespace);
      string pks = header < 0 ? string.Empty : request.Headers.GetHeader<string>(header);
      Claim[] claims = pks.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
          .Select(pk => new Claim(Namespace + "/PKs", pk.Trim(), Rights.PossessProperty)).ToArray();
      Current.SetValue(null, new ServiceSecurityContext(new SignInContext(new DefaultClaimSet(claims))));
      return null;
    }

    public void BeforeSendReply(ref Message reply, object correlationState) { }

    private class SignInContext : AuthorizationContext
    {
      private readonly ReadOnlyCollection<ClaimSet> _claimSets;

      public SignInContext(ClaimSet claimSet)
      {
        _claimSets = new ReadOnlyCollection<ClaimSet>(new[] { claimSet });
      }

      public override string Id
      {
        get { return "SignIn"; }
      }

      public override ReadOnlyCollection<ClaimSet> ClaimSets
      {
        get { return _claimSets; }
      }

      public override DateTime ExpirationTime
      {
        get { return DateTime.MaxValue; }
      }

      public override IDictionary<string, object> Properties
      {
        get { return new Dictionary<string, object>(); }
      }
    }
  }
}
