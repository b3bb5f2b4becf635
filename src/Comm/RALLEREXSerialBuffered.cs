/*
 * Collects lighting commands per unit in 16-channel groups and keeps only the newest command per
 * channel. CmdBlockCommit then packs every queued command into one serial burst. While packing,
 * GetCommandBlock merges channels that carry identical commands into bitmap commands and repeats
 * passes until the queue is drained. Input triggers are polled on the same path: a 100 ms timer
 * only raises a flag, and the next commit polls one registered unit in round-robin order and
 * raises InputTrigger. Callers queue with AddLightingCommand or SendLightingCommand, then must
 * call CmdBlockCommit for anything to be transmitted or any trigger to be checked.
 */
using System.Timers;
using ZenriVel.DotNetShared;
using ZenriVel.DotNetShared.Shows;
using Microsoft.Extensions.Logging;
using Timer = System.Timers.Timer;
// ReSharper disable InconsistentNaming

namespace ZenriVel.PlayerLib.Comm;

/// <summary>
/// Serial buffers can help RALLEREX units keep up with the command traffic from the PC.
/// It takes a collection of common commands and packs them into an single packet and then sends
/// this packet in a single burst into the unit.
/// </summary>
/// <remarks>
/// This class is responsible for receiving new commands and storing only the latest command for each channel.
/// The location of each command is stored in a array of ChannelGroups (there might be 16 ChannelGroups for a 256 channel unit for example)
/// A simple queue logs those ChannelGroups with new commands in them.
/// When it is time to send the command, the queues are traversed and, the command that applies are grouped together and optimized.
/// </remarks>
[System.Reflection.Obfuscation(Exclude = false, Feature = "preset(maximum)")]
public class RALLEREXSerialBuffered : IDisposable
{
	/// <summary>
	/// An input that stays on is reported again once more than this long has passed since its last
	/// recorded change.
	/// </summary>
	private static readonly TimeSpan MinTriggerInterval = TimeSpan.FromSeconds(5);
	/// <summary>
	/// Six zero bytes are written between two consecutive commands to the same unit unless
	/// ShortMsgs is set.
	/// </summary>
	private static readonly byte[] Filler = new byte[6];
	/// <summary>
	/// Size of each unit's trigger array. Input numbers 1–32 map to slots 0–31, which matches the
	/// at most 4 input bytes × 8 bits a poll reply can carry.
	/// </summary>
	public const int MaxTriggersPerUnit = 32;
	/// <summary>
	/// 64 groups × 16 channels gives 1024 circuits per unit; commands for higher circuits are
	/// discarded.
	/// </summary>
	private const int ChannelGroupIndexSize = 64;
	private const int ChannelsPerGroup = 16;
	/// <summary>
	/// One bit per channel of a group: channel n sets bit n%8 of byte n/8.
	/// </summary>
	private const int BitmapBytes = 2;

	public event EventHandler<Trigger>? InputTrigger;

	private readonly RALLEREXSerialBase? serial;
	private readonly byte networkNumber;
	/// <summary>
	/// Indexed by unit id and group index. Groups are created on first use and never removed, so
	/// they also keep each channel's last intensity for suppressing duplicate sets.
	/// </summary>
	private readonly ChannelGroup[,] cgi = new ChannelGroup[256, ChannelGroupIndexSize];
	private Timer? triggerTimer;
	/// <summary>
	/// Groups that have pending commands, each held once, in the order they first received a
	/// command; emptied at the end of every GetCommandBlock.
	/// </summary>
	private readonly List<ChannelGroup> commandQueue = new();
	private readonly List<UnitTriggerInfo> triggerList = new();
	private int lastTriggerUnitChecked;
	/// <summary>
	/// Set from the timer's Elapsed callback and consumed by CmdBlockCommit.
	/// </summary>
	private bool needToCheckTriggers;
	private int sendPollErrorCount;

	/// <param name="serial">The RALLEREX network which will send and receive commands</param>
	/// <param name="oldMCP">True if the network consists of V1 network cards.</param>
	public RALLEREXSerialBuffered(RALLEREXSerialBase? serial, byte networkNumber, bool oldMCP)
	{
		this.serial = serial;
		this.networkNumber = networkNumber;
		NewCards = !oldMCP;
		ShortMsgs = false;
		ILogger<RALLEREXSerialBuffered> logger = Global.LogFactory.CreateLogger<RALLEREXSerialBuffered>();
		if (oldMCP)
		{
			if (logger != null)
			{
				logger.LogInformation($"{"RALLEREXSerialBuffered"}: RALLEREX net {networkNumber} initialized with Old MCP true");
			}
		}
		PollTimeout = TimeSpan.FromMilliseconds(100);
	}

	public bool NewCards { get; }

	public TimeSpan PollTimeout { get; set; }

	public bool ForceIntensityCommands { get; set; }

	public bool ShortMsgs { get; set; }

