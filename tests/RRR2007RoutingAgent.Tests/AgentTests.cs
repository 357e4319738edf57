/*
 * These tests drive the agent the way the transport host does. Route builds an agent from the
 * factory over an SmtpServer with the given accepted domains, loads a message string with its
 * envelope recipients into a MailItem, raises both routing events, and then parses what is written
 * back. Each test first writes the policy to the registry through SetPolicy. The group tests point
 * GC_LDIF at a temporary LDIF file, which the directory stub reads. The checks cover the subject
 * prefix, the removal of receipt-request headers, the TNEF ReadReceiptRequested flag, and that no
 * X-RRR header leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;
using MimeKit;
using MimeKit.Tnef;
using RRR2007RoutingAgent;
using Xunit;

// The tests share the registry policy, so they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AgentTests
{
    /// <summary>
    /// Expected at the start of a tagged subject; the tests check this with StartsWith and not with
    /// equality.
    /// </summary>
    private const string Prefix = "[RRR 2007 DEMO]";

    // A TNEF stream: TnefVersion, message MapiProperties (Subject "Quarterly report",
    // ReadReceiptRequested true, Importance 1), then an attachment's AttachRenderData.
    private const string Tnef =
        "eJ8+IjQSAQaQCAAEAAAAAAABAAEAAQOQBgA0AAAAAwAAAB4ANwABAAAAEQAAAFF1YXJ0ZXJseSBy\r\n" +
        "ZXBvcnQAAAAACwApAAEAAAADABcAAQAAAD8HAgKQBgAOAAAAAQD/////AAAAAAAAAAD9Aw==\r\n";

    // The same with ReadReceiptRequested false.
    private const string TnefNoReceipt =
        "eJ8+IjQSAQaQCAAEAAAAAAABAAEAAQOQBgA0AAAAAwAAAB4ANwABAAAAEQAAAFF1YXJ0ZXJseSBy\r\n" +
        "ZXBvcnQAAAAACwApAAAAAAADABcAAQAAAD4HAgKQBgAOAAAAAQD/////AAAAAAAAAAD9Aw==\r\n";

    // Cut off inside the first attribute's header.
    private const string TnefTruncated = "eJ8+IjQSAQaQCAAEAAAAAA==\r\n";

    /// <summary>
    /// Stops just after the TNEF part's headers and blank line, so a base64 stream plus "--b--"
    /// completes the part; three different streams are combined with it this way.
    /// </summary>
    private const string TnefPart =
        "Content-Type: multipart/mixed; boundary=b\r\n\r\n" +
        "--b\r\nContent-Type: text/plain\r\n\r\nbody\r\n" +
        "--b\r\nContent-Type: application/ms-tnef\r\nContent-Transfer-Encoding: base64\r\n\r\n";

    private const string TnefBody = TnefPart + Tnef + "--b--\r\n";

    private const string PlainBody = "Content-Type: text/plain\r\n\r\nbody\r\n";

    private const string ReportBody =
        "Content-Type: multipart/report; report-type=disposition-notification; boundary=b\r\n\r\n" +
        "--b\r\nContent-Type: text/plain\r\n\r\nread\r\n--b--\r\n";

    /// <summary>
    /// Each run gets a new GUID-named folder, so registry values from earlier runs cannot leak into
    /// this one.
    /// </summary>
    static AgentTests()
    {
        // Mono keeps HKLM under MONO_REGISTRY_PATH, read at the first registry access.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "rrr-tests-" + Guid.NewGuid().ToString("N")));
    }

    [Fact]
    public void Start_RoutesTheSampleThroughBothStages()
    {
        SetPolicy("All");
        string sample = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "message.eml"));

        // This is a single recipient with no accepted domains, so the All mode alone decides
        // whether to strip.
        MimeMessage output = Route(sample, new string[0], "alice@example.com");

        Assert.Equal(Prefix + "Quarterly figures", output.Subject);
        Assert.Null(output.Headers["Disposition-Notification-To"]);
        Assert.Null(output.Headers["X-RRR"]);
    }

    /// <summary>
    /// Tagging follows the request. A Return-Receipt-To header alone counts, as does a TNEF flag
    /// that is true. A false flag does not, and neither does a TNEF stream that cannot be read. A
    /// header still counts when the TNEF is cut off. A message that already carries X-RRR: true is
    /// not tagged. A report is not tagged, even with a header, because IsInterpersonalMessage is
    /// false for multipart/report.
    /// </summary>
    [Theory]
    [InlineData("Return-Receipt-To: a@example.org\r\n" + PlainBody, true)]
    [InlineData(TnefBody, true)]
    [InlineData(TnefPart + TnefNoReceipt + "--b--\r\n", false)]
    [InlineData(TnefPart + TnefTruncated + "--b--\r\n", false)]
    [InlineData("Disposition-Notification-To: a@example.org\r\n" + TnefPart + TnefTruncated + "--b--\r\n", true)]
    [InlineData(PlainBody, false)]
    [InlineData("X-RRR: true\r\n" + PlainBody, false)]
    [InlineData("Disposition-Notification-To: a@example.org\r\n" + ReportBody, false)]
    public void Submission_TagsOnlyAnInterpersonalRequest(string rest, bool tagged)
    {
        SetPolicy("All");

        MimeMessage output = Route(Message(rest), new string[0], "bob@example.com");

        Assert.Equal(tagged, output.Subject.StartsWith(Prefix));
        Assert.Null(output.Headers["X-RRR"]);
    }

    [Fact]
    public void All_StripsEveryRequestAndTheTnefFlag()
    {
        SetPolicy("All");
        string[] requests = { "Disposition-Notification-To", "Return-Receipt-To", "Receipt-Requested-To", "X-Confirm-Reading-To" };
        string headers = string.Concat(requests.Select(name => name + ": a@example.org\r\n"));

        // All four request headers and the TNEF flag are present together, so both ways of
        // stripping run on the same message.
        MimeMessage output = Route(Message(headers + TnefBody), new string[0], "bob@example.com");

        Assert.Equal(Prefix + "Hello", output.Subject);
        Assert.All(requests, name => Assert.Null(output.Headers[name]));

        List<TnefAttributeTag> attributes = new List<TnefAttributeTag>();
        string subject = null;
        List<bool> readReceipts = new List<bool>();
        // MimeKit loads an application/ms-tnef part as a TnefPart, so Single also checks that the
        // rewrite left exactly one such part.
        using (TnefReader reader = new TnefReader(output.BodyParts.OfType<MimePart>().Single(p => p is TnefPart).Content.Open()))
        {
            while (reader.ReadNextAttribute())
            {
                attributes.Add(reader.AttributeTag);
                // Only MapiProperties attributes are walked property by property;
                // ReadNextAttribute moves past the other attributes.
                while (reader.AttributeTag == TnefAttributeTag.MapiProperties && reader.TnefPropertyReader.ReadNextProperty())
                {
                    TnefPropertyReader property = reader.TnefPropertyReader;
                    if (property.PropertyTag.Id == TnefPropertyId.Subject)
                    {
                        subject = property.ReadValueAsString();
                    }
                    else if (property.PropertyTag.Id == TnefPropertyId.ReadReceiptRequested)
                    {
                        readReceipts.Add(property.ReadValueAsBoolean());
                    }
                }
            }

            // Compliant means the rewritten attributes' lengths and checksums read back without
            // error.
            Assert.Equal(TnefComplianceStatus.Compliant, reader.ComplianceStatus);
        }

        Assert.Equal("TnefVersion,MapiProperties,AttachRenderData", string.Join(",", attributes));
        Assert.Equal("Quarterly report", subject);
        // Exactly one ReadReceiptRequested is expected, and it is false: the flag must be changed
        // in place, not added as a second property.
        Assert.Equal(new[] { false }, readReceipts);
    }

    [Fact]
    public void All_SeveralRecipients_OnlyTheTagGoes()
    {
        SetPolicy("All");

        // With two envelope recipients, the request header stays and the subject gets no prefix,
        // yet X-RRR must still not reach the output.
        MimeMessage output = Route(Message("Disposition-Notification-To: a@example.org\r\n" + PlainBody), new string[0], "bob@example.com", "carol@example.com");

        Assert.Equal("Hello", output.Subject);
        Assert.Equal("a@example.org", output.Headers["Disposition-Notification-To"]);
        Assert.Null(output.Headers["X-RRR"]);
    }

    [Theory]
    [InlineData("bob@Example.COM", true)]
    [InlineData("bob@example.net", false)]
    public void Internal_StripsOnlyForAnAcceptedDomain(string recipient, bool stripped)
    {
        SetPolicy("Internal");

        MimeMessage output = Route(Message("Disposition-Notification-To: a@example.org\r\n" + PlainBody), new[] { "example.com" }, recipient);

        Assert.Equal(stripped, output.Headers["Disposition-Notification-To"] == null);
    }

    [Theory]
    [InlineData("alice@example.com", true)]
    [InlineData("bob@example.com", false)]
    [InlineData("nobody@example.com", false)]
    public void GroupMembers_StripsOnlyForADirectMember(string recipient, bool stripped)
    {
        // MODE is removed and the group DNs differ in case. Alice's memberOf,
        // CN=Sales,OU=Groups,DC=example,DC=com, matches the second DN only if the comparison
        // ignores case. Bob is in Support, and nobody has no entry at all.
        SetPolicy(null, "CN=Managers,OU=Groups,DC=example,DC=com", "cn=sales,ou=groups,dc=example,dc=com");
        string ldif = Path.GetTempFileName();
        File.WriteAllText(ldif,
            "dn:\ndnsHostName: gc.example.com\n\n" +
            "dn: CN=Alice,DC=example,DC=com\nproxyAddresses: SMTP:alice@example.com\nmemberOf: CN=Sales,OU=Groups,DC=example,DC=com\n\n" +
            "dn: CN=Bob,DC=example,DC=com\nproxyAddresses: SMTP:bob@example.com\nmemberOf: CN=Support,OU=Groups,DC=example,DC=com\n");
        Environment.SetEnvironmentVariable("GC_LDIF", ldif);

        MimeMessage output = Route(Message("Disposition-Notification-To: a@example.org\r\n" + PlainBody), new string[0], recipient);

        Assert.Equal(stripped, output.Headers["Disposition-Notification-To"] == null);
        File.Delete(ldif);
    }

    [Fact]
    public void GroupMembers_UnreachableDirectory_KeepsTheRequest()
    {
        SetPolicy(null, "CN=Sales,OU=Groups,DC=example,DC=com");
        // The file does not exist, so reading the directory throws; the request must survive that
        // failure.
        Environment.SetEnvironmentVariable("GC_LDIF", Path.Combine(Path.GetTempPath(), "rrr-missing.ldif"));

        MimeMessage output = Route(Message("Disposition-Notification-To: a@example.org\r\n" + PlainBody), new string[0], "alice@example.com");

        Assert.Equal("a@example.org", output.Headers["Disposition-Notification-To"]);
    }

    /// <summary>
    /// Sets MODE (removed when null, which leaves the default) and GROUPDN.
    /// </summary>
    private static void SetPolicy(string mode, params string[] groupDns)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\GarnoVo\RRR"))
        {
            if (mode == null)
            {
                // Passing false means no exception is thrown when MODE is already absent.
                key.DeleteValue("MODE", false);
            }
            else
            {
                key.SetValue("MODE", new[] { mode }, RegistryValueKind.MultiString);
            }

            // GROUPDN is always written, as an empty array when no DNs are given, so a value from
            // an earlier test never remains.
            key.SetValue("GROUPDN", groupDns, RegistryValueKind.MultiString);
        }
    }

    private static string Message(string rest)
    {
        // The rest argument supplies any extra headers and then the Content-Type block, including
        // the blank line before the body. For example, Message(PlainBody) gives four header lines
        // and then "body".
        return "From: a@example.org\r\nTo: b@example.com\r\nSubject: Hello\r\n" + rest;
    }

    /// <summary>
    /// Routes the message as the transport does, through the factory's agent, and reads back
    /// what leaves categorization.
    /// </summary>
    private static MimeMessage Route(string message, string[] acceptedDomains, params string[] recipients)
    {
        RoutingAgent agent = new RRR2007RoutingAgentFactory().CreateAgent(new SmtpServer(acceptedDomains));
        // ASCII is enough because every test message here is plain ASCII.
        MailItem mailItem = new MailItem(new MemoryStream(Encoding.ASCII.GetBytes(message)), recipients);
        agent.Route(mailItem);
        MemoryStream output = new MemoryStream();
        mailItem.WriteTo(output);
        // MimeKit loads from the current position, which is at the end after WriteTo.
        output.Position = 0;
        return MimeMessage.Load(output);
    }
}
