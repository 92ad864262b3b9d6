using System;
using System.Linq;
using System.Threading;
using Xunit;

namespace dorroTix.Tests
{
    public class IndexTests
    {
        private static readonly Guid UserUID = Guid.Parse("6f1c2a9e-8d43-4a55-9a7e-0b6f3c1d2e4f");

        [Fact]
        public void SavedObjectsAreFoundByPropertyAndUID()
        {
            using (var supernode = Net.Supernode())
            using (ConnectionManager manager = Net.Connected(supernode))
            {
                VNManager index = manager.VNIndexManager;
                VObject device = new VObject();
                device["device_uuid"] = "AA-BB";
                device["alias"] = "desk";

                VObject saved = index.SaveObject(device);
                Assert.NotEqual(Guid.Empty, saved.UID);
                Assert.Equal("desk", index.QueryObjects("\"Properties.device_uuid\":\"AA-BB\"", 0).Single()["alias"]);
                Assert.Equal(saved.UID, index.QueryObjects("\"UID\":\"" + saved.UID + "\"", 0).Single().UID);
                Assert.Empty(index.QueryObjects("\"Properties.device_uuid\":\"CC\"", 0));

                saved["alias"] = "laptop";
                Assert.Equal(saved.UID, index.SaveObject(saved).UID);
                Assert.Equal("laptop", index.QueryObjects("\"Properties.device_uuid\":\"AA-BB\",\"Properties.alias\":/^LAP/i", 0, 0, null, null).Single()["alias"]);
            }
        }

        [Fact]
        public void UsersAreFoundAndTheirPasswordChanged()
        {
            using (var supernode = Net.Supernode(new[] { UserUID + ",someone@example.org" }))
            using (ConnectionManager manager = Net.Connected(supernode))
            {
                VNManager index = manager.VNIndexManager;
                VUser user = index.QueryUsers("\"Properties.Username\":/^SOMEONE@example.org$/i", 0, 0, null, null).Single();
                Assert.Equal(UserUID, user.UID);
                Assert.Equal("someone@example.org", user.Username);
                Assert.Empty(index.QueryUsers("\"Properties.Username\":/^other@example.org$/i", 0, 0, null, null));

                index.ChangeUserPassword(user.UID, "auth", "hash");
                Assert.Equal("hash", supernode.Passwords[UserUID]);
                zalveTorException error = Assert.Throws<zalveTorException>(() => index.ChangeUserPassword(Guid.NewGuid(), "auth", "hash"));
                Assert.Equal((int)SP2PEXCREG.Code.VNMANAGER_INVALID_USERNAME, error.ExceptionCode);
            }
        }

        [Fact]
        public void PeerIsFoundByItsUID()
        {
            using (var supernode = Net.Supernode())
            using (ConnectionManager a = Net.Connected(supernode))
            using (ConnectionManager b = Net.Connected(supernode))
            {
                Peer found = null;
                ManualResetEvent done = new ManualResetEvent(false);
                a.Query(b.LocalPeer.UID, (peers, completed, tx, page, limit, total) => { found = peers.SingleOrDefault(); done.Set(); });

                Assert.True(done.WaitOne(10000));
                Assert.Equal(b.LocalPeer.UID, found.UID);
            }
        }

        [Fact]
        public void TruncatedObjectIsRefused()
        {
            VObject item = new VObject();
            item["name"] = "value";
            byte[] bytes = item.GetBytes();
            zalveTorException error = Assert.Throws<zalveTorException>(() => new VObject().ParseFromBytes(bytes.Take(bytes.Length - 2).ToArray()));
            Assert.Equal((int)SP2PEXCREG.Code.VOBJECT_INVALID_BYTE_SEQUENCE, error.ExceptionCode);
        }
    }
}