	/// <summary>
	/// While the port is closed, the first 11 calls just count and return null. After that, a
	/// reconnect is attempted; on failure the count restarts, and on success the poll proceeds. The
	/// count is also reset whenever DoPoll returns null.
	/// </summary>
	public byte[]? SendPoll(byte unitId, byte pollType)
	{
		if (serial == null)
			return null;
		if (!serial.IsOpen)
		{
			if (sendPollErrorCount > 10)
			{
				try
				{
					serial.Reconnect();
				}
				catch (Exception)
				{
					sendPollErrorCount = 0;
					return null;
				}
			}
			else
			{
				++sendPollErrorCount;
				return null;
			}
		}
		byte[]? reply = serial.DoPoll(unitId, pollType, PollTimeout, 10);
		if (reply == null)
			sendPollErrorCount = 0;
		return reply;
	}

	public void AddLightingCommand(
		byte unit,
		int circuit,
		ChannelEffectEnum effectType,
		int durationCSec,
		byte startIntensity,
		byte endIntensity)
	{
		// Circuits arrive 1-based; everything below uses 0-based channels.
		--circuit;
		// The clamp keeps fadeTime at least 1, so the fadeTime * 12 divisor in ComputeFadeParms is
		// never zero.
		byte fadeTime = (byte) Math.Clamp(durationCSec.Div10(), 1, 254);
		// EffectNormal intensities are percentages. EffectOn intensities are 0–255: a steady value
		// goes out as a DMX command, while a fade is rescaled to percent, e.g. 128 → 12800/255 =
		// 50. Unlisted effect types queue nothing.
		switch (effectType)
		{
			case ChannelEffectEnum.EffectNormal:
				if (startIntensity == endIntensity)
				{
					CmdSetIntensity(unit, circuit, startIntensity);
					break;
				}
				CmdFade(unit, circuit, fadeTime, startIntensity, endIntensity);
				break;
			case ChannelEffectEnum.EffectOn:
				if (startIntensity == endIntensity)
				{
					CmdSetDMXIntensity(unit, circuit, startIntensity);
					break;
				}
				CmdFade(unit, circuit, fadeTime, (byte)(startIntensity * 100 / 255), (byte)(endIntensity * 100 / 255));
				break;
			case ChannelEffectEnum.EffectShimmer:
				CmdSetShimmerTwinkle(CtlCommands.cCmdSetShimmer, unit, circuit, fadeTime, startIntensity, endIntensity);
				break;
			case ChannelEffectEnum.EffectTwinkle:
				CmdSetShimmerTwinkle(CtlCommands.cCmdSetTwinkle, unit, circuit, fadeTime, startIntensity, endIntensity);
				break;
		}
	}

	public void SendLightingCommand(
		byte unit,
		int circuit,
		ChannelEffectEnum effectType,
		int duration,
		byte startIntensity,
		byte endIntensity)
	{
		// Unlike AddLightingCommand, nothing is queued while the port is closed or missing.
		if (serial == null || !serial.IsOpen)
			return;
		AddLightingCommand(unit, circuit, effectType, duration, startIntensity, endIntensity);
	}

	public void SendHeartBeat()
	{
		if (serial == null)
			return;
		serial.SendHeartBeat();
	}

	/// <summary>
	/// Only queues intensity-0 commands, up to ChanCount, for groups that already exist. Channels
	/// whose cached intensity is already 0 are skipped unless ForceIntensityCommands is set, and
	/// nothing is sent until the next commit.
	/// </summary>
	public void LightsOff()
	{
		int lastUnit = cgi.GetUpperBound(0);
		int lastGroup = cgi.GetUpperBound(1);
		for (int unit = cgi.GetLowerBound(0); unit <= lastUnit; ++unit)
		{
			for (int groupIndex = cgi.GetLowerBound(1); groupIndex <= lastGroup; ++groupIndex)
			{
				ChannelGroup channelGroup = cgi[unit, groupIndex];
				if (channelGroup != null)
				{
					int firstChannel = channelGroup.GroupOffset * ChannelsPerGroup;
					for (int index = 0; index < channelGroup.ChanCount; ++index)
						CmdSetIntensity(channelGroup.UnitId, firstChannel + index, 0);
				}
			}
		}
	}

	/// <summary>
	/// The layout is [0, unit, 8, value, channel bytes…, 0], with value raised to at least 1. For a
	/// one-byte channel the array is 6 long, so the trailing zero overwrites the byte1 just
	/// written. No intensity is passed, so the default 255 exempts this command from duplicate
	/// suppression.
	/// </summary>
	private void CmdSetDMXIntensity(byte unit, int circuit, byte intensity255)
	{
		int byteCount;
		byte byte0;
		byte byte1;
		ComputeChannelParms(circuit, out byteCount, out byte0, out byte1);
		int length = 5 + byteCount;
		byte[] origCommand = new byte[length];
		origCommand[0] = 0;
		origCommand[1] = unit;
		origCommand[2] = 8;
		origCommand[3] = Math.Max((byte) 1, intensity255);
		origCommand[4] = byte0;
		origCommand[5] = byte1;
		origCommand[length - 1] = 0;
		FinishLightingCommand(unit, circuit, origCommand, 4);
	}

