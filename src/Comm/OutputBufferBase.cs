/*
 * Keeps a pair of fixed-size byte buffers for each integer key. Writers fill the input buffers.
 * UpdateOutputBuffers copies every input buffer into its output partner while holding the write
 * lock, so the copy never interleaves with a locked input update. CreateBuffers must run first to
 * give each key an index; until then, updates for a key do nothing and lookups return null. A
 * reader-writer lock guards the lists and the map, and SendOutputEvent is exposed so that a sender
 * can be signalled.
 */
namespace ZenriVel.PlayerLib.Comm {
  /// <summary>
  /// Base class for device outputs used for sync
  /// </summary>
  [Obsolete]
  public class OutputBufferBase : IDisposable {

    private readonly List<byte[]> inputBuffers = new List<byte[]>();
    private readonly List<byte[]> outputBuffers = new List<byte[]>();
    private readonly Dictionary<int, int> bufferMap = new Dictionary<int, int>();
    private readonly ReaderWriterLockSlim bufferLock = new ReaderWriterLockSlim();

    public OutputBufferBase(int channelsPerBuffer = 512) {
      ChannelsPerBuffer = channelsPerBuffer;
    }

    public AutoResetEvent SendOutputEvent { get; } = new AutoResetEvent(false);
    public int ChannelsPerBuffer { get; }
    public int NumBuffers => bufferMap.Count;

    public void UpdateOutputBuffers() {
      bufferLock.EnterWriteLock();
      try {
        var numBuffers = NumBuffers;
        // The copy is skipped if the list counts differ from the key map, for example when a
        // repeated key in CreateBuffers leaves 3 buffers for 2 keys.
        if (inputBuffers.Count == numBuffers && outputBuffers.Count == numBuffers) {
          for (var i = 0; i < numBuffers; ++i) {
            Array.Copy(inputBuffers[i], outputBuffers[i], ChannelsPerBuffer);
          }
        }
      } finally {
        bufferLock.ExitWriteLock();
      }
    }

    public void AllOff() {
      bufferLock.EnterReadLock();
      try {
        foreach (var buffer in inputBuffers) {
          Array.Clear(buffer, 0, buffer.Length);
        }
      } finally {
        bufferLock.ExitReadLock();
      }
    }

    public void Dispose() {
      bufferLock.Dispose();
      SendOutputEvent.Dispose();
    }

    protected void UpdateInputBuffer(int key, byte[] sourceData, int sourceStart, int destStart, int length) {
      bufferLock.EnterReadLock();
      try {
        if (bufferMap.TryGetValue(key, out int index)) {
          // Only the length is capped at ChannelsPerBuffer, so sourceStart and destStart must keep
          // both ranges in bounds or Array.Copy throws.
          length = Math.Min(ChannelsPerBuffer, length);
          if (index < inputBuffers.Count && length > 0) {
            Array.Copy(sourceData, sourceStart, inputBuffers[index], destStart, length);
          }
        }
      } finally {
        bufferLock.ExitReadLock();
      }
    }

    protected void UpdateInputBuffer(int key, int address, byte data) {
      bufferLock.EnterReadLock();
      try {
        if (bufferMap.TryGetValue(key, out int index) && index < inputBuffers.Count) {
          var buffer = inputBuffers[index];
          // The address here is a zero-based index into the buffer, and an address past the end is
          // ignored.
          if (address < buffer.Length) {
            buffer[address] = data;
          }
        }
      } finally {
        bufferLock.ExitReadLock();
      }
    }

    protected byte[] GetOutputBuffer(int key) {
      // Stays null when the key has no buffer, and the caller receives that null.
      byte[] buffer = null!;
      bufferLock.EnterReadLock();
      try {
        if (bufferMap.TryGetValue(key, out int index)) {
          buffer = outputBuffers[index];
        }
      } finally {
        bufferLock.ExitReadLock();
      }
      return buffer;
    }

    protected void CreateBuffers(IEnumerable<int> keys) {
      bufferLock.EnterWriteLock();
      try {
        inputBuffers.Clear();
        outputBuffers.Clear();
        bufferMap.Clear();

        var index = 0;
        foreach (var key in keys) {
          inputBuffers.Add(new byte[ChannelsPerBuffer]);
          outputBuffers.Add(new byte[ChannelsPerBuffer]);
          // A repeated key keeps only its last index while both lists still grow, which makes the
          // counts unequal.
          bufferMap[key] = index;
          ++index;
        }
      } finally {
        bufferLock.ExitWriteLock();
      }
    }
  }
}
