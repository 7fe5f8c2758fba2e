/*
 * Prunes the multi-string value "Autorecover MOFs" of the key from
 * WMICapabilities.OpenWmiCIMOMRegKey: every entry containing the path pattern, compared
 * case-insensitively, is dropped from the list and its file deleted if present, and the shortened
 * list is written back only when something was dropped. A timestamp value is written before the
 * scan and again after a rewrite. Progress goes to the optional reporter delegate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ixtaNex.Utils;

namespace ixtaNex.FrontEnds
{
	internal sealed class RemoveAutorecoverMofs
	{
		private LogWriteLine _logger;
		private string _pathPattern;
		public RemoveAutorecoverMofs(string pathPattern, LogWriteLine reporter = null)
		{
			_logger = reporter;
			if (string.IsNullOrEmpty(pathPattern))
				throw new ArgumentException("Argument 'pathPattern' cannot be null or empty.");
			_pathPattern = pathPattern;
		}
		public void Execute()
		{
			using (var key = WMICapabilities.OpenWmiCIMOMRegKey(true))
			{
				if (key != null)
				{
					var autorecoverValue = key.GetValue("Autorecover MOFs");
					// A missing value, or one not stored as a string array, yields null, and then
					// nothing is changed or logged.
					var autorecoverMofs = autorecoverValue as string[];
					if (autorecoverMofs != null)
					{
						// mark almost changes happen, in case of any unexpected permission issue.
						key.SetValue("Autorecover MOFs timestamp", DateTimeUtil.Now().ToFileTime().ToString(CultureInfo.InvariantCulture));

						var remaining = new List<string>(autorecoverMofs.Length);
						for (int i = 0; i < autorecoverMofs.Length; i++)
						{
							var file = autorecoverMofs[i];
							LogWriteLine("Inspect entry: " + file);

							// E.g. pattern "agent" matches an entry ending in "\AGENT\x.mof"; null
							// or empty entries never match and are kept.
							if (!string.IsNullOrEmpty(file) && file.IndexOf(_pathPattern, StringComparison.OrdinalIgnoreCase) >= 0)
							{
								LogWriteLine("Matched");
								try
								{
									if (file.IndexOf('%') >= 0) file = Path.GetFullPath(Environment.ExpandEnvironmentVariables(file));
									if (File.Exists(file))
									{
										LogWriteLine("Delete file " + file);
										File.Delete(file);
									}
									else
									{
										LogWriteLine("File not exist, do nothing.");
									}
								}
								catch (Exception ex)
								{
									LogWriteLine("Delete file error: " + ex.ToString());
								}
								// The entry leaves the list whether the file was deleted, missing,
								// or the delete threw.
								continue;
							}

							remaining.Add(file);
						}

						if (remaining.Count < autorecoverMofs.Length)
						{
							LogWriteLine("Modify reg value 'Autorecover MOFs'");
							key.SetValue("Autorecover MOFs", remaining.ToArray());
							LogWriteLine("New reg value was written. " + autorecoverMofs.Length + " <- " + remaining.Count);
							// mark any changes
							key.SetValue("Autorecover MOFs timestamp", DateTimeUtil.Now().ToFileTime().ToString(CultureInfo.InvariantCulture));
						}
						else
						{
							LogWriteLine("No matches was found.");
						}
					}
				}
				else
				{
					LogWriteLine("No reg key was found. Key: Software\\Microsoft\\WBEM\\CIMOM");
				}
			}
		}

		/// <summary>
		/// Any exception from formatting or from the delegate is swallowed, so reporting can't stop
		/// Execute.
		/// </summary>
		private void LogWriteLine(string msg, params object[] args)
		{
			if (_logger != null)
			{
				try
				{
					_logger(string.Format(msg, args));
				}
				catch (Exception) { }
			}
		}

	} // end class
} // end namespace
