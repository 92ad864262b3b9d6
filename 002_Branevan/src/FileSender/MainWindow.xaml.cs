/*
 * Runs a peer-to-peer file sending window. The connect button opens a session with a supernode. A
 * random local code is published as this peer's PeerCode only after a query finds no other peer
 * holding it. Sending looks up a friend's code and hands the connected peer to a per-code
 * TransferWindow, while each accepted incoming peer is served on its own thread that writes
 * received files into the store folder. ConnectButton.Tag, CheckingLocalCode, OpenTransfers and
 * the transfer counters are shared state between UI handlers and connection-manager callbacks, so
 * callbacks reach the UI through the Dispatcher.
 */
namespace Branevan.FileSender {
    using Branevan.Extensions;
    using Branevan.Localization;
    using Branevan.Managers;
    using Branevan.FileSender.Utils;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media.Imaging;
    using System.Xml.Linq;
    using dorroTix;
    using System.Windows.Media;
    using System.Timers;
    using EventManager = Branevan.Managers.EventManager;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {

        /// <summary>
        /// Limit on uniqueness checks for the local code. onPeerQueryResponse counts each answer to
        /// the pending check, and once CodeTries passes this value it reports an error instead of
        /// trying another code, so the eleventh conflicting answer ends the attempt.
        /// </summary>
        private const int MAX_TRIES_FOR_CODE = 10;
        /// <summary>
        /// Replaced on every connect and set to null on disconnect; onSessionDrop ignores drops
        /// reported by any manager that is no longer this field.
        /// </summary>
        public ConnectionManager ConnectionManager;
        /// <summary>
        /// Fires once per second; its Interval is also the divisor in the speed calculation in
        /// speedTimer_Elapsed.
        /// </summary>
        private System.Timers.Timer speedTimer = new System.Timers.Timer(1000);
        /// <summary>
        /// Smooths the per-tick byte counts: speedTimer_Elapsed adds each tick's total and displays
        /// Avg.
        /// </summary>
        private Avarage TransferAvarage = new Avarage(5);
        /// <summary>
        /// Bytes received since the last timer tick. Receive threads add to it with Interlocked,
        /// and the timer swaps it back to zero atomically so no bytes are lost between read and
        /// reset.
        /// </summary>
        private long TransferSum = 0;
        /// <summary>
        /// Start time of each outgoing Connect, keyed by its transaction ID. The entry is removed
        /// when the handshake succeeds or fails, and the elapsed time is reported.
        /// </summary>
        Dictionary<Guid, DateTime> handshakeTimes = new Dictionary<Guid, DateTime>();
        /// <summary>
        /// When true, Window_Closing skips the exit confirmation.
        /// </summary>
        public bool ForceClose = false;
        /// <summary>
        /// Number of receive threads currently running. The first to start shows the speed display
        /// and starts the timer, and the last to finish hides the display.
        /// </summary>
        private int TotalTransfers = 0;
        /// <summary>
        /// Answers received so far to uniqueness checks of the local code; selects the argument for
        /// Global.GetCode when a candidate is taken.
        /// </summary>
        private int CodeTries;

        public MainWindow() {
            this.InitializeComponent();
            // The Tag carries the ConnectButtonState that drives the connect button's switch and
            // gates sending.
            ConnectButton.Tag = ConnectButtonState.CONNECT;
            // Registers this window globally so other code can reach it through Global.MainWindow.
            Global.MainWindow = this;
            // The handler only runs once speedTimer is started, which happens when the first
            // receive begins.
            speedTimer.Elapsed += speedTimer_Elapsed;
        }

        /// <summary>
        /// Transaction ID of the pending query that checks whether the local code is taken;
        /// Guid.Empty means no check is pending. Sending is refused while a check is pending.
        /// </summary>
        private Guid CheckingLocalCode = Guid.Empty;

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // The event is static on FileStatus, so one subscription covers every status row; the
            // handler removes finished rows from the receiving list.
            FileStatus.FileStatusCompleted += new FileStatus.OnFileStatusCompleted(FileStatus_FileStatusCompleted);
            EventManager.Instance.Start();
            EventManager.Instance.DeviceInfo();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            try {
                // DragMove throws when the left mouse button is not pressed, so the exception is
                // swallowed.
                DragMove();
            } catch { }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e) {
            switch (e.Key) {
                case Key.Escape:
                    // Escape goes through Close, so Window_Closing still asks for confirmation.
                    base.Close();
                    break;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Unless ForceClose is set, the user must confirm; any answer other than Yes cancels
            // the close before any shutdown work runs.
            if (!this.ForceClose) {
                var result = MessageBox.Show(this.FindString(LocalMessages.EXIT_QUESTION), this.FindString(LocalMessages.EXIT), MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) {
                    e.Cancel = true;
                    return;
                }
            }
            EventManager.Instance.Exit();
            if (ConnectionManager != null) {
                // Closing happens on a background thread, so the window is not held up by a slow
                // close.
                CloseConnectionManager();
            }
        }

        private void Window_Closed(object sender, EventArgs e) {
            // Shuts the whole application down so other windows such as Settings or transfer
            // windows do not keep the process alive.
            Application.Current.Shutdown();
        }

        private void Support_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            try {
                Process.Start("http://support.example/");
            } catch {
                // If no browser can be started, the address is shown in a message box instead.
                MessageBox.Show(this.FindString(LocalMessages.YOU_CAN_CONTACT_US_AT).FormatWith("http://support.example"));
            }
        }

