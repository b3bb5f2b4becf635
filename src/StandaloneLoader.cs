/*
 * Turns the sequence held by the playback writer into offline output: a DMX file of fixed-interval
 * frames, a RALLEREX command stream with delay bytes, and a pair of enhanced intensity files. The
 * DMX and enhanced exports feed each (send time, command) pair the writer yields into pixel-state
 * objects, then sample or packetize that state as a playback clock advances. The RALLEREX export
 * batches commands in a protocol builder and writes a block whenever a send time passes its time
 * fence. Both command-stream exports stretch their timeline when the bytes written would take
 * longer than the throttle speed allows, and each export call reads the settings afresh.
 */
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Director;
using ZenriVel.DotNetShared.PlaybackFile;
using ZenriVel.PlayerLib.Comm;
using ZenriVel.Sequence;

namespace ZenriVel.PlayerLib
{
    public class StandaloneLoader(PlaybackWriter playbackWriter)
    {
        private const int CENTISECONDS_TO_ADVANCE_FILE = 1;
        private const int CENTISECONDS_TO_ADVANCE_UNIT = 10;
        private const int CENTISECONDS_TO_FLUSH_BUFFER = 2;
        private const int MINIMUM_THROTTLE_CS = 1;

        /// <summary>
        /// Written once for every 254 units by which a block's delay exceeds 254, so the remaining
        /// delay fits in one record byte.
        /// </summary>
        private static readonly byte[] ByteDelay254 = [254, 17, 143];

        private readonly PlaybackWriter playbackWriter = playbackWriter;

        public bool ThrottleEnabled { get; init; } = true;
        public int ThrottleBufferFlushCSec { get; init; } = CENTISECONDS_TO_FLUSH_BUFFER;
        public int ThrottleMinThresholdCSec { get; init; } = MINIMUM_THROTTLE_CS;
        public double ThrottleNetworkEfficiency { get; init; } = 1.0;
        /// <summary>
        /// Treated as bits per second: divided by 1000 and scaled by ThrottleNetworkEfficiency, it
        /// gives the bits per millisecond used to time blocks, so 57600 at efficiency 1.0 gives
        /// 57.6.
        /// </summary>
        public int ThrottleToSpeed { get; set; } = 57600;
        public uint EnhancedForceMilliseconds { get; init; } = 1000;

        /// <summary>
        /// Selects the one-centisecond advance step and makes ExportAsRALLEREX end its stream with
        /// the cue filler bytes.
        /// </summary>
        public bool ForDirector { get; init; }

        /// <summary>
        /// Both command-stream exports multiply this by 10 to get their minimum step in
        /// milliseconds: 1 × 10 = 10 ms with ForDirector, otherwise 10 × 10 = 100 ms.
        /// </summary>
        private int CentisecondsToAdvance => ForDirector ? CENTISECONDS_TO_ADVANCE_FILE : CENTISECONDS_TO_ADVANCE_UNIT;

        /// <summary>
        /// In ExportAsRALLEREX output, moves each block's delay from before its records to after
        /// them, ahead of two network sync records.
        /// </summary>
        public bool LockStep { get; init; }

        /// <summary>
        /// Drops commands for every unit other than LocalUnit and switches the base of each
        /// record's command byte from 0x20 to 0x10.
        /// </summary>
        public bool LocalUnitOnly { get; init; }

        /// <summary>
        /// Compared with each command's unit id, both for the LocalUnitOnly filter and for the
        /// count that ExportAsRALLEREX returns.
        /// </summary>
        public byte LocalUnit { get; init; }

