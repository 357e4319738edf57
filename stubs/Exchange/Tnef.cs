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

    public class TnefReader
    {
        internal readonly MimeKit.Tnef.TnefReader Inner;

        public TnefReader(Stream stream)
        {
            Inner = new MimeKit.Tnef.TnefReader(stream);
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
            get { return new TnefPropertyReader(Inner); }
        }

        public bool ReadNextAttribute()
        {
            return Inner.ReadNextAttribute();
        }

        public void Close()
        {
            Inner.Close();
        }
    }

    public class TnefPropertyReader
    {
        internal readonly MimeKit.Tnef.TnefReader Reader;

        internal TnefPropertyReader(MimeKit.Tnef.TnefReader reader)
        {
            Reader = reader;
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
            return Reader.TnefPropertyReader.ReadNextProperty();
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
        /// Copies every property of the reader's current attribute as it was.
        /// </summary>
        public void WriteAllProperties(TnefPropertyReader reader)
        {
            byte[] data = RawValue(reader.Reader);
            propertyCount += BitConverter.ToInt32(data, 0);
            properties.Write(data, 4, data.Length - 4);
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
            WriteAttribute((int)reader.Inner.AttributeLevel, (int)reader.Inner.AttributeTag, RawValue(reader.Inner));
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

        /// <summary>
        /// The current attribute's data. For an attribute of properties the reader has already
        /// taken the leading count (rows, for the recipient table), so it is put back first.
        /// </summary>
        private static byte[] RawValue(MimeKit.Tnef.TnefReader reader)
        {
            MemoryStream data = new MemoryStream();
            if (reader.StreamOffset > reader.AttributeRawValueStreamOffset)
            {
                MimeKit.Tnef.TnefPropertyReader properties = reader.TnefPropertyReader;
                bool rows = reader.AttributeTag == MimeKit.Tnef.TnefAttributeTag.RecipientTable;
                data.Write(BitConverter.GetBytes(rows ? properties.RowCount : properties.PropertyCount), 0, 4);
            }

            byte[] buffer = new byte[4096];
            int count;
            while ((count = reader.ReadAttributeRawValue(buffer, 0, buffer.Length)) > 0)
            {
                data.Write(buffer, 0, count);
            }

            return data.ToArray();
        }
    }
}
