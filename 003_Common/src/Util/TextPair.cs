/*
 * Holds a pair of strings as a settable key and value.
 */
namespace Common.Util
{
	public class TextPair
	{
		public string Key { get; set; }
		public string Value { get; set; }
	}
}