        /// <summary>
        /// Exports a sequence to a DMX file
        /// </summary>
        /// <param name="filepath">The output file path</param>
        /// <param name="universe">The DMX universe</param>
        /// <param name="lightsOffAtEnd">Whether lights should be turned off at the end</param>
        public async Task ExportAsDMX(string filepath, int universe, bool lightsOffAtEnd)
        {
            // Checked before File.Create, so an unsupported license throws without creating or
            // truncating the output file.
            if (!playbackWriter.RALLEREXActivation.SupportsNonRallerexNetworks)
            {
                throw new NotSupportedException("DMX networks are not supported by your license.");
            }

            await using FileStream fileStream = File.Create(filepath);

            //file header
            using (MemoryStream header = new())
            {
                // The header is a run of tag-length-value records from WriteHeaderDMX: the
                // universe as two bytes in platform order, the writer's file path as UTF-16 (empty
                // when null), and tag 0 with no data to end it.
                WriteHeaderDMX(header, 1 /*universe*/, BitConverter.GetBytes((short)universe));
                WriteHeaderDMX(header, 2 /*show name*/, System.Text.Encoding.Unicode.GetBytes(playbackWriter.Filepath ?? string.Empty));
                WriteHeaderDMX(header, 0 /*end of header*/, Array.Empty<byte>());

                //null padding out to 512 byte block
                int remain = (int)header.Length + 4;
                // The 4 added bytes are the size integer written ahead of the header. Padding
                // always adds at least one byte, and a full 512 when the sum is already a multiple
                // of 512. Example: a 30-byte header gives 34, pad 478, total 512.
                int mod = remain % 512;
                int pad = 512 - mod;
                int total = remain + pad;

                //write header header
                fileStream.Write(BitConverter.GetBytes(total));
                // The leading size counts itself, the header and the padding, so frame data starts
                // at offset total.
                fileStream.Write(header.ToArray());

                for (int idx = 0; idx < pad; idx++)
                {
                    fileStream.WriteByte(0x00);
                }
            }

            // playbackPosition is milliseconds from the start; playbackTime is the same instant as
            // a DateTime, because the pixel state works in absolute times anchored at startTime.
            int playbackPosition = 0;
            int bufferedDataSize = 0;
            DateTime startTime = DateTime.UtcNow;
            DateTime playbackTime = startTime;

            #region Local Variables

            // One frame of every channel; each write copies the whole buffer, so the file holds
            // DMX.MAX_CHANNELS bytes per interval.
            byte[] dmxBuffer = new byte[DMX.MAX_CHANNELS];
            PixelBlockState pixelState = new(
                DMX.MAX_CHANNELS,
                DMX.MAX_CHANNELS,
                RALLEREXPreview.EnableEmulator.DMX_CIRCUIT_FADE_ON_MILLISECONDS,
                RALLEREXPreview.EnableEmulator.DMX_CIRCUIT_FADE_OFF_MILLISECONDS);

            #endregion

            foreach ((int exportSendTimeMSec, ILightCommandDMX command) in playbackWriter.GetLightCommandsDMX(universe))
            {
                bufferedDataSize = exportSendTimeMSec;

                while (playbackTime < startTime.AddMilliseconds(bufferedDataSize))
                {
                    // Samples the state at playbackTime into dmxBuffer before the frame is
                    // written.
                    pixelState.UpdateIntensitiesAndStates(playbackTime, encodeIntensities: false, suppressOutputIntensities: false, dmxBuffer, out _);
                    await fileStream.WriteAsync(dmxBuffer);
                    playbackPosition += ProtocolConstants.DMXNATIVE_INTERVAL_MS;
                    playbackTime = startTime.AddMilliseconds(playbackPosition);
                }
                // Only these two command types change the state; any other command is skipped.
                switch (command)
                {
                    case DMXChannelCommand dmxCommand:
                        pixelState.SetAddressState(dmxCommand.Channel,
                                                   dmxCommand.Effect,
                                                   dmxCommand.StartIntensity,
                                                   dmxCommand.EndIntensity,
                                                   (uint)dmxCommand.Duration,
                                                   startTime: playbackTime);
                        break;
                    case DMXIntensitiesCommand intensitiesCommand:
                        // Copies the whole intensity array starting at FirstChannel, stamped with
                        // the current frame time.
                        pixelState.SetIntensities(intensitiesCommand.IntensityData,
                                                  0,
                                                  intensitiesCommand.FirstChannel,
                                                  intensitiesCommand.IntensityData.Length,
                                                  startTime: playbackTime);
                        break;
                }
            }
            // Frames continue after the last command until the position reaches the writer's
            // Length, so the file spans the full sequence even when the commands end earlier.
            bufferedDataSize = playbackWriter.Length;

            while (bufferedDataSize > playbackPosition)
            {
                pixelState.UpdateIntensitiesAndStates(playbackTime, encodeIntensities: false, suppressOutputIntensities: false, dmxBuffer, out _);
                fileStream.Write(dmxBuffer);
                playbackPosition += ProtocolConstants.DMXNATIVE_INTERVAL_MS;
                playbackTime = startTime.AddMilliseconds(playbackPosition);
            }

            // Adds one extra all-zero frame after the last sampled frame.
            if (lightsOffAtEnd)
            {
                Array.Clear(dmxBuffer);
                fileStream.Write(dmxBuffer);
            }
        }

