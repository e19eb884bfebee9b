using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Lagash.Xacml.Core;
using Lagash.Xacml.Core.Context;

namespace MinoTia.Security.Xacml.Saml
{
  /// <summary>
  /// The XACMLAuthzDecisionQuery of the SAML 2.0 profile of XACML 2.0.
  /// </summary>
  public class XACMLAuthzDecisionQueryType
  {
    private const string ProtocolNamespace = "urn:oasis:xacml:2.0:saml:protocol:schema:os";
    private const string ContextNamespace = "urn:oasis:names:tc:xacml:2.0:context:schema:os";

    public RequestElementReadWrite Request { get; private set; }

    /// <summary>
    /// Reads the query at the reader and the XACML Request inside it.
    /// </summary>
    public static XACMLAuthzDecisionQueryType CreateFrom(XmlReader reader)
    {
      if (!reader.IsStartElement("XACMLAuthzDecisionQuery", ProtocolNamespace) || !reader.ReadToDescendant("Request", ContextNamespace))
        throw new XmlException("The body is not an XACMLAuthzDecisionQuery holding a Request.");

      return new XACMLAuthzDecisionQueryType { Request = new ContextDocument(reader.ReadSubtree(), XacmlVersion.Version20).Request };
    }
  }

  /// <summary>
  /// The XACMLAuthzDecisionStatement that answers a query: it holds the XACML Response.
  /// </summary>
  [XmlRoot("XACMLAuthzDecisionStatement", Namespace = "urn:oasis:xacml:2.0:saml:assertion:schema:os")]
  public class XACMLAuthzDecisionStatementType : IXmlSerializable
  {
    public ResponseElement Response { get; set; }

    public XmlSchema GetSchema()
    {
      return null;
    }

    public void ReadXml(XmlReader reader)
    {
      throw new NotSupportedException();
    }

    public void WriteXml(XmlWriter writer)
    {
      Response.WriteDocument(writer);
    }
  }
}
