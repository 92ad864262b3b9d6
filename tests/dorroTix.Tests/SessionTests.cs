using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace dorroTix.Tests
{
    public class SessionTests
    {
        [Fact]
        public void OpenAuthenticatesAndRefusesASecondOpen()
        {
            using (var supernode = Net.Supernode())
            using (ConnectionManager manager = Net.Manager(supernode.EndPoint))
            {
                bool raised = false;
                manager.onSessionOpenSuccess += m => raised = true;

                Assert.Equal(ConnectionManager.SessionFailReason.NONE, Net.Open(manager));

                Assert.Equal(ConnectionManager.ConnectionManagerStatus.CONNECTED, manager.Status);
                Assert.True(raised);
                Assert.NotEqual(Guid.Empty, manager.LocalPeer.UID);
                Assert.Equal(Peer.AuthentificatedState, manager.LocalPeer.State);
                zalveTorException error = Assert.Throws<zalveTorException>(() => manager.Open());
                Assert.Equal((int)SP2PEXCREG.Code.CONNECTIONMANAGER_SESSION_IN_PROGRESS, error.ExceptionCode);
            }
        }

        [Fact]
        public void WrongKeyOrNoSupernodeFails()
        {
            using (var supernode = Net.Supernode())
            using (ConnectionManager wrongKey = Net.Manager(supernode.EndPoint, "another-key"))
            {
                ConnectionManager.SessionFailReason raised = ConnectionManager.SessionFailReason.NONE;
                wrongKey.onSessionOpenFailure += (m, reason) => raised = reason;

                Assert.Equal(ConnectionManager.SessionFailReason.AUTHENTFICATION_FAILURE, Net.Open(wrongKey));
                Assert.Equal(ConnectionManager.SessionFailReason.AUTHENTFICATION_FAILURE, raised);
                Assert.Equal(ConnectionManager.ConnectionManagerStatus.DOWN, wrongKey.Status);
            }

            IPEndPoint nobody;
            using (Socket free = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                free.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                nobody = (IPEndPoint)free.LocalEndPoint;
            }
            using (ConnectionManager unreachable = Net.Manager(nobody))
                Assert.Equal(ConnectionManager.SessionFailReason.SERVER_UNREACHABLE, Net.Open(unreachable));
        }

        [Fact]
        public void SessionDroppedByTheSupernodeIsRestored()
        {
            using (var supernode = Net.Supernode())
            using (ConnectionManager manager = Net.Connected(supernode))
            {
                Guid uid = manager.LocalPeer.UID;
                int drops = 0, opens = 0;
                manager.onSessionDrop += m => drops++;
                manager.onSessionOpenSuccess += m => opens++;

                supernode.AnnounceDown();
                Net.Until(() => drops == 1 && opens == 1);

                supernode.ForgetSessions();
                Net.Until(() => drops == 2 && opens == 2, 40000);

                Assert.Equal(ConnectionManager.ConnectionManagerStatus.CONNECTED, manager.Status);
                Assert.Equal(uid, manager.LocalPeer.UID);
            }
        }

        [Fact]
        public void CloseEndsTheSessionAndDisposeLocksTheManager()
        {
            using (var supernode = Net.Supernode())
            using (ConnectionManager watcher = Net.Connected(supernode))
            {
                ConnectionManager manager = Net.Connected(supernode);
                Peer peer = manager.LocalPeer;
                Assert.Single(Net.Query(watcher, "\"UID\":\"" + peer.UID + "\""));

                manager.Close();

                Assert.Equal(ConnectionManager.ConnectionManagerStatus.DOWN, manager.Status);
                Net.Until(() => Net.Query(watcher, "\"UID\":\"" + peer.UID + "\"").Count == 0);
                manager.Open();
                Thread.Sleep(500);
                Assert.Equal(ConnectionManager.ConnectionManagerStatus.DOWN, manager.Status);

                manager.Dispose();
                zalveTorException error = Assert.Throws<zalveTorException>(() => manager.Query("\"UID\":\"x\""));
                Assert.Equal((int)SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT, error.ExceptionCode);
            }
        }

        [Fact]
        public void PublishedPropertiesAreFoundByQueryInPages()
        {
            using (var supernode = Net.Supernode())
            using (ConnectionManager a = Net.Connected(supernode))
            using (ConnectionManager b = Net.Connected(supernode))
            using (ConnectionManager c = Net.Connected(supernode))
            {
                string code = new Random().Next(100000, 999999).ToString();
                foreach (ConnectionManager manager in new[] { a, b })
                {
                    manager.LocalPeer["PeerCode"] = code;
                    manager.BrodcastStateChange();
                }
                c.LocalPeer["PeerCode"] = "other";
                c.BrodcastStateChange();

                string text = "\"Properties.PeerCode\":\"" + code + "\"";
                Net.Until(() => Net.Query(c, text).Count == 2);

                List<Peer> first = Net.Query(c, text, 0, 1);
                List<Peer> second = Net.Query(c, text, 1, 1);
                Assert.Single(first);
                Assert.Single(second);
                Assert.Equal(new[] { a.LocalPeer.UID, b.LocalPeer.UID }.OrderBy(x => x), first.Concat(second).Select(p => p.UID).OrderBy(x => x));
                Assert.Equal(code, first[0]["PeerCode"]);
                Assert.Empty(Net.Query(c, "\"Properties.PeerCode\":\"nobody\""));
            }
        }

        [Fact]
        public void InstantMessagesArriveWholeAlsoInPartsOrEmpty()
        {
            using (var supernode = Net.Supernode())
            using (ConnectionManager a = Net.Connected(supernode))
            using (ConnectionManager b = Net.Connected(supernode))
            {
                List<Tuple<Guid, int, byte[]>> received = new List<Tuple<Guid, int, byte[]>>();
                b.onReceiveInstantMessage += (peer, cp, tx, type, data) => { lock (received) received.Add(Tuple.Create(peer, type, data)); };

                byte[] large = Enumerable.Range(0, 4000).Select(i => (byte)(i % 251)).ToArray();
                ManualResetEvent sent = new ManualResetEvent(false);
                bool ok = false;
                a.SendInstantMessage(b.LocalPeer, large, 7, (tx, success) => { ok = success; sent.Set(); });
                a.SendInstantMessage(b.LocalPeer, "", 3);

                Assert.True(sent.WaitOne(10000));
                Assert.True(ok);
                Net.Until(() => { lock (received) return received.Count == 2; });
                Tuple<Guid, int, byte[]> whole = received.Single(r => r.Item2 == 7);
                Assert.Equal(a.LocalPeer.UID, whole.Item1);
                Assert.Equal(large, whole.Item3);
                Assert.Empty(received.Single(r => r.Item2 == 3).Item3);
            }
        }

        [Fact]
        public void TrackedPeerChangesAreReportedUntilUnregistered()
        {
            using (var supernode = Net.Supernode())
            using (ConnectionManager a = Net.Connected(supernode))
            using (ConnectionManager b = Net.Connected(supernode))
            {
                List<string> changes = new List<string>();
                b.onPeerStateChanged += (peer, state) => { if (peer.UID == a.LocalPeer.UID) lock (changes) changes.Add((string)peer["Mood"]); };

                b.RegisterStateTracking(a.LocalPeer.UID);
                Thread.Sleep(1500);
                a.LocalPeer["Mood"] = "busy";
                a.BrodcastStateChange();
                Net.Until(() => { lock (changes) return changes.Contains("busy"); });

                b.UnregisterStateTracking(new List<Guid> { a.LocalPeer.UID });
                Thread.Sleep(1500);
                a.LocalPeer["Mood"] = "free";
                a.BrodcastStateChange();
                Thread.Sleep(1000);
                lock (changes)
                    Assert.DoesNotContain("free", changes);
            }
        }
    }
}
