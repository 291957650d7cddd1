/*
 * Runs an RTSP control session over TCP port 554: RTSPClientThread.DoWork connects, sends SETUP,
 * then polls a shared RTSPClientThreadState every 100 ms while ReceiveCallback reads replies
 * asynchronously on another thread. The state's status field carries the handshake between them:
 * the callback parses the session and stream ids from the first complete reply and sets status 2;
 * DoWork then sends PLAY, moves to status 3 and sends OPTIONS about every ten seconds. RequestStop
 * ends the loop, which sends TEARDOWN before closing the socket.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.IO;

namespace ZY_viewer
{
    public class RTSPClientThreadState
    {
        /// <summary>
        /// Each receive reads at most this many bytes, so one reply may arrive over several
        /// callbacks and is joined in antwort.
        /// </summary>
        public const int BufferSize = 1000;
        public IPEndPoint e;
        public Socket c;
        /// <summary>
        /// 1 after SETUP is sent, 2 once the SETUP reply is parsed, 3 after PLAY is sent.
        /// </summary>
        public int status;
        public String sessionid = "";
        public String streamid = "";
        /// <summary>
        /// Starts at 2 because SETUP and PLAY send fixed CSeq values 0 and 1, so OPTIONS and
        /// TEARDOWN continue the numbering.
        /// </summary>
        public int CSeq = 2;
        /// <summary>
        /// Collects reply text across receives until the blank line that ends the headers is seen.
        /// </summary>
        public String antwort = "";
        public int liveticker;
        public int livetickertimeout;
        public byte[] buffer = new byte[BufferSize];
    }


    public class RTSPClientThread
    {
        public String url = "";
        public String sendername = "";
        /// <summary>
        /// Read from other threads; it becomes true with the first OPTIONS, about ten seconds after
        /// PLAY.
        /// </summary>
        public volatile bool ready = false;
        private IPEndPoint receiverEP;
        private Socket tcp;
        private int loop = 0;
        /// <summary>
        /// Every request line is sent with its own Send followed by this; a second CRLF with
        /// nothing before it ends the request.
        /// </summary>
        byte[] crlf = gstools.GetBytes("\r\n");

        public RTSPClientThreadState state;

        private void SendSetup()
        {

            tcp.Send(gstools.GetBytes("SETUP " + url + " RTSP/1.0"));
            tcp.Send(crlf);
            tcp.Send(gstools.GetBytes("CSeq: 0"));
            tcp.Send(crlf);
            // Asks for unicast RTP to local port 10022, with 10023 as the paired RTCP port.
            tcp.Send(gstools.GetBytes("Transport: RTP/AVP;unicast;client_port=10022-10023"));
            tcp.Send(crlf);
            tcp.Send(crlf);
        }

        private void SendPlay()
        {
            // Unlike SETUP, the target is built from sendername and the stream id taken from the
            // SETUP reply, not from url.
            tcp.Send(gstools.GetBytes("PLAY rtsp://" + sendername + ":554/stream=" + state.streamid + " RTSP/1.0"));
            tcp.Send(crlf);
            tcp.Send(gstools.GetBytes("CSeq: 1"));
            tcp.Send(crlf);
            tcp.Send(gstools.GetBytes("Session: " + state.sessionid));
            tcp.Send(crlf);
            tcp.Send(crlf);
        }

        private void SendOptions()
        {
            tcp.Send(gstools.GetBytes("OPTIONS * RTSP/1.0"));
            tcp.Send(crlf);
            tcp.Send(gstools.GetBytes("CSeq: " + state.CSeq));
            tcp.Send(crlf);
            tcp.Send(gstools.GetBytes("Session: " + state.sessionid));
            tcp.Send(crlf);
            tcp.Send(crlf);
            // Incremented after sending so the next OPTIONS or TEARDOWN gets the next number.
            state.CSeq++;
        }

        private void SendTeardown()
        {
            tcp.Send(gstools.GetBytes("TEARDOWN " + url + " RTSP/1.0"));
            tcp.Send(crlf);
            tcp.Send(gstools.GetBytes("CSeq: " + state.CSeq));
            tcp.Send(crlf);
            tcp.Send(gstools.GetBytes("Session: " + state.sessionid));
            tcp.Send(crlf);
            tcp.Send(gstools.GetBytes("Connection: close"));
            tcp.Send(crlf);
            tcp.Send(crlf);
            state.CSeq++;
        }

        /// <summary>
        /// Static, so everything it needs comes through AsyncState; it re-arms itself for as long
        /// as data keeps arriving.
        /// </summary>
        private static void ReceiveCallback(IAsyncResult ar)
        {
            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
            RTSPClientThreadState state = (RTSPClientThreadState)ar.AsyncState;

            try
            {

                // Read data from the client socket. 
                if (state.c.Connected)
                {
                    // Zero bytes means the server closed the connection; then no new receive is
                    // started and the chain ends.
                    int bytesRead = state.c.EndReceive(ar);
                    if (bytesRead > 0)
                    {
                        // There  might be more data, so store the data received so far. 
                        byte[] received = new byte[bytesRead];
                        // Only the first bytesRead bytes are copied because the same buffer is
                        // reused for every receive.
                        for (int i = 0; i < bytesRead; i++)
                        {
                            received[i] = state.buffer[i];
                        }

                        state.antwort = state.antwort + gstools.GetString(received);

                        if (state.antwort.IndexOf("\r\n\r\n") > 0)
                        {
                            // All the data has been read from the client;
                            // For now just print it to the console.
                            String erstezeile = state.antwort.Substring(0, state.antwort.IndexOf("\r\n"));
                            Console.WriteLine(erstezeile + " #" + state.CSeq); // TEST write out answers

                            //Puh, zumindest sollte erst mal was angekommen sein ... jop, ist angekommen
                            if (state.status == 1)
                            {

                                // Session id is taken as the text between "Session: " and the
                                // end of its line, whatever the order of the headers.
                                int i1 = state.antwort.IndexOf("Session: ");
                                int i2 = state.antwort.IndexOf("\r\n", i1);

                                // Example: "Session: 12345678\r\n" at i1 = 100 gives i2 = 117 and
                                // Substring(109, 8), that is "12345678". Anything after the id on
                                // that line stays in sessionid and is sent back as is. If the
                                // header is missing, i1 is -1, the next IndexOf throws, and the
                                // catch below logs it.
                                state.sessionid = state.antwort.Substring(i1 + 9, i2 - i1 - 9);

                                i1 = state.antwort.IndexOf("com.ses.streamID: ");
                                i2 = state.antwort.IndexOf("\r\n", i1);

                                // 18 is the length of "com.ses.streamID: "; the id lies between
                                // that and the end of its line.
                                state.streamid = state.antwort.Substring(i1 + 18, i2 - i1 - 18);
                                // Headers are parsed only while status is 1, so later replies are
                                // just counted; status 2 tells DoWork to send PLAY.
                                state.status = 2;
                            }

                            // clear antwort
                            state.antwort = "";

                            //and update ticker 
                            state.liveticker++;
                            state.livetickertimeout = 90;

                        }
                        // Get the rest of the data.
                        state.c.BeginReceive(state.buffer, 0, RTSPClientThreadState.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                     }
                }
            }
            catch (Exception e)
            {
                // After an exception no BeginReceive is issued, so no further replies are read.
                Console.WriteLine(e.ToString());
            }
        }

        public void DoWork()
        {
            // sendername must be a numeric IPv4 address, since it goes through IPAddress.Parse and
            // the socket is InterNetwork.
            receiverEP = new IPEndPoint(IPAddress.Parse(sendername), 554);
            tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // Sits outside the try, so a failed connect propagates to the caller.
            tcp.Connect(receiverEP);
            state = new RTSPClientThreadState();
            state.e = receiverEP;
            state.c = tcp;
            state.status = 1;
            state.livetickertimeout = 90;
            SendSetup();
            try
            {
                // The first receive starts only after SETUP is sent; each callback starts the next
                // one.
                tcp.BeginReceive(state.buffer, 0, RTSPClientThreadState.BufferSize, 0, new AsyncCallback(ReceiveCallback), state);
                while (!_shouldStop)
                {
                    // do stuff
                    System.Threading.Thread.Sleep(100);  //  let's do stuff 10 times per second... reasonable?
                    switch (state.status)
                    {
                        case 2:
                            SendPlay();
                            state.status = 3;
                            break;
                        case 3:
                            loop++;
                            // loop grows by one per 100 ms sleep, so 101 passes, roughly 10.1
                            // seconds, separate each OPTIONS, which keeps the session alive.
                            if (loop > 100)
                            { // every 10 Seconds ROPT
                                if (loop > 2)
                                    ready = true;
                                loop = 0;
                                SendOptions();
                            }
                            break;
                    }
                }

                //stop & quit
                SendTeardown();
                // Gives the server a second to answer TEARDOWN before the socket is shut down.
                System.Threading.Thread.Sleep(1000);
                tcp.Shutdown(SocketShutdown.Both);
                tcp.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                tcp.Close();
            }
        }

        private volatile bool _shouldStop;
        /// <summary>
        /// Called from another thread; the flag is volatile so the polling loop sees it and exits
        /// within one 100 ms sleep.
        /// </summary>
        public void RequestStop()
        {
            _shouldStop = true;
        }

    }
}
