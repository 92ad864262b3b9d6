// Stand-in for the dorroTix supernode: one checkpoint with its handshake rendezvous and index service,
// holding sessions, objects and users in memory. It speaks dorroTix's own wire classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using dorroTix;
using dorroTix.Security;
using MessageType = dorroTix.CheckPointMessage.CheckPointMessageType;

namespace Supernode
{
    public class Supernode : IDisposable
    {
        public const int CheckPointService = 1;
        public const int IndexService = 2;

        private class Session
        {
            public Peer Peer;
            public IPEndPoint EndPoint;
            public DateTime LastSeen;
        }

        private class IndexObject : VObject
        {
            public IndexObject(Guid uid, VObject from, string[] properties = null)
            {
                _UID = uid;
                foreach (string name in from.AllProperties.Where(x => properties == null || properties.Contains(x)))
                    this[name] = from[name];
            }
        }

        private class IndexUser : VUser
        {
            public IndexUser(Guid uid, string username)
            {
                _UID = uid;
                Username = username;
            }
        }

        private readonly Guid checkPointUID = Guid.NewGuid();
        private readonly Guid providerUID;
        private readonly Guid applicationUID;
        private readonly string accessKey;
        private readonly int sessionTimeout;
        private readonly CPMessageDispatcher dispatcher;
        private readonly Socket listener;
        private readonly Timer sweepTimer;
        private readonly object sync = new object();
        private readonly Dictionary<Guid, Session> sessions = new Dictionary<Guid, Session>();
        private readonly Dictionary<Guid, HashSet<Guid>> trackers = new Dictionary<Guid, HashSet<Guid>>();
        private readonly Dictionary<Guid, Guid> pendingConnects = new Dictionary<Guid, Guid>();
        private readonly Dictionary<Guid, Socket> waitingHandshakes = new Dictionary<Guid, Socket>();
        private readonly Dictionary<Guid, byte[]> waitingFrames = new Dictionary<Guid, byte[]>();
        private readonly List<VObject> objects = new List<VObject>();
        private readonly List<VUser> users = new List<VUser>();
        private volatile bool disposed;

        /// <summary>
        /// The password hashes stored by ChangeUserPassword, by user UID.
        /// </summary>
        public readonly Dictionary<Guid, string> Passwords = new Dictionary<Guid, string>();

        public IPEndPoint EndPoint { get; private set; }

        /// <param name="users">lines "UID,Username"</param>
        public Supernode(IPEndPoint endPoint, Guid providerUID, Guid applicationUID, string accessKey, IEnumerable<string> users, int sessionTimeout = 60000)
        {
            this.providerUID = providerUID;
            this.applicationUID = applicationUID;
            this.accessKey = accessKey ?? string.Empty;
            this.sessionTimeout = sessionTimeout;
            foreach (string[] user in users.Where(x => x.Contains(',')).Select(x => x.Split(',')))
                this.users.Add(new IndexUser(Guid.Parse(user[0].Trim()), user[1].Trim()));

            listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(endPoint);
            listener.Listen(64);
            EndPoint = (IPEndPoint)listener.LocalEndPoint;

            dispatcher = new CPMessageDispatcher(EndPoint, 255, new byte[65507]);
            dispatcher.onReceiveMessage += OnReceiveMessage;
            new Thread(AcceptHandshakes) { IsBackground = true }.Start();
            sweepTimer = new Timer(x => Sweep(), null, 1000, 1000);
        }

        /// <summary>
        /// Announces that the checkpoint goes down (CheckPointDown) to every session, and forgets them.
        /// </summary>
        public void AnnounceDown()
        {
            lock (sync)
            {
                foreach (Session session in sessions.Values)
                    Send(new CheckPointMessage { Type = MessageType.CheckPointDown, MeID = session.Peer.UID }, session.EndPoint);
                sessions.Clear();
            }
        }

        /// <summary>
        /// Forgets every session, as a restarted supernode would.
        /// </summary>
        public void ForgetSessions()
        {
            lock (sync)
                sessions.Clear();
        }

        private void Send(CheckPointMessage message, IPEndPoint to, int service = CheckPointService)
        {
            dispatcher.Send(message, to, service, null, -1, false);
        }

        private CheckPointMessage Reply(CheckPointMessage request, MessageType type)
        {
            return new CheckPointMessage { Type = type, TransactionUid = request.TransactionUid, MeID = request.MeID };
        }

