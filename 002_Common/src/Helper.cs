using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Net;
using System.Text;
using System.IO;
using System.Web;

namespace Common
{
    public static class Helper
    {
        #region consts

        private const string TORVIRIX_WEBSITE_URL = "vendor.example";
        private const string GOOGLE_WEBSITE_URL = "google.com";

        #endregion const

        /// <summary>
        /// Copies byteData.Length bytes with no check against data.Size; the caller must make sure
        /// the segment is large enough.
        /// </summary>
        public static void CopyBytesToSegment(byte[] byteData, Segment data)
        {
            Marshal.Copy(byteData, 0, data.Data, byteData.Length);
        }

        /// <summary>
        /// Null yields an empty array rather than an exception.
        /// </summary>
        public static byte[] CopyBytesFromSegment(Segment data)
        {
            if(data == null)
            {
                return new byte[0];
            }
            byte[] result = new byte[data.Size];
            // The cast to int limits a single copy to int.MaxValue bytes.
            Marshal.Copy(data.Data, result, 0, (int)data.Size);
            return result;
        }

        /// <summary>
        /// converts bytes array contaning structure to strucure object
        /// </summary>
        /// <param name="byteData">bytes array</param>
        /// <param name="structureType">type of strucure</param>
        /// <returns>structure object</returns>
        public static object BytesToStructure(byte[] byteData, Type structureType)
        {
            // The array is pinned so its address stays fixed while the structure is marshalled
            // from it.
            object obj = null;
            //First we create an instance of GCHandle that we are going to create.
            GCHandle handle = GCHandle.Alloc(byteData, GCHandleType.Pinned);
            try
            {
                //Now create an object that is of the same type as our structure.
                obj = Marshal.PtrToStructure(handle.AddrOfPinnedObject(), structureType);
            }
            finally
            {
                //Free the GCHandle when done.
                handle.Free();
            }
            return obj;
        }
        
        /// <summary>
        /// Gets the regular expression to match IP address.
        /// </summary>
        /// <returns>Regex for IP address</returns>
        public static Regex GetIpAddressRegex()
        {
            // Matches only the dotted four-group shape; each group may be up to 999, so use
            // IsIPAddressValid for range checks.
            return new Regex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b", RegexOptions.Compiled);
        }

        /// <summary>
        /// Check the Internet connection.
        /// </summary>
        /// <returns></returns>
        public static bool CheckInternetConnection()
        {
            // The vendor host is tried first, then google.com; success on either counts as online.
            bool isInternetAvailable = false;
            Ping pingSender = new Ping();
            try
            {
                PingReply reply = pingSender.Send(TORVIRIX_WEBSITE_URL);
                if ((reply != null) && (reply.Status == IPStatus.Success))
                {
                    isInternetAvailable = true;
                }
                else //fallback for Google
                {
                    // Runs only when the first reply is not Success; a PingException from the
                    // first host skips this fallback.
                    using (Ping googlePing = new Ping())
                    {
                        PingReply googleReply = googlePing.Send(GOOGLE_WEBSITE_URL);
                        if ((googleReply != null) && (googleReply.Status == IPStatus.Success))
                        {
                            isInternetAvailable = true;
                        }
                    }
                }
            }
            catch (PingException)
            {
                //no internet available
            }
            catch (System.Net.Sockets.SocketException)
            {
                //no internet available
            }
            finally
            {
                pingSender.Dispose();
            }
            return isInternetAvailable;
        }

        /// <summary>
        /// Converts hex string to byte array
        /// </summary>
        /// <param name="hexText">hex string to convert</param>
        /// <returns>byte array</returns>
        public static List<byte> ConvertHexStringToByteArray(string hexText)
        {
            if(hexText == null)
                throw new ArgumentNullException("hexText");
            // Odd lengths are rejected because digits are read in pairs.
            if(hexText.Length % 2 == 1)
                throw new ArgumentException("hexText must be odd number");

            List<byte> byteArray = new List<byte>();

            // Example: "0AFF" gives [0x0A, 0xFF]; a non-hex pair throws FormatException from
            // byte.Parse.
            while (hexText.Length > 0)
            {
                string hex = hexText.Substring(0, 2);
                hexText = hexText.Substring(2);

                byte valueByte = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
                byteArray.Add(valueByte);
            }

            return byteArray;
        }

        /// <summary>
        /// Converts hex string to hex byte string
        /// example: "30" => "0"
        /// </summary>
        /// <param name="hexText">hex string</param>
        /// <returns>hex byte string</returns>
        public static string ConvertHexStringToHexByteString(string hexText)
        {
            if (hexText == null)
                throw new ArgumentNullException("hexText");

            List<byte> byteArray = ConvertHexStringToByteArray(hexText);

            string resultString = "";
            foreach(byte valueByte in byteArray)
            {
                // Each byte becomes the char with the same code, so "4142" becomes "AB".
                resultString += (char)valueByte;
            }

            return resultString;
        }

        /// <summary>
        /// Returns string empty or containing "s" for numeric ending for singular and plural words.
        /// In RU countries returns "Time(s): 1", but in en - "Time: 1"
        /// </summary>
        /// <param name="number">number heading 0 is used for plurar</param>
        /// <returns>empty string or "s" for <paramref name="number"/>%10 == 1</returns>
        public static string GetNumericEnding(Int32 number)
        {
            return GetNumericEnding((Int64)number);
        }

        /// <summary>
        /// Returns string empty or containing "s" for numeric ending for singular and plural words.
        /// In RU countries returns "Time(s): 1", but in en - "Time: 1"
        /// </summary>
        /// <param name="number">number heading 0 is used for plurar</param>
        /// <returns>empty string or "s" for <paramref name="number"/>%10 == 1</returns>
        public static string GetNumericEnding(Int64 number)
        {
            // Example: 1 and 21 give "", while 11 and 0 give "s", as only the last digit is
            // tested.
            return number % 10 == 1 ? "" : "s";
        }

        public static bool IsIPAddressValid(string ipAddress)
        { 
            if (String.IsNullOrEmpty(ipAddress))
                return false;

            IPAddress ipOut = null;
            // IPAddress.TryParse also accepts IPv6 text and short forms, not just four dotted
            // groups.
            return IPAddress.TryParse(ipAddress, out ipOut);
        }

        /// <summary>
        /// Send error message to the error report server
        /// </summary>
        /// <param name="dataToSend">Error message data</param>
        public static string SendMail(string dataToSend)
        {
            if (dataToSend == null)
                throw new ArgumentNullException("dataToSend");

            StringBuilder errorFlags = new StringBuilder();
            // Every failure, network or server, is swallowed and yields an empty string.
            try
            {
                WebRequest request = WebRequest.Create("http://errors.example/cgi-bin/erp.py");
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // The body is URL-encoded, so ASCII encoding covers every character in it.
                string postData = string.Format("err={0}", HttpUtility.UrlEncode(dataToSend));
                ASCIIEncoding encoding = new ASCIIEncoding();
                byte[] postDataBuffer = encoding.GetBytes(postData);
                request.ContentLength = postDataBuffer.Length;
                using (Stream newStream = request.GetRequestStream())
                    newStream.Write(postDataBuffer, 0, postDataBuffer.Length);

                using (WebResponse response = request.GetResponse())
                using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                    errorFlags.Append(streamReader.ReadToEnd());
            }
            catch (Exception)
            {
            }
            return errorFlags.ToString();
        }

    }
}
