/*
 * Reads key codes from two sources and passes them to a KeyFoundHandler. MFReader reads text lines
 * from a serial port on a pool task. Z5RController keeps a TCP connection to a controller on port
 * 9900 and runs a receive thread that reassembles its JSON messages; it reports the code of the
 * first key_found event after reordering its character pairs. Pass sends commands over the same
 * socket to switch the lock output, sound the beeper and switch the lock back. Each class starts
 * its loop in the constructor and ends it in Dispose by clearing a flag and closing the port or
 * socket.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace LormeDor.iiko.Front.HT
{
    /// <summary>
    /// Opens the port in the constructor and hands every line read to the handler until Dispose.
    /// </summary>
    public class MFReader : IDisposable
    {
        /// <summary>
        /// Each MFReader has its own, so disposing one ends only its own read loop.
        /// </summary>
        public bool alive = false;
        
        private SerialPort _ser;

        private readonly KeyFoundHandler _handler;
        
        public MFReader(string port, KeyFoundHandler handler)
        {
            _handler = handler;
            // 9600 baud, 8 data bits, no parity, one stop bit. The 3000 ms ReadTimeout makes
            // ReadLine give up at least every 3 s, so the loop rechecks alive even when no card is
            // presented.
            _ser = new SerialPort(
                port,
                9600, 
                Parity.None, 
                8,
                StopBits.One 
            )
            {
                ReadTimeout = 3000
            };
            Init();
        }
        
        private void Init()
        {
            // If the port fails to open, the error reaches the caller and no read loop starts.
            _ser.Open();
            alive = true;
            Task.Run(() => ReadRoutine());
        }
        
        private void ReadRoutine()
        {
            while (alive)
            {
                try
                {
                    // ReadLine blocks until a newline and returns the line without it; the text
                    // goes to the handler as read, without any reordering.
                    var data = _ser.ReadLine();
                    // The handler runs on the read task inside the try, so an exception it throws
                    // is swallowed and reading goes on.
                    _handler(data);
                }
                catch (TimeoutException)
                {
                }
                catch (IOException)
                {
                }
                catch (Exception)
                {
                    
                }
            }
        }

        /// <summary>
        /// A ReadLine still waiting throws once the port closes; the catch-all takes it and the
        /// loop ends on the cleared flag.
        /// </summary>
        public void Dispose()
        {
            alive = false;
            _ser.Close();
        }
    }
    
    /// <summary>
    /// Receives controller events on a dedicated thread and sends commands on the same socket.
    /// </summary>
    public class Z5RController : IDisposable
    {
        private const int port = 9900;
        
        private IPEndPoint remoteIP;
        private Socket _client;
        private Thread loopThread;
        private bool work;
        
        private KeyFoundHandler _keyFoundHandler;
        
        public bool locked = true;

        /// <summary>
        /// One Receive returns at most 1024 bytes, so a longer message arrives split. A read that
        /// leaves an object open is kept in pending and joined to the next read.
        /// </summary>
        private byte[] buffer = new byte[1024];
        private string pending = "";
        JavaScriptSerializer _serializer = new JavaScriptSerializer();
        
        private delegate void EventRecievedHandler(CTRLEvents events);
        
        private event EventRecievedHandler EventRecieved;

        public Z5RController(IPAddress ipAddress)
        {
            remoteIP = new IPEndPoint(ipAddress, port);
            _client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Besides bounding each Receive, this value is the first wait used by Reconnect.
            _client.ReceiveTimeout = 30000;
            // Connect swallows its errors, so the constructor doesn't fail when the controller is
            // unreachable; the receive loop keeps retrying.
            Connect();
            work = true;
            loopThread = new Thread(RecieveRoutine);
            loopThread.Start();
            
            EventRecieved += EventRecieveHandle;
        }
        
        public void SubscribeOnKeyFound(KeyFoundHandler handler)
        {
            _keyFoundHandler = handler;
        }

        /// <summary>
        /// events.events holds one dictionary per event, as JavaScriptSerializer builds them. Only
        /// the first key_found event is used; no match, a missing code key or an index error in
        /// RebuildCard all give null.
        /// </summary>
        private string KeyFoundHandle(dynamic events)
        {
            try
            {
                foreach (dynamic iterEvent in events.events)
                {
                    if (iterEvent["event"] == "key_found")
                    {
                        string code = iterEvent["code"];
                        code = RebuildCard(code);
                        return code;
                    }
                }
            }
            catch (Exception)
            {
                // parse error
            }
            return null;
        }
        
        private void EventRecieveHandle(CTRLEvents events)
        {
            // Without a subscriber the message isn't searched at all.
            if (_keyFoundHandler != null)
            {
                string code = KeyFoundHandle(events);
                if (code != null)
                    _keyFoundHandler(code);
            }
        }

        /// <summary>
        /// Walks the string from the end in steps of two and emits the pair before each step.
        /// Example: "AABBCCDD" (length 8) gives i = 6, 4, 2 and so "CC", "BB", "AA", i.e. "CCBBAA";
        /// the last pair is not copied. Lengths 0 to 2 give "".
        /// </summary>
        private static string RebuildCard(string s)
        {
            string res = "";
            for (int i = s.Length - 2; i > 0; i -= 2)
            {
                res += s[i - 2];
                res += s[i - 1];
            }
            return res;
        }
        
        /// <summary>
        /// Disconnect(true) leaves the socket reusable before connecting again. Any exception from
        /// either call is dropped, so callers read Connected to learn the outcome.
        /// </summary>
        private void Connect()
        {
            try
            {
                _client.Disconnect(true);
                _client.Connect(remoteIP);
            }
            catch (Exception)
            {
                // ignored
            }
        }


        private void RecieveRoutine()
        {
            while (work)
            {
                // While the connection is down, a connect attempt is made once a second until
                // Dispose. A message left open by the lost connection is dropped.
                pending = "";
                if (_client.Connected == false)
                {
                    Connect();
                    if (_client.Connected == false)
                        Thread.Sleep(1000);
                }
                while (work && _client.Connected)
                {
                    try
                    {
                        int recieved = _client.Receive(buffer);
                        // The controller closed the connection; Disconnect lets the socket
                        // connect again.
                        if (recieved == 0)
                        {
                            _client.Disconnect(true);
                            continue;
                        }
                        string data = Encoding.ASCII.GetString(buffer, 0, recieved);
                        // NUL bytes, tabs and line breaks are removed before brace counting, so
                        // framing rests on braces alone.
                        data = data.Replace("\0", "");
                        data = Regex.Replace(data, @"\t|\n|\r", "");
                        data = pending + data;
                        // Counts every brace, those inside strings too. Example: a read of
                        // {"events":[{"event" has two { and no }, so it is kept; when the rest
                        // arrives the counts match, pending is emptied and the joined text is
                        // parsed.
                        pending = data.Count(c => c == '{') > data.Count(c => c == '}') ? data : "";
                        if (pending != "")
                            continue;
                        if (data.Contains("}{"))
                        {
                            // Splitting removes the two braces at each seam:
                            // {"events":[...]}{"events":[...]} gives {"events":[...] and
                            // "events":[...]}. The next steps put back a leading { on a piece
                            // starting with a quote and a trailing } on one ending with ].
                            var jsons = data.Split(new string[] { "}{" }, StringSplitOptions.None);
                            foreach (var json in jsons)
                            {
                                string newJson = json;
                                if (newJson[0] == '"')
                                {
                                    newJson = '{' + newJson;
                                }

                                if (newJson[newJson.Length - 1] == ']')
                                {
                                    newJson += '}';
                                }

                                // A piece still not wrapped in braces ends the loop, and the later
                                // pieces of this read are dropped.
                                if (newJson[0] != '{' || newJson[newJson.Length - 1] != '}')
                                {
                                    break;
                                }
                                else
                                {
                                    // In a batch only pieces mentioning key_found are
                                    // deserialized; a single message is deserialized whatever it
                                    // holds.
                                    if (newJson.Contains("key_found"))
                                    {
                                        var events = _serializer.Deserialize<CTRLEvents>(newJson);
                                        EventRecieved(events);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Malformed JSON makes the serializer throw, and the catches below
                            // drop the message; the event handlers run on this thread.
                            var events = _serializer.Deserialize<CTRLEvents>(data);
                            EventRecieved(events);
                        }
                    }
                    catch (SocketException ex)
                    {
                        // A 30000 ms wait with no data ends here; the inner loop then checks work
                        // and Connected again.
                        if (ex.SocketErrorCode == SocketError.TimedOut)
                        {
                        }
                        else
                        {
                            
                        }
                    }
                    catch (ArgumentException)
                    {
                        
                    }
                    catch (Exception)
                    {
                        
                    }
                }
            }
        }

        /// <summary>
        /// On a SocketException it waits in Reconnect and, if that connects, sends again by calling
        /// itself, so this repeats as long as sends fail and reconnects succeed. Other errors give
        /// false.
        /// </summary>
        private bool Send(string data)
        {
            try
            {
                byte[] msg = Encoding.ASCII.GetBytes(data);
                _client.Send(msg);
                return true;
            }
            catch (SocketException)
            {
                if (Reconnect())
                    return Send(data);
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
        
        private bool Reconnect()
        {
            // The wait grows from 30000 ms by 1000 ms per attempt and stops after the 60000 ms
            // wait. That is 31 attempts and about 1,395,000 ms (about 23 min) of sleep in total.
            // It returns as soon as an attempt connects.
            int time = _client.ReceiveTimeout;
            while (_client.Connected == false)
            {
                Connect();
                if (_client.Connected)
                    break;
                Thread.Sleep(time);
                if (time == 60000)
                    break;
                time += 1000;
            }
            return _client.Connected;
        }

        private bool Open()
        {
            return Send("{\"commands\": [{\"cmd\": \"set_out\", \"out\": \"lock\", \"value\": 0}]}");
        }

        private bool Close()
        {
            return Send("{\"commands\": [{\"cmd\": \"set_out\", \"out\": \"lock\", \"value\": 1}]}");
        }

        /// <summary>
        /// snd stays at 1 for 3000 ms, then goes back to 0; the calling thread is blocked the whole
        /// time.
        /// </summary>
        private void Beep()
        {
            Send("{\"commands\": [{\"cmd\": \"set_out\", \"out\": \"snd\", \"value\": 1}]}");
            Task.Delay(3000).Wait();
            Send("{\"commands\": [{\"cmd\": \"set_out\", \"out\": \"snd\", \"value\": 0}]}");
        }

        /// <summary>
        /// The sequence runs on a pool task, so the caller doesn't wait through the beep or any
        /// Reconnect wait. The results of Open and Close are not checked, and two quick calls can
        /// overlap.
        /// </summary>
        public void Pass()
        {
            Task.Run(() =>
            {
                Open();
                Beep();
                Close();
            });
        }
        
        /// <summary>
        /// Closing the socket ends a blocking Receive with an exception, which the loop catches
        /// before it sees work cleared, so the Join can return; any error here is ignored.
        /// </summary>
        public void Dispose()
        {
            try
            {
                work = false;
                if (_client.Connected)
                    _client.Shutdown(SocketShutdown.Both);
                _client.Close();
                loopThread.Join();
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// JavaScriptSerializer maps the message's events array to the property of the same name and
    /// needs the parameterless constructor to build the object.
    /// </summary>
    public class CTRLEvents
    {
        public object[] events { get; set; }
        public CTRLEvents()
        {
            
        }
    }
    
    /// <summary>
    /// MFReader passes the raw line; Z5RController passes the code after RebuildCard.
    /// </summary>
    public delegate void KeyFoundHandler(string code);
}