        private void OnReceiveMessage(CPMessageDispatcher sender, CheckPointMessage message, IPEndPoint from)
        {
            lock (sync)
            {
                if (message.Service == IndexService)
                {
                    if (message.Type == MessageType.QueryPeersRequest && message.Query != null)
                        Send(AnswerIndex(message), from, IndexService);
                    return;
                }

                if (message.Type == MessageType.AuthenticateRequest)
                {
                    Authenticate(message, from);
                    return;
                }

                Session session;
                if (!sessions.TryGetValue(message.MeID, out session))
                {
                    if (message.Type != MessageType.InstantMessage || (session = sessions.Values.FirstOrDefault(x => x.EndPoint.Equals(from))) == null)
                    {
                        Send(Reply(message, MessageType.NotFound), from);
                        return;
                    }
                }
                session.EndPoint = from;
                session.LastSeen = DateTime.Now;

                switch (message.Type)
                {
                    case MessageType.PeerStateChanged:
                        if (message.Me != null)
                        {
                            message.Me.UID = session.Peer.UID;
                            message.Me.CheckPointUID = checkPointUID;
                            message.Me.PublicEP = session.Peer.PublicEP;
                            session.Peer = message.Me;
                            if (session.Peer.State == Peer.DisconnectedState)
                                sessions.Remove(session.Peer.UID);
                            NotifyTrackers(session.Peer);
                        }
                        break;
                    case MessageType.RegisterPeerStateTrack:
                    case MessageType.UnregisterPeerStateTrack:
                        foreach (Guid tracked in message.PeerUIDS ?? new List<Guid>())
                        {
                            if (!trackers.ContainsKey(tracked))
                                trackers[tracked] = new HashSet<Guid>();
                            if (message.Type == MessageType.RegisterPeerStateTrack)
                                trackers[tracked].Add(session.Peer.UID);
                            else
                                trackers[tracked].Remove(session.Peer.UID);
                        }
                        break;
                    case MessageType.QueryPeersRequest:
                        QueryPeers(message, from);
                        break;
                    case MessageType.InstantMessage:
                        Session target;
                        if (sessions.TryGetValue(message.InstantMessagePeerUID, out target))
                        {
                            message.ReUse();
                            message.MeID = target.Peer.UID;
                            message.InstantMessagePeerUID = session.Peer.UID;
                            message.InstantMessageCPUID = checkPointUID;
                            Send(message, target.EndPoint);
                        }
                        break;
                    case MessageType.PeerConnectRequest:
                        ConnectRequest(message, session, from);
                        break;
                    case MessageType.PeerAcceptResponse:
                        AcceptResponse(message, session);
                        break;
                }
            }
        }

        private void Authenticate(CheckPointMessage request, IPEndPoint from)
        {
            CheckPointMessage response = Reply(request, MessageType.AuthenticateResponse);
            string reason = null;
            if (request.Me == null || request.Me.APIVersion != ConnectionManager.APIVersion)
            {
                response.Outcome = -5;
                reason = "API version unsupported";
            }
            else if (!request.ProviderToken.Equals(providerUID) || !request.ApplicationToken.Equals(applicationUID)
                || (request.AccessSeed ?? string.Empty) != AccessSeed(request.TransactionUid))
            {
                response.Outcome = 0;
                reason = "access denied";
            }

            if (reason != null)
            {
                response.Data = reason.Select(c => (byte)c).ToArray();
                Send(response, from);
                return;
            }

            Peer peer = request.Me;
            peer.UID = request.MeID == Guid.Empty ? Guid.NewGuid() : request.MeID;
            peer.CheckPointUID = checkPointUID;
            peer.PublicEP = from;
            peer.State = Peer.AuthentificatedState;
            sessions[peer.UID] = new Session { Peer = peer, EndPoint = from, LastSeen = DateTime.Now };

            response.MeID = peer.UID;
            response.Me = peer;
            response.Outcome = 1;
            response.IndexServers = new Dictionary<IPEndPoint, int> { { EndPoint, IndexService } };
            Send(response, from);
            NotifyTrackers(peer);
        }

        /// <summary>
        /// The seed a client with the right access key sends: AES-256-CBC of ProviderUID and ApplicationUID.
        /// </summary>
        private string AccessSeed(Guid transactionUid)
        {
            if (accessKey == string.Empty)
                return string.Empty;

            byte[] key = Enumerable.Range(0, 32).Select(i => i < accessKey.Length ? (byte)accessKey[i] : (byte)0xff).ToArray();
            AES aes = new AES(AES.KeySize.Bits256, key, AES.Padding.None, AES.Mode.CBC, transactionUid.ToByteArray());
            byte[] seed = new byte[32];
            aes.Crypt(Helper.CombineByteArrays(providerUID.ToByteArray(), applicationUID.ToByteArray()), seed);
            return string.Concat(seed.Select(b => b.ToString("X2")));
        }

