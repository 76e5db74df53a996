// Working replacements for the maker's key and file utilities: AES decryption of strings and
// files with the stand-in's own key (AES-256-CBC, the IV before the cipher text, strings in
// Base64), CRC-32 of a file, decryption of a protected file to a temporary copy, XSD validation,
// and the landing-page node of Contacts.xml.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace PELVOVANCare.Utilities.KeyUtilities
{
    public static class Aes
    {
        private static readonly byte[] Key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("PELVOVANCare stand-in key"));

        public static bool DecryptString(string cipherText, ref string plainText)
        {
            try
            {
                plainText = Encoding.UTF8.GetString(Decrypt(Convert.FromBase64String(cipherText)));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool DecryptFile(string sourceFile, string targetFile)
        {
            try
            {
                File.WriteAllBytes(targetFile, Decrypt(File.ReadAllBytes(sourceFile)));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Decrypts a text file and writes the text in the given encoding.
        /// </summary>
        public static bool DecryptFile(string sourceFile, string targetFile, Encoding encoding)
        {
            try
            {
                File.WriteAllText(targetFile, Encoding.UTF8.GetString(Decrypt(File.ReadAllBytes(sourceFile))), encoding);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static byte[] Decrypt(byte[] data)
        {
            using (System.Security.Cryptography.Aes aes = System.Security.Cryptography.Aes.Create())
            {
                byte[] iv = new byte[16];
                Array.Copy(data, iv, 16);
                using (ICryptoTransform decryptor = aes.CreateDecryptor(Key, iv))
                {
                    return decryptor.TransformFinalBlock(data, 16, data.Length - 16);
                }
            }
        }
    }

    public static class FileCrc
    {
        private static readonly uint[] Table = CreateTable();

        public static uint FileCRC(string fileName)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in File.ReadAllBytes(fileName))
            {
                crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return ~crc;
        }

        private static uint[] CreateTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                table[i] = c;
            }
            return table;
        }
    }
}

namespace PELVOVANCare.Utilities.VCUtilities.FileSecurity
{
    public class FileSecurityManager
    {
        /// <summary>
        /// Decrypts a protected file to a temporary file of the same type; empty on failure.
        /// </summary>
        public string GetDecryptFilePath(string encryptedFile)
        {
            string tempFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(Path.GetFileNameWithoutExtension(encryptedFile)));
            return KeyUtilities.Aes.DecryptFile(encryptedFile, tempFile) ? tempFile : string.Empty;
        }

        public void DeleteDecryptFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
    }
}

namespace PELVOVANCare.Utilities
{
    public class XsdValidation
    {
        public XsdValidation(string xmlFile, string xsdFile)
        {
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.Schemas.Add(null, xsdFile);
                settings.ValidationType = ValidationType.Schema;
                using (XmlReader reader = XmlReader.Create(xmlFile, settings))
                {
                    while (reader.Read())
                    {
                    }
                }
                Result = true;
            }
            catch (Exception)
            {
                Result = false;
            }
        }

        public bool Result { get; private set; }
    }

    /// <summary>
    /// Contacts.xml's TroubleshooterSection: its encrypted UrlValue attribute, its children and the
    /// attributes that ask for more arguments.
    /// </summary>
    public class AnalyzeLandingPageNode
    {
        public bool DecryptLandingPageNode(ref XmlNode node)
        {
            XmlElement element = node as XmlElement;
            string url = string.Empty;
            if (element == null || !KeyUtilities.Aes.DecryptString(element.GetAttribute("UrlValue"), ref url))
            {
                return false;
            }
            element.SetAttribute("UrlValue", url);
            return true;
        }

        public string GetLandingPageURL(XmlNode node, string attributeName)
        {
            return ((XmlElement)node).GetAttribute(attributeName);
        }

        public string GetChildContent(XmlNode node, string childName)
        {
            XmlElement child = node[childName];
            return child == null ? string.Empty : child.InnerText;
        }

        public bool IsPostArgbyProperty(XmlElement node, string property)
        {
            return string.Equals(node.GetAttribute(property), "true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
