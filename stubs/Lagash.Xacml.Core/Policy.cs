// Stand-in for the Lagash XACML library, written from this project's calls alone: reads a
// PolicySet and evaluates it with permit-overrides and string-equal matches, all that the
// project's policies use.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Lagash.Xacml.Core.Context;
using Lagash.Xacml.Core.Policy;

namespace Lagash.Xacml.Core.Policy
{
  public class PolicyDocument
  {
    public PolicyDocument(XmlReader reader, XacmlVersion version)
    {
      PolicySet = XElement.Load(reader);
    }

    internal XElement PolicySet { get; }
  }
}

namespace Lagash.Xacml.Core.Runtime
{
  public class EvaluationEngine
  {
    private static readonly string[] Evaluated = { "PolicySet", "Policy", "Rule" };

    /// <summary>
    /// Evaluates the policy against the request; the one Result names the request's resource.
    /// </summary>
    public ResponseElement Evaluate(PolicyDocument policy, ContextDocument context)
    {
      AttributeElementReadWrite resource = context.Request.Resources.SelectMany(item => item.Attributes)
          .FirstOrDefault(attribute => attribute.AttributeId == "urn:oasis:names:tc:xacml:1.0:resource:resource-id");
      StatusElement status = new StatusElement(new StatusCodeElement("urn:oasis:names:tc:xacml:1.0:status:ok", null, XacmlVersion.Version20), null, null, XacmlVersion.Version20);
      ResultElement result = new ResultElement(resource?.Value, Evaluate(policy.PolicySet, context.Request), status, null, XacmlVersion.Version20);
      return new ResponseElement(new[] { result }, XacmlVersion.Version20);
    }

    // An element whose Target does not match is NotApplicable; a Rule gives its Effect; a
    // PolicySet or Policy combines what its children give with permit-overrides.
    private static Decision Evaluate(XElement element, RequestElementReadWrite request)
    {
      XElement target = element.Children("Target").FirstOrDefault();
      if (target != null && !Matches(target, request))
        return Decision.NotApplicable;
      if (element.Name.LocalName == "Rule")
        return (Decision)Enum.Parse(typeof(Decision), (string)element.Attribute("Effect"));

      List<Decision> decisions = element.Elements().Where(child => Evaluated.Contains(child.Name.LocalName))
          .Select(child => Evaluate(child, request)).ToList();
      if (decisions.Contains(Decision.Permit))
        return Decision.Permit;
      return decisions.Contains(Decision.Deny) ? Decision.Deny : Decision.NotApplicable;
    }

    // Each of the Target's Subjects, Resources, Actions and Environments matches when one of its
    // Subject, Resource, Action or Environment elements has all its matches true.
    private static bool Matches(XElement target, RequestElementReadWrite request)
    {
      return target.Elements().All(group => group.Elements().Any(item => item.Elements().All(match => IsMatch(match, request))));
    }

    // A string-equal match is true when some value of the designated request attribute equals its value.
    private static bool IsMatch(XElement match, RequestElementReadWrite request)
    {
      string function = (string)match.Attribute("MatchId");
      if (function != "urn:oasis:names:tc:xacml:1.0:function:string-equal")
        throw new NotSupportedException(function);

      string value = match.Children("AttributeValue").First().Value;
      XElement designator = match.Elements().First(child => child.Name.LocalName.EndsWith("AttributeDesignator"));
      ContextItemBase[] items;
      switch (designator.Name.LocalName)
      {
        case "SubjectAttributeDesignator": items = request.Subjects.ToArray(); break;
        case "ResourceAttributeDesignator": items = request.Resources.ToArray(); break;
        case "ActionAttributeDesignator": items = new ContextItemBase[] { request.Action }; break;
        default: items = new ContextItemBase[] { request.Environment }; break;
      }
      return items.Where(item => item != null).SelectMany(item => item.Attributes)
          .Any(attribute => attribute.AttributeId == (string)designator.Attribute("AttributeId") && attribute.Value == value);
    }
  }
}
