using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using MinoTia.Security.Xacml.Saml;
using Lagash.Xacml.Core;
using Lagash.Xacml.Core.Context;
using Lagash.Xacml.Core.Policy;
using Lagash.Xacml.Core.Runtime;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using MinoTia.Tracing;
using System.Reflection;
using Minotia.Configuration;
using System.ServiceModel.Description;
using System.IdentityModel.Claims;
using System.IdentityModel.Policy;


namespace MinoTia.Security.PolicyDecisionPoint
{
  /// <summary>
  /// PerSession with Multiple concurrency lets calls of one session run at once on one instance.
  /// The instance fields are only set at construction and read afterward.
  /// </summary>
  [ServiceBehavior(IgnoreExtensionDataObject=true, InstanceContextMode=InstanceContextMode.PerSession, ConcurrencyMode=ConcurrencyMode.Multiple, IncludeExceptionDetailInFaults=true, UseSynchronizationContext=false)]
  public abstract class AuthorizationServiceBase : IAuthorizationService
  {
    /// <summary>
    /// This is compared exactly against the role names returned by GET_USER_ROLES.
    /// </summary>
    static private string SuperUserRoleName = "SuperUsers";
    /// <summary>
    /// Used as the resource root when a resource string has no '|'.
    /// </summary>
    private string _defaultRoot = Minotia.Configuration.ConfigurationManager.ServiceAppSettings["DefaultResourceRoot"];
    private string _connectionString = Minotia.Configuration.ConfigurationManager.ServiceAppSettings["ConnectionString"];

    /// <summary>
    /// This template is appended as is, not passed through string.Format. The other templates are
    /// formatted, so they must hold no braces except their placeholders.
    /// </summary>
    private const string POLICY_SET_START =
@"<PolicySet xmlns=""urn:oasis:names:tc:xacml:2.0:policy"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xsi:schemaLocation=""urn:oasis:names:tc:xacml:2.0:policy:schema:os access_control-xacml-2.0-policy-schema-os.xsd"" PolicySetId=""urn:oasis:names:tc:xacml:2.0:conformance-test:IIE001:policyset1"" PolicyCombiningAlgId=""urn:oasis:names:tc:xacml:1.0:policy-combining-algorithm:permit-overrides"">
<Description>
Default PolicySetTemplate.</Description>
<Target/>
";

    private const string POLICY_SET_END = @"</PolicySet>";

    private const string POLICY_START =
@"<Policy PolicyId=""urn:oasis:names:tc:xacml:2.0:conformance-test:IIA1:policy{0}"" RuleCombiningAlgId=""urn:oasis:names:tc:xacml:1.0:rule-combining-algorithm:permit-overrides"">
<Description>
policy{0}</Description>
<Target/>
<Rule RuleId=""PermitRule{0}"" Effect=""Permit"">
<Description>
PermitRule policy{0}</Description>
<Target>
";

    private const string POLICY_END =
@"</Target>
</Rule>
<Rule RuleId=""DenyAllOthersRule{0}"" Effect=""Deny""><Description>DenyRule{0}</Description></Rule>
</Policy>";

    private const string SUBJECT =
@"<Subject>
<SubjectMatch MatchId=""urn:oasis:names:tc:xacml:1.0:function:string-equal"">
<AttributeValue DataType=""http://www.w3.org/2001/XMLSchema#string"">{0}</AttributeValue>
<SubjectAttributeDesignator AttributeId=""urn:oasis:names:tc:xacml:1.0:subject:subject-id"" DataType=""http://www.w3.org/2001/XMLSchema#string""/>
</SubjectMatch>
</Subject>
";

    private const string ACTION =
@"<Action>
<ActionMatch MatchId=""urn:oasis:names:tc:xacml:1.0:function:string-equal"">
<AttributeValue DataType=""http://www.w3.org/2001/XMLSchema#string"">{0}</AttributeValue>
<ActionAttributeDesignator AttributeId=""urn:oasis:names:tc:xacml:1.0:action:action-id"" DataType=""http://www.w3.org/2001/XMLSchema#string""/>
</ActionMatch>
</Action>
";

