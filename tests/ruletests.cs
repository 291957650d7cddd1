/*
 * Checks the parts beneath the window without opening it: stboxdata parsing, list styles, stream
 * address and guide storage; the gstools byte routines; the announcement fields of gslogininfo;
 * the simpleXmlReader tokenizer; and the gstcpreceiver and RTSPClientThread socket loops. The
 * stboxdata tests call viewer.freshdata first, so saves and loads go to a new folder. Each socket
 * test runs the worker's DoWork on a background thread and plays the receiver's end of the
 * connection on a local listener. It then polls the worker's queue or state until the expected
 * result appears.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ZY_viewer.Tests
{
    /// <summary>
    /// The rules the jobs rest on, a class of tests for each part.
    /// </summary>
    public class stboxdatatests
    {
        /// <summary>
        /// Wraps a body in the XML declaration and Command root that HandlebySignatur expects,
        /// which also lifts any message past the 70-byte floor tested below.
        /// </summary>
        private static byte[] answer(string body)
        {
            return Encoding.ASCII.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" ?><Command request=\"0\">" + body + "</Command>");
        }

        /// <summary>
        /// Points saves at a new folder before building stboxdata, so nothing saved by another test
        /// is loaded.
        /// </summary>
        private static stboxdata fresh()
        {
            viewer.freshdata();
            return new stboxdata();
        }

        [Fact]
        public void an_answer_for_a_known_program_updates_it_and_keeps_its_favourites()
        {
            stboxdata d = fresh();
            stboxprogram known = new stboxprogram { ProgramId = "00000000100101", ProgramName = "Old", isfav1 = true, fav1idx = 1 };
            d.programs.Add(known);
            // The test expects 1 here: the first parm matches the known id and updates it, and the
            // second adds a new program after it.
            Assert.Equal(1, d.HandlebySignatur(answer(
                "<parm><ProgramId>00000000100101</ProgramId><ProgramName>New</ProgramName><ProgramType>1</ProgramType></parm>" +
                "<parm><ProgramId>00000000100102</ProgramId><ProgramName>Other</ProgramName></parm>")));
            Assert.Equal(new[] { "New", "Other" }, d.programs.Select(x => x.ProgramName));
            // The same reference, not an equal copy: the update writes into the existing object,
            // which is why its favourite fields survive.
            Assert.Same(known, d.programs[0]);
            Assert.Equal(1, known.ProgramType);
            Assert.True(known.isfav1);
            Assert.Equal(1, known.fav1idx);
        }

        [Fact]
        public void the_four_list_styles()
        {
            stboxdata d = fresh();
            d.programs.Add(new stboxprogram { ProgramName = "tv fav1", ProgramType = 0, isfav1 = true });
            d.programs.Add(new stboxprogram { ProgramName = "radio fav2", ProgramType = 1, isfav2 = true });
            d.programs.Add(new stboxprogram { ProgramName = "tv", ProgramType = 0 });
            // Style 0 lists everything, 1 only ProgramType 0, 2 only first favourites and 3 only
            // second favourites, each in list order.
            string[][] expected = { new[] { "tv fav1", "radio fav2", "tv" }, new[] { "tv fav1", "tv" }, new[] { "tv fav1" }, new[] { "radio fav2" } };
            for (int style = 0; style < 4; style++)
            {
                d.MakeDisplayList(style);
                Assert.Equal(expected[style], d.display.Select(x => x.ProgramName));
            }
        }

        [Fact]
        public void the_stream_address_comes_from_the_program_its_transponder_and_satellite()
        {
            stboxdata d = fresh();
            // Two satellites, then a transponder on SatIndex 2; the expected address takes
            // alisatid=2, freq 10719, sr 27500 and fec 3 from these, and Pol 1 appears as pol=v.
            d.HandlebySignatur(answer("<parm><SatName>A</SatName><SatNo>1</SatNo></parm><parm><SatName>B</SatName><SatNo>2</SatNo></parm>"));
            d.HandlebySignatur(answer("<parm><TpIndex>12</TpIndex><SatIndex>2</SatIndex><SystemRate>27500</SystemRate><Pol>1</Pol><Fec>3</Fec><Freq>10719</Freq></parm>"));
            stboxprogram p = new stboxprogram
            {
                ProgramId = "00000001200007", ModulationSystem = 1, ModulationType = 0, RollOff = 35, PilotTones = 1,
                ProgramType = 0, VideoPid = 101, AudioPid = "102", TtxPid = 103, SubPid = "", PmtPid = 104
            };
            // From the program: ModulationSystem 1 gives msys=dvbs2, ModulationType 0 gives qpsk,
            // RollOff 35 gives ro=0.35, PilotTones 1 gives plts=on, and the empty SubPid gives 0.
            // prognumber is the last five digits of the id, and pids repeats the video, audio,
            // teletext, subtitle and PMT pids in that order.
            Assert.Equal("rtsp://box.local:554/?alisatid=2&freq=10719&pol=v&msys=dvbs2&mtype=qpsk&ro=0.35&plts=on&sr=27500" +
                "&fec=3&camode=0&vpid=101&apid=102&ttxpid=103&subtpid=0&pmt=104&prognumber=00007&pids=101,102,103,0,104",
                d.getRtspUriQuery(p, "box.local"));
        }

        [Fact]
        public void an_answer_under_70_bytes_is_refused()
        {
            stboxdata d = fresh();
            // Both null and a bare 50-byte parm give -1, and neither adds a program.
            Assert.Equal(-1, d.HandlebySignatur(null));
            Assert.Equal(-1, d.HandlebySignatur(Encoding.ASCII.GetBytes("<parm><ProgramId>00000000100101</ProgramId></parm>")));
            Assert.Empty(d.programs);
        }

        [Fact]
        public void the_guide_is_saved_and_loaded_with_its_description()
        {
            stboxdata d = fresh();
            // today_date is the current day, so the times land on today; 2045 and 2130 are read as
            // HHmm, giving 20:45 and 21:30.
            d.HandlebySignatur(answer("<prog_epg><prog_no>00000000100101</prog_no><today_date>" + DateTime.Today.Day +
                "</today_date><epg_event><event_start_time>2045</event_start_time><event_end_time>2130</event_end_time>" +
                "<event_title>Late news</event_title><event_desc>News of the day.</event_desc></epg_event></prog_epg>"));
            stboxEPG ev = d.epg.Single();
            Assert.Equal(DateTime.Today.AddHours(20).AddMinutes(45), ev.starttime);
            Assert.Equal(DateTime.Today.AddHours(21).AddMinutes(30), ev.endtime);

            // A second stboxdata in the same folder loads the same fields, which shows the handler
            // already saved the guide to disk.
            stboxdata again = new stboxdata();
            Assert.Equal(0, again.LoadFromFileEPG());
            ev = again.epg.Single();
            Assert.Equal("00000000100101", ev.progno);
            Assert.Equal("Late news", ev.title);
            Assert.Equal("News of the day.", ev.desc);
            Assert.Equal(DateTime.Today.AddHours(20).AddMinutes(45), ev.starttime);
            Assert.Equal(DateTime.Today.AddHours(21).AddMinutes(30), ev.endtime);
        }
    }

    public class gstoolstests
    {
        [Fact]
        public void decode_reverses_and_scrambles_and_twice_restores()
        {
            // Three bytes go in, and the test expects them reversed and changed; a second call on
            // the result must restore the input, so decode is its own inverse here.
            byte[] b = { 1, 2, 3 };
            gstools.decode(b, 3);
            Assert.Equal(new byte[] { 0x58, 0x59, 0x5A }, b);
            gstools.decode(b, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, b);
        }

        [Fact]
        public void decompress_of_bad_data_gives_null()
        {
            // A zlib header followed by bytes that are not valid deflate data; Decompress must
            // return null rather than throw.
            Assert.Null(gstools.Decompress(new byte[] { 0x78, 0x9C, 0xFF, 0xFF, 0xFF }));
        }
    }

    public class gslogininfotests
    {
        [Fact]
        public void the_fields_of_an_announcement()
        {
            // A 108-byte announcement built by offset: the magic at 0, the model text at 20, and
            // single bytes from 72.
            byte[] a = new byte[108];
            Encoding.ASCII.GetBytes(GlobalConstantValue.protoMagicStr).CopyTo(a, 0);
            Encoding.ASCII.GetBytes("Box 1\n").CopyTo(a, 20);
            a[72] = 2;
            a[73] = 0x2C;
            a[74] = 0x01;
            a[75] = 7;
            a[76] = 9;
            new byte[] { 1, 2, 3, 4 }.CopyTo(a, 80);
            a[84] = 1;
            // Bytes 73 and 74 read little-endian give 0x012C = 300, and bytes 80 to 83 give
            // 0x04030201. The expected model_name shows a[72] as .02 and a[84] as (1), with the
            // model text's trailing newline dropped.
            gslogininfo info = new gslogininfo(a);
            Assert.Equal(GlobalConstantValue.protoMagicStr, info.magic_code);
            Assert.Equal(300, info.sw_version);
            Assert.Equal(7, info.stb_customer_id);
            Assert.Equal(9, info.stb_model_id);
            Assert.Equal(0x04030201, info.sw_sub_version);
            Assert.Equal("Box 1 FW 1.02.300 (1)", info.model_name);
        }
    }

    public class simpleXmlReadertests
    {
        [Fact]
        public void tokens_and_the_strings_between_them()
        {
            // Tokens come back without their angle brackets, strings lose the CR LF around them,
            // and closing tags keep their slash. Past the end of the input, ReadToken gives an
            // empty string.
            simpleXmlReader r = new simpleXmlReader(Encoding.ASCII.GetBytes("<a>\r\nhello\r\n</a><b>42</b>"));
            Assert.Equal("a", r.ReadToken());
            Assert.Equal("hello", r.ReadString());
            Assert.Equal("/a", r.ReadToken());
            Assert.Equal("b", r.ReadToken());
            Assert.Equal(42, r.ReadInt16());
            Assert.Equal("/b", r.ReadToken());
            Assert.Equal("", r.ReadToken());
        }
    }

    public class sockettests
    {
        /// <summary>
        /// Polls up to 500 times at 10 ms each, about five seconds, then asserts once more, so a
        /// timeout fails the test.
        /// </summary>
        private static void waitfor(Func<bool> done)
        {
            for (int i = 0; i < 500 && !done(); i++)
                Thread.Sleep(10);
            Assert.True(done());
        }

        /// <summary>
        /// Appends received text until the marker appears; Receive blocks, so this waits as long as
        /// the socket allows.
        /// </summary>
        private static string read(Socket s, string until)
        {
            byte[] b = new byte[4096];
            string got = "";
            while (!got.Contains(until))
                got += Encoding.ASCII.GetString(b, 0, s.Receive(b));
            return got;
        }

        [Fact]
        public void tcp_cuts_announcements_at_their_magic_joins_a_split_frame_and_goes_on_past_a_bad_one()
        {
            viewer.insidenetns();
            // Port 0 lets the system pick a free port, which the receiver is told before DoWork
            // starts.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            gstcpreceiver r = new gstcpreceiver();
            r.sendername = "127.0.0.1";
            r.receiverport = ((IPEndPoint)l.LocalEndpoint).Port;
            r.dataqueuecontainer = new gsdataqueue();
            new Thread(r.DoWork) { IsBackground = true }.Start();
            Socket s = l.AcceptSocket();
            waitfor(() => r.ready);
            // sendmessage(1) must reach the socket ending in End, followed by a self-closing
            // Command with request 1.
            r.sendmessage(1);
            Assert.EndsWith("End<?xml version='1.0' encoding='UTF-8' standalone='yes' ?><Command request=\"1\" />", read(s, "/>"));

            // An announcement is the magic at the start of 108 bytes, scrambled with
            // gstools.decode before sending; each frame must become one queued item.
            byte[] a = new byte[108];
            Encoding.ASCII.GetBytes(GlobalConstantValue.protoMagicStr).CopyTo(a, 0);
            gstools.decode(a, 108);
            s.Send(a);
            waitfor(() => r.dataqueuecontainer.bufferliste.Count == 1);

            // Three announcements in one send must be cut at their magic into three more items,
            // four in all.
            s.Send(a.Concat(a).Concat(a).ToArray());
            waitfor(() => r.dataqueuecontainer.bufferliste.Count == 4);

            byte[] xml = Encoding.ASCII.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" ?><Command request=\"1\"><parm/></Command>");
            MemoryStream z = new MemoryStream();
            z.Write(new byte[] { 0x78, 0x9C }, 0, 2);
            using (DeflateStream d = new DeflateStream(z, CompressionMode.Compress, true))
                d.Write(xml, 0, xml.Length);
            // A GCDH frame is four marker bytes, an Int32 payload length in BitConverter's byte
            // order, eight zero bytes, then the payload. This one claims 5 bytes of broken zlib,
            // and the worker must still queue an item and keep reading.
            byte[] bad = Encoding.ASCII.GetBytes("GCDH").Concat(BitConverter.GetBytes(5)).Concat(new byte[8]).Concat(new byte[] { 0x78, 0x9C, 0xFF, 0xFF, 0xFF }).ToArray();
            s.Send(bad);
            waitfor(() => r.dataqueuecontainer.bufferliste.Count == 5);
            // The good frame carries the zlib-wrapped XML and is sent in two parts with a pause.
            // The worker must join the first 20 bytes with the rest before decoding.
            byte[] frame = Encoding.ASCII.GetBytes("GCDH").Concat(BitConverter.GetBytes((int)z.Length)).Concat(new byte[8]).Concat(z.ToArray()).ToArray();
            s.Send(frame.Take(20).ToArray());
            Thread.Sleep(200);
            s.Send(frame.Skip(20).ToArray());
            waitfor(() => r.dataqueuecontainer.bufferliste.Count == 6);
            r.RequestStop();
            l.Stop();

            // The first four items are the announcements, flagged as scrambled and already
            // unscrambled back to the magic.
            foreach (gsdata announcement in r.dataqueuecontainer.bufferliste.Take(4))
            {
                Assert.True(announcement.hasbeenscrambled);
                Assert.Equal(GlobalConstantValue.protoMagicStr, Encoding.ASCII.GetString(announcement.paket, 0, GlobalConstantValue.protoMagicLen));
            }
            // The bad frame is queued with an empty packet and command -1; the good one holds the
            // inflated XML and the request number 1 read from it.
            Assert.Empty(r.dataqueuecontainer.bufferliste[4].paket);
            Assert.Equal(-1, r.dataqueuecontainer.bufferliste[4].command);
            gsdata answer = r.dataqueuecontainer.bufferliste[5];
            Assert.Equal(xml, answer.paket);
            Assert.Equal(1, answer.command);
        }

        [Fact]
        public void rtsp_takes_session_and_stream_id_from_the_setup_answer_into_play()
        {
            viewer.insidenetns();
            TcpListener l = new TcpListener(IPAddress.Parse("127.0.0.2"), 554);
            l.Start();
            // The receiver's order, then another one without a Date header.
            foreach (string headers in new[] {
                "Session: 5A5A0001\r\nDate: Mon, 14 Dec 2026 20:00:00 GMT\r\ncom.ses.streamID: 42\r\nTransport: RTP/AVP;unicast;client_port=10022-10023\r\n",
                "Transport: RTP/AVP;unicast;client_port=10022-10023\r\ncom.ses.streamID: 42\r\nSession: 5A5A0001\r\n" })
            {
                // A new client for each reply, and each one connects to the same listener.
                RTSPClientThread c = new RTSPClientThread();
                c.sendername = "127.0.0.2";
                c.url = "rtsp://127.0.0.2:554/?freq=1";
                new Thread(c.DoWork) { IsBackground = true }.Start();
                Socket s = l.AcceptSocket();
                s.ReceiveTimeout = 5000;
                // SETUP comes first, with CSeq 0, and the reply echoes CSeq 0.
                Assert.StartsWith("SETUP rtsp://127.0.0.2:554/?freq=1 RTSP/1.0\r\nCSeq: 0\r\n", read(s, "\r\n\r\n"));
                s.Send(Encoding.ASCII.GetBytes("RTSP/1.0 200 OK\r\nCSeq: 0\r\n" + headers + "\r\n"));
                // PLAY must follow with CSeq 1, the stream path built from streamID 42, and the
                // session id from the reply, whatever the header order.
                Assert.StartsWith("PLAY rtsp://127.0.0.2:554/stream=42 RTSP/1.0\r\nCSeq: 1\r\nSession: 5A5A0001\r\n", read(s, "\r\n\r\n"));
                Assert.Equal("5A5A0001", c.state.sessionid);
                Assert.Equal("42", c.state.streamid);
                c.RequestStop();
            }
            l.Stop();
        }
    }
}
