/*
 * Removes chosen program entries from the Apps array of config.json and leaves the program folders
 * alone, or declines and returns UseEngine with an English Note whenever the file or folder is in
 * a state it does not handle. TryRemove only times TryRemoveCore. TryRemoveCore checks the inputs
 * and takes EngineMutationLock for the base folder, so the lock covers every later step. It then
 * rejects pending journal records and linked paths, decodes the file as strict UTF-8, parses it,
 * checks its shape, matches each index to its expected name, builds a pruned root, runs Verify,
 * and only then writes a temp file and swaps it in with a .bak copy. Refused and Busy carry a
 * Message meant for the user.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Web.Script.Serialization;

namespace PortableManager.App.Infrastructure
{
/// <summary>§3.3.1 등록 설정(=config.json의 Apps)만 지우는 작업. 실제 프로그램 폴더는 손대지 않습니다.</summary>
internal static class RegistrationRemoval
{
	/// <summary>
	/// The cap is 16 × 1024 × 1024 = 16,777,216 bytes, and the size is checked before any byte is
	/// read into memory.
	/// </summary>
	private const long MaxConfigBytes = 16L * 1024 * 1024;

	/// <param name="indices">지울 프로그램의 0 기반 위치, <paramref name="expectedNames"/>과 같은 순서.</param>
	/// <param name="expectedNames">화면에 보이던 이름. apps 배열에서 그 자리의 이름과 대조하고, 다르면 거절합니다.</param>
	public static RegistrationRemovalResult TryRemove(string configPath, IList<int> indices, IList<string> expectedNames)
	{
		// The stopwatch wraps the whole core, so early refusals and engine hand-offs also report
		// their elapsed time.
		Stopwatch watch = Stopwatch.StartNew();
		RegistrationRemovalResult result = TryRemoveCore(configPath, indices, expectedNames);
		result.ElapsedMilliseconds = watch.ElapsedMilliseconds;
		return result;
	}

	/// <summary>
	/// UseEngine results fill only Note, an internal reason, and leave Message unset.
	/// </summary>
	private static RegistrationRemovalResult Engine(string why)
	{
		return new RegistrationRemovalResult { Outcome = RegistrationRemovalOutcome.UseEngine, Note = why };
	}

	private static RegistrationRemovalResult Refuse(string message)
	{
		return new RegistrationRemovalResult { Outcome = RegistrationRemovalOutcome.Refused, Message = message };
	}

	private static RegistrationRemovalResult TryRemoveCore(string configPath, IList<int> indices, IList<string> expectedNames)
	{
		// indices[i] pairs with expectedNames[i], so both lists must be non-empty and the same
		// length.
		if (indices == null || indices.Count == 0)
		{
			return Refuse("등록 설정을 삭제할 프로그램을 하나 이상 선택해주세요.");
		}
		if (expectedNames == null || indices.Count != expectedNames.Count)
		{
			return Refuse("선택한 프로그램 정보가 올바르지 않습니다. 목록을 새로고침해주세요.");
		}
		// The base folder is the parent of config.json's folder: for C:\P\config\config.json,
		// configDir is C:\P\config and baseDir is C:\P. If that folder is a drive root, baseDir
		// comes back empty and the job goes to the engine.
		string config = Path.GetFullPath(configPath);
		string configDir = Path.GetDirectoryName(config);
		string baseDir = Path.GetDirectoryName(configDir);
		if (string.IsNullOrEmpty(baseDir))
		{
			return Engine("the program folder of config.json is not known");
		}
		if (File.Exists(Path.Combine(baseDir, "runtime", "ALLOW_REAL_UPDATES.flag"))
			|| File.Exists(Path.Combine(baseDir, "TEST_READY_SANDBOX_MARKER.json")))
		{
			return Engine("TEST_READY artifacts");
		}
		string reason;
		// The using block releases the lock on every return below, including the early ones. A
		// null gate means the lock was not taken, and the reason text is added to the Busy
		// message.
		using (EngineMutationLock gate = EngineMutationLock.TryAcquire(baseDir, out reason))
		{
			if (gate == null)
			{
				return new RegistrationRemovalResult { Outcome = RegistrationRemovalOutcome.Busy,
					Message = "다른 변경 작업이 진행 중입니다. 잠시 후 다시 시도해주세요.\r\n" + reason };
			}
			// 끝나지 않은 작업 기록(txn-, move-, direct-)이 남아 있으면 엔진에 맡깁니다.
			string journalDir = Path.Combine(gate.BaseDirectory, ".updater-transactions");
			if (Directory.Exists(journalDir))
			{
				// A linked journal folder is not enumerated at all.
				if ((File.GetAttributes(journalDir) & FileAttributes.ReparsePoint) != 0)
				{
					return Engine("the transaction folder is a link");
				}
				// Any file whose name starts with one of the three prefixes, in any letter case,
				// is enough to defer.
				foreach (string entry in Directory.EnumerateFiles(journalDir))
				{
					string tail = Path.GetFileName(entry);
					if (tail.StartsWith("txn-", StringComparison.OrdinalIgnoreCase)
						|| tail.StartsWith("move-", StringComparison.OrdinalIgnoreCase)
						|| tail.StartsWith("direct-", StringComparison.OrdinalIgnoreCase))
					{
						return Engine("pending record " + tail);
					}
				}
			}
			// 설정 파일과 백업 경로에 연결이 있으면 읽지 않고 엔진에 맡깁니다.
			try
			{
				// The .bak path is checked as well because File.Replace below writes the previous
				// config there. Any exception from either check defers to the engine.
				EngineMutationLock.AssertNoReparsePoint(config);
				EngineMutationLock.AssertNoReparsePoint(config + ".bak");
			}
			catch (Exception ex)
			{
				return Engine("a link on the config path: " + ex.Message);
			}
			if (!File.Exists(config))
			{
				return Engine("config.json is missing (the engine restores it)");
			}
			if (new FileInfo(config).Length > MaxConfigBytes)
			{
				return Engine("config.json is larger than 16 MB");
			}
			string text;
			byte[] raw;
			int start;
			try
			{
				raw = File.ReadAllBytes(config);
				// A leading EF BB BF byte-order mark is skipped by starting the decode at offset
				// 3. Because the decoder is built to throw on invalid bytes, malformed text ends
				// up in the catch below.
				start = raw.Length >= 3 && raw[0] == 0xEF && raw[1] == 0xBB && raw[2] == 0xBF ? 3 : 0;
				text = new UTF8Encoding(false, true).GetString(raw, start, raw.Length - start); // 잘못된 UTF-8은 조용히 고치지 않고 넘깁니다.
			}
			catch (Exception ex)
			{
				return Engine("config.json could not be read as UTF-8: " + ex.Message);
			}
			if (string.IsNullOrWhiteSpace(text)) { return Engine("config.json is empty"); }
			JsonNode parsed;
			try
			{
				parsed = ConfigJson.Parse(text);
			}
			catch (ConfigJsonException ex)
			{
				return Engine("config.json is not plain JSON here: " + ex.Message);
			}
			JsonObjectNode root = parsed as JsonObjectNode;
			if (root == null) { return Engine("the root is not an object"); }
			// The scalar's Raw text must equal "4" exactly, so any other spelling is deferred.
			JsonScalar schema = root.Get("SchemaVersion") as JsonScalar;
			if (schema == null || schema.Raw != "4") { return Engine("SchemaVersion is not 4"); }
			JsonObjectNode settings = root.Get("Settings") as JsonObjectNode;
			if (settings == null) { return Engine("Settings is not an object"); }
			JsonNode token = settings.Get("GitHubToken");
			// 문자열이 아니거나 비어 있지 않은 토큰은 엔진이 저장하며 옮기도록 넘깁니다.
			if (token != null)
			{
				JsonScalar tokenScalar = token as JsonScalar;
				// An absent token passes, and so does a string token that is blank after trimming.
				// Any other value, including a non-string one, is deferred.
				if (tokenScalar == null || !tokenScalar.IsString || tokenScalar.StringValue.Trim().Length > 0)
				{
					return Engine("a plain GitHubToken (the engine moves it to DPAPI when it saves)");
				}
			}
			JsonArrayNode apps = root.Get("Apps") as JsonArrayNode;
			if (apps == null) { return Engine("Apps is not an array"); }
			List<string> originalNames = new List<string>();
			// Every entry must be an object with a string Name. Names are trimmed so they can be
			// compared with the trimmed names shown on screen.
			foreach (JsonNode child in apps.Items)
			{
				JsonObjectNode oneApp = child as JsonObjectNode;
				JsonScalar name = oneApp == null ? null : oneApp.Get("Name") as JsonScalar;
				if (name == null || !name.IsString) { return Engine("a program entry without a name"); }
				originalNames.Add(name.StringValue.Trim());
			}
			// 같은 자리가 두 번 오면 한 번만 지웁니다.
			HashSet<int> removed = new HashSet<int>();
			List<string> removedNames = new List<string>();
			// 화면을 그린 뒤에 다른 수정이 들어왔다면 칸이 가리키는 자리에 다른 항목이 있습니다. 이름의 앞뒤 공백은 화면이 다듬은 값이라 양쪽을 다듬어 비교합니다.
			for (int i = 0; i < indices.Count; i++)
			{
				int index = indices[i];
				if (index < 0 || index >= originalNames.Count)
				{
					return Refuse("삭제 대상 프로그램이 바뀌었습니다. 목록을 새로고침한 뒤 다시 시도해주세요.");
				}
				// A repeated index is skipped before its name is checked. For example, indices
				// [2,2] remove entry 2 once, and RemovedCount is 1.
				if (removed.Contains(index))
				{
					continue;
				}
				// A null expected name counts as "". The match ignores letter case.
				string expected = (expectedNames[i] ?? "").Trim();
				if (!string.Equals(originalNames[index], expected, StringComparison.OrdinalIgnoreCase))
				{
					return Refuse("삭제 대상 프로그램이 외부에서 변경되었습니다. 목록을 새로고침한 뒤 다시 시도해주세요.");
				}
				removed.Add(index);
				removedNames.Add(originalNames[index]);
			}
			// native records whether the writer reproduces the original text exactly, with any
			// leading U+FEFF ignored. It only chooses the Note on success.
			bool native = string.Equals(ConfigJson.Write(parsed), text.Length > 0 && text[0] == '\uFEFF' ? text.Substring(1) : text, StringComparison.Ordinal);
			JsonArrayNode pruned = new JsonArrayNode();
			// Surviving items keep their order and the same node objects. With five apps and {1,3}
			// removed, the pruned array holds items 0, 2 and 4.
			for (int i = 0; i < apps.Items.Count; i++) { if (!removed.Contains(i)) { pruned.Items.Add(apps.Items[i]); } }
			JsonObjectNode newRoot = new JsonObjectNode();
			foreach (JsonMember member in root.Members)
			{
				// Every root member is copied in its original order with its RawKey and Key. Only
				// the Apps node, found by reference, is replaced.
				newRoot.Members.Add(new JsonMember { RawKey = member.RawKey, Key = member.Key,
					Value = ReferenceEquals(member.Value, apps) ? pruned : member.Value });
			}
			string output = ConfigJson.Write(newRoot);
			// Verify must return an empty string before anything touches the disk.
			string checkError = Verify(text, output, newRoot, removed);
			if (checkError.Length > 0)
			{
				return Engine("the checked result differs (" + checkError + ")");
			}
			// The temp file sits in the config folder so File.Replace works within one folder. The
			// GUID name together with FileMode.CreateNew means an existing file is never reused.
			string temp = Path.Combine(configDir, ".config.save." + Guid.NewGuid().ToString("N") + ".tmp");
			try
			{
				byte[] encoded = new UTF8Encoding(false).GetBytes(output);
				// WriteThrough and Flush(true) push the bytes to disk before the file is read
				// back.
				using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
				{
					stream.Write(encoded, 0, encoded.Length);
					stream.Flush(true);
				}
				// The temp file is read back with a strict decoder and must match the intended
				// text exactly, character for character.
				string written = File.ReadAllText(temp, new UTF8Encoding(false, true));
				if (!string.Equals(written, output, StringComparison.Ordinal))
				{
					throw new IOException("저장한 임시 파일을 다시 읽은 내용이 다릅니다.");
				}
				// File.Replace puts the temp file in config's place and keeps the previous config
				// as config.bak, with metadata errors ignored.
				File.Replace(temp, config, config + ".bak", true); // 이름이 바뀌기 직전에도 같은 잠금을 가집니다.
			}
			catch (Exception ex)
			{
				// Every failure in the write block becomes Refused, and the exception message is
				// added to the user text.
				return Refuse("등록 설정을 안전하게 삭제하지 못했습니다. 기존 설정은 유지되었습니다.\n"
					+ ex.Message);
			}
			finally
			{
				// If the temp file is still there after a failure, it is removed. A failed delete
				// is ignored.
				try { if (File.Exists(temp)) { File.Delete(temp); } }
				catch { /* 다른 프로세스가 잡고 있으면 그대로 둡니다. */ }
			}
			return new RegistrationRemovalResult { Outcome = RegistrationRemovalOutcome.Done,
				Message = "프로그램 등록 설정 삭제 완료", RemovedCount = removed.Count, RemovedNames = removedNames.ToArray(),
				RemainingCount = pruned.Items.Count, Note = native ? "engine layout" : "layout normalized" };
		}
	}

	/// <summary>저장할 내용을 다시 읽어 <paramref name="oldText"/>에서 지운 항목만 빠진 결과와 같은지 대조합니다. ""이면 통과.</summary>
	private static string Verify(string oldText, string newText, JsonObjectNode expected, HashSet<int> removed)
	{
		// Verify makes two independent checks. First it re-parses the output with ConfigJson and
		// compares it to the expected tree. Then it has JavaScriptSerializer read both texts,
		// build the expected dictionary from the old one with Apps pruned, and compare the two
		// deeply. Any exception returns its message, which sends the caller to the engine.
		try
		{
			if (!ConfigJson.Same(ConfigJson.Parse(newText), expected)) { return "the structure read back"; }
			// MaxJsonLength is raised because JavaScriptSerializer's default limit of about 2 M
			// characters is below the 16 MB file cap.
			JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
			IDictionary<string, object> oldDict = json.DeserializeObject(oldText.Length > 0 && oldText[0] == '\uFEFF' ? oldText.Substring(1) : oldText) as IDictionary<string, object>;
			IDictionary<string, object> newDict = json.DeserializeObject(newText) as IDictionary<string, object>;
			if (oldDict == null || newDict == null) { return "not an object"; }
			IList oldApps = oldDict.ContainsKey("Apps") ? oldDict["Apps"] as IList : null;
			if (oldApps == null) { return "no Apps before"; }
			ArrayList keep = new ArrayList();
			// This loop keeps the same indices as the pruned node array, so both checks expect the
			// same list.
			for (int i = 0; i < oldApps.Count; i++) { if (!removed.Contains(i)) { keep.Add(oldApps[i]); } }
			Dictionary<string, object> expectedDict = new Dictionary<string, object>(StringComparer.Ordinal);
			foreach (KeyValuePair<string, object> pair in oldDict) { expectedDict[pair.Key] = pair.Key == "Apps" ? (object)keep : pair.Value; }
			return DeepEqual(expectedDict, newDict) ? "" : "the values read back";
		}
		catch (Exception ex) { return ex.Message; }
	}

	/// <summary>JavaScriptSerializer의 역직렬화 결과를 서로 비교합니다.</summary>
	private static bool DeepEqual(object left, object right)
	{
		// null matches only null. Maps must have the same count and equal values for every key.
		// Lists, but not strings, are compared item by item in order, so an ArrayList and the
		// deserializer's array can be equal. Leaf values must share their exact runtime type, so
		// an int and a decimal of the same value count as different.
		if (left == null || right == null) { return left == null && right == null; }
		IDictionary<string, object> leftMap = left as IDictionary<string, object>;
		if (leftMap != null)
		{
			IDictionary<string, object> rightMap = right as IDictionary<string, object>;
			if (rightMap == null || rightMap.Count != leftMap.Count) { return false; }
			foreach (KeyValuePair<string, object> pair in leftMap)
			{
				object other;
				if (!rightMap.TryGetValue(pair.Key, out other) || !DeepEqual(pair.Value, other)) { return false; }
			}
			return true;
		}
		IList leftList = left as IList;
		if (leftList != null && !(left is string))
		{
			IList rightList = right as IList;
			if (rightList == null || rightList.Count != leftList.Count) { return false; }
			for (int i = 0; i < leftList.Count; i++) { if (!DeepEqual(leftList[i], rightList[i])) { return false; } }
			return true;
		}
		return left.GetType() == right.GetType() && left.Equals(right);
	}
}
}