    private const string RESOURCE =
@"<Resource>
<ResourceMatch MatchId=""urn:oasis:names:tc:xacml:1.0:function:string-equal"">
<AttributeValue DataType=""http://www.w3.org/2001/XMLSchema#string"">{0}</AttributeValue>
<ResourceAttributeDesignator AttributeId=""urn:oasis:names:tc:xacml:1.0:resource:resource-id"" DataType=""http://www.w3.org/2001/XMLSchema#string""/>
</ResourceMatch>
</Resource>
";

    /// <summary>
    /// Holds a role and the actions to permit for it. Each instance becomes one Policy in the
    /// generated set.
    /// </summary>
    private class RoleActions
    {
      public RoleActions(string role)
      {
        _role = role;
      }

      private string _role;

      public string Role
      {
        get { return _role; }
      }

      private List<string> _actions = new List<string>();

      public List<string> Actions
      {
        get { return _actions; }
      }
    }

    protected abstract string GetGroups(ContextDocument request);

    public Message CheckAccess(Message request)
    {
      // startTime also goes to Exit so the trace can report the duration. The finally block logs
      // the exit even when an exception escapes.
      DateTime startTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
        IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

      try
      {
        List<ResponseElement> responses = new List<ResponseElement>();
        ResponseElement response = null;

        ContextDocument requestContext = GetRequest(request);
        // Only the first attribute of the first resource is read. Every decision in this call
        // applies to that one resource.
        string resource = requestContext.Request.Resources[0].Attributes[0].Value;
        string subject = "";
        // If several subjects are present, the first attribute of the last one wins. With none,
        // subject stays empty.
        foreach (SubjectElementReadWrite subjectReadWrite in requestContext.Request.Subjects)
        {
          subject = subjectReadWrite.Attributes[0].Value;
        }

        // Get the groups to which the current user belong.
        List<string> userGroups = GetUserRoleNames(requestContext);

        // Determines whether the current user is a super user.
        bool isSuperUser = IsSuperUser(userGroups);

        // Get the collection of subjects based on the user's roles.
        SubjectCollection userSubjectCollection = GetUserSubjectCollection(userGroups);

        foreach (AttributeElementReadWrite actionAttribute in requestContext.Request.Action.Attributes)
        {
          // Members of the super user role get Permit for every action, with no policy lookup and
          // no database call.
          if (isSuperUser)
            response = BuildResponseElement(Decision.Permit, resource);
          else
          {
            string action = actionAttribute.Value;
            ContextDocument context = CloneRequestContext(requestContext, actionAttribute, userSubjectCollection);
            PolicyDocument policy = GetPolicy(subject, action, resource);

            // With no policy rows for this resource and action, a resource already in the resource
            // table is denied, while one the table does not know yet is permitted.
            if (policy == null)
            {
              // No policy defined for the pair resource/action. 
              if (ResourceExists(resource))  // Verify if the resource exists in the system.
                response = BuildResponseElement(Decision.Deny, resource);
              else
                response = BuildResponseElement(Decision.Permit, resource);        // If not stems from a new resource
            }
            else
              response = new EvaluationEngine().Evaluate(policy, context);
          }
          // There is one response per action attribute, in request order, so the results line up
          // with the requested actions.
          responses.Add(response);
        }

        // Loads the authorization decision object.
        XACMLAuthzDecisionStatementType decisionStatement = new XACMLAuthzDecisionStatementType();
        decisionStatement.Response = BuildResponseElementFromList(responses);        
        return Message.CreateMessage(request.Version, "", decisionStatement);
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
          IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
      }
    }

