/*
 * Registers typed SQL functions when the extension starts, plus one that reads its call context,
 * and logs the domain it runs in. Point gives the swap function its byte form through Read and
 * Write.
 */
using System;
using System.Data.SqlTypes;
using System.IO;
using Virtuoso.Hosting;

namespace Sample
{
    /// <summary>A value that crosses to SQL as bytes.</summary>
    public class Point : IBinarySerializable
    {
        public int X, Y;

        /// <summary>
        /// Reads X and then Y as four-byte integers, in the order Write writes them. BinaryWriter
        /// is little-endian, so X = 1, Y = 2 gives 01 00 00 00 02 00 00 00.
        /// </summary>
        public void Read(BinaryReader r)
        {
            X = r.ReadInt32();
            Y = r.ReadInt32();
        }

        public void Write(BinaryWriter w)
        {
            w.Write(X);
            w.Write(Y);
        }
    }

    /// <summary>Loaded from beside the server: one function for each kind of value that the library converts.</summary>
    [VirtuosoExtension(Name = "Sample")]
    public class SampleExtension : VirtuosoExtension
    {
        public override void Startup()
        {
            VirtuosoServer.Register<long, long, long>("sample_add", (a, b) => a + b);
            VirtuosoServer.Register<int, int>("sample_twice", a => 2 * a);
            VirtuosoServer.Register<double, double>("sample_half", a => a / 2);
            VirtuosoServer.Register<string, string, string>("sample_concat", (a, b) => a + b);
            // Reverses the received array in place and returns that same array.
            VirtuosoServer.Register<byte[], byte[]>("sample_reverse", b => { Array.Reverse(b); return b; });
            // A NULL argument gives null back, since lifted addition with null yields null.
            VirtuosoServer.Register<long?, long?>("sample_increment", a => a + 1);
            // Saturday (6) wraps to (6 + 1) % 7 = 0, which is Sunday.
            VirtuosoServer.Register<DayOfWeek, DayOfWeek>("sample_next_day", d => (DayOfWeek)(((int)d + 1) % 7));
            VirtuosoServer.Register<bool, bool>("sample_not", b => !b);
            VirtuosoServer.Register<DateTime, DateTime>("sample_next_year", d => d.AddYears(1));
            VirtuosoServer.Register<SqlInt32, SqlInt32>("sample_negate", v => -v);
            VirtuosoServer.Register<Point, Point>("sample_swap", p => new Point { X = p.Y, Y = p.X });
            VirtuosoServer.RegisterFunction("sample_count", context => context.ArgumentCount);
            VirtuosoServer.LogInfo("Sample extension started in {0}", AppDomain.CurrentDomain.FriendlyName);
        }
    }
}
