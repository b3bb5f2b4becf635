/*
 * Plays a loaded light sequence against a master clock held in ticks, sending each stored light
 * command to the DMX or RALLEREX outputs once the clock passes its time. A caller runs StartPlay
 * to seek, then calls SendLightingCommands with each elapsed interval and BufferLightingData to
 * keep seconds loaded ahead. With animation loops, every second is loaded up front and the clock
 * jumps back at each loop end, running at that loop's speed. At each jump, RALLEREX fades already
 * in progress at the target time are rebuilt from a per-circuit timeline. Master and sequence
 * brightness are multiplied together to scale dimmable commands.
 */
using Microsoft.Extensions.Logging;

using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.PlaybackFile;
using ZenriVel.Sequence;

namespace ZenriVel.PlayerLib
{
    internal class SequencePlayback(string filename, Comm.IOutputs outputs, PlayerLog playerLog) : PlaybackReader(filename)
    {
        /// <summary>
        /// Number of seconds kept loaded ahead of nextPlaySecond when the sequence has no loops.
        /// </summary>
        private const int CacheSeconds = 5;
        /// <summary>
        /// One CSec is 100,000 ticks, which is 10 ms, so 100 of them make a second.
        /// </summary>
        private const long TicksPerCSec = 100000; // 10,000 (100 nanoseconds to ms) * 10 (10 eSeq to RALLEREX)
        /// <summary>
        /// Static, so one master level is shared by every playback and multiplied with each
        /// playback's own SequenceBrightness.
        /// </summary>
        private static int masterBrightness = 100;

        private readonly ILogger logger = Global.LogFactory.CreateLogger<SequencePlayback>();
        private readonly Comm.IOutputs outputs = outputs;
        private readonly PlayerLog playerLog = playerLog;

        /// <summary>
        /// Index into LoopList of the next loop point to check; it moves forward each time a loop
        /// is taken.
        /// </summary>
        private int playbackLoopIndex = 0;
        /// <summary>
        /// Rate applied to elapsed time, set from the last loop point taken; for example, 2.0
        /// doubles how fast the clock advances.
        /// </summary>
        private double playbackLoopSpeed = 1.0;
        private int sequenceBrightness = 100;

        // private for computation
        private int nextPlaySecond;
        /// <summary>
        /// Playback cursor: nextPlaySecond is the second whose commands are being sent, and
        /// nextPlayIndex is the first unsent command within it.
        /// </summary>
        private int nextPlayIndex;
        private long masterClockTicks; // event time in ticks
        /// <summary>
        /// Per-circuit timeline keyed by absolute time in ms (second * 1000 + SendTime); it is only
        /// built when loops exist.
        /// </summary>
        private Dictionary<ChannelStruct, RALLEREXSortedCommandList>? rallerexCommandDict;
        /// <summary>
        /// Commands rebuilt for a seek, keyed by seek time in ms, so repeated jumps to the same
        /// loop start reuse the same list.
        /// </summary>
        private Dictionary<int, IReadOnlyCollection<RALLEREXCircuitCommand>>? rallerexCommandCache;

        public string? ErrorText { get; private set; }
        public bool IsSeeking { get; private set; }

        public TimeSpan MasterClock => TimeSpan.FromTicks(masterClockTicks);

        /// <summary>
        /// True once playbackLoopIndex has run past LoopList, and also when there are no loops at
        /// all.
        /// </summary>
        public bool IsDoneLooping => GetNextAnimationLoop() is null;
        /// <summary>
        /// Values outside 0 to 100 are clamped; for example, 150 becomes 100 and -5 becomes 0.
        /// </summary>
        public static int MasterBrightness { get => masterBrightness; set => masterBrightness = Math.Clamp(value, 0, 100); }
        public int SequenceBrightness { get => sequenceBrightness; set => sequenceBrightness = Math.Clamp(value, 0, 100); }

        public void StartPlay(TimeSpan position)
        {
            // Negative positions throw; zero is allowed.
            if (position.TotalMilliseconds < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(position));
            }

            Seek(position); // calculates nextPlaySecond and loads data

