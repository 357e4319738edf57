// Stand-in for the transport's mail item, envelope and server types: a MailItem is parsed from a
// message stream (MimeKit) with its envelope recipients, and the host writes it back out.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    public class MailItem
    {
        private readonly MimeKit.MimeMessage mime;

        public MailItem(Stream message, IEnumerable<string> recipients)
        {
            mime = MimeKit.MimeMessage.Load(message);
            Message = new EmailMessage(mime);
            Recipients = recipients.Select(r => new EnvelopeRecipient(new RoutingAddress(r))).ToList();
        }

        public EmailMessage Message { get; private set; }

        public IList<EnvelopeRecipient> Recipients { get; private set; }

        public void WriteTo(Stream output)
        {
            mime.WriteTo(output);
        }
    }

    public class EnvelopeRecipient
    {
        public EnvelopeRecipient(RoutingAddress address)
        {
            Address = address;
        }

        public RoutingAddress Address { get; private set; }
    }

    /// <summary>
    /// An SMTP address, local@domain.
    /// </summary>
    public class RoutingAddress
    {
        private readonly string address;

        public RoutingAddress(string address)
        {
            this.address = address;
        }

        public string DomainPart
        {
            get { return address.Substring(address.LastIndexOf('@') + 1); }
        }

        public override string ToString()
        {
            return address;
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public class SmtpServer
    {
        /// <summary>
        /// The server's accepted domains, all of them in the corporation.
        /// </summary>
        public SmtpServer(IEnumerable<string> acceptedDomains)
        {
            AcceptedDomains = new AcceptedDomainCollection(acceptedDomains.Select(d => new AcceptedDomain(d, true)));
        }

        public AcceptedDomainCollection AcceptedDomains { get; private set; }
    }
}

namespace Microsoft.Exchange.Data
{
    public class AcceptedDomain
    {
        public AcceptedDomain(string name, bool isInCorporation)
        {
            Name = name;
            IsInCorporation = isInCorporation;
        }

        public string Name { get; private set; }

        public bool IsInCorporation { get; private set; }
    }

    public class AcceptedDomainCollection
    {
        private readonly List<AcceptedDomain> domains;

        public AcceptedDomainCollection(IEnumerable<AcceptedDomain> domains)
        {
            this.domains = domains.ToList();
        }

        /// <summary>
        /// The accepted domain of that name, case-insensitive, or null.
        /// </summary>
        public AcceptedDomain Find(string domainName)
        {
            return domains.FirstOrDefault(d => string.Equals(d.Name, domainName, System.StringComparison.OrdinalIgnoreCase));
        }
    }
}
