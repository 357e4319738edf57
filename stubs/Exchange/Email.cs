// Stand-in for the transport's EmailMessage: a view over a MimeKit message.
using System;
using System.Linq;
using Microsoft.Exchange.Data.ContentTypes;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    /// <summary>
    /// A view over a MimeKit message: the subject and Disposition-Notification-To read and write
    /// its headers, and the TNEF part is the first body part whose content type is
    /// application/ms-tnef. A multipart/report body counts as not interpersonal.
    /// </summary>
    public class EmailMessage
    {
        private const string DispositionNotificationToHeader = "Disposition-Notification-To";

        private readonly MimeKit.MimeMessage message;

        internal EmailMessage(MimeKit.MimeMessage message)
        {
            this.message = message;
            MimeDocument = new MimeDocument(message);
        }

        public MimeDocument MimeDocument { get; private set; }

        /// <summary>
        /// False for a report (multipart/report), true otherwise.
        /// </summary>
        public bool IsInterpersonalMessage
        {
            get { return !IsType(message.Body, ContentTypeNames.Report); }
        }

        public string Subject
        {
            get { return message.Subject; }
            set { message.Subject = value; }
        }

        /// <summary>
        /// The Disposition-Notification-To address, or null; setting null removes the header.
        /// </summary>
        public EmailRecipient DispositionNotificationTo
        {
            get
            {
                string value = message.Headers[DispositionNotificationToHeader];
                return value == null ? null : new EmailRecipient(MimeKit.MailboxAddress.Parse(value).Address);
            }

            set
            {
                if (value == null)
                {
                    message.Headers.RemoveAll(DispositionNotificationToHeader);
                }
                else
                {
                    message.Headers[DispositionNotificationToHeader] = value.SmtpAddress;
                }
            }
        }

        /// <summary>
        /// The application/ms-tnef part, or null.
        /// </summary>
        public MimePart TnefPart
        {
            get
            {
                MimeKit.MimePart part = message.BodyParts.OfType<MimeKit.MimePart>().FirstOrDefault(p => IsType(p, ContentTypeNames.Tnef));
                return part == null ? null : new MimePart(part.Headers, part);
            }
        }

        private static bool IsType(MimeKit.MimeEntity entity, string mimeType)
        {
            return entity != null && entity.ContentType.MimeType.Equals(mimeType, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class EmailRecipient
    {
        public EmailRecipient(string smtpAddress)
        {
            SmtpAddress = smtpAddress;
        }

        public string SmtpAddress { get; private set; }
    }
}

namespace Microsoft.Exchange.Data.ContentTypes
{
    public static class ContentTypeNames
    {
        public const string Tnef = "application/ms-tnef";

        public const string Report = "multipart/report";
    }
}