            // With loops the clock can jump back to any earlier second, so all seconds are loaded
            // now instead of a sliding window.
            if (HasAnimationLoops)
            {
                LoadAllSeconds();

                // Starts from the first loop whose end lies after the start position, so loops
                // already passed are never taken.
                playbackLoopIndex = GetLoopBackListIndex(position);
                playbackLoopSpeed = 1.0;

                // Built once and reused on later StartPlay calls; the Seek above runs before it
                // exists on the first call.
                if (rallerexCommandDict is null)
                {
                    LoadRallerexCommandDict();
                }
            }
            else
            {
                // Without loops only CacheSeconds seconds from the seek point are loaded;
                // BufferLightingData keeps this window moving forward.
                LoadSeconds(nextPlaySecond, CacheSeconds);
            }
        }

        /// <summary>
        /// Builds one sorted timeline per circuit from every loaded second, keyed by absolute time;
        /// only RALLEREXCircuitCommand entries are included.
        /// </summary>
        private void LoadRallerexCommandDict()
        {
            rallerexCommandDict = [];

            for (int sec = 0; sec < Seconds.Count; sec++)
            {
                OneSecond? timeItem = Seconds[sec];
                if (timeItem is not null)
                {
                    foreach (RALLEREXCircuitCommand command in timeItem.LightCommands.OfType<RALLEREXCircuitCommand>())
                    {
                        // For example, second 4 with SendTime 250 gives the key 4250.
                        int time = sec * 1000 + command.SendTime;
                        var rallerexKey = new ChannelStruct
                        {
                            DeviceType = RALLEREXDeviceType.RALLEREX,
                            NetworkNumber = command.NetworkNumber,
                            UnitNumber = command.UnitId,
                            Circuit = command.Circuit
                        };

                        if (!rallerexCommandDict.TryGetValue(rallerexKey, out RALLEREXSortedCommandList? list))
                        {
                            list = [];
                            rallerexCommandDict[rallerexKey] = list;
                        }

                        // SortedList.Add throws ArgumentException if one circuit has two commands
                        // at the same time.
                        list.Add(time, command);
                    }
                }
            }
        }

