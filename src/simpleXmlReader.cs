/*
 * Reads tags and text from an XML byte array by scanning forward from readindex and overwriting
 * each consumed byte with zero. ReadToken and ReadString must alternate in document order, since
 * ReadString finds the start of its text by walking back to the zeros left by the previous read.
 */
namespace ZY_viewer
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;

	public class simpleXmlReader
	{
		byte[] xml;
		int readindex;

		public simpleXmlReader(byte[] xmldata)
		{
			this.xml = new byte[xmldata.Count()];
			xmldata.CopyTo(this.xml, 0);
		}

		private int xmlReadTokenIdx(byte c)
		{
			// Durchsucht das Quellarray ab Index readindex nach "c" und gibt den ersten gefundenen Index zurück (oder -1)
			for (int i = readindex; i < this.xml.Count(); i++)
			{
				if (this.xml[i] == c)
					return i;
			}

			return -1;
		}

		public string ReadToken()
		{
			// Example: for "<a>5</a>" this returns "a", zeroes bytes 0 to 2 and sets readindex to
			// 2; an empty tag, or a '>' before the '<', returns "".
			int startpos = this.xmlReadTokenIdx((byte)'<');
			int endpos = this.xmlReadTokenIdx((byte)'>');

			if (startpos > -1 && endpos - startpos - 1 > 0)
			{
				byte[] t = new byte[endpos - startpos - 1];
				for (int i = 1; i < endpos - startpos; i++)
				{
					t[i - 1] = this.xml[i + startpos];
					this.xml[i + startpos] = 0;
				}

				this.xml[startpos] = 0;
				this.xml[endpos] = 0;
				this.readindex = endpos;

				return gstools.GetString(t);
			}
			else
			{
				return "";
			}
		}

		public string ReadString()
		{ // Zwischen zwei Token-Tags muss mindestens ein Zeichen o.g. stehen !
			// Continuing the example: the next '<' is at 4, so endpos is 3, the zero at index 2
			// puts startpos at 3, and "5" is returned with readindex set to 2.
			int endpos;
			int startpos;

			// Ende des Strings finden:
			for (endpos = this.xmlReadTokenIdx((byte)'<') - 1; this.xml[endpos] == (byte)'\n' || this.xml[endpos] == (byte)'\r'; endpos--) ; // leere Zeile / CR ueberspringen

			// Anfang des Strings finden:
			for (startpos = endpos; startpos > 1 && this.xml[startpos - 1] != (byte)'\x00'; startpos--) ;
			for (; this.xml[startpos] == (byte)'\n' || this.xml[startpos] == (byte)'\r'; startpos++) ; // leere Zeile/CR am Anfang ueberspringen

			if (startpos > endpos)
			{
				this.readindex = endpos;
				return "";
			}

			byte[] t = new byte[endpos - startpos + 1];
			for (int i = 0; i < (endpos - startpos + 1); i++)
			{
				t[i] = this.xml[i + startpos];
				this.xml[i + startpos] = 0;
			}

			this.readindex = endpos - 1;

			return gstools.GetString(t);
		}

		public Int32 ReadInt32()
		{
			try
			{
				string s = this.ReadString();
				// Non-negative text gets a leading "0", so an empty string reads as 0; any parse
				// failure is logged and also returns 0.
				return Convert.ToInt32(s.StartsWith("-") ? s : "0" + s);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				return 0;
			}
		}

		public Int16 ReadInt16()
		{
			try
			{
				string s = this.ReadString();
				return Convert.ToInt16(s.StartsWith("-") ? s : "0" + s);
			}
			catch (Exception e)
			{
				Console.WriteLine(e.ToString());
				return 0;
			}
		}
	}
}
