// Stand-in for the satellite receiver, a device that is not on this machine. It serves from its
// own table what the viewer reads: an SSDP alive notice and the scrambled 108-byte announcement,
// sent each second to the ports 1900 and 25860 of target (127.0.0.1, never the SSDP group), the
// list, guide and switch requests on TCP 20000 (answered as zlib-compressed XML in GCDH frames),
// and SETUP, PLAY, OPTIONS and TEARDOWN on RTSP 554. It streams nothing. It prints each request
// it gets and keeps it in log.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace stbox
{
    public class receiver
    {
        public string target = "127.0.0.1";
        private string model = "ZY stand-in receiver";
        private int swversion = 300;
        public List<string> log = new List<string>();

        // SatName, SatNo, SatAngle, SatDir
        private static readonly string[][] satellites =
        {
            new[] { "Sat A 19.2E", "1", "192", "192" },
            new[] { "Sat B 13.0E", "2", "130", "130" },
        };
        // TpIndex, SatIndex, SystemRate, Pol, Fec, Freq
        private static readonly string[][] transponders =
        {
            new[] { "1", "1", "22000", "0", "2", "11494" },
            new[] { "2", "1", "27500", "1", "3", "12188" },
            new[] { "3", "2", "27500", "1", "3", "10719" },
        };
        // TpIndex, number, ProgramName, ProgramType (0 TV, 1 radio), IsProgramHD, VideoPid, AudioPid
        private static readonly string[][] programs =
        {
            new[] { "1", "101", "News 24 HD", "0", "1", "5101", "5102" },
            new[] { "1", "102", "Movie One", "0", "0", "5201", "5202" },
            new[] { "2", "201", "Sports Two", "0", "0", "6101", "6102" },
            new[] { "2", "202", "Jazz Radio", "1", "0", "0", "6202" },
            new[] { "3", "301", "Kids Channel", "0", "0", "7101", "7102" },
            new[] { "3", "302", "Classic Radio", "1", "0", "0", "7202" },
        };
        // PasswordLock, InstallationLock, EditChannelLock, SettingsLock, AgeRating
        private static readonly string[] locks = { "1", "0", "1", "0", "0" };

        private TcpListener control, rtsp;
        private int sessions;

        public static void Main(string[] args)
        {
            receiver r = new receiver();
            if (args.Length > 0)
                r.target = args[0];
            r.Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            control = new TcpListener(IPAddress.Loopback, 20000);
            rtsp = new TcpListener(IPAddress.Loopback, 554);
            control.Start();
            rtsp.Start();
            run(() => accept(control, servecontrol));
            run(() => accept(rtsp, servertsp));
            run(notify);
        }

        private void print(string line)
        {
            lock (log)
                log.Add(line);
            Console.WriteLine("stbox: " + line);
        }

        private static void run(ThreadStart work)
        {
            Thread t = new Thread(work);
            t.IsBackground = true;
            t.Start();
        }

        private void accept(TcpListener listener, Action<Socket> serve)
        {
            while (true)
            {
                Socket s = listener.AcceptSocket();
                run(() =>
                {
                    try
                    {
                        serve(s);
                    }
                    catch (SocketException) { }
                    s.Close();
                });
            }
        }

        /// <summary>
        /// Each second an SSDP alive notice and the announcement go to target.
        /// </summary>
        private void notify()
        {
            UdpClient udp = new UdpClient();
            string ssdp = "NOTIFY * HTTP/1.1\r\nHOST: " + target + ":1900\r\nCACHE-CONTROL: max-age=1800\r\n" +
                "Location: http://" + target + "/description.xml\r\nNT: upnp:rootdevice\r\nNTS: ssdp:alive\r\n" +
                "SERVER: Linux/3.x UPnP/1.1 NFLC/1.0 DLNADOC/1.50\r\nUSN: uuid:zy-stand-in::upnp:rootdevice\r\n\r\n";
            byte[] notice = Encoding.ASCII.GetBytes(ssdp);
            while (true)
            {
                byte[] a = announcement();
                try
                {
                    udp.Send(notice, notice.Length, target, 1900);
                    udp.Send(a, a.Length, target, 25860);
                }
                catch (SocketException) { }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// The 108-byte announcement, scrambled: reversed, each byte XORed with 0x5B.
        /// </summary>
        private byte[] announcement()
        {
            byte[] a = new byte[108];
            Encoding.ASCII.GetBytes("39WwijOog54a").CopyTo(a, 0);
            Encoding.ASCII.GetBytes("ZY000042").CopyTo(a, 12);
            Encoding.ASCII.GetBytes(model + "\n").CopyTo(a, 20);
            Encoding.ASCII.GetBytes("CHIP0001FLSH0001").CopyTo(a, 52);
            IPAddress.Loopback.GetAddressBytes().CopyTo(a, 68);
            a[72] = 1;                               // platform id
            a[73] = (byte)swversion;                 // software version, little-endian
            a[74] = (byte)(swversion >> 8);
            a[75] = 7;                               // customer id
            a[76] = 9;                               // model id
            a[80] = 5;                               // software sub-version
            byte[] s = new byte[108];
            for (int i = 0; i < 108; i++)
                s[107 - i] = (byte)(a[i] ^ 0x5B);
            return s;
        }

        private static string element(string name, string value)
        {
            return "<" + name + ">" + value + "</" + name + ">";
        }

        private static string record(string[] names, string[] values)
        {
            return "<parm>" + string.Concat(names.Select((n, i) => element(n, values[i]))) + "</parm>";
        }

        private static string programid(string[] p)
        {
            return p[0].PadLeft(9, '0') + p[1].PadLeft(5, '0');
        }

        private static string program(string[] p, int index)
        {
            return record(new[] { "ProgramId", "ProgramName", "ProgramIndex", "ProgramType", "IsProgramHD", "FavMark",
                "LockMark", "HaveEPG", "ChannelType", "ModulationSystem", "ModulationType", "RollOff", "PilotTones",
                "VideoPid", "AudioPid", "TtxPid", "SubPid", "PmtPid", "IsTuner2" },
                new[] { programid(p), p[2], index.ToString(), p[3], p[4], "0", "0", "1", "1", p[4], p[4], "35", "0",
                p[5], p[6], "0", "0", (100 + index).ToString(), "1" });
        }

        /// <summary>
        /// Two events of today for the program, from the current hour on.
        /// </summary>
        private static string guide(string id)
        {
            DateTime now = DateTime.Now;
            string[] p = programs.FirstOrDefault(x => programid(x) == id);
            string events = "";
            for (int i = 0; p != null && i < 2; i++)
            {
                string title = p[2] + " at " + now.Hour + (i == 0 ? ":00" : ":30");
                string desc = "Part " + (i + 1) + " of the day on " + p[2] + ".";
                events += "<epg_event>" + element("event_start_time", (now.Hour * 100 + i * 30).ToString()) +
                    element("event_end_time", (now.Hour * 100 + i * 29 + 30).ToString()) +
                    element("event_age_rating", "0") + element("event_timer_type", "0") +
                    element("event_total_language", "1") + element("event_titile_lang_code", "1") +
                    element("event_sub_titile_lang_code", "1") + element("event_desc_lang_code", "1") +
                    element("event_titile_len", title.Length.ToString()) + element("event_sub_titile_len", "0") +
                    element("event_desc_len", desc.Length.ToString()) + element("event_title", title) +
                    element("event_desc", desc) + "</epg_event>";
            }
            return "<prog_epg>" + element("prog_no", id) + element("original_net_id", "1") +
                element("transport_stream_id", p == null ? "0" : p[0]) + element("today_date", now.Day.ToString()) +
                element("current_epg_time", (now.Hour * 100 + now.Minute).ToString()) + element("prog_day_epg", "0") +
                element("event_valid_num", (p == null ? 0 : 2).ToString()) + events + "</prog_epg>";
        }

        private static string field(string xml, string name)
        {
            return Regex.Match(xml, "<" + name + ">([^<]*)</" + name + ">").Groups[1].Value;
        }

        /// <summary>
        /// The answer to one request, built from the request.
        /// </summary>
        private byte[] answer(string xml)
        {
            int request = Convert.ToInt32(Regex.Match(xml, "request=\"(\\d+)\"").Groups[1].Value);
            string body = "";
            switch (request)
            {
                case 998:
                    return announcement();
                case 0:
                    int from = Convert.ToInt32(field(xml, "FromIndex"));
                    int to = Math.Min(Convert.ToInt32(field(xml, "ToIndex")), programs.Length - 1);
                    for (int i = from; i <= to; i++)
                        body += program(programs[i], i);
                    break;
                case 1:
                    foreach (string[] s in satellites)
                        body += record(new[] { "SatName", "SatNo", "SatAngle", "SatDir" }, s);
                    break;
                case 2:
                    foreach (string[] t in transponders)
                        body += record(new[] { "TpIndex", "SatIndex", "SystemRate", "Pol", "Fec", "Freq" }, t);
                    break;
                case 3:
                    body = record(new[] { "PasswordLock", "InstallationLock", "EditChannelLock", "SettingsLock", "AgeRating" }, locks);
                    break;
                case 4:
                    body = guide(field(xml, "ProgramId"));
                    break;
                case 1000:
                    print("switched to " + field(xml, "ProgramId") + " (TvState " + field(xml, "TvState") + ")");
                    break;
            }
            return frame("<?xml version=\"1.0\" encoding=\"UTF-8\" ?><Command request=\"" + request + "\">" + body + "</Command>");
        }

        /// <summary>
        /// GCDH, the payload length (little-endian), 8 zero bytes, then the XML as a zlib stream.
        /// </summary>
        private static byte[] frame(string xml)
        {
            byte[] plain = Encoding.UTF8.GetBytes(xml);
            MemoryStream ms = new MemoryStream();
            ms.Write(new byte[] { 0x78, 0x9C }, 0, 2);
            using (DeflateStream d = new DeflateStream(ms, CompressionMode.Compress, true))
                d.Write(plain, 0, plain.Length);
            uint a = 1, b = 0;
            foreach (byte x in plain)
            {
                a = (a + x) % 65521;
                b = (b + a) % 65521;
            }
            uint adler = (b << 16) | a;
            ms.Write(new byte[] { (byte)(adler >> 24), (byte)(adler >> 16), (byte)(adler >> 8), (byte)adler }, 0, 4);
            byte[] z = ms.ToArray();

            byte[] f = new byte[16 + z.Length];
            Encoding.ASCII.GetBytes("GCDH").CopyTo(f, 0);
            for (int i = 0; i < 4; i++)
                f[4 + i] = (byte)(z.Length >> (8 * i));
            z.CopyTo(f, 16);
            return f;
        }

        /// <summary>
        /// Reads requests written as Start, a 7-digit length, End and the XML, and answers each.
        /// </summary>
        private void servecontrol(Socket s)
        {
            string pending = "";
            byte[] buffer = new byte[65536];
            int n;
            while ((n = s.Receive(buffer)) > 0)
            {
                pending += Encoding.ASCII.GetString(buffer, 0, n);
                while (pending.Length >= 15 && pending.StartsWith("Start") && pending.Substring(12, 3) == "End")
                {
                    int length = Convert.ToInt32(pending.Substring(5, 7));
                    if (pending.Length < 15 + length)
                        break;
                    string xml = pending.Substring(15, length);
                    pending = pending.Substring(15 + length);
                    print("TCP " + xml.Substring(xml.IndexOf("<Command")));
                    s.Send(answer(xml));
                }
            }
        }

        /// <summary>
        /// Answers each RTSP request 200 OK with its CSeq; SETUP opens a session and a stream.
        /// </summary>
        private void servertsp(Socket s)
        {
            string pending = "";
            string session = "";
            byte[] buffer = new byte[4096];
            int n;
            while ((n = s.Receive(buffer)) > 0)
            {
                pending += Encoding.ASCII.GetString(buffer, 0, n);
                int end;
                while ((end = pending.IndexOf("\r\n\r\n")) >= 0)
                {
                    string request = pending.Substring(0, end);
                    pending = pending.Substring(end + 4);
                    string first = request.Split('\r')[0];
                    print("RTSP " + first);
                    string cseq = Regex.Match(request, "CSeq: *(\\d+)").Groups[1].Value;
                    // Every request gets 200 OK, whatever its method, URL or Session header, and
                    // TEARDOWN leaves the session string in place. An RTSP server instead answers
                    // 454 Session Not Found for a session it does not know.
                    string reply = "RTSP/1.0 200 OK\r\nCSeq: " + cseq + "\r\n";
                    if (first.StartsWith("SETUP"))
                    {
                        int stream = Interlocked.Increment(ref sessions);
                        session = (0x1A2B3C00 + stream).ToString("X8");
                        reply += "Session: " + session + "\r\nDate: " + DateTime.UtcNow.ToString("r") +
                            "\r\ncom.ses.streamID: " + stream + "\r\nTransport: " +
                            Regex.Match(request, "Transport: *([^\r]*)").Groups[1].Value + "\r\n";
                    }
                    else
                        reply += "Session: " + session + "\r\n";
                    s.Send(Encoding.ASCII.GetBytes(reply + "\r\n"));
                }
            }
        }
    }
}
