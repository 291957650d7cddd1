/*
 * Shared protocol constants: a marker string and a header tag, each with its byte length.
 */
namespace ZY_viewer
{
    public class GlobalConstantValue
    {
		public static int protoMagicLen = 12;
		public static string protoMagicStr = "39WwijOog54a";
		public static string protoDataStr = "GCDH";
		public static int protoDataLen = 4;
	}
}
