/*
 * Parses a fixed-layout binary status record into fields, reading fixed-size byte arrays and
 * little-endian integers by advancing an offset through the buffer. The offset ends at 108, the
 * same record size the receivers treat as scrambled.
 */
namespace ZY_viewer
{
	using System;
	using System.Text;

	class gslogininfo
	{
		public static int G_MS_BROADCAST_INFO_SN_LEN = 8;
		public static int G_MS_MAX_CHIP_LEN = 8;
		public static int G_MS_MAX_MODEL_STRING_LENGTH = 0x20;
		public static int G_MS_RESERVED1_LEN = 3;
		public static int G_MS_RESERVED3_LEN = 20;

		public int is_current_stb_connected_by_mobile;
		public int mConnectStatus;
		public int mIpLoginMark;
		public string magic_code;
		public string model_name;
		public int platform_id;

		public int receiveTime = 0;

		public byte[] reserved_1;
		public byte[] reserved_3;

		public byte[] stb_cpu_chip_id;

		public int stb_customer_id;
		public byte[] stb_flash_id;
		public int stb_ip_address;
		public string stb_ip_address_disp;
		public int stb_model_id;

		public byte[] stb_sn;
		public string stb_sn_disp;

		public int sw_sub_version;
		public int sw_version;

		public gslogininfo(byte[] buffer)
		{

			this.stb_sn = new byte[G_MS_BROADCAST_INFO_SN_LEN];
			this.stb_cpu_chip_id = new byte[G_MS_MAX_CHIP_LEN];
			this.stb_flash_id = new byte[G_MS_MAX_CHIP_LEN];
			this.reserved_1 = new byte[G_MS_RESERVED1_LEN];
			this.reserved_3 = new byte[G_MS_RESERVED3_LEN];

			this.magic_code = Encoding.ASCII.GetString(buffer, 0, GlobalConstantValue.protoMagicLen);


			// Bytes 12 to 19 after the magic code are skipped; the model name field starts at 20.
			int offset = 20;

			int mNameLen;
			// The name ends at the first 0x0A byte or after 32 bytes; a zero byte does not end it,
			// so zero bytes before the limit become part of the string.
			for (mNameLen = 0; mNameLen < G_MS_MAX_MODEL_STRING_LENGTH && buffer[mNameLen + offset] != 0xa; mNameLen++) ;
			this.model_name = Encoding.ASCII.GetString(buffer, offset, mNameLen);
			offset = offset + G_MS_MAX_MODEL_STRING_LENGTH;

			Array.Copy(buffer, offset, this.stb_cpu_chip_id, 0, gslogininfo.G_MS_MAX_CHIP_LEN);
			offset = offset + G_MS_MAX_CHIP_LEN;
			Array.Copy(buffer, offset, this.stb_flash_id, 0, gslogininfo.G_MS_MAX_CHIP_LEN);
			offset = offset + G_MS_MAX_CHIP_LEN;
			// Four bytes after the flash id are skipped, so platform_id is read from index 72.
			offset = offset + 4;
			this.platform_id = buffer[offset];
			offset = offset + 1;
			// Little-endian 16-bit value: byte 73 = 0x02 and byte 74 = 0x01 give 0x0102 = 258.
			this.sw_version = (((( buffer[offset  + 1] & 0xff)) << 8) | (buffer[offset] & 0xff));
			offset = offset + 2;
			this.stb_customer_id = buffer[offset];
			this.stb_model_id = buffer[offset + 1];
			offset = offset + 5;

			// Offset is 80 here, so this assembles a little-endian 32-bit value from bytes 80 to
			// 83.
			this.sw_sub_version = ((((buffer[83]& 0xff)) << 24) & unchecked((int)0xff000000) | 
				                   (((buffer[82]& 0xff)) << 16) & 0x00ff0000 | 
								   (((buffer[81]& 0xff)) << 8) & 0x0000ff00 |
								   buffer[offset] & 0x000000ff );


			offset = offset + 4;
			this.is_current_stb_connected_by_mobile = buffer[offset] & 1;
			// Example: name "X", platform 3, version 258 and flag 1 give "X FW 1.03.258 (1)".
			this.model_name = this.model_name + " FW 1.0" + this.platform_id + "." +this.sw_version + " (" + this.is_current_stb_connected_by_mobile + ")";
			offset = offset + 4;
			// Final offset is 108, matching the record length the receivers decode.
			offset = offset + G_MS_RESERVED3_LEN;
		}
	}
}
