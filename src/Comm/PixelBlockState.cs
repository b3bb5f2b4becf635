/*
 * Holds one effect state for each pixel address and turns the states into output bytes on demand.
 * SetAddressState and its bulk forms record an effect with start and end intensity, duration and
 * start time. UpdateIntensitiesAndStates then takes a time and interpolates each fade. It applies
 * shimmer and twinkle gating, optional suppression and encoding, and writes any changed bytes into
 * the caller's list. Input addresses count from 1, and the state list grows on demand up to
 * maxAddresses. Twinkle flip times advance during updates, so the update pass changes state as
 * well as reading it.
 */
using System.Reflection;

namespace ZenriVel.PlayerLib.Comm {

  /// <summary>
  /// Contains the current intensities of channels in a pixel block and device state is updated based on elapsed time
  /// Controller intensity and effect states are stored in a buffer and some effects are updated every control cycle according to the current time.
  /// </summary>
  [Obfuscation(Feature = "preset(maximum)")]
  public class PixelBlockState {

    private readonly List<AddressState> addressStates;
    private readonly int maxAddresses;
    /// <summary>
    /// Shimmer is lit for the first limit milliseconds of each window of mod milliseconds in the
    /// time of day; with 60 and 30 that means 30 ms on and 30 ms off.
    /// </summary>
    private readonly uint shimmerModMillisec;
    private readonly uint shimmerLimitMillisec;

    private class AddressState {

      public AddressState() {
        Initialized = false;
      }

      /// <summary>
      /// An address that was never set stays uninitialized until the first update, which resets it
      /// to a steady Off.
      /// </summary>
      public bool Initialized { get; private set; }
      public DotNetShared.ChannelEffectEnum EffectType { get; private set; }
      public byte StartIntensity { get; private set; }
      public byte EndIntensity { get; private set; }
      public uint DurationMillisec { get; private set; }
      public DateTime StartTime { get; private set; }
      public bool TwinkleState { get; private set; }
      public DateTime NextTwinkleFlipTime { get; private set; }

      public void Initialize(DotNetShared.ChannelEffectEnum effectType, byte startIntensity, byte endIntensity, uint durationMillisec, DateTime startTime) {
        Initialized = true;
        EffectType = effectType;
        StartIntensity = startIntensity;
        EndIntensity = endIntensity;
        DurationMillisec = durationMillisec;
        StartTime = startTime;
      }

      /// <summary>
      /// Resets the state to Off at 0 with the start and flip times at the current UTC time.
      /// </summary>
      public void Initialize() {
        EffectType = DotNetShared.ChannelEffectEnum.Off;
        StartIntensity = 0;
        EndIntensity = 0;
        DurationMillisec = 0;
        NextTwinkleFlipTime = StartTime = DateTime.UtcNow;
        TwinkleState = false;
        Initialized = true;
      }

      public void SetTwinkleState(bool twinkleState, DateTime nextTwinkleFlipTime) {
        TwinkleState = twinkleState;
        NextTwinkleFlipTime = nextTwinkleFlipTime;
      }

      public byte GetIntensity(DateTime now) {
        var elapsedMillisec = (now - StartTime).TotalMilliseconds;
        // A zero duration or a fade that has finished yields the end value at once.
        if (DurationMillisec == 0 || elapsedMillisec >= DurationMillisec) {
          return EndIntensity;
        }
        // A linear fade: start 0, end 255, duration 1000 ms and 250 ms elapsed give 63.75, which
        // Convert.ToByte rounds to 64.
        var intensity = StartIntensity + elapsedMillisec * (EndIntensity - StartIntensity) / DurationMillisec;
        // Clamp covers a time earlier than StartTime, where a negative elapsed time carries the
        // line past the byte range.
        return Convert.ToByte(Math.Clamp(intensity, 0, 255));
      }
    }

    public PixelBlockState(int numAddresses, int maxAddresses = 0, uint shimmerModMillisec = 60, uint shimmerLimitMillisec = 30) {
      // The limit is the larger of the two values, so the default of 0 lets only the first
      // numAddresses be set.
      this.maxAddresses = Math.Max(numAddresses, maxAddresses);
      this.shimmerModMillisec = shimmerModMillisec;
      this.shimmerLimitMillisec = shimmerLimitMillisec;
      addressStates = new List<AddressState>();
      for (var i = 0; i < numAddresses; ++i) {
        addressStates.Add(new AddressState());
      }
    }

    public int NumAddresses => addressStates.Count;

    public void SetAddressState(int address, DotNetShared.ChannelEffectEnum effectType, byte startIntensity, byte endIntensity, uint durationMillisec, DateTime startTime) {
      // Address 0, negative addresses and any address beyond maxAddresses are ignored.
      if (address < 1 || address > maxAddresses) {
        return;
      }

      //add any additional address states that don't exist
      for (int index = NumAddresses; index < address; ++index) {
        addressStates.Add(new AddressState());
      }

      // Effects other than Off take percent values: 50 becomes 255*50/100 = 127.5, which rounds to
      // 128. Off keeps the raw bytes.
      NormalizeIntensities(effectType, ref startIntensity, ref endIntensity);
      addressStates[address - 1].Initialize(effectType, startIntensity, endIntensity, durationMillisec, startTime);
      var setTwinkleState = effectType == DotNetShared.ChannelEffectEnum.Twinkle;
      // Twinkle starts on or off at random and gets its first flip within 280 ms. Other effects
      // store off, with a flip time equal to the start time.
      var twinkleState = effectType == DotNetShared.ChannelEffectEnum.Twinkle && Random.Shared.Next(2) == 1;
      var twinkleFlip = setTwinkleState ? NextTwinkleFlip(startTime) : startTime;
      addressStates[address - 1].SetTwinkleState(twinkleState, twinkleFlip);
    }

