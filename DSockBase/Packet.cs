/*
 * Pairs a byte buffer with the connection it belongs to and the count of bytes to use from it, as
 * the unit that passes through the send and receive queues.
 */
using System;
using System.Net.Sockets;

namespace DSockBase 
{    
    class EPacketCreate : System.Exception {}
    public class Packet 
    {
        private Connection m_oConnection = null;
        private int m_iSize = 0;
        private byte[] m_aData = null;        

        /// <summary>
        /// Size may be smaller than the length of aData; only the first Size bytes are sent or
        /// handed to the handler. The setters skip these checks.
        /// </summary>
        public Packet(Connection oConnection, int iSize, byte[] aData)
        {
            if( oConnection == null || iSize <= 0 || aData == null )
            {
                throw new EPacketCreate();
            }
            m_oConnection = oConnection;
            m_iSize = iSize;
            m_aData = aData;
        }
        public Connection Connection
        {
            get {
                return m_oConnection;
            }
            set {
                m_oConnection = value;
            }
        }
        public int Size
        {
            get {
                return m_iSize;
            }
            set {
                m_iSize = value;
            }
        }
        public byte[] Data
        {
            get {
                return m_aData;
            }
            set {
                m_aData = value;
            }
        }
    }
}
