/*
 * Keeps process-wide configuration: a settings object saved to and read from XML, a shared default
 * instance, and base64 and SHA-256 text helpers. Save and Load both switch the working directory
 * to ServerPaths.softDIR first, so that field must be set before either is called, and relative
 * file names resolve against it. Load returns a newly deserialized object and leaves the caller
 * unchanged.
 */
using Librarys;
using System;
using System.Text;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.IO;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;

namespace Librarys
{
    public class ServerPaths
    {
        public static string softDIR;
    }
    public static class Sett
    {
        /// <summary>
        /// Holds the field defaults until it is replaced, for example by the result of Load.
        /// </summary>
        public static settings getSettings = new settings();
    }
    public class Security
    {
        public static string DecodeFrom64(string toDecode)
        {
            byte[] todecode_byte = System.Convert.FromBase64String(toDecode);
            // The bytes are read as ASCII, so any decoded byte above 127 comes back as '?' instead
            // of its original character.
            string returnValue = System.Text.Encoding.ASCII.GetString(todecode_byte);

            return returnValue;
        }
        public static string Encrypt(string plainText)
        {
            byte[] textToBytes = Encoding.Default.GetBytes(plainText);
            byte[] result = new SHA256Managed().ComputeHash(textToBytes);
            // BitConverter gives dash-separated pairs such as "AB-CD"; removing the dashes and
            // lowering the case yields 64 hex characters for the 32-byte digest.
            return BitConverter.ToString(result).Replace("-", "").ToLower();
        }
    }

    public class settings
    {
        public int port = 8888;

        public int user_count = 128;
        public string user_password;
        public string moder_password;
        public string admin_password;
        public int server_timeout = 5 * 1000;
        public int log_limit = 1024*100;
        public String www_root = "./www/";
        public string logo = "IP Decoder";
        public string screen = "-f image2 -updatefirst 1 -t 1 -y";
        public string output = "-f decklink -pix_fmt uyvy422 -s 1920x1080 -r 25000/1000 -an \"DeckLink Studio 2\"";
        
        public List<string> Categories; //categorie name
        public List<string> names; //name
        public List<string> inputs; //input url

        public void Save(string file, bool BackUp)
        {
            Directory.SetCurrentDirectory(ServerPaths.softDIR);
            // The existing file is copied to settings.bak in softDIR, overwriting any older
            // backup, before FileMode.Create truncates it.
            if (BackUp && File.Exists(file))
                File.Copy(file, "settings.bak", true);

            XmlSerializer XmlS = new XmlSerializer(typeof(settings));
            FileStream TextStream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                XmlS.Serialize(TextStream, this);
                TextStream.Flush();
            }
            catch { }
            if (TextStream != null)
                TextStream.Dispose();
        }
        public settings Load(string file)
        {
            Directory.SetCurrentDirectory(ServerPaths.softDIR);
            if (!File.Exists(file))
                Save(file, false);

            XmlSerializer XmlS = new XmlSerializer(typeof(settings));
            settings sett = new settings();
            FileStream TextStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            try
            {
                // Fields absent from the XML keep the defaults set in the field initializers.
                sett = (settings)XmlS.Deserialize(TextStream);
            }
            finally
            {
                TextStream.Dispose();
            }
            return sett;
        }
    }
}
