/*
 * Keeps the list of live connections behind the list's SyncRoot, adding each accepted connection
 * and removing and closing connections on request.
 */
using System;
using System.Net.Sockets;
using System.Collections;

namespace DSockBase 
{
    class EAddConnection : System.Exception {}
    class ERemoveConnection : System.Exception {}
    public class ConnectionMgr 
    {
        private ArrayList m_lstConnections = null;

        public ConnectionMgr()
        {
            m_lstConnections = new ArrayList();
        }

        public void AddConnection(Connection oConnection)
        {            
            if( oConnection != null )
            {
                lock(m_lstConnections.SyncRoot)
                {
                    m_lstConnections.Add(oConnection);
                }
            }
            else
            {
                throw new EAddConnection();
            }
        }
        /// <summary>
        /// Close runs after the lock is released; its disconnect handler may come back here, where
        /// the second Remove finds nothing and Close returns because the connection is no longer
        /// alive.
        /// </summary>
        public void RemoveConnection(Connection oConnection)
        {
            if( oConnection != null )
            {
                lock(m_lstConnections.SyncRoot)
                {
                    m_lstConnections.Remove(oConnection);
                }
                oConnection.Close();
            }
            else
            {
                throw new ERemoveConnection();
            }
        }

        /// <summary>
        /// Hands out the live list itself, not a copy, so callers must hold its SyncRoot while
        /// reading it, as the keep-alive loop and Release do.
        /// </summary>
        public ArrayList Connections
        {
            get
            {
                return m_lstConnections;
            }
        }

        public int Count
        {
            get
            {
                int iOut;
                lock(m_lstConnections.SyncRoot)
                {
                    iOut = m_lstConnections.Count;
                }
                return iOut;
            }
        }
    }
}