        private void NotifyTrackers(Peer peer)
        {
            HashSet<Guid> watching;
            if (!trackers.TryGetValue(peer.UID, out watching))
                return;

            foreach (Session tracker in watching.Where(sessions.ContainsKey).Select(x => sessions[x]))
                Send(new CheckPointMessage { Type = MessageType.PeerStateChanged, MeID = tracker.Peer.UID, Peers = new List<Peer> { peer } }, tracker.EndPoint);
        }

        private void QueryPeers(CheckPointMessage request, IPEndPoint from)
        {
            Guid application;
            XAttribute app = request.Query.Attribute(dorroTix.StringTable.Get(16406068));
            IEnumerable<Peer> peers = sessions.Values.Select(x => x.Peer)
                .Where(p => app == null || !Guid.TryParse(app.Value, out application) || p.ApplicationUID.Equals(application))
                .Where(p => Matches(request.Query.Value, p.UID, name => p[name] == null ? null : p[name].ToString()));

            int total;
            CheckPointMessage response = Reply(request, MessageType.QueryPeersResponse);
            response.Peers = Page(peers, request.Query, out total);
            response.Outcome = total;
            Send(response, from);
        }

        private static List<T> Page<T>(IEnumerable<T> items, XElement query, out int total)
        {
            List<T> all = items.ToList();
            int page = (int?)query.Attribute(dorroTix.StringTable.Get(16406136)) ?? 0;
            int pageLimit = (int?)query.Attribute(dorroTix.StringTable.Get(16406133)) ?? 0;
            total = all.Count;
            return pageLimit <= 0 ? all : all.Skip(page * pageLimit).Take(pageLimit).ToList();
        }

        private static readonly Regex condition = new Regex("\"(?<key>[^\"]+)\"\\s*:\\s*(?:\"(?<value>[^\"]*)\"|/(?<regex>(?:\\\\.|[^/])*)/(?<flags>[a-z]*))");

