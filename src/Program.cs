using System;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace MinoTia.Security.PolicyDecisionPoint
{
  /// <summary>
  /// Hosts the request and the claims services at the endpoints of App.config until Enter is pressed.
  /// </summary>
  public static class Program
  {
    public static void Main()
    {
      ServiceHost[] hosts = { new ServiceHost(typeof(AuthorizationServiceRequest)), new ServiceHost(typeof(AuthorizationServiceClaim)) };
      foreach (ServiceHost host in hosts)
      {
        host.Open();
        foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
          Console.WriteLine("{0} listening at {1}", host.Description.Name, endpoint.Address.Uri);
      }

      Console.WriteLine("Press Enter to stop.");
      Console.ReadLine();
      foreach (ServiceHost host in hosts)
        host.Close();
    }
  }
}
