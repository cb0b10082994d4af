/*
 * Command-line entry point that registers, unregisters or only displays one ADO.NET driver
 * assembly. Run requires exactly one of the three options and loads the driver information. For an
 * install, it also checks the runtime version, the requested DDEX version and the GAC. Unless
 * hidden debug flags skip those steps, it then updates machine.config (plus the 32-bit copy on
 * 64-bit systems) and afterwards the Visual Studio registry through DDEXInstaller. Main turns any
 * exception into a failure message and exit code 1.
 */
using System;
using System.IO;

namespace ZalnoNo.ADOInstaller
{
	/// <summary>
	/// Provides basic services for installing and uninstallng ZalnoNo ADO.NET data providers.
	/// </summary>
	public class InstallerMain
	{
		/// <summary>
		/// OptionParser fills these fields from the command line; each string field holds the
		/// assembly path given with its option.
		/// </summary>
		private class Options
		{
			[Option ("assembly", "Registers an ZalnoNo ADO.NET Provider", Optional = true)]
			public string Install;

			[Option ("assembly", "Unregisters an ZalnoNo ADO.NET Provider", Optional = true)]
			public string Uninstall;

			[Option ("assembly", "View metadata of an ZalnoNo ADO.NET Provider and exit", Optional = true)]
			public string View;

			[Option (Hidden = true)]
			public DebugFlags Debug;
		}

		/// <summary>
		/// Bit flags that may be combined; for example, Debug 12 (NoGACCheck plus NoConfig) skips
		/// the GAC check and the machine.config step.
		/// </summary>
		[Flags]
		private enum DebugFlags
		{
			Default = 0,
			DDEX2 = 1,
			DDEX3 = 2,
			NoGACCheck = 4,
			NoConfig = 8,
			NoDDEX = 16,
			ConfigTest = 32
		}

