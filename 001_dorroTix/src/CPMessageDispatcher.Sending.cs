using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace dorroTix
{
    public partial class CPMessageDispatcher
    {
        /// <summary>
        /// Target for instant message parts; SendInstantMessagePart sends to this endpoint and
        /// service rather than to a per-call one.
        /// </summary>
        private IPEndPoint lastEndPoint;
        private int lastService;

        /// <summary>
        /// Sends what waits for an ACK, resends it every MessageAckTimeout and gives it up after MessageTimeOut.
        /// </summary>
        private void TimerCallback(object state)
        {
            if (IsDisposing)
                return;

            List<sending_structure> expired = new List<sending_structure>();
            lock (SendingMessages)
            {
                while (clearSendingQueue.Count > 0)
                {
                    Guid transaction = clearSendingQueue.Dequeue();
                    foreach (var cleared in SendingMessages.Where(x => x.Value.Message.TransactionUid.Equals(transaction)).ToList())
                        SendingMessages.Remove(cleared.Key);
                }

                DateTime now = DateTime.Now;
                // The snapshot from ToList allows entries to be removed from SendingMessages
                // inside the loop.
                foreach (var pair in SendingMessages.ToList())
                {
                    sending_structure tran = pair.Value;
                    // The timeout clock starts on the first tick that sees the entry. An entry
                    // whose lastSent is still DateTime.MinValue is resent on that same tick.
                    if (tran.started == DateTime.MinValue)
                        tran.started = now;

                    // The expiry check comes before the resend check, so a message past
                    // MessageTimeOut is never sent again.
                    if (tran.started.AddMilliseconds(MessageTimeOut) <= now)
                    {
                        SendingMessages.Remove(pair.Key);
                        expired.Add(tran);
                    }
                    else if (tran.lastSent.AddMilliseconds(MessageAckTimeout) <= now)
                    {
                        tran.lastSent = now;
                        Send(OperatingSocket, tran.ToEndPoint, tran.Data, 0, tran.Data.Length, null, -1);
                    }
                }

                // The timer is parked once nothing is waiting for an ACK.
                if (SendingMessages.Count == 0 && messageTimer != null)
                    messageTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }

            foreach (sending_structure tran in expired)
            {
                Logger.WriteLogEntry(this, "Message (" + tran.Message.Type + ", " + tran.Message.TransactionUid.ToString() + ") timed out.");
                try
                {
                    if (onMessageTimeout != null)
                        onMessageTimeout(this, tran.Message);
                    if (tran.Callback != null)
                        tran.Callback(tran.Message, false);
                }
                catch (Exception e)
                {
                    Logger.WriteLogEntry(this, "timeout listener exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Sends part index of an instant message to the checkpoint last sent to. Part k carries
        /// Outcome = total &lt;&lt; 16 | k + 1. A part that is not acknowledged is sent again while the
        /// callback leaves it retries.
        /// </summary>
        internal void WriteInstantMessageToSocket(Guid RemotePeerCheckpointUID, Guid RemotePeerUID, byte[] Message, int ChunkSize, ushort Total, ushort Index, Action<RequestState> Callback, int InstantMessageType, Guid TransactionUid)
        {
            // Index 2 with ChunkSize 1300 gives bytes 2600..3899; Take returns fewer on the last
            // part.
            int start = Index * ChunkSize;
            RequestState part = new RequestState(Message.Skip(start).Take(ChunkSize).ToArray(), start);
            SendInstantMessagePart(part, RemotePeerCheckpointUID, RemotePeerUID, Total, Index, Callback, InstantMessageType, TransactionUid);
        }

        private void SendInstantMessagePart(RequestState part, Guid RemotePeerCheckpointUID, Guid RemotePeerUID, ushort Total, ushort Index, Action<RequestState> Callback, int InstantMessageType, Guid TransactionUid)
        {
            CheckPointMessage message = new CheckPointMessage();
            message.Type = CheckPointMessage.CheckPointMessageType.InstantMessage;
            message.TransactionUid = TransactionUid;
            message.InstantMessageCPUID = RemotePeerCheckpointUID;
            message.InstantMessagePeerUID = RemotePeerUID;
            message.InstantMesageType = InstantMessageType;
            message.Outcome = (Total << 16) | (Index + 1);
            message.Data = part.Data;

            // Each resend reuses the same part object, so Retries and Delivered carry over. The
            // callback runs before the retry check, so with Retries 3 and a callback that
            // decrements on failure, a part is sent at most 3 times.
            Send(message, lastEndPoint, lastService, (m, success) =>
            {
                part.Delivered = success;
                Callback(part);
                if (!success && part.Retries > 0)
                    SendInstantMessagePart(part, RemotePeerCheckpointUID, RemotePeerUID, Total, Index, Callback, InstantMessageType, TransactionUid);
            }, -1, false);
        }
    }

    /// <summary>
    /// The send state of one instant message part.
    /// </summary>
    internal class RequestState
    {
        private readonly int start;

        public RequestState(byte[] data, int start)
        {
            this.Data = data;
            this.start = start;
            this.Retries = 3;
        }

        public byte[] Data;
        public bool Delivered;
        public int Retries;

        public int Start() { return start; }
        /// <summary>
        /// An undelivered part reports End() == Start(), which is a span of zero bytes.
        /// </summary>
        public int End() { return Delivered ? start + Data.Length : start; }
        public bool Failed() { return !Delivered; }
    }
}