	/// <summary>
	/// Both intensities are converted with ComputeIntensityParm before the rate is derived from
	/// them. The channel bytes start at 7, and for a one-byte channel the trailing zero overwrites
	/// index 8.
	/// </summary>
	private void CmdFade(byte unit, int circuit, int fadeTime, byte startIntensity100, byte endIntensity100)
	{
		int byteCount;
		byte byte0;
		byte byte1;
		ComputeChannelParms(circuit, out byteCount, out byte0, out byte1);
		byte startIntensityParm = ComputeIntensityParm(startIntensity100);
		byte endIntensityParm = ComputeIntensityParm(endIntensity100);
		byte param0;
		byte param1;
		ComputeFadeParms(startIntensityParm, endIntensityParm, fadeTime, out param0, out param1);
		int length = 8 + byteCount;
		byte[] origCommand = new byte[length];
		origCommand[0] = 0;
		origCommand[1] = unit;
		origCommand[2] = 4;
		origCommand[3] = startIntensityParm;
		origCommand[4] = endIntensityParm;
		origCommand[5] = param0;
		origCommand[6] = param1;
		origCommand[7] = byte0;
		origCommand[8] = byte1;
		origCommand[length - 1] = 0;
		FinishLightingCommand(unit, circuit, origCommand, 7);
	}

	/// <summary>
	/// This is the only command that passes its percentage to FinishLightingCommand. That enables
	/// duplicate suppression and lets 0/100 values feed the set-lights bitmap in GetStats.
	/// </summary>
	private void CmdSetIntensity(byte unit, int circuit, byte intensity100)
	{
		int byteCount;
		byte byte0;
		byte byte1;
		ComputeChannelParms(circuit, out byteCount, out byte0, out byte1);
		int length = 5 + byteCount;
		byte[] origCommand = new byte[length];
		origCommand[0] = 0;
		origCommand[1] = unit;
		origCommand[2] = 3;
		origCommand[3] = ComputeIntensityParm(intensity100);
		origCommand[4] = byte0;
		origCommand[5] = byte1;
		origCommand[length - 1] = 0;
		FinishLightingCommand(unit, circuit, origCommand, 4, intensity100);
	}

	/// <summary>
	/// Builds one of three forms: a fading form of 11 bytes, a steady level below 100% of 8 bytes,
	/// or a bare form for full level. The channel bytes always sit at 3, and the two fixed-length
	/// forms always include byte1, even for channels below 64.
	/// </summary>
	private void CmdSetShimmerTwinkle(
		CtlCommands command,
		byte unit,
		int circuit,
		int fadeTime,
		byte startIntensity100,
		byte endIntensity100)
	{
		int byteCount;
		byte byte0;
		byte byte1;
		ComputeChannelParms(circuit, out byteCount, out byte0, out byte1);
		if (startIntensity100 != endIntensity100)
		{
			byte startIntensityParm = ComputeIntensityParm(startIntensity100);
			byte endIntensityParm = ComputeIntensityParm(endIntensity100);
			byte param0;
			byte param1;
			ComputeFadeParms(startIntensityParm, endIntensityParm, fadeTime, out param0, out param1);
			byte[] commandBytes = new byte[11]
			{
				(byte) 0,
				unit,
				(byte) command,
				byte0,
				byte1,
				(byte) 4,
				startIntensityParm,
				endIntensityParm,
				param0,
				param1,
				(byte) 0
			};
			FinishLightingCommand(unit, circuit, commandBytes, 3);
		}
		else if (startIntensity100 < 100)
		{
			byte[] commandBytes = new byte[8]
			{
				(byte) 0,
				unit,
				(byte) command,
				byte0,
				byte1,
				(byte) 3,
				ComputeIntensityParm(startIntensity100),
				(byte) 0
			};
			FinishLightingCommand(unit, circuit, commandBytes, 3);
		}
		else
		{
			// Bare form: for a one-byte channel the length is 5, so the trailing zero overwrites
			// byte1.
			int length = 4 + byteCount;
			byte[] commandBytes = new byte[length];
			commandBytes[0] = 0;
			commandBytes[1] = unit;
			commandBytes[2] = (byte) command;
			commandBytes[3] = byte0;
			commandBytes[4] = byte1;
			commandBytes[length - 1] = 0;
			FinishLightingCommand(unit, circuit, commandBytes, 3);
		}
	}

	/// <summary>
	/// Triggers are polled only after the block is transmitted, so the poll never interleaves with
	/// queued lighting data.
	/// </summary>
	public void CmdBlockCommit()
	{
		if (serial == null)
			return;
		byte[] commandBlock = GetCommandBlock();
		if (commandBlock.Length != 0)
			serial.XmitData(commandBlock);
		if (needToCheckTriggers)
		{
			CheckTrigger();
			needToCheckTriggers = false;
		}
	}