        /// <summary>
        /// Writes a 2-byte tag and a 4-byte length in platform byte order, then the data; empty
        /// data leaves just the 6-byte prefix.
        /// </summary>
        private static void WriteHeaderDMX(Stream stream, short tag, byte[] data)
        {
            stream.Write(BitConverter.GetBytes(tag));
            stream.Write(BitConverter.GetBytes(data.Length));
            if (data.Length > 0)
            {
                stream.Write(data);
            }
        }

        /// <summary>
        /// Streams RALLEREX records into outputStream and returns how many circuit commands were
        /// added for LocalUnit, lights-off commands included. Commands are batched until a later
        /// send time arrives; each batch becomes a block whose delay is the time since the previous
        /// block, in advance-step units.
        /// </summary>
        public async Task<int> ExportAsRALLEREX(Stream outputStream, int networkNumber, bool lightsOffAtEnd)
        {
            // timeFenceMSec is the time the open batch belongs to; lastTimeMSec is the fence of
            // the last block written, and their difference sets the next block's delay.
            int timeFenceMSec = 0;
            int lastTimeMSec = 0;
            double maxBitsPerMSec = (ThrottleToSpeed * ThrottleNetworkEfficiency) / 1000;
            double lastLeftoverInterval = 0;
            int stdAdvanceMSec = CentisecondsToAdvance * CENTISECONDS_TO_ADVANCE_UNIT;
            // Half a step, added before dividing so that delays round to the nearest step. Example
            // with 100 ms steps: a 250 ms gap gives (250 + 50) / 100 = 3, and a 240 ms gap gives
            // 2.
            int stdAdvanceRound = stdAdvanceMSec / 2;

            using RALLEREXSerialBuffered protocolBuilder = new(null, (byte)networkNumber, false)
            {
                ShortMsgs = true,
                ForceIntensityCommands = true
            };

            int localCommandCount = 0;
            foreach ((int exportSendTimeMSec, ILightCommandRALLEREX command) in playbackWriter.GetLightCommandsRALLEREX(networkNumber))
            {
                // Computed even when LocalUnitOnly is off, because the returned count still needs
                // it.
                bool isLocal = LocalUnit == command.UnitId;
                if (LocalUnitOnly && !isLocal)
                {
                    continue;
                }

                // Commands at or before the fence join the open batch; only a later send time
                // closes it.
                if (exportSendTimeMSec > timeFenceMSec)
                {
                    #region Send the light sequence buffer at set interval
                    byte[] bufferBytes = protocolBuilder.GetCommandBlock();

                    int wireBytesCount = bufferBytes.Length;
                    if (wireBytesCount > 0)
                    {
                        int loadDelay = ((timeFenceMSec - lastTimeMSec) + stdAdvanceRound) / stdAdvanceMSec;
                        await WriteRallerexCommandBufferAsync(outputStream, bufferBytes, loadDelay);
                        lastTimeMSec = timeFenceMSec;
                    }

                    // The fence moves at least one step even when the next command is sooner, so
                    // blocks are at least stdAdvanceMSec apart.
                    int newTimeMSec = Math.Max(exportSendTimeMSec, timeFenceMSec + stdAdvanceMSec);

                    // Ten bits per byte at the throttle rate. Example: 288 bytes at 57.6 bits per
                    // ms take 50 ms.
                    double deltaTimeMSec = wireBytesCount * 10 / maxBitsPerMSec;
                    double rawinterval = timeFenceMSec + deltaTimeMSec + lastLeftoverInterval;
                    // If the block's wire time plus the carried leftover ends past the new fence,
                    // the excess is carried. Example: fence 0, new fence 100, and 1152 bytes
                    // taking 200 ms leave 100 over; being above 10, it is rounded and added,
                    // moving the fence to 200. Leftovers of 10 or less stay carried into the next
                    // block's sum.
                    if (rawinterval > newTimeMSec && ThrottleEnabled)
                    {
                        lastLeftoverInterval = rawinterval - newTimeMSec;
                        if (lastLeftoverInterval > 10) // avoid shim seqs
                        {
                            // we're accumulating leftover time... and in a case where a seq should wait 
                            // more than 1-second, this adds 1-second to that depending on the idle value
                            int rebase = Convert.ToInt32(lastLeftoverInterval);
                            // Convert.ToInt32 rounds to nearest, so rounding up would make the
                            // remainder negative; the clamp holds it at zero.
                            lastLeftoverInterval = Math.Max(0, lastLeftoverInterval - rebase);
                            newTimeMSec += rebase; // move time fence to account for buffer overflow
                        }
                    }
                    else
                    {
                        // With throttling off, or when the block fits its slot, nothing carries
                        // over.
                        lastLeftoverInterval = 0;
                    }

                    timeFenceMSec = newTimeMSec;
                    // Only the first block written is built with forced intensity commands. After it,
                    // the builder may send shorter forms.
                    protocolBuilder.ForceIntensityCommands &= wireBytesCount == 0;
                    #endregion
                }

                // Only circuit commands for units whose feature level supports the channel are
                // added; other command types contribute nothing to this stream.
                if (command is RALLEREXCircuitCommand cmd && playbackWriter.RALLEREXActivation.FeatureLevelSupportsChannel(RALLEREXDeviceType.Rallerex, networkNumber, cmd.UnitId))
                {
                    int duration = MathUtils.Div10(cmd.Duration);
                    #region Add a command to the buffer
                    protocolBuilder.AddLightingCommand(cmd.UnitId,
                                                       cmd.Circuit,
                                                       cmd.Effect,
                                                       duration,
                                                       cmd.StartIntensity,
                                                       cmd.EndIntensity);
                    if (isLocal)
                    {
                        localCommandCount++;
                    }
                    #endregion
                }
            }

            #region Final buffer send
            // Flushes the last open batch with the delay since the previous block; the fence
            // itself does not move.
            byte[] cmdBlock = protocolBuilder.GetCommandBlock();
            if (cmdBlock.Length > 0)
            {
                int loadDelay = ((timeFenceMSec - lastTimeMSec) + stdAdvanceRound) / stdAdvanceMSec;
                await WriteRallerexCommandBufferAsync(outputStream, cmdBlock, loadDelay);
            }
            #endregion

            #region Lights off at end
            // Lights-off commands pass the same unit and feature filters and are counted the same
            // way.
            if (lightsOffAtEnd)
            {
                foreach (ILightCommandRALLEREX command in playbackWriter.GetLightOffRALLEREX(networkNumber))
                {
                    bool isLocal = LocalUnit == command.UnitId;
                    if (LocalUnitOnly && !isLocal)
                    {
                        continue;
                    }

                    if (command is RALLEREXCircuitCommand cmd && playbackWriter.RALLEREXActivation.FeatureLevelSupportsChannel(RALLEREXDeviceType.Rallerex, networkNumber, cmd.UnitId))
                    {
                        int duration = MathUtils.Div10(cmd.Duration);
                        #region Add a command to the buffer
                        protocolBuilder.AddLightingCommand(cmd.UnitId,
                                                           cmd.Circuit,
                                                           cmd.Effect,
                                                           duration,
                                                           cmd.StartIntensity,
                                                           cmd.EndIntensity);
                        if (isLocal)
                        {
                            localCommandCount++;
                        }
                        #endregion
                    }
                }
                byte[] lightOffBlock = protocolBuilder.GetCommandBlock();
                if (lightOffBlock.Length > 0)
                {
                    // Timed from the fence to the writer's Length, clamped at zero when the fence
                    // is already past the end. Example: Length 10000, fence 9700 and 100 ms steps
                    // give (300 + 50) / 100 = 3.
                    int loadDelay = (Math.Max(0, playbackWriter.Length - timeFenceMSec) + stdAdvanceRound) / stdAdvanceMSec;
                    await WriteRallerexCommandBufferAsync(outputStream, lightOffBlock, loadDelay);
                }
            }
            #endregion

            // Appended only for ForDirector output, after every block.
            if (ForDirector)
            {
                // cue filler
                for (int idx = 0; idx < 4; idx++)
                {
                    outputStream.WriteByte(0xFF);
                }

                outputStream.WriteByte(0x00);
            }

            return localCommandCount;
        }