        /// <summary>
        /// Evaluates a query text: conditions "UID":"guid", "Properties.name":"value" or "Properties.name":/regex/flags,
        /// joined by commas; all must hold.
        /// </summary>
        private static bool Matches(string text, Guid uid, Func<string, string> property)
        {
            foreach (Match m in condition.Matches(text ?? string.Empty))
            {
                string key = m.Groups["key"].Value;
                string actual = key == "UID" ? uid.ToString() : key.StartsWith("Properties.") ? property(key.Substring("Properties.".Length)) : null;
                if (actual == null)
                    return false;

                if (m.Groups["regex"].Success)
                {
                    RegexOptions options = m.Groups["flags"].Value.Contains('i') ? RegexOptions.IgnoreCase : RegexOptions.None;
                    if (!Regex.IsMatch(actual, m.Groups["regex"].Value, options))
                        return false;
                }
                else if (!string.Equals(actual, m.Groups["value"].Value, key == "UID" ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                {
                    return false;
                }
            }
            return true;
        }

        private CheckPointMessage AnswerIndex(CheckPointMessage request)
        {
            CheckPointMessage response = Reply(request, MessageType.QueryPeersResponse);
            XElement query = request.Query;
            string orderBy = (string)query.Attribute("orderBy");
            string[] properties = ((string)query.Attribute("properties"))?.Split(',');
            int total = 0;

            switch (query.Name.LocalName)
            {
                case "objects":
                    IEnumerable<VObject> found = objects.Where(o => Matches(query.Value, o.UID, name => o[name]));
                    if (orderBy != null)
                        found = found.OrderBy(o => o[orderBy]);
                    response.Data = Page(found, query, out total).SelectMany(o => new IndexObject(o.UID, o, properties).GetBytes()).ToArray();
                    break;
                case "users":
                    IEnumerable<VUser> matching = users.Where(u => Matches(query.Value, u.UID, name => u[name]));
                    if (orderBy != null)
                        matching = matching.OrderBy(u => u[orderBy]);
                    response.Data = Page(matching, query, out total).SelectMany(u => u.GetBytes()).ToArray();
                    break;
                case "save":
                    VObject received = new VObject();
                    received.ParseFromBytes(request.Data);
                    VObject stored = new IndexObject(received.UID == Guid.Empty ? Guid.NewGuid() : received.UID, received);
                    objects.RemoveAll(o => o.UID.Equals(stored.UID));
                    objects.Add(stored);
                    response.Data = stored.GetBytes();
                    total = 1;
                    break;
                case "password":
                    Guid user = (Guid)query.Attribute("user");
                    if (users.Any(u => u.UID.Equals(user)))
                    {
                        Passwords[user] = query.Value;
                        total = 1;
                    }
                    break;
            }
            response.Outcome = total;
            return response;
        }

        private void ConnectRequest(CheckPointMessage request, Session requester, IPEndPoint from)
        {
            Session target;
            if (!sessions.TryGetValue(request.Connect, out target))
            {
                CheckPointMessage failure = Reply(request, MessageType.PeerConnectResponse);
                failure.Outcome = -2;
                failure.Peers = new List<Peer> { new Peer { UID = request.Connect } };
                Send(failure, from);
                return;
            }

            pendingConnects[request.TransactionUid] = requester.Peer.UID;
            CheckPointMessage accept = Reply(request, MessageType.PeerAcceptRequest);
            accept.MeID = target.Peer.UID;
            accept.Peers = new List<Peer> { requester.Peer };
            accept.ConnectionType = request.ConnectionType ?? ConnectionType.TCP;
            accept.HandshakeEP = EndPoint;
            accept.HandshakeCard = Guid.NewGuid();
            accept.HandshakeIdentifikator = new Random().Next(1, int.MaxValue);
            Send(accept, target.EndPoint);
        }

        private void AcceptResponse(CheckPointMessage response, Session target)
        {
            Guid requesterUID;
            Session requester;
            if (!pendingConnects.TryGetValue(response.TransactionUid, out requesterUID) || !sessions.TryGetValue(requesterUID, out requester))
                return;

            pendingConnects.Remove(response.TransactionUid);
            CheckPointMessage result = Reply(response, MessageType.PeerConnectResponse);
            result.MeID = requesterUID;
            result.Peers = new List<Peer> { target.Peer };
            result.Outcome = response.Outcome > 0 ? 1 : -4;
            result.ConnectionType = response.ConnectionType;
            result.HandshakeEP = response.HandshakeEP;
            result.HandshakeCard = response.HandshakeCard;
            result.HandshakeIdentifikator = response.HandshakeIdentifikator;
            Send(result, requester.EndPoint);
        }

        /// <summary>
        /// Handshake rendezvous on the TCP port: pairs two handshake frames by HandshakeCard and hands each
        /// to the other side. Connections that send nothing (the client's probe) are closed.
        /// </summary>
        private void AcceptHandshakes()
        {
            while (!disposed)
            {
                Socket client;
                try
                {
                    client = listener.Accept();
                }
                catch
                {
                    return;
                }

                new Thread(() =>
                {
                    try
                    {
                        client.ReceiveTimeout = 30000;
                        byte[] frame = PeerConnectionManager.ReadFrame(client);
                        Guid card = HandshakeMessage.ParseHandshakeMessage(frame).HandshakeCard;
                        Socket other;
                        byte[] otherFrame;
                        lock (waitingHandshakes)
                        {
                            if (!waitingHandshakes.TryGetValue(card, out other))
                            {
                                waitingHandshakes[card] = client;
                                waitingFrames[card] = frame;
                                return;
                            }
                            otherFrame = waitingFrames[card];
                            waitingHandshakes.Remove(card);
                            waitingFrames.Remove(card);
                        }
                        PeerConnectionManager.WriteFrame(other, frame);
                        PeerConnectionManager.WriteFrame(client, otherFrame);
                        other.Shutdown(SocketShutdown.Both);
                        other.Close();
                        client.Shutdown(SocketShutdown.Both);
                    }
                    catch
                    {
                    }
                    client.Close();
                }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Ends sessions that sent nothing for the session timeout, and tells their trackers.
        /// </summary>
        private void Sweep()
        {
            lock (sync)
            {
                foreach (Session session in sessions.Values.Where(x => x.LastSeen.AddMilliseconds(sessionTimeout) < DateTime.Now).ToList())
                {
                    sessions.Remove(session.Peer.UID);
                    session.Peer.State = Peer.DisconnectedState;
                    NotifyTrackers(session.Peer);
                }
            }
        }

        public void Dispose()
        {
            disposed = true;
            sweepTimer.Dispose();
            dispatcher.Dispose();
            listener.Close();
        }
    }
}
