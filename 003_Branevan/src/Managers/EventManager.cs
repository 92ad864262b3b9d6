/*
 * Writes one line to the log for each usage event. Each public method packs its arguments into an
 * array and calls Write. Write takes the calling method's name through CallerMemberName, so every
 * event is named after the method that logged it.
 */
using System;
using System.Runtime.CompilerServices;

namespace Branevan.Managers
{
    /// <summary>
    /// Usage events of the programs: each one writes a line to the application log.
    /// </summary>
    public class EventManager
    {
        public static readonly EventManager Instance = new EventManager();

        /// <summary>
        /// The private constructor, together with the static Instance, makes this one shared
        /// logger.
        /// </summary>
        private EventManager()
        {
        }

        /// <summary>
        /// The compiler fills name with the caller's member name. Paste(3) writes "Paste: 3",
        /// SendFiles("x", 2) writes "SendFiles: x, 2", and an empty array writes only the name,
        /// such as "Exit".
        /// </summary>
        private void Write(object[] values, [CallerMemberName] string name = null)
        {
            // string.Join calls ToString on each value, so an exception is logged with its full
            // text and stack trace.
            dorroTix.Logger.WriteLogEntry("EventManager", name + (values.Length == 0 ? string.Empty : ": " + string.Join(", ", values)));
        }

        /// <summary>
        /// Logs the peer's UID and PublicEP, separated by a comma.
        /// </summary>
        public void AddLocation(dorroTix.Peer peer) { Write(new object[] { peer.UID, peer.PublicEP }); }

        public void ConnectPressed() { Write(new object[] {  }); }

        public void Connected(string code) { Write(new object[] { code }); }

        public void DeviceInfo() { Write(new object[] {  }); }

        public void DeviceOnline(string device) { Write(new object[] { device }); }

        public void Disconnect() { Write(new object[] {  }); }

        public void Disconnected(string reason) { Write(new object[] { reason }); }

        public void Error(Exception exception) { Write(new object[] { exception }); }

        /// <summary>
        /// This overload puts the place of the error before the exception; the main window passes
        /// "Session", for example.
        /// </summary>
        public void Error(string where, Exception exception) { Write(new object[] { where, exception }); }

        public void Exit() { Write(new object[] {  }); }

        public void FileTransferCompleted() { Write(new object[] {  }); }

        public void FileType(string type) { Write(new object[] { type }); }

        /// <summary>
        /// A char is logged as the character itself.
        /// </summary>
        public void FolderClicked(char kind) { Write(new object[] { kind }); }

        public void HandshakeCompleted(string route) { Write(new object[] { route }); }

        public void HandshakeError(string reason) { Write(new object[] { reason }); }

        public void HandshakeStarted(string code) { Write(new object[] { code }); }

        /// <summary>
        /// The duration is logged as a bare number, with no unit attached.
        /// </summary>
        public void HandshakeTime(long milliseconds) { Write(new object[] { milliseconds }); }

        public void NewFolder() { Write(new object[] {  }); }

        public void NextPicture() { Write(new object[] {  }); }

        public void Paste(int files) { Write(new object[] { files }); }

        public void PausePresentation() { Write(new object[] {  }); }

        public void PhotoReceived() { Write(new object[] {  }); }

        public void PhotosReceived(int photos) { Write(new object[] { photos }); }

        public void PrevPicture() { Write(new object[] {  }); }

        public void ReceivedFilesButton(bool hasFiles) { Write(new object[] { hasFiles }); }

        /// <summary>
        /// Logs the code and then the length, in that order.
        /// </summary>
        public void ReceivingFile(string code, long length) { Write(new object[] { code, length }); }

        public void Rename() { Write(new object[] {  }); }

        public void Rotate(int degrees) { Write(new object[] { degrees }); }

        public void SendFiles(string code, int files) { Write(new object[] { code, files }); }

        public void SendFilesPressed() { Write(new object[] {  }); }

        public void SendingFile(long length) { Write(new object[] { length }); }

        public void Settings() { Write(new object[] {  }); }

        public void ShowPictures(int pictures) { Write(new object[] { pictures }); }

        public void Start() { Write(new object[] {  }); }

        public void StartPresentation() { Write(new object[] {  }); }

        /// <summary>
        /// Tutorial1 through Tutorial4 each log only their own name.
        /// </summary>
        public void Tutorial1() { Write(new object[] {  }); }

        public void Tutorial2() { Write(new object[] {  }); }

        public void Tutorial3() { Write(new object[] {  }); }

        public void Tutorial4() { Write(new object[] {  }); }

        /// <summary>
        /// Logged under its own name, separate from Error, so unhandled exceptions stand apart in
        /// the log.
        /// </summary>
        public void UnhandledException(Exception exception) { Write(new object[] { exception }); }

        public void UpdateDownloaded(string version) { Write(new object[] { version }); }

        public void UpdateRestart() { Write(new object[] {  }); }
    }
}
