/*
 * Parses command lines into public instance fields that carry OptionAttribute. Each option is
 * matched by its exact long name, its one-letter short name, or a unique prefix of its long name.
 * Values are converted according to the field type and then assigned, with repeated options
 * appended to array and list fields. Arguments of the form "@file" read a response file, split
 * each line with BuildArgumentList, and parse the result recursively into the same output list.
 * Usage builds its help text from the same attributes. Parse errors are raised as
 * InvalidOptionException and reported by ParseOptions.
 */
namespace ZalnoNo {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Reflection;

	/// <summary>
	/// An empty LongOption is filled in by GetOptionAttributes with the lower-cased field name, and
	/// that method also sets Field; a ShortOption of '\0' means the option has no short form.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public sealed class OptionAttribute : Attribute 
	{

		private string	_longOption;
		private string	_help;
		private string	_arg;
		private char	_shortOption;
		private bool	_hidden;
		private bool	_optional;
		private FieldInfo	_field;

		/// <summary>
		/// Arg is the placeholder name shown in help text for the option's value, and help is the
		/// description printed beside it.
		/// </summary>
		public OptionAttribute(char shortOption, string arg, string help) 
		{
			_shortOption	= shortOption;
			_arg			= arg;
			_help			= help;
		}

		public OptionAttribute(string arg, string help) 
		{
			_arg	= arg;
			_help	= help;
		}

		public OptionAttribute(char shortOption, string help) 
		{
			_shortOption	= shortOption;
			_help			= help;
		}

		public OptionAttribute(string help) 
		{
			_help = help;
		}

		public OptionAttribute() 
		{
		}

		public string Help 
		{
			get {
				return _help;
			}
			set {
				_help = value;
			}
		}

		public string LongOption 
		{
			get {
				return _longOption;
			}
			set {
				_longOption = value;
			}
		}

		public char ShortOption 
		{
			get {
				return _shortOption;
			}
			set {
				_shortOption = value;
			}
		}

		public string Arg 
		{
			get {
				return _arg;
			}
			set {
				_arg = value;
			}
		}

		/// <summary>
		/// Hidden options are left out of help output and of prefix matching, but can still be
		/// matched by their exact long name or short name.
		/// </summary>
		public bool Hidden 
		{
			get {
				return _hidden;
			}
			set {
				_hidden = value;
			}
		}

		/// <summary>
		/// This only affects the command-line form produced by Describe, where it wraps the option
		/// in brackets.
		/// </summary>
		public bool Optional 
		{
			get {
				return _optional;
			}
			set {
				_optional = value;
			}
		}

		public FieldInfo Field 
		{
			get {
				return _field;
			}
			set {
				_field = value;
			}
		}
	}

	[global::System.Serializable]
	public sealed class InvalidOptionException : Exception 
	{

		public InvalidOptionException() 
		{
		}

		public InvalidOptionException(string message) : base(message) 
		{
		}

		public InvalidOptionException(string message, Exception exception) : base(message, exception) 
		{
		}

		/// <summary>
		/// This constructor is needed for deserialization, since the class is marked Serializable.
		/// </summary>
		private InvalidOptionException(global::System.Runtime.Serialization.SerializationInfo info, global::System.Runtime.Serialization.StreamingContext context) : base(info, context) 
		{
		}
	}

	public static class OptionParser 
	{

