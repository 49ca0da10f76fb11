using System;
using System.IO;

namespace Echo
{
	class StartUpCheck
	{
		/// <summary>
		/// Normalizes config paths and defaults in place. It returns false only when one of the
		/// audio, output or inbox directories can't be found or created.
		/// </summary>
		public static bool Check()
		{
			Station config = Program.mainStation;
			// check audio directory
			bool success = true;

			createDirectory("temp\\");

			if (config.logexport != null)
			{
				config.logexport.input = endSlash(config.logexport.input);
				// An empty output or backup means the feature is off. This check must come before
				// endSlash, because endSlash("") returns "\\".
				if (!config.logexport.output.Equals(""))
				{
					config.logexport.output = endSlash(config.logexport.output);
					if (!createDirectory(config.logexport.output))
						EchoLogging.Logging.Warn("Couldn't find/create log export output directory: {0}", config.logexport.output);
				}
				if (!config.logexport.backup.Equals(""))
				{
					config.logexport.backup = endSlash(config.logexport.backup);
				}

				// A null input has already become "" through endSlash.
				if (!createDirectory(config.logexport.input))
					EchoLogging.Logging.Warn("Couldn't find/create log export input directory: {0}", config.logexport.input);

				
				if (!config.logexport.backup.Equals("") && !createDirectory(config.logexport.backup))
					EchoLogging.Logging.Warn("Couldn't find/create log export backup directory: {0}", config.logexport.backup);
			}

			if (!config.disable_api_checking && !AudiovaultCC.IsCCMode())
			{
				config.audiodir = endSlash(config.audiodir);
				// When outputdir is unset it falls back to audiodir, and it is slash-terminated
				// after the copy.
				if (String.IsNullOrEmpty(config.outputdir)) { config.outputdir = config.audiodir; }
				config.outputdir = endSlash(config.outputdir);

				// Short-circuits, so after the first failure the remaining directories are not
				// created.
				success = success && createDirectory(config.audiodir);
				success = success && createDirectory(config.outputdir);
				success = success && createDirectory(config.outputdir + config.inboxpath);
			}

			if (config.prefix == null || config.prefix == "")
			{
				config.prefix = "";
			}
			if (config.extension == null || config.extension == "")
			{
				config.extension = "wav";
			}

			if (config.mode == null || config.mode == "")
			{
				config.mode = "ss32";
			}
			else
				config.mode = config.mode.ToLower();
			if (config.mode == "audiovault")
				config.mode = "maestro";

			if (config.audiovault != null)
			{
				if (config.audiovault.np_file == null || config.audiovault.np_file == "")
					config.audiovault.np_file = "*.xml";
			}
			// Enforces a floor of 10 on the echo log interval.
			if (config.echologs != null && config.echologs.interval < 10)
			{
				config.echologs.interval = 10;
			}

			if (config.filesync != null)
			{
				config.filesync.cleanSlashes();
			}

			return success;
		}

		/// <summary>
		/// Guarantees one trailing backslash, and null becomes "". For example, "C:\\audio" becomes
		/// "C:\\audio\\".
		/// </summary>
		public static string endSlash(string str)
		{
			if (str == null)
				return "";
			if (str.EndsWith("\\"))
				return str;
			return str + "\\";
		}

		/// <summary>
		/// Returns true if the directory already exists or exists after creation. On failure it
		/// logs the error and returns false rather than throwing.
		/// </summary>
		public static bool createDirectory(string dir)
		{
			try
			{
				if (Directory.Exists(dir))
					return true;
				Directory.CreateDirectory(dir);
				if (Directory.Exists(dir))
					return true;
			}
			catch (Exception e)
			{
				EchoLogging.Logging.Error("Couldn't find or create directory: {0}", dir);
				EchoLogging.Logging.Error(e.Message);
				return false;
			}
			EchoLogging.Logging.Error("Couldn't find or create directory: {0}", dir);
			return false;
		}
	}
}
