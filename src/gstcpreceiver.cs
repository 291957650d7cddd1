/*
 * Connects over TCP to a device, sends XML commands framed with a textual length header, and
 * splits the incoming byte stream into packets that it appends to a shared gsdataqueue. DoWork
 * opens the socket, creates the shared gstcpStateCallbackdata and starts the asynchronous receive
 * chain, which each ReceiveCallback re-arms. The sendmessage overloads record the requested
 * command number in that shared state, so the callback can tag the next compressed reply with it.
 * DoWork must run before any sendmessage call, because both the socket and the state object are
 * created there.
 */
namespace ZY_viewer
{
    using System;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Receive state shared by the sender and the callback: buffer takes each socket read, data
    /// accumulates the unconsumed bytes with bufferptr as their count, and magic and GCDH are
    /// filled on the first callback.
    /// </summary>
    public class gstcpStateCallbackdata
    {
		public const int BufferSize = 125600;
		public const int gsBufferSize = 1000000;

		public byte[] buffer = new byte[BufferSize];
		public byte[] data = new byte[gsBufferSize];
		public IPEndPoint e;
		public Socket c;
		public gsdataqueue l;
		public int currentcommand;
		public int bufferptr;

		public byte[] magic;
		public byte[] GCDH;
	}

	public class gstcpreceiver
	{
		private IPEndPoint receiverEP;
		private Socket tcp;
		/// <summary>
		/// Width of the zero-padded decimal length in the frame header.
		/// </summary>
		private int MAX_DATA_LENGTH_BIT = 7;
		private string SOCKET_HEADER_END_FLAG = "End";
		private string SOCKET_HEADER_START_FLAG = "Start";
		private string pre = "<?xml version='1.0' encoding='UTF-8' standalone='yes' ?>";
		private gstcpStateCallbackdata state;

		public gsdataqueue dataqueuecontainer;
		public string sendername;
		public int receiverport = 20000;
		public int error;
		public volatile bool ready;
		private bool _disposed;

		private int mCommandType;
		private long mSystemTimeToSendData;

		private volatile bool _shouldStop;

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Disposes the socket once, and later calls do nothing; it expects DoWork to have created
		/// the socket.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!this._disposed)
			{
				if (disposing)
				{
					tcp.Dispose();
				}

				this._disposed = true;
			}
		}

		private byte[] subBytes(byte[] src, int begin, int count)
		{
			byte[] bs = new byte[count];
			for (int i = 0; i < count; i++)
				bs[i] = src[i + begin];
			return bs;
		}

		private void sendSocketToStb(byte[] buffer, int offset, int dataLength, int commandType, string fname = "")
		{
			string body = gstools.GetString(subBytes(buffer, offset, dataLength));
			// Pads the length to seven digits, e.g. 123 gives "Start0000123End"; a length of eight
			// or more digits gets no padding.
			int zerocount = MAX_DATA_LENGTH_BIT - (dataLength + "").Count();
			string zeros = "";
			for (int i = 0; i < zerocount; i++)
			{
				zeros += "0";
			}
			string message = this.SOCKET_HEADER_START_FLAG + zeros + dataLength + this.SOCKET_HEADER_END_FLAG + body;
			byte[] bytes = gstools.GetBytes(message);

			// Records the send time and command type; a failed send resets the type to -1.
			mSystemTimeToSendData = DateTime.Now.Ticks;
			mCommandType = commandType;

			try
			{
				this.tcp.Send(bytes);
			}
			catch (Exception)
			{
				mCommandType = -1;
			}
		}

		private void sendtcpmessage(int msgnr, string msg, string fname = "")
		{
			byte[] sbuff = Encoding.ASCII.GetBytes(msg);
			// Every XML command goes out with the same fixed command type.
			this.sendSocketToStb(sbuff, 0, sbuff.Count(), 23, fname);
		}


		public void sendmessage(int msgnr, int TvState, string ProgramId)
		{
			// The callback tags the next large decompressed reply with this number, so it has to
			// be stored before sending.
			this.state.currentcommand = msgnr;
			this.sendtcpmessage(msgnr, this.pre + "<Command request=\"" + msgnr + "\"><parm><TvState>" + TvState + "</TvState><ProgramId>" + ProgramId + "</ProgramId></parm></Command>");
		}

		public void sendmessage(int msgnr, string ProgramId)
		{
			this.state.currentcommand = msgnr;
			this.sendtcpmessage(msgnr, this.pre + "<Command request=\"" + msgnr + "\"><parm><ProgramId>" + ProgramId + "</ProgramId></parm></Command>");
		}

		public void sendmessage(int msgnr, int fromindex, int toindex)
		{
			//kommando angeforderd:
			this.state.currentcommand = msgnr;
			this.sendtcpmessage(msgnr, this.pre + "<Command request=\"" + msgnr + "\"><parm><FromIndex>" + fromindex + "</FromIndex><ToIndex>" + toindex + "</ToIndex></parm></Command>");
		}

		public void sendmessage(int msgnr)
		{
			//kommando angeforderd:
			this.state.currentcommand = msgnr;
			// Number 10000 sends a fixed request body instead of the generic empty command, while
			// currentcommand still records 10000.
			if (msgnr == 10000)
			{
				this.sendtcpmessage(msgnr, this.pre + "<Command request=\"998\"><data>FooBaa 1000</data><uuid>565635625656250-FD:1A:F0:0D:23:42</uuid></Command>");
				return;
			}

			this.sendtcpmessage(msgnr, this.pre + "<Command request=\"" + msgnr + "\" />");
		}

