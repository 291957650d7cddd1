/*
 * Listens for SSDP announcements on the standard multicast group and port and collects those that
 * match certain markers into bufferliste. DoWork creates a fresh list, binds port 1900, joins the
 * group and starts an asynchronous receive chain that DataReceived re-arms after every datagram.
 * RequestStop ends the wait loop, after which the group is left and the socket closed.
 */
namespace ZY_viewer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Net;
    using System.Net.Sockets;
	using System.Threading;

	public class udpdata
	{
		public IPEndPoint remoteEP;
		public byte[] paket;

		public bool abcryptoboxfound;
		public string location;
	}

    public class UdpStateCallbackdata
    {
        public IPEndPoint e;
        public UdpClient u;
        public List<udpdata> l;
    }

    public class udpreceivermonitor
    {
        private IPEndPoint broadcastEP;
		public List<udpdata> bufferliste;

		private UdpClient udp;
		private volatile bool _shouldStop;

		private static void DataReceived(IAsyncResult ar)
		{
			UdpClient c = ((UdpStateCallbackdata)ar.AsyncState).u;

			IPEndPoint receivedIpEndPoint = new IPEndPoint(IPAddress.Any, 0);

            try// because broadcast-packets are not ordered, it is possible to receive data after closing the socket.
            {
                Byte[] receiveBytes = c.EndReceive(ar, ref receivedIpEndPoint);

                udpdata d = new udpdata();
                d.paket = receiveBytes;
                d.remoteEP = receivedIpEndPoint;

                string receiveStr = Encoding.UTF8.GetString(d.paket, 0, d.paket.Count());
                // All three markers must occur after the first character (IndexOf > 0); only such
                // datagrams are queued, with or without a Location.
                if (receiveStr.IndexOf("NTS: ssdp:alive") > 0 && receiveStr.IndexOf("NFLC") > 0 && receiveStr.IndexOf("DLNADOC") > 0)
                {
                    int pos = receiveStr.IndexOf("Location:");
                    if (pos > 0)
                    {
                        // Skips "Location: " including one space, so "Location: abc\r\n" yields
                        // "abc"; matching is case-sensitive, and abcryptoboxfound is set only when
                        // the value is followed by CRLF.
                        pos = pos + "Location: ".Count();
                        receiveStr = receiveStr.Remove(0, pos);

                        pos = receiveStr.IndexOf("\r\n");
                        if (pos > 0)
                        {
                            receiveStr = receiveStr.Remove(pos);

                            d.location = receiveStr;
                            d.abcryptoboxfound = true;
                        }
                    }

                    List<udpdata> l = ((UdpStateCallbackdata)ar.AsyncState).l;
                    l.Add(d);
                }

                c.BeginReceive(new AsyncCallback(DataReceived), ar.AsyncState);
            }
            catch (ObjectDisposedException) { }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.Interrupted) { } // Mono's form of the same close
		}

        public void DoWork()
        {
			// The list is replaced on every run, so a reference taken earlier will not see new
			// entries.
			this.bufferliste = new List<udpdata>();
            this.broadcastEP = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

            try
            {
                 this.udp = new UdpClient(this.broadcastEP.Port);

                UdpStateCallbackdata c = new UdpStateCallbackdata();
                c.e = this.broadcastEP;
                c.u = this.udp;
                c.l = this.bufferliste;

                this.udp.JoinMulticastGroup(this.broadcastEP.Address);

				udp.BeginReceive(new AsyncCallback(DataReceived), c);

				while (!_shouldStop)
				{
					Thread.Sleep(100);
				}

                this.udp.DropMulticastGroup(broadcastEP.Address);
				udp.Close();
			}
            catch (Exception e)
            {
                // Setup failures, such as the port already being in use, are logged and the socket
                // is closed so the method returns.
                Console.WriteLine(e.ToString());
                if (this.udp != null)
                    this.udp.Close();
                this._shouldStop = true;
            }
        }

		public void RequestStop()
		{
			_shouldStop = true;
		}
    }
}
