/*
 * Runs a TCP server: the constructor binds a listener and starts six threads, and Release stops
 * them. The accept thread wraps each client in a Connection, registers it and starts an
 * asynchronous receive that re-arms itself from RecvCallback until the peer closes or an error
 * closes the connection. Outgoing data goes from Connection.SendData into one shared send queue,
 * which the send thread drains into asynchronous socket sends. Packets added with AddPacket go
 * into one shared receive queue, which the recv thread drains into the OnPacketProcess handler. A
 * keep-alive thread queues a two-byte frame to each live connection, and a check thread shuts the
 * server down after a fixed delay.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.IO;

namespace DSockBase 
{
    class EAccept : System.Exception {}
    class EPacketProcess : System.Exception {}
    class ELimit : System.Exception {}

    public class SockBase 
    {
        /// <summary>
        /// Both queues are shared by all connections and touched only under their SyncRoot.
        /// </summary>
        Queue m_quRecv = null;
        Queue m_quSend = null;
        ConnectionMgr m_oConnectionMgr = null;
        TcpListener m_oTcpListener = null;
        Thread m_thAccept = null;
        Thread m_thRecv = null;
        Thread m_thSend = null;
        Thread m_thKeep = null;
        Thread m_thCollect = null;
        Thread m_thCheck = null;
        
        OnDisconnect m_dOnDisconnect = null;
        OnRecv m_dOnRecv = null;
        OnSend m_dOnSend = null;
        OnConnect m_dOnConnect = null;
        OnPacketProcess m_dOnPacketProcess = null;

        /// <summary>
        /// Defaults set in the constructor: 4096-byte receive buffers, a keep-alive every 5000 ms
        /// and a forced collection every 5000 ms.
        /// </summary>
        int m_iMaxBufSize = 0;
        int m_iKeepTime = 0;
        int m_iCollectTime = 0;

        DLog.Log m_oLog = null;        
        /// <summary>
        /// Resolves the address, binds to the chosen entry and starts listening before any thread
        /// runs, so Accept never sees an unstarted listener.
        /// </summary>
        public SockBase(string strAddress, int iPort, OnConnect dOnConnect, OnDisconnect dOnDisconnect, OnRecv dOnRecv, OnSend dOnSend, OnPacketProcess dOnPacketProcess)
        {
            // With several addresses, an exact textual match picks one; if none matches, the first
            // is used, as with a single address.
            int len = Dns.Resolve(strAddress).AddressList.Length;
            int select = 0;
            if(len > 1)
            {
                for(int i = 0; i < len; ++i)
                {
                    string strResolved = Dns.Resolve(strAddress).AddressList[i].ToString();
                    if(String.Compare(strResolved, strAddress) == 0)
                    {
                        select = i;
                        break;
                    }
                }
            }
            else
            {
                select = 0;
            }
            m_oLog = new DLog.Log(1);
            m_iKeepTime = 5000;
            m_iCollectTime = 5000;
            m_iMaxBufSize = 4096;
            m_dOnConnect = dOnConnect;
            m_dOnDisconnect = dOnDisconnect;
            m_dOnRecv = dOnRecv;
            m_dOnSend = dOnSend;
            m_dOnPacketProcess = dOnPacketProcess;
            m_oConnectionMgr = new ConnectionMgr();
            m_quRecv = new Queue();
            m_quSend = new Queue();            
            m_oTcpListener = new TcpListener(Dns.Resolve(strAddress).AddressList[select], iPort);
            m_oTcpListener.Start();
            m_thRecv = new Thread(new ThreadStart(Recv));
            m_thSend = new Thread(new ThreadStart(Send));
            m_thAccept = new Thread(new ThreadStart(Accept));
            m_thKeep = new Thread(new ThreadStart(Keep));
            m_thCollect = new Thread(new ThreadStart(Collect));
            m_thCheck = new Thread(new ThreadStart(Check));
            // Only Collect and Check are background threads; the other four are foreground, so
            // they keep the process alive until Release aborts them.
            m_thCollect.IsBackground = true;
            m_thCheck.IsBackground = true;

            m_thRecv.Start();
            m_thSend.Start();
            m_thAccept.Start();
            m_thKeep.Start();
            m_thCollect.Start();
            m_thCheck.Start();
        }
        /// <summary>
        /// Sleeps 600000 ms, ten minutes, then releases the server and ends by throwing ELimit on
        /// this background thread.
        /// </summary>
        private void Check()
        {
            Thread.Sleep(600000);
            Release();
            throw new ELimit();
        }
        public void Release()
        {
            // Stopping the listener first unblocks AcceptSocket before that thread is aborted and
            // joined; live connections are then closed and the collect thread stopped. The check
            // thread is a background thread and ends with the process.
            m_oTcpListener.Stop();
            m_thAccept.Abort();
            m_thAccept.Join();
            m_thKeep.Abort();
            m_thKeep.Join();
            m_thRecv.Abort();
            m_thRecv.Join();
            m_thSend.Abort();
            m_thSend.Join();
            m_thCollect.Abort();
            m_thCollect.Join();
            ArrayList oConnections = null;
            lock(m_oConnectionMgr.Connections.SyncRoot)
            {
                oConnections = (ArrayList)m_oConnectionMgr.Connections.Clone();
            }
            // Iterates a copy because RemoveConnection edits the live list; each removal closes
            // the connection and so also raises the host's OnDisconnect through Disconnect.
            foreach(Connection oConnection in oConnections)
            {
                m_oConnectionMgr.RemoveConnection(oConnection);
            }
        }
        /// <summary>
        /// Drains the receive queue in order on this single thread, so OnPacketProcess calls never
        /// overlap; packets of connections closed since they were queued are skipped.
        /// </summary>
        private void Recv()
        {
            while(true)
            {
                Packet oPacket = null;
                try
                {
                    // Polls instead of waiting: Dequeue throws on an empty queue, and the 1 ms
                    // sleep keeps the loop from spinning. Locked as in AddPacket.
                    lock(m_quRecv.SyncRoot)
                    {
                        oPacket = (Packet)m_quRecv.Dequeue();
                    }
                }
                catch(InvalidOperationException)
                {
                    Thread.Sleep(1);
                    continue;
                }
                Connection oConnection = oPacket.Connection;
                byte[] aData = oPacket.Data;
                int iSize = oPacket.Size;

                if( !oConnection.Alive )
                {
                    continue;
                }

                try
                {
                    m_dOnPacketProcess(oConnection, aData, iSize);
                }
                catch(Exception ex)
                {
                    // The packet is dropped and the thread goes on with the next one.
                    m_oLog.WriteLog("{0}", ex.ToString());
                }
            }
        }
        /// <summary>
        /// Polls the send queue the same way Recv does; a send only starts here and finishes in
        /// SendCallback, so one send to a connection may still be in flight when the next starts.
        /// </summary>
        private void Send()
        {
            while(true)
            {
                Packet oPacket = null;
                try
                {
                    lock(m_quSend.SyncRoot)
                    {
                        oPacket = (Packet)m_quSend.Dequeue();
                    }
                }
                catch(InvalidOperationException)
                {
                    Thread.Sleep(1);
                    continue;
                }
                Connection oConnection = oPacket.Connection;
                byte[] aData = oPacket.Data;
                int iSize = oPacket.Size;

                if( !oConnection.Alive )
                {
                    continue;
                }
                BeginSend(oConnection, aData, iSize);
            }
        }
        /// <summary>
        /// Forces a full garbage collection every CollectTime ms; a change to CollectTime takes
        /// effect after the current sleep.
        /// </summary>
        private void Collect()
        {
            while(true)
            {
                GC.Collect();
                Thread.Sleep(m_iCollectTime);
            }
        }
        /// <summary>
        /// Each client is registered before its first receive starts, and that receive is already
        /// running when OnConnect is called, so OnRecv may reach the host before OnConnect returns.
        /// </summary>
        private void Accept()
        {
            while(true)
            {
                Socket oSocket = m_oTcpListener.AcceptSocket();

                if( oSocket == null )
                {
                    break;
                }
                
                AsyncCallback cbRecv = new AsyncCallback(RecvCallback);
                AsyncCallback cbSend = new AsyncCallback(SendCallback);

                // Every connection gets this server's shared queues and Disconnect as its handler,
                // so every Close ends up in Disconnect.
                Connection oConnection = new Connection(oSocket, cbRecv, cbSend, m_quSend, m_quRecv, new OnDisconnect(Disconnect), m_iMaxBufSize);
                m_oConnectionMgr.AddConnection(oConnection);
                BeginRecv(oConnection);                
                m_dOnConnect(oConnection);
            }
            throw new EAccept();
        }

        private void Disconnect(Connection oConnection)
        {
            // A closed connection leaves the manager before the host hears of it.
            m_oConnectionMgr.RemoveConnection(oConnection);
            m_dOnDisconnect(oConnection);
        }

        /// <summary>
        /// BinaryWriter writes the short 0 as two zero bytes, so each live connection gets a 2-byte
        /// frame every KeepTime ms; all these packets share the same array.
        /// </summary>
        private void Keep()
        {
            MemoryStream oMemoryStream = new MemoryStream();
            BinaryWriter oBinaryWriter = new BinaryWriter(oMemoryStream);
            try
            {
                oBinaryWriter.Write((short)0);
                ArrayList oConnections = m_oConnectionMgr.Connections;
                byte[] aData = oMemoryStream.ToArray();
                while(true)
                {
                    // The list lock is held while queueing, so accepts and removals wait for the
                    // pass; SendData takes the send queue's lock inside it.
                    lock(oConnections.SyncRoot)
                    {
                        foreach(Connection conn in oConnections)
                        {
                            if(conn.Alive)
                            {
                                conn.SendData(aData, (short)oMemoryStream.Length);
                            }
                        }   
                    }
                    Thread.Sleep(m_iKeepTime);
                }
            }
            finally
            {
                oBinaryWriter.Close();
                oMemoryStream.Close();
            }
        }

        /// <summary>
        /// Runs when a receive completes; AsyncState is the Connection that BeginRecv passed.
        /// </summary>
        private void RecvCallback(IAsyncResult ar)
        {
            if( ar == null )
            {
                return;
            }
            Connection oConnection = (Connection)ar.AsyncState;
            if( oConnection == null ) 
            {
                return;
            }
            Socket oSocket = oConnection.Socket;
            if( oSocket == null )
            {
                return;
            }            
            try
            {
                int iSize = oSocket.EndReceive(ar);
                // Copies only the iSize bytes received, for example 10 of the 4096-byte buffer,
                // into a new array, so the next receive can refill the buffer.
                byte[] aData = new byte[iSize];
                Array.Copy(oConnection.RecvData, 0, aData, 0, iSize);

                m_dOnRecv(oConnection, aData, iSize);
                // OnRecv has already been called with the empty array when 0 bytes arrive, which
                // means the peer closed; only then is the connection closed instead of re-armed.
                if( iSize == 0 )
                {
                    oConnection.Close();
                    return;
                }
                BeginRecv(oConnection);
            }
            catch(Exception)
            {
                // An error from EndReceive or from the OnRecv handler closes the connection
                // instead of leaving the callback.
                oConnection.Close();
                return;
            }
        }

        /// <summary>
        /// Finishes a send started by BeginSend and reports the byte count to OnSend; a failed send
        /// closes the connection.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            if( ar == null )
            {
                return;
            }
            Connection oConnection = (Connection)ar.AsyncState;
            if( oConnection == null )
            {
                return;
            }
            Socket oSocket = oConnection.Socket;
            if( oSocket == null )
            {
                return;
            }            
            try
            {
                int iSize = oSocket.EndSend(ar);
                m_dOnSend(oConnection, iSize);
            }
            catch(Exception)
            {
                oConnection.Close();
                return;
            }
        }

        private void BeginRecv(Connection oConnection)
        {
            if( oConnection == null )
            {
                return;
            }            
            try
            {            
                Socket oSocket = oConnection.Socket;
                byte[] aData = oConnection.RecvData;
                AsyncCallback cbRecv = oConnection.RecvCallback;
                // Receives up to the connection's own buffer length, made with the MaxBufSize in
                // force when it was accepted, so a later MaxBufSize change leaves it working.
                oSocket.BeginReceive(aData, 0, aData.Length, SocketFlags.None, cbRecv, oConnection);
            }
            catch(Exception)
            {
                oConnection.Close();
                return;
            }

        }

        /// <summary>
        /// Starts sending the first iSize bytes. An empty or invalid request is dropped, and a
        /// socket error, including one from a socket already closed, closes the connection; Close
        /// does nothing if it is already closed.
        /// </summary>
        private void BeginSend(Connection oConnection, byte[] aData, int iSize)
        {
            if( oConnection == null || aData == null || iSize <= 0)
            {
                return;
            }
            try
            {
                Socket oSocket = oConnection.Socket;
                AsyncCallback cbSend = oConnection.SendCallback;
                oSocket.BeginSend(aData, 0, iSize, SocketFlags.None, cbSend, oConnection);
            }
            catch(Exception)
            {
                oConnection.Close();
                return;
            }
        }

        public int MaxBufSize {
            get {
                return m_iMaxBufSize;
            }
            set {
                // Applies only to connections accepted later; see BeginRecv.
                m_iMaxBufSize = value;
            }
        }
        /// <summary>
        /// Read on every keep-alive pass, so a change applies after the current sleep.
        /// </summary>
        public int KeepTime {
            get {
                return m_iKeepTime;
            }
            set {
                m_iKeepTime = value;
            }
        }
        public int CollectTime {
            get {
                return m_iCollectTime;
            }
            set {
                m_iCollectTime = value;
            }
        }
    }
}
