/*
 * Converts user-defined type values to and from byte arrays for SQL functions, using each type's
 * own Read and Write over a memory stream.
 */
using System.Data.SqlTypes;
using System.IO;
using Virtuoso.Hosting;

namespace Virtuoso.Hosting
{
	public static class SqlTypesHelper
	{
		public static T UDTArgument<T> (SqlFunctionContext c, int arg)
			where T : IBinarySerializable, new()
		{
			if (c.IsNull (arg))
				return default (T);

			T o = new T ();
			using(MemoryStream stm = new MemoryStream(c.BytesArgument (arg)))
			using (BinaryReader reader = new BinaryReader(stm))
			{
				o.Read(reader);
			}
			return o;
		}

		public static byte[] ReturnUDT (IBinarySerializable returnValue)
		{
			// A null value gives a null byte array, matching UDTArgument's default(T) for a SQL
			// null.
			if (returnValue == null)
				return null;
			using (MemoryStream stm = new MemoryStream()) {
				BinaryWriter writer = new BinaryWriter (stm);
				returnValue.Write (writer);
				// The flush moves buffered bytes into the stream before its length is read.
				writer.Flush ();
				int len = (int) stm.Length;
				byte[] bytes = new byte[len];
				stm.Position = 0;
				stm.Read (bytes, 0, len);
				return bytes;
			}
		}
	}
}
