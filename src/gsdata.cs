/*
 * Holds one received packet with its sender, transport flags and command tag, plus the shared list
 * that the receivers append packets to.
 */
namespace ZY_viewer
{
	using System.Collections.Generic;
	using System.Net;

	public class gsdata
    {
        public IPEndPoint remoteEP;
        public byte[] paket;
        public bool hasbeenscrambled;
        public bool isudp;
        public bool istcp;
        public int command;
    }

    public class gsdataqueue
    {
        public gsdataqueue()
        {
            this.bufferliste = new List<gsdata>();
        }

        public volatile List<gsdata> bufferliste;
    }
}