		/// <summary>
		/// Splits one line into arguments much as a shell would. Spaces and tabs separate arguments
		/// outside quotes; a single or double quote opens a quoted run that only the same quote
		/// character closes; a backslash escapes a following quote or backslash and is kept
		/// literally otherwise. For example, a "b c" d\"e gives a, b c and d"e, and "" alone gives
		/// one empty argument. Null, empty or whitespace-only input gives an empty array.
		/// </summary>
		public static string[] BuildArgumentList(string value) 
		{
			string	currentArgument = null;

			if ((value == null) || (value.Length == 0))
				return new string[0];

			int	i = 0;
			int	len	= value.Length;

			//
			//	Skip initial whitespace
			//
			while ((i < len) && ((value[i] == ' ') || (value[i] == '\t')))
				i++;

			// noTrim starts as true so the first non-blank character opens an argument. It is set
			// again after each unquoted blank, so the next character starts a new argument, and
			// cleared whenever an argument is opened.
			char	delimiterChar = '\0';
			bool	newArgument = true;
			bool	escaped = false;
			bool	appendChar = false;
			bool	noTrim = true;

			List<string>  args = new List<string>();

			while (i < len) 
			{

				appendChar = false;

				//
				//	Process escaped characters
				//
				if (escaped) 
				{
					// The character after an escaping backslash is appended whatever it is, even
					// inside or outside quotes.
					appendChar = true;
					escaped = false;
				}
				else 
				{

					switch (value[i]) 
					{
						case '\t':
						case ' ':
							if (delimiterChar == '\0') 
							{
								noTrim = true;
								break;
							}
							appendChar = true;
							break;

						case '"':
						case '\'':
							// A quote only starts a new argument when it follows a separator; a
							// quote in the middle of a word, as in ab"c d", continues the current
							// argument, giving abc d.
							newArgument = noTrim;
							if (delimiterChar == '\0') 
							{
								delimiterChar = value[i];
							}
							else if (delimiterChar == value[i]) 
							{
								delimiterChar = '\0';
							}
							else 
							{
								appendChar = true;
							}
							break;

						case '\\':
							newArgument = noTrim;
							if (i + 1 < len) 
							{
								if (value[i + 1] == '\"' || value[i + 1] == '\'' || value[i + 1] == '\\') 
								{
									escaped = true;
								}
								else 
								{
									appendChar = true;
								}
							}
							else 
							{
								appendChar = true;
							}
							break;

						default:
							newArgument = noTrim;
							appendChar = true;
						break;
					}
				}

				// The previous argument is stored only when a new one opens, and the last one is
				// stored after the loop, so trailing blanks never produce an extra empty argument.
				if (newArgument) 
				{
					newArgument = noTrim = false;
					if (currentArgument != null) 
					{
						args.Add(currentArgument);
					}
					currentArgument = "";
				}

				if (appendChar) 
				{
					currentArgument = currentArgument + value[i];
				}
				i++;
			}

			if (currentArgument != null) 
			{
				args.Add(currentArgument);
			}

			return args.ToArray();
		}

		/// <summary>
		/// Only public instance fields are examined, in the order GetFields returns them, and that
		/// order is the order used for matching and help output. Only the first OptionAttribute on
		/// each field is taken.
		/// </summary>
		private static OptionAttribute[] GetOptionAttributes(object instance) 
		{
			FieldInfo[] fields = instance.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);

			List<OptionAttribute>  attributes = new List<OptionAttribute>();

			OptionAttribute	option;

			foreach (FieldInfo f in fields) 
			{

				option = null;

				foreach (Attribute attr in f.GetCustomAttributes(false)) 
				{
					option = attr as OptionAttribute;
					if (option != null) 
					{
						if (option.LongOption == null) 
						{
							option.LongOption = f.Name.ToLowerInvariant();
						}
						option.Field = f;
						attributes.Add(option);
						break;
					}
				}
			}
			return attributes.ToArray();
		}