	/// <summary>
	/// Each pass visits every queued group. A group ending up with no commands is skipped, and a
	/// group with a single command, or whose unit id is 251–254, has its commands written raw. Any
	/// pass that leaves commands of another kind behind forces a further pass. Every pass clears at
	/// least one command, so the loop ends.
	/// </summary>
	public byte[] GetCommandBlock()
	{
		using MemoryStream memoryStream = new MemoryStream();
		int lastUnitId = 0;
		bool anotherPass;
		do
		{
			anotherPass = false;
			foreach (ChannelGroup channelGroup in commandQueue)
			{
				byte unitId = channelGroup.UnitId;
				byte[] setLightsBitmap = new byte[BitmapBytes];
				bool setLightsOk;
				bool moreThanOneCommandType;
				int commandCount;
				int firstIndex;
				channelGroup.GetStats(setLightsBitmap, out setLightsOk, out moreThanOneCommandType, out commandCount, out firstIndex);
				if (commandCount > 1 && (unitId < (byte) 251 || unitId == byte.MaxValue))
				{
					byte[] firstCommand = channelGroup.GetChannelCommand(firstIndex);
					byte channelOffset = channelGroup.GetChannelOffset(firstIndex);
					// Every cached intensity in the group is 0 or 100. The whole group is
					// therefore replaced by one command with opcode 1 and a bitmap of the 100%
					// channels, with no options. On old cards this needs a nonzero low bitmap
					// byte.
					if (setLightsOk && (NewCards || setLightsBitmap.Length == 1 || setLightsBitmap[0] != (byte)0))
					{
						firstCommand[2] = (byte)1;
						byte[] bitMapCommand = CreateBitMapCommand(firstCommand, setLightsBitmap, 3, 0, channelGroup.GroupOffset);
						memoryStream.Write(bitMapCommand, 0, bitMapCommand.Length);
						channelGroup.ClearAllChannels();
						continue;
					}
					if (firstIndex < 0)
						continue;
					int mergedCount = 0;
					byte[] bitmap = new byte[BitmapBytes];
					// Old cards can only merge when the first command is on channels 0–7.
					if (firstIndex < 8 || NewCards)
					{
						for (int channel = firstIndex + 1; channel < channelGroup.ChanCount; ++channel)
						{
							// With ShortMsgs and mixed command kinds, at most four channels are
							// merged into one command.
							if (mergedCount == 4 & moreThanOneCommandType && ShortMsgs)
								break;
							if (channelGroup.HasChannelCommand(channel))
							{
								if (channelGroup.CompareCommands(channel, firstIndex))
								{
									channelGroup.ClearChannel(channel);
									if (mergedCount == 0)
										SetBit(bitmap, firstIndex);
									SetBit(bitmap, channel);
									++mergedCount;
								}
								else
									moreThanOneCommandType = true;
							}
						}
					}
					if (mergedCount > 0)
					{
						// The options are the bytes after the two channel bytes. For the 11-byte
						// fading shimmer form with offset 3, that is 6 bytes copied from index 5.
						int optionsLen = firstCommand.Length - channelOffset - 2;
						byte[] bitMapCommand = CreateBitMapCommand(firstCommand, bitmap, channelOffset, optionsLen, channelGroup.GroupOffset);
						// Only group-0 commands take part in filler spacing. A command for a
						// higher group resets lastUnitId, so the next command is never preceded by
						// filler.
						if (channelGroup.GroupOffset == 0)
						{
							if (lastUnitId == unitId && !ShortMsgs)
								memoryStream.Write(Filler, 0, Filler.Length);
							lastUnitId = unitId;
						}
						else
							lastUnitId = -1;
						memoryStream.Write(bitMapCommand, 0, bitMapCommand.Length);
					}
					else
					{
						// The unmerged command is sent alone, and another pass is forced to handle
						// the remaining channels.
						moreThanOneCommandType = true;
						if (lastUnitId == unitId && !ShortMsgs)
							memoryStream.Write(Filler, 0, Filler.Length);
						lastUnitId = unitId;
						memoryStream.Write(firstCommand, 0, firstCommand.Length);
					}
					channelGroup.ClearChannel(firstIndex);
					if (!moreThanOneCommandType)
						continue;
					anotherPass = true;
					continue;
				}
				if (commandCount > 0)
				{
					if (lastUnitId == unitId && !ShortMsgs)
						memoryStream.Write(Filler, 0, Filler.Length);
					lastUnitId = unitId;
					channelGroup.SendAllChannelCommands(memoryStream);
				}
			}
		}
		while (anotherPass);
		byte[] commandBlock = Array.Empty<byte>();
		if (memoryStream.Length > 0L)
		{
			// A zero byte terminates a non-empty block.
			memoryStream.WriteByte((byte)0);
			commandBlock = memoryStream.ToArray();
		}
		commandQueue.Clear();
		return commandBlock;
	}

	/// <summary>
	/// inputNumber is 1-based. LastChangeTime starts at MinValue, so the first poll that sees the
	/// input on raises the event. The timer is created once and restarted on every registration.
	/// </summary>
	public void RegisterTrigger(byte unitId, short inputNumber, string name)
	{
		UnitTriggerInfo unitTriggerInfo = triggerList.FirstOrDefault(u => u.UnitId == unitId);
		if (unitTriggerInfo == null)
		{
			unitTriggerInfo = new UnitTriggerInfo(unitId);
			triggerList.Add(unitTriggerInfo);
		}
		int index = inputNumber - 1;
		if (index < 0 || index >= unitTriggerInfo.Triggers.Length)
			return;
		InputTriggerClass triggerClass = new InputTriggerClass(name)
		{
			Active = true,
			LastChangeTime = DateTime.MinValue
		};
		unitTriggerInfo.Triggers[index] = triggerClass;
		if (triggerTimer == null)
		{
			triggerTimer = new Timer(100.0)
			{
				AutoReset = true
			};
			triggerTimer.Elapsed += TriggerTimer_Elapsed;
		}
		triggerTimer.Start();
	}

