// Stand-in for the transport's TNEF API. Reading hands on to MimeKit.Tnef; MimeKit has no TNEF
// writer, so TnefWriter writes the format itself: the signature and key, then each attribute as
// level, tag, length, data and checksum.
using System;
using System.IO;

namespace Microsoft.Exchange.Data.ContentTypes.Tnef
{
    public enum TnefAttributeTag
    {
        MapiProperties = (int)MimeKit.Tnef.TnefAttributeTag.MapiProperties,
    }

    public enum TnefAttributeLevel
    {
        Message = (int)MimeKit.Tnef.TnefAttributeLevel.Message,
    }

    /// <summary>
    /// A MAPI property tag: the property id in the high 16 bits, its type in the low.
    /// </summary>
    public enum TnefPropertyTag
    {
        ReadReceiptRequested = (int)MimeKit.Tnef.TnefPropertyId.ReadReceiptRequested << 16 | (int)MimeKit.Tnef.TnefPropertyType.Boolean,
    }

    [Flags]
    public enum TnefWriterFlags
    {
        NoStandardAttributes = 1,
    }

    /// <summary>
    /// Reads from a copy of the stream, which gives the property reader each property's bytes;
    /// Close closes the stream.
    /// </summary>
    public class TnefReader : IDisposable
    {
        internal readonly MimeKit.Tnef.TnefReader Inner;
        private readonly Stream stream;
        private readonly byte[] data;

        public TnefReader(Stream stream)
        {
            this.stream = stream;
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            data = copy.ToArray();
            Inner = new MimeKit.Tnef.TnefReader(new MemoryStream(data));
        }

        public short AttachmentKey
        {
            get { return Inner.AttachmentKey; }
        }

        public TnefAttributeTag AttributeTag
        {
            get { return (TnefAttributeTag)Inner.AttributeTag; }
        }

        public TnefPropertyReader PropertyReader
        {
            get { return new TnefPropertyReader(Inner, data); }
        }

        public bool ReadNextAttribute()
        {
            return Inner.ReadNextAttribute();
        }

        /// <summary>
        /// The current attribute's data as it was, up to the end of the stream.
        /// </summary>
        internal byte[] RawAttribute()
        {
            int offset = Inner.AttributeRawValueStreamOffset;
            byte[] attribute = new byte[Math.Min(Inner.AttributeRawValueLength, data.Length - offset)];
            Array.Copy(data, offset, attribute, 0, attribute.Length);
            return attribute;
        }

        public void Close()
        {
            Inner.Close();
            stream.Close();
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class TnefPropertyReader
    {
        internal readonly MimeKit.Tnef.TnefReader Reader;
        private readonly byte[] data;
        private int start;

        internal TnefPropertyReader(MimeKit.Tnef.TnefReader reader, byte[] data)
        {
            Reader = reader;
            this.data = data;
        }

        public TnefPropertyTag PropertyTag
        {
            get
            {
                MimeKit.Tnef.TnefPropertyTag tag = Reader.TnefPropertyReader.PropertyTag;
                return (TnefPropertyTag)((int)tag.Id << 16 | (int)tag.TnefType);
            }
        }

        public bool ReadNextProperty()
        {
            SkipValues();
            start = Reader.StreamOffset;
            return Reader.TnefPropertyReader.ReadNextProperty();
        }

        public bool ReadValueAsBool()
        {
            return Reader.TnefPropertyReader.ReadValueAsBoolean();
        }

        /// <summary>
        /// The current property as it was written: tag, name, value count and values.
        /// </summary>
        internal byte[] RawProperty()
        {
            SkipValues();
            byte[] property = new byte[Reader.StreamOffset - start];
            Array.Copy(data, start, property, 0, property.Length);
            return property;
        }

        /// <summary>
        /// Moves past the current property's values, so the reader stands at the next property.
        /// </summary>
        private void SkipValues()
        {
            while (Reader.TnefPropertyReader.ReadNextValue())
            {
            }
        }
    }

    /// <summary>
    /// Writes only the attributes it is given. A MapiProperties attribute begun by StartAttribute
    /// collects properties until the next attribute or Close writes it: the property count, then
    /// the properties.
    /// </summary>
    public class TnefWriter
    {
        private readonly BinaryWriter output;
        private TnefAttributeTag tag;
        private TnefAttributeLevel level;
        private MemoryStream properties;
        private int propertyCount;

        public TnefWriter(Stream stream, short attachmentKey, int messageCodepage, TnefWriterFlags flags)
        {
            output = new BinaryWriter(stream);
            output.Write(0x223E9F78);
            output.Write(attachmentKey);
        }

        public void StartAttribute(TnefAttributeTag tag, TnefAttributeLevel level)
        {
            FinishAttribute();
            this.tag = tag;
            this.level = level;
            properties = new MemoryStream();
            propertyCount = 0;
        }

        /// <summary>
        /// Copies the reader's current property as it was.
        /// </summary>
        public void WriteProperty(TnefPropertyReader reader)
        {
            byte[] property = reader.RawProperty();
            properties.Write(property, 0, property.Length);
            propertyCount++;
        }

        public void WriteProperty(TnefPropertyTag tag, bool value)
        {
            BinaryWriter writer = new BinaryWriter(properties);
            // Type, then id, each 16 bits little-endian; a boolean value takes four bytes.
            writer.Write((int)tag);
            writer.Write(value ? 1 : 0);
            propertyCount++;
        }

        /// <summary>
        /// Copies the reader's current attribute unchanged.
        /// </summary>
        public void WriteAttribute(TnefReader reader)
        {
            FinishAttribute();
            WriteAttribute((int)reader.Inner.AttributeLevel, (int)reader.Inner.AttributeTag, reader.RawAttribute());
        }

        public void Close()
        {
            FinishAttribute();
            output.Close();
        }

        private void FinishAttribute()
        {
            if (properties == null)
            {
                return;
            }

            MemoryStream data = new MemoryStream();
            data.Write(BitConverter.GetBytes(propertyCount), 0, 4);
            properties.WriteTo(data);
            WriteAttribute((int)level, (int)tag, data.ToArray());
            properties = null;
        }

        private void WriteAttribute(int attributeLevel, int attributeTag, byte[] data)
        {
            int checksum = 0;
            foreach (byte b in data)
            {
                checksum += b;
            }

            output.Write((byte)attributeLevel);
            output.Write(attributeTag);
            output.Write(data.Length);
            output.Write(data);
            output.Write((ushort)checksum);
        }
    }
}
