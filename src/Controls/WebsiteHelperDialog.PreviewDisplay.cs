/*
 * Shows the result of a website rule test in the dialog and turns an accepted result into the
 * dialog's return value. ShowPreview decides which optional choice rows are visible and rebuilds
 * the whole report text from the preview. RuleSummary supplies the one-sentence description of how
 * the saved rule finds the file and version. ApplyChoice and ApplyForFileName only accept a
 * preview whose stored key still equals CurrentKey(), so any input change after a test forces a
 * new test. The provider switch methods instead ask for confirmation and close with a GitHub or
 * SourceForge result, while SetBusy and UpdateButtons keep control states consistent with _busy
 * and preview freshness.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App;
using PortableManager.App.Controls;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    internal sealed partial class WebsiteHelperDialog : ThemedDialog
    {
        /// <summary>
        /// Rebuilds everything from the given preview on each call: it sets row labels and
        /// visibility first, then replaces the preview text box wholesale with a report built as
        /// CRLF-separated lines.
        /// </summary>
        private void ShowPreview(WebsiteHelperPreview p)
        {
            // The password row appears when the preview flags a password archive or carries a
            // non-empty password label. A false flag with an empty label hides it.
            bool passwordUi = p.PasswordArchive || p.ArchivePasswordLabel.Length > 0;
            // The extract row is also forced on when the installer choice is "DownloadOnly", even
            // if the preview neither offers nor chose extraction.
            bool extractUi = p.ExtractOffered || p.ExtractChosen || _installerChoice == "DownloadOnly";
            if (passwordUi)
            {
                // Item 1 of the password combo is replaced in place, so the combo must already
                // hold at least two items. The suggested password is embedded when the page
                // yielded one; otherwise the text notes that it could not be read.
                _passwordChoice.Items[1] = p.ArchivePasswordSuggestion.Length > 0
                  ? "공식 페이지의 공개 암호 사용 (" + p.ArchivePasswordSuggestion + ")"
                  : "공식 페이지의 공개 암호 사용 (페이지에서 읽지 못함)";
            }
            // An explicit extract message wins. Otherwise the Installer purpose gets a default
            // note, and any other purpose clears the text.
            _extractText.Text = p.ExtractMessage.Length > 0 ? p.ExtractMessage
                : (p.Purpose == "Installer"
                    ? "설치판 다운로드 목록으로 시험했습니다 (설치 파일은 받아 저장만 함)."
                    : "");
            // MSI is detected by file extension or by Format, both case-insensitive. For example,
            // File "setup.MSI" or Format "msi" selects the MSI label.
            bool msiSelected = p.File.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
              || string.Equals(p.Format, "MSI", StringComparison.OrdinalIgnoreCase);
            string extractLabel = msiSelected ? "MSI 추출 가능 여부 확인" : "EXE 추출 가능 여부 확인";
            // The label is kept in _extractLabel. The button text and width are only touched when
            // the label actually changes, which avoids a FitWidth call on every preview.
            _extractLabel = extractLabel;
            if (_extractTry.Text != extractLabel)
            {
                _extractTry.Text = extractLabel;
                _extractTry.FitWidth();
            }
            // The patch row needs four things: no purpose selected, an .exe file, a page URL that
            // parses as absolute, and a host that is one of the two listed names. A relative or
            // missing page URL makes TryCreate fail, and the row is hidden.
            bool aimpPatchUi = _purposeNow.Length == 0
              && p.File.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
              && Uri.TryCreate(p.Field("WebsitePageUrl"), UriKind.Absolute, out Uri aimpPageUri)
              && (string.Equals(aimpPageUri.Host, "aimp.ru", StringComparison.OrdinalIgnoreCase)
                || string.Equals(aimpPageUri.Host, "www.aimp.ru", StringComparison.OrdinalIgnoreCase));
            // The panel is relaid only when one of the three visibilities changes. The cached
            // flags are assigned before LayoutChoicePanel runs, so the new values are already in
            // place when it is called.
            if (passwordUi != _passwordRowShown || extractUi != _extractRowShown || aimpPatchUi != _aimpRowShown)
            {
                _passwordRowShown = passwordUi;
                _extractRowShown = extractUi;
                _aimpRowShown = aimpPatchUi;
                LayoutChoicePanel();
            }
            ShowReleaseTypes(p);

            // The headline depends only on p.Ready and is followed by a blank line. The sections
            // below it appear only when their data is non-empty.
            StringBuilder sb = new StringBuilder();
            sb.Append(p.Ready ? "[적용 가능] 모든 시험을 통과했습니다." : "[적용할 수 없음] 아래 이유를 확인하세요.").Append("\r\n\r\n");
            if (p.Purpose == "Installer")
            {
                sb.Append("목록: 설치판 다운로드 (설치하지 않고 설치 파일만 받아 저장합니다)\r\n");
            }
            else if (p.Purpose == "VersionOnly")
            {
                sb.Append("목록: 버전 확인 전용 (파일을 받지 않고 버전만 확인합니다)\r\n");
            }
            // The extract section appears only when ExtractOutcome is set. Both its heading and
            // its closing note switch to the patch wording when the PortablePrepare field is
            // exactly "AimpSetup" (ordinal, case-sensitive).
            if (p.ExtractOutcome.Length > 0)
            {
                bool aimpPatchShown = string.Equals(p.Field("PortablePrepare"), "AimpSetup", StringComparison.Ordinal);
                sb.Append(aimpPatchShown ? "AIMP 전용 패치 적용 시험: " : "EXE 추출 시험: ").Append(p.ExtractLabel).Append(" - ")
                  .Append(p.ExtractDetail).Append("\r\n");
                foreach (string note in p.ExtractNotes)
                {
                    sb.Append("  · ").Append(note).Append("\r\n");
                }
                sb.Append(aimpPatchShown
                    ? "  (링크 시험과 따로 기록합니다. AIMP 공식 설치 파일을 격리된 폴더에서 실행했고, 시험 폴더는 지웠습니다. 설치 폴더는 바꾸지 않았습니다.)\r\n"
                    : "  (링크 시험과 따로 기록합니다. 설치 프로그램은 실행하지 않았고, 시험 파일은 지웠습니다.)\r\n");
            }
            // Uses the same condition as passwordUi. The encryption state is shown three ways:
            // known encrypted, known not encrypted, or unknown, meaning it was judged from the
            // page hint alone.
            if (p.PasswordArchive || p.ArchivePasswordLabel.Length > 0)
            {
                sb.Append("압축 파일 암호: ")
                  .Append(p.ArchiveEncryptedKnown
                    ? (p.ArchiveEncrypted ? "이 파일의 항목은 암호가 걸려 있습니다" : "이 파일의 항목은 암호가 걸려 있지 않습니다")
                    : "페이지 안내로만 판단(파일 목록을 읽지 못함)")
                  .Append(p.ArchivePasswordSuggestion.Length > 0 ? " · 공식 페이지의 공개 암호: " + p.ArchivePasswordSuggestion : "")
                  .Append("\r\n");
            }
            // LinkKind is a single string, so at most one of the Form and Click lines is written.
            if (p.LinkKind == "Form")
            {
                sb.Append("다운로드 폼: '").Append(p.FormLabel).Append("' 버튼 (시험에서 한 번 제출해 응답 헤더만 확인, 받을 때마다 페이지에서 다시 찾음)\r\n");
            }
            if (p.LinkKind == "Click")
            {
                sb.Append("다운로드 버튼: '").Append(p.ClickLabel)
                  .Append("' - 이 버튼을 눌러 실제 파일 주소를 확인합니다 (시험에서 한 번 누름 · 확인할 때마다 같은 버튼을 다시 찾아 누름 · 파일 주소는 저장하지 않음)\r\n");
            }
            // An empty file name is shown as an "unknown" placeholder rather than left blank.
            sb.Append("파일: ").Append(p.File.Length > 0 ? p.File : "(알 수 없음)").Append("\r\n");
            if (p.ServedFileName.Length > 0)
            {
                sb.Append("서버가 알려 준 파일 이름: ").Append(p.ServedFileName)
                  .Append(p.ServedVersion.Length > 0 ? " (이름의 버전 " + p.ServedVersion + ")" : "")
                  .Append("\r\n");
            }
            // The version line is built in pieces: the version or a "not found" placeholder, an
            // optional basis from VersionLabelOf, an optional quoted evidence snippet, and then
            // exactly one CRLF.
            sb.Append("버전: ").Append(p.Version.Length > 0 ? p.Version : "(찾지 못함)");
            if (p.VersionFrom.Length > 0)
            {
                sb.Append(" · 근거: ").Append(VersionLabelOf(p));
            }
            if (p.VersionEvidence.Length > 0)
            {
                sb.Append(" (\"").Append(p.VersionEvidence).Append("\")");
            }
            sb.Append("\r\n");
            // Conflicting version strings are listed for the user but not resolved here.
            if (p.Conflicts.Count > 0)
            {
                sb.Append("다른 버전 표시 (자동으로 확정하지 않음): ").Append(string.Join(", ", p.Conflicts.ToArray())).Append("\r\n");
            }
            if (p.VersionRange.Length > 0)
            {
                sb.Append("버전 범위: ").Append(p.VersionRange).Append(" - 이 범위 안에서 가장 최신 버전을 고릅니다");
                // The range source codes Rule, Field and Choice each map to a phrase. Any other
                // value adds nothing after the range text.
                sb.Append(p.VersionRangeFrom == "Rule" ? " (지금 설정의 버전 규칙에 고정된 숫자에서 읽음)"
                    : p.VersionRangeFrom == "Field" ? " (이 프로그램의 버전 범위)"
                        : p.VersionRangeFrom == "Choice" ? " (도우미에서 정함)" : "");
                sb.Append("\r\n");
            }
            // The release-type line appears only with two or more types. With a single type there
            // is nothing to choose between.
            if (p.ReleaseTypes.Count >= 2)
            {
                sb.Append("배포 구분: ").Append(p.ReleaseTypeChoice == "Newest"
                  ? "여러 구분(" + string.Join(", ", p.ReleaseTypes.ToArray()) + ") 중 가장 최신"
                  : "고른 파일과 같은 구분만").Append("\r\n");
            }
            // Falls back to the raw Kind code when no display label was supplied.
            sb.Append("종류: ").Append(p.KindLabel.Length > 0 ? p.KindLabel : p.Kind);
            if (p.Format.Length > 0)
            {
                sb.Append(" · ").Append(p.Format);
            }
            if (p.Channel.Length > 0)
            {
                sb.Append(" · ").Append(ChannelLabel(p.Channel));
            }
            if (p.Role.Length > 0)
            {
                sb.Append(" · ").Append(RoleLabel(p.Role));
            }
            sb.Append("\r\n");
            if (p.Evidence.Length > 0)
            {
                sb.Append("근거: ").Append(p.Evidence).Append("\r\n");
            }
            if (p.UrlChange.Length > 0)
            {
                sb.Append("저장할 페이지: ").Append(p.UrlChange).Append("\r\n");
            }
            if (p.ViaHref.Length > 0)
            {
                sb.Append("중간 다운로드 페이지: 시작 페이지의 링크 ").Append(p.ViaHref).Append(" → ")
                  .Append(p.StepPageUrl).Append(" (확인할 때마다 다시 찾음, 주소는 저장하지 않음)\r\n");
            }
            if (p.Step2PageUrl.Length > 0)
            {
                sb.Append("두 번째 중간 페이지: 그 페이지의 링크 ").Append(p.Step2Href).Append(" → ").Append(p.Step2PageUrl)
                  .Append(" (확인할 때마다 다시 찾음, 주소는 저장하지 않음)\r\n");
            }
            // A Click link with a ClickValue shows the button's action. Every other case,
            // including Click with an empty value, writes the plain link line.
            if (p.LinkKind == "Click" && p.ClickValue.Length > 0)
            {
                sb.Append("버튼 동작: ").Append(p.ClickValue).Append(" (페이지의 코드 - 격리된 브라우저에서 이 버튼을 눌러 실행, 프로그램 안에서는 실행하지 않음)\r\n");
            }
            else
            {
                sb.Append("링크: ").Append(p.Href).Append(p.Manual ? " (직접 입력)" : "").Append("\r\n");
            }
            // For Click links, the final address is marked as used only for this test and not
            // saved.
            if (p.FinalUrl.Length > 0)
            {
                sb.Append(p.LinkKind == "Click" ? "버튼이 연 파일 주소: " : "최종 다운로드 주소: ")
                  .Append(p.FinalUrl).Append(" (호스트 ").Append(p.FinalHost)
                  .Append(p.LinkKind == "Click" ? " · 이번 시험에서만 씀, 저장 안 함" : "").Append(")\r\n");
            }
            if (p.NeedsHosts.Count > 0)
            {
                sb.Append("허용이 필요한 호스트: ").Append(string.Join(", ", p.NeedsHosts.ToArray())).Append("\r\n");
            }
            // An empty summary means the version source has no rule description, and the rule line
            // is omitted.
            string summary = RuleSummary(p, PhraseRuleInUse);
            if (summary.Length > 0)
            {
                sb.Append("규칙: ").Append(summary).Append("\r\n");
            }

            // The passed count comes from TestsPassed as given; it is not recounted from Tests
            // here.
            sb.Append("\r\n시험 결과: ").Append(p.Tests.Count).Append("개 중 ").Append(p.TestsPassed).Append("개 통과\r\n");
            foreach (WebsiteHelperTest t in p.Tests)
            {
                sb.Append("  ").Append(t.Ok ? "통과" : "실패").Append(" · ").Append(t.Name)
                  .Append(t.Detail.Length > 0 ? ": " + t.Detail : "").Append("\r\n");
            }
            // With zero tests a placeholder line points the user to the blockers listed below.
            if (p.Tests.Count == 0)
            {
                sb.Append("  (시험하지 않음: 아래 이유가 먼저 해결되어야 합니다)\r\n");
            }
            if (p.Blockers.Count > 0)
            {
                sb.Append("\r\n적용할 수 없는 이유:\r\n");
                foreach (string b in p.Blockers)
                {
                    sb.Append("  - ").Append(b).Append("\r\n");
                }
            }
            // Warnings and version notes are copied as they are, so duplicates within those lists
            // are kept. The two analysis messages are added only when non-empty and not already
            // present.
            List<string> notes = new List<string>(p.Warnings);
            notes.AddRange(p.VersionNotes);
            if (_analysisData != null)
            {
                foreach (string extra in new string[] { _analysisData.HttpNotice, _analysisData.HttpsCheck })
                {
                    if ((extra ?? "").Length > 0 && !notes.Contains(extra))
                    {
                        notes.Add(extra);
                    }
                }
            }
            if (notes.Count > 0)
            {
                sb.Append("\r\n참고:\r\n");
                foreach (string line in notes)
                {
                    sb.Append("  - ").Append(line).Append("\r\n");
                }
            }
            // Advanced fields are shown only when the checkbox is on and fields exist. AppendField
            // skips blank values, so only fields that are set appear.
            if (_advanced.Checked && p.Fields.Count > 0)
            {
                sb.Append("\r\n규칙 (고급 설정 · 적용하면 편집 화면의 Website 설정에 들어갑니다 - 칸이 없는 항목도 함께 저장됨):\r\n");
                // The known source codes PageText and FileName are translated; any other code is
                // shown raw.
                AppendField(sb, "버전 찾기 방식", p.Field("WebsiteVersionSource") == "PageText" ? "페이지 본문에서 추출" : p.Field("WebsiteVersionSource") == "FileName" ? "파일명에서 추출" : p.Field("WebsiteVersionSource"));
                AppendField(sb, "버전 찾기 규칙", p.Field("WebsiteVersionRegex"));
                AppendField(sb, "파일 규칙", p.Field("WebsiteFileRegex"));
                AppendField(sb, "다운로드 주소 조건 (고급)", p.Field("WebsiteHrefRegex"));
                AppendField(sb, "다운로드 할때 사용할 이름 (선택)", p.Field("WebsiteDownloadFileName"));
                AppendField(sb, "다운로드를 허용할 서버", p.Field("WebsiteAllowedHosts"));
                // Semicolon-separated lists are displayed comma-separated.
                AppendField(sb, "링크 연결 단어", p.Field("WebsiteLinkContext").Replace(";", ", "));
                AppendField(sb, "채널", p.Field("WebsiteLinkChannel") == "Stable" ? "안정판만" : p.Field("WebsiteLinkChannel"));
                AppendField(sb, "버전 읽는 곳", p.Field("WebsiteVersionScope") == "Link" ? "고른 링크의 자리(행 · 묶음 · 구역)" : p.Field("WebsiteVersionScope"));
                AppendField(sb, "중간 페이지의 링크 규칙", p.Field("WebsiteStepHrefRegex"));
                AppendField(sb, "중간 페이지의 파일 규칙", p.Field("WebsiteStepFileRegex"));
                AppendField(sb, "두 번째 중간 페이지의 링크 규칙", p.Field("WebsiteStep2HrefRegex"));
                AppendField(sb, "두 번째 중간 페이지의 파일 규칙", p.Field("WebsiteStep2FileRegex"));
                AppendField(sb, "다음 페이지 버튼 규칙", p.Field("WebsiteClickNextRegex"));
                AppendField(sb, "그다음 페이지 버튼 규칙", p.Field("WebsiteClickNext2Regex"));
                AppendField(sb, "번호가 바뀌는 서버 묶음 (동의함)", p.Field("WebsiteAllowedHostFamilies").Replace(";", ", "));
            }
            // The elapsed time is converted from milliseconds to seconds with one decimal, for
            // example Ms 1500 gives "1.5". ToString uses the current culture, so the decimal
            // separator follows it.
            sb.Append("\r\n요청 ").Append(p.Requests).Append("회 · ").Append((p.Ms / 1000d).ToString("0.0")).Append("초");
            _previewText.Text = sb.ToString();
        }

        /// <summary>
        /// Returns a sentence describing how later checks will find the file and the version. The
        /// result is "" when the version source is neither FileName nor PageText, unless the early
        /// version-only case applies. The host and link suffixes are computed first and appended to
        /// either main sentence. phraseRule changes the wording only for a Custom version source.
        /// </summary>
        internal static string RuleSummary(WebsiteHelperPreview p, bool phraseRule = false)
        {
            string source = p.Field("WebsiteVersionSource");
            // A version-only preview with no href returns early, without any link or host
            // suffixes.
            if (p.Purpose == "VersionOnly" && p.Href.Length == 0)
            {
                return "파일은 받지 않습니다 · 버전은 "
                  + (p.Field("WebsiteVersionPageUrl").Length > 0 ? "버전 확인 페이지" : "이 페이지")
                  + "에서 고른 버전 문구로 읽습니다 (확인할 때마다 페이지를 다시 읽음).";
            }
            string hrefRx = p.Field("WebsiteHrefRegex");
            // Detected by literal substrings of a version-number pattern in the href regex, with
            // dot, hyphen or underscore separators. A regex written differently, even one with the
            // same meaning, is not detected.
            bool versionInHref = hrefRx.Contains("[0-9]+(?:\\.[0-9]+)+")
              || hrefRx.Contains("[0-9]+(?:-[0-9]+)+")
              || hrefRx.Contains("[0-9]+(?:_[0-9]+)+");
            bool viaStep = p.Field("WebsiteStepHrefRegex").Length > 0 || p.Field("WebsiteStepFileRegex").Length > 0;
            string hosts = p.Field("WebsiteAllowedHosts");
            // With no extra hosts configured, the summary states that downloads come only from the
            // page's own host.
            string extraHosts = hosts.Length > 0 ? " · 추가로 허용한 다운로드 호스트: " + hosts.Replace(";", ", ") : " · 다운로드는 페이지와 같은 호스트에서만";
            // 번호가 바뀌는 서버 묶음 — 파일 이름 규칙에 맞는 파일 링크에만 쓴다는 조건을 허용 호스트 줄에 함께 적음
            string families = p.Field("WebsiteAllowedHostFamilies");
            if (families.Length > 0)
            {
                extraHosts += " · 번호가 바뀌는 서버 묶음(" + families.Replace(";", ", ")
                  + ")은 이 프로그램의 파일 이름 규칙에 맞는 파일 링크에만 씁니다";
            }
            string linkPhrase = "";
            if (p.Field("WebsiteLinkContext").Length > 0)
            {
                // '-'로 시작하는 항목은 제외 단어
                List<string> ctxWords = new List<string>(), avoidWords = new List<string>();
                // Entries are split on ';', trimmed, and empty ones skipped. A bare "-" is
                // dropped. For example, "Download; -Beta ; ;x64" yields context words [Download,
                // x64] and avoid words [Beta].
                foreach (string w in p.Field("WebsiteLinkContext").Split(';'))
                {
                    string word = w.Trim();
                    if (word.Length == 0) continue;
                    if (word.StartsWith("-", StringComparison.Ordinal))
                    {
                        if (word.Length > 1) avoidWords.Add(word.Substring(1));
                    }
                    else
                    {
                        ctxWords.Add(word);
                    }
                }
                if (ctxWords.Count > 0)
                {
                    linkPhrase += " · 링크는 자리의 단어(" + string.Join(", ", ctxWords.ToArray())
                      + ")로 다시 찾습니다";
                }
                if (avoidWords.Count > 0)
                {
                    linkPhrase += " · 자리에 '" + string.Join("', '", avoidWords.ToArray())
                      + "'이(가) 적힌 링크(다른 배포 조건)는 고르지 않습니다";
                }
            }
            if (p.Field("WebsiteLinkChannel") == "Stable")
            {
                linkPhrase += " · 베타 · 미리보기 링크는 고르지 않습니다";
            }
            // Wording for a second step page takes precedence over the single-step wording.
            if (p.Field("WebsiteStep2HrefRegex").Length > 0 || p.Field("WebsiteStep2FileRegex").Length > 0)
            {
                linkPhrase += " · 두 중간 다운로드 페이지는 확인할 때마다 시작 페이지에서 차례로 다시 찾습니다";
            }
            else if (viaStep)
            {
                linkPhrase += " · 중간 다운로드 페이지는 확인할 때마다 시작 페이지에서 다시 찾습니다";
            }
            // A rule counts as a click rule only when the link kind is Click and the href regex
            // starts with "dom:".
            bool isClick = p.Field("WebsiteLinkKind") == "Click" && hrefRx.StartsWith("dom:", StringComparison.Ordinal);
            if (p.Field("WebsiteClickNextRegex").Length > 0)
            {
                // The plural suffix is added only when a second click-next regex is also set.
                linkPhrase += " · 버튼이 연 다음 페이지"
                  + (p.Field("WebsiteClickNext2Regex").Length > 0 ? "들" : "")
                  + "의 다운로드 버튼도 확인할 때마다 같은 브라우저에서 설명(글자 · 제목 · 조건)으로 다시 찾아 누릅니다";
            }
            // VersionFrom selects where the version is read. An unrecognised value falls back to
            // the plain file-name wording.
            if (source == "FileName")
            {
                return "다음 확인부터 같은 경로·같은 이름에서 버전 숫자만 바뀐 파일을 고르고, 버전은 "
                  + (p.VersionFrom == "Address" ? "링크 주소"
                    : p.VersionFrom == "StepFileName" ? "중간 페이지의 파일 이름"
                    : p.VersionFrom == "Step2FileName" ? "두 번째 중간 페이지의 파일 이름" : "파일 이름")
                  + "에서 읽습니다" + linkPhrase + extraHosts + ".";
            }
            if (source == "PageText")
            {
                // The first clause follows a fixed precedence: click, then a version in the href
                // (with a step-page variant), then link context words, then a fixed address.
                return (isClick ? "같은 설명(글자 · 제목 · 조건)의 다운로드 버튼을 다시 찾아 누르고"
                    : versionInHref ? (viaStep ? "링크 주소의 버전 숫자만 바뀐 같은 링크(중간 페이지)를 고르고"
                        : "링크 주소의 버전 숫자만 바뀐 같은 파일을 고르고")
                    : p.Field("WebsiteLinkContext").Length > 0 ? "같은 자리의 링크를 고르고"
                    : "이 링크(고정 주소)를 받고")
                  + ", 버전은 "
                  + (p.VersionFrom == "CustomVersionPage" ? "버전 확인 페이지에서 직접 입력한 규칙으로"
                    : ((p.Field("WebsiteVersionScope") == "Link" ? "고른 링크의 자리에서 " : "페이지에서 ")
                    + (p.VersionFrom == "Custom" ? (phraseRule ? "붙여넣은 버전 문구로 만든 규칙으로" : "직접 입력한 규칙으로") : p.VersionFromLabel + " 위치의 문구로")))
                  + " 읽습니다" + linkPhrase + extraHosts + ".";
            }
            // Other version sources produce an empty string, and callers treat that as having no
            // summary.
            return "";
        }
        /// <summary>
        /// Null, empty or whitespace-only values are skipped, so unset fields leave no line.
        /// </summary>
        private static void AppendField(StringBuilder sb, string label, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }
            sb.Append("  ").Append(label).Append(": ").Append(value).Append("\r\n");
        }

        /// <summary>
        /// Uses a throwaway candidate to reuse its ChannelLabel wording. A null channel is passed
        /// as "".
        /// </summary>
        private static string ChannelLabel(string channel)
        {
            WebsiteHelperCandidate probe = new WebsiteHelperCandidate();
            probe.Channel = channel ?? "";
            return probe.ChannelLabel;
        }

        /// <summary>
        /// Returns false while busy, with no ready preview, or when the preview key is stale. On
        /// success it closes the dialog with OK.
        /// </summary>
        internal bool ApplyChoice()
        {
            if (_busy)
            {
                return false;
            }
            if (_lastPreview == null || !_lastPreview.Ready
              || !string.Equals(_lastPreviewKey, CurrentKey(), StringComparison.Ordinal))
            {
                SetStatus("먼저 '시험'을 통과해야 적용할 수 있습니다 · 파일과 버전 근거를 확인하세요.");
                UpdateButtons();
                return false;
            }
            string passwordInput = "";
            // The "Stored" choice needs typed text unless a password is already stored. In that
            // case an empty string is passed on.
            if (PasswordChoiceValue == "Stored")
            {
                passwordInput = _passwordInput.Text ?? "";
                if (passwordInput.Length == 0 && !HasStoredPassword)
                {
                    SetStatus("'직접 입력'을 골랐습니다 · 압축 파일 암호를 입력하세요.");
                    _passwordInput.Focus();
                    return false;
                }
            }
            // The result is built from the preview, then the dialog's own state is copied onto it.
            // DialogResult is set before Close, so the caller sees OK.
            Result = WebsiteHelperResult.FromPreview(_lastPreview);
            Result.ArchivePasswordInput = passwordInput;
            Result.DeleteItemsAdded.AddRange(_deleteItemsAdded);
            Result.RenameTo = _renameTo;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        /// <summary>
        /// Accepts a preview even if it is not Ready, provided a FileNameUnknown cause reports
        /// Reached "True" (case-insensitive). The result then asks the editor to open the
        /// download-name field.
        /// </summary>
        internal bool ApplyForFileName()
        {
            if (_busy || _lastPreview == null
              || !string.Equals(_lastPreviewKey, CurrentKey(), StringComparison.Ordinal))
            {
                return false;
            }
            bool fileNameReached = false;
            // The loop does not stop at the first match; any single matching cause is enough.
            foreach (WebsiteHelperCause cause in _lastPreview.Causes)
            {
                if (cause.Code == "FileNameUnknown"
                  && string.Equals(cause.Text("Reached"), "True", StringComparison.OrdinalIgnoreCase))
                {
                    fileNameReached = true;
                }
            }
            if (!fileNameReached)
            {
                return false;
            }
            Result = WebsiteHelperResult.FromPreview(_lastPreview);
            Result.RenameTo = _renameTo;
            Result.OpenDownloadNameField = true;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        internal bool SwitchToGitHub()
        {
            if (_busy || _analysisData == null)
            {
                return false;
            }
            // Repo source order: the analysed GitHub repo, then the provider repo when the
            // provider kind is GitHub, then the detail provider id when that kind is GitHub. An
            // empty result makes SwitchToGitHubRepo return false.
            string repo = _analysisData.IsGitHub ? _analysisData.GitHubRepo
              : (string.Equals(_analysisData.ProviderKind, "GitHub", StringComparison.OrdinalIgnoreCase)
                  ? _analysisData.ProviderRepo : "");
            if (repo.Length == 0 && _detailProviderKind == "GitHub")
            {
                repo = _detailProviderId;
            }
            return SwitchToGitHubRepo(repo);
        }

        private bool SwitchToGitHubRepo(string repo)
        {
            if (_busy || _analysisData == null || string.IsNullOrEmpty(repo))
            {
                return false;
            }
            // The suggested asset and version source are carried over only when the analysis is
            // GitHub for the same repo (case-insensitive) and names an asset.
            bool withRepoLatest = _analysisData.IsGitHub
              && string.Equals(_analysisData.GitHubRepo, repo, StringComparison.OrdinalIgnoreCase)
              && _analysisData.GitHubSuggestedAsset.Length > 0;
            string viaApply = withRepoLatest
              ? "\r\n\r\n지금 설정이 받는 파일(" + _analysisData.GitHubSuggestedAsset + ")을 파일 선택 규칙으로, 버전 근거는 "
                + (_analysisData.GitHubSuggestedVersionSource == "ReleaseNotes"
                  ? "릴리스 설명의 그 파일 줄(태그 " + _analysisData.GitHubTag + "와 따로)" : "릴리스 태그") + "로 옮깁니다."
              : "";
            if (!Confirm("다운로드 출처를 Website에서 GitHub(" + repo
              + ")로 바꿀까요?\r\n\r\nGitHub 출처는 이 저장소의 릴리스에서 받을 파일을 고르고 확인합니다."
              + viaApply + " 편집 화면에서 저장('설정 저장' 또는 '프로그램 추가')하기 전까지는 반영되지 않습니다."))
            {
                return false;
            }
            // A fresh result is created, so none of the Website preview fields are carried into
            // the GitHub switch.
            Result = new WebsiteHelperResult();
            Result.GitHubRepo = repo;
            Result.RenameTo = _renameTo;
            if (withRepoLatest)
            {
                Result.GitHubAsset = _analysisData.GitHubSuggestedAsset;
                Result.GitHubVersionSource = _analysisData.GitHubSuggestedVersionSource;
            }
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        internal bool SwitchToSourceForge()
        {
            if (_busy || _analysisData == null)
            {
                return false;
            }
            // The detail-provider fallback passes pageProject false, so the default-file hint from
            // the page analysis is not shown for a project that did not come from the page.
            string project = _analysisData.IsSourceForge ? _analysisData.SourceForgeProject
              : (string.Equals(_analysisData.ProviderKind, "SourceForge", StringComparison.OrdinalIgnoreCase)
                  ? _analysisData.ProviderProject : "");
            if (project.Length == 0 && _detailProviderKind == "SourceForge")
            {
                return SwitchToSourceForgeProject(_detailProviderId, false);
            }
            return SwitchToSourceForgeProject(project, true);
        }

        private bool SwitchToSourceForgeProject(string project, bool pageProject)
        {
            if (_busy || _analysisData == null || string.IsNullOrEmpty(project))
            {
                return false;
            }
            if (!Confirm("다운로드 출처를 Website에서 SourceForge(프로젝트 " + project
              + ")로 바꿀까요?\r\n\r\nSourceForge 출처는 프로젝트의 파일 목록에서 받을 파일(판 · 형식)을 고르고 미러 이동을 직접 처리합니다."
              + (pageProject && _analysisData.ProviderDefaultFile.Length > 0
                ? " 프로젝트의 기본 다운로드는 " + _analysisData.ProviderDefaultFile + "입니다." : "")
              + " 편집 화면에서 저장('설정 저장' 또는 '프로그램 추가')하기 전까지는 반영되지 않습니다."))
            {
                return false;
            }
            Result = new WebsiteHelperResult();
            Result.SourceForgeProject = project;
            Result.RenameTo = _renameTo;
            DialogResult = DialogResult.OK;
            Close();
            return true;
        }

        /// <summary>
        /// When ConfirmHook is set, its answer replaces the Yes/No message box entirely.
        /// </summary>
        private bool Confirm(string message)
        {
            if (ConfirmHook != null)
            {
                return ConfirmHook(message);
            }
            return MessageBox.Show(this, message, "Website 설정 도우미", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
              == DialogResult.Yes;
        }

        // ── 상태 표시 / 잠금(중복 실행 방지: 버튼 비활성화)
        private void SetStatus(string text)
        {
            // Null text becomes "". The tone is derived from the text itself.
            _status.Text = text ?? "";
            _status.Tone = StatusToneLabel.ToneOf(_status.Text);
            // The detail status mirrors the main status only when the detail control exists and
            // the text differs. Error and warning tones get their tone colour, and all other tones
            // use the theme text colour.
            if (_detailStatus != null && _detailStatus.Text != _status.Text)
            {
                _detailStatus.Text = _status.Text;
                StatusTone tone = _status.Tone;
                _detailStatus.ForeColor = tone == StatusTone.Error || tone == StatusTone.Warning
                  ? StatusToneLabel.ToneColor(tone) : Theme.Text;
                FitDetailStatus();
            }
        }

        /// <summary>
        /// A null status leaves the current status text unchanged. UpdateButtons runs last so the
        /// action buttons reflect the new _busy value.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            _busy = busy;
            UseWaitCursor = busy;
            _url.Enabled = !busy;
            _list.Enabled = !busy;
            _allLinks.Enabled = !busy;
            _versionChoice.Enabled = !busy;
            _advanced.Enabled = !busy;
            _customRegex.Enabled = !busy;
            _manualHref.Enabled = !busy;
            _gitHubSwitch.Enabled = !busy;
            _detailProviderButton.Enabled = !busy;
            _nameSwitch.Enabled = !busy;
            _versionPageUrl.Enabled = !busy;
            _versionPageFind.Enabled = !busy;
            _versionPageChoice.Enabled = !busy;
            _passwordChoice.Enabled = !busy;
            _passwordInput.Enabled = !busy;
            _downloadOnly.Enabled = !busy;
            _extractTry.Enabled = !busy;
            _aimpPortableTry.Enabled = !busy;
            _otherFile.Enabled = !busy;
            // Null entries in _guideButtons are skipped.
            foreach (FlatButton b in _guideButtons)
            {
                if (b != null)
                {
                    b.Enabled = !busy;
                }
            }
            _releaseTypeCombo.Enabled = !busy;
            _rangeInput.Enabled = !busy;
            _openRange.Enabled = !busy;
            _entryButton.Enabled = !busy;
            if (status != null)
            {
                SetStatus(status);
            }
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Analyze needs a non-blank URL.
            _analyzeButton.Enabled = !_busy && (_url.Text ?? "").Trim().Length > 0;
            // 버전 확인 전용은 다운로드 링크 없이도 시험 가능
            bool offerable = _analysisData != null
              && !_analysisData.IsProviderPage
              && !string.Equals(_analysisData.Kind, "Unavailable", StringComparison.OrdinalIgnoreCase)
              && !string.Equals(_analysisData.Kind, "File", StringComparison.OrdinalIgnoreCase);
            bool addressKept = AnalysisAddressKept;
            // Testing requires analysis data that can be offered, a kept address, and either the
            // VersionOnly purpose or a current href.
            _test.Enabled = !_busy && offerable && addressKept
              && (_purposeNow == "VersionOnly" || CurrentHref().Length > 0);
            // Uses the same freshness check as ApplyChoice, so Apply turns off as soon as inputs
            // drift from the tested key.
            _apply.Enabled = !_busy && _lastPreview != null && _lastPreview.Ready
              && string.Equals(_lastPreviewKey, CurrentKey(), StringComparison.Ordinal);
            // The null check on _pastePhrase also gates the two open buttons set alongside it.
            if (_pastePhrase != null)
            {
                _pastePhrase.Enabled = !_busy && offerable && addressKept && PhraseRuleAnalyzer != null;
                _openVersionPage.Enabled = !_busy;
                _openManualLink.Enabled = !_busy;
            }
            if (_hostAllow != null)
            {
                _openHostRow.Enabled = !_busy;
                _hostAllow.Enabled = !_busy;
                _hostRemove.Enabled = !_busy;
            }
            UpdateSteps();
            UpdateEmphasis();
        }

        private void OnStopClick(object sender, EventArgs e)
        {
            StopOperation();
        }

        private void OnBusyStatusClick(object sender, EventArgs e)
        {
            ShowBusyStatus();
        }

        /// <summary>
        /// Ignored while busy, because SetBusy calls UpdateButtons when the busy state ends.
        /// </summary>
        private void OnInputChanged(object sender, EventArgs e)
        {
            if (!_busy)
            {
                UpdateButtons();
            }
        }

        private void OnProviderSwitchClick(object sender, EventArgs e)
        {
            // The switch button goes to SourceForge when ProviderIsSourceForge is set, and to
            // GitHub otherwise.
            if (ProviderIsSourceForge)
            {
                SwitchToSourceForge();
                return;
            }
            SwitchToGitHub();
        }

        private void OnRenameClick(object sender, EventArgs e)
        {
            ToggleRename();
        }

        private void OnNameRowLayout(object sender, LayoutEventArgs e)
        {
            // The switch is right-aligned with a scaled padding of 16 and centred vertically, and
            // the text takes the rest minus an 8 gap, clamped at 0. For example, at scale 1 with
            // row width 400 and switch width 100, the switch sits at x=284 and the text is 260
            // wide.
            int pad = Theme.S(16);
            _nameSwitch.Location = new Point(_nameRow.ClientSize.Width - pad - _nameSwitch.Width, (_nameRow.Height - _nameSwitch.Height) / 2);
            _nameText.SetBounds(pad, 0, Math.Max(0, _nameSwitch.Left - pad - Theme.S(8)), _nameRow.Height);
        }

        private void OnGitHubRowLayout(object sender, LayoutEventArgs e)
        {
            // Uses the same arithmetic as the name row, applied to the GitHub switch and its text.
            int pad = Theme.S(16);
            _gitHubSwitch.Location = new Point(_gitHubRow.ClientSize.Width - pad - _gitHubSwitch.Width, (_gitHubRow.Height - _gitHubSwitch.Height) / 2);
            _gitHubText.SetBounds(pad, 0, Math.Max(0, _gitHubSwitch.Left - pad - Theme.S(8)), _gitHubRow.Height);
        }
    }
}
