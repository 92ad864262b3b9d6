/*
 * Gives one peer blocking calls to the index service over a dispatcher of its own. Open binds that
 * dispatcher and hooks its receive event. Each public call builds an XML query, and Request sends
 * it and sleeps on the shared responses map until the receive handler stores the matching reply or
 * the dispatcher's timeout passes. ReadItems then turns the reply's Data into VObject or VUser
 * instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace dorroTix
{
    /// <summary>
    /// Client of the index service: objects and users. Requests are CheckPointMessages (QueryPeersRequest with
    /// the operation as the Query element) sent to the index endpoint with its service number; each call waits
    /// for the QueryPeersResponse, whose Outcome is the count or result and whose Data holds the items.
    /// </summary>
    public class VNManager : IDisposable
    {
        private Peer peer;
        private IPEndPoint indexEP;
        private int service;
        private CPMessageDispatcher dispatcher;
        /// <summary>
        /// Maps each in-flight transaction UID to its reply, where null means the call is still
        /// waiting. The map also serves as the lock and monitor between Request and the receive
        /// handler.
        /// </summary>
        private readonly Dictionary<Guid, CheckPointMessage> responses = new Dictionary<Guid, CheckPointMessage>();

        public VNManager(Peer Peer, IPEndPoint IndexEP, int Service)
        {
            Open(Peer, IndexEP, Service);
        }

        public void Open(Peer Peer, IPEndPoint IndexEP, int Service)
        {
            // Releases any earlier dispatcher first, so calling Open again swaps endpoint and
            // socket instead of keeping the old dispatcher subscribed.
            Dispose();
            this.peer = Peer;
            this.indexEP = IndexEP;
            this.service = Service;
            // Binds to the local address used to reach the index, or to any address when none is
            // found. Port 0 lets the system pick a free port.
            IPAddress bindIP = NetworkHelper.getBindAddressForRemoteAddress(IndexEP.Address) ?? IPAddress.Any;
            dispatcher = new CPMessageDispatcher(new IPEndPoint(bindIP, 0), 255, new byte[65507]);
            dispatcher.onReceiveMessage += dispatcher_onReceiveMessage;
        }

        public static string IndexHandleFromGuid(Guid UID)
        {
            // Uses the default Guid text form: 32 lowercase hex digits with hyphens, 36 characters
            // in all.
            return UID.ToString();
        }

        public IEnumerable<VObject> QueryObjects(string Query, int Page, int PageLimit = 0, string[] Properties = null, string OrderBy = null)
        {
            // Items are parsed before this returns, so malformed Data throws here rather than
            // during enumeration.
            CheckPointMessage response = Request(QueryElement("objects", Query, Page, PageLimit, Properties, OrderBy), null);
            return ReadItems(response, () => new VObject(), (o, b, i) => o.ParseFromBytes(b, i));
        }

        public IEnumerable<VUser> QueryUsers(string Query, int Page, int PageLimit = 0, string[] Properties = null, string OrderBy = null)
        {
            CheckPointMessage response = Request(QueryElement("users", Query, Page, PageLimit, Properties, OrderBy), null);
            return ReadItems(response, () => new VUser(), (u, b, i) => u.ParseFromBytes(b, i));
        }

        /// <summary>
        /// Stores the object; a new one gets its UID from the index.
        /// </summary>
        /// <returns>the stored object</returns>
        public VObject SaveObject(VObject Object)
        {
            CheckPointMessage response = Request(new XElement("save"), Object.GetBytes());
            VObject saved = ReadItems(response, () => new VObject(), (o, b, i) => o.ParseFromBytes(b, i)).FirstOrDefault();
            // A reply without Data yields no item, which is reported as an invalid byte sequence.
            if (saved == null)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.VOBJECT_INVALID_BYTE_SEQUENCE);

            return saved;
        }

        public void ChangeUserPassword(Guid UserUID, string ApplicationAuth, string PasswordHash)
        {
            XElement query = new XElement("password", PasswordHash);
            query.SetAttributeValue("user", UserUID);
            query.SetAttributeValue("auth", ApplicationAuth);
            CheckPointMessage response = Request(query, null);
            // An Outcome of zero or below is treated as a rejected change.
            if (response.Outcome <= 0)
                throw SP2PEXCREG.exc(SP2PEXCREG.Code.VNMANAGER_INVALID_USERNAME);
        }

        private static XElement QueryElement(string name, string text, int page, int pageLimit, string[] properties, string orderBy)
        {
            // The query text becomes the element's content, and the paging values become its
            // attributes.
            XElement query = new XElement(name, text);
            query.SetAttributeValue(StringTable.Get(16406136), page);
            query.SetAttributeValue(StringTable.Get(16406133), pageLimit);
            // A null array leaves the properties attribute out. Otherwise names are sent
            // comma-separated, for example "a,b".
            if (properties != null)
                query.SetAttributeValue("properties", string.Join(",", properties));
            // Setting a null value removes the attribute, so no order is sent when orderBy is
            // null.
            query.SetAttributeValue("orderBy", orderBy);
            return query;
        }

        private static IEnumerable<T> ReadItems<T>(CheckPointMessage response, Func<T> create, Func<T, byte[], int, int> parse)
        {
            List<T> items = new List<T>();
            byte[] data = Helper.EmptyIfNull(response.Data);
            // Each parse returns the bytes it consumed, which moves index to the next record. Null
            // or empty Data gives an empty list.
            for (int index = 0; index < data.Length;)
            {
                T item = create();
                index += parse(item, data, index);
                items.Add(item);
            }
            return items;
        }

        /// <summary>
        /// Sends a request and waits for its answer.
        /// </summary>
        private CheckPointMessage Request(XElement query, byte[] data)
        {
            CheckPointMessage request = new CheckPointMessage();
            request.Type = CheckPointMessage.CheckPointMessageType.QueryPeersRequest;
            request.MeID = peer.UID;
            request.Query = query;
            request.Data = data;

            // The slot is registered before sending, so a reply that arrives before the wait
            // begins is still kept. The receive handler drops UIDs that are not in the map.
            lock (responses)
                responses[request.TransactionUid] = null;
            try
            {
                dispatcher.Send(request, indexEP, service, null, -1, false);
                // The deadline is fixed once, so wakeups meant for other transactions don't extend
                // it.
                DateTime until = DateTime.Now.AddMilliseconds(dispatcher.MessageTimeOut);
                lock (responses)
                {
                    while (responses[request.TransactionUid] == null)
                    {
                        TimeSpan left = until - DateTime.Now;
                        if (left <= TimeSpan.Zero)
                            throw new TimeoutException();
                        // Wait releases the lock while sleeping and retakes it on wakeup. PulseAll
                        // wakes every waiter, so each loop rechecks its own slot.
                        Monitor.Wait(responses, left);
                    }
                    return responses[request.TransactionUid];
                }
            }
            finally
            {
                // Runs after a reply, a timeout or a send exception. A reply arriving later finds
                // no slot and is dropped.
                lock (responses)
                    responses.Remove(request.TransactionUid);
            }
        }

        private void dispatcher_onReceiveMessage(CPMessageDispatcher sender, CheckPointMessage Message, IPEndPoint RemoteEndPoint)
        {
            lock (responses)
            {
                // Other message types and unknown UIDs are ignored. A repeated reply for a waiting
                // UID replaces the earlier one.
                if (Message.Type == CheckPointMessage.CheckPointMessageType.QueryPeersResponse && responses.ContainsKey(Message.TransactionUid))
                {
                    responses[Message.TransactionUid] = Message;
                    Monitor.PulseAll(responses);
                }
            }
        }

        public void Dispose()
        {
            if (dispatcher != null)
            {
                dispatcher.onReceiveMessage -= dispatcher_onReceiveMessage;
                dispatcher.Dispose();
                // Clearing the field makes a second Dispose do nothing.
                dispatcher = null;
            }
        }
    }
}
