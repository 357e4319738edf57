/*
 * Supplies the transport with a routing agent: each CreateAgent call builds a new SRoutingAgent
 * bound to the given server, which hooks its own message events.
 */
using Microsoft.Exchange.Data;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Routing;

namespace RRR2007RoutingAgent
{
    public class RRR2007RoutingAgentFactory : RoutingAgentFactory
    {
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            return new SRoutingAgent(server);
        }
    }
}