    /// <summary>
    /// Builds a response element with the given decision for the resource.
    /// </summary>
    /// <param name="decision">Decision to report.</param>
    /// <param name="resource">Resource the decision applies to.</param>
    /// <returns>Response element holding a single result.</returns>
    private ResponseElement BuildResponseElement(Decision decision, string resource)
    {
      DateTime startTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
        IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

      try
      {
        // Builds the status code object.
        StatusCodeElement statusCode = new StatusCodeElement("urn:oasis:names:tc:xacml:1.0:status:ok", null, XacmlVersion.Version20);

        // Builds the status object.
        StatusElement status = new StatusElement(statusCode, null, null, XacmlVersion.Version20);

        // Builds the result object.
        ResultElement result = new ResultElement(resource, decision, status, null, XacmlVersion.Version20);

        // Build the response object.
        return new ResponseElement(new ResultElement[] {result}, XacmlVersion.Version20);
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
          IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
      }
    }

    /// <summary>
    /// Consolidates a list of ResponseElement into one instance
    /// </summary>
    /// <param name="responses">List of responses</param>
    private ResponseElement BuildResponseElementFromList(List<ResponseElement> responses)
    {
      DateTime startTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
        IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

      try
      {
        ResultElement[] results = new ResultElement[responses.Count];

        int index = 0;
        while (index < responses.Count)
        {
          // Only the first Result of each response is kept. BuildResponseElement always supplies
          // exactly one.
          results[index] = responses[index].Results[0];
          index++;
        }

        return new ResponseElement(results, XacmlVersion.Version20);
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
          IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
      }
    }

    /// <summary>
    /// Gets the list of roles of which the user is part.
    /// </summary>
    /// <param name="request">Request context.</param>
    private List<string> GetUserRoleNames(ContextDocument request)
    {
      DateTime startTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
        IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

      try
      {
        List<string> roles = new List<string>();

        // Get the groups to which the current user belong.
        string userGroups = GetGroups(request);

        // Initializes the connection to the DB.
        using (SqlConnection connection = new SqlConnection(_connectionString))
        {
          connection.Open();

          // Initializes the command object.
          using (SqlCommand command = new SqlCommand())
          {
            command.Connection = connection;
            command.CommandType = System.Data.CommandType.StoredProcedure;
            command.CommandText = "GET_USER_ROLES";
            // Groups arrive as one comma-separated string, and the parameter size caps what is
            // sent at 4000 characters.
            command.Parameters.Add("@USER_GROUPS", SqlDbType.NVarChar, 4000);
            command.Parameters["@USER_GROUPS"].Value = userGroups;

            // Executes the stored procedure that gets the roles.
            using (SqlDataReader dataReader = command.ExecuteReader())
            {
              while (dataReader.Read())
              {
                // Only the first column is read, and it must hold a non-null string.
                roles.Add(dataReader.GetString(0));
              }
            }
          }
        }
        return roles;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
          IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
      }
    }

    /// <summary>
    /// Builds a collection of Subjects based on the role names.
    /// </summary>
    /// <param name="userRoleNames">List of the user's roles.</param>
    private SubjectCollection GetUserSubjectCollection(List<string> userRoleNames)
    {
      DateTime startTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
        IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
      try
      {
        // Each role becomes its own Subject whose subject-id is the role name, which is what the
        // SUBJECT template in generated policies matches. With no roles the collection is empty,
        // so no permit rule can match and each policy's deny rule decides.
        SubjectCollection subjects = new SubjectCollection();

        // Loads the subject collection that will replace the original subject.
        foreach (string roleName in userRoleNames)
        {
          AttributeCollection attributes = new AttributeCollection();
          attributes.Add(new AttributeElement("urn:oasis:names:tc:xacml:1.0:subject:subject-id", "http://www.w3.org/2001/XMLSchema#string", null, null, roleName, XacmlVersion.Version20));
          subjects.Add(new SubjectElement(null, attributes, XacmlVersion.Version20));
        }
        return subjects;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
          IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
      }
    }

