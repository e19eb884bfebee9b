// Stand-in for the Lagash XACML library, written from this project's calls alone: the XACML 2.0
// request and response context, with only the members that the project uses.
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Lagash.Xacml.Core
{
  public enum XacmlVersion { Version20 }

  internal static class XmlExtensions
  {
    // Child elements by local name, whatever their namespace.
    internal static IEnumerable<XElement> Children(this XElement element, string name)
    {
      return element.Elements().Where(child => child.Name.LocalName == name);
    }
  }
}

namespace Lagash.Xacml.Core.Context
{
  public class AttributeElementReadWrite
  {
    public string Value { get; protected set; }
    public string AttributeId { get; protected set; }
    public string DataType { get; protected set; }
  }

  public class AttributeElement : AttributeElementReadWrite
  {
    /// <summary>
    /// This stub drops the issuer, issue instant and version and keeps only the id, data type and
    /// value, while a XACML 2.0 Attribute can also carry an Issuer.
    /// </summary>
    public AttributeElement(string attributeId, string dataType, string issuer, string issueInstant, string value, XacmlVersion version)
    {
      AttributeId = attributeId;
      DataType = dataType;
      Value = value;
    }
  }

  public class AttributeCollection : List<AttributeElementReadWrite> { }
  public class SubjectCollection : List<SubjectElement> { }
  public class ResourceCollection : List<ResourceElement> { }

  /// <summary>
  /// A Subject, Resource, Action or Environment of a request: a list of attributes.
  /// </summary>
  public abstract class ContextItemBase
  {
    protected ContextItemBase(AttributeCollection attributes)
    {
      Attributes = attributes;
    }

    public AttributeCollection Attributes { get; }
  }

  public abstract class SubjectElementReadWrite : ContextItemBase
  {
    protected SubjectElementReadWrite(AttributeCollection attributes) : base(attributes) { }
  }

  public class SubjectElement : SubjectElementReadWrite
  {
    public SubjectElement(string subjectCategory, AttributeCollection attributes, XacmlVersion version) : base(attributes) { }
  }

  public class ResourceElement : ContextItemBase
  {
    public ResourceElement(AttributeCollection attributes, XacmlVersion version) : base(attributes) { }
  }

  public class ActionElementReadWrite : ContextItemBase
  {
    public ActionElementReadWrite(AttributeCollection attributes, XacmlVersion version) : base(attributes) { }
  }

  public class EnvironmentElement : ContextItemBase
  {
    public EnvironmentElement(AttributeCollection attributes, XacmlVersion version) : base(attributes) { }
  }

  public class RequestElementReadWrite
  {
    public RequestElementReadWrite(SubjectCollection subjects, ResourceCollection resources, ActionElementReadWrite action, EnvironmentElement environment, XacmlVersion version)
    {
      Subjects = subjects;
      Resources = resources;
      Action = action;
      Environment = environment;
    }

    public SubjectCollection Subjects { get; }
    public ResourceCollection Resources { get; }
    public ActionElementReadWrite Action { get; }
    public EnvironmentElement Environment { get; }
  }

  public class ContextDocumentReadWrite
  {
    public RequestElementReadWrite Request { get; set; }

    /// <summary>
    /// Prefix and URI of each namespace declared on the Request element; the empty prefix is its own.
    /// </summary>
    public Dictionary<string, string> Namespaces { get; } = new Dictionary<string, string>();

    public void WriteRequestDocument(XmlWriter writer)
    {
      string requestNamespace;
      Namespaces.TryGetValue(string.Empty, out requestNamespace);
      writer.WriteStartElement("Request", requestNamespace);
      foreach (KeyValuePair<string, string> pair in Namespaces)
        if (pair.Key.Length > 0)
          writer.WriteAttributeString("xmlns", pair.Key, null, pair.Value);

      foreach (SubjectElement subject in Request.Subjects)
        WriteItem(writer, "Subject", subject);
      foreach (ResourceElement resource in Request.Resources)
        WriteItem(writer, "Resource", resource);
      WriteItem(writer, "Action", Request.Action);
      WriteItem(writer, "Environment", Request.Environment);
      writer.WriteEndElement();
    }

