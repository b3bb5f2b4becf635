/*
 * Plays one sequence's loaded playback data by turning a stopwatch-driven clock into light
 * commands for the DMX, enhanced and standard network outputs. Play, pause, resume and stop move
 * the stopwatch and the play state. The caller then calls SendLightingCommands repeatedly, which
 * folds the elapsed time into MasterClock and sends the commands of loaded seconds that the clock
 * has passed. Seek and SyncTime reset the clock and the second and command cursor, and Seek and
 * LoadLightingData ask the base reader to load seconds starting at the current one. A static
 * MasterBrightness, shared by every instance, scales the intensities of dimmable commands.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Dts = ZenriVel.DotNetShared;
using Dtsp = ZenriVel.DotNetShared.PlaybackFile;
using Dts_s = ZenriVel.DotNetShared.Shows;
using ZenriVel.PlayerLib.Comm;

namespace ZenriVel.PlayerLib
{
    [DebuggerDisplay("{SequenceName}-{PlaybackId}")]
    internal sealed class SequencePlayInfoLegacy : Dtsp.PlaybackReader
    {
        /// <summary>
        /// Dispose is the only member here that touches the worker and its two signals: if the
        /// worker is busy, it cancels it, sets the resume signal and then blocks on the stopped
        /// signal.
        /// </summary>
        private readonly BackgroundWorker _bw;
        private readonly AutoResetEvent _bw_stoppedSignal;
        private readonly AutoResetEvent _bw_resumeSignal;
        /// <summary>
        /// Full brightness: intensities are scaled by MasterBrightness divided by this value, so
        /// 100 leaves them unchanged.
        /// </summary>
        private const int _cIntensityMax = 100;
        /// <summary>
        /// Holds only the time since it was last folded into MasterClock. Every read and change
        /// happens under lock on this object.
        /// </summary>
        private readonly Stopwatch _sw;
        /// <summary>
        /// Index into Seconds of the second being played. Seek sets it and SendLightingCommands
        /// advances it.
        /// </summary>
        private int _currentSecondIdx;
        /// <summary>
        /// Index of the next unsent command within the current second. It goes back to 0 whenever
        /// the second changes.
        /// </summary>
        private int _cmdIndex;

        /// <summary>
        /// Each instance gets a new PlaybackId. The two known sections get spaced display names,
        /// and any other section uses its enum text.
        /// </summary>
        internal SequencePlayInfoLegacy(string sequenceFilepath, string playbackFile, Dts_s.ShowSection section,
            bool lightsOffAtEnd, int runTimes, int repeatTimes,
            Dts_s.InteractiveGroup? group = null)
            : base(playbackFile)
        {
            _bw = new BackgroundWorker();
            _bw_stoppedSignal = new AutoResetEvent(false);
            _bw_resumeSignal = new AutoResetEvent(false);
            _sw = new Stopwatch();

            Filepath = sequenceFilepath;
            Section = section;
            LightsOffAtEnd = lightsOffAtEnd;
            RunTimes = runTimes;
            Group = group;
            RepeatTimes = repeatTimes;
            PlaybackId = Guid.NewGuid();
            SequenceName = Path.GetFileNameWithoutExtension(sequenceFilepath);
            SectionName = section switch
            {
                Dts_s.ShowSection.SequencesOnly => "Sequences Only",
                Dts_s.ShowSection.MainShow => "Main Show",
                _ => section.ToString()
            };
        }

        /// <summary>
        /// The copy has the same settings but a new PlaybackId, a zero clock and TimesPlayed of 0.
        /// A null Filepath is passed on as an empty string.
        /// </summary>
        internal SequencePlayInfoLegacy Copy()
        {
            return new SequencePlayInfoLegacy(Filepath ?? string.Empty, PlaybackFile, Section,
                LightsOffAtEnd, RunTimes, RepeatTimes, Group);
        }

        #region statics

        public bool IsDisposed { get; private set; } = false;

        /// <summary>
        /// Number of seconds loaded from the current second onward, by Seek when there are no
        /// animation loops and by LoadLightingData.
        /// </summary>
        public static int CacheSeconds { get; set; } = 5;

        private static int _masterBrightness = _cIntensityMax;

        /// <summary>
        /// Clamped to 0..100, so setting 150 stores 100 and setting -5 stores 0.
        /// </summary>
        public static int MasterBrightness
        {
            get => _masterBrightness;
            set => _masterBrightness = Dts.MathUtils.Clamp(value, 0, _cIntensityMax);
        }

        #endregion

        public Dts_s.InteractiveGroup? Group { get; }

        public bool LightsOffAtEnd { get; }

        public Dts_s.ShowSection Section { get; }
        public string SectionName { get; }

        public string SequenceName { get; }

        public Guid PlaybackId { get; }
        public int RunTimes { get; }
        public int RepeatTimes { get; }
        public Dts_s.TriggeredSequences? RoundRobinBumpee { get; set; }
        /// <summary>
        /// Counts each StartPlay, including the automatic restarts for repeats.
        /// </summary>
        public int TimesPlayed { get; private set; }

        public Dts.RallerexMediaState SequencePlayState { get; set; } = Dts.RallerexMediaState.Stopped;
        public string? ErrorText { get; private set; }
        public bool ErrorOccurred { get; set; }

        public bool IsSeeking { get; private set; }

        public long MasterClock { get; private set; }
        /// <summary>
        /// With MasterClock 1500 and Length 3000 this gives 0.5. It is capped at 1, and it is 0
        /// when Length is zero or negative.
        /// </summary>
        public double Position => 0 >= Length ? 0 : Math.Min(1, (double)MasterClock / Length);

        public string LogText => SectionName + ":" + Filepath;

        public DateTime StartTime { get; private set; }

        public bool WaitingForMediaToLoad { get; set; }
        /// <summary>
        /// Needs both conditions, so a sequence paused at its end does not count as ended.
        /// </summary>
        public bool HasEnded => MasterClock >= Length && SequencePlayState == Dts.RallerexMediaState.Stopped;

        #region seek

        /// <summary>
        /// Moves the cursor to the given time without sending anything. Commands earlier in the
        /// target second are skipped, not replayed.
        /// </summary>
        public void Seek(int positionMSec)
        {
            if (positionMSec < 0)
                throw new ArgumentOutOfRangeException(nameof(positionMSec));

            IsSeeking = true;

            // For 2500 ms: second 2, then commands in that second with a SendTime below 500 are
            // skipped.
            _currentSecondIdx = positionMSec / 1000;
            _cmdIndex = 0;

            SyncTime(positionMSec);

            try
            {
                // Sequences with animation loops load every second; others load only a window from
                // the target second.
                if (HasAnimationLoops)
                {
                    LoadAllSeconds();
                }
                else
                {
                    LoadSeconds(_currentSecondIdx, CacheSeconds);
                }

                // A position past the loaded data leaves _cmdIndex at 0.
                if (_currentSecondIdx < Seconds.Count)
                {
                    var nextSecondData = Seconds[_currentSecondIdx];
                    if (nextSecondData != null)
                    {
                        int millis = positionMSec % 1000;
                        while (_cmdIndex < nextSecondData.LightCommands.Count &&
                               nextSecondData.LightCommands[_cmdIndex].SendTime <
                               millis)
                        {
                            _cmdIndex++; //keep skipping forwards til reach next command to send
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorOccurred = true;
                ErrorText = ex.Message;
            }
            finally
            {
                IsSeeking = false;
            }
        }

        public void Clear()
        {
            ClearSeconds(0, Seconds.Count);
        }

        #endregion

        #region playback

        /// <summary>
        /// Sets MasterClock outright and zeroes the stopwatch, so the next SendLightingCommands
        /// counts time only from here.
        /// </summary>
        public void SyncTime(int milliseconds)
        {
            lock (_sw)
            {
                MasterClock = milliseconds;
                // A paused or stopped clock stays stopped, so a seek does not set it running.
                if (_sw.IsRunning)
                    _sw.Restart();
                else
                    _sw.Reset();
            }
        }

        public void StartPlay(int startMilliseconds = 0)
        {
            // Seek restarts a running stopwatch before loading data. Restarting it again below keeps
            // the loading time from counting as played time.
            Seek(startMilliseconds);
            // Counted before the state changes, so the repeat check at the end of the sequence
            // sees this play.
            TimesPlayed++;
#pragma warning disable LORXXX007
            StartTime = DateTime.UtcNow;
#pragma warning restore LORXXX007
            SequencePlayState = Dts.RallerexMediaState.Playing;
            MasterClock = startMilliseconds;
            lock (_sw)
            {
                _sw.Restart();
            }
        }

        /// <summary>
        /// Stopping also makes SendLightingCommands return false on its next call. Lights are
        /// switched off only when LightsOffAtEnd was requested.
        /// </summary>
        public void StopPlay()
        {
            SequencePlayState = Dts.RallerexMediaState.Stopped;
            lock (_sw)
            {
                _sw.Stop();
            }

            if (LightsOffAtEnd)
            {
                SendLightsOff();
            }
        }

        /// <summary>
        /// Only the stopwatch stops. MasterClock keeps its value, so ResumePlay continues from the
        /// same position.
        /// </summary>
        public void PausePlay()
        {
            SequencePlayState = Dts.RallerexMediaState.Paused;
            lock (_sw)
            {
                _sw.Stop();
            }
        }

        public void ResumePlay()
        {
            SequencePlayState = Dts.RallerexMediaState.Playing;
            lock (_sw)
            {
                _sw.Start();
            }
        }

        /// <summary>
        /// Dispatches on the command type. With brightness 50, a dimmable intensity of 200 becomes
        /// 200*50/100 = 100; non-dimmable commands and full brightness leave values as stored.
        /// </summary>
        private static void DoSendCommand(Dtsp.ILightCommand cmd)
        {
            if (cmd is Dtsp.DMXChannelCommand dmxCmd)
            {
                int intensity = dmxCmd.StartIntensity;
                int endIntensity = dmxCmd.EndIntensity;
                if (MasterBrightness < _cIntensityMax && cmd.MasterDimmable)
                {
                    intensity = (intensity * MasterBrightness) / _cIntensityMax;
                    endIntensity = (endIntensity * MasterBrightness) / _cIntensityMax;
                }

                Outputs.Instance.OutputDMX?.UpdateAddress(dmxCmd.Universe, dmxCmd.Channel, dmxCmd.Effect,
                    (byte)intensity, (byte)endIntensity, (uint)dmxCmd.Duration);
                return;
            }

            if (cmd is Dtsp.DMXIntensitiesCommand dmxIntCmd)
            {
                var intensityData = dmxIntCmd.IntensityData;
                if (MasterBrightness < _cIntensityMax && cmd.MasterDimmable)
                {
                    // Scaled into a new array: loaded seconds are kept and replayed, so scaling the
                    // command's own data would dim it again on every pass.
                    intensityData = new byte[intensityData.Length];
                    for (int i = 0; i < dmxIntCmd.IntensityData.Length; i++)
                    {
                        intensityData[i] =
                            (byte)((dmxIntCmd.IntensityData[i] * MasterBrightness) / _cIntensityMax);
                    }
                }

                // The length passed is the command's own data length, which matches the scaled
                // array because that array is made with the same size.
                Outputs.Instance.OutputDMX?.UpdateUniverse(dmxIntCmd.Universe, intensityData, 0,
                    dmxIntCmd.FirstChannel, dmxIntCmd.IntensityData.Length);
                return;
            }

            if (cmd is Dtsp.RALLEREXIntensitiesCommand rallerexIntCmd)
            {
                var intensityData = rallerexIntCmd.IntensityData;
                if (MasterBrightness < _cIntensityMax && cmd.MasterDimmable)
                {
                    intensityData = new byte[intensityData.Length];
                    for (int i = 0; i < rallerexIntCmd.IntensityData.Length; i++)
                    {
                        intensityData[i] =
                            (byte)((rallerexIntCmd.IntensityData[i] * MasterBrightness) / _cIntensityMax);
                    }
                }

                Outputs.Instance.OutputELOR?.UpdateIntensities(rallerexIntCmd.NetworkNumber,
                    rallerexIntCmd.UnitId, intensityData, 0, rallerexIntCmd.FirstCircuit,
                    rallerexIntCmd.IntensityData.Length);
                return;
            }

            // Command types other than the four handled here are ignored.
            if (cmd is not Dtsp.RALLEREXCircuitCommand circCmd)
                return;

            int circ_intensity = circCmd.StartIntensity;
            int circ_endIntensity = circCmd.EndIntensity;
            if (MasterBrightness < _cIntensityMax && cmd.MasterDimmable)
            {
                circ_intensity = (circ_intensity * MasterBrightness) / _cIntensityMax;
                circ_endIntensity = (circ_endIntensity * MasterBrightness) / _cIntensityMax;
            }

            //if it is known that we are talking to a enhanced controller, update using elor
            if (Dts.NetworkPreferences.Instance.IsEnhanced(circCmd.NetworkNumber))
            {
                Outputs.Instance.OutputELOR?.UpdateAddress(circCmd.NetworkNumber, circCmd.UnitId,
                    circCmd.Circuit, circCmd.Effect, (byte)circ_intensity, (byte)circ_endIntensity,
                    (uint)circCmd.Duration);
            }
            else
            {
                //else we want to use the RALLEREX object that is optimized for speed for updating
                Outputs.Instance.OutputRALLEREX?.UpdateAddress(circCmd.NetworkNumber, circCmd.UnitId, circCmd.Circuit,
                    circCmd.Effect, (byte)circ_intensity, (byte)circ_endIntensity, (uint)circCmd.Duration);
            }
        }

        /// <summary>
        /// Call this in a loop while (play... etc.)
        /// </summary>
        public bool SendLightingCommands()
        {
            // Returns false once stopped or after a load error, which tells the caller's loop to
            // end.
            if (ErrorOccurred || SequencePlayState == Dts.RallerexMediaState.Stopped)
                return false;

            lock (_sw)
            {
                // While paused, nothing is sent and true is returned so the caller keeps looping.
                if (!_sw.IsRunning)
                    return SequencePlayState != Dts.RallerexMediaState.Stopped;

                // Elapsed time is added to MasterClock and the stopwatch restarted, so each
                // interval is counted once.
                _sw.Stop();
                MasterClock += _sw.ElapsedMilliseconds;
                _sw.Restart();
            }

            Dtsp.OneSecond? nextSecondData;
            int commandsSent = 0;
            int clockSecond = (int)(MasterClock / 1000);
            int millis = (int)(MasterClock % 1000);
            // Making sure that we go in this while loop AT LEAST once, but... not skip the whole second somehow OR go past the end...
            while (_currentSecondIdx < clockSecond && _currentSecondIdx < Seconds.Count)
            {
                nextSecondData = Seconds[_currentSecondIdx];
                if (nextSecondData != null)
                {
                    while (_cmdIndex < nextSecondData.LightCommands.Count)
                    {
                        DoSendCommand(nextSecondData.LightCommands[_cmdIndex]);
                        _cmdIndex++;
                        commandsSent++;
                    }
                }

                _currentSecondIdx++;
                _cmdIndex = 0;
            }

            // Within the current second, only commands with a SendTime below the clock's
            // milliseconds are sent. With a clock of 3400 ms, the whole of any earlier unsent
            // seconds goes out first, then second 3 up to 400 ms.
            if (_currentSecondIdx == clockSecond && _currentSecondIdx < Seconds.Count)
            {
                nextSecondData = Seconds[_currentSecondIdx];
                if (nextSecondData != null)
                {
                    while (_cmdIndex < nextSecondData.LightCommands.Count &&
                           nextSecondData.LightCommands[_cmdIndex].SendTime < millis)
                    {
                        DoSendCommand(nextSecondData.LightCommands[_cmdIndex]);
                        _cmdIndex++; //keep skipping forwards til reach next command to send
                        commandsSent++;
                    }
                }
            }

            // Repeat check: with RepeatTimes 3, the first end sees TimesPlayed 1 and restarts, the
            // next sees 2 and restarts, and at 3 the sequence stops, giving three plays.
            if (MasterClock >= Length)
            {
                if ((TimesPlayed % RepeatTimes) != 0)
                {
                    StartPlay(0);
                }
                else
                {
                    StopPlay();
                }
            }

            // A frame is sent on every call, even when no command was sent.
            Outputs.Instance.SendFrame();

            return SequencePlayState != Dts.RallerexMediaState.Stopped;
        }

        /// <summary>
        /// Sends the base reader's lights-off commands through the same path, so master dimming
        /// applies to them as well.
        /// </summary>
        public void SendLightsOff()
        {
            foreach (var cmd in LightsOff.LightCommands)
            {
                DoSendCommand(cmd);
            }
        }

        /// <summary>
        /// Skipped while a seek is in progress, because Seek does its own loading. Errors are
        /// recorded in the same way as in Seek.
        /// </summary>
        public void LoadLightingData()
        {
            if (IsSeeking)
                return;

            try
            {
                LoadSeconds(_currentSecondIdx, CacheSeconds);
            }
            catch (Exception ex)
            {
                ErrorOccurred = true;
                ErrorText = ex.Message;
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// The IsDisposed guard stops the signals and worker from being released twice, while
        /// base.Dispose is still called on every call.
        /// </summary>
        public override void Dispose()
        {
            if (!IsDisposed)
            {
                if (_bw.IsBusy)
                {
                    _bw.CancelAsync();
                    _bw_resumeSignal.Set();
                    _bw_stoppedSignal.WaitOne();
                }

                _bw_resumeSignal.Dispose();
                _bw_stoppedSignal.Dispose();

                _bw.Dispose();
                IsDisposed = true;
            }

            base.Dispose();
        }

        #endregion
    }
}