        /// <summary>
        /// Splits one builder block at its zero bytes and writes each non-empty segment as a
        /// record: a delay byte, a command byte with the segment size in its low bits, then the
        /// segment. Only the first record carries the block's delay; later ones use 255.
        /// </summary>
        private async Task WriteRallerexCommandBufferAsync(Stream outputStream, byte[] commandBytes, int loadDelay)
        {
            int saveDelayTime = loadDelay;
            int baseCommand = LocalUnitOnly ? 0x10 : 0x20;

            #region Initial delay
            // In lock-step the delay is withheld here and written after the records instead.
            if (LockStep)
            {
                loadDelay = 0;
            }
            else
            {
                // Example: a delay of 600 writes ByteDelay254 twice (508) and leaves 92 for the
                // first record.
                while (loadDelay > 254)
                {
                    loadDelay -= 254;
                    outputStream.Write(ByteDelay254);
                }
            }
            // A zero delay is written as 255, the same value used for records after the first.
            if (loadDelay == 0)
            {
                loadDelay = 255;
            }
            #endregion

            #region Write a command block out
            // startPos is -1 between segments, so leading or repeated zeros produce no empty
            // records. A segment is written only when a zero closes it, so bytes after the final
            // zero are not written. Example: 05 06 00 07 00 gives records (delay, base|2, 05 06)
            // and (255, base|1, 07).
            int startPos = -1;
            for (int pos = 0; pos < commandBytes.Length; pos++)
            {
                if (commandBytes[pos] == 0)
                {
                    if (startPos >= 0)
                    {
                        int segmentSize = pos - startPos;
                        int wireCmd = baseCommand | segmentSize;
                        outputStream.WriteByte((byte)loadDelay);
                        outputStream.WriteByte((byte)wireCmd);

                        await outputStream.WriteAsync(commandBytes.AsMemory(startPos, segmentSize));
                        loadDelay = 255;
                        startPos = -1;
                    }
                }
                else if (startPos < 0)
                {
                    startPos = pos;
                }
            }
            #endregion

            #region Final delay if lockstep
            // Restores the original delay and splits it as the non-lock-step path does, so the
            // wait now follows the records.
            if (LockStep)
            {
                loadDelay = saveDelayTime;
                while (loadDelay > 254)
                {
                    loadDelay -= 254;
                    outputStream.Write(ByteDelay254);
                }
                if (loadDelay == 0)
                {
                    loadDelay = 255;
                }
                // The first sync record carries the delay; the second uses 255.
                for (int sync = 0; sync < 2; sync++)
                {
                    outputStream.WriteByte((byte)loadDelay);
                    //Format: Out-of-band, MessageSize = 3, Message type=NetworkSync, 
                    outputStream.WriteByte(0x23);
                    outputStream.WriteByte(0xFF);
                    outputStream.WriteByte(0x85);
                    outputStream.WriteByte(0xAA);
                    loadDelay = 255;
                }
            }
            #endregion
        }

