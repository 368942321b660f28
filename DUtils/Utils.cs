/*
 * Converts strings to fixed-length byte buffers in the platform default encoding, and back again.
 * Input that is too long is cut off and short input is zero-padded, and decoding stops at the
 * first zero byte.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DUtils
{
    public class Utils
    {

        public byte[] StringToByteArray(string strData, short sLength)
        {
            // The new array is zero-filled, so a short string leaves trailing zeros that
            // ByteArrayToString reads as the end.
            byte[] aData = new byte[sLength];
            byte[] aEncoded = System.Text.Encoding.Default.GetBytes(strData.ToCharArray(0, strData.Length));

            // For example, with sLength 4, "hello" encodes to 5 bytes and only the first 4 are
            // kept.
            if (aEncoded.Length > aData.Length)
            {
                for (int i = 0; i < aData.Length; i++)
                {
                    aData[i] = aEncoded[i];
                }
            }
            else
            {
                aEncoded.CopyTo(aData, 0);
            }

            return aData;
        }
        public string ByteArrayToString(byte[] aData)
        {
            // If no zero byte is found, the whole array is decoded.
            int nIndex = aData.Length;

            int i;
            int nLength;
            for (i = 0, nLength = aData.Length; i < nLength; i++)
            {
                if (aData[i] == 0x00)
                {
                    nIndex = i;
                    break;
                }
            }

            byte[] aText = new byte[nIndex];

            Array.Copy(aData, 0, aText, 0, nIndex);

            string strRet = System.Text.Encoding.Default.GetString(aText);
            return strRet;
        }

    } // Utils
} // DUtils