    //addresses count from 1
    public void SetAllOff(DateTime startTime) {
      var maxIndex = NumAddresses;
      for (var i = 1; i <= maxIndex; ++i) {
        SetAddressState(i, DotNetShared.ChannelEffectEnum.Off, 0, 0, 1, startTime);
      }
    }

    public void SetIntensities(byte[] sourceData, int sourceStart, int destStart, int length, DateTime startTime) {
      // guard against bogus values from the network
      for (var i = 0; i < length && sourceStart < sourceData.Length; ++i) {
        var intensity = sourceData[sourceStart];
        // Raw bytes are stored as Off, so no percent scaling applies. destStart is the 1-based
        // address, so destStart 1 fills address 1 onward.
        SetAddressState(destStart, DotNetShared.ChannelEffectEnum.Off, intensity, intensity, 1, startTime);
        ++sourceStart;
        ++destStart;
      }
    }

    public bool UpdateIntensitiesAndStates(DateTime now, bool encodeIntensities, bool suppressOutputIntensities, IList<byte> intensities, out int numIntensitiesCopied) {

      var hasChanged = false;

      // Only the first min(list size, NumAddresses) entries are processed; extra states or list
      // slots are left untouched.
      numIntensitiesCopied = Math.Min(intensities.Count, NumAddresses);
      // Milliseconds since midnight drive shimmer, so every shimmering address switches at the
      // same moments.
      var mSeconds = (long)now.TimeOfDay.TotalMilliseconds;

      //caller must resize intensities vector if it changes
      for (var index = 0; index < numIntensitiesCopied; ++index) {
        AddressState state = addressStates[index];
        if (!state.Initialized) {
          state.Initialize();
        }

        var intensity = state.GetIntensity(now);
        switch (state.EffectType) {
          case DotNetShared.ChannelEffectEnum.Shimmer:
            if (mSeconds % shimmerModMillisec >= shimmerLimitMillisec) {
              intensity = 0;
            }
            break;

          case DotNetShared.ChannelEffectEnum.Twinkle:
            // The next flip is counted from the previous flip, not from now. After a long gap,
            // successive updates flip once each until the flip time catches up.
            if (now >= state.NextTwinkleFlipTime) {
              state.SetTwinkleState(!state.TwinkleState, NextTwinkleFlip(state.NextTwinkleFlipTime));
            }
            if (!state.TwinkleState) {
              intensity = 0;
            }
            break;
        }

        // Suppression comes after the effect step, so twinkle timing keeps running while the
        // output is dark.
        if (suppressOutputIntensities) {
          intensity = 0x00;
        }

        //if needed, convert intensity to a 7 bit value that preserves the 8th bit for semaphore purposes
        if (encodeIntensities) {
          EncodeIntensity(ref intensity);
        }

        //update the output buffer
        if (intensity != intensities[index]) {
          hasChanged = true;
          intensities[index] = intensity;
        }
      }
      return hasChanged;
    }

    //upon return, this resizes the vector to equal NumAddresses either by adding elements or truncating
    public bool UpdateIntensitiesAndStates(DateTime now, bool encodeIntensities, bool suppressOutputIntensities, List<byte> intensities) {
      var count = intensities.Count;
      var numAddresses = NumAddresses;
      if (numAddresses == 0) {
        intensities.Clear();
        // With no addresses, a change is reported only if the list had items to clear.
        return count != numAddresses;
      }

      // The list is padded or truncated to NumAddresses.
      for (var index = count; index < numAddresses; ++index) {
        intensities.Add(0x00);
      }
      if (count > numAddresses) {
        intensities.RemoveRange(numAddresses, count - numAddresses);
      }

      var hasChanged = UpdateIntensitiesAndStates(now, encodeIntensities, suppressOutputIntensities, intensities, out int _);
      // A resize alone counts as a change, even when every value matched.
      return (hasChanged || count != numAddresses);
    }

    /// <summary>
    /// Leaves the byte unchanged by default; a derived type can override this to reshape the byte.
    /// </summary>
    protected virtual void EncodeIntensity(ref byte intensity) { }

    private static DateTime NextTwinkleFlip(DateTime lastFlipTime) {
      // Next(280) gives 0 to 279 ms, so a flip can fall on the same instant as the previous one.
      var randomFlipTime = Random.Shared.Next(280);
      return lastFlipTime + TimeSpan.FromMilliseconds(randomFlipTime);
    }

    private static void NormalizeIntensities(DotNetShared.ChannelEffectEnum effectType, ref byte startIntensity, ref byte endIntensity) {
      NormalizeIntensity(effectType, ref startIntensity);
      NormalizeIntensity(effectType, ref endIntensity);
    }

    private static void NormalizeIntensity(DotNetShared.ChannelEffectEnum effectType, ref byte intensity) {
      if (effectType == DotNetShared.ChannelEffectEnum.Off) {
        return;
      }

      //limit intensities to the 0-100 range, then expand them to 0-255
      if (intensity > 100) {
        intensity = 100;
      }
      intensity = Convert.ToByte(255 * intensity / 100.0);
    }
  }
}