        /// <summary>
        /// Writes the sequence as an EXH file and, when filepathENH is not empty, as an ENH file,
        /// both from the same packets. Commands update per-unit pixel state; whenever a send time
        /// passes the current position, the builder turns that state into packets stamped with the
        /// position, and the EXH byte count feeds the throttle.
        /// </summary>
        public async Task ExportAsRALLEREXEnhanced(string filepathENH, string filepathEXH, int networkNumber, bool lightsOffAtEnd)
        {
            // Checked before either file is created.
            if (!playbackWriter.RALLEREXActivation.SupportsIntensityFiles)
            {
                throw new NotSupportedException("ELOR networks are not supported by your license.");
            }

            DateTime startTime = DateTime.UtcNow;
            DateTime playbackTime = startTime;
            int playbackPosition = 0;
            PacketQueueENH packetQueueEnh = new();
            PacketQueueEXH packetQueueExh = new();
            Dictionary<byte, RALLEREXPixelBlockState> pixelBlockStates = [];
            double maxBitsPerMSec = (ThrottleToSpeed * ThrottleNetworkEfficiency) / 1000;
            double lastLeftoverInterval = 0;
            int stdAdvanceMSec = CentisecondsToAdvance * CENTISECONDS_TO_ADVANCE_UNIT;
            EnhancedProtocolBuilder protocolBuilder = new(startTime, EnhancedForceMilliseconds);

            // A null ENH stream is passed on as is; PacketQueueENH.WritePackets returns at once
            // for it, so only the EXH file is written.
            await using FileStream? fileStreamEnh = string.IsNullOrEmpty(filepathENH) ? null : File.Create(filepathENH);
            await using FileStream fileStreamExh = File.Create(filepathEXH);

            foreach ((int exportSendTimeMSec, ILightCommandRALLEREX command) in playbackWriter.GetLightCommandsRALLEREX(networkNumber))
            {
                // Uses the same throttling as ExportAsRALLEREX. Here the buffer is flushed whenever the
                // position advances, and the state time follows the new position.
                if (exportSendTimeMSec > playbackPosition)
                {
                    List<RALLEREXPacket> packets = protocolBuilder.GetPackets(pixelBlockStates, playbackTime, true);
                    await packetQueueEnh.WritePackets(packets, fileStreamEnh, playbackPosition);
                    // The count covers packet data bytes only, without EXH headers or padding.
                    int wireBytesCount = await packetQueueExh.WritePacketsAsync(packets, fileStreamExh, playbackPosition);

                    int newTimeMSec = Math.Max(exportSendTimeMSec, playbackPosition + stdAdvanceMSec);
                    double deltaTimeMSec = wireBytesCount * 10 / maxBitsPerMSec;
                    double rawinterval = playbackPosition + deltaTimeMSec + lastLeftoverInterval;
                    if (rawinterval > newTimeMSec && ThrottleEnabled)
                    {
                        lastLeftoverInterval = rawinterval - newTimeMSec;
                        if (lastLeftoverInterval > 10) // avoid shim seqs
                        {
                            // we're accumulating leftover time... and in a case where a seq should wait 
                            // more than 1-second, this adds 1-second to that depending on the idle value
                            int rebase = Convert.ToInt32(lastLeftoverInterval);
                            lastLeftoverInterval = Math.Max(0, lastLeftoverInterval - rebase);
                            newTimeMSec += rebase; // move time fence to account for buffer overflow
                        }
                    }
                    else
                    {
                        lastLeftoverInterval = 0;
                    }

                    playbackPosition = newTimeMSec;
                    // Commands applied after this get the new position as their start time, which
                    // is never earlier than their own send time.
                    playbackTime = startTime.AddMilliseconds(newTimeMSec);
                }

                // Commands that arrive before the first flush are applied at startTime.
                ApplyCommandELOR(pixelBlockStates, command, playbackTime);
            }

            // Packets for the commands since the last flush, stamped with the last position.
            List<RALLEREXPacket> finalPackets = protocolBuilder.GetPackets(pixelBlockStates, playbackTime, true);
            await packetQueueEnh.WritePackets(finalPackets, fileStreamEnh, playbackPosition);
            await packetQueueExh.WritePacketsAsync(finalPackets, fileStreamExh, playbackPosition);

            if (lightsOffAtEnd)
            {
                // The later of the current position and the sequence length, so lights-off packets
                // never carry a time earlier than packets already written.
                int exportSendTimeMSec = Math.Max(playbackPosition, playbackWriter.Length);
                DateTime lightsOutTime = startTime.AddMilliseconds(exportSendTimeMSec);
                foreach (ILightCommandRALLEREX command in playbackWriter.GetLightOffRALLEREX(networkNumber))
                {
                    ApplyCommandELOR(pixelBlockStates, command, lightsOutTime);
                }

                List<RALLEREXPacket> lightsOffPackets = protocolBuilder.GetPackets(pixelBlockStates, lightsOutTime, true);
                await packetQueueEnh.WritePackets(lightsOffPackets, fileStreamEnh, exportSendTimeMSec);
                await packetQueueExh.WritePacketsAsync(lightsOffPackets, fileStreamExh, exportSendTimeMSec);
            }

            // cue filler
            if (fileStreamEnh != null)
            {
                // Filler after all records: six 0xFF bytes in ENH and four in EXH.
                for (int i = 0; i < 6; i++)
                {
                    fileStreamEnh.WriteByte(0xFF);
                }
            }
            for (int i = 0; i < 4; i++)
            {
                fileStreamExh.WriteByte(0xFF);
            }
        }

