/*
 * Wraps one accepted socket with what its asynchronous reads and writes need: a receive buffer
 * sized once at construction, the receive and send callbacks, and the send and receive queues that
 * all connections of a server share. SendData and AddPacket only wrap data in a Packet and enqueue
 * it under the queue's SyncRoot, and worker threads elsewhere dequeue it and act on it. Close
 * closes the socket and then runs the disconnect handler, which may call Close again; that nested
 * call returns at once because Alive is already false.
 */
using System;
using System.Net.Sockets;
using System.Collections;
using System.Runtime.CompilerServices;

namespace DSockBase
{
    /// <summary>
    /// Handlers the host supplies; each gets the connection, so one handler can serve every client,
    /// and iSize is the count of valid bytes in aData.
    /// </summary>
    public delegate void OnConnect(Connection oConnection);
    public delegate void OnDisconnect(Connection oConnection);
    public delegate void OnRecv(Connection oConnection, byte[] aData, int iSize);
    public delegate void OnSend(Connection oConnection, int iSize);
    public delegate void OnPacketProcess(Connection oConnection, byte[] aData, int iSize);    
    
    class EConnectionCreate : System.Exception {}
    class ESocketObjectIsNull :System.Exception {}
    class EBeginSend : System.Exception {}
    class ESendData : System.Exception {}
    class EAddPacket : System.Exception {}

    public class Connection
    {    
        private Socket m_oSocket = null;
        private AsyncCallback m_cbRecv = null;
        private AsyncCallback m_cbSend = null;
        private Queue m_quRecv = null;
        private Queue m_quSend = null;
        private int m_iMaxBufSize;   
        private bool m_bAlive;
        private OnDisconnect m_dOnDisconnect = null;
        private byte[] m_aRecvData = null;
        private Object m_oObject = null;

        /// <summary>
        /// A null socket, callback, send queue or handler, or an iMaxBufSize of zero or less,
        /// throws EConnectionCreate; iMaxBufSize fixes the length of the receive buffer that each
        /// receive on this socket fills, for example 4096 bytes.
        /// </summary>
        public Connection(Socket oSocket, AsyncCallback cbRecv, AsyncCallback cbSend, Queue quSend, Queue quRecv, OnDisconnect dOnDisconnect, int iMaxBufSize)
        {
            if( oSocket == null || cbRecv == null || cbSend == null || quSend == null || dOnDisconnect == null || iMaxBufSize <= 0 )
            {
                throw new EConnectionCreate();
            }
            m_bAlive = true;
            m_oSocket = oSocket;
            m_cbRecv = cbRecv;
            m_cbSend = cbSend;
            m_quRecv = quRecv;
            m_quSend = quSend;
            m_dOnDisconnect = dOnDisconnect;
            m_iMaxBufSize = iMaxBufSize;
            m_aRecvData = new byte[iMaxBufSize];
            m_oObject = null;
        }

        /// <summary>
        /// Synchronized locks on this instance, so concurrent Close calls run one at a time; the
        /// lock is reentrant, which lets the disconnect handler call Close again on the same
        /// thread.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Close()
        {
            if( m_bAlive )
            {
                // Checked and cleared under the connection's lock before the socket is closed and
                // the disconnect handler runs, so a second Close from another thread or callback
                // does nothing and the handler fires once per connection.
                m_bAlive = false;
                if( m_oSocket != null )
                {
                    m_oSocket.Close();
                }
                else
                {
                    throw new ESocketObjectIsNull();
                }
                m_dOnDisconnect(this);
            }
        }

        /// <summary>
        /// Queues a packet for processing; the Packet keeps a reference to aData, not a copy, so
        /// the caller must not reuse the array until it has been handled.
        /// </summary>
        public void AddPacket(byte[] aData, int iSize)
        {
            if( aData == null || iSize <= 0 )
            {
                throw new EAddConnection();
            }
            Packet oPacket = new Packet(this, iSize, aData);
            lock(m_quRecv.SyncRoot)
            {
                m_quRecv.Enqueue(oPacket);
            }
        }

        public void SendData(byte[] aData, int iSize)
        {
            if( aData == null || iSize <= 0 || m_quSend == null )
            {
                throw new ESendData();
            }            
            Packet oPacket = new Packet(this, iSize, aData);
            // Locked as in AddPacket: the host, the keep-alive thread and the sender thread share
            // this Queue.
            lock(m_quSend.SyncRoot)
            {
                m_quSend.Enqueue(oPacket);
            }
        }

        public bool Alive {
            get {
                return m_bAlive; 
            }
        }

        public Socket Socket {
            get {
                return m_oSocket; 
            }
        }

        /// <summary>
        /// Free slot for the host's per-connection state; nothing in this class reads it.
        /// </summary>
        public object Object {
            get {
                return m_oObject; 
            }
            set {
                m_oObject = value; 
            }
        }

        public byte[] RecvData {
            get {
                return m_aRecvData; 
            }
        }

        public AsyncCallback RecvCallback {
            get {
                return m_cbRecv; 
            }
        }

        public AsyncCallback SendCallback {
            get {
                return m_cbSend; 
            }
        }
    }
}