	public void ClearTrigger(byte unitId, short inputNumber)
	{
		UnitTriggerInfo unitTriggerInfo = triggerList.FirstOrDefault(u => u.UnitId == unitId);
		if (unitTriggerInfo == null)
			return;
		int index = inputNumber - 1;
		if (index < 0 || index >= unitTriggerInfo.Triggers.Length)
			return;
		unitTriggerInfo.Triggers[index] = null;
		// A unit entry is dropped once it has no active trigger, and the timer is disposed when no
		// units remain.
		if (!unitTriggerInfo.Triggers.Any(triggerInfo => triggerInfo != null && triggerInfo.Active))
			triggerList.Remove(unitTriggerInfo);
		if (triggerList.Count != 0)
			return;
		ClearTriggerTimer();
		needToCheckTriggers = false;
		lastTriggerUnitChecked = 0;
	}

	public void ClearTriggers()
	{
		ClearTriggerTimer();
		needToCheckTriggers = false;
		lastTriggerUnitChecked = 0;
		triggerList.Clear();
	}

	/// <summary>
	/// Sets the cached intensity to 0. A following set to any nonzero percentage is then queued,
	/// while a set to 0 is still suppressed unless forced.
	/// </summary>
	public void ResetCachedIntensity(byte unitId, int circuit)
	{
		--circuit;
		int groupIndex = circuit / ChannelsPerGroup;
		int channelIndex = circuit % ChannelsPerGroup;
		if (groupIndex >= ChannelGroupIndexSize)
			return;
		ChannelGroup? channelGroup = cgi[unitId, groupIndex];
		channelGroup?.ResetIntensity(channelIndex);
	}

	public void Dispose()
	{
		ClearTriggerTimer();
		InputTrigger = null;
		serial?.Dispose();
	}

	/// <summary>
	/// Exceptions from handlers are swallowed, so they cannot abort the CmdBlockCommit that is
	/// polling.
	/// </summary>
	protected void OnInputTrigger(Trigger trigger)
	{
		try
		{
			EventHandler<Trigger>? inputTrigger = InputTrigger;
			if (inputTrigger == null)
				return;
			inputTrigger(this, trigger);
		}
		catch (Exception)
		{
		}
	}

	/// <summary>
	/// The default intensity 255 is above 100, so callers that omit it are never suppressed as
	/// duplicates.
	/// </summary>
	private void FinishLightingCommand(
		byte unitId,
		int channel,
		byte[] commandBytes,
		byte chanOffset,
		byte intensity = 255)
	{
		int groupIndex = channel / ChannelsPerGroup;
		int channelIndex = channel % ChannelsPerGroup;
		if (groupIndex >= ChannelGroupIndexSize)
			return;
		ChannelGroup channelGroup = cgi[unitId, groupIndex];
		if (channelGroup == null)
		{
			channelGroup = new ChannelGroup(unitId, groupIndex);
			cgi[unitId, groupIndex] = channelGroup;
		}
		channelGroup.AddBlockedCommand(channelIndex, intensity, commandBytes, chanOffset, ForceIntensityCommands);
		// A group is queued at most once however many of its channels change before a commit.
		if (commandQueue.Contains(channelGroup))
			return;
		commandQueue.Add(channelGroup);
	}

	/// <summary>
	/// Example: index 9 sets mask 0x02 in byte 1.
	/// </summary>
	private static void SetBit(byte[] bytes, int index)
	{
		int byteIndex = index / 8;
		int bit = index % 8;
		byte mask = (byte) (1 << bit);
		bytes[byteIndex] |= mask;
	}

