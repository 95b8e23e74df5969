/*
 * Downloads HTTP resources to local files or reports their length, with Windows ini files, wininet
 * and user32 reached through P/Invoke. OpenOneURL runs one request whose behaviour is picked by
 * iOperation. It shares the static m_cookies between calls: operation 0 stores the response
 * cookies and operation 1 sends them back with a form POST, so 0 has to run before 1.
 * Download1TaskOrGetLength reads a URL and a file name from an ini section. With an empty sThread
 * it returns the content length; otherwise it downloads one byte range into an existing file. That
 * download is coordinated with the caller through a native comma-separated char buffer and an
 * exit-flag buffer, which it reads and rewrites on every chunk.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace LorleRel
{
    public interface ICalculator
    {
        void CopyStream(Stream input, Stream output);
        long OpenOneURL(string sWebURL, string sDesfile, string sPostdata, int iOperation);
        /// <summary>
        /// Both pointers refer to caller-owned, null-terminated UTF-16 char buffers that the method
        /// reads, and sTransData is also written back while the download runs.
        /// </summary>
        unsafe long Download1TaskOrGetLength(string sInifile, string sSection, string sThread, char* sTransData, char* pExit, string slogfilename);

    }
    /// <summary>
    /// Keeps no per-instance state; the only shared state is the static cookie collection, which
    /// every instance sees.
    /// </summary>
    public class ManagedClass : ICalculator{

        // Member Variables
        static CookieCollection m_cookies = null;
        // for operate the ini file.
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        /// <summary>
        /// Copies the ini value into retVal, cutting it off at size characters, and yields the
        /// default string when the section or key is absent.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        // for operate the UI.
        [DllImport("User32.dll", EntryPoint = "FindWindow")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);
        [DllImport("User32.dll", EntryPoint = "MessageBox")]
        public static extern int MessageBox(int Handle, string Message, string Caption, int Type);
        /// <summary>
        /// Called with a zero handle, so the option is applied to the process rather than to one
        /// wininet session.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendMessage(int hWnd, int msg, int wParam, IntPtr lParam);

        /// <summary>
        /// Copies in 1024-byte chunks until Read returns 0; it neither flushes nor closes either
        /// stream, and no other method in this file calls it.
        /// </summary>
        public void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[1024];
            int bytesRead;
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }

        // unsing httprequest
        public Int64 OpenOneURL(string sWebURL, string sDesfile, string sPostdata, int iOperation)
        {

            try
            {
                // ServicePointManager settings are static, so this changes the connection limit
                // for the whole process on every call.
                ServicePointManager.DefaultConnectionLimit = 50;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sWebURL);

                // just get the filesize and the cookies.
                if (iOperation == 0)
                {
                    // An empty container is still needed so the response's Cookies collection is
                    // filled; m_cookies is then replaced by whatever this response set.
                    CookieCollection cookies0 = new CookieCollection();
                    request.CookieContainer = new CookieContainer();  // Cookie....         
                    request.CookieContainer.Add(cookies0);
                    HttpWebResponse aspxAuthResponse0 = (HttpWebResponse)request.GetResponse();
                    // ContentLength is -1 when the server sends no Content-Length header, so
                    // operation 0 can return -1 without an error.
                    Int64 filesize = aspxAuthResponse0.ContentLength;
                    m_cookies = aspxAuthResponse0.Cookies;
                    aspxAuthResponse0.Close();
                    request.Abort();
                    return filesize;
                }

                // post the username and password.
                if (iOperation == 1)
                {
                    request.CookieContainer = new CookieContainer();  // Cookie....         
                    // Sends the cookies captured by the last operation 0 call.
                    request.CookieContainer.Add(m_cookies);
                    request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:10.0.2) Gecko/20100101 Firefox/10.0.2";
                    request.Method = "POST";
                    request.AllowWriteStreamBuffering = true;
                    request.ProtocolVersion = HttpVersion.Version11;
                    request.AllowAutoRedirect = true;


                    request.ContentType = "application/x-www-form-urlencoded";
                    // ContentLength must equal the byte count written; ASCII turns any non-ASCII
                    // character into '?', one byte each.
                    byte[] postData = Encoding.ASCII.GetBytes(sPostdata);
                    request.ContentLength = postData.Length;

                    Stream requestStream = request.GetRequestStream();
                    requestStream.Write(postData, 0, postData.Length);
                    requestStream.Close();

                }
                // Operations 2 and 3 attach no cookie container, so m_cookies is not sent.
                if (iOperation == 2 || iOperation == 3)
                {
                    request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:10.0.2) Gecko/20100101 Firefox/10.0.2";
                }

                // get the stream of the file and download the file.
                using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream remoteStream = response.GetResponseStream();
                Int64 lenFile = response.ContentLength;
                // Returns the header length without reading the body.
                if (iOperation == 3) // Get the https filesize.
                {
                    remoteStream.Close();
                    response.Close();
                    return lenFile;
                }
                byte[] buffer = new byte[4096];
                int bytesRead;
                Int64 lReaded = 0;
                // File.Create truncates, so nothing of an older, longer file is left behind.
                using (Stream localStream = File.Create(sDesfile))
                {
                    // The do-while also writes the final zero-byte read, which adds nothing, so
                    // lReaded ends as the total number of body bytes stored.
                    do
                    {
                        bytesRead = remoteStream.Read(buffer, 0, buffer.Length);
                        localStream.Write(buffer, 0, bytesRead);
                        lReaded += bytesRead;

                    } while (bytesRead > 0);
                    localStream.Close();
                }

                remoteStream.Close();
                response.Close();
                request.Abort();
                return lReaded;
            }
            catch (Exception)
            {

            }
            // Every exception in the try block, whether network, file or cast, ends up here and
            // yields -1.
            return -1;
        }

        // transdata is: lLen,lStart,lEnd,lReaded,lFilesize
        public unsafe Int64 Download1TaskOrGetLength(string sInifile, string sSection, string sThread, char* sTransData, char* pExit, string slogfilename)
        {
            // Log lines tagged c#001 to c#005 are appended to slogfilename as the steps run.
            StringBuilder sBuilderURL, sBuilderFilename;
            Int64  lLen = 0, lEnd = 0, lReaded = 0, lStart = 0, lFilesize = 0;
            using StreamWriter sw = File.AppendText(slogfilename);
            sw.Write("c#001 - " + sInifile + "\r\n");
            sw.Write("c#002 - " + sSection + "\r\n");

            // for operate the ini file
            sBuilderURL = new StringBuilder(1000);
            sBuilderFilename = new StringBuilder(200);
            // A missing key gives an empty string, and values longer than the 1000 or 200 buffer
            // sizes are truncated.
            GetPrivateProfileString(sSection, "dlurl", "", sBuilderURL, 1000, sInifile);
            GetPrivateProfileString(sSection, "filename", "", sBuilderFilename, 200, sInifile);
            sw.Write("c#003 - " + sBuilderURL + "\r\n");
            sw.Write("c#004 - " + sBuilderFilename + "\r\n");

            // For transdata
            string sSeparator = ",";
            // new string(char*) reads up to the first null character.
            string sTransStr = new string(sTransData);
            // Fields are parsed in the order lLen,lStart,lEnd,lReaded,lFilesize. For example,
            // "100,200,299,40,1000" gives lStart 200 and lReaded 40, so the download resumes at
            // byte 240. Fewer than five fields or a non-numeric field throws.
            if (!sThread.Equals("")) // download.
            {
                // The pattern is a plain comma, so this is an ordinary split and IgnoreCase has no
                // effect.
                string[] sArrTransData = Regex.Split(sTransStr, sSeparator, RegexOptions.IgnoreCase);
                lLen = Convert.ToInt64(sArrTransData[0]);
                lEnd = Convert.ToInt64(sArrTransData[2]);
                lReaded = Convert.ToInt64(sArrTransData[3]);
                lStart = Convert.ToInt64(sArrTransData[1]);
                lFilesize = Convert.ToInt64(sArrTransData[4]);
            }

            int iConnectTimeout = 45000;
            // The 45000 value is passed by address together with the size of an int.
            InternetSetOption(IntPtr.Zero, 6, (IntPtr)(&iConnectTimeout), sizeof(int));

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sBuilderURL.ToString());
            request.UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; rv:10.0.2) Gecko/20100101 Firefox/10.0.2";
            request.Credentials = new NetworkCredential("username", "password", "domain");

            // get file if the sThread isn't NULL, then get the filesize.      
            if (!sThread.Equals("")) { request.AddRange(lStart + lReaded); }
            using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            Stream remoteStream = response.GetResponseStream();
            // For a ranged request this is the length of the remaining part, not of the whole
            // file.
            Int64 lenFile = response.ContentLength;

            // Get the filesize and return.
            if (sThread.Equals("")) // If sThread is NULL then Get the filesize and return.
            {
                remoteStream.Close();
                sw.Write("c#005 - the https filesize is : " + lenFile.ToString() + "\r\n\r\n");
                sw.Close();
                return lenFile;
            }
            else
            {
                sw.Write("\r\n");
                sw.Close();
            }

            // write to the file if the sThread isn't NULL, or Get the filesize.
            byte[] buffer = new byte[4096];
            int bytesRead;

            // FileMode.Open requires the file to exist already, and FileShare.ReadWrite lets other
            // writers keep the same file open at the same time.
            using (Stream localStream = File.Open(sBuilderFilename.ToString(), FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                // Starts writing where this segment's previous progress stopped, lStart + lReaded.
                localStream.Seek(lStart + lReaded, SeekOrigin.Begin);

                // do control the threads.
                while ((bytesRead = remoteStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // get the transdata.
                    sTransStr = new string(sTransData);
                    // The buffer is parsed again on each chunk, so a change to lEnd made by its
                    // owner takes effect mid-download.
                    string[] sArrTransData = Regex.Split(sTransStr, sSeparator, RegexOptions.IgnoreCase);
                    lEnd = Convert.ToInt64(sArrTransData[2]);
                    // An lEnd of 0 holds the loop, polling every 200 ms until the field becomes
                    // nonzero, with the chunk already read kept in the buffer.
                    if (lEnd == 0)
                    {
                        System.Threading.Thread.Sleep(200);
                    }

                    while (lEnd == 0) {
                        sTransStr = new string(sTransData);
                        sArrTransData = Regex.Split(sTransStr, sSeparator, RegexOptions.IgnoreCase);
                        lEnd = Convert.ToInt64(sArrTransData[2]);
                        if (lEnd == 0) {
                            System.Threading.Thread.Sleep(200);
                        }
                    }

                    // if the current reading size pluse readed size large than EndSize then 
                    if ((lReaded + bytesRead) > lEnd) { bytesRead = (int)(lEnd - lReaded); };	// for the last time

                    // The count was clipped just before this write: with lReaded 90, lEnd 100 and
                    // bytesRead 4096, only 10 bytes are written, lReaded becomes 100 and the loop
                    // stops.
                    localStream.Write(buffer, 0, bytesRead);
                    lReaded += bytesRead;

                    // ReWrite string to transdata.
                    sTransStr = string.Format("{0:F0},{1:F0},{2:F0},{3:F0},{4:F0}", lLen, lStart, lEnd, lReaded, lFilesize);
                    // The updated five fields are copied back over sTransData and null-terminated,
                    // so the caller's buffer must hold the string length plus one character.
                    char[] chTransStr = sTransStr.ToCharArray();
                    IntPtr iPtrTransStr = (IntPtr)sTransData;
                    Marshal.Copy(chTransStr, 0, iPtrTransStr, sTransStr.Length);
                    sTransData[sTransStr.Length] = '\0';
                    // An exit flag of exactly "1" stops the download after the current chunk has
                    // been recorded.
                    sTransStr = new string(pExit);
                    if (sTransStr == "1" || lReaded >= lEnd) { break; }

                }

                localStream.Close();
            }
            remoteStream.Close();
            // Returns the ranged response length, not the bytes written; the progress made is in
            // the lReaded field of sTransData.
            return lenFile;
        }

    }
}
