using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace ZalnoNo
{
  /// <summary>
  /// Argument/option parser class.
  ///
  /// Public instance fields of an object that carry an OptionAttribute are
  /// filled from the command line.
  ///
  /// Options start with '/', '-' or '+'. A value follows a ':' (for example
  /// /log:file.txt). A quoted value has its surrounding double quotes removed.
  /// Without a value, a trailing '+' or '-' on the option name gives the
  /// value "true" or "false". An option that starts with '-', needs a value
  /// and has none takes the next argument as its value.
  ///
  /// Options are matched by their exact long name, by their single-character
  /// short name, or by an unambiguous abbreviation of the long name.
  ///
  /// An argument starting with '@' names a response file. Its lines are split
  /// into arguments and parsed as well. Empty lines and lines starting with ';'
  /// or '#' are skipped.
  ///
  /// If OptionParser.ParseOptions encounters a '--', argument parsing is stopped,
  /// and all the remaining parameters are treated as program parameters.
  /// </summary>
  public static class OptionParser
  {
    /// <summary>Exception</summary>
    public class InvalidOptionException : Exception
    {
      /// <summary>Constructor</summary>
      public InvalidOptionException (string reason)
        : base(reason)
      {
      }
    }

    /// <summary>
    /// Converts a string into argv array equivalent (kind of)
    /// </summary>    
    /// <param name="str">String to convert into a bunch of responsefile options</param>
    /// <returns>String[] struct suitable for parsing in ParseOptions</returns>
    [SuppressMessage("Microsoft.Design", "CA1062")]
    [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")]
    public static string[] BuildArgvFromString(string str)
    {
      string arg;
      char quot = '\0';
      bool escaped;
      int len;
      bool recordArg;
      bool token_present;
      bool token_pending;
      ArrayList ArgV;

      int i = 0;
      len = str.Length;
      arg = null;
      escaped = false;
      recordArg = true;
      token_present = true;
      token_pending = true;
      ArgV = new ArrayList();

      // skip initial whitespace.
      while (i < len && (str[i] == ' ' || str[i] == '\t'))
      {
        i++;
      }

      while (i < len)
      {
        recordArg = false;

        // The character after an escaping backslash is recorded as is, so it never opens or closes
        // a quote or ends a token: \"a gives "a and \\ gives one backslash.
        if (escaped)
        {
          escaped = false;
          recordArg = true;
        }
        else
        {
          // A quote, backslash or ordinary character starts a new token only when whitespace came
          // before it, so quotes join with adjacent text: a"b c"d gives the single argument ab cd,
          // and "" gives one empty argument.
          switch (str[i])
          {
            // for whitespace we end the current token; the next token
            // only starts with the next character that is not whitespace.
            case ' ':
            case '\t':
              if (quot == '\0')
              {
                token_pending = true;
              }
              else
              {
                recordArg = true;
              }
              break;

            // quoting is interesting.  a quote can only be
            // terminated by the same kind of quote.  we also need to
            // keep in mind that a backslash \ can escape a quote character
            // which effectively adds that character as is.
            case '\'':
            case '"':
              token_present = token_pending;
              if (quot != '\0')
              {
                // The other quote kind is kept literally, so "it's" gives it's.
                if (quot == str[i])
                {
                  quot = '\0';
                }
                else
                {
                  recordArg = true;
                }
              }
              else
              {
                quot = str[i];
              }
              break;

            // if we encounter a backslash, we preserve it always, except
            // when it precedes a quote character (of any type) or another backslash
            case '\\':
              token_present = token_pending;
              if (i + 1 < len && (str[i + 1] == '"' || str[i + 1] == '\'' || str[i + 1] == '\\'))
              {
                escaped = true;
              }
              else
              {
                recordArg = true;
              }
              break;

            default:
              token_present = token_pending;
              recordArg = true;
              break;
          }
        }

        // The previous token is stored only when the next one begins, so runs of whitespace never
        // produce empty arguments.
        if (token_present)
        {
          token_present = false;
          token_pending = false;
          if (arg != null)
          {
            ArgV.Add(arg);
          }
          arg = "";
        }

        if (recordArg)
        {
          arg += str[i];
        }

        i += 1;
      }

      // An unterminated quote keeps the rest of the string in the last argument. Empty or
      // all-whitespace input leaves arg null and yields an empty array.
      if (arg != null)
      {
        ArgV.Add(arg);
      }

      return (string[])ArgV.ToArray(typeof(string));
    }

    //-------------------------------------------------------
    // Collect the options declared on the public fields of the instance
    public static OptionAttribute[] GetOptionAttributes(object instance)
    {
      FieldInfo[] flds;

      // Reflect the fields of the object in view that are 
      // of interest to us for automatic options determination.
      flds = instance.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);

      ArrayList args;
      args = new ArrayList();

      foreach (FieldInfo f in flds)
      {
        OptionAttribute opt;

        // Default when attribute is not available
        opt = null;

        foreach (Attribute attr in f.GetCustomAttributes(false))
        {
          opt = attr as OptionAttribute;
          if (opt != null)
          {
            if (opt.LongOption == null)
            {
              // A missing long name defaults to the lower-cased field name, so field LogFile gives
              // /logfile.
              opt.LongOption = f.Name.ToLowerInvariant();
            }
            opt.Field = f;
            args.Add(opt);
            // Only the first OptionAttribute on a field counts; fields without one are ignored.
            break;
          }
        }
      }

      return (OptionAttribute[])args.ToArray(typeof(OptionAttribute));
    }

    /// <summary>
    /// Returns T when t1 or one of its base classes is generic with a single argument T and
    /// t2&lt;T&gt; is assignable from t1, otherwise null. List&lt;int&gt; with IList&lt;&gt; gives
    /// int, int? with Nullable&lt;&gt; gives int, and string gives null. The interfaces of t1 are
    /// not searched, so a class implementing IList&lt;T&gt; without such a generic base gives null.
    /// </summary>
    static Type Unify(Type t1, Type t2)
    {
      if (t1 == null || !t2.IsGenericTypeDefinition)
      {
        throw new System.ArgumentException();
      }

      for (Type t = t1; t != null && t != typeof(System.Object); t = t.BaseType)
      {
        if (t.IsGenericType)
        {
          Type[] targs = t.GetGenericArguments();
          if (targs.Length == 1)
          {
            Type targ = targs[0];
            if (t2.MakeGenericType(new Type[] { targ }).IsAssignableFrom(t1))
            {
              return targ;
            }
          }
        }
      }
      return null;
    }

    // 
    // Assign a value to an option.  Uses reflection.
    //
    [SuppressMessage("Microsoft.Design", "CA1062")]
    public static void Assign(object instance, OptionAttribute option, string newValue)
    {
      FieldInfo fi = option.Field;
      Type t = fi.FieldType;
      object v = null;
      bool isArray = false;
      bool isList = false;

      if (t.IsArray)
      {
        t = t.GetElementType();
        isArray = true;
      }
      else
      {
        Type u = Unify(t, typeof(IList<>));
        if (u != null)
        {
          isList = true;
          t = u;
        }
      }

      // Nullable is unwrapped after the element type, so int?[] and List<int?> convert each value
      // as int.
      Type nt = Unify(t, typeof(System.Nullable<>));
      if (nt != null)
      {
        t = nt;
      }

      // A null value means none was given. Only bool accepts that, as true; every other type
      // leaves v null and throws below.
      if (newValue == null)
      {
        if (t == typeof(Boolean))
        {
          v = true;
        }
        // Other types will print an error later
      }
      else if (t == typeof(String))
      {
        v = newValue;
      }
      else if (t.IsPrimitive)
      {
        // With the invariant culture, decimals use '.' whatever the user locale. A bool field
        // takes "true" or "false", which is what the +/- suffix supplies. Conversion failures
        // propagate and ParseOptions prints their message.
        v = Convert.ChangeType(newValue, t, CultureInfo.InvariantCulture);
      }
      else if (t.IsEnum)
      {
        v = Enum.Parse(t, newValue, true);
      }
      else if (fi.FieldType == typeof(string[]))
      {
        // Multiple option: Update array of strings
        string[] vals = (string[])fi.GetValue(instance);
        if (vals == null)
          v = new string[] { newValue };
        else
        {
          string[] nvals = new string[vals.Length + 1];
          vals.CopyTo(nvals, 0);

          nvals[vals.Length] = newValue;
          v = nvals;
        }
      }

      if (v == null)
      {
        throw new InvalidOptionException(string.Format(null, "Missing value for {0}", option.LongOption));
      }
      else if (isArray)
      {
        Array array = (Array)fi.GetValue(instance);
        int len = array != null ? array.Length : 0;
        // Each occurrence copies into a new array one element longer, so /x:1 /x:2 on an int[]
        // field gives {1, 2}.
        Array newArray = Array.CreateInstance(t, len + 1);
        if (array != null)
        {
          array.CopyTo(newArray, 0);
        }
        newArray.SetValue(v, len);
        fi.SetValue(instance, newArray);
      }
      else if (isList)
      {
        IList list = (IList)fi.GetValue(instance);
        if (list == null)
        {
          // An interface-typed field gets a new List<T>; a concrete list type needs a public
          // parameterless constructor.
          Type listType = fi.FieldType.IsInterface ? typeof(List<>).MakeGenericType(fi.FieldType.GetGenericArguments()) : fi.FieldType;
          list = (IList)listType.GetConstructor(Type.EmptyTypes).Invoke(null);
          fi.SetValue(instance, list);
        }
        list.Add(v);
      }
      else
      {
        fi.SetValue(instance, v);
      }
    }

    static string Describe(OptionAttribute option, bool cmdLine)
    {
      if (option.Hidden || string.IsNullOrEmpty(option.LongOption))
      {
        return null;
      }

      string descrip = "/" + option.LongOption;
      if (OptionNeedsArgument(option))
      {
        string arg = ((option.Arg != null) && option.Arg.Length > 0) ? option.Arg : "str";
        if (cmdLine)
        {
          descrip += ":" + arg;
        }
        else
        {
          descrip += ":<" + arg + ">";
        }
      }

      if (cmdLine && option.Optional)
      {
        descrip = "[" + descrip + "]";
      }
      return descrip;
    }

    // Determine if an option takes an argument or not
    static bool OptionNeedsArgument(OptionAttribute option)
    {
      // Only a plain bool field is a switch; bool?, bool[] and List<bool> fields still need a
      // value.
      return option.Field.FieldType != typeof(Boolean);
    }

    // Print usage
    public static void Usage(object instance)
    {
      Usage(instance, "", Console.Out);
    }

    // Print usage
    public static void Usage(object instance, String otherUsage)
    {
      Usage(instance, otherUsage, Console.Out);
    }

    // Print usage
    public static void Usage(object instance, string otherUsage, TextWriter outF)
    {
      string name = "";
      OptionAttribute[] opts = GetOptionAttributes(instance);

      Assembly asm = Assembly.GetEntryAssembly();
      FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(asm.Location);

      if (fileInfo.FileMajorPart > 0)
      {
        outF.WriteLine("{0} version {1}.{2}.{3}.{4}", fileInfo.FileDescription, fileInfo.FileMajorPart, fileInfo.FileMinorPart, fileInfo.FileBuildPart, fileInfo.FilePrivatePart);

        outF.WriteLine("{0}. All rights reserved.", fileInfo.LegalCopyright.Replace("©", "(C)"));
        outF.WriteLine();
      }

      name = asm.GetName().Name;

      // Print title
      outF.WriteLine("Usage:");
      outF.Write("  {0}", name);
      int pos = name.Length + 3;

      // Print the switch character symbols
      if (opts.Length > 0)
      {
        string swt = "";

        foreach (OptionAttribute opt in opts)
        {
          if (opt.ShortOption != 0 && !opt.Hidden)
          {
            // Short names of visible options form one group, so a, v and q give " [-avq]".
            swt = swt + opt.ShortOption;
          }
        }

        if (swt.Length > 0)
        {
          swt = string.Format(null, " [-{0}]", swt);
        }

        outF.Write("{0}", swt);
        pos += swt.Length;

        // Name valued arguments
        foreach (OptionAttribute opt in opts)
        {
          string descr = Describe(opt, true);
          if (descr != null)
          {
            // Lines wrap before column 79, with continuation lines indented past the program name.
            if (pos + descr.Length >= 79)
            {
              outF.WriteLine();
              outF.Write("{0,-" + (name.Length + 2) + "}", "");
              pos = name.Length + 3;
            }
            outF.Write(" {0}", descr);
            pos += descr.Length;
          }
        }
      }

      if (otherUsage != null)
      {
        outF.Write(" {0}", otherUsage);
      }

      outF.WriteLine();

      // The widest description sets the column where help text starts.
      int maxLen = 0;
      foreach (OptionAttribute opt in opts)
      {
        string descr = Describe(opt, false);
        if ((descr != null) && (descr.Length > maxLen))
        {
          maxLen = descr.Length;
        }
      }

      bool done = false;

      foreach (OptionAttribute opt in opts)
      {
        string descr = Describe(opt, false);
        if (descr != null)
        {
          if (!done)
          {
            outF.WriteLine();
            outF.WriteLine("Options:");
            done = true;
          }
          string fmt = "  {0,-" + maxLen + "}";
          outF.Write(fmt, descr);

          if (opt.Help != null)
          {
            outF.Write(" {0}", opt.Help);
          }
          outF.WriteLine();

        }
      }
    }

    /// <summary>
    /// Parse the command-line options contained in the argv parameter and
    /// assign fields of program according to the options.
    /// Returns the arguments that are not options, or null after printing
    /// the error message when the options are invalid.
    /// </summary>
    public static string[] ParseOptions(object  instance, string[] argv)
    {
      // Any exception, including conversion and response file errors, is printed and becomes a
      // null return, so callers must tell null apart from an empty array.
      try
      {
        ArrayList otherArgs = new ArrayList();
        ParseInternal(instance, argv, otherArgs);
        return (string[])otherArgs.ToArray(typeof(string));
      }
      catch (Exception ex)
      {
        Console.WriteLine(ex.Message);
        Console.WriteLine();

        return null;
      }
    }

    private static void ParseInternal(object instance, string[] argv, ArrayList otherArgs)
    {
      char[] delim = new char[] { ':' };

      // Determine all options through reflection
      OptionAttribute[] opts = GetOptionAttributes(instance);

      int nargs = argv.Length;

      int i = 0;

      while (i < nargs)
      {
        string arg = argv[i++];
        // Null and empty arguments are skipped.
        if (!string.IsNullOrEmpty(arg))
        {
          // Arguments after "--" pass through unchanged even if they start with '/', '-' or '@'.
          if (arg == "--")
          {
            // Remaining are non-option arguments
            while (i < nargs)
            {
              otherArgs.Add(argv[i++]);
            }

            return;
          }

          if ("/-+".IndexOf(arg[0]) >= 0)
          {
            // Option
            string[] parts = arg.Substring(1).Split(delim, 2);
            // The split is at the first ':' only, so /out:C:\tmp gives the value C:\tmp.
            string optName = parts[0];
            string newValue = parts.Length == 1 ? null : parts[1];

            // The +/- suffix is read only when there is no ':' value.
            if (newValue == null)
            {
              if (optName.EndsWith("+"))
              {
                optName = optName.Substring(0, optName.Length - 1);
                newValue = "true";
              }
              else if (optName.EndsWith("-"))
              {
                optName = optName.Substring(0, optName.Length - 1);
                newValue = "false";
              }
            }
            else if (newValue.StartsWith("\"") && newValue.EndsWith("\""))
            {
              newValue = newValue.Substring(1, newValue.Length - 2);
            }

            // Locate matching option.  Allow unambiguous abbreviations.
            OptionAttribute match = null;
            OptionAttribute found = null;

            // found holds a second prefix match and, if still set after the loop, makes the
            // abbreviation ambiguous. Exact long or short matches clear it. Prefix matching skips
            // hidden options, which must be given in full or by short name.
            foreach (OptionAttribute opt in opts)
            {
              if (opt.LongOption == optName)
              {
                match = opt;
                found = null;
                break; // exact match
              }

              if ((opt.ShortOption != 0) && optName.Length == 1 && opt.ShortOption == optName[0])
              {
                match = opt;
                found = null;
                break; // exact match
              }

              if (opt.LongOption.StartsWith(optName) && !opt.Hidden)
              {
                if (match == null)
                {
                  match = opt;
                }  // possibly ambiguous
                else
                {
                  if (found != null)
                  {
                    break; // ambiguous, stop searching
                  }
                  found = opt;
                }
              }
            }

            // Now see if the found option accepts arguments...
            if (match == null)
            {
              throw new InvalidOptionException(string.Format(CultureInfo.CurrentCulture, "Unknown option '{0}'", arg));
            }

            if (found != null)
            {
              throw new InvalidOptionException(string.Format(CultureInfo.CurrentCulture, "Option '{0}' is ambiguous", arg));
            }

            // If our match takes an argument and we don't have one yet
            // then grab the next arg.
            if (newValue == null && OptionNeedsArgument(match))
            {
              // Only the '-' form takes the next argument as its value: "-log file" works, "/log
              // file" fails.
              if (arg[0] == '-' && i < nargs)
              {
                newValue = argv[i++];
              }
              else
              {
                throw new InvalidOptionException(string.Format(CultureInfo.CurrentCulture, "Option '{0}' needs an argument", arg));
              }
            }

            Assign(instance, match, newValue);
          }

          // Response file?
          else if (arg.StartsWith("@", StringComparison.OrdinalIgnoreCase))
          {
            string responseFile = arg.Substring(1);
            ArrayList responseArgs = new ArrayList();

            try
            {
              FileStream fs = new FileStream(responseFile, FileMode.Open, FileAccess.Read);
              StreamReader sr = new StreamReader(fs);

              string lineStr;

              while ((lineStr = sr.ReadLine()) != null)
              {
                lineStr = lineStr.Trim();

                // Each line is trimmed and split on its own, so a quoted value cannot span lines.
                if (lineStr.Length > 0 && !lineStr.StartsWith(";", StringComparison.OrdinalIgnoreCase) && !lineStr.StartsWith("#", StringComparison.OrdinalIgnoreCase))
                {
                  string[] lineArgs = BuildArgvFromString(lineStr);

                  foreach (string lineArg in lineArgs)
                  {
                    responseArgs.Add(lineArg);
                  }
                }
              }

              fs.Close();
            }

            catch
            {
              // Any failure while opening or reading the file gets this one message.
              throw new InvalidOptionException(string.Format(CultureInfo.CurrentCulture, "Unable to open response file '{0}'", responseFile));
            }

            // The file's arguments are parsed outside the try, so option errors from the file keep
            // their own message instead of "Unable to open". A "--" in the file stops option
            // parsing only for the file's arguments; argv after the @ argument is still parsed.
            ParseInternal(instance, (string[])responseArgs.ToArray(typeof(string)), otherArgs);
          }

          // Arg
          else
          {
            otherArgs.Add(arg);
          }
        }
      }
    }
  }
}