    /// <summary>
    /// This method determines if any of the roles from the user is part of the SuperUsers role.
    /// </summary>
    /// <param name="userRoleNames">List of user's roles.</param>
    /// <returns>If any of the roles from the user is part of the SuperUsers role the it returns true, other ises FALSE.</returns>
    private bool IsSuperUser(List<string> userRoleNames)
    {
      DateTime startTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
        IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

      try
      {
        bool isSuperUser = false;
        try
        {
          foreach (string roleName in userRoleNames)
          {
            // string.Equals is ordinal and case-sensitive, so "superusers" does not qualify.
            if (SuperUserRoleName.Equals(roleName))
            {
              isSuperUser = true;
              break;
            }
          }
        }
        catch (Exception ex)
        {
          isSuperUser = false;
          Trace.WriteLine(ex.Message);
        }
        return isSuperUser;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
          IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
      }
    }

    /// <summary>
    /// This method verifies if the resource specified as parameter 
    /// is already part the Resource table.
    /// </summary>
    /// <param name="resource">Resource to evaluate if exists.</param>
    /// <returns>If exists returns TRUE otherwise FALSE</returns>
    private bool ResourceExists(string resource)
    {
      DateTime startTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
        IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
      try
      {
        // Resources take the form "root|extension". "Docs|report" gives root "Docs" and extension
        // "report". "report" alone uses the configured default root. "a|b|c" ignores "c". An empty
        // string yields the default root and an empty extension.
        string[] parts = resource.Split('|');
        string resourceRoot = parts.Length == 1 ? _defaultRoot : parts[0];
        string resourceExtension = parts.Length == 1 ? parts[0] : parts[1];

        using (SqlConnection connection = new SqlConnection(_connectionString))
        {
          connection.Open();

          // Initializes the command object.
          using (SqlCommand command = new SqlCommand())
          {
            command.Connection = connection;
            command.CommandType = System.Data.CommandType.StoredProcedure;
            command.CommandText = "GET_RESOURCE_EXISTS";
            command.Parameters.Add("@RESOURCE_ROOT", SqlDbType.NVarChar, 250);
            command.Parameters.Add("@RESOURCE_EXTENSION", SqlDbType.NVarChar, 250);
            command.Parameters["@RESOURCE_ROOT"].Value = resourceRoot;
            command.Parameters["@RESOURCE_EXTENSION"].Value = resourceExtension;

            // The scalar is unboxed as int, so the procedure must return an integer count. Any
            // count above zero means the resource exists.
            return (int)command.ExecuteScalar() > 0;
          }
        }
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
          IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
      }
    }

    /// <summary>
    /// Gets the request object from the SAML message containing the XACML request.
    /// </summary>
    /// <param name="request">SAML including the XACML request.</param>
    /// <returns>XACML request.</returns>
    private ContextDocument GetRequest(Message request)
    {
      DateTime startTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
        IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);

      try
      {
        // Loads the original request element
        XACMLAuthzDecisionQueryType xacmlRequest = XACMLAuthzDecisionQueryType.CreateFrom(request.GetReaderAtBodyContents());
        ContextDocumentReadWrite requestReadWrite = new ContextDocumentReadWrite();
        requestReadWrite.Request = xacmlRequest.Request;

        // Loads the namespaces of the request element.
        requestReadWrite.Namespaces.Add(string.Empty, "urn:oasis:names:tc:xacml:2.0:context");
        requestReadWrite.Namespaces.Add("xsi", "http://www.w3.org/2001/XMLSchema-instance");

        MemoryStream requestStream = new MemoryStream();
        // The same stream is written and read back within this method, so the writer and reader
        // only need to agree with each other on the encoding.
        XmlWriter writer = new XmlTextWriter(requestStream, Encoding.Default);

        // Writes the whole request XML element.
        requestReadWrite.WriteRequestDocument(writer);
        // Flush pushes the buffered XML into the stream, and rewinding lets the reader start at
        // the first byte. Without either step the reader sees a partial or empty document.
        writer.Flush();
        requestStream.Position = 0;

        // Loads the request object.
        return new ContextDocument(
            new XmlTextReader(requestStream), XacmlVersion.Version20);
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
          IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
      }
    }

