/*
 * Holds a mail's body, format and attachments as a DataContract object and converts it to and from
 * the serializer's XML bytes. Read loads such bytes from a file and gives null on any failure.
 * FromBytes and ToBytes throw instead, leaving the handling to their callers. Each call makes a
 * new serializer, so no state is shared between uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;

namespace OathMail.Client
{
    /// <summary>
    /// A mail's readable content: body, format (0 unspecified, 1 plain, 2 HTML, 3 RTF) and attachments.
    /// </summary>
    [DataContract]
    public class EmailStorage
    {
        [DataMember] public string Body { get; set; }
        [DataMember] public int Format { get; set; }
        [DataMember] public List<AttachmentStorage> Attachments { get; set; }

        /// <summary>Reads a file written by OMPClient (EncryptMessage's mailPath, DecryptMessage's copy); null when unreadable.</summary>
        public static EmailStorage Read(string path)
        {
            try
            {
                // A missing file, an access error or bytes that do not deserialize all end in the
                // catch below.
                return FromBytes(File.ReadAllBytes(path));
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static EmailStorage FromBytes(byte[] data)
        {
            // ReadObject throws on malformed XML or on a root element that does not match
            // EmailStorage's contract.
            using (var s = new MemoryStream(data))
                return (EmailStorage)new DataContractSerializer(typeof(EmailStorage)).ReadObject(s);
        }

        internal byte[] ToBytes()
        {
            using (var s = new MemoryStream())
            {
                // Writes XML, which FromBytes and Read accept back.
                new DataContractSerializer(typeof(EmailStorage)).WriteObject(s, this);
                return s.ToArray();
            }
        }
    }

    [DataContract]
    public class AttachmentStorage
    {
        [DataMember] public string DisplayName { get; set; }
        /// <summary>
        /// Raw attachment content. DataContractSerializer writes a byte array as base64 text inside
        /// the XML.
        /// </summary>
        [DataMember] public byte[] Bytes { get; set; }
    }
}
