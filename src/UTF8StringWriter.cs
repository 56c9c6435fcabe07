/*
 * A StringWriter whose reported Encoding is UTF-8 instead of UTF-16.
 */
using System.IO;
using System.Text;

namespace Seagull.Data.DataBuilder
{
	internal class UTF8StringWriter : StringWriter
	{
		public override Encoding Encoding
		{
			get
			{
				return Encoding.UTF8;
			}
		}
	}
}