        /// <summary>
        /// For each circuit, finds the command whose span covers searchTime and yields a copy
        /// starting now: the duration is cut to the time left, and for a fade the start intensity
        /// is set to the interpolated level. For example, a command at 1000 ms lasting 2000 ms,
        /// searched at 1500 ms, yields a duration of 1500.
        /// </summary>
        private IEnumerable<RALLEREXCircuitCommand> GetRALLEREXCircuitCommands(int searchTime)
        {
            if (rallerexCommandDict is not null && searchTime > 0)
            {
                foreach (RALLEREXSortedCommandList list in rallerexCommandDict.Values)
                {
                    // Index of the latest command at or before searchTime, or -1 if every command
                    // starts later.
                    int findTime = list.FindIndex(searchTime);
                    if (findTime >= 0)
                    {
                        int commandStartTime = list.Keys[findTime];
                        // A command starting exactly at searchTime is skipped, because Seek leaves
                        // the cursor on it and playback sends it.
                        if (commandStartTime < searchTime)
                        {
                            RALLEREXCircuitCommand command = list.Values[findTime];
                            int commandEndTime = commandStartTime + command.Duration;
                            // A command that ended at or before searchTime is over and yields
                            // nothing.
                            if (commandEndTime > searchTime)
                            {
                                int duration = commandEndTime - searchTime;
                                int intensity = command.StartIntensity;
                                if (command.StartIntensity != command.EndIntensity)
                                {
                                    intensity = SequenceUtils.MidIntensity(SequenceUtils.TimeRatio(commandStartTime, searchTime, commandEndTime), command.StartIntensity, command.EndIntensity);
                                }

                                yield return new RALLEREXCircuitCommand(command.SendTime, command.NetworkNumber, command.UnitId, command.Circuit, command.Effect, (byte)intensity, command.EndIntensity, duration, command.MasterDimmable);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the clock and cursor to position and, when a circuit timeline exists, resends the
        /// RALLEREX fades in progress at that time. Errors are stored in ErrorText instead of being
        /// thrown.
        /// </summary>
        private void Seek(TimeSpan position)
        {
            // While IsSeeking is set, BufferLightingData skips its load so the cursor is not read
            // mid-move.
            IsSeeking = true;
            Interlocked.Exchange(ref masterClockTicks, position.Ticks);

            try
            {
                int playTimeMs = (int)(position.Ticks / TimeSpan.TicksPerMillisecond);
                // For example, 2.35 s gives 2350 ms, second 2 and a remainder of 350.
                nextPlaySecond = Math.DivRem(playTimeMs, 1000, out int playTimeMsRemainder);
                LoadSecond(nextPlaySecond);
                nextPlayIndex = 0;
                if (nextPlaySecond < Seconds.Count)
                {
                    OneSecond? timeItem = Seconds[nextPlaySecond];
                    if (timeItem is not null)
                    {
                        // The scan stops at the first command not before the remainder, so it
                        // relies on each second's commands being in SendTime order.
                        while (nextPlayIndex < timeItem.LightCommands.Count && timeItem.LightCommands[nextPlayIndex].SendTime < playTimeMsRemainder)
                        {
                            nextPlayIndex++;
                        }
                    }
                }

                if (rallerexCommandDict is not null)
                {
                    if (rallerexCommandCache == null)
                    {
                        rallerexCommandCache = [];
                    }

                    if (!rallerexCommandCache.TryGetValue(playTimeMs, out IReadOnlyCollection<RALLEREXCircuitCommand>? cachedValue))
                    {
                        cachedValue = [.. GetRALLEREXCircuitCommands(playTimeMs)];
                        rallerexCommandCache[playTimeMs] = cachedValue;
                    }

                    // For example, master 50 and sequence 80 give 0.4.
                    double brightness = (MasterBrightness / 100.0) * (SequenceBrightness / 100.0);

                    foreach (RALLEREXCircuitCommand command in cachedValue)
                    {
                        SendLightingCommand(command, brightness);
                    }
                }

                logger.LogDebug($"Finished seeking to {position.TotalMilliseconds}: sec={nextPlaySecond} idx={nextPlayIndex}");
            }
            catch (Exception ex)
            {
                ErrorText = "Seeking error: " + ex.Message;
            }
            finally
            {
                // Cleared even when the seek failed.
                IsSeeking = false;
            }
        }

        public void Clear()
        {
            ClearSeconds(0, Seconds.Count);
        }

        /// <summary>
        /// Advances the clock by elapsedTime and sends every command whose time has been passed
        /// since the previous call. Exceptions are logged, not thrown.
        /// </summary>
        public void SendLightingCommands(TimeSpan elapsedTime)
        {
            try
            {
                if (HasAnimationLoops)
                {
                    LoopBackPoint? lbp = GetNextAnimationLoop();
                    // Clock converted to CSec units; for example, 12.3 s gives 1230.
                    int oldTimeCSec = (int)(masterClockTicks / TicksPerCSec);
                    int newTimeCSec = oldTimeCSec;
                    if (lbp is not null && oldTimeCSec >= lbp.EndCSec)
                    {
                        // A loop end marker hands over to the next loop point, which is also taken
                        // if its end has passed; any other point ends the chain. For example, at
                        // 1200 with a point ending at 1200 and starting at 500, the clock jumps to
                        // 500.
                        while (lbp is not null && lbp.EndCSec <= newTimeCSec)
                        {
                            newTimeCSec = lbp.StartCSec;
                            playbackLoopSpeed = lbp.SpeedRatio;
                            playbackLoopIndex++;
                            lbp = lbp.IsEndMarker ? GetNextAnimationLoop() : null;
                        }
                    }

                    if (newTimeCSec != oldTimeCSec)
                    {
                        // For example, 500 CSec seeks to 5 s, which also rebuilds the fades at the
                        // target.
                        Seek(TimeSpan.FromSeconds(newTimeCSec / 100.0));
                    }

                    // Loop speed scales the interval; for example, 50 ms at speed 2.0 advances the
                    // clock 100 ms.
                    elapsedTime = TimeSpan.FromSeconds(playbackLoopSpeed * elapsedTime.TotalSeconds);
                }

                long newMasterClockTimeTicks = Interlocked.Add(ref masterClockTicks, elapsedTime.Ticks);
                // For example, a clock at 3.42 s gives second 3 and playTimeMs 420.
                long secToPlayTicks = Math.DivRem(newMasterClockTimeTicks, TimeSpan.TicksPerSecond, out long playTimeRemainderTicks);
                int playTimeMs = (int)(playTimeRemainderTicks / TimeSpan.TicksPerMillisecond);
                double brightness = (MasterBrightness / 100.0) * (SequenceBrightness / 100.0);
                // Sends what is left of each second the clock has fully passed, then moves the
                // cursor to the start of the next one, stopping at the end of the data.
                while (nextPlaySecond < secToPlayTicks && nextPlaySecond < Seconds.Count)
                {
                    // Play rest of commands in this second
                    OneSecond? timeItem = Seconds[nextPlaySecond];
                    if (timeItem is not null)
                    {
                        while (nextPlayIndex < timeItem.LightCommands.Count)
                        {
                            ILightCommand command = timeItem.LightCommands[nextPlayIndex];
                            SendLightingCommand(command, brightness);
                            nextPlayIndex++;
                        }
                    }

                    nextPlaySecond++;
                    nextPlayIndex = 0;
                }

                // In the current second, only commands before playTimeMs are sent; for example,
                // with 420 a command at 420 waits for the next call.
                if (nextPlaySecond == secToPlayTicks && nextPlaySecond < Seconds.Count)
                {
                    // send all the lights in this last second
                    OneSecond? timeItem = Seconds[nextPlaySecond];
                    if (timeItem is not null)
                    {
                        while (nextPlayIndex < timeItem.LightCommands.Count && timeItem.LightCommands[nextPlayIndex].SendTime < playTimeMs)
                        {
                            ILightCommand command = timeItem.LightCommands[nextPlayIndex];
                            SendLightingCommand(command, brightness);
                            nextPlayIndex++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                playerLog?.LogError("Error sending lighting commands: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Brightness 0 sends MasterDimmable commands at zero intensity and all other commands as
        /// stored.
        /// </summary>
        public void SendLightsOff()
        {
            try
            {
                foreach (ILightCommand lightCommand in LightsOff.LightCommands)
                {
                    SendLightingCommand(lightCommand, 0);
                }
            }
            catch (Exception ex)
            {
                playerLog?.LogError("Error sending lighting commands: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Passes the lights-off circuit commands to the RALLEREX output so it resets its cached
        /// intensities; any exception is ignored.
        /// </summary>
        public void ResetCachedRALLEREXIntensity()
        {
            try
            {
                outputs.OutputRALLEREX?.ResetCachedIntensity(LightsOff.LightCommands.OfType<RALLEREXCircuitCommand>());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Keeps CacheSeconds seconds loaded from the cursor onward, and records any load error in
        /// ErrorText.
        /// </summary>
        public void BufferLightingData()
        {
            if (IsSeeking)
            {
                return;
            }

            try
            {
                LoadSeconds(nextPlaySecond, CacheSeconds);
            }
            catch (Exception ex)
            {
                ErrorText = "Buffering error: " + ex.Message;
            }
        }

        private class RALLEREXSortedCommandList : SortedList<int, RALLEREXCircuitCommand>
        {
            /// <summary>
            /// Binary search that returns the index of a key equal to startTime, otherwise the
            /// largest key below it, or -1 when the list is empty or every key is larger. For
            /// example, with keys 100, 500, 900 and startTime 600 it checks 500, then 900, and
            /// returns 1; startTime 50 returns -1.
            /// </summary>
            public int FindIndex(int startTime)
            {
                int min = 0;
                int max = Count - 1;
                while (max >= min)
                {
                    int found = (max + min) / 2;
                    int value = this.Keys[found];
                    if (value == startTime)
                    {
                        return found;
                    }
                    else if (startTime > value)
                    {
                        // Every key after found is larger or absent, so found holds the largest
                        // key below startTime.
                        if (max == found) // if the last was strictly smaller, return item less than start time
                        {
                            return found;
                        }

                        min = found + 1;
                    }
                    else
                    {
                        if (min == found) // if the first was strictly larger, return the item before it
                        {
                            // Every key before found is smaller, so the one just before it is the
                            // answer, or -1 when min is 0.
                            return min - 1;
                        }

                        max = found - 1;
                    }
                }

                return -1;
            }
        }

        /// <summary>
        /// Returns the index of the first loop point whose end in ms (EndCSec * 10) is after time,
        /// or LoopList.Count if there is none. For example, 7000 ms with ends at 500 and 1200 gives
        /// 1.
        /// </summary>
        private int GetLoopBackListIndex(TimeSpan time)
        {
            int i = 0;

            while (i < LoopList.Count && time.TotalMilliseconds >= LoopList.ElementAt(i).EndCSec * 10)
            {
                i++;
            }

            return i;
        }

        private LoopBackPoint? GetNextAnimationLoop()
        {
            if (playbackLoopIndex < 0 || playbackLoopIndex >= LoopList.Count)
            {
                return null;
            }

            return LoopList[playbackLoopIndex];
        }

        /// <summary>
        /// Dispatches by command type. Below brightness 1, MasterDimmable intensities are scaled
        /// and the byte cast truncates, so 255 at 0.4 becomes 102. Null outputs and unknown command
        /// types send nothing.
        /// </summary>
        private void SendLightingCommand(ILightCommand lightCommand, double brightness)
        {
            switch (lightCommand)
            {
                case DMXChannelCommand dmxChannelCommand:
                {
                    byte start = dmxChannelCommand.StartIntensity;
                    byte end = dmxChannelCommand.EndIntensity;
                    if (brightness < 1 && lightCommand.MasterDimmable)
                    {
                        start = (byte)(start * brightness);
                        end = (byte)(end * brightness);
                    }

                    outputs.OutputDMX?.UpdateAddress(dmxChannelCommand.Universe, dmxChannelCommand.Channel, dmxChannelCommand.Effect, start, end, (uint)dmxChannelCommand.Duration);
                    break;
                }

                case DMXIntensitiesCommand dmxIntensitiesCommand:
                {
                    byte[] intensityData = dmxIntensitiesCommand.IntensityData;
                    if (brightness < 1 && lightCommand.MasterDimmable)
                    {
                        // modify a copy for brightness, so the stored sequence data is sent as it is
                        // each time
                        intensityData = new byte[intensityData.Length];
                        for (int i = 0; i < intensityData.Length; i++)
                        {
                            intensityData[i] = (byte)(dmxIntensitiesCommand.IntensityData[i] * brightness);
                        }
                    }

                    outputs.OutputDMX?.UpdateUniverse(dmxIntensitiesCommand.Universe, intensityData, 0, dmxIntensitiesCommand.FirstChannel, intensityData.Length);
                    break;
                }

                case RALLEREXIntensitiesCommand rallerexIntensitiesCommand:
                {
                    byte[] intensityData = rallerexIntensitiesCommand.IntensityData;
                    if (brightness < 1 && lightCommand.MasterDimmable)
                    {
                        // modify a copy for brightness
                        intensityData = new byte[intensityData.Length];
                        for (int i = 0; i < intensityData.Length; i++)
                        {
                            intensityData[i] = (byte)(rallerexIntensitiesCommand.IntensityData[i] * brightness);
                        }
                    }

                    outputs.OutputELOR?.UpdateIntensities(rallerexIntensitiesCommand.NetworkNumber, rallerexIntensitiesCommand.UnitId, intensityData, 0, rallerexIntensitiesCommand.FirstCircuit, intensityData.Length);
                    break;
                }

                case RALLEREXCircuitCommand rallerexCircuitCommand:
                {
                    byte start = rallerexCircuitCommand.StartIntensity;
                    byte end = rallerexCircuitCommand.EndIntensity;
                    if (brightness < 1 && lightCommand.MasterDimmable)
                    {
                        start = (byte)(start * brightness);
                        end = (byte)(end * brightness);
                    }

                    // Circuits on networks marked enhanced go to OutputELOR; all others go to
                    // OutputRALLEREX.
                    if (NetworkPreferences.Instance.IsEnhanced(rallerexCircuitCommand.NetworkNumber))
                    {
                        outputs.OutputELOR?.UpdateAddress(rallerexCircuitCommand.NetworkNumber, rallerexCircuitCommand.UnitId, rallerexCircuitCommand.Circuit, rallerexCircuitCommand.Effect, start, end, (uint)rallerexCircuitCommand.Duration);
                    }
                    else
                    {
                        outputs.OutputRALLEREX?.UpdateAddress(rallerexCircuitCommand.NetworkNumber, rallerexCircuitCommand.UnitId, rallerexCircuitCommand.Circuit, rallerexCircuitCommand.Effect, start, end, (uint)rallerexCircuitCommand.Duration);
                    }

                    break;
                }
            }
        }
    }
}
