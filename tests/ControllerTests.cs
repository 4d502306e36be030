/*
 * Tests for Z5RController, with a loopback TCP listener on port 9900 standing in for the device.
 * The constructor starts the listener, builds the controller and blocks in AcceptSocket until the
 * controller connects, so each test begins with a live connection held in _device. The tests send
 * newline-terminated JSON event lines to the controller and check which codes reach the subscribed
 * handler. They also check the reconnect after an outage, the command sequence sent by Pass, and
 * that Dispose closes the link.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LormeDor.iiko.Front.HT;
using Xunit;

namespace Tests
{
    // A TcpListener on 127.0.0.1:9900 plays the controller.
    public class ControllerTests : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 9900);
        private readonly Z5RController _controller;
        private readonly Socket _device;

        public ControllerTests()
        {
            // ReuseAddress lets the next test bind 9900 again right after the previous test
            // stopped its listener.
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            _controller = new Z5RController(IPAddress.Loopback);
            _device = _listener.AcceptSocket();
            // A missing reply then fails the receive after ten seconds instead of hanging the
            // test.
            _device.ReceiveTimeout = 10000;
        }

        public void Dispose()
        {
            _device.Close();
            _listener.Stop();
            // Dispose runs on a task capped at five seconds, so a controller that never finishes
            // disposing cannot stall the test run.
            Task.Run(() => _controller.Dispose()).Wait(5000);
        }

        private void Send(string data) => _device.Send(Encoding.ASCII.GetBytes(data));

        /// <summary>
        /// One event is a single-element events array followed by CRLF, the line terminator the
        /// controller is fed.
        /// </summary>
        private static string Event(string name, string code) =>
            "{\"events\":[{\"event\":\"" + name + "\",\"code\":\"" + code + "\"}]}\r\n";

        private static string Take(BlockingCollection<string> codes)
        {
            Assert.True(codes.TryTake(out var code, 5000), "no code handed on");
            return code;
        }

        [Fact]
        public void KeyFoundCodesReachTheHandlerRebuilt()
        {
            var codes = new BlockingCollection<string>();
            _controller.SubscribeOnKeyFound(code => codes.Add(code));

            Send(Event("key_found", "AABBCCDDEE"));
            // The handler is expected to receive the code without its last byte and with the
            // remaining bytes reversed: AA BB CC DD EE becomes DD CC BB AA.
            Assert.Equal("DDCCBBAA", Take(codes));

            // Two events arrive in one send, and both must come out in their original order.
            Send(Event("key_found", "11223344") + Event("key_found", "55667788"));
            Assert.Equal("332211", Take(codes));
            Assert.Equal("776655", Take(codes));

            var split = Event("key_found", "A1B2C3D4E5");
            Send(split.Substring(0, 30));
            // The pause makes the two halves arrive as separate reads, so the controller has to
            // join them into one line.
            Thread.Sleep(200);
            Send(split.Substring(30));
            Assert.Equal("D4C3B2A1", Take(codes));

            // An event other than key_found and a code with an odd number of hex digits must both
            // produce nothing. The last valid code coming out alone, followed by an empty
            // collection, is taken as proof of that.
            Send(Event("door_open", "11223344"));
            Send(Event("key_found", "ABC"));
            Send(Event("key_found", "0102030405"));
            Assert.Equal("04030201", Take(codes));
            Assert.Empty(codes);
        }

        [Fact]
        public void ReconnectsAndHandsOnKeysAfterTheControllerWasDown()
        {
            var codes = new BlockingCollection<string>();
            _controller.SubscribeOnKeyFound(code => codes.Add(code));
            _listener.Stop();
            _device.Close();
            // The controller stays down through at least one connect attempt.
            Thread.Sleep(1500);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            var accept = _listener.AcceptSocketAsync();
            Assert.True(accept.Wait(5000), "no reconnect");
            using (var device = accept.Result)
            {
                device.Send(Encoding.ASCII.GetBytes(Event("key_found", "AABBCCDDEE")));
                Assert.Equal("DDCCBBAA", Take(codes));
            }
        }

        [Fact]
        public void PassSendsLockAndSoundCommandsInOrder()
        {
            _controller.Pass();
            var text = "";
            var buffer = new byte[1024];
            // Replies may arrive in pieces, so reads are appended until four command messages have
            // been seen.
            while (Regex.Matches(text, "commands").Count < 4)
                text += Encoding.ASCII.GetString(buffer, 0, _device.Receive(buffer));
            var outs = Regex.Matches(text, "\"out\": \"(\\w+)\", \"value\": (\\d)").Cast<Match>()
                .Select(m => m.Groups[1].Value + m.Groups[2].Value);
            // Pass must send exactly these four out/value settings in this order.
            Assert.Equal(new[] { "lock0", "snd1", "snd0", "lock1" }, outs);
        }

        [Fact]
        public void DisposeEndsTheConnectionWhileTheControllerHoldsIt()
        {
            Assert.True(Task.Run(() => _controller.Dispose()).Wait(5000), "Dispose did not return");
            // A zero-byte receive means the controller closed its end of the connection.
            Assert.Equal(0, _device.Receive(new byte[1]));
        }
    }
}
