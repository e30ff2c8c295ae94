using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Common
{
	public static class CommonUtils
	{
		/// <summary>
		/// The UTF-8 text, GZip-compressed, as Base64 so that it travels in a form field.
		/// </summary>
		public static string Compress (string text)
		{
			var bytes = Encoding.UTF8.GetBytes (text);
			using (var output = new MemoryStream ()) {
				using (var gzip = new GZipStream (output, CompressionMode.Compress)) {
					gzip.Write (bytes, 0, bytes.Length);
				}
				return Convert.ToBase64String (output.ToArray ());
			}
		}
	}
}
