using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using ZenriVel.DotNetShared;
using ZenriVel.PlayerLib.Comm;
using ZenriVel.PlayerLib.Timecode;
using Tc = ZenriVel.PlayerLib.Timecode.Timecode;

namespace ZenriVel.PlayerLib.Tests.Timecode;

public class ArtNetTimecodeTests
{
    [Fact]
    public void TransmitterSendsOneTimecodePacketPerFrame()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 6454));
        listener.Client.ReceiveTimeout = 3000;
        var outputs = StartOutputs(TimecodeMode.Transmit);
        try
        {
            var start = Tc.FromTime(10, 19, 59, 22, FrameRate.Fps25);

            // The output thread makes the Art-Net socket when it next checks its ports; until then a send does nothing.
            var deadline = DateTime.UtcNow.AddSeconds(3);
            while (listener.Available == 0 && DateTime.UtcNow < deadline)
            {
                outputs.OutputDMX.SendTimecodeAsync(start).Wait();
                Thread.Sleep(20);
            }

            List<byte[]> packets = [];
            var bestSecond = long.MaxValue;
            // Frames are due every 40 ms from Start, so the second at 80 ms; a first delay left uncorrected puts it at
            // 120 ms or later. The best of a few starts keeps a busy machine's timer jitter out.
            for (var run = 0; run < 3 && bestSecond > 105; run++)
            {
                Thread.Sleep(50);
                while (listener.Available > 0)
                {
                    Receive(listener);
                }

                var state = new TimecodeState { NextTransmitTimecode = start };
                using var transmitter = new ArtNetTransmitter(outputs, state, NullLogger.Instance);
                var clock = Stopwatch.StartNew();
                transmitter.Start(FrameRate.Fps25);
                packets = [Receive(listener), Receive(listener)];
                bestSecond = Math.Min(bestSecond, clock.ElapsedMilliseconds);
                packets.AddRange([Receive(listener), Receive(listener)]);
            }

            Assert.InRange(bestSecond, 0, 105);
            foreach (var data in packets)
            {
                Assert.Equal(19, data.Length);
                Assert.Equal("Art-Net\0", Encoding.ASCII.GetString(data, 0, 8));
                Assert.Equal(0x9700, BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8)));
                Assert.Equal(1, data[18]);
            }

            var labels = packets.Select(p => $"{p[17]:D2}:{p[16]:D2}:{p[15]:D2}:{p[14]:D2}");
            Assert.Equal(["10:19:59:22", "10:19:59:23", "10:19:59:24", "10:20:00:00"], labels);
        }
        finally
        {
            outputs.Dispose();
        }
    }

    [Fact]
    public void RestartDuringATickSendsItsFirstFrameAFrameLater()
    {
        // The tick under way when Start is called again must not re-time the new timer: its first frame is due 40 ms
        // after the restart; a late re-arm puts it at 80 ms. The best of a few starts keeps timer jitter out.
        var best = double.MaxValue;
        for (var run = 0; run < 3 && best > 60; run++)
        {
            var outputs = DispatchProxy.Create<IOutputs, TickOutputs>();
            var ticks = (TickOutputs)(object)outputs;
            using var transmitter = new ArtNetTransmitter(outputs, new TimecodeState(), NullLogger.Instance);
            transmitter.Start(FrameRate.Fps25);
            ticks.Entered.Wait();
            _ = Task.Run(() => { Thread.Sleep(10); ticks.Gate.Set(); });
            transmitter.Start(FrameRate.Fps25);
            var restarted = Stopwatch.GetTimestamp();
            while (ticks.Ticks.Count < 2) Thread.Sleep(1);
            best = Math.Min(best, Stopwatch.GetElapsedTime(restarted, ticks.Ticks.ElementAt(1)).TotalMilliseconds);
        }

        Assert.InRange(best, 0, 60);
    }

    /// <summary>Outputs that note each tick's call for the DMX output (and give none); the first call waits for Gate.</summary>
    public class TickOutputs : DispatchProxy
    {
        public ManualResetEventSlim Entered { get; } = new();
        public ManualResetEventSlim Gate { get; } = new();
        public ConcurrentQueue<long> Ticks { get; } = new();

        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Ticks.Enqueue(Stopwatch.GetTimestamp());
            Entered.Set();
            if (Ticks.Count == 1) Gate.Wait();
            return null;
        }
    }

    [Fact]
    public void ReceivedTimecodePacketsRaiseTimecodeReceived()
    {
        var outputs = StartOutputs(TimecodeMode.Receive);
        try
        {
            var received = new ConcurrentQueue<Tc>();
            outputs.OutputDMX.TimecodeReceived += (_, tc) => received.Enqueue(tc);
            using var sender = new UdpClient();
            var target = new IPEndPoint(IPAddress.Loopback, 6454);

            // 02:03:04:05 at 25 fps (type 1), sent until the output thread has bound the socket, after an ArtPoll
            // (op code 0x2000) and an ArtNzs (0x5100: universe 5, 8 slots), which are not timecode.
            byte[][] others = [[.. "Art-Net\0"u8, 0x00, 0x20, 0, 14, .. new byte[10]], [.. "Art-Net\0"u8, 0x00, 0x51, 0, 14, 0, 0, 5, 0, 0, 8, 1, 2, 3, 4, 5, 6, 7, 8]];
            var deadline = DateTime.UtcNow.AddSeconds(3);
            while (received.IsEmpty && DateTime.UtcNow < deadline)
            {
                Array.ForEach(others, p => sender.Send(p, target));
                sender.Send(Packet(5, 4, 3, 2, 1), target);
                Thread.Sleep(20);
            }

            sender.Send(Packet(2, 0, 1, 0, 2), target);
            Array.ForEach(others, p => sender.Send(p, target));
            sender.Send(Packet(23, 59, 59, 23, 0), target);
            deadline = DateTime.UtcNow.AddSeconds(3);
            while (received.Count(tc => tc.FrameRate != FrameRate.Fps25) < 2 && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(10);
            }

            Assert.All(received.Where(tc => tc.FrameRate == FrameRate.Fps25), tc => Assert.Equal(Tc.FromTime(2, 3, 4, 5, FrameRate.Fps25), tc));
            Assert.Equal([Tc.FromTime(0, 1, 0, 2, FrameRate.Fps29_97_DF), Tc.FromTime(23, 59, 59, 23, FrameRate.Fps24)],
                         received.Where(tc => tc.FrameRate != FrameRate.Fps25));
        }
        finally
        {
            outputs.Dispose();
        }
    }

    private static Outputs StartOutputs(TimecodeMode mode)
    {
        TestSetup.LoadSettings(new { dmxNetworks = Array.Empty<object>() });
        var outputs = new Outputs(new Log(NullLogger.Instance), TestSetup.Licensed());
        outputs.CreateOutputThreads();

        // The output thread first opens its ports and then clears CheckPorts; a mode set meanwhile could be lost.
        var deadline = DateTime.UtcNow.AddSeconds(3);
        while (outputs.OutputDMX.CheckPorts && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(5);
        }

        outputs.OutputDMX.SetTimecodeMode(mode, IPAddress.Loopback);
        return outputs;
    }

    private static byte[] Receive(UdpClient listener)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        return listener.Receive(ref from);
    }

    /// <summary>
    /// OpTimeCode: ID, op code 0x9700 (low byte first), protocol version 14, two spare bytes, frames, seconds, minutes,
    /// hours, type.
    /// </summary>
    private static byte[] Packet(byte frames, byte seconds, byte minutes, byte hours, byte type) =>
        [.. "Art-Net\0"u8, 0x00, 0x97, 0, 14, 0, 0, frames, seconds, minutes, hours, type];
}