        /// <summary>
        /// Creates each unit's state on first use and applies circuit or intensity commands to it
        /// at playbackTime; other command types only create the state.
        /// </summary>
        private static void ApplyCommandELOR(IDictionary<byte, RALLEREXPixelBlockState> pixelBlockStates, ILightCommandRALLEREX command, DateTime playbackTime)
        {
            if (!pixelBlockStates.TryGetValue(command.UnitId, out RALLEREXPixelBlockState? state))
            {
                state = new(1);
                pixelBlockStates[command.UnitId] = state;
            }

            switch (command)
            {
                case RALLEREXCircuitCommand rallerexCommand:
                    state.SetAddressState(rallerexCommand.Circuit,
                                          rallerexCommand.Effect,
                                          rallerexCommand.StartIntensity,
                                          rallerexCommand.EndIntensity,
                                          (uint)rallerexCommand.Duration,
                                          startTime: playbackTime);
                    break;
                case RALLEREXIntensitiesCommand intensitiesCommand:
                    state.SetIntensities(intensitiesCommand.IntensityData,
                                         0,
                                         intensitiesCommand.FirstCircuit,
                                         intensitiesCommand.IntensityData.Length,
                                         startTime: playbackTime);
                    break;
            }
        }

        /// <summary>
        /// Groups packets into records made of a 6-byte header followed by the packet bytes. The
        /// header holds the size in two bytes and the time in centiseconds in four, both
        /// big-endian; the size counts the four time bytes plus the packet data.
        /// </summary>
        private class PacketQueueENH
        {
            public const int HeaderSize = 2 /*packetSize*/ + 4 /*timeCSec*/;

