// Stand-in for the mail transport service: loads the agent from its factory, routes one message
// through it and writes the message as it leaves categorization to standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using RRR2007RoutingAgent;

public static class Program
{
    public static int Main(string[] args)
    {
        List<string> acceptedDomains = new List<string>();
        int next = 0;
        while (next + 1 < args.Length && args[next] == "--accepted-domain")
        {
            acceptedDomains.Add(args[next + 1]);
            next += 2;
        }

        if (args.Length - next < 2)
        {
            Console.Error.WriteLine("usage: TransportHost [--accepted-domain DOMAIN]... MESSAGE_FILE RECIPIENT...");
            return 2;
        }

        RoutingAgent agent = new RRR2007RoutingAgentFactory().CreateAgent(new SmtpServer(acceptedDomains));
        MailItem mailItem;
        using (Stream input = File.OpenRead(args[next]))
        {
            mailItem = new MailItem(input, args.Skip(next + 1));
        }

        agent.Route(mailItem);
        using (Stream output = Console.OpenStandardOutput())
        {
            mailItem.WriteTo(output);
        }

        return 0;
    }
}
