/*
 * Converts a ProtocolData message to Rijndael-encrypted bytes and back. EncryptProtocolData joins
 * Version, DataType, one number that depends on the type, and the escaped InfoList items with '|'
 * into UTF-8 text, then encrypts it. DecryptProtocolData decrypts the bytes and splits the text
 * field by field, undoing the escapes. Both methods use the key and IV fixed in the constructor,
 * so both ends of a link must hold the same pair. Failures are written to the Log given at
 * construction and reported by a false return, not by an exception.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security;
using System.Security.Cryptography;

using System.IO;
using System.Net.Sockets;
using System.Net.NetworkInformation;

using ElneBex;
using ZennoTo.WatchdogService;
using ZennoTo.WatchdogService.DataTransfer;

namespace ZennoTo.Interop
{
    public class CryptographyProtocol
    {
        // For Rijndael Encryption
        private byte[] m_bytesKey;
        private byte[] m_bytesIV;

        // For Log 
        private Log m_log;


        /// <summary>
        /// The log is only stored here; it is written to by the catch blocks of both methods.
        /// </summary>
        public CryptographyProtocol(ref Log log)
        {

            // For Rijndael Encryption
            m_bytesKey = Encoding.ASCII.GetBytes("00000000-0000-0000-0000-00000000");
            // CreateEncryptor and CreateDecryptor need a key of 16, 24 or 32 bytes and an IV
            // matching the 16-byte block. Any change to these strings must keep their ASCII
            // lengths in those sizes, or every call fails into a catch block.
            m_bytesIV = Encoding.ASCII.GetBytes("00000000-0000-00");


            // For Log 
            m_log = log;
        }

        public bool EncryptProtocolData(ProtocolData data, out byte[] bytesEncrypted)
        {
            try
            {
                String plainProtocolData = data.Version + '|' +
                                           data.DataType.ToString() + '|';

                // Field 3 means a different property for each DataType, so DecryptProtocolData has
                // to read field 2 before it can read field 3.
                if (data.DataType == (int)ProtocolData.DataTypes.MMAction)
                    plainProtocolData += ((int)data.ActionType).ToString() + '|';
                else if (data.DataType == (int)ProtocolData.DataTypes.MMRecovery)
                    plainProtocolData += ((int)data.RecoveryType).ToString() + '|';
                else
                    plainProtocolData += data.DataBrief.ToString() + '|';

                // InfoList's SyncRoot is held during the enumeration, so code that locks the same
                // root cannot change the list while it is read.
                lock (data.InfoList.SyncRoot)
                {
                    // Backslashes are doubled before pipes are escaped. If the order were
                    // reversed, the backslash added before a '|' would be doubled as well.
                    // Example: the item a|b\ becomes a\|b\\ and is then followed by a separator.
                    foreach (String info in data.InfoList)
                        plainProtocolData += info.Replace("\\", "\\\\").Replace("|", "\\|") + '|';
                }

                // Only the last item's separator is removed. With no items, the '|' after field 3
                // stays, because DecryptProtocolData only reads a field that has a '|' after it.
                // So "1|5|0|" sets DataBrief to 0, while "1|5|0" would leave DataBrief unset.
                if (data.InfoList.Count > 0)
                    plainProtocolData = plainProtocolData.Remove(plainProtocolData.Length - 1);

                byte[] bytesPlain = Encoding.UTF8.GetBytes(plainProtocolData);
                using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
                using (MemoryStream MS = new MemoryStream())
                using (CryptoStream CS = new CryptoStream(MS, rijndaelManaged.CreateEncryptor(m_bytesKey, m_bytesIV), CryptoStreamMode.Write))
                {
                    // Close flushes the final padded block into MS, so ToArray has to come after
                    // it or the last block would be missing.
                    CS.Write(bytesPlain, 0, bytesPlain.Length);
                    CS.Close();

                    bytesEncrypted = MS.ToArray();
                }

                return true;
            }
            catch (Exception x)
            {
                m_log.Write(Log.ERROR, String.Format("CryptographyProtocol Error : {0}", x.ToString()), "CryptographyProtocol::EncryptProtocolData");
                // On failure the out array is empty rather than null.
                bytesEncrypted = new byte[] { };
                return false;
            }
        }

        public bool DecryptProtocolData(byte[] bytesEncrypted, out ProtocolData data)
        {
            // data is created before the try so the out parameter is set on every path. After a
            // parse error it keeps whichever fields were already filled.
            data = new ProtocolData();

            try
            {
                // An empty buffer returns false without writing to the log. A null buffer throws,
                // and the catch logs it.
                if (bytesEncrypted.Length == 0)
                    return false;

                String plainProtocolData;

                using (RijndaelManaged rijndaelManaged = new RijndaelManaged())
                using (MemoryStream MS = new MemoryStream())
                using (CryptoStream CS = new CryptoStream(MS, rijndaelManaged.CreateDecryptor(m_bytesKey, m_bytesIV), CryptoStreamMode.Write))
                {
                    // A wrong key or damaged input can throw at Close when the padding does not
                    // check out, which lands in the catch.
                    CS.Write(bytesEncrypted, 0, bytesEncrypted.Length);
                    CS.Close();

                    plainProtocolData = Encoding.UTF8.GetString(MS.ToArray());
                }

                // indexSep is where the next field starts. countSep is that field's 1-based
                // number: 1 Version, 2 DataType, 3 the type-dependent value, 4 and later InfoList
                // items. infoStrTemp collects the pieces of an item that was split at an escaped
                // '|'.
                int indexSep = 0;
                int countSep = 1;
                string infoStrTemp = String.Empty;
                // The loop ends only through the breaks in the no-separator branch. When the text
                // ends in '|', indexSep reaches Length and IndexOf returns -1 there.
                while (indexSep <= plainProtocolData.Length)
                {
                    int indexFound = plainProtocolData.IndexOf('|', indexSep);
                    if (indexFound != -1)
                    {
                        string info = plainProtocolData.Substring(indexSep, indexFound - indexSep);

                        switch (countSep)
                        {
                            case 1:
                                {
                                    data.Version = info;
                                    break;
                                }
                            case 2:
                                {
                                    // A non-numeric field makes Convert.ToInt32 throw, so the
                                    // method logs the error and returns false.
                                    data.DataType = Convert.ToInt32(info);
                                    break;
                                }
                            case 3:
                                {
                                    if (data.DataType == (int)ProtocolData.DataTypes.MMAction)
                                        data.ActionType = (BaseComponents.ActionType)Convert.ToInt32(info);
                                    else if (data.DataType == (int)ProtocolData.DataTypes.MMRecovery)
                                        data.RecoveryType = (BaseComponents.RecoveryType)Convert.ToInt32(info);
                                    else
                                        data.DataBrief = Convert.ToInt32(info);

                                    break;
                                }
                            default:
                                {
                                    // An odd run of trailing backslashes escapes the separator (a backslash itself is sent doubled)
                                    if ((info.Length - info.TrimEnd('\\').Length) % 2 == 1)
                                    {
                                        // Example: a\|b\\|c first splits off a\, which has one
                                        // trailing backslash (odd), so it becomes a and is held as
                                        // a|. The next piece, b\\, has two (even), so it becomes
                                        // b\ and completes the item a|b\.
                                        info = info.Remove(info.Length - 1).Replace("\\\\", "\\");

                                        infoStrTemp += info;
                                        infoStrTemp += "|";
                                    }
                                    else
                                    {
                                        info = info.Replace("\\\\", "\\");
                                        if (!String.IsNullOrEmpty(infoStrTemp))
                                        {
                                            data.InfoList.Add(infoStrTemp + info);
                                            infoStrTemp = String.Empty;
                                        }
                                        else
                                            data.InfoList.Add(info);
                                    }

                                    break;
                                }
                        }

                        countSep++;
                    }
                    else
                    {
                        // Text with fewer than three separators stops here and still returns true,
                        // leaving the unread fields at their defaults.
                        if (countSep < 4)
                            break;

                        // The last item has no separator after it, so it runs to the end of the
                        // text and is joined to any held pieces. An empty last piece with nothing
                        // held adds no item.
                        string info = plainProtocolData.Substring(indexSep, plainProtocolData.Length - indexSep);
                        info = info.Replace("\\|", "|").Replace("\\\\", "\\");

                        if (!String.IsNullOrEmpty(infoStrTemp))
                            data.InfoList.Add(infoStrTemp + info);
                        else
                        {
                            if (String.IsNullOrEmpty(info))
                                break;

                            data.InfoList.Add(info);
                        }

                        break;
                    }

                    indexSep = indexFound + 1;
                }

                return true;
            }
            catch (Exception x)
            {
                m_log.Write(Log.ERROR, String.Format("CryptographyProtocol Error : {0}", x.ToString()), "CryptographyProtocol::DecryptProtocolData");
                return false;
            }
        }
    }

}