    private static void WriteItem(XmlWriter writer, string name, ContextItemBase item)
    {
      writer.WriteStartElement(name);
      if (item != null)
        foreach (AttributeElementReadWrite attribute in item.Attributes)
        {
          writer.WriteStartElement("Attribute");
          writer.WriteAttributeString("AttributeId", attribute.AttributeId);
          writer.WriteAttributeString("DataType", attribute.DataType);
          writer.WriteElementString("AttributeValue", attribute.Value);
          writer.WriteEndElement();
        }
      writer.WriteEndElement();
    }
  }

  public class ContextDocument : ContextDocumentReadWrite
  {
    public ContextDocument() { }

    /// <summary>
    /// Reads a Request element: one attribute for each AttributeValue of its Subjects, Resources,
    /// Action and Environment.
    /// </summary>
    public ContextDocument(XmlReader reader, XacmlVersion version)
    {
      XElement request = XElement.Load(reader);
      SubjectCollection subjects = new SubjectCollection();
      ResourceCollection resources = new ResourceCollection();
      subjects.AddRange(request.Children("Subject").Select(subject => new SubjectElement((string)subject.Attribute("SubjectCategory"), ReadAttributes(new[] { subject }, version), version)));
      resources.AddRange(request.Children("Resource").Select(resource => new ResourceElement(ReadAttributes(new[] { resource }, version), version)));
      Request = new RequestElementReadWrite(subjects, resources,
          new ActionElementReadWrite(ReadAttributes(request.Children("Action"), version), version),
          new EnvironmentElement(ReadAttributes(request.Children("Environment"), version), version), version);
    }

    private static AttributeCollection ReadAttributes(IEnumerable<XElement> items, XacmlVersion version)
    {
      AttributeCollection attributes = new AttributeCollection();
      foreach (XElement attribute in items.SelectMany(item => item.Children("Attribute")))
        foreach (XElement value in attribute.Children("AttributeValue"))
          attributes.Add(new AttributeElement((string)attribute.Attribute("AttributeId"), (string)attribute.Attribute("DataType"), (string)attribute.Attribute("Issuer"), null, value.Value, version));
      return attributes;
    }
  }

  public enum Decision { Permit, Deny, NotApplicable, Indeterminate }

  public class StatusCodeElement
  {
    /// <summary>
    /// The nested status code is dropped here, although a XACML 2.0 StatusCode may hold a child
    /// StatusCode.
    /// </summary>
    public StatusCodeElement(string value, StatusCodeElement statusCode, XacmlVersion version)
    {
      Value = value;
    }

    public string Value { get; }
  }

  public class StatusElement
  {
    /// <summary>
    /// This stub keeps only the status code and drops the message and detail, so WriteDocument
    /// writes a Status with its StatusCode alone. A XACML 2.0 Status may also hold a StatusMessage
    /// and a StatusDetail.
    /// </summary>
    public StatusElement(StatusCodeElement statusCode, string statusMessage, string statusDetail, XacmlVersion version)
    {
      StatusCode = statusCode;
    }

    public StatusCodeElement StatusCode { get; }
  }

  public class ResultElement
  {
    public ResultElement(string resourceId, Decision decision, StatusElement status, object obligations, XacmlVersion version)
    {
      ResourceId = resourceId;
      Decision = decision;
      Status = status;
    }

    public string ResourceId { get; }
    public Decision Decision { get; }
    public StatusElement Status { get; }
  }

  public class ResponseElement
  {
    private const string ContextNamespace = "urn:oasis:names:tc:xacml:2.0:context:schema:os";

    public ResponseElement(ResultElement[] results, XacmlVersion version)
    {
      Results = results;
    }

    public ResultElement[] Results { get; }

    /// <summary>
    /// Writes the Response element with a Result for each result, in order.
    /// </summary>
    public void WriteDocument(XmlWriter writer)
    {
      writer.WriteStartElement("xacml-context", "Response", ContextNamespace);
      foreach (ResultElement result in Results)
      {
        writer.WriteStartElement("Result", ContextNamespace);
        if (result.ResourceId != null)
          writer.WriteAttributeString("ResourceId", result.ResourceId);
        writer.WriteElementString("Decision", ContextNamespace, result.Decision.ToString());
        writer.WriteStartElement("Status", ContextNamespace);
        writer.WriteStartElement("StatusCode", ContextNamespace);
        writer.WriteAttributeString("Value", result.Status.StatusCode.Value);
        writer.WriteEndElement();
        writer.WriteEndElement();
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }
  }
}