            private readonly Queue<RALLEREXPacket> queue;
            private int queueByteCount;

            public PacketQueueENH()
            {
                queue = new();
                // Sets the starting byte count; see Clear.
                Clear();
            }

            public async Task WritePackets(IEnumerable<RALLEREXPacket> packets, Stream? stream, int sendTimeMSec)
            {
                // A null stream skips both queuing and writing, so nothing accumulates for later
                // calls.
                if (stream == null)
                {
                    return;
                }

                // Convert.ToInt32 rounds half to even: 15 ms becomes 2 cs, and 25 ms also becomes
                // 2.
                int sendTimeCSec = Convert.ToInt32(sendTimeMSec / 10.0);
                foreach (RALLEREXPacket packet in packets)
                {
                    int packetSize = packet.Data.Count;
                    // Flushes before a packet would push the size past 32766, keeping it within
                    // signed 16-bit range. Example: at 32700, a 100-byte packet first flushes the
                    // queue, and the count then becomes 104. A single packet over the limit still
                    // forms its own record.
                    if (queueByteCount + packetSize > 32766)
                    {
                        await WriteQueueAsync(stream, sendTimeCSec);
                    }
                    queue.Enqueue(packet);
                    queueByteCount += packetSize;
                }
                // Every record from one call carries the same time.
                await WriteQueueAsync(stream, sendTimeCSec);
            }