		private static void ReceiveCallback(IAsyncResult ar)
		{
			try
			{

				// Retrieve the state object and the client socket 
				// from the asynchronous state object.
				gstcpStateCallbackdata state = (gstcpStateCallbackdata)ar.AsyncState;
				// The marker is built once per state and passed through gstools.decode before it
				// is used for matching.
				if (state.magic == null)
				{
					state.magic = Encoding.ASCII.GetBytes(GlobalConstantValue.protoMagicStr);

					gstools.decode(state.magic, state.magic.Count());
				}

				if (state.GCDH == null)
				{
					state.GCDH = Encoding.ASCII.GetBytes(GlobalConstantValue.protoDataStr);
				}

				Socket client = state.c;

				// Read data from the remote device.
				int bytesRead = client.EndReceive(ar);

				if (bytesRead > 0)
				{
					// Overflow of the accumulation buffer throws; the outer catch only logs it and
					// no further receive is started, so reception ends.
					if (bytesRead > gstcpStateCallbackdata.gsBufferSize - state.bufferptr)
					{
						throw new InvalidOperationException("Receive buffer is full");
					}

					int i;
					for (i = 0; i < bytesRead; i++)
					{
						state.data[state.bufferptr] = state.buffer[i];
						state.bufferptr++;
					}

					// Scans repeatedly for the marker; each match cuts everything from index 0
					// through the end of the marker into one packet, so the marker closes a
					// packet.
					bool restart = false;
					do
					{
						int j = 0;
						restart = false;

						for (; j < state.bufferptr - state.magic.Count() + 1; j++)
						{
							if (state.data[j] == state.magic[0])
							{
								bool foundmagic = true;
								for (int k = 0; k < state.magic.Count(); k++)
								{
									foundmagic = foundmagic && (state.data[j + k] == state.magic[k]);
								}

								if (foundmagic)
								{
									j = j + state.magic.Count();
									// Magic wurde gefunden, bis j kopieren und aus Puffer in bufferliste kopieren
									gsdata data = new gsdata();
									data.paket = new byte[j];
									for (int k = 0; k < j; k++)
									{
										data.paket[k] = state.data[k];
									}

									// A cut packet of exactly 108 bytes is decoded in place and
									// flagged as scrambled.
									if (j == 108)
									{
										gstools.decode(data.paket, 108);
										data.hasbeenscrambled = true;
									}

									data.istcp = true;
									data.remoteEP = state.e;
									state.l.bufferliste.Add(data);

									// Puffer sichern, alle Daten ab j verschieben
									for (int k = j; k < state.bufferptr; k++)
									{
										state.data[k - j] = state.data[k];
									}

									// Example: with 150 bytes buffered and the marker ending at
									// 108, the remaining 42 bytes move to the front, bufferptr
									// becomes 42 and scanning restarts at index 0.
									state.bufferptr = state.bufferptr - j;
									restart = true;
									break;
								}
							}
						}
					} while (restart);

					// If the buffer starts with the four header bytes, bytes 4 to 7 hold the
					// payload length little-endian, and the payload starts after 16 bytes
					// (protoMagicLen plus protoDataLen).
					if (state.data[0] == state.GCDH[0] && state.data[1] == state.GCDH[1] && state.data[2] == state.GCDH[2] && state.data[3] == state.GCDH[3])
					{
						int datalen = state.data[7] << 24 | state.data[6] << 16 | state.data[5] << 8 | state.data[4];

						// Waits until the whole payload is buffered, e.g. a length of 1000 needs
						// at least 1016 bytes; only one such frame is taken per callback.
						if (datalen >= 0 && state.bufferptr - GlobalConstantValue.protoMagicLen - GlobalConstantValue.protoDataLen >= datalen)
						{

							gsdata data = new gsdata();
							data.paket = new byte[datalen];
							for (int k = 0; k < datalen; k++)
							{
								data.paket[k] = state.data[k + GlobalConstantValue.protoMagicLen + GlobalConstantValue.protoDataLen];
							}

							data.istcp = true;
							data.remoteEP = state.e;
							// A null result from Decompress becomes an empty array; payloads over
							// 50 bytes get the pending command number, shorter ones get -1.
							data.paket = gstools.Decompress(data.paket) ?? new byte[0];
							if (data.paket.Count() > 50)
							{
								data.command = state.currentcommand;
							}
							else
							{
								data.command = -1;
							}

							// Puffer sichern, alle Daten ab j verschieben
							int j = GlobalConstantValue.protoMagicLen + GlobalConstantValue.protoDataLen + datalen;
							for (int k = j; k < state.bufferptr; k++)
							{
								state.data[k - j] = state.data[k];
							}

							state.bufferptr = state.bufferptr - j;

							state.l.bufferliste.Add(data);
						}
					}

					// Re-arms the receive; a read of zero bytes skips this and so ends the chain.
					client.BeginReceive(state.buffer, 0, gstcpStateCallbackdata.BufferSize, System.Net.Sockets.SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
				}

			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}

		public void DoWork()
		{
			// sendername must be a literal IPv4 address; no name lookup is done here.
			this.receiverEP = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(this.sendername), receiverport);
			this.tcp = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

			tcp.Connect(this.receiverEP);
			this.state = new gstcpStateCallbackdata();
			state.e = this.receiverEP;
			state.c = this.tcp;
			state.l = this.dataqueuecontainer;
			try
			{
				tcp.BeginReceive(state.buffer, 0, gstcpStateCallbackdata.BufferSize, System.Net.Sockets.SocketFlags.None, new AsyncCallback(ReceiveCallback), state);

			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
			}
			// ready is set even if starting the receive failed.
			this.ready = true;

			// Blocks the calling thread until RequestStop; the socket stays open afterwards and is
			// released only by Dispose.
			while (!_shouldStop)
			{
				Thread.Sleep(100);
			}
		}

		public void RequestStop()
		{
			_shouldStop = true;
		}
	}
}
