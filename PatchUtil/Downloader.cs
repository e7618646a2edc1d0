/*
 * Downloads files over HTTP into a temporary sibling file, then moves that file to its final name,
 * resuming from any partial file left by an earlier attempt. Each download first makes a request
 * that only reads the response headers: ContentLength gives the expected size, and the ETag, cut
 * at its first ':', is returned as the file's MD5 tag. A second request, with a Range header when
 * resuming, streams the body into the file. The chunked variant instead issues one ranged request
 * per chunk. A one-second timer reports progress and a remaining-time estimate through the
 * caller's delegates. Byte counters, the stop flag and the current request are static, so every
 * instance shares them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Cache;
using System.IO;
using System.Timers;
using System.Windows.Forms;


namespace PatchUtil
{
    public class Downloader
    {
        /// <summary>
        /// Static, so StopDownload halts whichever download is running in any instance. No method
        /// in this class sets it back to false.
        /// </summary>
        private static bool m_bStopDownload = false;
        private bool m_bForceNullProxy = false;
        /// <summary>
        /// Static: setting BufferSize on one instance changes the read size for all downloads.
        /// </summary>
        private static int m_iBufferSize = 4096;
        /// <summary>
        /// Fires every second on a thread-pool thread to report progress; started and stopped
        /// around each body transfer.
        /// </summary>
        private System.Timers.Timer m_DownloadTimer = new System.Timers.Timer();
        /// <summary>
        /// Shared counters read by the timer. m_totalBytes is the expected final file size,
        /// m_receivedBytes counts bytes read in this session, and m_startingBytes is how much was
        /// already on disk when resuming.
        /// </summary>
        private static long m_totalBytes = 0;
        private static long m_receivedBytes = 0;
        private static DateTime m_DownloadStartTime;
        private static long m_startingBytes = 0;
        private static bool m_bForRepair = false;

        /// <summary>
        /// Holds the most recently created request so AbortDownload can cancel it from outside.
        /// </summary>
        private static HttpWebRequest webReq = null;

        public bool ForceNullProxy
        {
            get
            {
                return m_bForceNullProxy;
            }

            set
            {
                m_bForceNullProxy = value;
            }

        }

        public int BufferSize
        {
            get
            {
                return m_iBufferSize;
            }

            set
            {
                m_iBufferSize = value;
            }
        }
        /// <summary>
        /// A one-second interval makes the remaining-time estimate update once per second.
        /// </summary>
        public Downloader()
        {

            m_DownloadTimer.Interval = 1000;
            m_DownloadTimer.Elapsed += new ElapsedEventHandler(downloadTimerElapsed);
        }

        /// <summary>
        /// When no progress callback is registered the timer is never started, so no estimate is
        /// computed.
        /// </summary>
        private void startDownloadTimer()
        {
            if (reportProgress == null)
            {
                return;
            }

            if (m_DownloadTimer.Enabled == true)
            {
                m_DownloadTimer.Stop();
                m_DownloadTimer.Enabled = false;
            }
            m_DownloadTimer.Enabled = true;  //start timer
            m_DownloadTimer.Start();
            // The start time is taken here, after the response arrived, so connection setup is
            // left out of the rate estimate.
            m_DownloadStartTime = DateTime.Now;
        }

        private void stopDownloadTimer()
        {
            if (m_DownloadTimer.Enabled == true)
            {
                m_DownloadTimer.Stop();
                m_DownloadTimer.Enabled = false;
            }
        }

        /// <summary>
        /// Estimates remaining time from the fraction of this session's bytes received so far. It
        /// uses only bytes fetched in this session, so a resumed download is not credited for the
        /// part already on disk.
        /// </summary>
        private void downloadTimerElapsed(object a_source, ElapsedEventArgs a_elapsedArgs)
        {
            if (m_totalBytes <= 0)
            {
                return;
            }

            long delta = m_totalBytes - m_startingBytes;

            if (m_receivedBytes > 0 && delta > 0)
            {

                float bytesPercent = (float)m_receivedBytes / (float)delta;
                TimeSpan runningTime = DateTime.Now - m_DownloadStartTime;
                // For example, 25% received after 10 s gives 10 / 0.25 − 10 = 30 s remaining.
                double remainingTime = (runningTime.TotalSeconds / bytesPercent) - runningTime.TotalSeconds;
                // Casting to int drops the fractional seconds.
                TimeSpan timeRemainingSpan = new TimeSpan(0, 0, (int)remainingTime);
                string sTimeRemaining = "";
                // Hours are only shown when there is at least one hour left; otherwise the string
                // is MM:SS, such as "00:30".
                if (timeRemainingSpan.Hours > 0)
                {
                    sTimeRemaining = timeRemainingSpan.Hours.ToString("D2") + ":" + timeRemainingSpan.Minutes.ToString("D2") + ":" + timeRemainingSpan.Seconds.ToString("D2");
                }
                else
                {
                    sTimeRemaining = timeRemainingSpan.Minutes.ToString("D2") + ":" + timeRemainingSpan.Seconds.ToString("D2");
                }



                updateProgress(m_receivedBytes + m_startingBytes, m_totalBytes, m_bForRepair, sTimeRemaining);

            }
            else
            {
                // No bytes yet, or an unknown length, shows a placeholder instead of an estimate.
                updateProgress(m_receivedBytes + m_startingBytes, m_totalBytes, m_bForRepair, "--:--");
            }

        }

        /// <summary>
        /// Fetches the URL only to read its ETag header and returns the part before any ':' with
        /// surrounding quotes removed. It returns "No MD5 tag" when the header is absent.
        /// </summary>
        public string GetRemoteMD5Hash(string a_downloadUrl)
        {
            string md5Tag = "-1";

            HttpRequestCachePolicy noCacheNoStore = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            // This changes the process-wide default cache policy for every HttpWebRequest created
            // afterwards, not just this one.
            HttpWebRequest.DefaultCachePolicy = noCacheNoStore;

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
            request.CachePolicy = noCacheNoStore;
            request.KeepAlive = false;

            bool foundMD5 = false;

            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                for (int i = 0; i < response.Headers.Count; i++)
                {
                    if (response.Headers.Keys[i] == "ETag")
                    {
                        // For example, a header value of "abc:1" yields abc.
                        md5Tag = response.Headers[i].Trim('"').Split(':')[0];
                        foundMD5 = true;
                        break;
                    }
                }
            }

            if (foundMD5 == false)
            {
                md5Tag = "No MD5 tag";
            }
            return md5Tag;
        }

        /// <summary>
        /// Clears the shared byte counters so the timer's estimate starts fresh for the next file.
        /// </summary>
        public void resetEverything()
        {
            m_totalBytes = 0;
            m_receivedBytes = 0;
            m_startingBytes = 0;

        }

        /// <summary>
        /// Returns the MD5 tag from the ETag on success or when an equal-size file is already
        /// present. It returns "-1" on a cancelled connection error or insufficient disk space, and
        /// "StopDownload" when stopped on demand; other exceptions are rethrown.
        /// </summary>
        public string DownloadSingleFile(string a_downloadTarget, string a_downloadUrl, bool bForRepair = false, bool bDeleteOriginal = false)
        {
            resetEverything();

            long bytesReceived = 0;
            String md5Tag = "-1";
            m_bForRepair = bForRepair;
            logLine("Downloading....");

            //if the MD5 doesn't match up for a completely downloaded file, we need to create 
            //this extra file in the IE cache, since Internet Explorer will hold onto the previous
            //download's result.
            string sDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache);
            // The Internet cache folder path combined with the target's file name only; any file
            // there is deleted before downloading.
            string sDownloadCacheTempFile = sDirectory + "\\" + System.IO.Path.GetFileName(a_downloadTarget);

            

            if (File.Exists(sDownloadCacheTempFile))
            {
                PatchUtilities.safeDeleteFile(sDownloadCacheTempFile);
            }


            // Creates the target directory so the partial file can be opened inside it.
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(a_downloadTarget)))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(a_downloadTarget));
            }

            HttpRequestCachePolicy noCacheNoStore = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            HttpWebRequest.DefaultCachePolicy = noCacheNoStore;

            string sLocalDownloadTarget;

            // Each pass is one attempt. A WebException whose dialog result is anything but No
            // starts a new pass from the header request, so a retry resumes from whatever the
            // partial file holds.
            while (true)
            {

                webReq = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
                webReq.CachePolicy = noCacheNoStore;
                webReq.KeepAlive = false;
                if (m_bForceNullProxy == true)
                {
                    webReq.Proxy = null;
                }

                long responseLength = -1;
                bool foundMD5 = false;
                // This response's body is never read; only ContentLength and the ETag are used, to
                // name the partial file and to compare sizes.
                using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
                {
                    responseLength = response.ContentLength;
                    m_totalBytes = response.ContentLength;
                    for (int i = 0; i < response.Headers.Count; i++)
                    {
                        if (response.Headers.Keys[i] == "ETag")
                        {
                            md5Tag = response.Headers[i].Trim('"').Split(':')[0];
                            foundMD5 = true;
                            break;
                        }
                    }
                }

                if (foundMD5 == false)
                {
                    md5Tag = "No MD5 tag";
                }

                // Naming the partial file after the ETag means a resumed download only appends to
                // bytes fetched for the same tag. Without a usable tag, a generic ".temp" suffix
                // is shared by every version of the file.
                sLocalDownloadTarget = a_downloadTarget;
                if (foundMD5 == true && isFileNameComponent(md5Tag))
                {
                    sLocalDownloadTarget += "." + md5Tag;
                }
                else
                {
                    sLocalDownloadTarget += ".temp";
                }

                // An existing final file either gets deleted (bDeleteOriginal) or is kept only
                // when its length equals the remote ContentLength.
                if (File.Exists(a_downloadTarget))
                {
                    //check the size

                    if (bDeleteOriginal == true)
                    {
                        PatchUtilities.safeDeleteFile(a_downloadTarget);
                    }
                    else
                    {


                        FileInfo fileInfo = new FileInfo(a_downloadTarget);

                        // Only the size is compared; a local file of the same length is treated as
                        // already downloaded and the header's tag is returned without reading the
                        // file.
                        if (fileInfo.Length == responseLength)
                        {
                            logLine("Found a file of the exact same size, so skipping the download.");
                            updateProgress(responseLength, responseLength, bForRepair, "");
                            return md5Tag; 
                        }
                        else
                        {
                            logLine("Found a file with the same name, but sizes were different!");
                            logLine("Local: " + fileInfo.Length);
                            logLine("Remote: " + responseLength);

                            PatchUtilities.safeDeleteFile(a_downloadTarget);

                        }
                    }
                }

                long startPos = 0;

                // Checked before opening because FileMode.OpenOrCreate would create the file and
                // make every attempt look like a resume.
                bool fileExists = File.Exists(sLocalDownloadTarget);
                FileStream newFile = null;
                try
                {
                    // OpenOrCreate keeps existing content, which is what allows resuming by
                    // seeking to the end.
                    newFile = new FileStream(sLocalDownloadTarget, FileMode.OpenOrCreate);
                }
                catch (System.Exception ex2)
                {

                    logLine("Caught exception: " + ex2.Message);
                    throw (ex2);
                }


                // A fresh request is needed because the header request was already sent. Timeout
                // is in milliseconds, 200 seconds here.
                webReq = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
                webReq.CachePolicy = noCacheNoStore;
                webReq.KeepAlive = false;
                webReq.Timeout = 200000;

                if (fileExists)
                {
                    // Resume point: new bytes are appended after the existing partial content, and
                    // the timer's estimate excludes these bytes.
                    startPos = newFile.Length;
                    newFile.Seek(startPos, SeekOrigin.Begin);
                    m_startingBytes = newFile.Length;
                }



                try
                {


                    if (startPos > 0)
                    {
                        // Requests bytes from startPos to the end. bytesReceived is credited with
                        // the bytes already on disk so it can be compared against the full file
                        // size later.
                        webReq.AddRange(startPos);
                        bytesReceived = startPos;
                    }


                    using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
                    {
                        startDownloadTimer();

                        // A server that answers a ranged request with anything other than 206 is
                        // sending the whole file, so writing restarts at offset 0 and the resume
                        // counters are cleared.
                        if (startPos > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                        {
                            MessageBox.Show("Server doesn't support resuming, downloading entire file.");
                            newFile.Seek(0, SeekOrigin.Begin);
                            startPos = 0;
                            m_startingBytes = 0;
                            bytesReceived = 0;
                        }

                        // ContentLength here covers only the bytes still to come. For example, 600
                        // bytes on disk plus a 206 response of 400 gives a total of 1000.
                        m_totalBytes = response.ContentLength + startPos;

                        DriveInfo myDrive = new DriveInfo(Path.GetPathRoot(sLocalDownloadTarget));

                        // Only the bytes still to come are compared with the free space on the
                        // drive holding the partial file.
                        if (myDrive.TotalFreeSpace < response.ContentLength)
                        {
                            logLine("Not enough room on " + Path.GetPathRoot(sLocalDownloadTarget) + " drive!");
                            CustomTextBox.ShowBox("Not Enough Space!", "The drive containing your temp folder doesn't have enough space for the download.  Please restart the patcher and specify a new location for your temp folder, or free up space on your " + Path.GetPathRoot(sLocalDownloadTarget) + " drive.", "Ok");
                            newFile.Close();
                            stopDownloadTimer();
                            return "-1";
                        }


                        Stream downloadStream = response.GetResponseStream();
                        Byte[] downloadBuffer = new Byte[m_iBufferSize];

                        int bytesSize = 0;
                        // Reads buffer-sized blocks until the stream returns 0 or a stop is
                        // requested; each block is written before the next read.
                        bytesSize = downloadStream.Read(downloadBuffer, 0, m_iBufferSize);

                        bytesReceived += bytesSize;
                        m_receivedBytes += bytesSize;

                        while (bytesSize != 0 && m_bStopDownload == false)
                        {
                            newFile.Write(downloadBuffer, 0, bytesSize);
                            bytesSize = downloadStream.Read(downloadBuffer, 0, m_iBufferSize);
                            bytesReceived += bytesSize;
                            m_receivedBytes += bytesSize;
                        }

                        // A short download is only logged; the partial file is still moved to the
                        // target afterward unless a stop was requested.
                        if (bytesReceived != m_totalBytes && m_bStopDownload == false)
                        {
                            if (log != null)
                            {


                                log("Well, then... For some reason the downloaded size is smaller than it should be.  This ain't good!", PatchUtil.EStatusType.eStatusMain, PatchUtil.EStatus.eStatusNone);
                            }
                        }

                        // The timer is stopped before the completion callback, so no progress
                        // report arrives after completion.
                        stopDownloadTimer();
                        updateProgressComplete();

                        if (m_bStopDownload == true)
                        {
                            logLine("Shutting down on demand!");
                        }

                        newFile.Close();
                        downloadStream.Close();
                    }
                }
                catch (System.Net.WebException webException)
                {
                    // The file is closed first so the partial data stays on disk for the retry.
                    // Choosing No returns "-1"; any other result loops back for another attempt.
                    newFile.Close();
                    DialogResult dr = CustomTextBox.ShowBox("Connection Error", "There was an error while connecting:\n\n" + webException.Message + "\n\nWould you like to retry?", "Retry", "Cancel");
                    logLine("Error downloading:  " + webException.Message + "\nwebReq: " + webReq.RequestUri.ToString());

                    if (dr == System.Windows.Forms.DialogResult.No)
                    {
                        logLine(string.Format("Could not connect to patch server - {0}", webException.Message));
                    }
                    else
                    {
                        logLine("Retrying...");
                        continue;
                    }


                    logLine(string.Format("Error downloading files - {0}", webException.Message));
                    return "-1";
                }
                catch (System.Exception ex)
                {
                    // Non-network errors close the file, stop the progress timer and propagate to
                    // the caller.
                    newFile.Close();
                    stopDownloadTimer();
                    logLine("Caught an unexpected error: " + ex.Message);
                    throw (ex);
                }
                // Leaves the retry loop after a pass that ended without an exception.
                break;
            }

            // The partial file only gets the final name when the download was not stopped; a
            // stopped download leaves it in place for a later resume.
            if (m_bStopDownload == false)
            {
                File.Move(sLocalDownloadTarget, a_downloadTarget);
            }
            else
            {
                return "StopDownload";
            }


            return md5Tag;
        }


        /// <summary>
        /// Same flow as DownloadSingleFile, but after a ranged probe request the body is fetched in
        /// a_chunkSize-byte ranged requests. Each chunk's ETag is compared with the tag from the
        /// header request.
        /// </summary>
        public string DownloadSingleFile_InChunks(string a_downloadTarget, string a_downloadUrl, bool bForRepair = false, bool bDeleteOriginal = false, long a_chunkSize = 200)
        {
            resetEverything();
            long bytesReceived = 0;
            String md5Tag = "-1";
            m_bForRepair = bForRepair;
            logLine("Downloading....");

            //if the MD5 doesn't match up for a completely downloaded file, we need to create 
            //this extra file in the IE cache, since Internet Explorer will hold onto the previous
            //download's result.
            string sDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.InternetCache);
            string sDownloadCacheTempFile = sDirectory + "\\" + System.IO.Path.GetFileName(a_downloadTarget);
            
            if (File.Exists(sDownloadCacheTempFile))
            {
                PatchUtilities.safeDeleteFile(sDownloadCacheTempFile);
            }
            

            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(a_downloadTarget)))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(a_downloadTarget));
            }

            HttpRequestCachePolicy noCacheNoStore = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            HttpWebRequest.DefaultCachePolicy = noCacheNoStore;

            string sLocalDownloadTarget;

            while (true)
            {

                webReq = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
                webReq.CachePolicy = noCacheNoStore;
                webReq.KeepAlive = false;
                if (m_bForceNullProxy == true)
                {
                    webReq.Proxy = null;
                }

                long responseLength = -1;
                bool foundMD5 = false;
                using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
                {
                    responseLength = response.ContentLength;
                    m_totalBytes = response.ContentLength;
                    for (int i = 0; i < response.Headers.Count; i++)
                    {
                        if (response.Headers.Keys[i] == "ETag")
                        {
                            md5Tag = response.Headers[i].Trim('"').Split(':')[0];
                            foundMD5 = true;
                            break;
                        }
                    }
                }

                if (foundMD5 == false)
                {
                    md5Tag = "No MD5 tag";
                }

                sLocalDownloadTarget = a_downloadTarget;
                if (foundMD5 == true && isFileNameComponent(md5Tag))
                {
                    sLocalDownloadTarget += "." + md5Tag;
                }
                else
                {
                    sLocalDownloadTarget += ".temp";
                }

                if (File.Exists(a_downloadTarget))
                {
                    //check the size

                    if (bDeleteOriginal == true)
                    {
                        PatchUtilities.safeDeleteFile(a_downloadTarget);
                    }
                    else
                    {


                        FileInfo fileInfo = new FileInfo(a_downloadTarget);

                        if (fileInfo.Length == responseLength)
                        {
                            logLine("Found a file of the exact same size, so skipping the download.");
                            updateProgress(responseLength, responseLength, bForRepair, "");
                            return md5Tag;
                        }
                        else
                        {
                            logLine("Found a file with the same name, but sizes were different!");
                            logLine("Local: " + fileInfo.Length);
                            logLine("Remote: " + responseLength);

                            PatchUtilities.safeDeleteFile(a_downloadTarget);

                        }
                    }
                }

                long startPos = 0;

                bool fileExists = File.Exists(sLocalDownloadTarget);
                FileStream newFile = null;
                try
                {
                    newFile = new FileStream(sLocalDownloadTarget, FileMode.OpenOrCreate);
                }
                catch (System.Exception ex2)
                {

                    logLine("Caught exception: " + ex2.Message);
                    throw (ex2);
                }


                webReq = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
                webReq.CachePolicy = noCacheNoStore;
                webReq.KeepAlive = false;
                // The probe request only supplies ContentLength and the 206 status check, so it
                // gets a 10-second timeout.
                webReq.Timeout = 10000;

                if (fileExists)
                {
                    startPos = newFile.Length;
                    newFile.Seek(startPos, SeekOrigin.Begin);
                    m_startingBytes = newFile.Length;
                }



                try
                {


                    if (startPos > 0)
                    {
                        webReq.AddRange(startPos);
                        bytesReceived = startPos;
                    }

                    // These values are filled in while the probe response is open and used after
                    // it is closed.
                    long remainingBytes = -1;
                    int iChunksLeft = -1;
                    long lastChunkSize = -1;
                    int totalChunks = -1;
                    
                    // The probe's body is not read; its stream is discarded when the response is
                    // disposed.
                    using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
                    {
                        startDownloadTimer();

                        if (startPos > 0 && response.StatusCode != HttpStatusCode.PartialContent)
                        {
                            MessageBox.Show("Server doesn't support resuming, downloading entire file.");
                            newFile.Seek(0, SeekOrigin.Begin);
                            startPos = 0;
                            m_startingBytes = 0;
                            bytesReceived = 0;
                        }

                        m_totalBytes = response.ContentLength + startPos;

                        DriveInfo myDrive = new DriveInfo(Path.GetPathRoot(sLocalDownloadTarget));

                        

                        if (myDrive.TotalFreeSpace < response.ContentLength)
                        {
                            logLine("Not enough room on " + Path.GetPathRoot(sLocalDownloadTarget) + " drive!");
                            CustomTextBox.ShowBox("Not Enough Space!", "The drive containing your temp folder doesn't have enough space for the download.  Please restart the patcher and specify a new location for your temp folder, or free up space on your " + Path.GetPathRoot(sLocalDownloadTarget) + " drive.", "Ok");
                            newFile.Close();
                            stopDownloadTimer();
                            return "-1";
                        }

                        // remainingBytes is the part of the file still missing, so every chunk
                        // range below is offset by startPos.
                        remainingBytes = response.ContentLength;

                        // For example, 1000 remaining bytes with a 200-byte chunk size gives 5
                        // chunks. totalChunks becomes 4, the number of full chunks before the last
                        // one, and lastChunkSize is 1000 − 800 = 200.
                        iChunksLeft = (int)Math.Ceiling((float)remainingBytes / (float)a_chunkSize);
                        totalChunks = iChunksLeft - 1;
                        lastChunkSize = remainingBytes - (a_chunkSize * (totalChunks));

                        
                    }
                    
                    // One new request per chunk, each with a 20-second timeout; a WebException in
                    // any chunk goes to the retry dialog, and a retry resumes from the partial
                    // file's length.
                    for (int i = 0; i < iChunksLeft; i++ )
                    {
                        webReq = (HttpWebRequest)WebRequest.Create(a_downloadUrl);
                        webReq.CachePolicy = noCacheNoStore;
                        webReq.KeepAlive = false;
                        webReq.Timeout = 20000;

                        if (i < totalChunks)
                        {
                            // Full chunks use inclusive ranges. For the example above, chunk 0 is
                            // startPos+0 through startPos+199 and chunk 3 is startPos+600 through
                            // startPos+799.
                            webReq.AddRange(startPos + (i * a_chunkSize), startPos + ((i + 1) * a_chunkSize) - 1);
                        }
                        else
                        {
                            // The final chunk asks for startPos+800 through startPos+1000 in that
                            // example.
                            webReq.AddRange(startPos + (i * a_chunkSize), startPos + (i * a_chunkSize) + lastChunkSize);
                        }


                        using (HttpWebResponse response = (HttpWebResponse)webReq.GetResponse())
                        {
                            string newMD5 = "";
                            // Each chunk's ETag is checked against the tag from the header
                            // request. A mismatch only shows a message box; the chunk is still
                            // written.
                            for (int j = 0; j < response.Headers.Count; j++)
                            {
                                if (response.Headers.Keys[j] == "ETag")
                                {
                                    newMD5 = response.Headers[j].Trim('"').Split(':')[0];
                                    break;
                                }
                            }
                            if (newMD5 != md5Tag)
                            {
                                MessageBox.Show("Difference in md5s!!!");
                            }

                            Stream downloadStream = response.GetResponseStream();
                            Byte[] downloadBuffer = new Byte[m_iBufferSize];

                            int bytesSize = 0;
                            bytesSize = downloadStream.Read(downloadBuffer, 0, m_iBufferSize);

                            bytesReceived += bytesSize;
                            m_receivedBytes += bytesSize;

                            while (bytesSize != 0 && m_bStopDownload == false)
                            {
                                newFile.Write(downloadBuffer, 0, bytesSize);
                                bytesSize = downloadStream.Read(downloadBuffer, 0, m_iBufferSize);
                                downloadStream.Flush();
                                bytesReceived += bytesSize;
                                m_receivedBytes += bytesSize;
                            }

                            // A stop request ends the chunk loop early; the file is closed below
                            // and the caller gets "StopDownload".
                            if (m_bStopDownload == true)
                            {
                                logLine("Shutting down on demand!");

                                break;
                            }

                            downloadStream.Close();
                        }
                    }
                    // Reached after every chunk has been read or after a stop, so the completion
                    // callback fires in both cases.
                    stopDownloadTimer();
                    updateProgressComplete();

                    newFile.Close();

                }
                catch (System.Net.WebException webException)
                {
                    newFile.Close();
                    DialogResult dr = CustomTextBox.ShowBox("Connection Error", "There was an error while connecting:\n\n" + webException.Message + "\n\nWould you like to retry?", "Retry", "Cancel");
                    logLine("Error downloading:  " + webException.Message + "\nwebReq: " + webReq.RequestUri.ToString());

                    if (dr == System.Windows.Forms.DialogResult.No)
                    {
                        logLine(string.Format("Could not connect to patch server - {0}", webException.Message));
                    }
                    else 
                    {
                        logLine("Retrying...");
                        continue;
                    }
                    
                    
                    logLine(string.Format("Error downloading files - {0}", webException.Message));
                    return "-1";
                }
                catch (System.Exception ex)
                {
                    newFile.Close();
                    stopDownloadTimer();
                    logLine("Caught an unexpected error: " + ex.Message);
                    throw (ex);
                }
                break;
            }


            if (m_bStopDownload == false)
            {
                File.Move(sLocalDownloadTarget, a_downloadTarget);
            }
            else 
            {
                return "StopDownload";
            }


            return md5Tag;
        }


        /// <summary>
        /// Callbacks the caller assigns to receive log lines and progress; each is optional and
        /// only invoked when non-null.
        /// </summary>
        public delegate void Log(string logLine, PatchUtil.EStatusType a_statusType = PatchUtil.EStatusType.eStatusMain, PatchUtil.EStatus a_status = PatchUtil.EStatus.eStatusNone);

        /// <summary>
        /// Progress arrives in bytes, including any bytes resumed from disk, together with a
        /// formatted remaining-time string.
        /// </summary>
        public delegate void ReportProgress(float fBytesReceived, float fBytesTotal, bool bForRepair, string sRemaining);
        public delegate void ReportProgressComplete();

        public Log log = null;

        public ReportProgress reportProgress = null;
        public ReportProgressComplete reportProgressComplete = null;

        /// <summary>
        /// Accepts a tag as a file-name suffix only when it is non-empty, contains no character
        /// that is invalid in file names, and is not made up only of dots such as "." or "..".
        /// </summary>
        private static bool isFileNameComponent(string a_value)
        {
            return !string.IsNullOrEmpty(a_value)
                && a_value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && a_value.Trim('.').Length > 0;
        }

        /// <summary>
        /// Sends a message with the main status type and no status; does nothing when no log
        /// callback is set.
        /// </summary>
        private void logLine(string logLine)
        {
            if (log != null)
            {
                log(logLine, PatchUtil.EStatusType.eStatusMain, PatchUtil.EStatus.eStatusNone);
            }
        }

        /// <summary>
        /// Called from the timer thread as well as the download thread, so the callback may run off
        /// the UI thread.
        /// </summary>
        private void updateProgress(float fBytesReceived, float fBytesTotal, bool bForRepair, string sRemaining)
        {
            if (reportProgress != null)
            {
                reportProgress(fBytesReceived, fBytesTotal, bForRepair, sRemaining);
            }
        }

        private void updateProgressComplete()
        {
            if (reportProgressComplete != null)
            {
                reportProgressComplete();
            }
        }

        /// <summary>
        /// Static and shared: it sets the flag checked between buffer reads, so a running download
        /// stops after its current read.
        /// </summary>
        public static void StopDownload()
        {
            m_bStopDownload = true;
        }

        /// <summary>
        /// Cancels the latest request stored in webReq, which may belong to any instance because
        /// the field is static.
        /// </summary>
        public static void AbortDownload()
        {
            if (webReq != null)
            {
                webReq.Abort();
            }

        }
    }
}
