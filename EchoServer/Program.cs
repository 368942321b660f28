using System;
using DSockBase;

namespace EchoServer
{
    /// <summary>
    /// Host program for the library: sends every chunk a client sends back to it, until a line (or
    /// the end of input) on standard input. Arguments: IP address and port, 127.0.0.1 9000 by default.
    /// </summary>
    class Program
    {
        static DLog.Log m_oLog = new DLog.Log(0);
        static DUtils.Utils m_oUtils = new DUtils.Utils();

        static void Main(string[] args)
        {
            string strAddress = args.Length > 0 ? args[0] : "127.0.0.1";
            int iPort = args.Length > 1 ? int.Parse(args[1]) : 9000;
            SockBase oSockBase = new SockBase(strAddress, iPort, new OnConnect(OnConnect), new OnDisconnect(OnDisconnect), new OnRecv(OnRecv), new OnSend(OnSend), new OnPacketProcess(OnPacketProcess));
            m_oLog.WriteLog("Listening on {0}:{1}; Enter stops the server", strAddress, iPort);
            Console.In.ReadLine();
            oSockBase.Release();
        }

        static void OnConnect(Connection oConnection)
        {
            // Kept for OnDisconnect, which runs after the socket is closed. A client that leaves at
            // once may be closed already, and a throw here would end the accept thread.
            try
            {
                oConnection.Object = oConnection.Socket.RemoteEndPoint;
            }
            catch(Exception)
            {
                return;
            }
            m_oLog.WriteLog("{0} connected", oConnection.Object);
        }

        static void OnDisconnect(Connection oConnection)
        {
            m_oLog.WriteLog("{0} disconnected", oConnection.Object);
        }

        static void OnRecv(Connection oConnection, byte[] aData, int iSize)
        {
            if( iSize > 0 )
            {
                oConnection.AddPacket(aData, iSize);
            }
        }

        static void OnSend(Connection oConnection, int iSize)
        {
            m_oLog.WriteLog("{0}: sent {1} bytes", oConnection.Object, iSize);
        }

        static void OnPacketProcess(Connection oConnection, byte[] aData, int iSize)
        {
            m_oLog.WriteLog("{0}: {1}", oConnection.Object, m_oUtils.ByteArrayToString(aData));
            oConnection.SendData(aData, iSize);
        }
    }
}
