using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PortableManager.App.Infrastructure
{
/// <summary>§5.2 Scoop bucket: 알려진 이름의 기본 저장소와, 웹사이트 링크·검증에 쓰는 규칙이 있습니다.</summary>
internal static class ScoopBuckets
{
	/// <summary>
	/// Keys are matched case-insensitively, so "Extras" finds "extras".
	/// </summary>
	private static readonly Dictionary<string, string> Known = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		{ "main", "ScoopInstaller/Main" },
		{ "extras", "ScoopInstaller/Extras" },
		{ "versions", "ScoopInstaller/Versions" },
		{ "nirsoft", "ScoopInstaller/Nirsoft" },
		{ "sysinternals", "niheaven/scoop-sysinternals" },
		{ "java", "ScoopInstaller/Java" },
		{ "games", "Calinou/scoop-games" },
		{ "nonportable", "ScoopInstaller/Nonportable" },
		{ "php", "ScoopInstaller/PHP" },
		{ "nerd-fonts", "matthewjberger/scoop-nerd-fonts" }
	};

	/// <summary>이름별 기본 저장소 표.</summary>
	internal static IDictionary<string, string> KnownTable { get { return Known; } }

	public static string KnownRepository(string bucket)
	{
		string found;
		// An unknown bucket gives ""; a blank bucket is looked up as main.
		return Known.TryGetValue(NormalizeBucket(bucket), out found) ? found : "";
	}

	public static string NormalizeBucket(string bucket)
	{
		string value = (bucket ?? "").Trim().ToLowerInvariant();
		// For example, " Extras " becomes "extras", and null or blank becomes "main".
		return value.Length == 0 ? "main" : value;
	}

	/// <summary>owner/repo 형식이 아니면 빈 값. https://github.com/owner/repo, owner/repo.git 모두 같게 봅니다.</summary>
	public static string NormalizeRepository(string value)
	{
		string text = (value ?? "").Trim();
		if (text.Length == 0) { return ""; }
		// github.com 웹주소만 owner/repo로 바꿉니다. ssh://git@github.com/owner/repo.git 같은 git 원격주소를 owner/repo로 잘못 읽지 않도록 막습니다.
		bool webUrl = Regex.IsMatch(text, @"^(?i)(?:https?://)?(?:www\.)?github\.com/");
		if (!webUrl && Regex.IsMatch(text, @"^[A-Za-z][A-Za-z0-9+.-]*://"))
		{
			return "";
		}
		text = Regex.Replace(text, @"^(?i)(?:https?://)?(?:www\.)?github\.com/", "");
		int cut = text.IndexOfAny(new char[] { '?', '#' });
		if (cut >= 0) { text = text.Substring(0, cut); }
		string trimmed = text.Trim('/');
		string[] parts = trimmed.Split('/');
		// github.com 웹주소는 뒤에 붙은 경로(/tree/master 등)를 버리고, 그 밖에는 owner/repo 두 칸만 받습니다.
		if (parts.Length < 2 || (!webUrl && parts.Length != 2)) { return ""; }
		string owner = parts[0];
		string name = Regex.Replace(parts[1], @"\.git$", "", RegexOptions.IgnoreCase);
		// The owner is 1–39 characters, starts with a letter or digit, and may contain hyphens.
		// The repo may use letters, digits, _, . and -.
		if (!Regex.IsMatch(owner, @"^[A-Za-z0-9](?:[A-Za-z0-9-]{0,38})$") || !Regex.IsMatch(name, @"^[A-Za-z0-9_.-]+$")) { return ""; }
		return owner + "/" + name;
	}

	/// <summary>저장소 칸이 비었으면 알려진 이름의 기본 저장소를 쓰고 <paramref name="automatic"/>을 표시합니다. 칸의 형식이 나쁘면 기본값으로 넘어가지 않고 입력을 그대로 돌려줍니다.</summary>
	public static string EffectiveRepository(string bucket, string configuredRepo, out bool automatic)
	{
		string configured = NormalizeRepository(configuredRepo);
		// The value is automatic only when the input is blank. A malformed non-blank value is
		// returned trimmed, so Validate can report it.
		automatic = configured.Length == 0 && (configuredRepo ?? "").Trim().Length == 0;
		if (!automatic) { return configured.Length > 0 ? configured : (configuredRepo ?? "").Trim(); }
		return KnownRepository(bucket);
	}

	/// <summary>manifest를 실제로 찾을 저장소만 돌려줍니다. 형식이 맞지 않으면 빈 값.</summary>
	public static string ManifestPageRepository(string bucket, string configuredRepo)
	{
		bool automatic;
		// Normalizing again turns a malformed value passed through above into "".
		return NormalizeRepository(EffectiveRepository(NormalizeBucket(bucket), configuredRepo, out automatic));
	}

	/// <summary>저장소를 정하지 못하면 빈 값, 그 밖에는 GitHub 웹의 manifest 페이지. 실제로 쓰는 저장소 칸(빈칸이면 자동으로 고른 기본 저장소)으로만 만듭니다.</summary>
	public static string ManifestPageUrl(string bucket, string configuredRepo, string manifest)
	{
		string file = (manifest ?? "").Trim();
		string repository = ManifestPageRepository(bucket, configuredRepo);
		return repository.Length == 0 || file.Length == 0 ? "" : "https://github.com/" + repository + "/blob/master/bucket/" + Uri.EscapeDataString(file) + ".json";
	}

	/// <summary>검증 오류를 돌려 줍니다. ""이면 통과.</summary>
	public static string Validate(string bucket, string configuredRepo, string manifest)
	{
		string name = (manifest ?? "").Trim();
		if (name.Length == 0) { return "Scoop 패키지 이름(manifest)이 비어 있습니다."; }
		string bucketName = NormalizeBucket(bucket);
		if (!Regex.IsMatch(bucketName, @"^[a-z0-9][a-z0-9._-]*$")) { return "Bucket 이름 형식이 올바르지 않습니다: " + (bucket ?? "").Trim(); }
		string repo = (configuredRepo ?? "").Trim();
		string knownRepo = KnownRepository(bucketName);
		if (repo.Length == 0)
		{
			return knownRepo.Length > 0 ? "" : "'" + bucketName + "'은(는) 알려진 Bucket이 아닙니다. 고급 설정에서 Bucket 저장소(owner/repo)를 지정해야 합니다.";
		}
		string normalized = NormalizeRepository(repo);
		if (normalized.Length == 0) { return "Bucket 저장소는 owner/repo 형식이어야 합니다: " + repo; }
		// A known bucket pointing at a different repo returns a warning; any non-empty text counts
		// as failing validation.
		if (knownRepo.Length > 0 && !string.Equals(normalized, knownRepo, StringComparison.OrdinalIgnoreCase))
		{
			return "'" + bucketName + "' Bucket의 기본 저장소는 " + knownRepo + "입니다. 지정한 저장소(" + normalized + ")에 이 manifest가 없으면 버전 확인과 업데이트가 실패합니다.";
		}
		return "";
	}
}
}
