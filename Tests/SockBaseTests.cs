/*
 * Drives a real SockBase over loopback TCP. Each test starts a server on a free port in a fresh
 * temporary directory and records every callback as a string in a shared list. It then polls that
 * list with Wait, because callbacks arrive on library threads. Connect clears the list before
 * opening a client, so counts cover only the latest client. The last two tests build a Connection
 * directly over an unconnected socket, so they can check ConnectionMgr and argument checks without
 * a server.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DSockBase;
using Xunit;

// The working directory is process-wide and every SockBase keeps the day's log file in it open.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class SockBaseTests
    {
        SockBase m_oSockBase;
        int m_iPort;
        /// <summary>
        /// Set by the connect handler, so it always refers to the most recently accepted client.
        /// </summary>
        Connection m_oConnection;
        /// <summary>
        /// Synchronized because handlers add entries from library threads while the test thread
        /// reads them.
        /// </summary>
        ArrayList m_lstEvents = ArrayList.Synchronized(new ArrayList());

        /// <summary>
        /// A GUID-named directory becomes the process-wide current directory, so each test writes
        /// its log files to a directory of its own. The path is returned so a child process can be
        /// started in it.
        /// </summary>
        public static string EnterTempDir()
        {
            string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(strDir);
            Environment.CurrentDirectory = strDir;
            return strDir;
        }

        /// <summary>
        /// Binding port 0 lets the system pick an unused port. The listener is then stopped so the
        /// SockBase can bind that port itself.
        /// </summary>
        static int FreePort()
        {
            TcpListener oListener = new TcpListener(IPAddress.Loopback, 0);
            oListener.Start();
            int iPort = ((IPEndPoint)oListener.LocalEndpoint).Port;
            oListener.Stop();
            return iPort;
        }

        /// <summary>
        /// Polls up to 100 times with 100 ms sleeps, about 10 seconds in all. The final check
        /// counts a condition that became true during the last sleep.
        /// </summary>
        static bool Wait(Func<bool> fDone)
        {
            for( int i = 0; i < 100 && !fDone(); i++ )
            {
                Thread.Sleep(100);
            }
            return fDone();
        }

        int Count(string strEvent)
        {
            int iCount = 0;
            // ToArray takes a snapshot, so handlers adding entries cannot disturb the enumeration.
            foreach( string s in m_lstEvents.ToArray() )
            {
                if( s == strEvent ) iCount++;
            }
            return iCount;
        }

        /// <summary>
        /// Starts a SockBase on a free port in a fresh working directory, with handlers that record
        /// what they see and hand each non-empty chunk to AddPacket, then connects a client.
        /// </summary>
        Socket Start()
        {
            EnterTempDir();
            m_iPort = FreePort();
            // Recording "connect " with Alive captures the connection's state at connect time. The
            // packet handler throws on a chunk starting with '!' so that a test can show a failing
            // handler does not stop later packets.
            m_oSockBase = new SockBase("127.0.0.1", m_iPort,
                delegate(Connection c) { m_oConnection = c; m_lstEvents.Add("connect " + c.Alive); },
                delegate(Connection c) { m_lstEvents.Add("disconnect"); },
                delegate(Connection c, byte[] a, int n) { m_lstEvents.Add("recv " + n); if( n > 0 ) c.AddPacket(a, n); },
                delegate(Connection c, int n) { m_lstEvents.Add("send " + n); },
                delegate(Connection c, byte[] a, int n) { m_lstEvents.Add("packet " + Encoding.ASCII.GetString(a, 0, n)); if( a[0] == '!' ) throw new Exception("packet handler"); });
            return Connect();
        }

        Socket Connect()
        {
            m_lstEvents.Clear();
            Socket oClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // With a receive timeout, a missing reply makes Receive throw after 10 seconds instead
            // of blocking the test forever.
            oClient.ReceiveTimeout = 10000;
            oClient.Connect(IPAddress.Loopback, m_iPort);
            Assert.True(Wait(() => Count("connect True") == 1));
            return oClient;
        }

        [Fact]
        public void ClientConnectFiresOnConnectWithLiveConnection()
        {
            Socket oClient = Start();
            Assert.True(m_oConnection.Alive);
            // Matching endpoints show the connection handed to OnConnect belongs to this client.
            Assert.Equal(oClient.LocalEndPoint, m_oConnection.Socket.RemoteEndPoint);
        }

        [Fact]
        public void ClientDataReachesOnRecvAndPacketProcess()
        {
            Socket oClient = Start();
            oClient.Send(Encoding.ASCII.GetBytes("hello"));
            Assert.True(Wait(() => Count("packet hello") == 1));
            // Exactly one "recv 5" shows the five bytes arrived as a single chunk.
            Assert.Equal(1, Count("recv 5"));

            // A handler that throws loses its own packet only.
            oClient.Send(Encoding.ASCII.GetBytes("!"));
            Assert.True(Wait(() => Count("packet !") == 1));
            oClient.Send(Encoding.ASCII.GetBytes("again"));
            Assert.True(Wait(() => Count("packet again") == 1));
        }

        [Fact]
        public void SendDataFromSeveralThreadsLosesNoPacket()
        {
            Socket oClient = Start();
            // A small KeepTime makes keep-alive sends frequent, so they compete with SendData from
            // two threads.
            m_oSockBase.KeepTime = 1;
            // This runs on the new thread and on the test thread, giving 40000 one-byte packets in
            // total.
            ThreadStart tsSend = delegate { for( int i = 0; i < 20000; i++ ) m_oConnection.SendData(new byte[] { 1 }, 1); };
            Thread thSend = new Thread(tsSend);
            thSend.Start();
            tsSend();
            thSend.Join();
            byte[] aData = new byte[4096];
            for( int iOnes = 0; iOnes < 40000; )
            {
                int iSize = oClient.Receive(aData);
                // Only bytes equal to 1 are counted, because the zero bytes from keep-alive are
                // mixed in. If any byte were lost, the loop would wait until Receive timed out and
                // threw.
                for( int i = 0; i < iSize; i++ ) if( aData[i] == 1 ) iOnes++;
            }
        }

        [Fact]
        public void SendDataReachesClientAndOnSend()
        {
            Socket oClient = Start();
            m_oConnection.SendData(Encoding.ASCII.GetBytes("abc"), 3);
            byte[] aData = new byte[3];
            Assert.Equal(3, oClient.Receive(aData));
            Assert.Equal("abc", Encoding.ASCII.GetString(aData));
            Assert.True(Wait(() => Count("send 3") == 1));
        }

        [Fact]
        public void KeepAliveSendsTwoZeroBytes()
        {
            Socket oClient = Start();
            m_oSockBase.KeepTime = 100;
            // The buffer starts as {1, 1}, so two zeros afterwards can only have come from the
            // server.
            byte[] aData = new byte[] { 1, 1 };
            Assert.Equal(2, oClient.Receive(aData));
            Assert.Equal(new byte[] { 0, 0 }, aData);
        }

        int ManagedConnections()
        {
            // Reads the SockBase's private m_oConnectionMgr field by reflection, since the count
            // is not exposed.
            return ((ConnectionMgr)typeof(SockBase).GetField("m_oConnectionMgr", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_oSockBase)).Count;
        }

        [Fact]
        public void CloseFromEitherSideOrReleaseDisconnectsOnce()
        {
            Socket oClient = Start();
            oClient.Close();
            Assert.True(Wait(() => Count("disconnect") == 1));
            // The zero-length receive must be recorded before the disconnect.
            Assert.True(m_lstEvents.IndexOf("recv 0") >= 0 && m_lstEvents.IndexOf("recv 0") < m_lstEvents.IndexOf("disconnect"));

            oClient = Connect();
            // A second Close must not raise a second disconnect.
            m_oConnection.Close();
            m_oConnection.Close();
            // Receive returning 0 means the client saw the server end the connection.
            Assert.Equal(0, oClient.Receive(new byte[2]));
            // Gives a duplicate disconnect time to appear before counting.
            Thread.Sleep(300);
            Assert.Equal(1, Count("disconnect"));
            Assert.False(m_oConnection.Alive);
            Assert.Equal(0, ManagedConnections());

            oClient = Connect();
            m_oSockBase.Release();
            // Checked without Wait, so the disconnect must already have fired when Release
            // returns.
            Assert.Equal(1, Count("disconnect"));
            Assert.Equal(0, ManagedConnections());
            // Drains until the client sees the server's close.
            while( oClient.Receive(new byte[2]) > 0 ) { }
        }

        [Fact]
        public void RaisedMaxBufSizeKeepsLiveClient()
        {
            Socket oClient = Start();
            // Raising the limit while a client is connected must not drop that client or its later
            // packets.
            m_oSockBase.MaxBufSize = 8192;
            oClient.Send(Encoding.ASCII.GetBytes("one"));
            Assert.True(Wait(() => Count("packet one") == 1));
            oClient.Send(Encoding.ASCII.GetBytes("two"));
            Assert.True(Wait(() => Count("packet two") == 1));
            Assert.Equal(0, Count("disconnect"));
        }

        [Fact]
        public void EchoServerEchoesAndReleasesOnEnter()
        {
            int iPort = FreePort();
            // Runs the built EchoServer.exe under mono with an address and port as arguments.
            ProcessStartInfo oInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EchoServer.exe") + "\" 127.0.0.1 " + iPort);
            oInfo.WorkingDirectory = EnterTempDir();
            oInfo.UseShellExecute = false;
            oInfo.RedirectStandardInput = true;
            oInfo.RedirectStandardOutput = true;
            Process oProcess = Process.Start(oInfo);
            try
            {
                TcpClient oClient = null;
                // Retries until the child process is listening.
                Assert.True(Wait(() => { try { oClient = new TcpClient("127.0.0.1", iPort); return true; } catch(SocketException) { return false; } }));
                oClient.GetStream().Write(Encoding.ASCII.GetBytes("hi\n"), 0, 3);
                StreamReader oReader = new StreamReader(oClient.GetStream());
                // Trim removes zero bytes, such as keep-alive bytes, that may arrive alongside the
                // echoed line.
                Assert.Equal("hi", oReader.ReadLine().Trim('\0'));

                // An empty line ends the server's wait on standard input, so it releases the
                // SockBase and exits.
                oProcess.StandardInput.WriteLine();
                Assert.True(oProcess.WaitForExit(10000));
                Assert.Equal(0, oProcess.ExitCode);
                // After exit, nothing listens on the port any more.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", iPort));
            }
            finally
            {
                // Kills the child process if an assertion failed before it exited.
                if( !oProcess.HasExited ) oProcess.Kill();
            }
        }

        /// <summary>
        /// A static counter because the disconnect delegate is created in the static NewConnection.
        /// </summary>
        static int s_iDisconnects;

        /// <summary>
        /// Builds a Connection over an unconnected socket with no-op callbacks and empty queues,
        /// passing the final 16 as shown.
        /// </summary>
        static Connection NewConnection()
        {
            AsyncCallback cbNone = delegate(IAsyncResult ar) { };
            return new Connection(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp),
                cbNone, cbNone, new Queue(), new Queue(), delegate(Connection c) { s_iDisconnects++; }, 16);
        }

        [Fact]
        public void ConnectionMgrAddsRemovesClosesAndRefusesNull()
        {
            Connection oConnection = NewConnection();
            ConnectionMgr oMgr = new ConnectionMgr();
            oMgr.AddConnection(oConnection);
            Assert.Equal(1, oMgr.Count);
            // The counter is reset just before removal, so the one disconnect counted comes from
            // RemoveConnection.
            s_iDisconnects = 0;
            oMgr.RemoveConnection(oConnection);
            Assert.Equal(0, oMgr.Count);
            Assert.Equal(1, s_iDisconnects);
            Assert.False(oConnection.Alive);
            Assert.ThrowsAny<Exception>(() => oMgr.AddConnection(null));
            Assert.ThrowsAny<Exception>(() => oMgr.RemoveConnection(null));
        }

        [Fact]
        public void PacketAddPacketAndSendDataRefuseNullArrayAndSizeZero()
        {
            Connection oConnection = NewConnection();
            // Packet, AddPacket and SendData each refuse a null array and a size of 0.
            Assert.ThrowsAny<Exception>(() => new Packet(oConnection, 1, null));
            Assert.ThrowsAny<Exception>(() => new Packet(oConnection, 0, new byte[1]));
            Assert.ThrowsAny<Exception>(() => oConnection.AddPacket(null, 1));
            Assert.ThrowsAny<Exception>(() => oConnection.AddPacket(new byte[1], 0));
            Assert.ThrowsAny<Exception>(() => oConnection.SendData(null, 1));
            Assert.ThrowsAny<Exception>(() => oConnection.SendData(new byte[1], 0));
        }
    }
}
