/*
 * Downloads one HTTP resource to a local file on a background thread and reports its progress to a
 * Windows Forms window. The caller sets a URL, a target file path and the owning Form, then calls
 * downloadFile, which starts a thread running t_downloadFile. That thread updates the private
 * state fields and calls raiseEvent, which uses the Form's BeginInvoke to queue a copy of the
 * downloader to one of three wrapper methods on the UI thread. The wrappers fire the public
 * events, so subscribers run on the UI thread and read a snapshot rather than the live fields.
 */
using System;
using System.Windows.Forms;

namespace System.Net.Sockets
{
    #region HTTP Downloader
    /// <summary>
    /// Fields are written by the worker thread and read by subscribers through the copies that
    /// raiseEvent makes.
    /// </summary>
    public class HTTPDownloader
    {
        #region vars
        /// <summary>
        /// Subscribers receive a member-wise copy of the downloader taken at the moment the event
        /// was raised, not the running instance.
        /// </summary>
        public delegate void downloadHandle(HTTPDownloader e);
        /// <summary>
        /// During a download the state goes Connecting, then Connected, then either
        /// DownloadComplete or Error.
        /// </summary>
        public enum ConnectionState
        {
            Disconnected,
            Connecting,
            Connected,
            Downloading,
            Error,
            DownloadComplete
        }
        /// <summary>
        /// Internal selector that tells raiseEvent which wrapper to queue; it is not exposed to
        /// callers.
        /// </summary>
        enum callEvents
        {
            ProgressChanged,
            ConnectionStateChanged,
            FileSizeKnown
        }
        /// <summary>
        /// Stored as object and cast to Form in raiseEvent, which needs the Form for BeginInvoke;
        /// the private constructor leaves it null.
        /// </summary>
        object _parent;
        private ConnectionState _connectionState = ConnectionState.Disconnected;
        /// <summary>
        /// Stays -1 until the first chunk after the initial read has been counted, and while the
        /// server sends no length, so handlers can tell "no progress yet" from 0 percent.
        /// </summary>
        private double _currentProgress = -1;
        /// <summary>
        /// Takes the response's ContentLength, which is -1 when the server sends no length; it is
        /// set before FileSizeKnown is raised.
        /// </summary>
        private long _fileSize = -1;
        /// <summary>
        /// Stays -1 through the first read and is first set inside the loop, from the running total
        /// dl.
        /// </summary>
        private int _downloaded = -1;
        private int _fullFileSize = -1;

        string _lastError;
        string _downloadAddress;
        /// <summary>
        /// Holds the full target file path: the directory part is checked to exist, and the file
        /// itself is opened with FileMode.Create, so an existing file is overwritten.
        /// </summary>
        string _downloadFolder;

        public string downloadAddress
        {
            get { return _downloadAddress; }
            set { _downloadAddress = value; }
        }
        public string downloadFolder
        {
            get { return _downloadFolder; }
            set { _downloadFolder = value; }
        }
        #endregion

