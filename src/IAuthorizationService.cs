using System.ServiceModel;
using System.ServiceModel.Channels;

namespace MinoTia.Security.PolicyDecisionPoint
{
  /// <summary>
  /// Answers an XACML authorization decision query, whatever its SOAP action.
  /// </summary>
  [ServiceContract]
  public interface IAuthorizationService
  {
    [OperationContract(Action = "*", ReplyAction = "*")]
    Message CheckAccess(Message request);
  }
}
