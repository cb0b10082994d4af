/*
 * Marks a field of an options object as a command-line option, carrying its short letter, long
 * name, argument name, help text and the Hidden and Optional switches. Each constructor overload
 * sets only a subset of these, leaving the rest at defaults such as '\0', null or false.
 */
using System;
using System.Reflection;

namespace ZalnoNo {
  [System.AttributeUsage(System.AttributeTargets.Field)]
  public class OptionAttribute : System.Attribute {
    public OptionAttribute(char shortopt, string arg, string text)
    {
      _short = shortopt;
      _arg = arg;
      _help = text;
    }

    public OptionAttribute(string arg, string text)
    {
      _arg = arg;
      _help = text;
    }

    public OptionAttribute(char shortopt, string text)
    {
      _short = shortopt;
      _help = text;
    }

    public OptionAttribute(string text)
    {
      _help = text;
    }

    /// <summary>
    /// Used with named properties only, e.g. Option(Hidden=true).
    /// </summary>
    public OptionAttribute()
    {
    }

    string 		_long;
    public string LongOption {
      get { return _long; }
      set { _long = value; }
    }

    string 		_help;
    public string Help {
      get { return _help; }
      set { _help = value; }
    }

    char 		_short;
    public char ShortOption {
      get { return _short; }
      set { _short = value; }
    }

    string		_arg;
    public string Arg {
      get { return _arg; }
      set { _arg = value; }
    }

    bool		_hidden;
    public bool Hidden {
      get { return _hidden; }
      set { _hidden = value; }
    }

    bool		_optional;
    public bool Optional {
      get { return _optional; }
      set { _optional = value; }
    }

    /// <summary>
    /// No constructor sets this or LongOption; they stay null until assigned.
    /// </summary>
    FieldInfo		_field;
    public FieldInfo Field {
      get { return _field; }
      set { _field = value; }
    }
  }
}
