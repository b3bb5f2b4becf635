/*
 * Wraps a System.IO.Ports serial port for controllers that talk in byte frames opened and closed
 * by 0x00. Connect and ChangeBaudRate store the settings and call Reconnect, which replaces any
 * existing port and subscribes to its DataReceived and ErrorReceived events. Disconnect
 * unsubscribes, closes the port and hands back the error counts gathered since the last open. Most
 * commands are one-way: they build a frame, usually closed by CheckDigitArray, and send it through
 * XmitData. DoPoll is the only request/response path: it turns on receiveCapture so the event
 * handler queues incoming bytes, then parses that queue on the calling thread.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using ZenriVel.DotNetShared;
using Microsoft.Extensions.Logging;

namespace ZenriVel.PlayerLib.Comm;

/// <summary>
/// low-level serial port code shared by all controllers speaking serial protocols.
/// also gathers errors and error statistics on the port.
/// </summary>
public class RALLEREXSerialBase : IDisposable
{
  private readonly ILogger logger;

  /// <summary>
  /// called by poll response during low level poll and sync
  /// </summary>
  private readonly ConcurrentQueue<byte> receiveBuffer = new();

  /// <summary>
  /// True only while DoPoll waits for a reply; while false, DataReceived throws input away so bytes
  /// arriving between polls never reach the next poll.
  /// </summary>
  private bool receiveCapture;
  /// <summary>
  /// Set by the ErrorReceived handler and cleared at the start of each poll; it ends the poll loop
  /// early and makes DoPoll return null.
  /// </summary>
  private bool errorReceived;
  private SerialPort? serialPort;

  public RALLEREXSerialBase()
  {
    logger = Global.LogFactory.CreateLogger<RALLEREXSerialBase>();
    this.ErrorStats = null;
  }

  public ComPortId? PortId { get; private set; }

  public int BaudRate { get; private set; }

  public ErrorStatistics? ErrorStats { get; private set; }

  public bool IsOpen => this.serialPort?.IsOpen == true;

  public int DataReceivedCount { get; private set; }

  public void Connect(ComPortId port, int baudrate)
  {
    this.PortId = port;
    this.BaudRate = baudrate;

    this.Reconnect();
  }

  /// <summary>
  /// Reopens the port at the new rate, so Connect must have set PortId first or Reconnect throws.
  /// </summary>
  public void ChangeBaudRate(int baudrate)
  {
    this.BaudRate = baudrate;

    this.Reconnect();
  }

  /// <summary>
  /// Returns the statistics and clears them, so each set is handed out once; with no port ever
  /// opened it returns null.
  /// </summary>
  public ErrorStatistics? Disconnect()
  {
    if (this.serialPort != null)
    {
      this.serialPort.DataReceived -= this.SerialPort_DataReceived;
      this.serialPort.ErrorReceived -= this.SerialPort_ErrorReceived;
      if (this.serialPort.IsOpen)
      {
        if (this.PortId != null) { this.logger.LogInformation("Disconnect {PortName}", this.PortId.UnqualifiedName); }
        this.serialPort.Close();
      }
      this.serialPort.Dispose();
      this.serialPort = null;
    }

    var es = this.ErrorStats;
    this.ErrorStats = null;
    return es;
  }

  /// <summary>
  /// Returns false without writing when there is no open port; a write that cannot finish within
  /// WriteTimeout throws from SerialPort.Write.
  /// </summary>
  internal bool XmitData(byte[] buffer)
  {
    var didWrite = false;
    var port = this.serialPort;
    if (port != null && port.IsOpen)
    {
      port.Write(buffer, 0, buffer.Length);
      didWrite = true;
    }
    return didWrite;
  }

  /// <summary>
  /// DoPoll discards replies that start with 0xff 0x81, the two bytes that follow the leading 0x00
  /// of this frame.
  /// </summary>
  public void SendHeartBeat()
  {
    var buffer = new byte[] { 0x00, 0xff, 0x81, 0x56, 0x00 };
    XmitData(buffer);
  }

  public byte[]? DoPoll(byte unitId, byte pollType, TimeSpan timeOut, byte pollChars = 0x0a)
  {
    if (this.serialPort is null || !this.serialPort.IsOpen)
    {
      throw new InvalidOperationException("port is not open");
    }

    // Lets earlier frames finish leaving the port before the queue is cleared and capture starts.
    var txWait = 0;
    while (this.serialPort.BytesToWrite > 0)
    {
      txWait++;
      Thread.Sleep(1);
    }
    this.receiveBuffer.Clear();
    this.receiveCapture = true;
    this.errorReceived = false;
    // Poll frame: 0x00 0x00 unitId 0x88 pollType pollChars 0x00, with no check digit.
    var buffer = new byte[] { 0x00, 0x00, unitId, 0x88, pollType, pollChars, 0x00 };
    this.serialPort.Write(buffer, 0, buffer.Length);
    var startTime = DateTime.UtcNow;
    var gotStartByte = false;
    var gotOk = false;
    var result = new List<byte>();

    while (DateTime.UtcNow - startTime < timeOut && !this.errorReceived)
    {
      if (this.receiveBuffer.TryDequeue(out var data))
      {
        // A 0x00 ends a frame. The first 0x00 only sets gotStartByte, so bytes before it are
        // dropped. Example: 00 FE 12 34 00 collects FE 12 34, then the second 00 sees 0xfe first
        // and returns 12 34.
        if (data == 0x00)
        {
          // terminator in buffer
          if (result.Count > 1)
          {
            // A frame led by unitId 0x88 is this poll echoed back, and one led by 0xff 0x81 is a
            // heartbeat; both are cleared and RTS is dropped before reading on.
            if ((result[0] == unitId && result[1] == 0x88) || (result[0] == 0xff && result[1] == 0x81))
            {
              // protection for echo, or heartbeat responses
              this.SetRts(false);
              result.Clear();
              continue;
            }

            if (result[0] == 0xfe)
            {
              // 0xfe followed by the data, means ok
              result.RemoveAt(0);
              gotOk = true;
              break;
            }
          }

          gotStartByte = true;
        }
        else if (gotStartByte)
        {
          result.Add(data);
        }
      }
      else
      {
        Thread.Sleep(1);
      }
    }

    // RTS goes back on for sending, and capture stops before any further write.
    this.SetRts(true);
    this.receiveCapture = false;
    this.receiveBuffer.Clear();
    // After a successful 0x64 poll, a 0x69 frame goes to the same unit; its reply is not read.
    if (gotOk && pollType == 0x64)
    {
      var cmdBuffer = new byte[] { 0x00, 0x00, unitId, 0x88, 0x69, pollChars, 0x00 };
      this.serialPort.Write(cmdBuffer, 0, cmdBuffer.Length);
    }

    // Null on timeout, on a serial error, or when no 0xfe-led frame arrived.
    return gotOk && !this.errorReceived ? result.ToArray() : null;
  }

  public void Unlock(byte unitId)
  {
    // Sent as is, with no check digit.
    var buffer = new byte[] { 0x00, unitId, 0x8a, 0x56, 0x00 };
    XmitData(buffer);
  }

  /// <summary>
  /// Example: command 0x01, seqData 0x02 gives 0xaa+0x01+0x02 = 0xad, check 0x53, frame 00 unitId
  /// 0e 01 02 53 00.
  /// </summary>
  public void Standalone(byte unitId, byte command, byte seqData)
  {
    // unlock command, then standalone code
    this.Unlock(unitId);
    var buffer = new List<byte>(5)
    {
      0x00, unitId, 14, command, seqData
    };
    buffer = CheckDigitArray(buffer);
    XmitData(buffer.ToArray());
  }

  /// <summary>
  /// Same as Standalone but seqData is sent twice, and both copies enter the check digit.
  /// </summary>
  public void StandaloneData(byte unitId, byte command, byte seqData)
  {
    // unlock command, then standalone code
    this.Unlock(unitId);
    var buffer = new List<byte>(6)
    {
      0x00,
      unitId,
      14,
      command,
      seqData,
      seqData
    };
    buffer = CheckDigitArray(buffer);

    XmitData(buffer.ToArray());
  }

  /// <summary>
  /// Returns 256 minus ((0xaa + b) mod 256) as a byte; a sum of 0 gives 256, which wraps to 0, so
  /// callers test for 0.
  /// </summary>
  private static byte CheckDigit(byte bufferData)
  {
    byte result = 0xaa;
    result = (byte)((result + bufferData) % 256);
    result = (byte)(256 - result);
    return result;
  }

  /// <summary>
  /// Changes the list passed in and returns it. The sum runs from index 3, skipping the leading
  /// 0x00, the unit id and the command byte, and the appended byte makes 0xaa plus the payload plus
  /// the check 0 mod 256.
  /// </summary>
  private static List<byte> CheckDigitArray(List<byte> buffer)
  {
    var bufSize = buffer.Count;
    byte result = 0xaa;
    for (var x = 3; x <= bufSize - 1; x++)
    {
      result = (byte)((result + buffer[x]) % 256);
    }

    // A check byte of 0 would read as a terminator, so the pair 0x80 0x80 is sent in its place.
    if (result == 0x00)
    {
      buffer.Add(0x80);
      buffer.Add(0x80);
    }
    else
    {
      buffer.Add((byte)(256 - result));
    }

    buffer.Add(0x00);
    return buffer;
  }

  /// <summary>
  /// The three copies of the new id are summed as newUnitId*3, wrapping in the byte cast. Example:
  /// id 5 gives 0xaa+0x0f = 0xb9, check 0x47.
  /// </summary>
  public void ChangeUnitId(byte unitId, byte newUnitId)
  {
    var checkDigitVal = CheckDigit((byte)(newUnitId * 3));
    if (checkDigitVal != 0)
    {
      var buffer = new byte[] { 0x00, unitId, 15, newUnitId, newUnitId, newUnitId, checkDigitVal, 0x00 };
      XmitData(buffer);
    }
    else
    {
      var buffer = new byte[] { 0x00, unitId, 15, newUnitId, newUnitId, newUnitId, (byte)0x80, (byte)0x80, 0x00 };
      XmitData(buffer);
    }
  }

  public void UpdateConfigGeneral(byte unitId, byte channel, byte setCommand,
    byte option1, byte option2, byte option3, byte option4)
  {
    // Frame: 00 unitId 0x0a setCommand and four options, then check and 0x00 from CheckDigitArray.
    var buffer = new List<byte> { 0x00, unitId, 0x0a, setCommand, option1, option2, option3, option4 };
    buffer = CheckDigitArray(buffer);
    XmitData(buffer.ToArray());
  }

  public void UpdateConfigCurve(byte unitId, byte setCommand, List<byte> curveList)
  {
    // Every curve byte enters the check digit, so the frame grows by curveList.Count.
    var buffer = new List<byte> { 0x00, unitId, 0x0a, setCommand };
    buffer.AddRange(curveList);
    buffer = CheckDigitArray(buffer);
    XmitData(buffer.ToArray());
  }

  public void UpdateConfigPixie(byte unitId, byte channel, byte setCommand,
    byte option1, byte option2,
    byte option3, byte option4,
    byte option5, byte option6,
    byte option7, byte option8,
    byte option9, byte option10,
    byte option11, byte option12,
    byte option13, byte option14,
    byte option15, byte option16,
    byte option17, byte option18,
    byte option19, byte option20,
    byte option21, byte option22,
    byte option23, byte option24,
    byte option25, byte option26,
    byte option27, byte option28,
    byte option29)
  {
    // Same layout as UpdateConfigGeneral with 29 option bytes.
    var buffer = new List<byte>
    {
      0x00,
      unitId,
      0x0a,
      setCommand,
      option1,
      option2,
      option3,
      option4,
      option5,
      option6,
      option7,
      option8,
      option9,
      option10,
      option11,
      option12,
      option13,
      option14,
      option15,
      option16,
      option17,
      option18,
      option19,
      option20,
      option21,
      option22,
      option23,
      option24,
      option25,
      option26,
      option27,
      option28,
      option29
    };
    buffer = CheckDigitArray(buffer);
    XmitData(buffer.ToArray());
  }

  public void UpdateConfigCC(byte unitId, byte channel, byte setCommand,
    byte option1, byte option2,
    byte option3, byte option4,
    byte option5, byte option6)
  {
    // Same layout as UpdateConfigGeneral with six option bytes.
    var buffer = new List<byte>
    {
      0x00,
      unitId,
      0x0a,
      setCommand,
      option1,
      option2,
      option3,
      option4,
      option5,
      option6
    };
    buffer = CheckDigitArray(buffer);
    XmitData(buffer.ToArray());
  }

  public async Task<bool> LoadFirmware(byte unitId, byte[] firmwareFileLine, int bootloadCommand)
  {
    var buffer = new List<byte>
    {
      0x00,
      unitId,
      0x89,
      (byte)bootloadCommand
    };

    // A line not led by 0x00 goes out raw after the 0x89 header and ends with 0x00, with no check
    // digit.
    if (firmwareFileLine.Length != 0 && firmwareFileLine[0] != 0x00 && bootloadCommand != 4)
    {
      foreach (var b in firmwareFileLine)
      {
        buffer.Add(b);
      }
      buffer.Add(0x00);
    }
    else if (bootloadCommand == 4 && firmwareFileLine.Length != 0)
    {
      buffer.Add(firmwareFileLine[0]);
      buffer = CheckDigitArray(buffer);
    }
    else
    {
      buffer = CheckDigitArray(buffer);
    }

    var bufferArray = buffer.ToArray();
    if (this.serialPort is not null)
    {
      // Waits in 10 ms steps without blocking the thread until earlier output has left the port.
      while (this.serialPort.BytesToWrite != 0) { await Task.Delay(10); }
    }
    this.XmitData(bufferArray);
    // True even when XmitData skipped the write because the port was closed.
    return true;
  }

  public async Task<bool> LoadFirmwareBlock(byte unitId, List<byte[]> firmwareFileBlock, int bootloadCommand)
  {
    var buffer = new List<byte>();
    foreach (var firmwareFileLine in firmwareFileBlock)
    {
      // Empty lines and lines led by 0x00 are skipped; each other line becomes its own
      // header-plus-0x00 frame, all sent in one write.
      if (firmwareFileLine.Length != 0 && firmwareFileLine[0] != 0x0)
      {
        buffer.AddRange(new List<byte>()
        {
          0x00,
          unitId,
          0x89,
          (byte)bootloadCommand
        });

        foreach (var b in firmwareFileLine)
        {
          buffer.Add(b);
        }

        buffer.Add(0x00);
      }
    }
    var bufferArray = buffer.ToArray();
    if (this.serialPort is not null)
    {
      while (this.serialPort.BytesToWrite != 0) { await Task.Delay(10); }
      // The whole block goes out in one write, so the timeout is raised to 10 s, then set back to
      // the 500 ms that Reconnect uses.
      this.serialPort.WriteTimeout = 10000;
    }
    this.XmitData(bufferArray);
    if (this.serialPort is not null)
    {
      this.serialPort.WriteTimeout = 500;
    }
    return true;
  }

  public override string ToString()
  {
    return this.serialPort?.IsOpen != true
      ? this.PortId == null
        ? "unknown serial port"
        : this.PortId + " (not open)"
      : this.serialPort.PortName + " " + this.serialPort.BaudRate;
  }

  /// <summary>
  /// Performs application-defined tasks associated with freeing, releasing, or
  /// resetting unmanaged resources.
  /// </summary>
  public void Dispose()
  {
    this.Dispose(true);
  }

  /// <summary>
  /// call with true when called from Dispose, call with false when called from a Finalizer
  /// reference https://msdn.microsoft.com/en-us/library/b1yfkh5e(v=vs.110).aspx
  /// </summary>
  /// <param name="disposing"></param>
  protected virtual void Dispose(bool disposing)
  {
    if (disposing)
    {
      this.Disconnect();
    }
  }

  /// <summary>
  /// Resets DataReceivedCount, and through Disconnect drops the old port and its statistics before
  /// opening a new one.
  /// </summary>
  internal void Reconnect()
  {
    if (this.PortId == null)
    {
      throw new InvalidOperationException("port is not set");
    }

    this.DataReceivedCount = 0;

    if (this.serialPort is not null)
    {
      this.logger.LogInformation("RALLEREXSerialBase.Reconnect: close open port " + this.PortId.UnqualifiedName);
      this.Disconnect();
    }

    // default values: read_timeout=500, write_timeout=500, stopbits = onestopbit, bytesize = 8, parity = None
    this.serialPort = new SerialPort(this.PortId.UnqualifiedName, this.BaudRate, Parity.None, 8, StopBits.One)
    {
      ReadTimeout = 500,
      WriteTimeout = 500
    };
    this.serialPort.Open();
    // Handlers are attached only after Open succeeds, so a failed open leaves no subscriptions.
    this.serialPort.DataReceived += this.SerialPort_DataReceived;
    this.serialPort.ErrorReceived += this.SerialPort_ErrorReceived;
    this.logger.LogDebug($"{nameof(Reconnect)}: {this.PortId.UnqualifiedName} at {this.BaudRate}");
    // Counting starts fresh for each opened port.
    this.ErrorStats = new ErrorStatistics();
    this.SetRts(true);
  }

  /// <summary>
  /// RTS only serves the RS-485 echo. A port without modem lines (a pseudo-terminal) refuses it with an
  /// IOException, and runs without it.
  /// </summary>
  private void SetRts(bool enable)
  {
    try
    {
      this.serialPort!.RtsEnable = enable;
    }
    catch (IOException)
    {
    }
  }

  /// <summary>
  /// SerialPort raises this on its own thread, so the queue is a concurrent one that DoPoll drains
  /// while it is filled here.
  /// </summary>
  protected virtual void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
  {
    if (sender is not SerialPort sp)
    {
      return;
    }

    try
    {
      if (this.receiveCapture)
      {
        while (sp.BytesToRead > 0)
        {
          this.receiveBuffer.Enqueue((byte)sp.ReadByte());
          this.DataReceivedCount++;
        }
      }
      else
      {
        // Outside a poll, incoming bytes are dropped and not counted.
        sp.DiscardInBuffer();
      }
    }
    catch (Exception ex)
    {
      // Read failures are only logged; DoPoll then runs until its timeout.
      this.logger.LogError(ex, "SerialPort_DataReceived: " + this.PortId?.UnqualifiedName);
    }
  }

  /// <summary>
  /// Every error is counted and sets errorReceived even outside a poll; the flag stays set until
  /// the next DoPoll clears it.
  /// </summary>
  protected virtual void SerialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
  {
    if (this.receiveCapture)
    {
      this.logger.LogWarning($"Error received on {this.PortId}: {e.EventType}");
    }
    this.ErrorStats?.CountError(e.EventType);
    this.errorReceived = true;
  }

  /// <summary>
  /// One counter per SerialError kind; Reconnect makes a new instance, so counts cover one open
  /// port.
  /// </summary>
  public class ErrorStatistics
  {
    public ErrorStatistics()
    {
      this.ErrorCountFrame = 0;
      this.ErrorCountOverrun = 0;
      this.ErrorCountRxOver = 0;
      this.ErrorCountRxParity = 0;
      this.ErrorCountTxFull = 0;
    }

    public int ErrorCountFrame { get; private set; }
    public int ErrorCountOverrun { get; private set; }
    public int ErrorCountRxOver { get; private set; }
    public int ErrorCountRxParity { get; private set; }
    public int ErrorCountTxFull { get; private set; }

    /// <summary>
    /// Any SerialError value without a case here is ignored.
    /// </summary>
    internal void CountError(SerialError errorType)
    {
      switch (errorType)
      {
        case SerialError.Frame:
          this.ErrorCountFrame++;
          break;

        case SerialError.Overrun:
          this.ErrorCountOverrun++;
          break;

        case SerialError.RXOver:
          this.ErrorCountRxOver++;
          break;

        case SerialError.RXParity:
          this.ErrorCountRxParity++;
          break;

        case SerialError.TXFull:
          this.ErrorCountTxFull++;
          break;
      }
    }
  }
}
