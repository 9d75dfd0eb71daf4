/*
 * Keeps UI settings in a case-insensitive dictionary that is loaded from ui_state.json when the
 * store is built and saved whole to the same file. Each Set restarts a 600 ms WinForms timer, so a
 * burst of changes produces one Flush, and Dispose writes any save that is still pending.
 * UiThemePreference keeps a theme variant in ui_theme.json, and Resolve uses that variant only
 * when it maps to the same engine theme as the configured one. Read and write failures are logged
 * and fall back to defaults rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PortableManager.App.Infrastructure
{
/// <summary>화면 설정을 runtime/ui_state.json에 모읍니다.</summary>
public sealed class UiStateStore : IDisposable
{
	public const string FileName = "ui_state.json";

	private readonly string _filePath;
	/// <summary>
	/// This is a Windows Forms timer, so Tick runs through the message loop of the thread that
	/// created the store.
	/// </summary>
	private readonly Timer _saveTimer;
	private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
	private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

	public UiStateStore(string runtimeDirectory)
	{
		// A null runtime folder gives a bare file name, which resolves against the current
		// directory.
		_filePath = Path.Combine(runtimeDirectory ?? "", FileName);
		_saveTimer = new Timer { Interval = 600 };
		// The timer is stopped first so that it fires once per burst of changes.
		_saveTimer.Tick += delegate { _saveTimer.Stop(); Flush(); };
		Load();
	}

	public string FilePath { get { return _filePath; } }

	public string GetString(string key, string fallback)
	{
		object value;
		// Convert.ToString returns stored numbers or bools as text instead of falling back.
		return _values.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : fallback;
	}

	public bool GetBool(string key, bool fallback)
	{
		object value;
		if (!_values.TryGetValue(key, out value) || value == null)
		{
			return fallback;
		}
		// A value can be a stored bool or text that parses as true or false. Anything else returns
		// the fallback.
		if (value is bool) { return (bool)value; }
		bool parsed;
		return bool.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
	}

	public int GetInt(string key, int fallback)
	{
		object value;
		if (!_values.TryGetValue(key, out value) || value == null)
		{
			return fallback;
		}
		int parsed;
		// Text such as "3.5", or a number outside the Int32 range, returns the fallback.
		return int.TryParse(Convert.ToString(value), out parsed) ? parsed : fallback;
	}

	public int[] GetIntArray(string key)
	{
		object value;
		List<int> result = new List<int>();
		// A missing value or one that is not a list gives an empty array. Null items and items
		// that do not parse are dropped, so [1,"2",null,"x"] gives [1,2].
		if (_values.TryGetValue(key, out value) && value is System.Collections.IList)
		{
			foreach (object item in (System.Collections.IList)value)
			{
				if (item == null)
				{
					continue;
				}
				int parsed;
				if (int.TryParse(Convert.ToString(item), out parsed))
				{
					result.Add(parsed);
				}
			}
		}
		return result.ToArray();
	}

	public void Set(string key, object value)
	{
		_values[key] = value;
		// Restarting the timer delays the save. For example, three calls 200 ms apart cause one
		// Flush about 600 ms after the last call.
		_saveTimer.Stop();
		_saveTimer.Start();
	}

	public void Flush()
	{
		try
		{
			string folder = Path.GetDirectoryName(_filePath);
			if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}
			string temp = _filePath + ".tmp";
			// The whole dictionary is written to a fixed .tmp name. Replace swaps it in without a
			// backup, and Move is used when no earlier file exists.
			File.WriteAllText(temp, _json.Serialize(_values), new UTF8Encoding(false));
			if (File.Exists(_filePath))
			{
				File.Replace(temp, _filePath, null);
			}
			else
			{
				File.Move(temp, _filePath);
			}
		}
		catch (Exception ex)
		{
			// The values in memory are kept, so the next Set tries to save again.
			AppDiagnostics.LogException("UiStateStore.Flush", ex);
		}
	}

	private void Load()
	{
		try
		{
			if (!File.Exists(_filePath))
			{
				return;
			}
			Dictionary<string, object> loaded = _json.Deserialize<Dictionary<string, object>>(File.ReadAllText(_filePath, Encoding.UTF8));
			if (loaded != null)
			{
				foreach (KeyValuePair<string, object> pair in loaded)
				{
					_values[pair.Key] = pair.Value;
				}
			}
		}
		catch (Exception ex)
		{
			AppDiagnostics.LogException("UiStateStore.Load", ex);
			// Clearing the dictionary means a file that fails partway through loading leaves no
			// half-loaded keys, and every getter returns its fallback.
			_values.Clear();
		}
	}

	public void Dispose()
	{
		// A save is written only when one is still pending on the timer.
		if (_saveTimer.Enabled)
		{
			_saveTimer.Stop();
			Flush();
		}
		_saveTimer.Dispose();
	}
}

/// <summary>§2.4.1 UI 전용 테마 변형을 runtime/ui_theme.json에 둡니다. 설정의 테마와 같은 엔진 테마 계열일 때만 그 변형을 따릅니다.</summary>
public static class UiThemePreference
{
	public const string FileName = "ui_theme.json";

	public static string Resolve(string runtimeDirectory, string configTheme)
	{
		string engineTheme = Theme.EngineThemeFor(configTheme);
		string variant = ReadVariant(runtimeDirectory);
		// If the stored variant belongs to the same engine theme as the configured one, the
		// variant is returned. Otherwise the configured theme's normalized engine theme is
		// returned.
		return variant.Length > 0 && Theme.EngineThemeFor(variant).Equals(engineTheme, StringComparison.OrdinalIgnoreCase)
			? variant
			: Theme.NormalizeThemeId(engineTheme);
	}

	public static bool Save(string runtimeDirectory, string themeId)
	{
		string id = Theme.NormalizeThemeId(themeId);
		string path = Path.Combine(runtimeDirectory ?? "", FileName);
		try
		{
			Dictionary<string, object> values = new Dictionary<string, object>
			{
				{ "Version", 1 },
				{ "Theme", id },
				{ "BaseTheme", Theme.EngineThemeFor(id) }
			};
			string folder = Path.GetDirectoryName(path);
			if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
			{
				Directory.CreateDirectory(folder);
			}
			string content = new JavaScriptSerializer().Serialize(values);
			try
			{
				// The file is left alone when its text already matches. If the comparison fails,
				// the method goes on to rewrite the file.
				if (File.Exists(path) && string.Equals(File.ReadAllText(path, new UTF8Encoding(false)), content, StringComparison.Ordinal))
				{
					return true;
				}
			}
			// 기존 파일과 비교하지 못하면 다시 쓰는 흐름으로 넘깁니다.
			catch (IOException) { }
			catch (UnauthorizedAccessException) { }
			string temp = path + ".tmp";
			File.WriteAllText(temp, content, new UTF8Encoding(false));
			if (File.Exists(path))
			{
				File.Replace(temp, path, null);
			}
			else
			{
				File.Move(temp, path);
			}
			return true;
		}
		catch (Exception ex)
		{
			// false is returned only here, after the failure has been logged.
			AppDiagnostics.LogException("UiThemePreference.Save", ex);
			return false;
		}
	}

	private static string ReadVariant(string runtimeDirectory)
	{
		try
		{
			string path = Path.Combine(runtimeDirectory ?? "", FileName);
			if (!File.Exists(path))
			{
				return "";
			}
			JavaScriptSerializer serializer = new JavaScriptSerializer();
			Dictionary<string, object> values = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(path, Encoding.UTF8));
			object raw;
			if (values == null || !values.TryGetValue("Theme", out raw) || raw == null)
			{
				return "";
			}
			string text = Convert.ToString(raw).Trim();
			// Only names from Theme.ThemeIds are accepted, matched without regard to letter case
			// and returned in their canonical spelling. Any other value gives "".
			foreach (string id in Theme.ThemeIds)
			{
				if (id.Equals(text, StringComparison.OrdinalIgnoreCase))
				{
					return id;
				}
			}
			return "";
		}
		catch (Exception ex)
		{
			AppDiagnostics.LogException("UiThemePreference.Read", ex);
			return "";
		}
	}
}

}
