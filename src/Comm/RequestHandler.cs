/*
 * Serves one accepted TCP client on its own background thread, which starts as soon as the handler
 * is built. Each request is a 7-byte header, with the command byte first and five ASCII length
 * digits last, followed by that many payload bytes. The command byte picks a handler, and the
 * handlers forward lighting updates, COM-port control and physical-control switches to the shared
 * IOutputs. Each request gets back a 7-byte header carrying ack or error and a zero length. The
 * loop ends on cancellation, a detected disconnect or any exception, and then closes the socket.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ZenriVel.DotNetShared;

namespace ZenriVel.PlayerLib.Comm
{
	
	// This class handles a new incoming connection on the input socket(s)
	// It loops forever, reading a request, dealing with it, and sending ACK reply, until
	// it determines that the Socket is closed, or an error has occurred.
	// If a request can't be processed, the reply will be ReplyError; if an exception occurs, the socket will be closed.
	[Obfuscation(Feature = "preset(maximum)", Exclude = false)]
	internal class RequestHandler
	{
		#region Constants
		private const string LogSource = "ReqHandler";
		private const int MessageHeaderDigitCount = 5;
		/// <summary>
		/// Reply code written into byte 0 when a request cannot be handled; it is the ASCII
		/// character '0'.
		/// </summary>
		private const char ReplyError = (char)0x30;
		/// <summary>
		/// Reply code for a handled request; it is the ASCII character '1'.
		/// </summary>
		private const char ReplyAck = (char)0x31;
		/// <summary>
		/// While the connection is idle, a disconnect check runs at most once per this many
		/// milliseconds.
		/// </summary>
		private const int POLL_TIME_MS = 1000;
		/// <summary>
		/// Universe and slot bounds that DMX subcommands must satisfy; values outside them are
		/// dropped without failing the request.
		/// </summary>
		private const int MIN_UNIV_NUM = 1;
		private const int MAX_UNIV_NUM = 999;
		private const int MIN_UNIV_INDEX = 1;
		private const int MAX_UNIV_INDEX = 512;
		#endregion
        #region private data
        private readonly ILogger logger;
		private readonly string portString;
		private readonly IOutputs outputs;
		private readonly CancellationToken token;
        private readonly Socket client;

        /// <summary>
        /// Set only by StartThread, which uses it to avoid starting a second thread.
        /// </summary>
        private Thread rxThread;
        #endregion
        #region public data
        /// <summary>
        /// Set by the identification request; an empty value means the client has not identified
        /// itself.
        /// </summary>
        public string RemoteName { get; private set; } = string.Empty;

        /// <summary>
        /// ListenerLoop runs while this is true; clearing it ends the loop at its next pass, after
        /// which the socket is closed.
        /// </summary>
        internal bool Active { get; set; } = true;
        #endregion

        #region Construction
        /// <summary>
        /// Fields are assigned before StartThread so that the listener thread sees them. The
        /// handler is already serving requests when the constructor returns.
        /// </summary>
        public RequestHandler(Socket client, IOutputs outputs, CancellationToken token)
		{
			this.client = client ?? throw new ArgumentNullException(nameof(client));
			this.logger = Global.LogFactory.CreateLogger<RequestHandler>();
			this.outputs = outputs;
			this.token = token;
			
			// Turns off Nagle batching so that the small 7-byte replies go out immediately.
			client.NoDelay = true;
			// Captured once, because ClientId and the port-control message are still needed after
			// the socket closes; it is empty when there is no remote endpoint.
			portString = client.RemoteEndPoint?.ToString() ?? string.Empty;

            logger.LogInformation("Connection accepted ({id})", ClientId);

			StartThread();
        }
		#endregion

		#region Public Properties
		/// <summary>
		/// Gives "endpoint (name)" once the client has identified itself, otherwise only the
		/// endpoint.
		/// </summary>
		public string ClientId
		{
			get
			{
				if (!string.IsNullOrEmpty(RemoteName))
					return portString + " (" + RemoteName + ")";
				return portString;
			}
		} // end ClientId property

		/// <summary>
		/// Turned on by the all-off-on-disconnect command and never turned off in this class.
		/// </summary>
		public bool LightsOffOnDisconnect { get; private set; } = false;

		#endregion Public Properties

		#region private methods

		private void StartThread()
        {
            if (rxThread != null)
                return;

			rxThread = new Thread(ListenerLoop)
			{
				IsBackground = true
			};
			rxThread.Start();
		}

		/// <summary>
		/// One 7-byte header buffer is reused for each incoming header and outgoing reply. The
		/// 100000-byte payload buffer always fits, because the largest five-digit length is 99999.
		/// </summary>
		private void ListenerLoop(object state)
		{
            byte[] response = new byte[7];
            byte[] request = new byte[100000];
            DateTime lastSocketPoll = DateTime.Now;

            while (Active)
			{
				// Computed before the branches so the idle check uses the time measured at the top
				// of this pass.
				TimeSpan timeSincePoll = DateTime.Now - lastSocketPoll;
				try
				{
					if (token.IsCancellationRequested)
					{
						Active = false;
					}
					else if (client.Available > 0)
					{
						// Blocks until the header and the full payload have arrived; afterwards
						// response[0] still holds the command byte.
						int requestedSize = ReadRequest(response, request);

						char answer = ReplyAck;

						if (!HandleRequest(response[0], request, requestedSize))
						{
							answer = ReplyError;
							logger.LogWarning("{id} Unable to process message", ClientId);
						}

						// Only byte 0 is replaced; byte 1 goes back to the client as it was
						// received.
						response[0] = (byte)answer;
						WriteReply(response);
						// Any traffic postpones the next disconnect check.
						lastSocketPoll = DateTime.Now;
					}
					else if (timeSincePoll.TotalMilliseconds > POLL_TIME_MS)
					{
						// Available was zero just before this call, so a readable result is taken
						// to mean that the peer has closed the connection.
						bool remoteDisconnected = client.Poll(0, SelectMode.SelectRead);
						lastSocketPoll = DateTime.Now;

						if (remoteDisconnected)
						{
							Active = false;
						}
					}
					else
					{
						// Short sleep so an idle connection does not spin the CPU.
						Thread.Sleep(10);
					}
				}
				catch (Exception ex)
				{
					// This also catches the SocketException and InvalidDataException that
					// ReadRequest throws, so a broken or malformed request ends the connection
					// without sending a reply.
					logger.LogError(ex, "RequestHandler.ListenerLoop");
					Active = false;
				}
			}

			// Reached on every exit path: cancellation, disconnect, Active cleared from outside,
			// or an exception.
			client.Close();
			logger.LogInformation("RequestHandler thread ended");
		}

		/// <summary>
		/// Fills the header exactly, looping because Receive can return fewer bytes than asked for.
		/// It parses the length and then reads exactly that many payload bytes. A zero-byte receive
		/// means the peer has closed, which is logged and raised as a SocketException.
		/// </summary>
		private int ReadRequest(byte[] messageHeader, byte[] buffer)
		{
			int startIndex = 0;
			int bytesRemaining = messageHeader.Length;

			while (bytesRemaining > 0)
			{
				int recvSize = client.Receive(messageHeader, startIndex, bytesRemaining, SocketFlags.None);
				if (recvSize == 0)
				{
					var message = "Socket " + ClientId + ", connection closed while reading msg header";
					this.outputs.CommLog.Add(LogSource, message, LogLevel.Information);
					throw new SocketException();
				}

				startIndex += recvSize;
				bytesRemaining -= recvSize;
			}

			// the message header begins with the command byte and ends with a 5-character ASCII message length
			// convert the 5-character ASCII message length into an int
			int messageLength = 0;
			// Only the last five header bytes are parsed, so byte 1 is never read. For example,
			// the digits "00123" give 0, 0, 1, 12 and then 123.
			for (int msgLengthOffset = messageHeader.Length - MessageHeaderDigitCount; msgLengthOffset < messageHeader.Length; msgLengthOffset++)
			{
				byte digitByte = messageHeader[msgLengthOffset];
				if (digitByte >= '0' && digitByte <= '9')
				{
					messageLength = (messageLength * 10) + (digitByte - (byte)'0');
				}
				else
				{
					throw new InvalidDataException("Bad message length");
				}
			}

			// Since the new request may be smaller than the current message buffer, and may contain
			// parts of a prior message, zero out buffer bytes up to the message size
			Array.Clear(buffer, 0, messageLength);

			// A length of zero skips the payload loop and returns 0.
			startIndex = 0;
			bytesRemaining = messageLength;

			while (bytesRemaining > 0)
			{
				int recvSize = client.Receive(buffer, startIndex, bytesRemaining, SocketFlags.None);
				if (recvSize == 0)
				{
					var message = "Socket " + ClientId + ", connection closed while reading message";
					this.outputs.CommLog.Add(LogSource, message, LogLevel.Error);
					throw new SocketException();
				}

				startIndex += recvSize;
				bytesRemaining -= recvSize;
			}

			return messageLength;
		}

		/// <summary>
		/// Writes '0' into header bytes 2 to 6, so every reply carries a zero length and no
		/// payload, and then sends all 7 bytes.
		/// </summary>
		private void WriteReply(byte[] messageHeader)
		{
			const int BytesToSend = 7;
			string messageLength = "00000";

			messageHeader[BytesToSend - MessageHeaderDigitCount] = (byte)messageLength[0];
			messageHeader[BytesToSend - MessageHeaderDigitCount + 1] = (byte)messageLength[1];
			messageHeader[BytesToSend - MessageHeaderDigitCount + 2] = (byte)messageLength[2];
			messageHeader[BytesToSend - MessageHeaderDigitCount + 3] = (byte)messageLength[3];
			messageHeader[BytesToSend - MessageHeaderDigitCount + 4] = (byte)messageLength[4];

			client.Send(messageHeader, 0, messageHeader.Length, SocketFlags.None);
		}

		/// <summary>
		/// Any command byte not listed returns false, which makes the caller reply with ReplyError.
		/// </summary>
		private bool HandleRequest(byte messageType, byte[] requestBuffer, int requestSize)
		{
            bool result = false;

            switch (messageType)  
			{
				case (byte)RALLEREXMessageTypes.AllOffOnDisconnectCommand:
					logger.LogDebug("{client} AllOffOnDisconnectCommand", ClientId);
					result = HandleAllOffOnDisconnectRequest();
					break;

				case (byte)RALLEREXMessageTypes.IdentificationCommand:
					logger.LogDebug("{client} IdentificationCommand", ClientId);
					result = HandleClientIdentificationRequest(requestBuffer, requestSize);
					break;

				case (byte)RALLEREXMessageTypes.LightingCommand:
					result = HandleLightingCommandRequest(requestBuffer, requestSize);
					break;

				case (byte)RALLEREXMessageTypes.PhysicalLightsControlCommand:
					logger.LogDebug("{client} PhysicalLightsControlCommand", ClientId);
					result = HandlePhysicalLightsControlRequest(requestBuffer, requestSize);
					break;

                case (byte)RALLEREXMessageTypes.PortControlCommand:
                    logger.LogDebug("{client} PortControlCommand", ClientId);
                    result = HandleCommPortControlRequest(requestBuffer, requestSize);
					break;
            }

			return result;
		}

		/// <summary>
		/// Decodes the whole payload as ASCII to get the new name; an empty or whitespace-only
		/// payload clears the name. It returns false only if something throws.
		/// </summary>
		private bool HandleClientIdentificationRequest(byte[] requestBuffer, int requestSize)
		{
			bool result = false;

			try
			{
				string newRemoteName = Encoding.ASCII.GetString(requestBuffer, 0, requestSize);

				// Built before RemoteName changes, so the log line starts with the old identity,
				// e.g. "Client host:port (Old) identified as New (previously identified as Old)".
				string logText = "Client " + ClientId;

				if (string.IsNullOrWhiteSpace(newRemoteName))
				{
					newRemoteName = string.Empty;

					logText += " identification cleared";
				}
				else
				{
					logText += " identified as " + newRemoteName;
				}

				if (!string.IsNullOrEmpty(RemoteName))
				{
					logText += " (previously identified as " + RemoteName + ")";
				}
				
				outputs.CommLog.Add(LogSource, logText, LogLevel.Information);
				RemoteName = newRemoteName;

				result = true;
			}
			catch (Exception ex)
			{
				logger.LogWarning("HandleClientIdentificationRequest ERROR\n" + ex);
			}

			return result;
		}

		private bool HandleAllOffOnDisconnectRequest()
		{
			LightsOffOnDisconnect = true;
			return true;
		}

		/// <summary>
		/// The payload is a run of subcommands, each a header holding a ushort number and a ushort
		/// data length (read in machine byte order) followed by the data. An empty payload returns
		/// true and does nothing. Subcommands applied before a failure stay applied. A subcommand
		/// that is recognised but malformed or out of range is skipped, and the request still
		/// succeeds.
		/// </summary>
		private bool HandleLightingCommandRequest(byte[] requestBuffer, int requestSize)
		{
            int currentOffset = 0;

            while (currentOffset < requestSize)
            {
                int bytesRemaining = (requestSize - currentOffset);

				if (bytesRemaining < LightingSubCommand.HeaderLength)
					return false; // invalid length

                ushort subCommandNumber = BitConverter.ToUInt16(requestBuffer, currentOffset);
                int subCommandBufferLength = BitConverter.ToUInt16(requestBuffer, currentOffset + 2);
                currentOffset += LightingSubCommand.HeaderLength;
				bytesRemaining -= LightingSubCommand.HeaderLength;

				int dataOffset = currentOffset;
                currentOffset += subCommandBufferLength;

                // pad to ULONG so that subsequent subcommands will all begin on ULONG boundaries
                int moduloRes = currentOffset % sizeof(uint);
				// Moves the next subcommand to a 4-byte boundary; for example, if the data ends at
				// offset 18, then 18 % 4 = 2, two bytes are added, and the next subcommand starts
				// at 20.
				int padding = (moduloRes == 0) ? 0 : sizeof(uint) - moduloRes;
                currentOffset += padding;
				// The padding counts toward this check, so the payload must be padded after the
				// last subcommand as well.
				if (currentOffset > requestSize)
				{
                    return false; // invalid length
                }

                switch (subCommandNumber)
                {
                    case (ushort)LightingSubCommandTypes.AllOff:

                        logger.LogDebug("Lighting Subcmd: All Off");
                        this.outputs.LightsOff();
                        break;

                    case (ushort)LightingSubCommandTypes.IndividualDMXChannelUpdate:

						// Data layout: universe at 0–1, slot at 2–3, effect at 4, p1 at 5, p2 at
						// 6, p3 as a uint at 8–11; byte 7 is not read.
						if (subCommandBufferLength >= LightingSubCommand.LightingDmxChannelInfo.HeaderLength)
						{
							// Parse the data inline rather than using ParseSubCommands, to avoid allocating
							// a new LightingDMXChannelInfo object per command.

							ushort cmdInfoUniverse = BitConverter.ToUInt16(requestBuffer, dataOffset);
							ushort cmdInfoIndex = BitConverter.ToUInt16(requestBuffer, dataOffset + 2);
							ChannelEffectEnum cmdInfoAction = (ChannelEffectEnum)requestBuffer[dataOffset + 4];
							byte cmdInfoP1 = requestBuffer[dataOffset + 5];
							byte cmdInfoP2 = requestBuffer[dataOffset + 6];
							uint cmdInfoP3 = BitConverter.ToUInt32(requestBuffer, dataOffset + 8);

							if (cmdInfoUniverse >= MIN_UNIV_NUM && cmdInfoUniverse <= MAX_UNIV_NUM &&
								cmdInfoIndex >= MIN_UNIV_INDEX && cmdInfoIndex <= MAX_UNIV_INDEX)
							{
								this.outputs.OutputDMX?.UpdateAddress(cmdInfoUniverse, cmdInfoIndex, cmdInfoAction, cmdInfoP1, cmdInfoP2, cmdInfoP3);
							}
						}

						break;

                    case (ushort)LightingSubCommandTypes.DMXUniverseUpdate:

                        // Data is a 6-byte prefix (universe, start slot, count), each a ushort,
                        // followed by count level bytes.
                        if (subCommandBufferLength >= 6)
                        {
                            int cmdUniverse = BitConverter.ToUInt16(requestBuffer, dataOffset);
                            int startingIndex = BitConverter.ToUInt16(requestBuffer, dataOffset + 2);
                            int cmdSize = BitConverter.ToUInt16(requestBuffer, dataOffset + 4);

							// The levels must fit in the data and end no later than slot 512; for
							// example, start 500 with count 13 ends at 512 and is accepted, while
							// count 14 would end at 513 and is dropped.
							if (cmdUniverse >= MIN_UNIV_NUM && cmdUniverse <= MAX_UNIV_NUM &&
								startingIndex >= MIN_UNIV_INDEX && startingIndex <= MAX_UNIV_INDEX &&
								cmdSize <= subCommandBufferLength - 6 &&
								startingIndex + cmdSize - 1 <= MAX_UNIV_INDEX)
							{
								this.outputs.OutputDMX?.UpdateUniverse(cmdUniverse, requestBuffer, dataOffset + 6, startingIndex, cmdSize);
							}
                        }

                        break;

                    case (ushort)LightingSubCommandTypes.IndividualChannelUpdate:

                        // Fixed 12-byte layout: network, unit, channel as a ushort, effect, p1,
                        // p2, then p3 as a uint at offset 8; byte 7 is not read.
                        if (subCommandBufferLength >= 12)
                        {
                            byte cmdNetwork = requestBuffer[dataOffset];
                            byte cmdUnit = requestBuffer[dataOffset + 1];
                            int cmdChannel = BitConverter.ToUInt16(requestBuffer, dataOffset + 2);
                            ChannelEffectEnum cmdEffect = (ChannelEffectEnum)requestBuffer[dataOffset + 4];
                            byte cmdP1 = requestBuffer[dataOffset + 5];
                            byte cmdP2 = requestBuffer[dataOffset + 6];
                            uint cmdP3 = BitConverter.ToUInt32(requestBuffer, dataOffset + 8);

                            // Networks marked as enhanced go to the ELOR output, and all others go
                            // to the RALLEREX output.
                            if (NetworkPreferences.Instance.IsEnhanced(cmdNetwork))
                            {
                                this.outputs.OutputELOR?.UpdateAddress(cmdNetwork, cmdUnit, cmdChannel, cmdEffect, cmdP1, cmdP2,
                                    cmdP3);
                            }
                            else
                            {
                                this.outputs.OutputRALLEREX?.UpdateAddress(cmdNetwork, cmdUnit, cmdChannel, cmdEffect, cmdP1, cmdP2,
                                    cmdP3);
                            }
                        }

                        break;

                    case (ushort)LightingSubCommandTypes.MultipleChannelUpdate:

                        // Data is network, unit, start channel (ushort) and byte count (ushort),
                        // followed by that many intensity bytes, which must fit within the data
                        // length.
                        if (subCommandBufferLength >= 6)
                        {
                            byte network = requestBuffer[dataOffset];
                            byte unit = requestBuffer[dataOffset + 1];
                            int startChannel = BitConverter.ToUInt16(requestBuffer, dataOffset + 2);
                            int numBytes = BitConverter.ToUInt16(requestBuffer, dataOffset + 4);
                            if (numBytes <= subCommandBufferLength - 6)
                            {
                                // Only the enhanced output receives multi-channel updates; no
                                // update reaches OutputRALLEREX for this subcommand.
                                this.outputs.OutputELOR?.UpdateIntensities(network, unit, requestBuffer, dataOffset + 6, startChannel,
                                    numBytes);
                            }
                        }

                        break;

                    // An unknown subcommand number fails the whole request, because its data
                    // length cannot be trusted to reach the next subcommand.
                    default:
                        return false;
                }		
            }
			return true;
        }

		/// <summary>
		/// The payload must be exactly 2 bytes: a COM port number, then a flag where non-zero means
		/// release. The same request goes to both the RALLEREX and ELOR outputs.
		/// </summary>
		private bool HandleCommPortControlRequest(byte[] requestBuffer, int requestSize)
        {
            if (requestSize != 2) //[1 byte Port Number, 1-byte Release]
                return false; // invalid req length

            byte commPortToControl = requestBuffer[0];
            bool releaseControl = (requestBuffer[1] != 0);

			string logText = "Client " + ClientId + " " + (releaseControl ? "relinquishes" : "requests") +
				" control of COM" + commPortToControl;
            // Null when releasing; when requesting, it names the client by its identified name, or
            // by its endpoint if it has none.
            var msg = releaseControl ? null : ("In use by " + (string.IsNullOrEmpty(RemoteName) ? portString : RemoteName));
			outputs.CommLog.Add(LogSource, logText, LogLevel.Information);

			this.outputs.OutputRALLEREX?.HandleCommPortControl(commPortToControl, releaseControl, msg);
			this.outputs.OutputELOR?.HandleCommPortControl(commPortToControl, releaseControl, msg);


            return true;
        }

		// Implementation Details:
		//    Expects a byte of value 0x00 (FALSE) or non-zero (TRUE)
		private bool HandlePhysicalLightsControlRequest(byte[] requestBuffer, int requestSize)
		{
			//request should be a single byte
			if (requestSize != 1) 
				return false; //invalid length

			// Any non-zero byte enables physical control, and zero disables it.
			bool enableControl = (requestBuffer[0] != 0);

			this.outputs.HandlePhysicalLightsControl(enableControl);

			return true;
		}
		#endregion
}
}
