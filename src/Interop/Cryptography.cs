/*
 * Encrypts and decrypts strings with Rijndael (AES with the default 128-bit block) under a key and
 * IV fixed in the constructor, exchanging ciphertext as Base64 text. Because every instance uses
 * the same key and IV, text encrypted by one instance decrypts with any other. Both methods log
 * failures to the supplied Log and return an empty string instead of throwing.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System;
using ElneBex;
namespace ZennoTo.Interop {
	/// <summary>
	/// 暗号化、複合化を行うクラス
	/// </summary>
	public class Cryptography {
		private byte[] m_bytesKey;
		private byte[] m_bytesIV;
		private Log m_log;
		
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="log">ログを記録するログオブジェクト</param>
		public Cryptography(ref Log log) {
			// 32 ASCII bytes give a 256-bit key; the IV must match the 16-byte block size or
			// creating the transform fails.
			m_bytesKey = Encoding.ASCII.GetBytes("REPLACE-WITH-32-BYTE-SECRET-KEY!"); //32 byte(256 bit)
			m_bytesIV = Encoding.ASCII.GetBytes("REPLACE-16B-IV!!"); //16 byte(128 bit)
			m_log = log;
		}
		/// <summary>
		/// 文字列を暗号化します
		/// </summary>
		/// <param name="rawString">元となる文字列</param>
		/// <returns></returns>
		public string EncryptString(string rawString) {
			try {
				byte[] bytes = Encoding.UTF8.GetBytes(rawString);
				using (RijndaelManaged rijndael = new RijndaelManaged()) {
					using (MemoryStream strm = new MemoryStream()) {
						using (CryptoStream encstrm = new CryptoStream(strm, rijndael.CreateEncryptor(m_bytesKey, m_bytesIV), CryptoStreamMode.Write)) {
							encstrm.Write(bytes, 0, bytes.Length);
							// Closing flushes the final padded block into the memory stream, and
							// reading it before Close would lose that block. An empty input still
							// yields one 16-byte block, which is 24 Base64 characters.
							encstrm.Close();
							return Convert.ToBase64String(strm.ToArray());
						}
					}
				}
			} catch (Exception ex) {
				m_log.Write(Log.ERROR, string.Format("Cryptography Error : {0}", ex.ToString()), "Cryptography::EncryptString");
				return string.Empty;
			}
		}
		/// <summary>
		/// 暗号化された文字列を複合化します
		/// </summary>
		/// <param name="encryptedString">複合化する文字列</param>
		/// <returns>複合化された文字列</returns>
		public string DecryptString(string encryptedString) {
			try {
				// Empty input returns empty without decrypting, the same value returned on
				// failure.
				if (string.IsNullOrEmpty(encryptedString))
					return string.Empty;
					
				byte[] bytes = Convert.FromBase64String(encryptedString);
				using (RijndaelManaged rijndael = new RijndaelManaged()) {
					using (MemoryStream strm = new MemoryStream())
					using (CryptoStream decstrm = new CryptoStream(strm, rijndael.CreateDecryptor(m_bytesKey, m_bytesIV), CryptoStreamMode.Write)) {
						decstrm.Write(bytes, 0, bytes.Length);
						decstrm.Close();
						return Encoding.UTF8.GetString(strm.ToArray());
					}
				}
			} catch (Exception ex) { //エラー時はEmptyを返す
				m_log.Write(Log.ERROR, string.Format("Cryptography Error : {0}", ex.ToString()), "Cryptography::DecryptString");
				return string.Empty;
			}
		}
	}
}