	/// <summary>
	/// Copies the command header up to chanOffset, then the channel-info bytes, then any options.
	/// For groups above 0 a group byte comes first: group + 0xC0 if both bitmap halves are empty, +
	/// 0x80 if only the high half is present, + 0x40 if only the low half is present, or the bare
	/// group number if both are present. The present halves follow. When options exist, the halves
	/// always take two bytes and an absent half is filled with 136. The info type is ORed into
	/// command byte 2.
	/// </summary>
	private static byte[] CreateBitMapCommand(
		byte[] origCommand,
		byte[] bitmap,
		int chanOffset,
		int optionsLen,
		int channelGroup)
	{
		CtlChannelInfoType controllerInfoType;
		byte[] bitMapCommand;
		int optionsOffset = 0;
		int origOptionsOffset = chanOffset + 2;
		// Example: group 2 with bitmap {0, 0x03} and no options gives 0x82 followed by 0x03.
		if (channelGroup > 0)
		{
			controllerInfoType = CtlChannelInfoType.cChanInfoMultiMap;
			if (optionsLen > 1)
			{
				optionsOffset = chanOffset + 3;
				bitMapCommand = new byte[optionsOffset + optionsLen];
				if (bitmap[0] == 0 && bitmap[1] == 0)
				{
					bitMapCommand[chanOffset] = (byte) (channelGroup + 0xC0);
					bitMapCommand[chanOffset + 1] = (byte) 136;
					bitMapCommand[chanOffset + 2] = (byte) 136;
				}
				else if (bitmap[0] == 0)
				{
					bitMapCommand[chanOffset] = (byte) (channelGroup + 0x80);
					bitMapCommand[chanOffset + 1] = bitmap[1];
					bitMapCommand[chanOffset + 2] = (byte) 136;
				}
				else if (bitmap[1] == 0)
				{
					bitMapCommand[chanOffset] = (byte) (channelGroup + 0x40);
					bitMapCommand[chanOffset + 1] = bitmap[0];
					bitMapCommand[chanOffset + 2] = (byte) 136;
				}
				else
				{
					bitMapCommand[chanOffset] = (byte) channelGroup;
					bitMapCommand[chanOffset + 1] = bitmap[0];
					bitMapCommand[chanOffset + 2] = bitmap[1];
				}
			}
			else if (bitmap[0] == 0 && bitmap[1] == 0)
			{
				bitMapCommand = new byte[chanOffset + 1];
				bitMapCommand[chanOffset] = (byte) (channelGroup + 0xC0);
			}
			else if (bitmap[0] == 0)
			{
				bitMapCommand = new byte[chanOffset + 2];
				bitMapCommand[chanOffset] = (byte) (channelGroup + 0x80);
				bitMapCommand[chanOffset + 1] = bitmap[1];
			}
			else if (bitmap[1] == 0)
			{
				bitMapCommand = new byte[chanOffset + 2];
				bitMapCommand[chanOffset] = (byte) (channelGroup + 0x40);
				bitMapCommand[chanOffset + 1] = bitmap[0];
			}
			else
			{
				bitMapCommand = new byte[chanOffset + 3];
				bitMapCommand[chanOffset] = (byte) channelGroup;
				bitMapCommand[chanOffset + 1] = bitmap[0];
				bitMapCommand[chanOffset + 2] = bitmap[1];
			}
		}
		else if (optionsLen > 1)
		{
			optionsOffset = chanOffset + 2;
			bitMapCommand = new byte[optionsOffset + optionsLen];
			if (bitmap[0] == 0 && bitmap[1] == 0)
			{
				controllerInfoType = CtlChannelInfoType.cChanInfoNoMap;
				bitMapCommand[chanOffset] = (byte) 136;
				bitMapCommand[chanOffset + 1] = (byte) 136;
			}
			else if (bitmap[0] == 0)
			{
				controllerInfoType = CtlChannelInfoType.cChanInfoMap1;
				bitMapCommand[chanOffset] = bitmap[1];
				bitMapCommand[chanOffset + 1] = (byte) 136;
			}
			else if (bitmap[1] == 0)
			{
				controllerInfoType = CtlChannelInfoType.cChanInfoMap0;
				bitMapCommand[chanOffset] = bitmap[0];
				bitMapCommand[chanOffset + 1] = (byte) 136;
			}
			else
			{
				controllerInfoType = CtlChannelInfoType.cChanInfoMap0Map1;
				bitMapCommand[chanOffset] = bitmap[0];
				bitMapCommand[chanOffset + 1] = bitmap[1];
			}
		}
		else if (bitmap[0] == 0 && bitmap[1] == 0)
		{
			controllerInfoType = CtlChannelInfoType.cChanInfoNoMap;
			bitMapCommand = new byte[chanOffset];
		}
		else if (bitmap[0] == 0)
		{
			controllerInfoType = CtlChannelInfoType.cChanInfoMap1;
			bitMapCommand = new byte[chanOffset + 1];
			bitMapCommand[chanOffset] = bitmap[1];
		}
		else if (bitmap[1] == 0)
		{
			controllerInfoType = CtlChannelInfoType.cChanInfoMap0;
			bitMapCommand = new byte[chanOffset + 1];
			bitMapCommand[chanOffset] = bitmap[0];
		}
		else
		{
			controllerInfoType = CtlChannelInfoType.cChanInfoMap0Map1;
			bitMapCommand = new byte[chanOffset + 2];
			bitMapCommand[chanOffset] = bitmap[0];
			bitMapCommand[chanOffset + 1] = bitmap[1];
		}
		for (int index = 0; index < chanOffset; ++index)
			bitMapCommand[index] = origCommand[index];
		if (optionsOffset > 0)
		{
			for (int index = 0; index < optionsLen; ++index)
				bitMapCommand[optionsOffset + index] = origCommand[origOptionsOffset + index];
		}
		bitMapCommand[2] |= (byte) controllerInfoType;
		return bitMapCommand;
	}

	private void TriggerTimer_Elapsed(object? sender, ElapsedEventArgs e)
	{
		needToCheckTriggers = true;
	}

	private void ClearTriggerTimer()
	{
		if (triggerTimer == null)
			return;
		triggerTimer.Elapsed -= TriggerTimer_Elapsed;
		triggerTimer.Stop();
		triggerTimer.Dispose();
		triggerTimer = null;
	}

