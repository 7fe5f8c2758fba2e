/*
 * Builds SNMPv1 trap messages in BER encoding and sends them as UDP datagrams to port 162 on each
 * target. Callers create a trap with its enterprise OID, optionally change community and trap ids,
 * queue bindings with addVariable, then call sendTrap. formatTrap nests the parts: each binding is
 * an OID-value SEQUENCE, the bindings form a SEQUENCE inside the 0xA4 trap PDU, and version,
 * community and PDU are wrapped in one outer SEQUENCE. Every element is written as tag, length and
 * content into a ByteBuffer.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Net;
using System.Net.Mail;

namespace ixtaNex.FrontEnds
{
    public class SnmpTrap
    {
        #region Constants

        /// <summary>
        /// Universal BER tags for INTEGER, OCTET STRING, NULL, OBJECT IDENTIFIER and SEQUENCE.
        /// </summary>
        public const int ASN1_Integer		= 0x02;
        public const int ASN1_OctetString	= 0x04;
        public const int ASN1_PlaceHolder	= 0x05;
        public const int ASN1_ObjectId		= 0x06;
        public const int ASN1_Sequence 		= 0x30;

        /// <summary>
        /// Application-class tags of the SNMP SMI types.
        /// </summary>
        public const int ASN1_IpAddress		= 0x40;
        public const int ASN1_Counter32		= 0x41;
        public const int ASN1_Gauge32		= 0x42;
        public const int ASN1_TimeTicks		= 0x43;
        public const int ASN1_Opaque		= 0x45;
        public const int ASN1_Counter64		= 0x46;
        /// <summary>
        /// 0x80 is also used as the high-bit mask in putOid and putLength.
        /// </summary>
        private const int ASN1_NoSuchObject	= 0x80;
        private const int ASN1_NoSuchInstance	= 0x81;
        private const int ASN1_EndOfMibView	= 0x82;
        /// <summary>
        /// Context tag of the SNMPv1 Trap-PDU.
        /// </summary>
        private const int ASN1_TrapCmd		= 0xa4;
        
        private const int SNMP_PORT = 162;

        #endregion
        /// <summary>
        /// Nothing assigns version, so it stays 0, the SNMPv1 version number.
        /// </summary>
        private int version;
        /// <summary>
        /// Enterprise OID written first in the PDU, as dotted text with or without a leading dot.
        /// </summary>
        private string _trapId;
        private int	_genericId;
        private int	_specificId;
        private string	_communityName;
        /// <summary>
        /// Agent address for the PDU; null until the first sendTrap resolves it, then reused.
        /// </summary>
        private string ipAddress;

        /// <summary>
        /// Parallel lists: entry i of each forms one variable binding, in the order added.
        /// </summary>
        ArrayList oids = new ArrayList();
        ArrayList types = new ArrayList();
        ArrayList values = new ArrayList();

        public SnmpTrap(string trapId)
        {
            _trapId = trapId;

            _communityName = "public";
            _genericId = 6;
            _specificId = 1;

            ipAddress = null;
        }

        public string communityName
        {
            get { return _communityName; }
            set { _communityName = value; }
        }

        public int genericId
        {
            get { return _genericId; }
            set { _genericId = value; }
        }

        public int specificId
        {
            get { return _specificId; }
            set { _specificId = value; }
        }

        /// <summary>
        /// Nothing is checked here; the value is parsed only in formatTrap, so for example type
        /// ASN1_Counter32 with value "abc" fails with a FormatException when sendTrap runs.
        /// </summary>
        public void addVariable(String oid, int type, string value)
        {
            // ex. oid "1.3.6.1.4.2.30" : missing leading "."
            oids.Add(oid);
            types.Add(type);
            values.Add(value);
        }

        public void sendTrap(string[] targets)
        {
            if (ipAddress == null)
            {
                try
                {
                    IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                    IPAddress[] ipAddresses = host.AddressList;
                    // Starts with the first address of any family, then prefers the first IPv4
                    // address if there is one; an empty address list throws.
                    ipAddress = ipAddresses[0].ToString();
                    foreach (IPAddress address in ipAddresses)
                    {
                        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            ipAddress = address.ToString();
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    throw e;
                }
            }

            // Encoded once; the same bytes go to every target.
            byte[] bytes = formatTrap();

            foreach (string target in targets)
            {
                try
                {
                    System.Net.Sockets.UdpClient _trapSender = new System.Net.Sockets.UdpClient();
                    // Connect only fixes the default remote endpoint for Send; a target may be a
                    // host name or an address.
                    _trapSender.Connect(target, SNMP_PORT);
                    _trapSender.Send(bytes, bytes.Length);
                }
                catch (Exception e)
                {
                    // The first target that fails ends the loop, so later targets receive nothing.
                    throw e;
                }
            }
        }

        // internal jobs
        private byte[] formatTrap()
        {
            ArrayList al = new ArrayList();
            // Version and the integers below pass through a string because encodeInt takes text.
            al.Add(encodeInt(string.Format("{0}", version)));
            al.Add(encodeString(_communityName));

            ArrayList pdu = new ArrayList();
			//bug 11714: all VE4 events are using same oid. which cannot spot down the ts that emit
			//           the event. 
            pdu.Add(encodeObjectId(_trapId));

            //// Generic Trap
            pdu.Add(encodeIpAddress(ipAddress));
            pdu.Add(encodeInt(string.Format("{0}", _genericId)));
            pdu.Add(encodeInt(string.Format("{0}", _specificId)));
            // The time stamp is always 29 ticks; generic 6 and specific 1 are the constructor
            // defaults.
            pdu.Add(encodeTimeTicks(string.Format("{0}", 29)));


            ArrayList vars = new ArrayList();

            // Enterprise Specific Trap.
            // Encode OIDs and Values
            for (int i = 0; i < oids.Count; i++)
            {
                ArrayList var = new ArrayList();
                var.Add(encodeObjectId((string)oids[i]));

                // Placeholder, no-such-object and end-of-mib-view types add an empty value of that
                // type. Other unknown types add no value bytes, so the varbind holds only the OID.
                switch ((int)types[i])
                {
                    case ASN1_Integer:
                        var.Add(encodeInt((string)values[i])); break;

                    case ASN1_OctetString:
                        var.Add(encodeString((string)values[i])); break;

                    case ASN1_ObjectId:
                        var.Add(encodeObjectId((string)values[i])); break;

                    case ASN1_IpAddress:
                        var.Add(encodeIpAddress((string)values[i])); break;

                    case ASN1_Counter32:
                        var.Add(encodeCounter32((string)values[i])); break;

                    case ASN1_Gauge32:
                        var.Add(encodeGauge32((string)values[i])); break;

                    case ASN1_TimeTicks:
                        var.Add(encodeTimeTicks((string)values[i])); break;

                    // Opaque values are written with the OctetString tag 0x04.
                    case ASN1_Opaque:
                        var.Add(encodeString((string)values[i])); break;

                    // Counter64 is parsed as a 32-bit int and tagged INTEGER, so values beyond
                    // Int32 throw an OverflowException.
                    case ASN1_Counter64:
                        var.Add(encodeInt((string)values[i])); break;

                    case ASN1_PlaceHolder:
                        var.Add(encodeEmpty(ASN1_PlaceHolder)); break;

                    case ASN1_NoSuchObject:
                        var.Add(encodeEmpty(ASN1_NoSuchObject)); break;

                    case ASN1_EndOfMibView:
                        var.Add(encodeEmpty(ASN1_EndOfMibView)); break;
                }
				
                // Each binding is wrapped as SEQUENCE { OID, value }.
                vars.Add(encodeSequence(ASN1_Sequence, var));
            }

            ByteBuffer partVars = encodeSequence(ASN1_Sequence, vars);
            pdu.Add(partVars);

            // Format SNMP Trap
            // Version, Community and the Command (trap)
            al.Add(encodeSequence(ASN1_TrapCmd, pdu));

            // Wrap everything in one sequence
            ByteBuffer partTrap = encodeSequence(ASN1_Sequence, al);

            return partTrap.getBytes();
        }

        /// <summary>
        /// Sums the payload lengths first because BER puts the length before the content. Example:
        /// parts of 3 and 5 bytes give 0x30 0x08 followed by those 8 bytes.
        /// </summary>
        private ByteBuffer encodeSequence(int tag, ArrayList payload)
        {
            int ln = 0;
            for (int i = 0; i < payload.Count; i++)
                ln += ((ByteBuffer)payload[i]).Length;

            ByteBuffer buf = new ByteBuffer();
            putTag(buf, tag);
            putLength(buf, ln);
            for (int i = 0; i < payload.Count; i++)
                buf.append((ByteBuffer)payload[i]);

            return buf;
        }

        private ByteBuffer encodeInt(string value)
        {
            return encodeIntValue(SnmpTrap.ASN1_Integer, Convert.ToInt32(value));
        }

        /// <summary>
        /// Tag with zero length and no content, e.g. 0x05 0x00 for the placeholder.
        /// </summary>
        private ByteBuffer encodeEmpty(int tag)
        {
            ByteBuffer buf = new ByteBuffer();
            putTag(buf, tag);
            putLength(buf, 0);
            return buf;
        }

        /// <summary>
        /// A null value makes the UTF-8 conversion throw. Example: "ab" gives 04 02 61 62.
        /// </summary>
        public ByteBuffer encodeString(string value)
        {
            ByteBuffer buf = new ByteBuffer();
            putTag(buf, ASN1_OctetString);
            // The octets are the string's UTF-8 bytes, so any character can be encoded.
            byte[] octets = System.Text.Encoding.UTF8.GetBytes(value);
            putLength(buf, octets.Length);
            for (int i = 0; i < octets.Length; i++)
                buf.append(octets[i]);

            return buf;
        }

        public ByteBuffer encodeOctets(byte[] value)
        {
            ByteBuffer buf = new ByteBuffer();
            putTag(buf, ASN1_OctetString);
            putLength(buf, value.Length);
            for (int i = 0; i < value.Length; i++)
                buf.append(value[i]);

            return buf;
        }

        public ByteBuffer encodeObjectId(string value)
        {
            ByteBuffer encoded = new ByteBuffer();

            // w/ leading "."
            if (value.StartsWith("."))
                value = value.Substring(1);

            StringTokenizer st = new StringTokenizer(value, ".");
            int n1 = Convert.ToInt32(st.nextToken());
            int n2 = Convert.ToInt32(st.nextToken());
            putOid(encoded, 40 * n1 + n2);

            while (st.hasMoreTokens())
                putOid(encoded, Convert.ToInt32(st.nextToken()));

            ByteBuffer buf = new ByteBuffer();
            putTag(buf, ASN1_ObjectId);
            putLength(buf, encoded.Length);
            buf.append(encoded);
            return buf;
        }

        private ByteBuffer encodeIpAddress(string value)
        {
			//Tokenizer is enough for the address

            ByteBuffer encoded = new ByteBuffer();
            StringTokenizer st = new StringTokenizer(value, ".");
            while (st.hasMoreTokens())
            {
                string segment = st.nextToken();
                encoded.append(Convert.ToInt32(segment));
            }

            ByteBuffer buf = new ByteBuffer();
            putTag(buf, ASN1_IpAddress);
            putLength(buf, encoded.Length);
            buf.append(encoded);
            return buf;
        }

        /// <summary>
        /// Counter32, Gauge32 and TimeTicks share encodeIntValue and differ only in tag; values are
        /// parsed as signed 32-bit.
        /// </summary>
        private ByteBuffer encodeCounter32(string value)
        {
            return encodeIntValue(ASN1_Counter32, Convert.ToInt32(value));
        }

        private ByteBuffer encodeGauge32(string value)
        {
            return encodeIntValue(ASN1_Gauge32, Convert.ToInt32(value));
        }

        private ByteBuffer encodeTimeTicks(string value)
        {
            return encodeIntValue(ASN1_TimeTicks, Convert.ToInt32(value));
        }

        /// <summary>
        /// Writes the value as the shortest big-endian two's complement bytes. Example: 300 becomes
        /// 0x01 0x2C.
        /// </summary>
        private ByteBuffer encodeIntValue(int tag, int value)
        {
            ByteBuffer encoded = new ByteBuffer();
            byte[] encode8bit = new byte[32];

            //encode the value into little-end;
            int index = 0;
            // Collects bytes low first and stops once what remains is only sign extension of the
            // last byte's top bit. Example: 128 gives 0x80 with 0 left, but 0x80 alone would read
            // as negative, so 0x00 is added and the result is 00 80; -1 stops after a single 0xFF.
            do
            {
                encode8bit[index++] = (byte)(value & 0xff);
                value >>= 8;
            }
            while (!(value == 0 && encode8bit[index - 1] < 0x80) && !(value == -1 && encode8bit[index - 1] >= 0x80));

            //encode tail bytes
            for (index = index - 1; index >= 0; index--)
            {
                // Reverses the collected bytes into big-endian order.
                encoded.append(encode8bit[index]);
            }

            //encode tag + len + value

            ByteBuffer buf = new ByteBuffer();
            putTag(buf, tag);
            putLength(buf, encoded.Length);
            buf.append(encoded);
            return buf;
        }

        /// <summary>
        /// Only the low byte is written, so tags must fit in one byte.
        /// </summary>
        private void putTag(ByteBuffer buf,
                        int tag)
        {
            buf.append((byte)(tag & 0xff));
        }

        /// <summary>
        /// Writes the value in base 128, highest 7-bit group first, with the 0x80 bit set on every
        /// byte but the last. Example: 840 is 6 * 128 + 72, giving 0x86 0x48.
        /// </summary>
        private void putOid(ByteBuffer buf,
                        int  value)
        {
            byte[] encode8bit = new byte[32];

            int index = 0;
            do
            {
                encode8bit[index++] = (byte)(value & 0x7F);
                value >>= 7;
            }
            while (value != 0);
            for (index = index-1; index >= 0; index--)
            {
                
                //strip the old MSB and replace it w/ cont. bit
                //	0(1 1111111) -> cont(10 0111 1111)
                if (index == 0)
                    // the last byte, "0" flags stop
                    buf.append(encode8bit[index]);
                else
                    // else part, "1" flags continue
                    buf.append(encode8bit[index] | ASN1_NoSuchObject);
            }
        }

        /// <summary>
        /// Short form for lengths below 128; otherwise long form, 0x80 ORed with the count of
        /// length bytes, then those bytes big-endian. Example: 300 gives 82 01 2C.
        /// </summary>
        private void putLength(ByteBuffer buf,
                        int length)
        {
            if (length < ASN1_NoSuchObject)
            {
                //less than 128, just length byte
                buf.append(length);
            }
            else
            {
                // length, and
                byte[] encode8bit = new byte[32];

                int index = 0;
                do
                {
                    encode8bit[index++] = (byte)(length & 0xff);
                    length >>= 8;
                }
                while (length != 0);

                buf.append(ASN1_NoSuchObject | index/*flag stop*/);

                for (index = index-1; index >= 0; index--)
                    buf.append(encode8bit[index]);
            }
        }
    }

    /// <summary>
    /// Append-only byte buffer that starts with a capacity of 512 bytes and grows as needed.
    /// </summary>
    public class ByteBuffer
    {
        private byte[] payload = new byte[512];
        private int ln = 0;
        public int Length
        {
            get { return ln; }
        }

        public void append(byte b)
        {
            // Doubles the array when full, e.g. the 513th byte grows it to 1024.
            if (ln == payload.Length)
                Array.Resize(ref payload, payload.Length * 2);
            payload[ln++] = b;
        }

        public void append(int i)
        {
            // Keeps only the low 8 bits, so 300 is stored as 0x2C.
            append((byte)((i) & 0xff));
        }

        public void append(ByteBuffer buf)
        {
            byte[] value = buf.getBytes();
            for (int i = 0; i < value.Length; i++)
                append(value[i]);
        }

        public byte[] getBytes()
        {
            // Returns a copy trimmed to Length, so later appends do not change it.
            byte[] bytes = new byte[Length];
            for (int i = 0; i < Length; i++)
                bytes[i] = payload[i];

            return bytes;
        }

        /// <summary>
        /// Two lowercase hex digits per byte and a space before every fourth byte after the first,
        /// e.g. 30 1a 02 01 00 gives "301a0201 00".
        /// </summary>
        public override string ToString()
        {
            // dump bytes
            string ss = "";
            for (int i = 0; i < Length; i++)
            {
                if ((i > 0) && (i % 4) == 0)
                    ss += " ";
                byte b = payload[i];
                ss += b.ToString("x02");
            }

            return ss;
        }
    }
}
