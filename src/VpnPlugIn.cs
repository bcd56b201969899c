/*
 * Implements a Windows VPN plug-in that tunnels IP packets over one TCP stream socket, wrapping
 * each packet in an SNX frame whose header holds a big-endian payload length and a frame type
 * (data or control). The platform calls Connect first, which creates or reuses a CccSession kept
 * in channel.PlugInContext; Encapsulate, Decapsulate and GetKeepAlivePayload all read that same
 * session. Decapsulate reassembles frames across calls using the session's mPendingFrame,
 * mMissingLen, mReadingHeader and mPendingFrameType, and splits data frames larger than MTU into
 * IP fragments. Disconnect and doDisconnect stop the channel and clear the context, and the
 * background task routes platform events to one shared plug-in instance.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.Background;
using Windows.Networking.Vpn;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.Networking.Connectivity;
using Buffer = Windows.Storage.Streams.Buffer;

namespace MelriMex
{
    /// <summary>
    /// VPN plug-in called by the platform through IVpnPlugIn; it holds no instance state, so
    /// everything per connection lives in the CccSession on the channel.
    /// </summary>
    public sealed class VpnPlugIn : IVpnPlugIn
    {
        /// <summary>
        /// Inner MTU passed to channel.Start and also the largest IP packet Decapsulate hands up
        /// unfragmented; each fragment it builds is at most this size.
        /// </summary>
        internal const uint MTU				    = 1396;
        internal const uint MIN_IP_HDR_LEN      = 20;
        internal const uint MAX_IP_PACKET       = 65536;
        /// <summary>
        /// Largest size mPendingFrame may reach: one maximum IP packet plus its SNX header.
        /// </summary>
        internal const uint MAX_PENDING_FRAME   = MAX_IP_PACKET + CccSession.SNX_HEADER_LEN;
        /// <summary>
        /// Flag bits within the 16-bit flags and fragment-offset field at IP header bytes 6 and 7.
        /// </summary>
        internal const UInt16 IP_MF		        = 0x2000;
        internal const UInt16 IP_DF		        = 0x4000;
        /// <summary>
        /// HRESULTs compared in Connect's catch block to choose a localized error message.
        /// </summary>
        internal const int RESOLVE_ERROR        = unchecked((int)0x80072AF9);
        internal const int CONNECT_ERROR        = unchecked((int)0x8007274c);
        internal const int CONNECTION_REFUSED   = unchecked((int)0x8007274d);
        
		/// <summary>
		/// Reuses the session already on the channel or creates one from the first configured
		/// server name and the custom field. snxConnect then supplies the server address and the
		/// route and namespace assignments that channel.Start needs. The outer MTU allows for the
		/// SNX header added to each packet.
		/// </summary>
		public void Connect(VpnChannel channel)
		{
            Boolean reconnect = false;
			try
			{
				Log.dl (channel, "Entering Connect " + "(build " + 100 + ")");
				//
				// Gotta get everything from the context since this is a new session object
				//
				CccSession ccc = (CccSession)channel.PlugInContext;
                if (ccc == null)
                {
                    ccc = new CccSession(channel, channel.Configuration.ServerHostNameList.First().CanonicalName, channel.Configuration.CustomField);
                    channel.PlugInContext = ccc;
                }
                // Read before any step that can throw, so the catch block knows whether this was a
                // first connect or a reconnect.
                reconnect = ccc.isReconnect();

                StreamSocket socket = new StreamSocket ();
                // The socket is associated with the channel before snxConnect uses it and before
                // it is handed to Start.
                channel.AssociateTransport(socket, null);
                Windows.Networking.Vpn.VpnRouteAssignment routeScope;
                Windows.Networking.Vpn.VpnNamespaceAssignment nameScope;
                String serverIP = ccc.snxConnect(channel, socket, out routeScope, out nameScope);

                // resetState is the same call Decapsulate makes after each complete frame, so the
                // first bytes received are parsed from the same starting point.
                ccc.resetState();

				channel.Start(new List<Windows.Networking.HostName> { new Windows.Networking.HostName(serverIP) },
						null,
						null,
						routeScope,
						nameScope,
						MTU,
						MTU + CccSession.SNX_HEADER_LEN,
                        ccc.mOptimizeForLowCostNetwork,
						socket,
						null);

                // Taken under the session lock because doDisconnect reads and changes mState under
                // that lock.
                lock (ccc)
                {
                    ccc.mState = CccSession.ConnectionState.CONNECTED;
                }
			}
			catch (Exception x)
			{
                // Only the first inner exception is kept, so the HRESULT checks below see the
                // underlying error rather than the wrapper.
                if (x is AggregateException)
                {
                    x = x.InnerException;
                }

			    Log.el(channel, String.Format("Connect: {0}\nHRESULT {1:x} {2}",
					x.ToString(),
					x.HResult,
					x.GetType().FullName));
                String msg = x.Message;
                ConnectionProfile internetConnectionProfile = NetworkInformation.GetInternetConnectionProfile();
                NetworkConnectivityLevel connectivityLevel = internetConnectionProfile != null ? internetConnectionProfile.GetNetworkConnectivityLevel() : NetworkConnectivityLevel.None;
                // The constrained-connectivity test comes first, so it wins over any HRESULT match
                // and reports the hotspot message.
                if (connectivityLevel == NetworkConnectivityLevel.ConstrainedInternetAccess || x.HResult == CONNECTION_REFUSED)
                {
                    msg = CccSession.loader.GetString("HOTSPOT_ERROR");
                }
                else if (x.HResult == RESOLVE_ERROR)
                {
                    msg = CccSession.loader.GetString("RESOLVE_ERROR");
                }
                else if (x.HResult == CONNECT_ERROR)
                {
                    msg = CccSession.loader.GetString("SERVER_NOT_RESPONDING");
                }
                // A first connect, or the location-awareness message, tears the session down and
                // reports the error to the user; a failed reconnect is only logged. Both paths
                // rethrow.
                if (msg == CccSession.loader.GetString("LOCATION_AWARENESS_INSIDE") || !reconnect)
                {
                    doDisconnect(channel, true);
                    channel.SetErrorMessage(msg);
                }
                else
                {
                    Log.vl(channel, msg);
                }
                throw;
            }
            finally
	        {
                Log.dl(channel, "Leaving Connect");
            }
        }

		/// <summary>
		/// PlugInContext is cleared in finally even if doDisconnect throws, so the next Connect
		/// builds a new CccSession instead of reusing a half-closed one.
		/// </summary>
		public void Disconnect(VpnChannel channel)
		{
		    try
			{
				Log.dl(channel, "Entering Disconnect");
				doDisconnect(channel, true);
			}
		    catch (Exception x)
			{
				Log.el(channel, "Disconnect: " + x.ToString());
			}
		    finally
			{
			    // Mark the context as clean (we need to do this even if it fails)
			    channel.PlugInContext = null;
			    Log.dl(channel, "Leaving Disconnect");
			}
		}

		/// <summary>
		/// Each packet is taken from the front and appended back to the list, so once the loop
		/// finishes the list holds the same packets in the same order and Size stays fixed. Each
		/// packet gets a send buffer holding the header (payload length, then SNX_DATA) followed by
		/// the payload. For a 100-byte packet the length field is 100 and the buffer length is
		/// SNX_HEADER_LEN + 100. An exception is logged and ends the loop, so packets after it in
		/// this call get no output.
		/// </summary>
		public void Encapsulate(VpnChannel channel, VpnPacketBufferList packets, VpnPacketBufferList encapulatedPackets)
		{
			try
			{
                Log.vl(channel, "Entering Encapsulate with " + packets.Size + " packets");
			    for (int i = 0; i < (int)packets.Size; i++)
			    {
			        VpnPacketBuffer buffer = packets.RemoveAtBegin();
			        packets.Append(buffer);

			        if (Log.isV())
			        {
			            Log.l(channel, -1, "Encapsulate " + buffer.Buffer.Length);
			            if (Log.isT())
			            {
			            	Log.l(channel, -1, Log.dump(buffer.Buffer));
			            }
			        }
					
			        VpnPacketBuffer encapPacket;
			        channel.RequestVpnPacketBuffer(VpnDataPathType.Send, out encapPacket);

			        BinaryWriter writer = new BinaryWriter(encapPacket.Buffer.AsStream());
			        // BinaryWriter writes little-endian, so fixByteOrder's swap puts the fields on
			        // the wire in big-endian order; the length counts the payload only.
			        writer.Write(fixByteOrder(buffer.Buffer.Length));
			        writer.Write(fixByteOrder(CccSession.SNX_DATA));
			        writer.Write(buffer.Buffer.ToArray());
			        writer.Flush();
					
			        encapPacket.Buffer.Length = CccSession.SNX_HEADER_LEN + buffer.Buffer.Length;
			        encapulatedPackets.Append(encapPacket);
			    }
			}
		    catch (Exception x)
			{
				Log.el(channel, "Encapsulate: " + x.ToString());
            }
            finally
		    {
                Log.vl(channel, "Leaving Encapsulate");
            }
        }

		/// <summary>
		/// Incoming buffers are arbitrary slices of the TCP stream, so one call may hold part of a
		/// frame, one frame or several. State on the session carries a partial header or payload
		/// over to the next call. Control frames are parsed for commands, and data frames become
		/// one IP packet or several fragments. Any exception stops the channel through
		/// doDisconnect(false), since there is no caller to report to.
		/// </summary>
		public void Decapsulate(VpnChannel channel, VpnPacketBuffer encapBuffer, VpnPacketBufferList decapsulatedPackets, VpnPacketBufferList controlPacketsToSend)
		{
			try
			{
			    if (Log.isV())
			    {
			        Log.l(channel, -1, "Entering Decapsulate: len " + encapBuffer.Buffer.Length);
			        if (Log.isT())
			        {
			        	Log.l(channel, -1, Log.dump(encapBuffer.Buffer));
			        }
			    }
				
			    CccSession ccc = (CccSession)channel.PlugInContext;
                if (ccc == null)
                {
                    Log.vl(channel, "Decapsulate: channel is disconnected");
                    return;
                }

			    // When the session needs authentication again, the CGI connect is rerun and a
			    // hello control frame is queued on controlPacketsToSend before the received data
			    // is processed.
			    if (ccc.needAuth())
			    {
			        Log.vl(channel, "Encapsulate: session is about to expire");

			        // Restart the cgi

			        ccc.cccConnect(channel, true);

			        String hello = ccc.snxHello(null);

			        VpnPacketBuffer encapPacket;
			        channel.RequestVpnPacketBuffer(VpnDataPathType.Send, out encapPacket);

                    BinaryWriter writer = new BinaryWriter(encapPacket.Buffer.AsStream());
                    writer.Write(fixByteOrder((uint)hello.Length));
                    writer.Write(fixByteOrder(CccSession.SNX_CONTROL));
                    writer.Write(Encoding.UTF8.GetBytes(hello));
                    writer.Flush();
					
                    encapPacket.Buffer.Length = (uint)(CccSession.SNX_HEADER_LEN + hello.Length);
                    controlPacketsToSend.Append(encapPacket);
			    }

			    uint srcoff = 0;
                uint srcEnd = encapBuffer.Buffer.Length;

                //
                // Fast path: the buffer holds exactly one whole IP frame that fits the MTU
                //
                if (ccc.mReadingHeader && ccc.mPendingFrame.Length == 0 && srcEnd > CccSession.SNX_HEADER_LEN)
                {
                    uint dataLen = srcEnd - CccSession.SNX_HEADER_LEN;
                    // readUint reverses its array on little-endian hosts, so both header fields
                    // are read as big-endian; ToArray gives fresh arrays, so the reversal does not
                    // touch the buffer.
                    uint frameLen = readUint(encapBuffer.Buffer.ToArray(0, 4));
                    uint frameType = readUint(encapBuffer.Buffer.ToArray(4, 4));
                    // The shortcut is taken only when the buffer is exactly one data frame of at
                    // most MTU bytes, so no pending state or fragmenting is needed. For example,
                    // SNX_HEADER_LEN + 60 bytes with length 60 and type SNX_DATA becomes one
                    // 60-byte packet. Any other case falls through to the general loop, which
                    // starts again from offset 0.
                    if (frameLen <= VpnPlugIn.MTU && frameLen == dataLen && frameType == CccSession.SNX_DATA)
                    {
                        byte[] packetBytes = encapBuffer.Buffer.ToArray(CccSession.SNX_HEADER_LEN, (int)dataLen);
                        VpnPacketBuffer decapPacket;
                        channel.RequestVpnPacketBuffer(VpnDataPathType.Receive, out decapPacket);
                        packetBytes.CopyTo(decapPacket.Buffer);
                        decapPacket.Buffer.Length = dataLen;
                        decapsulatedPackets.Append(decapPacket);

                        if (Log.isT())
                        {
                            Log.l(channel, -1, Log.dump(decapPacket.Buffer));
                        }
                        return;
                    }
                }

                // mMissingLen is the number of bytes still needed to finish the current piece,
                // which is either the header or the payload, depending on mReadingHeader.
                while (srcoff < srcEnd)
				{
					// The buffer ends before the piece is complete: everything left is stored, the
					// shortfall is reduced, and the rest arrives in a later call.
					if (ccc.mMissingLen > srcEnd - srcoff)
				    {
				        Log.tl(channel, "Decapsulate: copying partial pending " + (ccc.mReadingHeader ? "header " : "data ") + (srcEnd - srcoff));
                        
                        bufferAppend(ccc.mPendingFrame, encapBuffer.Buffer, srcoff, srcEnd - srcoff);
				        ccc.mMissingLen -= (srcEnd - srcoff);
				        break;
				    }
				    else
				    {
				        // The current piece completes inside this buffer; only its missing bytes
				        // are taken, and anything after them is handled by the next loop pass.
				        Log.tl(channel, "Decapsulate: copying pending data " + (ccc.mReadingHeader ? "header " : "data ") + ccc.mMissingLen);
                        
                        bufferAppend(ccc.mPendingFrame, encapBuffer.Buffer, srcoff, ccc.mMissingLen);
				        srcoff += ccc.mMissingLen;

			            if (ccc.mReadingHeader)
			            {
			                //
			                // Pending buffer should hold an SNX header -- now read it to figure out
			                // what to do with it (if anything)
			                //

			                BinaryReader reader = new BinaryReader(ccc.mPendingFrame.AsStream());
			                // The header fields are read from the start of mPendingFrame, and the
			                // payload is then appended after them, so the payload later begins at
			                // offset SNX_HEADER_LEN.
			                ccc.mMissingLen = fixByteOrder(reader.ReadUInt32());
			                ccc.mPendingFrameType = fixByteOrder(reader.ReadUInt32());
			                // A zero length means a header-only frame, which carries nothing and
			                // is discarded.
			                if (ccc.mMissingLen > 0)
			                {
			                    // we do want more data
			                    ccc.mReadingHeader = false;
					            	
			                    // Checked before any payload is buffered. The exception reaches
			                    // the outer catch, which drops the connection, because the stream
			                    // cannot be resynchronised.
			                    if (ccc.mMissingLen > VpnPlugIn.MAX_IP_PACKET || ccc.mPendingFrame.Length + ccc.mMissingLen > VpnPlugIn.MAX_PENDING_FRAME)
			                    {
			                        throw new Exception ("Frame is too large " + ccc.mMissingLen);
			                    }
			                }
			                else
			                {
			                    // Just a header -- swallow it
			                    ccc.resetState();
			                }
			            }
			            else
			            {
			                // The payload is everything buffered after the SNX header.
			                uint payloadLen = ccc.mPendingFrame.Length - CccSession.SNX_HEADER_LEN;
			                switch (ccc.mPendingFrameType)
			                {
			                    case CccSession.SNX_CONTROL:
			                    {
									// XML frame
									
									byte [] frameBytes = new byte[payloadLen];
									ccc.mPendingFrame.CopyTo(CccSession.SNX_HEADER_LEN, frameBytes, 0, frameBytes.Length);
                                    String frame = Encoding.UTF8.GetString(frameBytes, 0, frameBytes.Length);
									Log.vl(channel, frame);
									//
									// Parse the frame and deal with certain commands
									//
                                    SetLite frameLite = SetLite.parse(frame);
                                    String op = frameLite.asString();
			                        if (op == "disconnect")
			                        {
			                            Log.dl (channel, "Decapsulate: got snx disconnect");
			                            
			                            doDisconnect (channel, true);
			                        }
			                        else if (op == "hello_again")
			                        {
			                            Log.dl(channel, "Decapsulate: reauthenticated successfully");
			                        }

			                        break;
			                    }

			                    case CccSession.SNX_DATA:
			                    {
			                        //
			                        // IP frame
			                        //
			                        // if the packet is too large, we need to fragment it at MTU boundaries.
			                        //
			                        //     IP header and SNX header go in each fragment.
			                        //

			                        uint iphlen = (uint)(ccc.mPendingFrame.GetByte(CccSession.SNX_HEADER_LEN) & 0xF) << 2;

			                        // 
			                        // keep track of how much data we've bundled into an outbound packet 
			                        // and where we are in the inbound packet
			                        //
			                        uint fragOffset = 0;
			                        uint lenRemaining = payloadLen;

                                    //
                                    // Make sure iphlen makes sense
                                    //
                                    if (lenRemaining < iphlen)
                                    {
                                        // A frame with an impossible header length is dropped
                                        // through break and resetState, but the connection is
                                        // kept.
                                        Log.el(channel, "Decapsulate: iphlen too big " + lenRemaining + " < " + iphlen);
                                        break;
                                    }
                                    
                                    if (iphlen < VpnPlugIn.MIN_IP_HDR_LEN)
                                    {
                                        Log.el(channel, "Decapsulate: iphlen too small " + iphlen);
                                        break;
                                    }

                                    //
                                    // Generate the fragment(s)
                                    //
                                    Boolean isLast = false;
                                    // Worked example with a 3000-byte packet and a 20-byte header:
                                    // the first two passes each take (1396 − 20) & ~7 = 1376 data
                                    // bytes, leaving lenRemaining at 248 after the second. The
                                    // third pass takes 248 − 20 = 228 bytes and is the last. The
                                    // offsets are 0, 1376 and 2752, and the data totals 2980.
                                    // Because lenRemaining still includes the header, each
                                    // fragment is header plus data and never exceeds MTU.
                                    do
			                        {
			                            //
			                            // Calculate the size of this fragment
			                            //
			                            uint fragLen;
			                            if (lenRemaining <= VpnPlugIn.MTU)
			                            {
			                                fragLen = lenRemaining - iphlen;
			                                isLast = true;
			                            }
			                            else
			                            {
			                                //
			                                // We need to fragment the packet.   The
			                                // fragment offset is in units of 8 bytes, so
                                            // the fragment has to be a multiple of 8.
                                            //
                                            fragLen = (VpnPlugIn.MTU - iphlen) & ~7u;
			                            }
                                        
			                            // The header inside mPendingFrame is rewritten in place
			                            // before it is copied, so each fragment carries its own
			                            // length, offset and checksum.
			                            fixIpHeader(ccc.mPendingFrame, CccSession.SNX_HEADER_LEN, iphlen, fragOffset, fragLen, isLast);

			                            VpnPacketBuffer decapPacket;
			                            channel.RequestVpnPacketBuffer(VpnDataPathType.Receive, out decapPacket);
			                            // Length is cleared so that bufferAppend writes from the
			                            // start of the new buffer.
			                            decapPacket.Buffer.Length = 0;
			                            Log.tl(channel, "fragLen: " + fragLen + " iphlen " + iphlen + " offset " + fragOffset + " len " + lenRemaining);

			                            //
			                            // Copy the IP header ...
			                            //
                                        Log.tl(channel, "Decapsulate: copying IP header " + iphlen);
                                        bufferAppend(decapPacket.Buffer, ccc.mPendingFrame, CccSession.SNX_HEADER_LEN, iphlen);
			                            
			                            //
			                            // Copy the IP fragment.
			                            //
                                        Log.tl(channel, "Decapsulate: copying IP fragment " + fragLen + " from offset " + fragOffset);
                                        // The data slice starts after the original IP header, at
                                        // this fragment's offset.
                                        bufferAppend(decapPacket.Buffer, ccc.mPendingFrame, CccSession.SNX_HEADER_LEN + iphlen + fragOffset, fragLen);
                                        
			                            if (Log.isT())
			                            {
			                            	Log.l(channel, -1, Log.dump(decapPacket.Buffer));
			                            }
			                            
			                            decapsulatedPackets.Append(decapPacket);

			                            lenRemaining -= fragLen;
			                            fragOffset += fragLen;
			                        } while (!isLast);
			                        break;
			                    }
			                    default:
			                        // Unknown frame types throw, and the outer catch drops the
			                        // connection.
			                        throw new Exception("Bad snx frame type " + ccc.mPendingFrameType);
			                }
			                // Runs after every complete payload, handled or dropped, so that the
			                // next bytes are read as a new header.
			                ccc.resetState();
			            }
			        }
			    }
			}
		    catch (Exception x)
			{
				Log.el(channel, "Decapsulate: " + x.ToString());
                
                // drop the connection bit - nowhere to send the error!
                try
                {
                    // Stops the channel but keeps the session (doDelete is false); a failure here
                    // is only logged, so Decapsulate itself never throws.
                    doDisconnect (channel, false);
                }
                catch (Exception x0)
                {
				    Log.el(channel, "Decapsulate: " + x0.ToString());
                }
            }
            finally
		    {
                Log.vl(channel, "Leaving Decapsulate");
            }
        }

		/// <summary>
		/// keepAlivePacket stays null when there is no session or building the frame fails.
		/// Otherwise it is a control frame holding the session's keep-alive text, encoded as UTF-8.
		/// </summary>
		public void GetKeepAlivePayload (VpnChannel channel, out VpnPacketBuffer keepAlivePacket)
		{
            keepAlivePacket = null;
		    try
			{
				Log.vl (channel, "Entering GetKeepAlivePayload");
				CccSession ccc = (CccSession)channel.PlugInContext;
                if (ccc == null)
                {
                    Log.vl(channel, "GetKeepAlivePayload: channel is disconnected");
                    return;
                }

                String keepAlive = ccc.snxKeepAlive();
				Log.vl(channel, keepAlive);
				
				channel.RequestVpnPacketBuffer(VpnDataPathType.Send, out keepAlivePacket);
				
				BinaryWriter writer = new BinaryWriter(keepAlivePacket.Buffer.AsStream());
				writer.Write(fixByteOrder((uint)keepAlive.Length));
				writer.Write(fixByteOrder(CccSession.SNX_CONTROL));
                byte[] bytes = Encoding.UTF8.GetBytes(keepAlive);
				writer.Write(bytes);
                writer.Flush();
								
				keepAlivePacket.Buffer.Length = (uint)(CccSession.SNX_HEADER_LEN + bytes.Length);
			}
		    catch (Exception x)
			{
				Log.el(channel, "GetKeepAlivePayload: " + x.ToString());
            }
            finally
		    {
                Log.vl(channel, "Leaving GetKeepAlivePayload");
            }
        }

	    /// <summary>
	    /// The check of mState and the change to it happen under the lock, so only the caller that
	    /// moves the session from CONNECTED to DISCONNECTED calls channel.Stop. Stop is called
	    /// outside the lock. The session is deleted only when doDelete is true.
	    /// </summary>
	    private void doDisconnect(VpnChannel channel, Boolean doDelete)
		{
			Log.dl(channel, "doDisconnect(" + doDelete + ") called");
			CccSession ccc = (CccSession)channel.PlugInContext;
            if (ccc == null)
            {
                Log.dl(channel, "doDisconnect: channel is already disconnected");
				return;
			}

		    Boolean doStop = false;
		    lock (ccc)
			{
				if (ccc.mState == CccSession.ConnectionState.CONNECTED)
				{
					ccc.mState = CccSession.ConnectionState.DISCONNECTED;
					doStop = true;
				}
			}

			if (doStop)
			{
				channel.Stop ();
			}
		    if (doDelete)
		    {
		        lock (ccc)
		        {
		            ccc.deleteSession();
		        }
		    }
		}
		

		/// <summary>
		/// Rewrites the IP header for one fragment. The header is copied out to an array, the total
		/// length, flags and offset, and checksum are changed, and the array is copied back. A
		/// packet that is both first and last is left untouched.
		/// </summary>
		private void fixIpHeader(Buffer buffer, uint ipstart, uint iphlen, uint offset, uint len, bool isLast)
		{
		    if (offset == 0 && isLast)
            {
                return;     // no need to fiddle with non fragments
            }
			byte [] bytes = new byte[iphlen];
			buffer.CopyTo (ipstart, bytes, 0, (int)iphlen);
			
			// we have to copy the header first since it's not in a modifiable buffer!
			// fix the length
			
			UInt32 newLen = len + iphlen;
			// Total length is header plus fragment data, written big-endian; 1396 (0x0574) becomes
			// 0x05 and 0x74.
			bytes[2] = (byte)((newLen & 0xFF00) >> 8);
			bytes[3] = (byte)(newLen & 0xFF);
			
			//
			// Fix the fragment bits
			//
			// only the first fragment is able to carry the next-protocol value (e.g. TCP),
			// so subsequent fragments have to have all 0's in the upper layer header.
			//
			UInt16 frag = (UInt16)(offset >> 3);		// convert bytes to 8-byte units
			// The offset is stored in 8-byte units, so 1376 becomes 172; with MF set on a non-last
			// fragment the field is 0x20AC. Only the original DF bit is carried over.
			if (!isLast)
			{
				frag |= VpnPlugIn.IP_MF;
			}
			if ((bytes[6] << 8 & VpnPlugIn.IP_DF) != 0)
			{
				frag |= VpnPlugIn.IP_DF;
			}
			bytes[6] = (byte)((frag & 0xFF00) >> 8);
			bytes[7] = (byte)(frag & 0xFF);
			
			//
			// Fix the IP header checksum
			//
			// check is done in the network
			//
			bytes[10] = 0;
			bytes[11] = 0;
			UInt32 sum = 0;
			// The checksum field is zeroed first, then the header's 16-bit words are summed with
			// end-around carry; iphlen is a multiple of 4, so bytes[i + 1] is always in range.
			for (int i = 0; i < iphlen; i += 2)
			{
				sum += (UInt16)(((uint) bytes[i] << 8) + bytes[i + 1]);
				if (sum > 0xFFFF)
				{
					sum = (sum & 0xFFFF) + 1;   // end around carry
				}
			}
			sum = ~sum & 0xFFFF;				// complement
			bytes[10] = (byte)((sum >> 8) & 0xFF);
			bytes[11] = (byte)(sum & 0xFF);
			
			// now copy it back in.
			bytes.CopyTo (0, buffer, ipstart, (int)iphlen);			

		}
		
	    /// <summary>
	    /// Reads four big-endian bytes; the array passed in is reversed in place on little-endian
	    /// hosts.
	    /// </summary>
	    private uint readUint(byte[] bytes)
		{
			if (BitConverter.IsLittleEndian)
			{
				Array.Reverse(bytes);
			}

			return BitConverter.ToUInt32(bytes, 0);
		}

		/// <summary>
		/// Swaps byte order on little-endian hosts and does nothing otherwise. Swapping twice
		/// restores the value, so the same method serves for both writing and reading.
		/// </summary>
		private uint fixByteOrder(uint value)
		{
			if (!BitConverter.IsLittleEndian)
			{
				return value;
			}
			byte[] bytes = BitConverter.GetBytes(value);
			Array.Reverse(bytes);
			return BitConverter.ToUInt32(bytes, 0);
		}
		
        /// <summary>
        /// Copies count bytes from source at sourceOffset onto the end of destination and grows
        /// destination.Length. A zero count is a no-op. The bounds test is done in 64 bits so that
        /// a large offset plus count cannot wrap around and pass.
        /// </summary>
        private void bufferAppend(Buffer destination, Buffer source, uint sourceOffset, uint count)
        {
            if (count == 0)
            {
                return;
            }
			
			// validate the arguments
			
            if ((UInt64)sourceOffset + count > source.Length || (UInt64)destination.Length + count > destination.Capacity)
            {
                throw new Exception ("bufferAppend: bad parameters " +
                    sourceOffset + " + " + count + " > " + source.Length + " || " +
                    destination.Length + " + " + count + " > " + destination.Capacity);
            }
            source.CopyTo(sourceOffset, destination, destination.Length, count);
            destination.Length += count;
        }
    }

    /// <summary>
    /// Keeps a single VpnPlugIn in CoreApplication.Properties under pluginId, so every trigger in
    /// the process passes platform events to the same instance.
    /// </summary>
    public sealed class VpnBackgroundTask : IBackgroundTask
    {
        private const string pluginId = "WeldeVelVpnPlugin";

        public void Run (IBackgroundTaskInstance taskInstance)
        {
            BackgroundTaskDeferral deferral = taskInstance.GetDeferral();
					
            VpnPlugIn plugIn;
            if (Windows.ApplicationModel.Core.CoreApplication.Properties.ContainsKey(pluginId))
            {
                plugIn = Windows.ApplicationModel.Core.CoreApplication.Properties[pluginId] as VpnPlugIn;
            }
            else
            {
                plugIn = new VpnPlugIn();
                Windows.ApplicationModel.Core.CoreApplication.Properties.Add(pluginId, plugIn);
            }
            VpnChannel.ProcessEventAsync(plugIn, taskInstance.TriggerDetails);
			
            deferral.Complete();
        }
    }
	
    /// <summary>
    /// Background task whose Run does nothing and returns at once.
    /// </summary>
    public sealed class NoOpBackgroundTask : IBackgroundTask
    {
        public void Run (IBackgroundTaskInstance taskInstance)
        {
        }
    }
}
