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
	/// Inputs that stay in the same state are reported again only after this interval; a state
	/// change is handled at once.
	/// </summary>
	private static readonly TimeSpan MinTriggerInterval = TimeSpan.FromSeconds(5);
	/// <summary>
	/// Six zero bytes are written between two consecutive commands to the same unit, unless
	/// ShortMsgs is set.
	/// </summary>
	private static readonly byte[] Filler = new byte[6];
	public const int MaxTriggersPerUnit = 32;
	private const int ChannelGroupIndexSize = 64;
	private const int ChannelsPerGroup = 16;
	private const int BitmapBytes = 2;

	public event EventHandler<Trigger>? InputTrigger;

	private readonly RALLEREXSerialBase? serial;
	private readonly byte networkNumber;
	/// <summary>
	/// Indexed by unit id (0-255) and group of 16 channels. 64 groups cover channels 0-1023, and
	/// later channels are dropped.
	/// </summary>
	private readonly ChannelGroup[,] cgi = new ChannelGroup[256, 64];
	private Timer? triggerTimer;
	private readonly List<ChannelGroup> commandQueue = new();
	private readonly List<UnitTriggerInfo> triggerList = new();
	private int lastTriggerUnitChecked;
	/// <summary>
	/// Set by the timer thread and read in CmdBlockCommit, so polling happens on the caller's send
	/// cycle, not on the timer thread.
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

	public byte[]? SendPoll(byte unitId, byte pollType)
	{
		if (serial == null)
			return null;
		if (!serial.IsOpen)
		{
			// The first ten failed polls on a closed port only count. After that each poll tries
			// to reconnect, and a failed reconnect starts the count again at zero.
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
		byte[]? numArray = serial.DoPoll(unitId, pollType, PollTimeout, 10);
		// A null reply resets the error count; a non-null reply leaves it as it is.
		if (numArray == null)
			sendPollErrorCount = 0;
		return numArray;
	}

	public void AddLightingCommand(
		byte unit,
		int circuit,
		ChannelEffectEnum effectType,
		int durationCSec,
		byte startIntensity,
		byte endIntensity)
	{
		// Callers pass 1-based circuits; everything below works with 0-based channels.
		--circuit;
		// Duration goes from centiseconds to tenths and is clamped to 1-254, so a zero duration
		// still gives a one-tenth fade time. For example, 1500 cs becomes 150.
		byte num = (byte) Math.Clamp(durationCSec.Div10(), 1, 254);
		switch (effectType)
		{
			case ChannelEffectEnum.EffectNormal:
				if (startIntensity == endIntensity)
				{
					CmdSetIntensity(unit, circuit, startIntensity);
					break;
				}
				CmdFade(unit, circuit, num, startIntensity, endIntensity);
				break;
			case ChannelEffectEnum.EffectOn:
				if (startIntensity == endIntensity)
				{
					// Here the intensities are 0-255, unlike the 0-100 used by the other paths.
					// The fade below scales them, e.g. 255 becomes 100 and 128 becomes 50.
					CmdSetDMXIntensity(unit, circuit, startIntensity);
					break;
				}
				CmdFade(unit, circuit, num, (byte)(startIntensity * 100 / 255), (byte)(endIntensity * 100 / 255));
				break;
			case ChannelEffectEnum.EffectShimmer:
				CmdSetShimmerTwinkle(CtlCommands.cCmdSetShimmer, unit, circuit, num, startIntensity, endIntensity);
				break;
			case ChannelEffectEnum.EffectTwinkle:
				CmdSetShimmerTwinkle(CtlCommands.cCmdSetTwinkle, unit, circuit, num, startIntensity, endIntensity);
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

	public void LightsOff()
	{
		// Sends intensity 0 only to channels that have received a command before. Groups that were
		// never created are skipped.
		ChannelGroup[,] cgi = this.cgi;
		int upperBound1 = cgi.GetUpperBound(0);
		int upperBound2 = cgi.GetUpperBound(1);
		for (int lowerBound1 = cgi.GetLowerBound(0); lowerBound1 <= upperBound1; ++lowerBound1)
		{
			for (int lowerBound2 = cgi.GetLowerBound(1); lowerBound2 <= upperBound2; ++lowerBound2)
			{
				ChannelGroup channelGroup = cgi[lowerBound1, lowerBound2];
				if (channelGroup != null)
				{
					// Each group covers 16 channels, so group 3 starts at channel 48.
					int num = channelGroup.GroupOffset * 16;
					for (int index = 0; index < channelGroup.ChanCount; ++index)
						CmdSetIntensity(channelGroup.UnitId, num + index, 0);
				}
			}
		}
	}

	private void CmdSetDMXIntensity(byte unit, int circuit, byte intensity255)
	{
		int byteCount1;
		byte byte0;
		byte byte1;
		ComputeChannelParms(circuit, out byteCount1, out byte0, out byte1);
		int byteCount2 = 5 + byteCount1;
		byte[] origCommand = new byte[byteCount2];
		origCommand[0] = 0;
		origCommand[1] = unit;
		origCommand[2] = 8;
		// Intensity is raised to at least 1, so 0 goes out as 1.
		origCommand[3] = Math.Max((byte) 1, intensity255);
		origCommand[4] = byte0;
		origCommand[5] = byte1;
		// Commands end with a 0 byte. The channel field is one or two bytes, which is why the
		// array length depends on byteCount.
		origCommand[byteCount2 - 1] = 0;
		FinishLightingCommand(unit, circuit, origCommand, 4);
	}

	private void CmdFade(byte unit, int circuit, int fadeTime, byte startIntensity100, byte endIntensity100)
	{
		int byteCount;
		byte byte0;
		byte byte1;
		ComputeChannelParms(circuit, out byteCount, out byte0, out byte1);
		byte intensityParm1 = ComputeIntensityParm(startIntensity100);
		byte intensityParm2 = ComputeIntensityParm(endIntensity100);
		byte param0;
		byte param1;
		// The rate is computed from the encoded intensity bytes, not the 0-100 values.
		ComputeFadeParms(intensityParm1, intensityParm2, fadeTime, out param0, out param1);
		int byteCount1 = 8 + byteCount;
		byte[] origCommand = new byte[byteCount1];
		origCommand[0] = 0;
		origCommand[1] = unit;
		origCommand[2] = 4;
		origCommand[3] = intensityParm1;
		origCommand[4] = intensityParm2;
		origCommand[5] = param0;
		origCommand[6] = param1;
		origCommand[7] = byte0;
		origCommand[8] = byte1;
		origCommand[byteCount1 - 1] = 0;
		FinishLightingCommand(unit, circuit, origCommand, 7);
	}

	private void CmdSetIntensity(byte unit, int circuit, byte intensity100)
	{
		int byteCount;
		byte byte0;
		byte byte1;
		ComputeChannelParms(circuit, out byteCount, out byte0, out byte1);
		int byteCount1 = 5 + byteCount;
		byte[] origCommand = new byte[byteCount1];
		origCommand[0] = 0;
		origCommand[1] = unit;
		origCommand[2] = 3;
		origCommand[3] = ComputeIntensityParm(intensity100);
		origCommand[4] = byte0;
		origCommand[5] = byte1;
		origCommand[byteCount1 - 1] = 0;
		// Only this command records its real 0-100 intensity. The others record 255, which the
		// repeat filter in AddBlockedCommand never skips.
		FinishLightingCommand(unit, circuit, origCommand, 4, intensity100);
	}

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
		// Three forms: a fade between the two levels, one level below full, or no level at all
		// when at or above 100.
		if ((int) startIntensity100 != (int) endIntensity100)
		{
			byte intensityParm1 = ComputeIntensityParm(startIntensity100);
			byte intensityParm2 = ComputeIntensityParm(endIntensity100);
			byte param0;
			byte param1;
			ComputeFadeParms(intensityParm1, intensityParm2, fadeTime, out param0, out param1);
			byte[] numArray = new byte[11]
			{
				(byte) 0,
				unit,
				(byte) command,
				byte0,
				byte1,
				(byte) 4,
				intensityParm1,
				intensityParm2,
				param0,
				param1,
				(byte) 0
			};
			FinishLightingCommand(unit, circuit, numArray, 3);
		}
		else if ((int) startIntensity100 < 100)
		{
			byte[] numArray = new byte[8]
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
			FinishLightingCommand(unit, circuit, numArray, 3);
		}
		else
		{
			int byteCount1 = 4 + byteCount;
			byte[] numArray = new byte[byteCount1];
			numArray[0] = 0;
			numArray[1] = unit;
			numArray[2] = (byte) command;
			numArray[3] = byte0;
			numArray[4] = byte1;
			numArray[byteCount1 - 1] = 0;
			FinishLightingCommand(unit, circuit, numArray, 3);
		}
	}

	/// <summary>
	/// Sends everything queued since the last commit as one burst. It then runs at most one pending
	/// trigger poll, so polls do not interleave with a burst.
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
	/// Builds one burst from every queued group and empties the queue. Groups are visited again
	/// while any pass left commands that could not be merged. Returns an empty array when nothing
	/// is queued; otherwise the burst ends with an extra 0 byte.
	/// </summary>
	public byte[] GetCommandBlock()
	{
		int count = 0;
		using MemoryStream memoryStream = new MemoryStream();
		int num1 = 0;
		int num2 = 0;
		bool flag;
		do
		{
			++num1;
			flag = false;
			foreach (ChannelGroup command in commandQueue)
			{
				byte unitId = command.UnitId;
				byte[] setLightsBitmap = new byte[2];
				bool setLightsOk;
				bool moreThanOneCommandType;
				int commandCount;
				int firstIndex;
				command.GetStats(setLightsBitmap, out setLightsOk, out moreThanOneCommandType, out commandCount, out firstIndex);
				count += commandCount;
				// Units 251-254 are never merged or bitmapped; their commands are sent one by one.
				if (commandCount > 1 && (unitId < (byte) 251 || unitId == byte.MaxValue))
				{
					byte[] channelCommand1 = command.GetChannelCommand(firstIndex);
					byte channelOffset = command.GetChannelOffset(firstIndex);
					// If every channel is at 0 or 100, the whole group becomes one on/off command
					// whose bitmap marks the channels at 100. Old cards accept it only when some
					// channel in 0-7 is set.
					if (setLightsOk && (NewCards || setLightsBitmap.Length == 1 || setLightsBitmap[0] != (byte)0))
					{
						channelCommand1[2] = (byte)1;
						byte[] bitMapCommand = CreateBitMapCommand(channelCommand1, setLightsBitmap, 3, 0, command.GroupOffset);
						memoryStream.Write(bitMapCommand, 0, bitMapCommand.Length);
						command.ClearAllChannels();
						continue;
					}
					if (firstIndex < 0)
						continue;
					int num3 = 0;
					byte[] bitmap = new byte[2];
					// On old cards only the first eight channels can take part in a merge.
					if (firstIndex < 8 || NewCards)
					{
						for (int channel = firstIndex + 1; channel < command.ChanCount; ++channel)
						{
							// With ShortMsgs, a merge stops after four matching channels once
							// another command type has been seen, which keeps messages short.
							if (num3 == 4 & moreThanOneCommandType && ShortMsgs)
								break;
							if (command.HasChannelCommand(channel))
							{
								if (command.CompareCommands(channel, firstIndex))
								{
									command.ClearChannel(channel);
									if (num3 == 0)
										SetBit(bitmap, firstIndex);
									SetBit(bitmap, channel);
									++num3;
								}
								else
									moreThanOneCommandType = true;
							}
						}
					}
					if (num3 > 0)
					{
						// Options are the bytes after a two-byte channel field.
						int optionsLen = channelCommand1.Length - channelOffset - 2;
						byte[] bitMapCommand = CreateBitMapCommand(channelCommand1, bitmap, channelOffset, optionsLen, command.GroupOffset);
						// Filler is written only between back-to-back commands to the same unit in
						// group 0. A group-offset command resets the tracking to -1.
						if (command.GroupOffset == 0)
						{
							if (num2 == unitId && !ShortMsgs)
								memoryStream.Write(RALLEREXSerialBuffered.Filler, 0, RALLEREXSerialBuffered.Filler.Length);
							num2 = unitId;
						}
						else
							num2 = -1;
						memoryStream.Write(bitMapCommand, 0, bitMapCommand.Length);
					}
					else
					{
						moreThanOneCommandType = true;
						if (num2 == unitId && !ShortMsgs)
							memoryStream.Write(RALLEREXSerialBuffered.Filler, 0, RALLEREXSerialBuffered.Filler.Length);
						num2 = unitId;
						memoryStream.Write(channelCommand1, 0, channelCommand1.Length);
					}
					command.ClearChannel(firstIndex);
					// Another pass is needed only when channels with other commands remain in this
					// group.
					if (!moreThanOneCommandType)
						continue;
					flag = true;
					continue;
				}
				if (commandCount > 0)
				{
					if (num2 == unitId && !ShortMsgs)
						memoryStream.Write(RALLEREXSerialBuffered.Filler, 0, RALLEREXSerialBuffered.Filler.Length);
					num2 = unitId;
					command.SendAllChannelCommands(memoryStream);
				}
			}
		}
		while (flag);
		byte[] commandBlock = Array.Empty<byte>();
		if (memoryStream.Length > 0L)
		{
			memoryStream.WriteByte((byte)0);
			commandBlock = memoryStream.ToArray();
		}
		commandQueue.Clear();
		return commandBlock;
	}

	public void RegisterTrigger(byte unitId, short inputNumber, string name)
	{
		// Unit entries are created on first registration. Inputs outside 1-32 are ignored after
		// the entry exists.
		UnitTriggerInfo unitTriggerInfo = triggerList.FirstOrDefault<UnitTriggerInfo>((Func<UnitTriggerInfo, bool>) (u => u.UnitId == unitId));
		if (unitTriggerInfo == null)
		{
			unitTriggerInfo = new UnitTriggerInfo(unitId);
			triggerList.Add(unitTriggerInfo);
		}
		int index = (int) inputNumber - 1;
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
			triggerTimer.Elapsed += new ElapsedEventHandler(TriggerTimer_Elapsed);
		}
		// The timer runs every 100 ms and only sets a flag; polling waits for the next
		// CmdBlockCommit.
		triggerTimer.Start();
	}

	public void ClearTrigger(byte unitId, short inputNumber)
	{
		UnitTriggerInfo unitTriggerInfo = triggerList.FirstOrDefault<UnitTriggerInfo>((Func<UnitTriggerInfo, bool>) (u => u.UnitId == unitId));
		if (unitTriggerInfo == null)
			return;
		int index = (int) inputNumber - 1;
		if (index < 0 || index >= unitTriggerInfo.Triggers.Length)
			return;
		unitTriggerInfo.Triggers[index] = null;
		// A unit stops being polled once none of its inputs is active, and the timer stops when no
		// units are left.
		if (!((IEnumerable<InputTriggerClass>) unitTriggerInfo.Triggers).Any<InputTriggerClass>((Func<InputTriggerClass, bool>) (triggerInfo => triggerInfo != null && triggerInfo.Active)))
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

	public void ResetCachedIntensity(byte unitId, int circuit)
	{
		--circuit;
		// A 1-based circuit maps to group and index, e.g. circuit 20 is group 1, index 3. Setting
		// the cached level to 0 makes the next command at the same level go out again.
		int channelGroup = circuit / 16;
		int channelIndex = circuit % 16;
		if (channelGroup >= 64)
			return;
		ChannelGroup? channelGroup1 = cgi[(int) unitId, channelGroup];
		channelGroup1?.ResetIntensity(channelIndex);
	}

	public void Dispose()
	{
		ClearTriggerTimer();
		InputTrigger = null;
		serial?.Dispose();
	}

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

	private void FinishLightingCommand(
		byte unitId,
		int channel,
		byte[] commandBytes,
		byte chanOffset,
		byte intensity = 255 /*0xFF*/)
	{
		// Channel 40 goes to group 2, slot 8. Channels from 1024 up are dropped.
		int channelGroup = channel / 16;
		int channelIndex = channel % 16;
		if (channelGroup >= 64)
			return;
		ChannelGroup channelGroup1 = cgi[(int) unitId, channelGroup];
		if (channelGroup1 == null)
		{
			channelGroup1 = new ChannelGroup(unitId, channelGroup);
			cgi[(int) unitId, channelGroup] = channelGroup1;
		}
		channelGroup1.AddBlockedCommand(channelIndex, intensity, commandBytes, chanOffset, ForceIntensityCommands);
		// Each group is queued once, however many of its channels change before the commit.
		if (commandQueue.Contains(channelGroup1))
			return;
		commandQueue.Add(channelGroup1);
	}

	private static void SetBit(byte[] bytes, int index)
	{
		int index1 = index / 8;
		int num = index % 8;
		byte num1 = (byte) (1 << num);
		bytes[index1] |= num1;
	}

	/// <summary>
	/// Replaces the channel field of origCommand with a bitmap of the group's channels and writes
	/// the map type into the command byte. A bitmap byte that is zero is left out or replaced by
	/// 136. For groups above 0, the top two bits of the first byte tell which bitmap bytes are
	/// missing.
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
		int num1 = 0;
		// In the original command the options follow a two-byte channel field.
		int num2 = chanOffset + 2;
		if (channelGroup > 0)
		{
			controllerInfoType = CtlChannelInfoType.cChanInfoMultiMap;
			if (optionsLen > 1)
			{
				num1 = chanOffset + 3;
				bitMapCommand = new byte[num1 + optionsLen];
				if ((int) bitmap[0] == 0 && (int) bitmap[1] == 0)
				{
					bitMapCommand[chanOffset] = (byte) (channelGroup + 192 /*0xC0*/);
					bitMapCommand[chanOffset + 1] = (byte) 136;
					bitMapCommand[chanOffset + 2] = (byte) 136;
				}
				else if ((int) bitmap[0] == 0)
				{
					bitMapCommand[chanOffset] = (byte) (channelGroup + 128 /*0x80*/);
					bitMapCommand[chanOffset + 1] = bitmap[1];
					bitMapCommand[chanOffset + 2] = (byte) 136;
				}
				else if ((int) bitmap[1] == 0)
				{
					bitMapCommand[chanOffset] = (byte) (channelGroup + 64 /*0x40*/);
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
			else if ((int) bitmap[0] == 0 && (int) bitmap[1] == 0)
			{
				bitMapCommand = new byte[chanOffset + 1];
				bitMapCommand[chanOffset] = (byte) (channelGroup + 192 /*0xC0*/);
			}
			else if ((int) bitmap[0] == 0)
			{
				bitMapCommand = new byte[chanOffset + 2];
				bitMapCommand[chanOffset] = (byte) (channelGroup + 128 /*0x80*/);
				bitMapCommand[chanOffset + 1] = bitmap[1];
			}
			else if ((int) bitmap[1] == 0)
			{
				bitMapCommand = new byte[chanOffset + 2];
				bitMapCommand[chanOffset] = (byte) (channelGroup + 64 /*0x40*/);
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
			num1 = chanOffset + 2;
			bitMapCommand = new byte[num1 + optionsLen];
			if ((int) bitmap[0] == 0 && (int) bitmap[1] == 0)
			{
				controllerInfoType = CtlChannelInfoType.cChanInfoNoMap;
				bitMapCommand[chanOffset] = (byte) 136;
				bitMapCommand[chanOffset + 1] = (byte) 136;
			}
			else if ((int) bitmap[0] == 0)
			{
				controllerInfoType = CtlChannelInfoType.cChanInfoMap1;
				bitMapCommand[chanOffset] = bitmap[1];
				bitMapCommand[chanOffset + 1] = (byte) 136;
			}
			else if ((int) bitmap[1] == 0)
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
		else if ((int) bitmap[0] == 0 && (int) bitmap[1] == 0)
		{
			controllerInfoType = CtlChannelInfoType.cChanInfoNoMap;
			bitMapCommand = new byte[chanOffset];
		}
		else if ((int) bitmap[0] == 0)
		{
			controllerInfoType = CtlChannelInfoType.cChanInfoMap1;
			bitMapCommand = new byte[chanOffset + 1];
			bitMapCommand[chanOffset] = bitmap[1];
		}
		else if ((int) bitmap[1] == 0)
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
		if (num1 > 0)
		{
			for (int index = 0; index < optionsLen; ++index)
				bitMapCommand[num1 + index] = origCommand[num2 + index];
		}
		// Merges the map type into the command byte, which is why command codes keep those bits
		// clear.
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
		triggerTimer.Elapsed -= new ElapsedEventHandler(TriggerTimer_Elapsed);
		triggerTimer.Stop();
		triggerTimer.Dispose();
		triggerTimer = null;
	}

	private void CheckTrigger()
	{
		if (triggerList.Count == 0)
			return;
		// Each call polls only the next unit in the list, round-robin, so one commit costs at most
		// one poll.
		++lastTriggerUnitChecked;
		if (lastTriggerUnitChecked >= triggerList.Count)
			lastTriggerUnitChecked = 0;
		UnitTriggerInfo unitTriggerInfo = triggerList[lastTriggerUnitChecked];
		byte[]? numArray = SendPoll(unitTriggerInfo.UnitId, 100);
		// A valid reply starts with 101-104, the number of input bytes it carries (1-4), each sent
		// as two nibbles.
		if (numArray == null || numArray.Length < 3 || numArray[0] < (byte) 101 || numArray[0] > (byte) 104)
			return;
		int index = (int) numArray[0] - 101;
		for (int num1 = 0; num1 <= index; ++num1)
		{
			// Rebuilds each input byte from the low nibbles of two reply bytes. Bit 7 is the first
			// input of that group of eight.
			byte num2 = (byte) (((int) numArray[num1 * 2 + 1] & 15) * 16 + ((int) numArray[num1 * 2 + 2] & 15));
			byte num3 = 128 /*0x80*/;
			for (int index1 = num1 * 8; index1 <= num1 * 8 + 7; ++index1)
			{
				InputTriggerClass trigger = unitTriggerInfo.Triggers[index1];
				if (trigger != null && trigger.Active)
				{
					bool flag = ((int) num3 & (int) num2) != 0;
					DateTime utcNow = DateTime.UtcNow;
					TimeSpan timeSpan = utcNow - trigger.LastChangeTime;
					// Only a rising edge raises an event. A level that stays on fires again every
					// five seconds.
					if (timeSpan > MinTriggerInterval || trigger.LastValue != flag)
					{
						if (flag)
						{
							short inputNumber = (short) (index1 + 1);
							Trigger trigger1 = new Trigger(networkNumber, unitTriggerInfo.UnitId, inputNumber, trigger.Name);
							OnInputTrigger(trigger1);
						}
						trigger.LastChangeTime = utcNow;
						trigger.LastValue = flag;
					}
				}
				num3 /= (byte) 2;
			}
		}
	}

	private static void ComputeFadeParms(
		byte startIntensity,
		byte endIntensity,
		int fadeTime,
		out byte param0,
		out byte param1)
	{
		// The rate is the level difference × 256 / (tenths × 12). For example, a difference of 227
		// over 10 tenths gives 227×256/120 = 484, so param0=1 and param1=228.
		int num1 = Convert.ToInt32((double) Math.Abs((int) startIntensity - (int) endIntensity) * 256.0 / (double) (fadeTime * 12));
		param1 = (byte) (num1 & (int) byte.MaxValue);
		param0 = (byte) (num1 / 256);
		// A zero low byte is sent as 1 with flag 0x40 set, and a zero high byte is flagged with
		// 0x80.
		if (param1 == (byte)0)
		{
			param0 |= (byte)64 /*0x40*/;
			param1 = (byte) 1;
		}
		else
		{
			if (param0 != (byte)0)
				return;
			param0 |= (byte)128 /*0x80*/;
		}
	}

	private static byte ComputeIntensityParm(byte intensity)
	{
		// Maps 0-100 so that higher levels give smaller bytes: 100 and up give 1, 50 gives 128, 0
		// gives 240. 255 passes through unchanged as a marker.
		return intensity == byte.MaxValue ? (byte) 255 /*0xFF*/ : (intensity == (byte)0 ? (byte) 240 /*0xF0*/ :(intensity >= (byte)100 ? (byte)1 : (byte)(228 - intensity * 2)));
	}

	private static void ComputeChannelParms(int channel, out int byteCount, out byte byte0, out byte byte1)
	{
		// Channels 0-63 fit in one byte with 0x80 set. Larger channels take two bytes, capped at
		// 8191; for example, channel 100 becomes byte0 0xE4 and byte1 0x81.
		if (channel > 63)
		{
			byteCount = 2;
			if (channel >= 8191)
				channel = 8191;
			byte1 = (byte) (channel / 64 /*0x40*/ | 128 /*0x80*/);
			byte0 = (byte) (channel % 64 /*0x40*/ | 192 /*0xC0*/);
		}
		else
		{
			byteCount = 1;
			byte0 = (byte) (128 /*0x80*/ | channel);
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

		public InputTriggerClass?[] Triggers { get; } = new InputTriggerClass?[32];
	}

	private class ChannelGroup
	{
		private readonly ControllerChannel[] channelArray;

		public ChannelGroup(byte unitId, int channelGroup)
		{
			UnitId = unitId;
			this.GroupOffset = channelGroup;
			this.channelArray = new ControllerChannel[16];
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
			// A set-intensity command at the level already cached is dropped, unless forced. The
			// cached level starts at 0, so an initial off command is dropped too.
			if (intensity <= (byte)100 && (int)intensity == (int)this.channelArray[channelIndex].Intensity && !forceIntensityCommands)
				return;
			this.channelArray[channelIndex].Intensity = intensity;
			this.channelArray[channelIndex].CommandBytes = commandBytes;
			this.channelArray[channelIndex].ChanOffset = channelOffset;
			// ChanCount is the highest slot used plus one; loops stop there.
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
				// For the on/off shortcut, only cached levels of 0 or 100 are allowed.
				if ((int)intensity == 100)
					RALLEREXSerialBuffered.SetBit(setLightsBitmap, channelIndex);
				else if ((int)intensity != 0)
					setLightsOk = false;
				if (this.channelArray[channelIndex].HasCommand)
				{
					++commandCount;
					if (firstIndex < 0)
						firstIndex = channelIndex;
					if ((int)this.channelArray[channelIndex].Command != (int)this.channelArray[firstIndex].Command)
						moreThanOneCommandType = true;
				}
			}
		}

		public bool CompareCommands(int ch1, int ch2)
		{
			byte[] commandBytes1 = this.channelArray[ch1].CommandBytes!;
			byte[] commandBytes2 = this.channelArray[ch2].CommandBytes!;
			if (this.channelArray[ch1].ChanOffset != this.channelArray[ch2].ChanOffset || commandBytes1.Length != commandBytes2.Length)
				return false;
			int length = commandBytes1.Length;
			int index1 = this.channelArray[ch1].ChanOffset;
			int index2;
			// When the channel field is two bytes (top bits 0xC0), both bytes are ignored in the
			// comparison, so commands that differ only by channel match.
			if (index1 != 0 && index1 <= length - 2)
			{
				index2 = ((int)commandBytes1[index1] & 192 /*0xC0*/) == 192 /*0xC0*/ ? index1 + 1 : -1;
			}
			else
			{
				index1 = index2 = -1;
			}
			int index3 = 0;
			bool flag = true;
			while (index3 < length && flag)
			{
				if (index3 == index1 || index3 == index2 || (int)commandBytes1[index3] == (int)commandBytes2[index3])
					++index3;
				else
					flag = false;
			}
			return flag;
		}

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
					return commandBytes == null || commandBytes.Length <= 2 ? (byte) 0 : commandBytes[2];
				}
			}
		}
	}
}
