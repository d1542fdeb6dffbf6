/*
 * Keeps an application's small state files under the user's application-data folder: a config
 * text, a saved recording status, a lock file and language catalogs. All paths are built once by
 * the static constructor, and callers use the shared Instance. Most methods catch I/O exceptions,
 * log them through EVIL.Tools and return a neutral value such as "", false or null. The catalog
 * path is set separately through SetCatalogFullFilename, which must run before loading or saving a
 * catalog.
 */
using System;
using System.IO;
using PCLStorage;
using System.Collections.Generic;

namespace MELNOFEN
{
	public class FileSystemManager
	{
		static string cfgFilename;
		static string statusFilename;
		static string lockFilename;
		static string globalPath;
		static string langFilename;
		static string langFullFilename;

		private static FileSystemManager instance;
		public static FileSystemManager Instance
		{
			get
			{   // make the instance lazily
				if (instance == null)
				{
					instance = new FileSystemManager();
				}

				return instance;
			}
		}

		static FileSystemManager()
		{
			// static memeber initialisation
			globalPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
			// Each file name from EVIL.Tools is resolved against the ApplicationData folder found
			// just above.
			cfgFilename = System.IO.Path.Combine(globalPath, EVIL.Tools.cfgFilename);
			statusFilename = System.IO.Path.Combine(globalPath, EVIL.Tools.statusFilename);
			lockFilename = System.IO.Path.Combine(globalPath, EVIL.Tools.lockFilename);
			langFilename = System.IO.Path.Combine(globalPath, EVIL.Tools.languageFilename);
		}

		public bool CfgFileExists()
		{
			return File.Exists(cfgFilename);
		}

		public void DeleteCfgFile()
		{
			File.Delete(cfgFilename);
		}

		/// <summary>
		/// Returns "" both when the file is missing and when reading fails, so callers cannot tell
		/// these from an empty file.
		/// </summary>
		public string ReadCfgFile()
		{
			string _result = "";
			try
			{
				_result = System.IO.File.ReadAllText(cfgFilename);
			}
			catch (Exception ex)
			{
				EVIL.Tools.DebugEx("FileSystemManager", ex);
				_result = "";
			}
			return _result;
		}

		public void WriteCfgFile(string _text)
		{
			try
			{
				File.WriteAllText(cfgFilename, _text);
			}
			catch (Exception ex)
			{
				EVIL.Tools.DebugEx("FileSystemManager", ex);
			}
		}		

		/// <summary>
		/// Overwrites the status file (append is false) with the enum member's name on a single
		/// line.
		/// </summary>
		public void SetStatussFile(AppData.recordingStatusEnum _status)
		{
			try
			{
				StreamWriter _sw = new StreamWriter(statusFilename, false);
				_sw.WriteLine(_status.ToString());
				_sw.Close();
			}
			catch (Exception ex)
			{
				EVIL.Tools.DebugEx("FileSystemManager", ex);
			}
		}

		/// <summary>
		/// Returns false on any failure, including a missing file, or an empty file where ReadLine
		/// gives null. The second StreamReader argument turns off byte-order-mark encoding
		/// detection. The stored line is uppercased and trimmed, then compared exactly to the enum
		/// name.
		/// </summary>
		public bool SavedStatusWas(AppData.recordingStatusEnum _status)
		{
			bool _result = false;
			try
			{
				StreamReader _sr = new StreamReader(statusFilename, false);
				string _line = _sr.ReadLine();
				_sr.Close();
				_result = (_line.ToUpper().Trim() == _status.ToString());
			}
			catch (Exception)
			{
				EVIL.Tools.DebugInfo("SavedStatusWas " + _status.ToString(), true);
			}

			return _result;
		}

		////////////////////////////////////////////////////////////////////////////////////////////// 
		// lockfile handling
		/// //////////////////////////////////////////////////////////////////////////////////////////
		public void CreateLockFile()
		{
			try
			{
				StreamWriter _sw = new StreamWriter(lockFilename, false);
				_sw.WriteLine("Service running");
				_sw.Close();
			}
			catch (Exception ex)
			{
				EVIL.Tools.DebugEx("FileSystemManager", ex);
			}
		}

		public bool LockfileExists()
		{
			return (File.Exists(lockFilename));
		}

		public void DeleteLockfile()
		{
			try
			{
				if (File.Exists(lockFilename))
				{
					System.IO.File.Delete(lockFilename);
				}
			}
			catch (Exception ex)
			{
				EVIL.Tools.DebugEx("FileSystemManager", ex);
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////// 
		// language file handling
		/// //////////////////////////////////////////////////////////////////////////////////////////

		public FileInfo[] GetLangFiles()
		{
			try
			{
				DirectoryInfo _folderpath = new DirectoryInfo(System.IO.Path.Combine(globalPath, "Languages"));
				return _folderpath.GetFiles("*.lang");
			}
			catch (Exception ex)
			{
				EVIL.Tools.DebugEx("FileSystemManager", ex);
				return null;
			}
		}

		public void SetCatalogFullFilename(string _filename)
		{
			langFullFilename = _filename;
		}

		/// <summary>
		/// Tabs, line breaks and double quotes become spaces before each line is split at its first
		/// comma. A comma must sit at index 3 or later: "abc,Hello" gives key "abc" and value
		/// "Hello", while "ab,x" is skipped. Later commas stay in the value. If reading fails
		/// partway, the entries parsed so far are still returned.
		/// </summary>
		public Dictionary<string, string> LoadCatalogFromFile()
		{
			Dictionary<string, string> _catalog = new Dictionary<string, string>();

			if (File.Exists(langFullFilename))
			{
				try
				{
					string[] _lines = File.ReadAllLines(langFullFilename);
					foreach (string _line in _lines)
					{
						string _s = _line.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Replace('"', ' ').Trim();
						int _p = _s.IndexOf(',');
						if (_p > 2)
						{
						string _key = _s.Substring(0, _p).Trim();
						string _value = _s.Substring(_p + 1, _s.Length - _p - 1).Trim();
						// A later line with the same key replaces the earlier one.
						_catalog[_key] = _value;
						}
					}
				}
				catch (Exception ex)
				{
					EVIL.Tools.DebugEx("LoadCatalogFromFile: error", ex);
				}
				return _catalog;
			}
			else
			{
				return new Dictionary<string, string>();
			}
		}

		public void SaveCatalogToFile(Dictionary<string, string> _catalog)
		{
			// A catalog of fewer than 10 entries is logged and not written, which leaves the
			// existing file unchanged.
			if (_catalog.Count < 10)
			{
				EVIL.Tools.DebugInfo("SaveCatalogToFile failed: only " + _catalog.Count + " catalog items", true);
				return;
			}
			string[] _lines = new string[_catalog.Count];
			int _p = 0;
			foreach (KeyValuePair<string, string> _pair in _catalog)
			{
				_lines[_p] = _pair.Key + "," + _pair.Value;
				_p++;
			}

			try
			{
				File.WriteAllLines(langFullFilename, _lines);
			}
			catch (Exception ex)
			{
				EVIL.Tools.DebugEx("SaveCatalogToFile EXCEPTION: " + langFilename, ex);
			}
		}

		/// <summary>
		/// Unlike the other writers, this one does not catch exceptions, so I/O errors reach the
		/// caller.
		/// </summary>
		public void WriteAllBytes(string _filename, byte[] _bytes)
		{
			System.IO.File.WriteAllBytes(_filename, _bytes);
		}
	}
}
