// Stand-in for the transport's MIME document API: headers and part content are those of the
// MimeKit message underneath, so changes show when the message is written out.
using System;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Common;
using Microsoft.Exchange.Data.Mime.Decoding;

namespace Microsoft.Exchange.Data.Mime
{
    public class MimeDocument
    {
        internal MimeDocument(MimeKit.MimeMessage message)
        {
            RootPart = new MimePart(message.Headers, message.Body as MimeKit.MimePart);
        }

        public MimePart RootPart { get; private set; }
    }

    public class MimePart
    {
        private readonly MimeKit.MimePart content;

        internal MimePart(MimeKit.HeaderList headers, MimeKit.MimePart content)
        {
            Headers = new HeaderList(headers);
            this.content = content;
        }

        public HeaderList Headers { get; private set; }

        public ContentTransferEncoding ContentTransferEncoding
        {
            get { return (ContentTransferEncoding)content.ContentTransferEncoding; }
        }

        /// <summary>
        /// The decoded content.
        /// </summary>
        public Stream GetContentReadStream()
        {
            return content.Content.Open();
        }

        /// <summary>
        /// What is written replaces the part's content, sent in the given encoding, on Close.
        /// </summary>
        public Stream GetContentWriteStream(ContentTransferEncoding encoding)
        {
            return new ContentWriteStream(data =>
            {
                content.Content = new MimeKit.MimeContent(new MemoryStream(data));
                content.ContentTransferEncoding = (MimeKit.ContentEncoding)encoding;
            });
        }
    }

    public class HeaderList
    {
        private readonly MimeKit.HeaderList headers;

        internal HeaderList(MimeKit.HeaderList headers)
        {
            this.headers = headers;
        }

        /// <summary>
        /// The first header of that name, or null.
        /// </summary>
        public Header FindFirst(string name)
        {
            MimeKit.Header header = headers.FirstOrDefault(h => h.Field.Equals(name, StringComparison.OrdinalIgnoreCase));
            return header == null ? null : Header.Wrap(header);
        }

        public void RemoveAll(string name)
        {
            headers.RemoveAll(name);
        }

        public void AppendChild(Header header)
        {
            headers.Add(header.Inner);
        }

        public void RemoveChild(Header header)
        {
            headers.Remove(header.Inner);
        }
    }

    public class Header
    {
        private static readonly string[] AddressHeaderNames =
            { "Disposition-Notification-To", "Return-Receipt-To", "Receipt-Requested-To", "X-Confirm-Reading-To" };

        internal readonly MimeKit.Header Inner;

        internal Header(MimeKit.Header inner)
        {
            Inner = inner;
        }

        public string Value
        {
            get { return Inner.Value; }
            set { Inner.Value = value; }
        }

        public static Header Create(string name)
        {
            return Wrap(new MimeKit.Header(name, string.Empty));
        }

        internal static Header Wrap(MimeKit.Header header)
        {
            bool isAddress = AddressHeaderNames.Contains(header.Field, StringComparer.OrdinalIgnoreCase);
            return isAddress ? new AddressHeader(header) : new Header(header);
        }
    }

    public class AddressHeader : Header
    {
        internal AddressHeader(MimeKit.Header inner)
            : base(inner)
        {
        }
    }
}

namespace Microsoft.Exchange.Data.Mime.Decoding
{
    /// <summary>
    /// A content transfer encoding, carrying MimeKit.ContentEncoding's values.
    /// </summary>
    public enum ContentTransferEncoding
    {
    }
}

namespace Microsoft.Exchange.Data.Common
{
    /// <summary>
    /// A memory stream that hands its bytes to a callback when it is closed.
    /// </summary>
    public class ContentWriteStream : MemoryStream
    {
        private Action<byte[]> onClose;

        public ContentWriteStream(Action<byte[]> onClose)
        {
            this.onClose = onClose;
        }

        protected override void Dispose(bool disposing)
        {
            if (onClose != null)
            {
                Action<byte[]> handler = onClose;
                onClose = null;
                handler(ToArray());
            }

            base.Dispose(disposing);
        }
    }
}