	/// <summary>
	/// The index is advanced before use, so the first check polls the second registered unit,
	/// wrapping to 0. Only one unit is polled per call.
	/// </summary>
	private void CheckTrigger()
	{
		if (triggerList.Count == 0)
			return;
		++lastTriggerUnitChecked;
		if (lastTriggerUnitChecked >= triggerList.Count)
			lastTriggerUnitChecked = 0;
		UnitTriggerInfo unitTriggerInfo = triggerList[lastTriggerUnitChecked];
		byte[]? reply = SendPoll(unitTriggerInfo.UnitId, 100);
		if (reply == null || reply.Length < 3 || reply[0] < (byte) 101 || reply[0] > (byte) 104)
			return;
		// Reply codes 101–104 carry 1–4 input bytes.
		int lastInputByte = reply[0] - 101;
		for (int inputByte = 0; inputByte <= lastInputByte; ++inputByte)
		{
			// Each input byte is rebuilt from the low nibbles of two reply bytes. For example,
			// 0x3A and 0x35 give 0xA5, which reports inputs 1, 3, 6 and 8 on, because the mask
			// runs from the most significant bit.
			byte inputBits = (byte) ((reply[inputByte * 2 + 1] & 15) * 16 + (reply[inputByte * 2 + 2] & 15));
			byte mask = 0x80;
			for (int input = inputByte * 8; input <= inputByte * 8 + 7; ++input)
			{
				InputTriggerClass trigger = unitTriggerInfo.Triggers[input];
				if (trigger != null && trigger.Active)
				{
					bool isOn = (mask & inputBits) != 0;
					DateTime utcNow = DateTime.UtcNow;
					TimeSpan timeSpan = utcNow - trigger.LastChangeTime;
					// Both on and off changes are recorded, but only on-readings raise the event.
					// A held input repeats once the 5 s interval passes.
					if (timeSpan > MinTriggerInterval || trigger.LastValue != isOn)
					{
						if (isOn)
						{
							short inputNumber = (short) (input + 1);
							OnInputTrigger(new Trigger(networkNumber, unitTriggerInfo.UnitId, inputNumber, trigger.Name));
						}
						trigger.LastChangeTime = utcNow;
						trigger.LastValue = isOn;
					}
				}
				mask /= (byte) 2;
			}
		}
	}

	/// <summary>
	/// Computes rate = |start−end|·256/(fadeTime·12), rounded, and splits it into a high byte
	/// param0 and a low byte param1. If the low byte is 0, param0 gains 0x40 and param1 becomes 1.
	/// Otherwise a zero high byte gains 0x80. Example: 240→1 over 10 gives 509.87→510, so param0=1
	/// and param1=254. Over 254 the rate is 20, so param0=0x80 and param1=20.
	/// </summary>
	private static void ComputeFadeParms(
		byte startIntensity,
		byte endIntensity,
		int fadeTime,
		out byte param0,
		out byte param1)
	{
		int rate = Convert.ToInt32(Math.Abs(startIntensity - endIntensity) * 256.0 / (fadeTime * 12));
		param1 = (byte) (rate & byte.MaxValue);
		param0 = (byte) (rate / 256);
		if (param1 == (byte)0)
		{
			param0 |= (byte)0x40;
			param1 = (byte) 1;
		}
		else
		{
			if (param0 != (byte)0)
				return;
			param0 |= (byte)0x80;
		}
	}

	/// <summary>
	/// Mapping: 255 stays 255, 0 gives 240, 100 or more gives 1, and anything else gives
	/// 228−2·value, e.g. 50 → 128.
	/// </summary>
	private static byte ComputeIntensityParm(byte intensity)
	{
		return intensity == byte.MaxValue ? (byte) 255 : (intensity == (byte)0 ? (byte) 240 :(intensity >= (byte)100 ? (byte)1 : (byte)(228 - intensity * 2)));
	}

	/// <summary>
	/// Channels below 64 use one byte, 0x80|channel, and byte1 is a constant. Higher channels,
	/// capped at 8191, use byte0=0xC0|channel%64 and byte1=0x80|channel/64; e.g. 100 gives 0xE4 and
	/// 0x81. CompareCommands relies on the 0xC0 marker to detect the two-byte form.
	/// </summary>
	private static void ComputeChannelParms(int channel, out int byteCount, out byte byte0, out byte byte1)
	{
		if (channel > 63)
		{
			byteCount = 2;
			if (channel >= 8191)
				channel = 8191;
			byte1 = (byte) (channel / 64 | 0x80);
			byte0 = (byte) (channel % 64 | 0xC0);
		}
		else
		{
			byteCount = 1;
			byte0 = (byte) (0x80 | channel);
			byte1 = (byte) 129;
		}
	}

	private class InputTriggerClass
	{
		public InputTriggerClass(string name)
		{
			Name = name;
		}

		public string Name { get; }

		public bool Active { get; init; }

		public DateTime LastChangeTime { get; set; }

		public bool LastValue { get; set; }
	}

	private class UnitTriggerInfo
	{
		public UnitTriggerInfo(byte unitId)
		{
			UnitId = unitId;
		}

		public byte UnitId { get; }

		public InputTriggerClass?[] Triggers { get; } = new InputTriggerClass?[MaxTriggersPerUnit];
	}

	/// <summary>
	/// Holds the newest command and the cached intensity for the 16 channels of one unit group.
	/// ChanCount is the highest channel index ever written plus one and never shrinks.
	/// </summary>
	private class ChannelGroup
	{
		private readonly ControllerChannel[] channelArray;

		public ChannelGroup(byte unitId, int channelGroup)
		{
			UnitId = unitId;
			this.GroupOffset = channelGroup;
			this.channelArray = new ControllerChannel[ChannelsPerGroup];
			this.ChanCount = 0;
		}

