/*
 * Tests for MFReader, using a socat pseudo-terminal pair as the serial line. Text written to the
 * card end shows up at the port end, where the reader should hand each newline-terminated line to
 * its handler in order. A second test checks that opening a path that does not exist throws
 * IOException.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LormeDor.iiko.Front.HT;
using Xunit;

namespace Tests
{
    // socat's pseudo-terminal pair plays the reader's serial line; the process runs with
    // stubs/ptyserial.so preloaded, as the README's test command does.
    public class ReaderTests
    {
        [Fact]
        public void LinesFromTheSerialPortReachTheHandlerInOrder()
        {
            // A fresh random directory keeps the two pty links apart from other runs and is
            // deleted in the finally block.
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string port = Path.Combine(dir, "reader"), card = Path.Combine(dir, "card");
            var socat = Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={card}");
            try
            {
                // Waits up to five seconds (50 tries of 100 ms) for socat to create both links.
                for (int i = 0; i < 50 && !(File.Exists(port) && File.Exists(card)); i++)
                    Thread.Sleep(100);
                var lines = new BlockingCollection<string>();
                using (new MFReader(port, line => lines.Add(line)))
                using (var far = new StreamWriter(new FileStream(card, FileMode.Open, FileAccess.Write)))
                {
                    // A second reader on the same port is opened and disposed while the first is
                    // open, and the first must still receive both lines.
                    new MFReader(port, _ => { }).Dispose();
                    far.Write("0A1B2C3D\n");
                    far.Flush();
                    far.Write("4E5F6A7B\n");
                    far.Flush();
                    Assert.True(lines.TryTake(out var first, 5000));
                    Assert.True(lines.TryTake(out var second, 5000));
                    // Lines reach the handler without the trailing newline, in the order they were
                    // written.
                    Assert.Equal(new[] { "0A1B2C3D", "4E5F6A7B" }, new[] { first, second });
                }
            }
            finally
            {
                socat.Kill();
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void AFailedOpenReachesTheCaller()
        {
            var port = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // A random name under the temp path does not exist, so the constructor must throw
            // right away instead of failing later.
            Assert.Throws<IOException>(() => new MFReader(port, _ => { }));
        }
    }
}
