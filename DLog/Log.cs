/*
 * Writes timestamped log lines to the console, a per-day file, or both, depending on a type fixed
 * at construction, which opens the file in append mode when needed.
 */
using System;
using System.IO;

namespace DLog
{
    public class Log
    {
        /// <summary>
        /// 0 means console, 1 file and 2 both; other non-negative values make WriteLog write
        /// nothing.
        /// </summary>
        int m_iType;
        StreamWriter m_sw;

        public Log(int iType)
        {
            if (iType > -1)
            {
                m_iType = iType;
                // Slashes in the short date are replaced so they are not read as directory
                // separators.
                string strDateLog = string.Format("{0}.log", DateTime.Now.ToShortDateString().Replace('/', '-'));
                if (iType > 0)
                {
                    // Type 0 never opens the file, so m_sw stays null in that case.
                    m_sw = new StreamWriter(strDateLog, true);
                }
            }
            else
            {
                throw new ELogCreate();
            }
        }

        public void WriteLog(string strData, params object[] arg)
        {
            // 0=Console
            if (m_iType == 0) // Console
            {
                Console.Write("[");
                Console.Write(DateTime.Now);
                Console.Write("] ");
                Console.WriteLine(strData, arg);
            }
            else if (m_iType == 1) // File
            {
                m_sw.Write("[");
                m_sw.Write(DateTime.Now);
                m_sw.Write("] ");
                m_sw.WriteLine(strData, arg);
                // Flushing after each line keeps the file current without closing the writer.
                m_sw.Flush();
            }
            else if (m_iType == 2) // Console + File
            {
                Console.Write("[");
                Console.Write(DateTime.Now);
                Console.Write("] ");
                Console.WriteLine(strData, arg);

                m_sw.Write("[");
                m_sw.Write(DateTime.Now);
                m_sw.Write("] ");
                m_sw.WriteLine(strData, arg);
                m_sw.Flush();
            }
        }
    }
}