        public string lastError
        {
            get
            {
                return _lastError;
            }
        }
        public double currentProgress
        {
            get
            {
                return _currentProgress;
            }
        }
        public long fileSize
        {
            get
            {
                return _fileSize;
            }
        }
        public int downloaded
        {
            get
            {
                return _downloaded;
            }
        }
        public int fullFileSize
        {
            get
            {
                return _fullFileSize;
            }
        }
        public ConnectionState connectionState
        {
            get
            {
                return _connectionState;
            }
        }
        #region events
        public event downloadHandle progressChanged;
        public event downloadHandle connectionStateChanged;
        public event downloadHandle fileSizeKnown;
        #endregion
        #region Constructors
        private HTTPDownloader() { }
        /// <summary>
        /// With this constructor, downloadAddress and downloadFolder must be set before
        /// downloadFile is called.
        /// </summary>
        public HTTPDownloader(Form _Form)
        {
            try
            {
                _parent = _Form;

            } catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
        public HTTPDownloader(string url, string path, Form _Form)
        {
            try
            {
                _downloadFolder = path;
                _downloadAddress = url;
                _parent = _Form;
            } catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
        #endregion 

        /// <summary>
        /// Returns as soon as the thread starts; success or failure is reported only through the
        /// events, and the thread is named after the URL.
        /// </summary>
        public void downloadFile()
        {
            try
            {
                Threading.Thread th = new Threading.Thread(new Threading.ThreadStart(t_downloadFile));
                th.Name = _downloadAddress;
                th.Start();
            } catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Sends its own synchronous request, separate from any download, and returns false only
        /// when ContentLength is -1; errors from the request propagate to the caller.
        /// </summary>
        public bool urlHasKnownSize()
        {
            if (!(_downloadAddress.StartsWith("http://") || _downloadAddress.StartsWith("www.")))
                throw (new ProtocolViolationException("The provided url is not valid (" + _downloadAddress + ")"));

            HttpWebRequest http_req = (HttpWebRequest)HttpWebRequest.Create(_downloadAddress.StartsWith("www.") ? "http://" + _downloadAddress : _downloadAddress);
            HttpWebResponse http_res = (HttpWebResponse)http_req.GetResponse();
            long length = http_res.ContentLength;
            http_res.Close();
            if (length == -1)
                return false;
            else
                return true;
        }
        /// <summary>
        /// Worker-thread body: it validates the inputs, then connects, streams the body to disk and
        /// reports each step through raiseEvent.
        /// </summary>
        private void t_downloadFile()
        {
            try
            {
                if (!(_downloadAddress.StartsWith("http://") || _downloadAddress.StartsWith("www.")))
                    throw (new ProtocolViolationException("The provided url is not valid (" + _downloadAddress + ")"));

                // For "C:\\evo.jpg" the last backslash is at index 2, so dir is "C:\\"; a path
                // with no backslash gives -1, Substring throws, and the download ends in the Error
                // state.
                int _lastbar = _downloadFolder.LastIndexOf("\\");
                string dir = _downloadFolder.Substring(0, _lastbar) + "\\";


                if (!IO.Directory.Exists(dir))
                    throw (new IO.DirectoryNotFoundException("The provided path could not be found (" + _downloadFolder + ")"));

                Diagnostics.Debug.WriteLine("Starting download of " + _downloadAddress);

                HttpWebRequest http_req = (HttpWebRequest)HttpWebRequest.Create(_downloadAddress.StartsWith("www.") ? "http://" + _downloadAddress : _downloadAddress);
                using HttpWebResponse http_res = (HttpWebResponse)http_req.GetResponse();

                // Connecting is raised only after GetResponse has returned, so a failed connection
                // goes straight to Error.
                _connectionState = ConnectionState.Connecting;
                this.raiseEvent(callEvents.ConnectionStateChanged);

                _fileSize = http_res.ContentLength;
                this.raiseEvent(callEvents.FileSizeKnown);

                using IO.Stream resStream = http_res.GetResponseStream();

                using IO.FileStream fs = new IO.FileStream(_downloadFolder, IO.FileMode.Create);
                // Data moves in chunks of at most 4096 bytes; Read may return fewer.
                byte[] ba = new byte[4096];

                // This first read comes before Connected is raised and is counted in dl, but it is
                // written and reported only on the first pass of the loop.
                int size = resStream.Read(ba, 0, ba.Length);


                int dl = size;

                _connectionState = ConnectionState.Connected;
                this.raiseEvent(callEvents.ConnectionStateChanged);



                // The final Read returns 0, leaving dl unchanged, so the last pass raises one more
                // ProgressChanged with the same totals before the loop ends.
                while (size > 0)
                {
                    fs.Write(ba, 0, size);
                    size = resStream.Read(ba, 0, ba.Length);
                    dl += size;
                    _downloaded = dl;
                    // Example: 8192 of 16384 bytes gives 50.0. With an unknown length of -1 the
                    // progress stays at -1.
                    if (http_res.ContentLength != -1)
                        _currentProgress = (double)dl / http_res.ContentLength * 100.0;
                    this.raiseEvent(callEvents.ProgressChanged);
                }
                resStream.Close();
                fs.Close();
                // Reached only when the stream reports end of data.
                _connectionState = ConnectionState.DownloadComplete;
                this.raiseEvent(callEvents.ConnectionStateChanged);

            } catch (Exception eee)
            {
                // Any failure, from validation, the network or file I/O, ends here, after the
                // response and the file have been closed; handlers read lastError for the message.
                _connectionState = ConnectionState.Error;
                _lastError = eee.Message;
                this.raiseEvent(callEvents.ConnectionStateChanged);
            }
        }

        #region callback
        /// <summary>
        /// Builds the delegates that the Form's BeginInvoke queues to the UI thread; the worker
        /// thread continues without waiting for them to run.
        /// </summary>
        private void raiseEvent(callEvents e)
        {
            try
            {
                // The wrapped methods take an HTTPDownloader argument, so BeginInvoke passes a copy
                // of this instance taken now; they hand it to the subscribers, who so see the values
                // as they were when the event was raised.
                downloadHandle callStateChanged = new downloadHandle(eventStateChanged);
                downloadHandle callProgressChanged = new downloadHandle(eventProgressChanged);
                downloadHandle callSizeKnown = new downloadHandle(eventSizeKnown);
                // A null or non-Form parent throws here, and the catch shows the message instead
                // of raising the event.
                Form f = (Form)_parent;
                switch (e)
                {
                    case callEvents.ConnectionStateChanged:
                        f.BeginInvoke(callStateChanged, this.MemberwiseClone());
                        break;
                    case callEvents.FileSizeKnown:
                        f.BeginInvoke(callSizeKnown, this.MemberwiseClone());
                        break;
                    case callEvents.ProgressChanged:
                        f.BeginInvoke(callProgressChanged, this.MemberwiseClone());
                        break;
                }
            } catch (Exception eee)
            {
                MessageBox.Show(eee.Message);
            }
        }

        /// <summary>
        /// Runs on the UI thread; an exception thrown by a subscriber is shown in a message box and
        /// does not reach the download thread.
        /// </summary>
        private void eventStateChanged(HTTPDownloader e)
        {
            try{
            if (connectionStateChanged != null)
                connectionStateChanged(e);
            }catch (Exception eee)
            {
                MessageBox.Show(eee.Message);
            }
        }
        private void eventProgressChanged(HTTPDownloader e)
        {
            try
            {
                if (progressChanged != null)
                    progressChanged(e);
            } catch (Exception eee)
            {
                MessageBox.Show(eee.Message);
            }
        }
        private void eventSizeKnown(HTTPDownloader e)
        {
            try
            {
                if (fileSizeKnown != null)
                    fileSizeKnown(e);
            } catch (Exception eee)
            {
                MessageBox.Show(eee.Message);
            }
        }
        #endregion
    }
    #endregion
}