            private async Task WriteQueueAsync(Stream stream, int sendTimeCSec)
            {
                if (queue.Count == 0)
                {
                    return;
                }

                await stream.WriteAsync(CreateEnhHeaderBytes(queueByteCount, sendTimeCSec));
                foreach (RALLEREXPacket packet in queue)
                {
                    await stream.WriteAsync(packet.Data.ToArray());
                }
                Clear();
            }

            private void Clear()
            {
                queue.Clear();
                // Starts at 4 so that the written size includes the time field.
                queueByteCount = 4;
            }

            private static byte[] CreateEnhHeaderBytes(int packetSize, int timeCSec)
            {
                byte[] packetSizeBytes = MathUtils.GetBigEndian(packetSize);
                byte[] timeCSecBytes = MathUtils.GetBigEndian(timeCSec);
                byte[] headerBytes = new byte[HeaderSize];

                // The low two bytes of the big-endian size go in, then all four time bytes.
                Array.Copy(packetSizeBytes, 2, headerBytes, 0, 2);
                Array.Copy(timeCSecBytes, 0, headerBytes, 2, 4);

                return headerBytes;
            }
        }

        /// <summary>
        /// Concatenates packet bytes and rewrites them as records of at most 254 data bytes, each
        /// led by a length byte and the low three bytes of the big-endian centisecond time. Records
        /// never cross a 512-byte boundary of the output position, so the stream must report
        /// Position.
        /// </summary>
        private class PacketQueueEXH
        {
            public const int HeaderSize = 1 /*packetLength*/ + 3 /*timeCSec*/;

            private const int MaxPacketSize = 254;

            private readonly MemoryStream queue = new();

            public async Task<int> WritePacketsAsync(IEnumerable<RALLEREXPacket> packets, Stream stream, int sendTimeMSec)
            {
                int sendTimeCSec = Convert.ToInt32(sendTimeMSec / 10.0);
                byte[] timeCSecBytes = MathUtils.GetBigEndian(sendTimeCSec);

                // queue packets for frame writing
                foreach (RALLEREXPacket packet in packets)
                {
                    queue.Write(packet.Data.ToArray());
                }
                // Taken before chunking, so the return value excludes headers and padding.
                int wireBytesCount = (int)queue.Length;

                byte[] buffer = new byte[MaxPacketSize];

                queue.Position = 0;
                while (queue.Position < queue.Length)
                {
                    int bytesLeft = (int)(queue.Length - queue.Position);
                    int packetSize = Math.Min(bytesLeft, MaxPacketSize);

                    // USB idiosyncrasy, writes must not cross a 512-byte boundary.
                    // The framework takes care of it, but that means subsequent writes are out-of-sync.
                    // Work around it by rolling up the write to end on a boundary.
                    int stRemaining = 512 - (int)(stream.Position & 0x1FF);
                    // Where no record fits before the boundary, zeros fill up to it.
                    if (stRemaining <= HeaderSize)
                    {
                        // Example: at position 509 only 3 bytes remain, too few for a header, so 3
                        // zeros fill up to 512.
                        stream.Write(new byte[stRemaining]);
                        stRemaining = 512;
                    }
                    // Trims the chunk so the record ends on the boundary. Example: at position
                    // 500, 12 bytes remain, so at most 8 data bytes follow the 4-byte header.
                    packetSize = Math.Min(packetSize, stRemaining - HeaderSize);

                    stream.WriteByte((byte)packetSize);
                    await stream.WriteAsync(timeCSecBytes.AsMemory(1, 3));
                    int bytesRead = queue.Read(buffer, 0, packetSize);
                    await stream.WriteAsync(buffer.AsMemory(0, bytesRead));
                }
                // Empties the queue for the next call.
                queue.SetLength(0);

                return wireBytesCount;
            }
        }
    }
}
