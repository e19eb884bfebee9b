/*
 * Seeds the database with psql, starts the service program under mono once for the whole test
 * class, and checks the decisions its two endpoints return to plain SOAP posts. The fixture's
 * constructor records each service's address from the program's console lines. Decide builds an
 * XACMLAuthzDecisionQuery envelope and turns the reply back into decision strings. Dispose sends
 * the Enter that Main waits for. Through xunit's IClassFixture, all tests of the class share one
 * program process and one seeded database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Xunit;

namespace MinoTia.Security.PolicyDecisionPoint.Tests
{
  /// <summary>
  /// Loads seed.sql behind the SQL Server stand-in, which the README's test command starts, and
  /// runs the program with its App.config.
  /// </summary>
  public class ProgramFixture : IDisposable
  {
    private const string Context = "urn:oasis:names:tc:xacml:2.0:context:schema:os";
    /// <summary>
    /// Maps each service's host description name, the first word of its console line, to its
    /// endpoint URI, the last word. A service with several endpoints keeps the one printed last.
    /// </summary>
    private readonly Dictionary<string, string> _addresses = new Dictionary<string, string>();
    private readonly Process _program;

    public ProgramFixture()
    {
      string root = AppDomain.CurrentDomain.BaseDirectory;
      // Walks up from the test binaries to the first folder that holds a stubs folder, and takes
      // it as the root for seed.sql and the program's build output.
      while (!Directory.Exists(Path.Combine(root, "stubs")))
        root = Path.GetDirectoryName(root);
      // ON_ERROR_STOP makes psql exit non-zero at the first failing statement, and the assertion
      // below then fails the fixture before the program starts.
      Process seed = Start("psql", "-q -h 127.0.0.1 -U security -d security -v ON_ERROR_STOP=1 -f " + Path.Combine(root, "tests", "seed.sql"));
      seed.WaitForExit();
      Assert.Equal(0, seed.ExitCode);

      _program = Start("mono", Path.Combine(root, "src", "bin", "Release", "net48", "Security.exe"));
      // Main prints one "listening at" line per endpoint after opening each host, then its Enter
      // prompt, so reading stops at the prompt with both services open. For example, the line
      // "AuthorizationServiceClaim listening at <uri>" stores <uri> under
      // AuthorizationServiceClaim. If the program ends first, ReadLine gives null and no address
      // is recorded.
      for (string line; (line = _program.StandardOutput.ReadLine()) != null && line.Contains(" listening at ");)
        _addresses[line.Split(' ')[0]] = line.Split(' ').Last();
    }

    private static Process Start(string file, string arguments)
    {
      ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
      // psql takes its password from PGPASSWORD; the program is started with the same environment.
      info.EnvironmentVariables["PGPASSWORD"] = "security";
      return Process.Start(info);
    }

    /// <summary>
    /// Posts a query to the service and returns the decisions of its reply, in order. Each group is a
    /// subject with that subject-id, or, where it starts with '&lt;', the attributes of a subject.
    /// </summary>
    public string[] Decide(string service, string header, string[] groups, string resource, params string[] actions)
    {
      // The header text goes into the SOAP Header as given, which is how the claims test passes
      // its PKs header. Each group becomes its own Subject, the resource one resource-id
      // attribute, and each action one action-id attribute of the single Action.
      string body = "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header>" + header + "</s:Header><s:Body>"
          + "<XACMLAuthzDecisionQuery xmlns=\"urn:oasis:xacml:2.0:saml:protocol:schema:os\"><Request xmlns=\"" + Context + "\">"
          + string.Concat(groups.Select(group => "<Subject>" + (group.StartsWith("<") ? group : Attribute("1.0:subject:subject-id", group)) + "</Subject>"))
          + "<Resource>" + Attribute("1.0:resource:resource-id", resource) + "</Resource>"
          + "<Action>" + string.Concat(actions.Select(action => Attribute("1.0:action:action-id", action))) + "</Action>"
          + "<Environment/></Request></XACMLAuthzDecisionQuery></s:Body></s:Envelope>";
      using (WebClient client = new WebClient())
      {
        client.Headers["Content-Type"] = "text/xml; charset=utf-8";
        // An empty SOAPAction is accepted because the service operation is declared for any
        // action.
        client.Headers["SOAPAction"] = "\"\"";
        string reply = client.UploadString(_addresses[service], body);
        // Decisions are collected by their XACML context name from anywhere in the reply, so their
        // order is the document order of its Results.
        return XDocument.Parse(reply).Descendants(XName.Get("Decision", Context)).Select(decision => decision.Value).ToArray();
      }
    }

    /// <summary>
    /// The id is appended to the XACML URN prefix, always with the string data type:
    /// "1.0:subject:subject-id" gives urn:oasis:names:tc:xacml:1.0:subject:subject-id.
    /// </summary>
    public static string Attribute(string id, string value)
    {
      return "<Attribute AttributeId=\"urn:oasis:names:tc:xacml:" + id + "\" DataType=\"http://www.w3.org/2001/XMLSchema#string\"><AttributeValue>" + value + "</AttributeValue></Attribute>";
    }

    public void Dispose()
    {
      // The empty line answers the Console.ReadLine in Main, which then closes both hosts. A
      // program still running after ten seconds is killed.
      _program.StandardInput.WriteLine();
      if (!_program.WaitForExit(10000))
        _program.Kill();
    }
  }

  public class AuthorizationServiceTests : IClassFixture<ProgramFixture>
  {
    private readonly ProgramFixture _program;

    public AuthorizationServiceTests(ProgramFixture program)
    {
      _program = program;
    }

    private string[] Request(string group, string resource, params string[] actions)
    {
      // Sends no SOAP header and a single subject to the request service.
      return _program.Decide("AuthorizationServiceRequest", "", new[] { group }, resource, actions);
    }

    [Fact]
    public void RequestServiceTakesTheGroupsOfAllSubjectsAndDecidesEachAction()
    {
      Assert.Equal(new[] { "Permit", "Deny" }, _program.Decide("AuthorizationServiceRequest", "", new[] { "nobody", "readers" }, "doc", "read", "write"));
      // A subject's attributes other than subject-id name no groups.
      string readerWithRole = ProgramFixture.Attribute("1.0:subject:subject-id", "readers") + ProgramFixture.Attribute("2.0:subject:role", "writers");
      Assert.Equal(new[] { "Permit", "Deny" }, _program.Decide("AuthorizationServiceRequest", "", new[] { readerWithRole }, "doc", "read", "write"));
    }

    [Fact]
    public void ClaimsServiceTakesTheGroupsFromTheSignInClaims()
    {
      string header = "<PKs xmlns=\"urn:minotia:security:authorization\">nobody,writers</PKs>";
      // The body's subject is readers, yet the expected decisions are those of the header's
      // groups, nobody and writers. With no header, no group is named and both actions are denied.
      Assert.Equal(new[] { "Deny", "Permit" }, _program.Decide("AuthorizationServiceClaim", header, new[] { "readers" }, "doc", "read", "write"));
      Assert.Equal(new[] { "Deny", "Deny" }, _program.Decide("AuthorizationServiceClaim", "", new[] { "readers" }, "doc", "read", "write"));
    }

    [Fact]
    public void SuperUsersArePermittedEveryAction()
    {
      Assert.Equal(new[] { "Permit", "Permit" }, Request("admins", "app|known", "read", "write"));
      Assert.Equal(new[] { "Permit" }, Request("admins", "doc", "write"));
    }

    [Fact]
    public void RowsThatGrantNothingLeaveTheDecisionNotApplicable()
    {
      Assert.Equal(new[] { "NotApplicable" }, Request("readers", "app|locked", "read"));
    }

    [Fact]
    public void WithoutPolicyAKnownResourceIsDeniedAndANewOnePermitted()
    {
      Assert.Equal(new[] { "Deny" }, Request("readers", "app|known", "read"));
      Assert.Equal(new[] { "Permit" }, Request("readers", "app|new", "read"));
    }

    [Fact]
    public void APlainExtensionTakesTheDefaultResourceRoot()
    {
      Assert.Equal(new[] { "Permit", "Deny" }, Request("readers", "Default|doc", "read", "write"));
      // A resource with no root before '|' must decide exactly as the same name under Default.
      Assert.Equal(Request("readers", "Default|doc", "read", "write"), Request("readers", "doc", "read", "write"));
    }
  }
}
