/*
 * Listens for UDP datagrams on a port and appends each one, with its sender, to a shared
 * gsdataqueue. DoWork first resolves sendername through URL parsing, a DNS lookup and IP parsing.
 * It then binds a UdpClient to receiverport and starts an asynchronous receive chain that
 * DataReceived re-arms after every datagram. RequestStop ends the wait loop, and closing the
 * client ends the chain.
 */
namespace ZY_viewer
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public class gsUdpStateCallbackdata
    {
        public IPEndPoint e;
        public UdpClient u;
        public gsdataqueue l;
    }

    public class gsudpmonitor
    {
        private IPEndPoint broadcastEP;
        public gsdataqueue dataqueuecontainer;
        public string sendername;
        public int receiverport = 25860;
        public int error;
        public volatile bool ready;

        private UdpClient udp;
        private volatile bool _shouldStop;

        private static void DataReceived(IAsyncResult ar)
        {
            UdpClient c = ((gsUdpStateCallbackdata)ar.AsyncState).u;
            IPEndPoint receivedIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
            
            try
            {
                gsdata g = new gsdata();

                Byte[] receiveBytes = c.EndReceive(ar, ref receivedIpEndPoint);
                // Datagrams of exactly 108 bytes are decoded in place by gstools.decode and
                // flagged as scrambled; all others are queued unchanged.
                if (receiveBytes.Count() == 108)
                {
                    gstools.decode(receiveBytes, 108);
                    g.hasbeenscrambled = true;
                }
                g.paket = receiveBytes;
                g.remoteEP = receivedIpEndPoint;
                g.isudp = true;

                gsdataqueue l = ((gsUdpStateCallbackdata)ar.AsyncState).l;
                l.bufferliste.Add(g);

                c.BeginReceive(new AsyncCallback(DataReceived), ar.AsyncState);
            }

            catch (ObjectDisposedException)
            { // UDP-Soket wird in Methode RequestStop() destoryed
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.Interrupted)
            { // Mono reports the same close as an interrupted receive
            }
        }
        
        public void DoWork()
        {
            // broadcastEP is assigned only in the third stage, so on a first run all three stages
            // execute and error ends as 0 or 1; the codes 3 and 2 are only intermediate.
            if (this.broadcastEP == null)
            { // firstly try to resolve an url
                try
                {
                    Uri uri = new Uri(this.sendername);
                    this.sendername = uri.DnsSafeHost;
                }
                catch
                {
                    this.broadcastEP = null;
                    this.error = 3;
                }
            }

            if (this.broadcastEP == null)
            { // try to resolve mDns-Name to IP or hostname to dns-lookup
                try
                {
                    IPHostEntry ihe = Dns.GetHostEntry(this.sendername);
                    // Takes the first address the lookup returns.
                    this.sendername = ihe.AddressList[0].ToString();
                    this.error = 0;
                }
                catch 
                {
                    this.broadcastEP = null;
                    this.error = 2;
                }
            }

            if (this.broadcastEP == null)
            { // now it must be a valid ip-address. Try to parse it.
                try
                {
                    this.broadcastEP = new IPEndPoint(IPAddress.Parse(this.sendername), this.receiverport);
                    this.error = 0;
                }
                catch
                {
                    this.broadcastEP = null;
                    this.error = 1;
                }
            }

            // ready is set whether or not resolution succeeded, so callers must check error.
            this.ready = true;

            if (this.broadcastEP != null)
            {
                // Binds only the port; the resolved address does not filter which senders are
                // accepted.
                this.udp = new UdpClient(this.broadcastEP.Port);

                gsUdpStateCallbackdata c = new gsUdpStateCallbackdata();
                c.e = this.broadcastEP;
                c.u = this.udp;
                c.l = this.dataqueuecontainer;

                udp.BeginReceive(new AsyncCallback(DataReceived), c);

                while (!_shouldStop)
                {
                    Thread.Sleep(100);
                }

                // Closing the client makes the pending receive end with ObjectDisposedException,
                // which DataReceived swallows.
                udp.Close();
            }
        }

        public void RequestStop()
        {
            _shouldStop = true;
        }
    }
}