		/// <summary>
		/// Walks t1 and its base classes, stopping before object, looking for a one-argument
		/// generic type whose argument, plugged into the definition t2, gives a type that t1 can be
		/// assigned to; that argument is returned. For example, List&lt;int&gt; with IList&lt;&gt;
		/// gives int, and int? with Nullable&lt;&gt; gives int. Interfaces that t1 only implements
		/// are not searched, so a non-generic class implementing IList&lt;T&gt; gives null.
		/// </summary>
		private static Type Unify(Type t1, Type t2) 
		{

			if ((t1 == null) || (!t2.IsGenericTypeDefinition))
				throw new InvalidOptionException("Internal error in Unify");

			Type	t;
			Type[]	a;
			Type[]	typeArgs = new Type[1];

			for (t = t1; t != null && t != typeof(object); t = t.BaseType) 
			{
				if (t.IsGenericType) 
				{
					a = t.GetGenericArguments();
					if (a.Length == 1) 
					{
						typeArgs[0] = a[0];
						if (t2.MakeGenericType(typeArgs).IsAssignableFrom(t1)) 
						{
							return a[0];
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The element type is found first by stripping an array or IList&lt;&gt; wrapper and then
		/// any Nullable&lt;&gt;, so the converted value is for one element. Arrays and lists then
		/// grow by that element, while other fields are overwritten.
		/// </summary>
		private static void Assign(object instance, OptionAttribute option, string newValue) 
		{

			FieldInfo	field = option.Field;
			Type		fieldType = field.FieldType;
			object		value = null;

			bool	arrayType = false;
			bool	collectionType = false;

			if (fieldType.IsArray) 
			{
				fieldType = fieldType.GetElementType();
				arrayType = true;
			}
			else 
			{
				Type	basicType = Unify(fieldType, typeof(IList<>));
				if (basicType != null) 
				{
					collectionType = true;
					fieldType = basicType;
				}
			}

			Type	nullableType = Unify(fieldType, typeof(Nullable<>));
			if (nullableType != null)
				fieldType = nullableType;

			// A missing value is only valid for bool, where it means true, as in "-verbose"; for
			// every other type the value stays null and the error below is raised.
			if (newValue == null) 
			{
				if (fieldType == typeof(bool)) 
				{
					value = true;
				}
			}
			else if (fieldType == typeof(string)) 
			{
				value = newValue;
			}
			else if (fieldType.IsPrimitive) 
			{
				// The invariant culture means "1.5" parses the same way on any locale. A
				// conversion failure throws a FormatException, not an InvalidOptionException, so
				// ParseOptions does not catch it.
				value = Convert.ChangeType(newValue, fieldType, CultureInfo.InvariantCulture);
			}
			else if (fieldType.IsEnum) 
			{
				// Enum names are matched case-insensitively, and Enum.Parse also accepts numeric
				// strings.
				value = Enum.Parse(fieldType, newValue, true);
			}
			else if (field.FieldType == typeof(string[])) 
			{
				string[]	strings = (string[]) field.GetValue(instance);
				if (strings == null) 
				{
					value = new string[] { newValue };
				}
				else 
				{
					string[]	newStrings = new string[strings.Length + 1];
					strings.CopyTo(newStrings, 0);
					newStrings[strings.Length] = newValue;
					value = newStrings;
				}
			}

			if (value == null)
				throw new InvalidOptionException(String.Format(CultureInfo.CurrentCulture, "Missing value for option '{0}'", option.LongOption));

			// Each occurrence copies the array into a new one that is one element longer; for
			// example, [1, 2] followed by another value 3 becomes [1, 2, 3].
			if (arrayType) 
			{
				Array	a = (Array) field.GetValue(instance);
				int		n = (a == null) ? 1 : a.Length + 1;
				
				Array	a2 = Array.CreateInstance(fieldType, n); 
					
				if (a != null)
					a.CopyTo(a2, 0);

				a2.SetValue(value, n - 1);
				field.SetValue(instance, a2);
			}
			else if (collectionType) 
			{
				IList	list = (IList) field.GetValue(instance);
				if (list == null) 
				{
					// A field declared as an interface such as IList<int> gets a new List<int>; a
					// concrete list type must have a public parameterless constructor.
					Type	listType = field.FieldType.IsInterface ? typeof(List<>).MakeGenericType(field.FieldType.GetGenericArguments()) : field.FieldType;
					list = (IList) listType.GetConstructor(Type.EmptyTypes).Invoke(null);
					field.SetValue(instance, list);
				}
				list.Add(value);
			}
			else 
			{
				field.SetValue(instance, value);
			}
		}

		private static string Describe(OptionAttribute option, bool forCmdLine) 
		{
			if (option.Hidden || string.IsNullOrEmpty(option.LongOption))
				return null;

			string	output="-" + option.LongOption;

			if (OptionNeedsArgument(option)) 
			{
				string	arg = string.IsNullOrEmpty(option.Arg) ? "str" : option.Arg;
				if (forCmdLine) 
				{
					output = output + ":" + arg;
				}
				else 
				{
					output = output + ":<"+ arg + ">";
				}
			}
			if (forCmdLine && option.Optional)
				output="[" + output + "]";

			return output;
		}

		/// <summary>
		/// Only a plain bool field is a flag; every other field type, including bool?, requires a
		/// value.
		/// </summary>
		private static bool OptionNeedsArgument(OptionAttribute option) 
		{
			return option.Field.FieldType != typeof(bool);
		}

		public static void Usage(object instance) 
		{
			Usage(instance, "", Console.Out);
		}

		public static void Usage(object instance, string otherUsage) 
		{
			Usage(instance, otherUsage, Console.Out);
		}

		/// <summary>
		/// Prints a version banner only when the entry assembly's file major version is above zero.
		/// It then prints one usage line with all visible short options grouped as " [-abc]",
		/// followed by one aligned line per visible option.
		/// </summary>
		public static void Usage(object instance, string otherUsage, TextWriter textWriter) 
		{
			if (instance == null)
				throw new ArgumentNullException("instance");
			if (textWriter == null)
				throw new ArgumentNullException("textWriter");

			string	programName="";

			OptionAttribute[]	options = GetOptionAttributes(instance);

			Assembly	assemblyInfo = System.Reflection.Assembly.GetEntryAssembly();

			System.Diagnostics.FileVersionInfo	fileInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyInfo.Location);
			if (fileInfo.FileMajorPart > 0) 
			{
				textWriter.WriteLine("{0} version {1}.{2}.{3}.{4}", 
					fileInfo.FileDescription, 
					fileInfo.FileMajorPart, fileInfo.FileMinorPart, fileInfo.FileBuildPart,
					fileInfo.FilePrivatePart);
				textWriter.WriteLine("{0}. All rights reserved.", fileInfo.LegalCopyright.Replace("©", "(C)"));
				textWriter.WriteLine();
			}

			programName = assemblyInfo.GetName().Name;

			textWriter.WriteLine("Usage:");
			textWriter.Write("  {0}", programName);

			if (options.Length > 0) 
			{

				string	shortForm="";
				foreach (OptionAttribute o in options) 
				{
					if (o.ShortOption != '\0' && !o.Hidden) 
					{
						shortForm = shortForm + o.ShortOption;
					}
				}
				if (shortForm.Length > 0)
					shortForm = String.Format(CultureInfo.CurrentCulture, " [-{0}]", shortForm);

				textWriter.Write("{0}", shortForm);
			}

			if (otherUsage != null)
				textWriter.Write(" {0}", otherUsage);

			textWriter.WriteLine();

			#region Compute column width
			// The column width is the longest help-form description, so every help text starts in
			// the same column.
			int	width = 0;

			foreach (OptionAttribute o in options) 
			{
				string	description=Describe(o, false);
				if (description != null && description.Length > width)
					width = description.Length;
			}
			#endregion

			#region Print each description
			// Despite its name, this flag records whether the "Options:" header has already been
			// written, so the header appears only if at least one option is visible.
			bool	first = false;
			foreach (OptionAttribute o in options) 
			{
				string	description=Describe(o, false);

				if (description != null) 
				{
					if (!first) 
					{
						textWriter.WriteLine();
						textWriter.WriteLine("Options:");
						first = true;
					}
					// With a width of 12, the format becomes "  {0,-12}", which left-aligns the
					// description in 12 characters.
					string	format="  {0,-" + width + "}";
					textWriter.Write(format, description);

					if (o.Help != null)
						textWriter.Write(" {0}", o.Help);

					textWriter.WriteLine();
				}
			}
			#endregion
		}

		/// <summary>
		/// Returns the non-option arguments. An InvalidOptionException is printed and swallowed, so
		/// after an error the array holds only the arguments collected before it; other exceptions
		/// propagate.
		/// </summary>
		public static string[] ParseOptions(object instance, string[] arguments) 
		{
			if (instance == null)
				throw new ArgumentNullException("instance");

			if (arguments == null)
				throw new ArgumentNullException("arguments");

			List<string>	otherArgs = new List<string>();
			try {
				ParseInternal(instance, arguments, otherArgs);
			}
			catch (InvalidOptionException e) 
			{
				Console.WriteLine(e.Message);
				Console.WriteLine();
			}
			return otherArgs.ToArray();
		}

	    static void ParseInternal(object instance, string[] argv, List<string> otherArgs) 
		{
			char[]				sep	= { ':' };
			OptionAttribute[]	options = OptionParser.GetOptionAttributes(instance);

			int	argc = argv.Length;
			int	i = 0;
			while (i < argc) 
			{
				string	arg = argv[i++];

				if (string.IsNullOrEmpty(arg))
					continue;

				// "--" ends option parsing, and every argument after it is passed through
				// unchanged.
				if (arg == "--") 
				{
					while (i < argc)
						otherArgs.Add(argv[i++]);
					break;
				}

				// '/', '-' and '+' all introduce an option. The text is split at the first ':'
				// only, so "-out:c:\x" gives key "out" and value "c:\x".
				if ("/-+".IndexOf(arg[0]) >= 0) 
				{
					#region Parse option value

					string[]	s = arg.Substring(1).Split(sep, 2);

					string	key = s[0];
					string	value = s.Length == 1 ? null : s[1];

					if (value == null) 
					{
						// A trailing '+' or '-' on a key with no value supplies the strings "true"
						// or "false", which the bool conversion in Assign accepts; for example,
						// "-verbose-" sets the field to false.
						if (key.EndsWith("+", StringComparison.Ordinal)) 
						{
							key = key.Substring(0, key.Length - 1);
							value = "true";
						}
						else if (key.EndsWith("-", StringComparison.Ordinal)) 
						{
							key = key.Substring(0, key.Length - 1);
							value = "false";
						}
					}
					else if (value.StartsWith("\"", StringComparison.Ordinal) && value.EndsWith("\"", StringComparison.Ordinal)) 
					{
						value = value.Substring(1, value.Length - 2);
					}
					#endregion

					#region Find match (exact name, short option or unique prefix)

					OptionAttribute	option, match;
					match = option = null;

					// An exact long name, or a one-character key equal to a short option, ends the
					// search and clears any ambiguity recorded so far. Otherwise the first visible
					// prefix hit is stored in match and a second in option, which marks the key as
					// ambiguous; a third prefix hit stops the loop. Matching is ordinal and
					// case-sensitive.
					foreach (OptionAttribute o in options) 
					{
						if (o.LongOption == key) 
						{
							match = o;
							option = null;
							break;
						}
						if (o.ShortOption != '\0' && key.Length == 1 && o.ShortOption == key[0]) 
						{
							match = o;
							option = null;
							break;
						}
						if (o.LongOption.StartsWith(key, StringComparison.Ordinal) && !o.Hidden) 
						{
							if (match == null) 
							{
								match = o;
							}
							else 
							{
								if (option != null)
									break;
								option = o;
							}
						}
					} // end foreach (OptionAttribute)

					#endregion

					if (match == null)
						throw new InvalidOptionException(String.Format(CultureInfo.CurrentCulture, "Unknown option '{0}'", arg));

					if (option != null)
						throw new InvalidOptionException(String.Format(CultureInfo.CurrentCulture, "Option '{0}' is ambiguous", arg));

					// A value may come from the next argument only when the option was written
					// with '-', so "-out file" works but "/out file" raises an error.
					if (value == null && OptionNeedsArgument(match)) 
					{
						if (arg[0] == '-' && i < argc) 
						{
							value = argv[i++];
						}
						else 
						{
							throw new InvalidOptionException(String.Format(CultureInfo.CurrentCulture, "Option '{0}' needs an argument", arg));
						}
					}
					Assign(instance, match, value);
				}
				#region Response file
				else if (arg.StartsWith("@", StringComparison.Ordinal)) 
				{
					// Lines of "@file" are trimmed, and blank lines or lines starting with ';' or
					// '#' are skipped. The remaining tokens are parsed recursively with the same
					// otherArgs, so positional arguments from the file appear in place. Only
					// FileNotFoundException is turned into an option error; other I/O errors
					// propagate.
					string				fileName = arg.Substring(1);
					List<string>		argumentList = new List<string>();

					FileStream	fs;

					try 
					{
						fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read);
					}
					catch (FileNotFoundException x) 
					{
						throw new InvalidOptionException(String.Format(CultureInfo.CurrentCulture, "Unable to open response file '{0}'", fileName), x);
					}
					using (StreamReader reader = new StreamReader(fs))
					{
						string	str;

						while ((str = reader.ReadLine()) != null) 
						{
							str = str.Trim();
							if (str.Length > 0 
								&& !str.StartsWith(";", StringComparison.Ordinal) 
								&& !str.StartsWith("#", StringComparison.Ordinal)) 
							{
								foreach (string a in OptionParser.BuildArgumentList(str)) 
								{
									argumentList.Add(a);
								}
							}
						}
					} // end using

					OptionParser.ParseInternal(instance, argumentList.ToArray(), otherArgs);
				}
				#endregion
				else 
				{
					// Any argument that is not an option, "--" or a response file is kept as a
					// positional argument, in its original order.
					otherArgs.Add(arg);
				}
			}
		}
	}
}
