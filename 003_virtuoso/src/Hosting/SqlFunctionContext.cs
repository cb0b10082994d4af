/*
 * Abstract view of one SQL function call: its name, its argument count, per-position NULL tests,
 * and typed reads as long, double, string or bytes.
 */
using System;

namespace Virtuoso.Hosting
{
  public abstract class SqlFunctionContext
  {
    public abstract String Name
    {
      get;
    }

    public abstract int ArgumentCount
    {
      get;
    }

    public abstract bool IsNull(int arg);
    public abstract long LongArgument(int arg);
    public abstract double DoubleArgument(int arg);
    public abstract String StringArgument(int arg);
    public abstract byte[] BytesArgument(int arg);
    public abstract void CheckDba();
  }
}
