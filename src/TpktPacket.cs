/*
 * Frames byte payloads in a TPKT-style packet: a 4-byte header of version 3, a reserved zero byte
 * and a 16-bit total length that includes the header, followed by the data. The DataSegment setter
 * keeps the stored length equal to header plus data. The two Serialize overloads write header then
 * data, either to a BinaryWriter or into a caller's byte array. Deserialize reads one whole packet
 * back from an array and rejects a wrong version, reserved byte or length. Enums for message
 * levels, content types and packet variable codes sit alongside.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Logger
{

    public enum MessageLevel
    {
        Undefined = (0x0)
        , Error = (0x1)
        , Warning = (0x2)
        , Information = (0x3)
        , ReservedInternal = (0xFF)
    }

    public enum MessageContentType
    {
        Undefined = (0)
        , Text = (1)
        , WinApi = (2)
    }


    public enum LogPacketVariable
    {
        Undefined							= (0x0)
        , Version							= (0x0001)
        , SessionId							= (0x0002)
        , UserName							= (0x0003)
        , Source							= (0x0004)
        , TimeStamp							= (0x0005)
        , SequenceNumber					= (0x0006)
        , Level								= (0x0007)
        , ContentType						= (0x0008)
        , Trace								= (0x0009)
        , Text								= (0x000A)
        , Hwnd								= (0x03E9)
        , Msg								= (0x03EA)
        , Lparam							= (0x03EB)
        , Wparam							= (0x03EC)
    }



    /// <summary>
    /// http://en.wikipedia.org/wiki/TPKT
    /// </summary>
    public class TpktPacket
    {

        #region variables

        /// <summary>
        /// Set to the defined values by the constructor and overwritten by Deserialize.
        /// </summary>
        protected byte version;
        protected byte reserved;
        /// <summary>
        /// Total length in bytes, header included, and 4 when there is no data.
        /// </summary>
        protected UInt16 packetLength;
        protected byte[] dataSegment;

        public static readonly byte DefinedVersion = 0x03;
        public static readonly byte DefinedReserved = 0x00;
        public static readonly UInt16 HeaderLength = 4;

        #endregion //variables


        #region properties

        public UInt16 PacketLength
        {
            get
            {
                return this.packetLength;
            }
        }

        #endregion // properties


        #region constructor

        public TpktPacket()
        {
            this.version = DefinedVersion;
            this.reserved = DefinedReserved;
            this.packetLength = HeaderLength;
            this.dataSegment = null;
        }

        #endregion // constructor


        #region methods

        /// <summary>
        /// Apart from Deserialize, this setter is the only way packetLength changes. A 100-byte
        /// segment gives a length of 104, the largest allowed segment of 65531 bytes gives 65535,
        /// and null resets it to 4.
        /// </summary>
        public byte[] DataSegment
        {
            get
            {
                return this.dataSegment;
            }
            set
            {
                // The 16-bit length field holds at most 65535, header included.
                if ((null != value) && (value.Length > UInt16.MaxValue - HeaderLength))
                {
                    throw new ArgumentOutOfRangeException("value", "TpktPacket.DataSegment: data segment too long!");
                }
                this.dataSegment = value;
                if (null != value)
                {
                    this.packetLength = (UInt16)(HeaderLength + value.Length);
                }
                else
                {
                    this.packetLength = HeaderLength;
                }
            }
        }
        

        public void Deserialize(byte[] array)
        {
            try
            {
                MemoryStream ms = new MemoryStream(array, false);
                BinaryReader br = new BinaryReader(ms);
                // The header fields are assigned before they are checked, so a call that throws
                // leaves the bad input's values in them. An array shorter than 4 bytes makes the
                // reader throw EndOfStreamException.
                this.version = br.ReadByte();
                this.reserved = br.ReadByte();
                this.packetLength = br.ReadUInt16();

                if (this.version != DefinedVersion)
                {
                    throw new SerializationException("TPKT version byte mismatch!");
                }
                if (this.reserved != DefinedReserved)
                {
                    throw new SerializationException("TPKT reserved byte mismatch!");
                }
                // The length must match the whole array, so the array has to hold exactly one
                // packet, and any trailing bytes are rejected.
                if (this.packetLength != array.Length)
                {
                    throw new SerializationException("TPKT packet length mismatch!");
                }
                // A header-only packet of 4 bytes gives a data length of 0 and a null segment.
                int dataLength = this.packetLength - HeaderLength;
                if ((dataLength > 0) && ((array.Length - HeaderLength) == dataLength))
                {
                    this.dataSegment = br.ReadBytes(dataLength);
                }
                else
                {
                    this.dataSegment = null;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// The length is written low byte first. This throws if the length claims data but no
        /// segment is set.
        /// </summary>
        public void Serialize(BinaryWriter bw)
        {
            try
            {
                bw.Write(this.version);
                bw.Write(this.reserved);
                bw.Write(this.packetLength);

                // For a header-only packet, nothing is written after the header.
                int dataLength = this.packetLength - HeaderLength;
                if ((dataLength > 0) && (null != this.dataSegment))
                {
                    bw.Write(this.dataSegment);
                }
                else if ((dataLength > 0) && (null == this.dataSegment))
                {
                    throw new SerializationException("TpktPacket.Serialize: incorrect packet length!");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }


        public void Serialize(byte[] serialized)
        {
            try
            {
                // The stream wraps the caller's array without growing it. The array must hold at
                // least PacketLength bytes or the write throws NotSupportedException, and bytes
                // past the packet are left as they were.
                MemoryStream ms = new MemoryStream(serialized, true);
                BinaryWriter bw = new BinaryWriter(ms);
                Serialize(bw);
                bw.Flush();
                ms.Flush();
                bw.Close();
                ms.Close();
            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion // methods

    }
}