		private static void Run (string[] argv)
		{
			Options opts = new Options();
			OptionParser.ParseOptions (opts, argv);
			// CHECK OPTIONS
			string driverPath = null;
			// Counts the options given; zero, or more than one, prints usage and exits with code
			// 1.
			int optionCount = 0;
			bool isInstall = false;
			if (opts.Install != null)
			{
				optionCount++;
				driverPath = opts.Install;
				isInstall = true;
			}
			if (opts.Uninstall != null)
			{
				optionCount++;
				driverPath = opts.Uninstall;
			}
			if (opts.View != null)
			{
				optionCount++;
				driverPath = opts.View;
			}
			if (optionCount != 1)
			{
				OptionParser.Usage (opts);
				Environment.Exit (1);
			}

			ADODriverInfo info = ADODriverInfo.Create (driverPath);
			// VIEW THE INFORMATION AND EXIT
			if (opts.View != null)
			{
				Console.WriteLine ("ADOVersion              : {0}", info.ADOVersion);
				Console.WriteLine ("FileVersion             : {0}", info.FileVersion);
				Console.WriteLine ("ImageRuntimeVersion     : {0}", info.ImageRuntimeVersion);
				Console.WriteLine ("ResourceBase            : {0}", info.ResourceBase);
				Console.WriteLine ("CodeBase                : {0}", info.CodeBase);
				Console.WriteLine ("ProviderAssembly        : {0}", info.ProviderAssembly);
				Console.WriteLine ("InvariantName           : {0}", info.InvariantName);
				Console.WriteLine ("ProviderDisplayName     : {0}", info.ProviderDisplayName);
				Console.WriteLine ("ProviderShortDisplayName: {0}", info.ProviderShortDisplayName);
				Console.WriteLine ("ProviderDescription     : {0}", info.ProviderDescription);
				Console.WriteLine ("ProviderType            : {0}", info.ProviderType);
				Console.WriteLine ("DataSourceDisplayName   : {0}", info.DataSourceDisplayName);
				Console.WriteLine ("DataSourceDescription   : {0}", info.DataSourceDescription);
				return;
			}

			// Only installs are checked. Uninstall goes straight to the config and registry steps,
			// so a driver can be removed without being in the GAC.
			if (isInstall)
			{
				// CHECK THE PROVIDER VERSION IS COMPATIBLE
				string currentVersion = System.Reflection.Assembly.GetExecutingAssembly().ImageRuntimeVersion;
				// The installer's own runtime version string must equal the driver's; a mismatch
				// aborts before anything is changed.
				if (currentVersion != info.ImageRuntimeVersion)
					throw new InstallException ("This program can only deal with ZalnoNo ADO Providers that are built\n" +
						"specifically for the Microsoft.NET Framework " + currentVersion + ".\n" +
						"Please try using a different ADO Provider Installer.");

				// ABORT IF WRONG DDEX VERSION
				if (((opts.Debug & DebugFlags.DDEX2) != 0 && info.ADOVersion != 2)
				 || ((opts.Debug & DebugFlags.DDEX3) != 0 && info.ADOVersion != 3))
					throw new InstallException ("This driver does not support the requested ADO.NET version");

				// ABORT IF ASSEMBLY NOT IN GAC
				if (!info.InGAC && (opts.Debug & DebugFlags.NoGACCheck) == 0)
					throw new InstallException ("Please install the assembly in the Global Assembly Cache first.\n" +
						"Run 'gacutil /i " + driverPath + "',\n" +
						"or drag the file in Explorer to the \\windows\\assembly folder.");
			}

			// INSTALL IN machine.config
			if ((opts.Debug & DebugFlags.NoConfig) == 0)
			{
				MachineConfigInstaller configInstaller = new MachineConfigInstaller();
				// The path is kept for deriving the 32-bit machine.config location below.
				string mcPath = configInstaller.ConfigFile;
				if (isInstall)
					configInstaller.InstallDriver (info);
				else
					configInstaller.UninstallDriver (info);
				// ConfigTest writes machine.config.new to the current directory instead of
				// overwriting the real file.
				if ((opts.Debug & DebugFlags.ConfigTest) == 0)
					configInstaller.Save();
				else
					configInstaller.SaveAs (@"machine.config.new");
// On a 64bit system the 32bit machine.config in \Framework\ is updated as well.
				int index = mcPath.IndexOf (@"\Framework64\", StringComparison.InvariantCultureIgnoreCase);
				if (index != -1)
				{
					// 13 is the length of "\Framework64\"; for example,
					// "X:\...\Framework64\dir\machine.config" becomes
					// "X:\...\Framework\dir\machine.config".
					mcPath = mcPath.Substring (0, index) + @"\Framework\" + mcPath.Substring (index+13);
					// If no 32-bit machine.config exists, that copy is skipped without error.
					if (File.Exists (mcPath))
					{
						configInstaller = new MachineConfigInstaller (mcPath);
						if (isInstall)
							configInstaller.InstallDriver (info);
						else
							configInstaller.UninstallDriver (info);
						if ((opts.Debug & DebugFlags.ConfigTest) == 0)
							configInstaller.Save();
						else
							configInstaller.SaveAs (@"machine.config.new32");
					}
				}
			}

			// INSTALL IN VS
			if ((opts.Debug & DebugFlags.NoDDEX) == 0)
			{
				// Runs after the config step; its result is ignored, so a machine without Visual
				// Studio roots is not reported as a failure.
				DDEXInstaller ddexInstaller = new DDEXInstaller();
				if (isInstall)
					ddexInstaller.InstallDriver (info);
				else
					ddexInstaller.UninstallDriver (info);
			}
		}

		public static void Main (string[] argv)
		{
			try
			{
				Run (argv);
				Environment.Exit (0);
			}
			catch (Exception e)
			{
				Console.WriteLine ("{0}", e.Message);
				Console.WriteLine();
				Console.WriteLine ("*** OPERATION FAILED ***");
				Console.WriteLine();
				Console.WriteLine ("[Type RETURN to close this window]");
				// Waits for Enter so the error stays visible before the window closes.
				Console.ReadLine();
				Environment.Exit (1);
			}
		}
	}
}