        private void ReceivedFiles_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            EventManager.Instance.ReceivedFilesButton(false);
            try {
                // Opens the store folder in the shell; failures such as a folder that does not
                // exist yet are ignored.
                Process.Start(UserSettingsManager.Instance.StoreFolder);
            } catch { }
        }

        private void Minimize_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            this.WindowState = WindowState.Minimized;
        }

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            base.Close();
        }

        private void Settings_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            EventManager.Instance.Settings();
            // Only one settings window is kept; if one is already open, it is brought forward
            // instead of creating another.
            if (Global.SettingsWindow != null) {
                Global.SettingsWindow.Activate();
                return;
            }
            Global.SettingsWindow = new Settings();
            Global.SettingsWindow.Show();
            Global.SettingsWindow.Activate();
        }

        void FileStatus_FileStatusCompleted(object sender, EventArgs e) {
            // Removes a completed received-file row from the list.
            this.ReceivingFilesList.Children.Remove(sender as FileStatus);
        }

        private void ConnectButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            EventManager.Instance.ConnectPressed();
            this.HideErrorMessage();
            // CONNECT and ERROR start a connection, CONNECTING ignores repeat clicks, and
            // CONNECTED disconnects and resets the code display.
            switch ((ConnectButtonState)ConnectButton.Tag) {
                case ConnectButtonState.CONNECT:
                case ConnectButtonState.ERROR:
                    // The state is set to CONNECTING before the manager is opened, so a second
                    // click while connecting hits the empty case.
                    ConnectButton.Tag = ConnectButtonState.CONNECTING;
                    ConnectButtonText.Text = this.FindString(LocalMessages.CONNECTING);
                    StatusIcon.Visibility = Visibility.Hidden;
                    OpenConnectionManager();
                    break;
                    
                case ConnectButtonState.CONNECTING:
                    break;
                    
                case ConnectButtonState.CONNECTED:
                    EventManager.Instance.Disconnect();
                    CloseConnectionManager();
                    ConnectButtonText.Text = this.FindString(LocalMessages.CONNECT);
                    ConnectButton.Tag = ConnectButtonState.CONNECT;
                    LocalCode.Text = this.FindString(LocalMessages.CONNECT_FIRST);
                    StatusIcon.Visibility = Visibility.Hidden;
                    break;
            }
        }

        private void OpenConnectionManager() {
            // The Supernode setting has the form host or host:port. The host part is resolved by
            // DNS and the first IPv4 address is used.
            IPAddress supernodeIP = null;
            
                try {
                    string supernode = UserSettingsManager.Instance.Supernode;
                    IPAddress[] IPs = Dns.GetHostAddresses(supernode.Split(':').First());
                    supernodeIP = IPs.Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).FirstOrDefault();
                } catch { }

                // Covers failed resolution as well as a host that has only non-IPv4 addresses.
                if (supernodeIP == null) {

                    this.ShowErrorConnecting(this.FindString(LocalMessages.UNABLE_TO_REACH_SUPERNODE));
                    return;
                }

                int port = 80;
                // The port defaults to 80 and is taken from the text after the last colon when
                // there is one. For example, "host:8080" gives 8080, while a non-numeric port
                // leaves 80.
                if (UserSettingsManager.Instance.Supernode.Split(':').Count() > 1) {
                    //NO IPV6 SUPPORT
                    try {
                        port = int.Parse(UserSettingsManager.Instance.Supernode.Split(':').Last());
                    } catch { }
                }

                // Any previous manager is closed before being replaced, so two sessions do not run
                // at once.
                if (ConnectionManager != null)
                    ConnectionManager.Close();

                try {
                    ConnectionManager = new ConnectionManager(new IPEndPoint(supernodeIP, port));
                    // Sets the credentials the session uses; a rejected login comes back as
                    // AUTHENTFICATION_FAILURE in onSessionOpenFailure.
                    ConnectionManager.setAccessTokens(Guid.Parse("00000000-0000-0000-0000-000000000001"), Guid.Parse("00000000-0000-0000-0000-000000000002"), "YOUR_ACCESS_SECRET");
                    // All event handlers are attached before Open is called.
                    ConnectionManager.onSessionOpenSuccess += ConnectionManager_onSessionOpenSuccess;
                    ConnectionManager.onSessionOpenFailure += ConnectionManager_onSessionOpenFailure;
                    ConnectionManager.onSessionDrop += ConnectionManager_onSessionDrop;
                    ConnectionManager.onPeerQueryResponse += ConnectionManager_onPeerQueryResponse;
                    ConnectionManager.onPeerConnect += ConnectionManager_onPeerConnect;
                    ConnectionManager.onPeerConnectFailure += ConnectionManager_onPeerConnectFailure;
                    ConnectionManager.onPeerAccepted += ConnectionManager_onPeerAccepted;
                    // Picks a candidate local code. It is only published as PeerCode after
                    // onSessionOpenSuccess queries it and no peer is found; until then PeerCode
                    // stays 0.
                    Global.LocalID = Global.GetCode(5);
                    ConnectionManager.LocalPeer["PeerCode"] = 0;
                    ConnectionManager.Open();
                } catch (Exception) {
                    // Any exception from construction, setup or Open puts the button into the
                    // ERROR (retry) state.
                    this.ShowErrorConnecting(this.FindString(LocalMessages.COULD_NOT_ESTABLISH_CONNECTION));
                }
        }

        private void CloseConnectionManager() {
            // The field is cleared at once so later clicks and handlers see no manager, while the
            // old manager is closed on a separate thread and its errors are ignored.
            ConnectionManager cm = this.ConnectionManager;
            this.ConnectionManager = null;
            Thread t = new Thread(() => {
                try {
                    if (cm != null)
                        cm.Close();
                } catch { }
            });
	        t.Start();
        }

        void ConnectionManager_onPeerAccepted(Peer Peer, Guid TransactionUID) {
            
            // Runs synchronously on the UI thread, because the accept prompt is owned by this
            // window.
            this.Dispatcher.Invoke(new Action(() => { //Accept or decline
                // Unless AutoAccept is on, the user is asked; declining closes the peer's socket,
                // and nothing is received.
                if (!UserSettingsManager.Instance.AutoAccept) {
                    MessageBoxResult result = MessageBox.Show(this, this.FindString(LocalMessages.RECEIVE_FROM_QUESTION).FormatWith(Peer["PeerCode"]), this.FindString(LocalMessages.RECEIVE_FROM_QUESTION_TITLE), MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result != MessageBoxResult.Yes) {
                        try {
                            Peer.Socket.Close();
                        } catch { }
                        return;
                    }
                }
                // Each accepted peer gets its own thread, which reads files one after another over
                // the same socket until the sender closes it or an error occurs.
                Thread receiveThread = new Thread(new ParameterizedThreadStart((state) => {
                    // Only the first concurrent transfer shows the speed display, starts the timer
                    // and resets the byte sum.
                    if (Interlocked.Increment(ref TotalTransfers) == 1) {
                        ShowSpeed();
                        speedTimer.Start();
                        Interlocked.Exchange(ref TransferSum, 0);
                    }

                    // The 64 KiB buffer is reused for the name, the length header and the body
                    // chunks.
                    byte[] buffer = new byte[65536];

                    int bytesReceived = 0;

                    FileStream receivingFile = null;

                    FileStatus fileStatus = null;
                    try {
                        do {
                            try {
                                bytesReceived = 0;
                                // Per-file framing: one byte of name length (0 to 255), that many
                                // UTF-8 name bytes, an 8-byte length, then the body. A zero read
                                // here means the sender finished cleanly and ends the loop.
                                bytesReceived = Peer.Socket.Receive(buffer, 0, 1, SocketFlags.None);
                                if (bytesReceived <= 0)
                                    break;

                                // A name length of at most 255 bytes always fits in the buffer.
                                int fileLenLength = buffer[0];


                                bytesReceived = ReceiveAll(Peer.Socket, buffer, fileLenLength);
                                if (bytesReceived < fileLenLength) {
                                    MessageBox.Show(this.FindString(LocalMessages.CONNECTION_LOST));
                                    break;
                                }

                                // ReceiveAll guarantees the full name was read, or the loop has
                                // already broken.
                                string fileName = Encoding.UTF8.GetString(buffer, 0, fileLenLength);
                                bytesReceived = ReceiveAll(Peer.Socket, buffer, 8);
                                if (bytesReceived < 8) {
                                    MessageBox.Show(this.FindString(LocalMessages.CONNECTION_LOST));
                                    break;
                                }
                                // BitConverter uses machine byte order. For example, on a
                                // little-endian machine the bytes 00 10 00 00 00 00 00 00 decode
                                // to 4096.
                                long fileLen = BitConverter.ToInt64(buffer, 0);
                                EventManager.Instance.ReceivingFile(Peer["PeerCode"].ToString(), fileLen);

                                string path = UserSettingsManager.Instance.StoreFolder;
                                // Creates the store folder if it is missing; doing nothing when it
                                // already exists.
                                Directory.CreateDirectory(path);
                                // A name that resolves outside the store folder throws. The inner
                                // catch then marks the row and stops receiving from this peer.
                                string finalPath = ResolveInsideFolder(path, fileName);
                                // The prompt is shown from this receive thread. Answering No
                                // switches to a free name from FileManager, while Yes keeps the
                                // path and FileMode.Create overwrites the existing file.
                                if (File.Exists(finalPath) && MessageBox.Show(this.FindString(LocalMessages.FILE_EXISTS_OVERWRITE_QUESTION).FormatWith(fileName), this.FindString(LocalMessages.FILE_EXISTS), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) {
                                    finalPath = ResolveInsideFolder(path, FileManager.Instance.FindNextAvaiableFileName(fileName, path));
                                }

                                // The status row must be created on the UI thread; the closure
                                // stores it in fileStatus for this thread to update.
                                this.Dispatcher.Invoke(new Action(() => {
                                    fileStatus = new FileStatus(System.IO.Path.GetFileName(finalPath), Peer["PeerCode"].ToString(), fileLen, true);
                                    this.ReceivingFilesList.Children.Add(fileStatus);
                                }));

                                // The stream is kept in the outer variable so the finally blocks
                                // can close it if writing fails.
                                receivingFile = new FileStream(finalPath, FileMode.Create);

                                long recLen = 0;
                                // Reads whole chunks of up to 64 KiB until fileLen bytes have
                                // arrived or the socket ends. Each chunk is written, added to the
                                // speed sum and shown as progress.
                                while (recLen < fileLen && (bytesReceived = Peer.Socket.Receive(buffer)) > 0) {
                                    receivingFile.Write(buffer, 0, bytesReceived);
                                    Interlocked.Add(ref this.TransferSum, bytesReceived);
                                    recLen += bytesReceived;
                                    if (fileStatus != null)
                                        fileStatus.SetProgress(recLen);
                                }

                                receivingFile.Close(); receivingFile = null;
                                // A body shorter than the announced length becomes an IOException,
                                // which the inner catch reports on the row.
                                if (recLen < fileLen)
                                    throw new IOException(this.FindString(LocalMessages.CONNECTION_LOST));
                                EventManager.Instance.FileTransferCompleted();
                                if (fileStatus != null)
                                    fileStatus.SetCompleted();

                                //Send byte to sender end receiving which means that we received the file properly.
                                Peer.Socket.Send(new byte[] { 1 });

                            } catch (Exception ex) {
                                // One failed file ends the loop, so the socket is closed and later
                                // files from this peer are not received.
                                EventManager.Instance.Error("ReceiveWhile", ex);
                                if (fileStatus != null)
                                    fileStatus.SetError(ex);
                                break;
                            } finally {
                                // Closes a file left open by an exception, so the outer finally
                                // only sees a stream that was never closed.
                                if (receivingFile != null) {
                                    receivingFile.Close();
                                    receivingFile = null;
                                }
                            }
                        } while (bytesReceived > 0);
                    } catch (Exception ex) {
                        // Catches failures thrown outside the inner try, shows the message, and
                        // marks the last row.
                        EventManager.Instance.Error("Receive", ex);
                        MessageBox.Show(ex.Message);
                        if (fileStatus != null)
                            fileStatus.SetError(ex);
                    } finally {
                        if (receivingFile != null)
                            receivingFile.Close();

                        // The socket is always closed here. The thread that brings TotalTransfers
                        // back to zero hides the speed display.
                        Peer.Socket.Close();
                        if (Interlocked.Decrement(ref TotalTransfers) == 0)
                            HideSpeed();
                    }
                }));
                // The thread is set to STA before starting; it shows message boxes itself.
                receiveThread.SetApartmentState(ApartmentState.STA);
                receiveThread.Start();

            }));
        }

        /// <summary>
        /// Handles a failed outgoing connection started in onPeerQueryResponse.
        /// </summary>
        void ConnectionManager_onPeerConnectFailure(Guid PeerCheckpointUID, Guid PeerUID, Guid TransactionUID, ConnectionManager.PeerConnectFailureReason Reason) {

            // UNKNOWN failures are ignored, so nothing is reported and no message appears.
            if (Reason == ConnectionManager.PeerConnectFailureReason.UNKNOWN)
                return;

            try {
                // The failed handshake time is reported as a negative number of milliseconds. A
                // missing entry throws KeyNotFoundException, which is swallowed.
                var diff = (DateTime.Now - handshakeTimes[TransactionUID]);
                handshakeTimes.Remove(TransactionUID);
                EventManager.Instance.HandshakeTime(-(long)diff.TotalMilliseconds);
            } catch { }
            this.Dispatcher.Invoke(new Action(() => {
                EventManager.Instance.HandshakeError(((int)Reason).ToString());
                // The window is matched by the peer UID stored on it in onPeerQueryResponse. With
                // no match, FirstOrDefault yields a default pair whose Value is null, so a message
                // box is shown instead.
                var transfer = this.OpenTransfers.Where(p => p.Value.Peer != null && p.Value.Peer.UID == PeerUID).FirstOrDefault();
                if (Reason == ConnectionManager.PeerConnectFailureReason.UNKNOWN)
                    return;
                if (transfer.Value != null) {
                    transfer.Value.SetError(this.FindString(LocalMessages.COULD_NOT_CONNECT_TO_PEER).FormatWith(Reason));
                } else {
                    MessageBox.Show(this.FindString(LocalMessages.COULD_NOT_CONNECT_TO_PEER).FormatWith(Reason));
                }
            }));
        }

        void ConnectionManager_onPeerConnect(Peer Peer, Guid TransactionUID) {
            try {
                // The transfer window is found by the connected peer's PeerCode and takes over the
                // peer to send. If the window was closed meanwhile, the lookup throws and the
                // outer catch drops the connection event.
                var transfer = OpenTransfers[Peer["PeerCode"].ToString()];
                transfer.SetStatus(this.FindString(LocalMessages.SENDING_FILES));
                transfer.StartTransfer(Peer);
                string route = "";
                bool first = true;
                // Joins the NAT traversal methods used, in order, with arrows. For example, two
                // methods A and B give "A->B".
                foreach (TunnelOpenMethod i in Peer.NATTravMethodsUsed) {
                    if (!first)
                        route += "->";
                    route += i.ToString();
                    first = false;
                }
                EventManager.Instance.HandshakeCompleted(route);
                try {
                    // On success the handshake time is reported as positive milliseconds, and the
                    // entry is removed.
                    var diff = (DateTime.Now - handshakeTimes[TransactionUID]);
                    handshakeTimes.Remove(TransactionUID);
                    EventManager.Instance.HandshakeTime((long)diff.TotalMilliseconds);
                } catch { }
            } catch { }
        }

        /// <summary>
        /// Answers both kinds of queries: the uniqueness check for this peer's own code and the
        /// lookup of a friend's code for sending.
        /// </summary>
        void ConnectionManager_onPeerQueryResponse(List<Peer> FoundPeers, bool Completed, Guid QueryTransactionID, int Page, int PageLimit, int TotalPeers) {

            // Only the response to the currently pending check counts; answers to lookups for
            // friends fall through to the code below.
            if (QueryTransactionID == CheckingLocalCode) {
                CodeTries++;
                // No peer holds the candidate, so it becomes the published PeerCode. State is
                // broadcast and shown, and clearing CheckingLocalCode allows sending.
                if (FoundPeers.Count == 0) {
                    this.CheckingLocalCode = Guid.Empty;
                    ConnectionManager.LocalPeer["PeerCode"] = Global.LocalID;
                    ConnectionManager.BrodcastStateChange();
                    this.Dispatcher.Invoke(new Action(() => { LocalCode.Text = Global.LocalID; }));
                    EventManager.Instance.Connected(Global.LocalID);
                    return;
                } else {
                    // Too many conflicts: the error is shown and CheckingLocalCode stays set, so
                    // sending remains blocked.
                    if (CodeTries > MAX_TRIES_FOR_CODE) {
                        this.ShowErrorMessage(this.FindString(LocalMessages.COULD_NOT_GENERATE_UNIQUE_CODE));
                        return;
                    }

                    // The argument to GetCode grows with the number of conflicts: answers 1 to 4
                    // use 5, 5 and 6 use 6, 7 and 8 use 8, and 9 and 10 use 9.
                    if (CodeTries >= 9) {
                        Global.LocalID = Global.GetCode(9);
                    } else if (CodeTries >= 7) {
                        Global.LocalID = Global.GetCode(8);
                    } else if (CodeTries >= 5) {
                        Global.LocalID = Global.GetCode(6);
                    } else {
                        Global.LocalID = Global.GetCode(5);
                    }

                    // Checks the new candidate; its transaction ID becomes the pending one that
                    // the next response must match.
                    CheckingLocalCode = ConnectionManager.Query("\"Properties.PeerCode\":\"" + Global.LocalID + "\"");
                    return;
                }
            }

            // The response carries no code, so the failed window is chosen by the code currently
            // typed in ToCode.
            if (FoundPeers.Count() == 0) {
                EventManager.Instance.Error("PeerQueryResponse", new Exception("User could not be found"));
                this.Dispatcher.Invoke(new Action(() => {
                    var p = ToCode.Text.Trim();
                    if (this.OpenTransfers.ContainsKey(p))
                        this.OpenTransfers[p].SetError(this.FindString(LocalMessages.USER_COULD_NOT_BE_FOUND));
                }));
                return;
            }
            var FirstFoundPeer = FoundPeers.FirstOrDefault();

            if (FirstFoundPeer == null) {
                return;
            }

            // The window is keyed by the found peer's PeerCode. It stores the peer for failure
            // matching, and Connect's transaction ID starts the handshake timer. Errors, such as
            // the window having closed, are swallowed.
            try {
                OpenTransfers[FirstFoundPeer["PeerCode"].ToString()].SetStatus(this.FindString(LocalMessages.CONNECTING) + " ...");
                OpenTransfers[FirstFoundPeer["PeerCode"].ToString()].Peer = FirstFoundPeer;
                this.handshakeTimes.Add(ConnectionManager.Connect(FoundPeers.First()), DateTime.Now);
                EventManager.Instance.HandshakeStarted(FirstFoundPeer["PeerCode"].ToString());
            } catch { }
        }

        void ConnectionManager_onSessionDrop(ConnectionManager ConnectionManager) {
            // Drops reported by a manager that has already been replaced or closed are ignored.
            if (ConnectionManager != this.ConnectionManager) return;
            
            this.ShowErrorConnecting(this.FindString(LocalMessages.CONNECTION_LOST));
            EventManager.Instance.Disconnected("Session dropped");
        }

        void ConnectionManager_onSessionOpenSuccess(ConnectionManager ConnectionManager) {
            
            // Shows the connected state and a generating placeholder until the local code passes
            // its uniqueness check.
            this.Dispatcher.Invoke(new Action(() => {
                ConnectButton.Tag = ConnectButtonState.CONNECTED;
                ConnectButtonText.Text = this.FindString(LocalMessages.CONNECTED);
                StatusIcon.Visibility = Visibility.Visible;
                StatusIcon.Source = new BitmapImage(new Uri(@"Media/tick.png", UriKind.Relative));
                LocalCode.Text = this.FindString(LocalMessages.GENERATING) + " ...";
            }));
            EventManager.Instance.AddLocation(ConnectionManager.LocalPeer);

            // Starts the uniqueness check for the candidate chosen in OpenConnectionManager;
            // onPeerQueryResponse finishes it.
            CheckingLocalCode = ConnectionManager.Query("\"Properties.PeerCode\":\"" + Global.LocalID + "\"");
        }

        /// <summary>
        /// Maps each failure reason to a localized message; NONE is treated as no failure and
        /// changes nothing.
        /// </summary>
        void ConnectionManager_onSessionOpenFailure(ConnectionManager ConnectionManager, ConnectionManager.SessionFailReason Reason) {
            string error = "";
            switch(Reason) {
                case ConnectionManager.SessionFailReason.API_VERSION_UNSUPPORTED:
                        error = this.FindString(LocalMessages.API_VERSION_UNSUPPORTED);
                    break;
                case ConnectionManager.SessionFailReason.AUTHENTFICATION_FAILURE:
                        error = this.FindString(LocalMessages.COULD_NOT_AUTHENTICATE);
                    break;
                case ConnectionManager.SessionFailReason.CLIENT_ERROR:
                    error = this.FindString(LocalMessages.CLIENT_ERROR);
                    break;
                case ConnectionManager.SessionFailReason.SERVER_UNREACHABLE:
                    error = this.FindString(LocalMessages.SERVER_UNREACHABLE);
                    break;
                case ConnectionManager.SessionFailReason.NONE:
                    return;
                default:
                    error = this.FindString(LocalMessages.COULD_NOT_ESTABLISH_CONNECTION);
                    break;
            }
            EventManager.Instance.Disconnected(Reason.ToString());
            // Puts the button into ERROR, so the next click retries the connection.
            this.ShowErrorConnecting(error);
        }

        private void ToCode_GotFocus(object sender, RoutedEventArgs e) {
            // ToCode uses its own text as a placeholder: it is cleared on focus and restored when
            // left empty.
            if (this.ToCode.Text == this.FindString(LocalMessages.ENTER_FRIENDS_CODE))
                this.ToCode.Text = "";
        }

        private void ToCode_LostFocus(object sender, RoutedEventArgs e) {
            if (this.ToCode.Text.Trim() == "")
                this.ToCode.Text = this.FindString(LocalMessages.ENTER_FRIENDS_CODE);
        }

        private void SendButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            EventManager.Instance.SendFilesPressed();

            // Checks run in order: connected, own code published, code entered, code valid, and
            // not our own code. The first failure shows its message and stops.
            if ((ConnectButtonState)ConnectButton.Tag != ConnectButtonState.CONNECTED) {
                this.ShowErrorMessage(this.FindString(LocalMessages.YOU_NEED_TO_BE_CONNECTED_TO_SEND_FILES));
                return;
            }


            if (CheckingLocalCode != Guid.Empty) {
                this.ShowErrorMessage(this.FindString(LocalMessages.YOU_CANNOT_SEND_FILES_WITHOUT_CODE));
                return;
            }

            if (ToCode.Text == this.FindString(LocalMessages.ENTER_FRIENDS_CODE) || ToCode.Text.Trim() == "") {
                this.ShowErrorMessage(this.FindString(LocalMessages.PLEASE_ENTER_A_CODE));
                ToCode.Background = (SolidColorBrush)this.FindResource("ErrorColor");
                return;
            }
            // The code is inserted into the query text "Properties.PeerCode":"<code>", so quotes
            // and backslashes are rejected along with codes shorter than 5 characters. These
            // checks run on the untrimmed text.
            if (ToCode.Text.Length < 5 || ToCode.Text.IndexOfAny(new[] { '"', '\\' }) >= 0) {
                this.ShowErrorMessage(this.FindString(LocalMessages.CODE_IS_INVALID));
                ToCode.Background = (SolidColorBrush)this.FindResource("ErrorColor");
                return;
            }
            // Compares with the code shown for this peer, so files cannot be sent to ourselves.
            if (ToCode.Text == LocalCode.Text) {
                ToCode.Background = (SolidColorBrush)this.FindResource("ErrorColor");
                this.ShowErrorMessage(this.FindString(LocalMessages.YOU_CANNOT_SEND_FILES_TO_YOURSELF));
                return;
            }
            ToCode.Background = null;
            this.HideErrorMessage();


            # region File selection
            // A WinForms dialog allows several files to be picked at once; cancelling returns
            // before any transfer state changes.
            System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Multiselect = true;

            string[] files = null;
            if (ofd.ShowDialog() != System.Windows.Forms.DialogResult.OK) {
                ofd.Dispose();
                return;
            }
            files = ofd.FileNames;
            ofd.Dispose();
            #endregion

            string code = ToCode.Text.Trim();

            // One TransferWindow is kept per code. A new window starts a lookup query, whose
            // response stores the peer and connects. Closing a window removes its entry.
            if (!OpenTransfers.ContainsKey(code)) {
                OpenTransfers.Add(code, new TransferWindow(code));
                OpenTransfers[code].Closed += (s, ex) => { OpenTransfers.Remove(code); };
                ConnectionManager.Query("\"Properties.PeerCode\":\"" + code + "\"");
            }
            // A window whose transfer has completed is replaced by a fresh one with a new lookup;
            // otherwise the files are added to the window already in progress.
            if (OpenTransfers[code].IsCompleted) {
                OpenTransfers[code] = new TransferWindow(code);
                OpenTransfers[code].Closed += (s, ex) => { OpenTransfers.Remove(code); };
                ConnectionManager.Query("\"Properties.PeerCode\":\"" + code + "\"");
            }
            OpenTransfers[code].AddFiles(files);
            OpenTransfers[code].Show();
        }

        /// <summary>
        /// Receives count bytes into the start of buffer; fewer only when the connection ends.
        /// </summary>
        private static int ReceiveAll(Socket socket, byte[] buffer, int count) {
            // Each read goes to the current offset and asks only for the bytes still missing. For
            // example, 8 bytes arriving as 3 then 5 take two reads.
            int received = 0, read;
            while (received < count && (read = socket.Receive(buffer, received, count - received, SocketFlags.None)) > 0)
                received += read;
            return received;
        }

        /// <summary>
        /// Returns the full path of fileName inside folder, treating an empty folder as the current
        /// directory. The prefix ends with a separator so a sibling such as Store2 does not pass
        /// for Store. For example, Store with "..\x.txt" normalizes outside and throws, as does a
        /// rooted name outside the folder. The comparison ignores case.
        /// </summary>
        private static string ResolveInsideFolder(string folder, string fileName) {
            string baseFull = System.IO.Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder);
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseFull, fileName));
            string prefix = baseFull.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? baseFull : baseFull + System.IO.Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new IOException("File name points outside the store folder.");
            return full;
        }

        /// <summary>
        /// Dispatcher.Invoke lets receive threads and connection callbacks call this too.
        /// </summary>
        private void ShowErrorMessage(string error) {
            this.Dispatcher.Invoke(new Action(() => {
                ErrorText.Text = error;
                ErrorMessage.Visibility = Visibility.Visible;
            }));
        }

        public void HideErrorMessage() {
            this.Dispatcher.Invoke(new Action(() => {
                ErrorMessage.Visibility = Visibility.Hidden;
            }));
        }

        private void speedTimer_Elapsed(object sender, ElapsedEventArgs e) {
            // Takes this second's byte count and resets it in one atomic step, then adds it to the
            // running average.
            TransferAvarage.Add(Interlocked.Exchange(ref TransferSum, 0));

            // Avg is bytes per Interval milliseconds; multiplying by 1000 gives bytes per second,
            // and dividing by 1024 gives kB/s. For example, 1,048,576 bytes per 1000 ms is 1024
            // kB/s, which is above 500 and so shows as 1 MB/s.
            double speed = (TransferAvarage.Avg / (speedTimer.Interval)) * 1000 / 1024;

            if (speed > 500) {
                speed /= 1024;
                SpeedUnit.Dispatcher.Invoke(new Action(() => { SpeedUnit.Text = "MB/s"; }));
            } else
                SpeedUnit.Dispatcher.Invoke(new Action(() => { SpeedUnit.Text = "kB/s"; }));

            SpeedValue.Dispatcher.Invoke(new Action(() => { SpeedValue.Text = Math.Round(speed, 2).ToString(); }));
        }

        private void ShowSpeed() {
            this.Dispatcher.Invoke(new Action(() => { SpeedBlock.Visibility = Visibility.Visible; }));
        }

        private void HideSpeed() {
            this.Dispatcher.Invoke(new Action(() => { SpeedBlock.Visibility = Visibility.Hidden; }));
        }

        /// <summary>
        /// Shows the message, sets the button to ERROR so the next click reconnects, and resets the
        /// code text and icon.
        /// </summary>
        public void ShowErrorConnecting(string message) {
            this.Dispatcher.Invoke(new Action(() => {
                ShowErrorMessage(message);
                ConnectButton.Tag = ConnectButtonState.ERROR;
                ConnectButtonText.Text = this.FindString(LocalMessages.RETRY);
                LocalCode.Text = this.FindString(LocalMessages.CONNECT_FIRST);
                StatusIcon.Visibility = Visibility.Visible;
                StatusIcon.Source = new BitmapImage(new Uri(@"Media/error.png", UriKind.Relative));
            }));
        }


        /// <summary>
        /// Maps a friend's code to its transfer window; entries are added in SendButton and removed
        /// when a window closes.
        /// </summary>
        private Dictionary<string, TransferWindow> OpenTransfers = new Dictionary<string, TransferWindow>();

        private void CreateAccount_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            try {
                // Opens a web questionnaire with Global.GetHostUID() as a query value; failures to
                // start the browser are ignored.
                Process.Start("http://feedback.example/questionnaire.php?ai=YOUR_APP_ID&u=" + Global.GetHostUID());
            } catch { }
        }

    }
}