    /// <summary>
    /// This method builds an in memory XML policy document based on the XACML syntax.
    /// </summary>
    /// <param name="action">Action contained in the requests.</param>
    /// <param name="subject">A single subject present in the requests.</param>
    /// <param name="resource">A single resource present in the requests.</param>
    /// <returns>A PolicyDocument object with the in-memory Policy XML.</returns>
    private PolicyDocument GetPolicy(string subject, string action, string resource)
    {
      DateTime startTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
        IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
      try
      {
        // This uses the same split rule as ResourceExists, so both lookups see the same root and
        // extension for a given resource.
        string[] parts = resource.Split('|');
        string resourceRoot = parts.Length == 1 ? _defaultRoot : parts[0];
        string resourceExtension = parts.Length == 1 ? parts[0] : parts[1];
        List<string> roles = new List<string>();
        Dictionary<string, RoleActions> rolesActions = new Dictionary<string, RoleActions>();

        // Initializes the connection to the DB.
        using (SqlConnection connection = new SqlConnection(_connectionString))
        {
          connection.Open();

          // Initializes the command object.
          using (SqlCommand command = new SqlCommand())
          {
            command.Connection = connection;
            command.CommandType = System.Data.CommandType.StoredProcedure;
            command.CommandText = "GET_POLICY";
            command.Parameters.Add("@RESOURCE_ROOT", SqlDbType.NVarChar, 250);
            command.Parameters.Add("@RESOURCE_EXTENSION", SqlDbType.NVarChar, 250);
            command.Parameters.Add("@ACTION", SqlDbType.NVarChar, 250);
            command.Parameters["@RESOURCE_ROOT"].Value = resourceRoot;
            command.Parameters["@RESOURCE_EXTENSION"].Value = resourceExtension;
            command.Parameters["@ACTION"].Value = action;

            // Executes the stored procedure that gets the policies.
            using (SqlDataReader dataReader = command.ExecuteReader())
            {
              while (dataReader.Read())
              {
                // A null fifth column marks a row that grants the requested action to the role
                // named in the third column. Each such role becomes one Policy below.
                if (dataReader.IsDBNull(4))
                {
                  string roleName = dataReader.GetString(2);

                  if (!rolesActions.ContainsKey(roleName))
                    rolesActions.Add(roleName, new RoleActions(roleName));

                  // The requested action is added here, not a column value. A role listed in
                  // several rows therefore repeats the same action in its Action list, and it
                  // still matches the same way.
                  rolesActions[roleName].Actions.Add(action);
                }
                else
                  roles.Add(dataReader.GetString(2));
              }
            }
          }
        }

        // No policies were found for the resource and action.
        if (rolesActions.Count == 0 && roles.Count == 0)
          return null;

        StringBuilder policySet = new StringBuilder(POLICY_SET_START);

        // Policy numbers start at 1 and fill every {0} in POLICY_START and POLICY_END, which keeps
        // PolicyId and RuleId values distinct. The second role yields "policy2", "PermitRule2" and
        // "DenyAllOthersRule2".
        int policyId = 1;
        foreach (RoleActions roleActions in rolesActions.Values)
        {
          // POLICY_START leaves the permit rule's Target open, and POLICY_END closes it and
          // appends an untargeted Deny rule. Under permit-overrides, a policy permits when
          // subject, resource and action all match and denies otherwise. Across policies, any
          // Permit wins.
          policySet.Append(string.Format(POLICY_START, policyId));
          // Add first lineage subject
          policySet.Append("<Subjects>\n");
          // Values are escaped because they land inside XML text. A role name containing '<' or
          // '&' would otherwise break the parse.
          policySet.Append(string.Format(SUBJECT, System.Security.SecurityElement.Escape(roleActions.Role)));
          policySet.Append("</Subjects>\n");
          // Add first lineage resource
          policySet.Append("<Resources>\n");
          // The whole request resource string is matched, including any "root|" prefix, not the
          // split parts used for the database query.
          policySet.Append(string.Format(RESOURCE, System.Security.SecurityElement.Escape(resource)));
          policySet.Append("</Resources>\n");
          policySet.Append("<Actions>\n");
          for (int index = 0; index < roleActions.Actions.Count; ++index)
            policySet.Append(string.Format(ACTION, System.Security.SecurityElement.Escape(roleActions.Actions[index])));

          policySet.Append("</Actions>\n");
          policySet.Append(string.Format(POLICY_END, policyId));

          ++policyId;
        }

        policySet.Append(POLICY_SET_END);

        // Loads the policy document object.
        return new PolicyDocument(new XmlTextReader(new StringReader(policySet.ToString())), XacmlVersion.Version20);
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
          IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
      }
    }

