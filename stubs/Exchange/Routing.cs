// Stand-in for the transport's routing agent API: the host gets an agent from its factory and
// hands each MailItem to Route, which raises the submitted, then the categorized event, as the
// transport does.
using System;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);
    }

    public delegate void SubmittedMessageEventHandler(SubmittedMessageEventSource source, QueuedMessageEventArgs e);

    public delegate void CategorizedMessageEventHandler(CategorizedMessageEventSource source, QueuedMessageEventArgs e);

    public class SubmittedMessageEventSource
    {
    }

    public class CategorizedMessageEventSource
    {
    }

    public class QueuedMessageEventArgs : EventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }
    }

    public abstract class RoutingAgent
    {
        protected event SubmittedMessageEventHandler OnSubmittedMessage;

        protected event CategorizedMessageEventHandler OnCategorizedMessage;

        /// <summary>
        /// Raises the submitted, then the categorized event for the item.
        /// </summary>
        public void Route(MailItem mailItem)
        {
            QueuedMessageEventArgs e = new QueuedMessageEventArgs(mailItem);
            if (OnSubmittedMessage != null)
            {
                OnSubmittedMessage(new SubmittedMessageEventSource(), e);
            }

            if (OnCategorizedMessage != null)
            {
                OnCategorizedMessage(new CategorizedMessageEventSource(), e);
            }
        }
    }
}
