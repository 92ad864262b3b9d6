/*
 * Handles the messages and timeouts that the checkpoint message dispatcher reports, and drives the
 * session state from them. Until the status is CONNECTED, only the handshake replies matter: a
 * successful authentication response sets up the local peer and the index server, while a failure,
 * a redirect or a NotFound answer ends the attempt or starts it again. Once connected, replies are
 * matched to entries in pendingConnections and pendingRequests by transaction UID, and a match
 * removes the entry and reports the result through an event and the stored callback. The same
 * state changes also follow accept requests, checkpoint shutdowns and instant messages that arrive
 * in several parts. Timeouts and Close use the same state and callbacks to report failure or end
 * the session.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Net;
using System.Net.Sockets;

namespace dorroTix
{
	public partial class ConnectionManager : IDisposable
	{
		/// <summary>
		/// Entry point for every message the dispatcher receives. Which branch runs depends on
		/// whether the session is already CONNECTED. Any exception is caught and logged, so a
		/// malformed message never reaches the dispatcher.
		/// </summary>
		private void dispatcher_onReceiveMessage(CPMessageDispatcher dispatcher, CheckPointMessage message, IPEndPoint checkPointEP)
		{
			// After disposal, late messages from the dispatcher are ignored.
			if (disposed)
			{
				return;
			}
			try
			{
				if (Status != ConnectionManagerStatus.CONNECTED)
				{
					switch (message.Type)
					{
						case CheckPointMessage.CheckPointMessageType.AuthenticateResponse:
							// A positive outcome means success. A response whose transaction UID
							// differs from the current authentication attempt is ignored, so a
							// stale reply cannot open the session.
							if (message.Outcome > 0)
							{
								if (authenticationTransactionUid.Equals(message.TransactionUid))
								{
									// The previous peer is kept so its public address can be
									// compared with the new one further down.
									Peer oldPeer = localPeer;
									localPeer = message.Me;
									localPeer.HasNUPnP = upnpAvailable || natPmpAvailable;
									// The local endpoint comes from the socket the dispatcher
									// actually used, and the checkpoint that answered becomes the
									// target for later sends.
									localPeer.LocalEP = dispatcher.OperatingSocket.socket.LocalEndPoint as IPEndPoint;
									localPeer.CheckPointEP = checkPointEP;
									alternateEndPoint = checkPointEP;
									IndexServers = message.IndexServers;
									StunServers = message.StunServers;
									service = message.Service;
									IPEndPoint indexServer = null;
									if (IndexServers != null && IndexServers.Count() > 0)
									{
										// With a single index server, index stays 0. With several,
										// one is picked at random so that sessions spread over the
										// servers.
										int index = 0;
										if (IndexServers.Count() > 1)
										{
											DateTime t = DateTime.Now;
											// The seed is the current UTC file time masked to a
											// small non-negative value, so the cast to int cannot
											// be negative.
											index = new Random((int)(t.ToFileTimeUtc() & 0x3D0900)).Next(0, IndexServers.Count());
										}
										indexServer = IndexServers.Keys.ElementAt(index);
										// The VNManager is created on the first successful session
										// and reopened on later ones, so one instance lasts across
										// reconnects.
										if (vnManager == null)
										{
											vnManager = new VNManager(localPeer, indexServer, IndexServers[indexServer]);
										}
										else
										{
											vnManager.Open(localPeer, indexServer, IndexServers[indexServer]);
										}
									}
									// The status must be CONNECTED before the delayed gateway
									// setup and the broadcast run, because later messages are
									// routed by this status.
									setStatus(ConnectionManagerStatus.CONNECTED);
									Helper.Delay(10, setupGateway);
									bool verified = false;
									// The local peer is broadcast only on the first session (no
									// earlier public endpoint) or when the public IP address has
									// changed since the last session.
									if (oldPeer.PublicEP == null)
									{
										verified = true;
									}
									else
									{
										if (!oldPeer.PublicEP.Address.Equals(LocalPeer.PublicEP.Address))
										{
											verified = true;
										}
									}
									if (verified)
									{
										Helper.Delay(5, broadcastLocalPeer);
									}
									Helper.Raise(onSessionOpenSuccess, this);
									if (sessionOpenCallback != null)
									{
										sessionOpenCallback(this, true, SessionFailReason.NONE);
										// The session callback fires once and is then cleared, so
										// a later failure or reconnect cannot call it again.
										sessionOpenCallback = null;
									}
									Logger.WriteLogEntry(this, "[C-715]: Handshake success. Session open with UID = " + localPeer.UID.ToString());
									StartKeepAliveTimer();
								}
							}
							else
							{
								setStatus(ConnectionManagerStatus.DOWN);
								SessionFailReason reason = SessionFailReason.AUTHENTFICATION_FAILURE;
								if (message.Outcome == -5) // API version unsupported.
								{
									reason = SessionFailReason.API_VERSION_UNSUPPORTED;
								}
								Helper.Raise(onSessionOpenFailure, this, reason);
								if (sessionOpenCallback != null)
								{
									sessionOpenCallback(this, false, reason);
									sessionOpenCallback = null;
								}
								string additionalInfo = string.Empty;
								if (message.Data != null && message.Data.Length > 0)
								{
									// Bytes of the failure data are turned into characters one by
									// one, so only single-byte text reads correctly in the log.
									additionalInfo = LogTexts.ReasonLabel + new string(message.Data.Select(b => (char)b).ToArray());
								}
								Logger.WriteLogEntry(this, LogTexts.SessionOpenFailed + reason.ToString() + additionalInfo);
							}
							break;
						// A redirect replaces the target checkpoint, and the handshake restarts
						// against it.
						case CheckPointMessage.CheckPointMessageType.RedirectCheckPoint:
							Logger.WriteLogEntry(this, LogTexts.CheckPointRedirectReceived);
							alternateEndPoint = message.RedirectCheckPoint;
							startSessionOpen();
							break;
						case CheckPointMessage.CheckPointMessageType.NotFound:
							{
								// A restart happens only if the NotFound answers the last message
								// sent to the checkpoint.
								if (lastCheckPoint != null && lastCheckPoint.TransactionUid.Equals(message.TransactionUid))
								{
									startSessionOpen();
								}
							}
							break;
						default:
							{
								// Any other message received while DOWN restarts the handshake,
								// but only if it answers the last checkpoint message.
								if (status == ConnectionManagerStatus.DOWN)
								{
									if (lastCheckPoint != null && lastCheckPoint.TransactionUid.Equals(message.TransactionUid))
									{
										startSessionOpen();
									}
								}
							}
							break;
					}
				}
				else if (Status == ConnectionManagerStatus.CONNECTED)
				{
					Logger.WriteLogEntry(this, LogTexts.Received + message.Type.ToString() + LogTexts.TransactionLabel + message.TransactionUid.ToString() + LogTexts.MessageLabel + message.ID.ToString());
					switch (message.Type)
					{
						case CheckPointMessage.CheckPointMessageType.PeerConnectResponse: // response for peerA
							{
								// The response is used only when it is addressed to this peer and
								// matches a pending connect request, which is removed straight
								// away so a repeated response is ignored.
								if (message.MeID.Equals(LocalPeer.UID))
								{
									var pending = pendingConnections.Where(itm => itm.TransactionUid.Equals(message.TransactionUid)).FirstOrDefault();
									if (pending != null)
									{
										pendingConnections.Remove(pending);
										List<PeerConnectionManager> availableConnectionManagers = activeConnections.Where(item => item.Peer.UID.Equals(message.Peers[0].UID)).ToList();
										// When a connection to that peer already exists, no second
										// manager is created and no callback is invoked.
										if (availableConnectionManagers.Count == 0)
										{
											if (message.Outcome > 0)
											{
												Logger.WriteLogEntry(this, LogTexts.PeerConnectTo + message.Peers[0].UID.ToString() + LogTexts.AcceptedStartingHandshake);
												LocalPeer.HasNUPnP = upnpAvailable || natPmpAvailable;
												// A successful response starts the handshake in the
												// Connect role, and the caller's callback and state
												// handler travel with the new connection.
												PeerConnectionManager connection = new PeerConnectionManager(this, message.HandshakeEP, message.HandshakeCard, message.HandshakeIdentifikator, message.TransactionUid, message.Peers[0], message.ConnectionType.Value, ConnectRole.Connect, pending.PeerConnectCallback);
												connection.PeerStateChanged += pending.PeerStateChangedHandler;
												connection.PeerStateChanged += peerConnectionManager_PeerStateChanged;
												activeConnections.Add(connection);
											}
											else
											{
												// Outcome codes -4, -2 and -6 map to specific
												// reasons. Any other non-positive code is reported
												// as UNKNOWN.
												PeerConnectFailureReason reason = PeerConnectFailureReason.UNKNOWN;
												if (message.Outcome == -4)
												{
													reason = PeerConnectFailureReason.REFUSED_BY_PEER;
												}
												else if (message.Outcome == -2)
												{
													reason = PeerConnectFailureReason.PEER_NOT_FOUND;
												}
												else if (message.Outcome == -6)
												{
													reason = PeerConnectFailureReason.OPERATION_FORBIDEN_ON_NETWORK;
												}
												Helper.Raise(onPeerConnectFailure, pending.Message.ConnectCheckPoint, pending.Message.Connect, pending.Message.TransactionUid, reason);
												if (pending.PeerConnectCallback != null)
												{
													pending.PeerConnectCallback(null, pending.Message.ConnectCheckPoint, pending.Message.Connect, message.TransactionUid, false, reason);
												}
												Logger.WriteLogEntry(this, LogTexts.PeerConnectTo + pending.Message.Connect.ToString() +
													LogTexts.Failed + reason.ToString());
											}
										}
									}
								}
							}
							break;
						case CheckPointMessage.CheckPointMessageType.QueryPeersResponse:
							{
								var request = (from itm in pendingRequests
										  where itm.TransactionUid.Equals(message.TransactionUid)
										  select itm).FirstOrDefault();
								if (request != null)
								{
									// A StartDateTime of MinValue means this is the first response
									// to the request. That fact decides whether a timeout is armed
									// below.
									bool isStartDateTimeMinValue = request.StartDateTime == DateTime.MinValue;
									request.StartDateTime = DateTime.Now;
									bool lastRequestSubPart = false;
									// On success, Outcome carries the total number of matching
									// peers, and the peers in this message are added to the
									// collected data.
									if (message.Outcome > 0)
									{
										request.AvailableData.AddRange(message.Peers);
										if (request.PartDataCount > 0)
										{
											// With paging, the last page can hold fewer peers than
											// the page size. Example: Outcome 25 and PartDataCount
											// 10 give 3 pages. On page index 2, lastPageCount is
											// 25 - 20 = 5, and the page is complete once 5 peers
											// arrive. With Outcome 30 the remainder is 0, so 10
											// are expected.
											int pages = (int)Math.Ceiling((double)message.Outcome / (double)request.PartDataCount);
											if (request.PartDataCurrent == pages - 1)
											{
												int lastPageCount = message.Outcome - ((message.Outcome / request.PartDataCount) * request.PartDataCount);
												if (lastPageCount == 0)
												{
													lastPageCount = request.PartDataCount;
												}
												lastRequestSubPart = lastPageCount == message.Peers.Count();
											}
										}
									}
									// The query is finished when all peers have arrived, or when a
									// paged request has a full page or a complete last page.
									// Otherwise more responses are awaited.
									if (request.AvailableData.Count() == message.Outcome || (request.PartDataCount != 0 && (request.AvailableData.Count() == request.PartDataCount || lastRequestSubPart)))
									{
										pendingRequests.Remove(request);
										Helper.Raise(onPeerQueryResponse, request.AvailableData, true, request.TransactionUid, request.PartDataCurrent, request.PartDataCount, message.Outcome);
										if (request.PeerQueryCompleted != null)
										{
											request.PeerQueryCompleted(request.AvailableData, true, request.TransactionUid, request.PartDataCurrent, request.PartDataCount,
												message.Outcome);
										}
										Logger.WriteLogEntry(this, LogTexts.PeerQueryComplete);
									}
									else if (message.Outcome < 0)
									{
										pendingRequests.Remove(request);
										Helper.Raise(onPeerQueryResponse, request.AvailableData, false, request.TransactionUid, request.PartDataCurrent, request.PartDataCount, 0);
										if (request.PeerQueryCompleted != null)
										{
											request.PeerQueryCompleted(request.AvailableData, false, request.TransactionUid, request.PartDataCurrent, request.PartDataCount, 0);
										}
										Logger.WriteLogEntry(this, LogTexts.PeerQueryFailed);
									}
									else
									{
										// The 17.5 second timeout is armed only on the first
										// partial response. It fails the query only if the request
										// is still pending when it fires.
										if (isStartDateTimeMinValue)
										{
											Helper.stateArgCallbackFunctionWithArg queryTimeout = null;
											queryTimeout = delegate (Object o)
											{
												if (pendingRequests.Contains(request))
												{
													pendingRequests.Remove(request);
													Helper.Raise(onPeerQueryResponse, request.AvailableData, false, request.TransactionUid, request.PartDataCurrent, request.PartDataCount, 0);
													if (request.PeerQueryCompleted != null)
													{
														request.PeerQueryCompleted(request.AvailableData, false, request.TransactionUid, request.PartDataCurrent, request.PartDataCount, 0);
													}
													Logger.WriteLogEntry(this, LogTexts.PeerQueryTimedOut);
												}
											};
											Helper.Delay(17500, queryTimeout, queryTimeout);
										}
									}
								}
							}
							break;
						#region PeerAcceptRequest
						case CheckPointMessage.CheckPointMessageType.PeerAcceptRequest: // peerB
							{
								// Only an accept request addressed to this peer is answered. The
								// resolver decides whether to accept, and a refusal still gets a
								// response with outcome 0.
								if (message.MeID.Equals(LocalPeer.UID)) // this is target peer
								{
									Logger.WriteLogEntry(this, LogTexts.PeerAcceptRequestFrom + message.Peers[0].UID.ToString());
									int result = 0;
									if (AcceptPeerConnectionReslover(message.Peers[0], message.ConnectionType.Value))
									{
										Logger.WriteLogEntry(this, LogTexts.PeerConnectionAccepted);
										result = 1;
										// A connection in the Accept role is created only when
										// none exists for that peer yet. A duplicate request is
										// still answered with success.
										if (activeConnections.Where(item => item.Peer.UID.Equals(message.Peers[0].UID)).Count() == 0)
										{
											LocalPeer.HasNUPnP = upnpAvailable || natPmpAvailable;
											PeerConnectionManager connection = new PeerConnectionManager(this, message.HandshakeEP, message.HandshakeCard, message.HandshakeIdentifikator, message.TransactionUid, message.Peers[0], message.ConnectionType.Value, ConnectRole.Accept, PeerAccepted);
											connection.PeerStateChanged += peerConnectionManager_PeerStateChanged;
											activeConnections.Add(connection);
										}
									}
									else
									{
										Logger.WriteLogEntry(this, LogTexts.PeerConnectionRefused);
									}
									// The response echoes the transaction UID, the handshake card,
									// the endpoint and the connection type, so the checkpoint can
									// pair it with the original request. It is sent to the current
									// checkpoint endpoint.
									CheckPointMessage response = new CheckPointMessage();
									response.TransactionUid = message.TransactionUid;
									response.Type = CheckPointMessage.CheckPointMessageType.PeerAcceptResponse;
									response.Outcome = result;
									response.HandshakeCard = message.HandshakeCard;
									response.HandshakeEP = message.HandshakeEP;
									response.ConnectionType = message.ConnectionType;
									response.Peers = new List<Peer>();
									response.Peers.Add(message.Peers[0]);
									response.MeID = LocalPeer.UID;
									response.Me = LocalPeer;
									dispatcher.Send(response, alternateEndPoint, service, null, -1, false);
									Logger.WriteLogEntry(this, LogTexts.PeerAcceptResponseSent);
								}
							}
							break;
						#endregion
						case CheckPointMessage.CheckPointMessageType.PeerStateChanged:
							// Failures while raising the state-change event are swallowed, so a
							// bad peer list or a faulty handler does not reach the outer catch.
							try
							{
								Helper.Raise(onPeerStateChanged, message.Peers[0], message.Peers[0].State);
								Logger.WriteLogEntry(this, LogTexts.MessageLabel);
							}
							catch { }
							break;
						case CheckPointMessage.CheckPointMessageType.NotFound:
							Logger.WriteLogEntry(this, LogTexts.NotFound + message.TransactionUid.ToString());
							var pendingConnection = pendingConnections.Where(itm => itm.TransactionUid.Equals(message.TransactionUid)).FirstOrDefault();
							// A NotFound that matches a pending connect request fails that request
							// with PEER_NOT_FOUND.
							if (pendingConnection != null)
							{
								pendingConnections.Remove(pendingConnection);
								if (pendingConnection.Message.Type == CheckPointMessage.CheckPointMessageType.PeerConnectRequest)
								{
									Helper.Raise(onPeerConnectFailure, pendingConnection.Message.ConnectCheckPoint, pendingConnection.Message.Connect, message.TransactionUid, PeerConnectFailureReason.PEER_NOT_FOUND);
									if (pendingConnection.PeerConnectCallback != null)
									{
										pendingConnection.PeerConnectCallback(null, pendingConnection.Message.ConnectCheckPoint, pendingConnection.Message.Connect, message.TransactionUid, false, PeerConnectFailureReason.PEER_NOT_FOUND);
									}
								}
							}
							else
							{
								// A NotFound that answers the last checkpoint message means the
								// checkpoint no longer knows this session, so the session is
								// dropped and opened again.
								if (lastCheckPoint != null && lastCheckPoint.TransactionUid.Equals(message.TransactionUid) && status == ConnectionManagerStatus.CONNECTED)
								{
									Helper.Raise(onSessionDrop, this);
									setStatus(ConnectionManagerStatus.DOWN);
									startSessionOpen();
								}
							}
							break;
						case CheckPointMessage.CheckPointMessageType.CheckPointDown:
							// With a redirect target the session reconnects to it. Without one,
							// the session is dropped and is torn down unless MaintainSession is
							// set.
							if (message.RedirectCheckPoint != null)
							{
								if (status == ConnectionManagerStatus.CONNECTED)
								{
									Helper.Raise(onSessionDrop, this);
									setStatus(ConnectionManagerStatus.DOWN);
									alternateEndPoint = message.RedirectCheckPoint;
									Logger.WriteLogEntry(this, LogTexts.CheckPointDownRedirectedTo + alternateEndPoint.ToString());
									startSessionOpen();
								}
							}
							else
							{
								if (status == ConnectionManagerStatus.CONNECTED)
								{
									Helper.Raise(onSessionDrop, this);
									setStatus(ConnectionManagerStatus.DOWN);
									if (!MaintainSession)
									{
										teardown();
									}
									Logger.WriteLogEntry(this, LogTexts.CheckPointDownSessionDropped);
								}
							}
							break;
						case CheckPointMessage.CheckPointMessageType.InstantMessage:
							// Outcome packs the part numbers: the first two bytes give the current
							// part and the next two the total. On a little-endian machine,
							// 0x00030002 means part 2 of 3.
							byte[] part = BitConverter.GetBytes(message.Outcome);
							UInt16 currentPart = BitConverter.ToUInt16(part, 0);
							UInt16 totalParts = BitConverter.ToUInt16(part, 2);
							if (totalParts == 1)
							{
								Helper.Raise(onReceiveInstantMessage, message.InstantMessagePeerUID, message.InstantMessageCPUID, message.TransactionUid, message.InstantMesageType, message.Data);
							}
							else
							{
								// Part numbers are 1-based, so 0 or a number above the total is
								// rejected.
								if (currentPart == 0 || currentPart > totalParts)
								{
									Logger.WriteLogEntry(this, LogTexts.InvalidInstantMessagePart + message.TransactionUid.ToString());
									break;
								}
								InstantMessageDescription id = null;
								bool isNewItem = false;
								// The lock guards the shared parts list against the expiry
								// callback, which runs on a timer. The first part of a transaction
								// creates the entry and sizes it by its own total.
								lock (instantMessageParts)
								{
									id = instantMessageParts.FirstOrDefault(item => item.TransactionUid.Equals(message.TransactionUid));
									if (id == null)
									{
										id = new InstantMessageDescription() { LastAccess = DateTime.Now, TransactionUid = message.TransactionUid, Parts = totalParts, Sum = 0, Data = new byte[totalParts][] };
										instantMessageParts.Add(id);
										isNewItem = true;
									}
								}
								// A later part may claim a larger total than the first one did, so
								// it is checked against the size of the array already allocated.
								if (currentPart > id.Data.Length)
								{
									Logger.WriteLogEntry(this, LogTexts.InvalidInstantMessagePart + message.TransactionUid.ToString());
									break;
								}
								// A repeated part overwrites the stored data but does not raise
								// Sum, so duplicates cannot complete a message early.
								bool isNewPart = id.Data[currentPart - 1] == null;
								id.Data[currentPart - 1] = message.Data;
								if (isNewPart)
								{
									id.Sum++;
								}
								id.LastAccess = DateTime.Now;
								// Once every part has arrived, the entry is removed and the parts
								// are joined in order into a single payload.
								if (id.Parts == id.Sum)
								{
									lock (instantMessageParts)
										instantMessageParts.Remove(id);
									Helper.Raise(onReceiveInstantMessage, message.InstantMessagePeerUID, message.InstantMessageCPUID, message.TransactionUid, message.InstantMesageType, Helper.Combine(id.Data));
								}
								// Only the message that created the entry arms the expiry, which
								// discards an incomplete message CheckPointTimeout + 1000 ms
								// later.
								if (isNewItem)
								{
									Helper.stateArgCallbackFunctionWithArg messageTimeout = null;
									messageTimeout = delegate (Object o)
									{
										lock (instantMessageParts)
											if (instantMessageParts.Contains(id))
											{
												instantMessageParts.Remove(id);
												Logger.WriteLogEntry(this, LogTexts.InstantMessagePartsExpired);
											}
									};
									Helper.Delay(CheckPointTimeout + 1000, messageTimeout, messageTimeout);
								}
							}
							break;
					}
				}
			}
			catch (Exception err)
			{
				Logger.WriteLogEntry(this, LogTexts.InvalidInstantMessagePart + err.Message);
			}
		}
		/// <summary>
		/// Called when a sent message gets no reply in time. It fails the matching pending
		/// operation, and only authentication timeouts change the session status.
		/// </summary>
		private void dispatcher_onMessageTimeout(CPMessageDispatcher dispatcher, CheckPointMessage message)
		{
			if (disposed)
			{
				return;
			}
			try
			{
				if (Status == ConnectionManagerStatus.CONNECTING && authenticationTransactionUid.Equals(message.TransactionUid))
				{
					if (message.Type == CheckPointMessage.CheckPointMessageType.AuthenticateRequest)
					{
						if (status == ConnectionManagerStatus.CONNECTING)
						{
							setStatus(ConnectionManagerStatus.DOWN);
							Helper.Raise(onSessionOpenFailure, this, SessionFailReason.TIMEOUT_EXPIRED);
							Logger.WriteLogEntry(this, LogTexts.SessionOpenFailed + SessionFailReason.TIMEOUT_EXPIRED.ToString());
							if (sessionOpenCallback != null)
							{
								sessionOpenCallback(this, false, SessionFailReason.TIMEOUT_EXPIRED);
								sessionOpenCallback = null;
							}
							// If no checkpoint message is outstanding and MaintainSession is set,
							// the keep-alive timer restarts so the session can be tried again.
							if (lastCheckPoint == null && MaintainSession)
							{
								StartKeepAliveTimer();
							}
						}
					}
				}
				else
				{
					if (message.Type == CheckPointMessage.CheckPointMessageType.PeerConnectRequest)
					{
						var pending = (from itm in pendingConnections
								  where itm.TransactionUid.Equals(message.TransactionUid)
								  select itm).FirstOrDefault();
						if (pending != null)
						{
							pendingConnections.Remove(pending);
							Helper.Raise(onPeerConnectFailure, pending.Message.ConnectCheckPoint, pending.Message.Connect, pending.Message.TransactionUid, PeerConnectFailureReason.TIMEOUT_EXPIRED);
							if (pending.PeerConnectCallback != null)
							{
								pending.PeerConnectCallback(null, pending.Message.ConnectCheckPoint, pending.Message.Connect, pending.Message.TransactionUid, false, PeerConnectFailureReason.TIMEOUT_EXPIRED);
							}
							Logger.WriteLogEntry(this, LogTexts.PeerConnectRequest + pending.Message.TransactionUid.ToString() + LogTexts.TimedOut);
						}
					}
					else
					{
						if (message.Type == CheckPointMessage.CheckPointMessageType.QueryPeersRequest)
						{
							var request = (from itm in pendingRequests
									  where itm.TransactionUid.Equals(message.TransactionUid)
									  select itm).FirstOrDefault();
							if (request != null)
							{
								// A query that has already received some pages is not failed here,
								// and its own response timeout handles it instead.
								if (request.AvailableData.Count() == 0)
								{
									pendingRequests.Remove(request);
									Helper.Raise(onPeerQueryResponse, request.AvailableData, false, request.TransactionUid, request.PartDataCurrent, request.PartDataCount, 0);
									if (request.PeerQueryCompleted != null)
									{
										request.PeerQueryCompleted(request.AvailableData, false, request.TransactionUid, request.PartDataCurrent, request.PartDataCount, 0);
									}
									Logger.WriteLogEntry(this, LogTexts.PeerQueryRequestTimedOut);
								}
							}
						}
						else
						{
							// Timeouts of state-tracking registration, unregistration or broadcast
							// messages are all reported through the same failure handler with the
							// transaction UID.
							if (message.Type == CheckPointMessage.CheckPointMessageType.RegisterPeerStateTrack)
							{
								Logger.WriteLogEntry(this, LogTexts.RegisterStateTrackingFailed);
								onStateTractActionFailed(message.TransactionUid);
							}
							else
							{
								if (message.Type == CheckPointMessage.CheckPointMessageType.UnregisterPeerStateTrack)
								{
									Logger.WriteLogEntry(this, LogTexts.UnregisterStateTrackingFailed);
									onStateTractActionFailed(message.TransactionUid);
								}
								else
								{
									if (message.Type == CheckPointMessage.CheckPointMessageType.PeerStateChanged)
									{
										Logger.WriteLogEntry(this, LogTexts.StateChangeBroadcastFailed);
										onStateTractActionFailed(message.TransactionUid);
									}
								}
							}
						}
					}
				}
			}
			catch (Exception err)
			{
				Logger.WriteLogEntry(this, LogTexts.MessageTimeoutHandlingFailed + err.Message);
			}
		}
		/// <summary>
		/// Socket errors from the dispatcher go straight to the shared recovery routine.
		/// </summary>
		private void dispatcher_onSocketError(CPMessageDispatcher dispatcher)
		{
			recoverFromSocketError();
		}
		/// <summary>
		/// Stops and disposes the keep-alive timer, then clears lastCheckPoint, so later NotFound
		/// or other late replies no longer match it and cannot restart the session.
		/// </summary>
		private void StopKeepAliveTimer()
		{
			if (networkCheckTimer != null)
			{
				try
				{
					// The timer is stopped before it is disposed. If either step throws, the
					// reference is still cleared.
					networkCheckTimer.Change(-1, -1);
					networkCheckTimer.Dispose();
					networkCheckTimer = null;
				}
				catch
				{
					networkCheckTimer = null;
				}
			}
			lastCheckPoint = null; // Clear last message!
		}
		/// <summary>
		/// Throws on a disposed instance. When connected it closes the session, and in any other
		/// state it tears down directly.
		/// </summary>
		public void Close()
		{
			if (disposed)
			{
				throw SP2PEXCREG.exc(SP2PEXCREG.Code.CONNECTIONMANAGER_CAN_NOT_ACCESS_DISPOSED_OBJECT);
			}
			// Setting closing first keeps the close from triggering an automatic restart.
			closing = true; // Disable restart.
			if (Status == ConnectionManagerStatus.CONNECTED)
			{
				closeSession();
			}
			else
			{
				teardown();
			}
			Logger.WriteLogEntry(this, LogTexts.SessionClosed);
		}
	}
}