		public byte UnitId { get; }

		public int GroupOffset { get; }

		public int ChanCount { get; private set; }

		public void AddBlockedCommand(
			int channelIndex,
			byte intensity,
			byte[] commandBytes,
			byte channelOffset,
			bool forceIntensityCommands)
		{
			// Cached intensity starts at 0, so setting 0 on a fresh channel queues nothing. A new
			// command replaces any pending one on the channel.
			if (intensity <= (byte)100 && intensity == this.channelArray[channelIndex].Intensity && !forceIntensityCommands)
				return;
			this.channelArray[channelIndex].Intensity = intensity;
			this.channelArray[channelIndex].CommandBytes = commandBytes;
			this.channelArray[channelIndex].ChanOffset = channelOffset;
			this.ChanCount = Math.Max(this.ChanCount, channelIndex + 1);
		}

		public bool HasChannelCommand(int channelIndex) => this.channelArray[channelIndex].HasCommand;

		public byte[] GetChannelCommand(int channelIndex) => this.channelArray[channelIndex].CommandBytes!;

		public byte GetChannelOffset(int channelIndex) => this.channelArray[channelIndex].ChanOffset;

		public void ClearAllChannels()
		{
			for (int channelIndex = 0; channelIndex < this.ChanCount; ++channelIndex)
				this.channelArray[channelIndex].CommandBytes = null;
		}

		public void ResetIntensity(int channelIndex) => this.channelArray[channelIndex].Intensity = (byte) 0;

		public void ClearChannel(int channelIndex) => this.channelArray[channelIndex].CommandBytes = null;

		public void SendAllChannelCommands(MemoryStream stream)
		{
			for (int channelIndex = 0; channelIndex < this.ChanCount; ++channelIndex)
			{
				byte[]? commandBytes = this.channelArray[channelIndex].CommandBytes;
				if (commandBytes != null)
				{
					stream.Write(commandBytes, 0, commandBytes.Length);
					this.channelArray[channelIndex].CommandBytes = null;
				}
			}
		}

		/// <summary>
		/// setLightsOk stays true only if every channel up to ChanCount has a cached 0 or 100,
		/// counting channels with no pending command as well. A cached 255 from a non-intensity
		/// command clears it. The command kind is compared by byte 2.
		/// </summary>
		public void GetStats(
			byte[] setLightsBitmap,
			out bool setLightsOk,
			out bool moreThanOneCommandType,
			out int commandCount,
			out int firstIndex)
		{
			setLightsOk = true;
			moreThanOneCommandType = false;
			commandCount = 0;
			firstIndex = -1;
			for (int channelIndex = 0; channelIndex < this.ChanCount; ++channelIndex)
			{
				byte intensity = this.channelArray[channelIndex].Intensity;
				if (intensity == 100)
					SetBit(setLightsBitmap, channelIndex);
				else if (intensity != 0)
					setLightsOk = false;
				if (this.channelArray[channelIndex].HasCommand)
				{
					++commandCount;
					if (firstIndex < 0)
						firstIndex = channelIndex;
					if (this.channelArray[channelIndex].Command != this.channelArray[firstIndex].Command)
						moreThanOneCommandType = true;
				}
			}
		}

		/// <summary>
		/// Commands match when their offsets, lengths and every byte except the channel bytes are
		/// equal. The second channel byte is skipped only when the first one carries the two-byte
		/// marker, and an offset of 0 skips nothing.
		/// </summary>
		public bool CompareCommands(int ch1, int ch2)
		{
			byte[] commandBytes1 = this.channelArray[ch1].CommandBytes!;
			byte[] commandBytes2 = this.channelArray[ch2].CommandBytes!;
			if (this.channelArray[ch1].ChanOffset != this.channelArray[ch2].ChanOffset || commandBytes1.Length != commandBytes2.Length)
				return false;
			int length = commandBytes1.Length;
			int firstChannelByte = this.channelArray[ch1].ChanOffset;
			int secondChannelByte;
			if (firstChannelByte != 0 && firstChannelByte <= length - 2)
			{
				secondChannelByte = (commandBytes1[firstChannelByte] & 0xC0) == 0xC0 ? firstChannelByte + 1 : -1;
			}
			else
			{
				firstChannelByte = secondChannelByte = -1;
			}
			int index = 0;
			bool same = true;
			while (index < length && same)
			{
				if (index == firstChannelByte || index == secondChannelByte || commandBytes1[index] == commandBytes2[index])
					++index;
				else
					same = false;
			}
			return same;
		}

		/// <summary>
		/// The fields are changed through channelArray[i] element access, which modifies the array
		/// slot in place. Copying an element into a local would lose the changes.
		/// </summary>
		private struct ControllerChannel
		{
			public byte Intensity { get; set; }

			public byte ChanOffset { get; set; }

			public byte[]? CommandBytes { get; set; }

			public bool HasCommand => this.CommandBytes != null;

			public byte Command
			{
				get
				{
					byte[]? commandBytes = this.CommandBytes;
					// Byte 2 is the opcode; a missing or too-short command counts as 0.
					return commandBytes == null || commandBytes.Length <= 2 ? (byte) 0 : commandBytes[2];
				}
			}
		}
	}
}