    /// <summary>
    /// Builds a request context for a single action using the given subjects.
    /// </summary>
    /// <param name="request">Original request context.</param>
    /// <param name="actionAttribute">Action attribute to evaluate.</param>
    /// <param name="subjects">Subjects that replace the ones in the request.</param>
    private ContextDocument CloneRequestContext(ContextDocument request, AttributeElementReadWrite actionAttribute, SubjectCollection subjects)
    {
      DateTime startTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
        IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
      try
      {
        ContextDocument context = new ContextDocument();

        // Get the UseRequestSubject configuration setting
        bool useRequestSubject = false;
        // TryParse leaves false for a missing or unparsable setting, so role subjects are used by
        // default. The setting is re-read on every call.
        bool.TryParse(Minotia.Configuration.ConfigurationManager.ServiceAppSettings["UseRequestSubject"], out useRequestSubject);

        // Loads an isolated action collection.
        ActionElementReadWrite actionReadWrite = new ActionElementReadWrite(new AttributeCollection() { actionAttribute }, XacmlVersion.Version20);

        context.Request = new RequestElementReadWrite(
            // Replaces the subjects in the request with the user's role subjects, unless UseRequestSubject is set.
            useRequestSubject ? request.Request.Subjects : subjects,
            // Uses the resources in the request unmodified.
            request.Request.Resources,
            // Loads the single action to evaluate.
            actionReadWrite,
            // Uses the environment attributes in the request.
            request.Request.Environment,
            XacmlVersion.Version20);

        return context;
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
          IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
      }
    }
  }

  public class AuthorizationServiceClaim : AuthorizationServiceBase
  {
    protected override string GetGroups(ContextDocument request)
    {
      DateTime startTime = DateTime.UtcNow;
      if (IWTrace.IsEntryEnabled)
        IWTrace.Entry(MethodBase.GetCurrentMethod(), startTime);
      try
      {
        StringBuilder groups = new StringBuilder();

        // Gets the current authorization context object.
        AuthorizationContext context = ServiceSecurityContext.Current.AuthorizationContext;

        // Go over the claims associated with the current security context.
        foreach (ClaimSet claimSet in context.ClaimSets)
        {
          for (int index = 0; index < claimSet.Count; ++index)
          {
            Claim claim = claimSet[index];
            // At this point the only claims of interest are those
            // corresponding to the Role Manager permissions.
            if (claim.ClaimType != "urn:minotia:security:authorization/PKs")
            {
              continue;
            }

            // Separators go only between entries, so resources "12" and "47" give "12,47".
            if (groups.Length > 0)
              groups.Append(",");

            // Add the role to the list of user's roles.
            groups.Append(claim.Resource.ToString());
          }
        }

        return groups.ToString();
      }
      finally
      {
        if (IWTrace.IsExitEnabled)
          IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, startTime);
      }
    }

  }
}
