/*
 * Encrypts strings with Rijndael in CBC mode with PKCS7 padding under one fixed key and IV,
 * producing lowercase hex, and Decrypt reverses it. Encrypt pushes the UTF-8 bytes through a
 * CryptoStream into memory and hex-encodes the result with Encode. Decrypt turns the hex back into
 * bytes with Decode and reads UTF-8 text out through a decrypting stream. Both methods pass input
 * without content straight back.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Draderel.Utils;

namespace Draderel.Common
{
    public static class Crypter
    {
        /// <summary>
        /// KeySize is this string's length in bits and the key is its ASCII bytes, so a
        /// 16-character string yields a 128-bit key; any new value must keep a length Rijndael
        /// accepts.
        /// </summary>
        private static string key = "KEY-PLACEHOLDER!";
        /// <summary>
        /// BlockSize likewise comes from this string's length, so the IV length fixes the block
        /// size too.
        /// </summary>
        private static string iv = "IV--PLACEHOLDER!";

        public static string Encrypt(string text)
        {
            if (!TextUtils.HasContent(text, false))
            {
                return text;
            }
            string encrypted;
            SymmetricAlgorithm algo = null;
            ICryptoTransform enc = null;
            MemoryStream mstream = null;
            CryptoStream cstream = null;
            try
            {
                algo = new RijndaelManaged
                {
                    KeySize = key.Length * 8,
                    BlockSize = iv.Length * 8,
                    Key = Encoding.ASCII.GetBytes(key),
                    IV = Encoding.ASCII.GetBytes(iv),
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7
                };
                enc = algo.CreateEncryptor(algo.Key, algo.IV);
                mstream = new MemoryStream();
                cstream = new CryptoStream(mstream, enc, CryptoStreamMode.Write);
                byte[] data = Encoding.UTF8.GetBytes(text);
                cstream.Write(data, 0, data.Length);
                cstream.Flush();
                // FlushFinalBlock writes the padded last block, which ToArray would otherwise
                // lack; it may be called only once per stream.
                cstream.FlushFinalBlock();
                // The hex text is twice the ciphertext length, and the ciphertext is always a
                // whole number of blocks because of the padding.
                encrypted = Encode(mstream.ToArray());
            }
            finally
            {
                if (cstream != null)
                {
                    cstream.Dispose();
                }

                if (mstream != null)
                {
                    mstream.Dispose();
                }

                if (enc != null)
                {
                    enc.Dispose();
                }

                if (algo != null)
                {
                    algo.Clear();
                }
            }

            return encrypted;
        }

        public static string Decrypt(string text)
        {
            if (!TextUtils.HasContent(text, false))
            {
                return text;
            }
            string decrypted;
            byte[] data;
            try
            {
                data = Decode(text);
            }
            catch (ArgumentException)
            {
                // Text that is not valid hex is taken as never encrypted and returned unchanged.
                return text;
            }

            SymmetricAlgorithm algo = null;
            ICryptoTransform dec = null;
            MemoryStream mstream = null;
            CryptoStream cstream = null;
            StreamReader reader = null;
            try
            {
                algo = new RijndaelManaged
                {
                    KeySize = key.Length * 8,
                    BlockSize = iv.Length * 8,
                    Key = Encoding.ASCII.GetBytes(key),
                    IV = Encoding.ASCII.GetBytes(iv),
                    Mode = CipherMode.CBC,
                    Padding = PaddingMode.PKCS7
                };
                dec = algo.CreateDecryptor(algo.Key, algo.IV);
                mstream = new MemoryStream(data);
                cstream = new CryptoStream(mstream, dec, CryptoStreamMode.Read);
                reader = new StreamReader(cstream, Encoding.UTF8);
                // Hex that does not decrypt under the shared key and IV makes the read throw; that
                // exception is not caught here and reaches the caller once cleanup has run.
                decrypted = reader.ReadToEnd();
            }
            finally
            {
                if (reader != null)
                {
                    // Each cleanup step has its own empty catch, so one failing disposal neither
                    // skips the later ones nor replaces an exception already propagating.
                    try
                    {
                        reader.Dispose();
                    }
                    catch
                    {
                    }
                }

                if (cstream != null)
                {
                    try
                    {
                        cstream.Dispose();
                    }
                    catch
                    {
                    }
                }

                if (mstream != null)
                {
                    try
                    {
                        mstream.Dispose();
                    }
                    catch
                    {
                    }
                }

                if (dec != null)
                {
                    try
                    {
                        dec.Dispose();
                    }
                    catch
                    {
                    }
                }

                if (algo != null)
                {
                    try
                    {
                        algo.Clear();
                    }
                    catch
                    {
                    }
                }
            }

            return decrypted;
        }

        private static string Encode(byte[] data)
        {
            StringWriter writer = new StringWriter();
            for (int i = 0; i < data.Length; i++)
            {
                // Two lowercase digits per byte: 0x0A and 0xFF give 0aff.
                writer.Write("{0:x2}", data[i]);
            }

            return writer.ToString();
        }

        private static byte[] Decode(string data)
        {
            // An odd trailing character is dropped by the integer division, so abc decodes to the
            // single byte 0xab.
            int arrayLength = data.Length / 2;
            byte[] decoded = new byte[arrayLength];

            try
            {
                for (int i = 0; i < arrayLength; ++i)
                {
                    int offset = i * 2;
                    decoded[i] = byte.Parse(data.Substring(offset, 2), System.Globalization.NumberStyles.HexNumber);
                }
                return decoded;
            }
            catch
            {
                // Every parse failure, such as the pair zz, becomes a bare ArgumentException, the
                // one type Decrypt catches.
                throw new ArgumentException();
            }
        }
    }
}
