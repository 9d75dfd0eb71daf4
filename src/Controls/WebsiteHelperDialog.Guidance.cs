/*
 * Builds the dialog's guide panel, which turns the analysis or a test preview into advice written
 * for the user and buttons for the actions it suggests. GuideByCauses sorts the preview's causes
 * by CauseRank and asks DescribeCause for the first cause's message and action codes. It puts
 * actions not yet tried ahead of tried ones and stores the main text and buttons, which
 * ShowGuideWays then renders. _guideTried, _guideTriedFor and _guideSnapshot are all keyed to
 * GuideChoiceFor(), so a change of selection resets them. GuideAfterAnalysis and GuideForVersion
 * give advice before any preview exists, and OpenPageInBrowser opens only http or https addresses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    internal sealed partial class WebsiteHelperDialog : ThemedDialog
    {
        /// <summary>
        /// Returns the message for cause c and appends action codes to the caller's ways list, in
        /// the order they should be suggested. The list may end up holding duplicates, for example
        /// Paste from addHowToFix or from a fall-through case; GuideByCauses drops them later. Only
        /// the MultipleMatchingLinks case can leave the switch without returning, and it then
        /// reaches the generic text at the end.
        /// </summary>
        private string DescribeCause(WebsiteHelperPreview p, WebsiteHelperCause c, List<string> ways)
        {
            // May be null; only the DedicatedSource case uses it.
            string providerAction = ProviderAction();
            bool versionOnly = _purposeNow == "VersionOnly";

            // FileNameWay when the selected file carries a version that the current way takes
            // from elsewhere; PickStatement when the version page lists more than one statement;
            // Paste (and Method for a download purpose) when the page has version statements;
            // then VersionPage.
            Action addHowToFix = () =>
            {
                // UnreadableVersion is excluded because there the file-name number is itself the
                // value that cannot be compared as a version.
                if (!versionOnly && p.EvidenceFileNameVersion.Length > 0 && p.EvidenceVersionFrom != "FileName"
                    && c.Code != "UnreadableVersion")
                {
                    ways.Add("FileNameWay");
                }
                if (versionOnly && _versionPageChoiceShown && _versionPageChoice.Items.Count > 1)
                {
                    ways.Add("PickStatement");
                }
                // Example: not VersionOnly and 3 page statements gives Paste, Method, VersionPage,
                // and the check after VersionPage adds no second Paste. With 0 statements the
                // result is VersionPage then Paste.
                if (p.EvidencePageStatements > 0 || versionOnly)
                {
                    ways.Add("Paste");
                    if (!versionOnly)
                    {
                        ways.Add("Method");
                    }
                }
                ways.Add("VersionPage");
                if (!ways.Contains("Paste"))
                {
                    ways.Add("Paste");
                }
            };

            string category = c.Code;

            switch (category)
            {
                case "MultipleMatchingLinks":
                    // File-name reading is offered only when the file name carries a version that
                    // is not already the version source. Otherwise the break leads to the shared
                    // text after the switch, with OtherFile, Link and Method.
                    if (!versionOnly && p.EvidenceFileNameVersion.Length > 0 && p.EvidenceVersionFrom != "FileName")
                    {
                        ways.Add("FileNameWay");
                        ways.Add("Paste");
                        ways.Add("OtherFile");
                        return "같은 형식의 파일이 여러 버전으로 올라와 있어요. 선택한 파일 이름에서 버전을 읽어 최신 파일을 찾는 방법을 권장합니다.";
                    }
                    break;
                case "AmbiguousLink":
                    ways.Add("OtherFile");
                    ways.Add("Link");
                    // The count is shown as the cause reports it; there is no fallback text here
                    // for zero.
                    return "이 링크와 같은 모양의 링크가 페이지에 더 있어(" + c.Int("Count") + "개) 다음 버전에서 이 링크를 구별하지 못합니다.";
                case "VersionConflict":
                    addHowToFix();
                    // The conflicting versions are listed in brackets only when the cause names
                    // any.
                    return "서로 다른 버전이 함께 표시되어 이 " + (versionOnly ? "프로그램" : "파일") + "의 버전을 정하지 못했습니다"
                        + (c.Texts("Versions").Count > 0 ? " (" + string.Join(", ", c.Texts("Versions").ToArray()) + ")" : "") + ".";
                case "SavedVersionDiffers":
                    // SavedPhrase is offered only when the cause has a phrase and a phrase
                    // analyzer is set, because that button rebuilds a rule from the phrase.
                    if (c.Text("Phrase").Length > 0 && PhraseRuleAnalyzer != null)
                    {
                        ways.Add("SavedPhrase");
                    }
                    ways.Add("BasisConfirm");
                    ways.Add("Paste");
                    return "지금 설정의 버전 규칙은 이 페이지에서 " + (c.Text("Phrase").Length > 0 ? "\"" + c.Text("Phrase") + "\"의 " : "") + c.Text("SavedVersion")
                        + "을(를) 읽지만, 새 설정은 " + c.Text("NewVersion") + "을(를) 읽습니다 - 버전 근거가 다릅니다."
                        + (c.Text("Phrase").Length > 0 ? " [지금 설정과 같은 문구로 규칙 만들기]를 누르면 그 문구로 규칙을 만들어 다시 시험합니다(정규식 입력 없음)." : "");
                case GuideNoVersion:
                    addHowToFix();
                    return versionOnly
                        ? "이 페이지에서 프로그램의 버전 문구를 찾지 못했습니다."
                        : "이 파일의 버전을 페이지에서 찾지 못했습니다.";
                case "VersionRuleMissing":
                    addHowToFix();
                    return "버전 자리를 다음 확인에서 다시 찾을 규칙을 만들지 못했습니다.";
                case "UnreadableVersion":
                    addHowToFix();
                    return "파일 이름의 숫자(" + c.Text("Number") + ")는 비교할 수 있는 버전 형식이 아니고, 페이지에서 이 숫자와 맞는 버전을 찾지 못했습니다.";
                case "RealCheckMismatch":
                case "NextVersionFailed":
                case "OlderMixFailed":
                    addHowToFix();
                    // Three codes share the same ways; only RealCheckMismatch gets its own
                    // message, and the other two share the old-version text.
                    return c.Code == "RealCheckMismatch"
                        ? "저장한 뒤 실제로 확인하면 시험에서 고른 것과 다른 파일이나 버전을 고르게 됩니다."
                        : "페이지에 이전 버전(구판)이 함께 있으면 이 설정이 최신 파일이나 버전 대신 구판을 고를 수 있습니다.";
                case "MovedHostTaken":
                    ways.Add("OtherFile");
                    ways.Add("Details");
                    return "허용하지 않은 서버로 옮겨진 링크를 고를 수 있는 설정이라 쓰지 않습니다.";
                case "HtmlPage":
                case "IntermediateNoFile":
                    ways.Add("Link");
                    ways.Add("OtherFile");
                    ways.Add("OpenPage");
                    return "링크가 파일이 아니라 다운로드 안내 화면(웹페이지)으로 이어지고, 그 화면에서 받을 파일을 찾지 못했습니다. 목록에서 실제 파일로 이어지는 다른 링크를 고르거나, 이 페이지에 있는 실제 파일 링크를 붙여 넣으세요.";
                case "IntermediateUnreadable":
                    ways.Add("RetryTest");
                    ways.Add("Link");
                    ways.Add("OpenPage");
                    return "다운로드 안내 화면(중간 페이지)을 읽지 못했습니다. 잠시 뒤 다시 시험하거나, 공식 페이지에서 받을 파일을 확인하세요.";
                case "FileNameUnknown":
                    // Reached is stored as text and counts as true only when it reads "True", in
                    // any letter case.
                    if (String.Equals(c.Text("Reached"), "True", StringComparison.OrdinalIgnoreCase))
                    {
                        ways.Add("FileNameField");
                        ways.Add("Link");
                        ways.Add("OtherFile");
                        return "실제 파일에는 닿았지만 저장할 파일 이름을 알 수 없습니다. 세부 설정의 '다운로드 할때 사용할 이름 (선택)'에 저장할 이름을 입력하세요(예: GPU_Caps_Viewer.7z).";
                    }
                    ways.Add("Link");
                    ways.Add("OtherFile");
                    ways.Add("OpenPage");
                    return "링크 확인에서 실제 파일 응답을 받지 못해 받을 파일을 확인하지 못했습니다. 목록에서 실제 파일로 이어지는 링크를 고르거나, 이 페이지에 있는 실제 파일 링크를 붙여 넣으세요.";
                case "InstallerForManage":
                    // DownloadOnly is offered only when the purpose can be switched here.
                    // Otherwise the message points the user to registering again under the
                    // installer-download list.
                    if (AllowPurposeSwitch)
                    {
                        ways.Add("DownloadOnly");
                    }
                    ways.Add("Extract");
                    ways.Add("OtherFile");
                    if (!AllowPurposeSwitch)
                    {
                        return "선택한 파일은 설치 프로그램입니다. 설치 프로그램을 실행하지 않고 풀어서 쓸 수 있는지 확인하거나(확인할 때 설치 파일 하나를 격리된 임시 폴더에 받아 실행하지 않고 풀어 본 뒤 지웁니다) 다른 파일을 고르세요. 설치 파일만 받으려면 '프로그램 추가'에서 등록할 목록을 '설치판 다운로드'로 골라 새로 등록하세요.";
                    }
                    return "선택한 파일은 설치 프로그램입니다. 설치판 다운로드 목록에 등록할지, 설치 프로그램을 실행하지 않고 풀어서 쓸 수 있는지 확인할지 고르세요(확인할 때 설치 파일 하나를 격리된 임시 폴더에 받아 실행하지 않고 풀어 본 뒤 지웁니다).";
                case "HostNotAllowed":
                    // A non-empty unsafe reason means the host should not be allowed, so the Host
                    // action is left out and only other files, links or the page are offered.
                    if (_hostUnsafeReason.Length > 0)
                    {
                        ways.Add("OtherFile");
                        ways.Add("Link");
                        ways.Add("OpenPage");
                        return "실제 파일은 허용을 권하지 않는 서버(" + string.Join(", ", c.Texts("Hosts").ToArray())
                            + ")에서 제공합니다: " + _hostUnsafeReason + ". 그 서버에는 요청하지 않습니다 - 목록에서 공식 서버의 다른 파일을 고르거나, 공식 페이지에서 직접 받는 링크를 붙여 넣으세요.";
                    }
                    ways.Add("Host");
                    ways.Add("OtherFile");
                    return "실제 파일은 다른 서버(" + string.Join(", ", c.Texts("Hosts").ToArray()) + ")에서 제공합니다. 허용하기 전에는 그 서버에 요청하지 않습니다.";
                case "DedicatedSource":
                    // A provider found from the analysis takes precedence. Without one, Kind
                    // "GitHub" maps to GitHub and any other Kind, including empty, maps to
                    // SourceForge.
                    if (providerAction != null)
                    {
                        ways.Add(providerAction);
                    }
                    else
                    {
                        ways.Add(c.Text("Kind") == "GitHub" ? "GitHub" : "SourceForge");
                    }
                    ways.Add("OtherFile");
                    // When Kind is empty the provider name is used; if that is also null, string
                    // concatenation inserts nothing.
                    return "이 파일은 " + (c.Text("Kind").Length > 0 ? c.Text("Kind") : providerAction)
                        + " 출처로 받아야 합니다 (Website 방식으로는 받을 때마다 확인할 수 없음).";
                case "OtherProduct":
                    // Unsure, read as text like Reached, separates a doubtful match that the user
                    // can confirm from a plain other-product result.
                    if (String.Equals(c.Text("Unsure"), "True", StringComparison.OrdinalIgnoreCase))
                    {
                        ways.Add("ConfirmProduct");
                        ways.Add("OtherFile");
                        ways.Add("OpenPage");
                        if (c.Text("Doubt").Length > 0)
                        {
                            return "이 파일이 이 프로그램의 파일이 맞나요? 파일 이름("
                                + c.Text("Name")
                                + ")은 프로그램 이름과 다르지만 이 프로그램의 파일일 수 있습니다: " + c.Text("Doubt")
                                + ". 공식 페이지에서 확인한 뒤 [이 파일이 이 프로그램의 것임]을 누르거나 다른 파일을 고르세요(표시 이름은 그대로 둡니다).";
                        }
                        return "링크 문구는 이 프로그램을 가리키지만 파일 이름은 같은 제작사의 다른 프로그램(" + c.Text("Name")
                            + ")처럼 보입니다. 공식 페이지에서 이 파일이 이 프로그램의 것인지 확인한 뒤 [이 파일이 이 프로그램의 것임]을 누르거나 다른 파일을 고르세요.";
                    }
                    ways.Add("OtherFile");
                    return "고른 파일은 다른 프로그램(" + c.Text("Name") + ")의 것으로 보입니다.";
                case "OlderFile":
                    ways.Add("OtherFile");
                    return "고른 파일은 구판입니다 (같은 프로그램의 더 새 버전이 페이지에 있음).";
                case "Channel":
                    // Overwritten on every Channel cause, even with an empty value, so a channel
                    // from an earlier cause does not linger; UseChannel is offered only when the
                    // value is non-empty.
                    _guideChannel = c.Text("Channel");
                    if (_guideChannel.Length > 0)
                    {
                        ways.Add("UseChannel");
                    }
                    ways.Add("OtherFile");
                    ways.Add("Details");
                    return "안정판이 아닌 채널(" + ChannelLabel(c.Text("Channel")) + ")의 파일입니다. 이 채널로 등록하면 다음 확인부터 같은 자리에서 이 채널의 새 버전을 찾고, 정식판이 같은 자리에 올라오면 그 버전으로 넘어갑니다. 안정판을 원하면 다른 파일을 고르세요.";
                case "NotProgramFile":
                    ways.Add("OtherFile");
                    return "받는 파일이 프로그램 파일이 아닙니다 (" + RoleLabel(c.Text("Role")) + ").";
                case "ServedFormat":
                    ways.Add("OtherFile");
                    ways.Add("Details");
                    return "서버가 보내는 파일(" + c.Text("Served") + ")의 형식이 링크의 파일과 다릅니다.";
                case "ServedVersionConflict":
                    ways.Add("Details");
                    ways.Add("Paste");
                    ways.Add("OtherFile");
                    return "서버가 알려 준 파일 이름의 버전(" + c.Text("ServedVersion") + ")이 읽은 버전(" + c.Text("Version") + ")과 다릅니다.";
                case "ArchivePassword":
                    ways.Add("PasswordChoice");
                    // Only the exact text "False", in any letter case, means no public password
                    // was found; any other value gives the message that offers the public
                    // password.
                    return String.Equals(c.Text("Public"), "False", StringComparison.OrdinalIgnoreCase)
                        ? "암호가 걸린 압축 파일입니다. 공식 페이지에서 공개 암호를 찾지 못했으므로, 아래 '압축 파일 암호'에서 '직접 입력'을 고르고 알고 있는 암호를 넣으세요."
                        : "암호가 걸린 압축 파일입니다. 아래 '압축 파일 암호'에서 공개 암호를 쓰거나 직접 입력하세요.";
                case "BrowserOnly":
                case "ButtonNoFile":
                    ways.Add("OpenPage");
                    ways.Add("Link");
                    ways.Add("OtherFile");
                    return "이 다운로드 버튼으로는 이 프로그램이 받을 수 있는 파일에 닿지 못했습니다(브라우저에서만 받을 수 있는 파일 등). 목록에서 다른 파일을 고르거나, 공식 페이지에서 실제 파일 링크를 확인하세요.";
                case "Unsupported":
                    ways.Add("OtherFile");
                    ways.Add("Link");
                    return "이 링크가 파일에 닿는 방식(버튼·폼을 여러 번 거치는 경로)은 다음 확인 때 다시 찾을 규칙으로 만들 수 없습니다. 목록에서 다른 파일을 고르세요.";
                case "ReleasePage":
                    ways.Add("OpenPage");
                    return "입력한 페이지는 한 릴리스의 페이지입니다. 프로그램의 다운로드 페이지 주소로 다시 분석하세요.";
                case "ManualLink":
                    ways.Add("OtherFile");
                    ways.Add("Details");
                    return "붙여 넣은 링크는 이 페이지의 링크가 아니어서 다음 버전에서 다시 찾을 수 없습니다. 이 페이지에 있는 링크를 목록에서 고르세요('모든 링크 보기'를 켜면 모든 링크가 보입니다).";
                default:
                    ways.Add("RetryTest");
                    ways.Add("Details");
                    ways.Add("OtherFile");
                    // Unknown codes use the preview's first blocker text, or a general failure
                    // message when the preview has no blockers.
                    return p.Blockers.Count > 0 ? p.Blockers[0] : "시험을 통과하지 못했습니다.";
            }

            // Reached only from MultipleMatchingLinks when the file-name way does not apply; a
            // count of 0 or less is shown as "여러 개".
            ways.Add("OtherFile");
            ways.Add("Link");
            ways.Add("Method");
            return "같은 모양의 다운로드 링크가 " + (c.Int("Count") > 0 ? c.Int("Count") + "개" : "여러 개") + "라 다음 확인에서 이 파일을 구별하지 못합니다.";
        }

        /// <summary>
        /// Maps a cause code to the short name of its fix step. Codes that share a name count as
        /// one step in the order GuideByCauses shows. A null code becomes "" and gets the default
        /// name. LinkCheckFailed has a name here but no case in DescribeCause, so its message comes
        /// from that method's default branch.
        /// </summary>
        private static string CauseWords(string code)
        {
            string v = code ?? "";

            switch (v)
            {
                case "HostNotAllowed":
                    return "다운로드 서버 허용";
                case "DedicatedSource":
                    return "다른 출처";
                case "InstallerForManage":
                    return "설치 파일 처리";
                case "HtmlPage":
                case "IntermediateNoFile":
                case "IntermediateUnreadable":
                    return "실제 파일 찾기";
                case "FileNameUnknown":
                case "ServedFormat":
                    return "받을 파일 확인";
                case "MultipleMatchingLinks":
                case "AmbiguousLink":
                    return "파일 구별";
                case "VersionConflict":
                case GuideNoVersion:
                case "VersionRuleMissing":
                case "UnreadableVersion":
                case "ServedVersionConflict":
                case "RealCheckMismatch":
                case "NextVersionFailed":
                case "OlderMixFailed":
                    return "버전 확인";
                case "SavedVersionDiffers":
                    return "버전 근거 맞추기";
                case "ArchivePassword":
                    return "압축 파일 암호";
                case "ReleasePage":
                    return "다운로드 페이지 주소로 다시 분석";
                case "OtherProduct":
                case "NotProgramFile":
                case "Unsupported":
                    return "다른 파일 고르기";
                case "OlderFile":
                    return "최신 파일 고르기";
                case "Channel":
                    return "채널 정하기";
                case "BrowserOnly":
                case "ButtonNoFile":
                    return "실제 파일 링크 확인";
                case "LinkCheckFailed":
                    return "링크 다시 시험";
                case "ManualLink":
                    return "페이지에 있는 링크 고르기";
                default:
                    return "자세한 결과 확인 뒤 다시 시험";
            }
        }

        /// <summary>
        /// Expects at least one cause in p.Causes; with none, reading ordered[0] throws. Only the
        /// highest-ranked cause gets full advice and buttons, and the others appear only as later
        /// steps in the solving order.
        /// </summary>
        private void GuideByCauses(WebsiteHelperPreview p)
        {
            // A previous look's record does not carry over to a different selection.
            string selection = GuideChoiceFor();
            // Ordinal comparison, so any change in the selection key, including letter case,
            // starts a fresh tried record.
            if (!String.Equals(selection, _guideTriedFor, StringComparison.Ordinal))
            {
                _guideTried.Clear();
                _guideTriedFor = selection;
            }

            // A snapshot belongs to the selection it was taken for: when the guide is looking at
            // a different candidate than the one the snapshot was taken for, the snapshot is no
            // longer the user's settings for this decision, so it must not be offered or applied
            // as if it were.
            if (_guideSnapshot != null && !String.Equals(_guideSnapshot.ChoiceFor, selection, StringComparison.Ordinal))
            {
                _guideSnapshot = null;
            }

            // Order the causes by their severity rank, keeping the listed order among equal ranks.

            List<WebsiteHelperCause> causes = new List<WebsiteHelperCause>(p.Causes);
            // Pairs each cause with its list index because List.Sort is not stable; the index
            // tie-break keeps equal ranks in listed order. Example: A (rank 2), B (rank 1), C
            // (rank 2) sorts to B, A, C.
            List<KeyValuePair<int, WebsiteHelperCause>> ordered = new List<KeyValuePair<int, WebsiteHelperCause>>();
            for (int i = 0; i < causes.Count; i++)
            {
                ordered.Add(new KeyValuePair<int, WebsiteHelperCause>(i, causes[i]));
            }
            ordered.Sort(delegate(KeyValuePair<int, WebsiteHelperCause> a, KeyValuePair<int, WebsiteHelperCause> b)
            {
                int rank = CauseRank(a.Value.Code).CompareTo(CauseRank(b.Value.Code));
                return rank != 0 ? rank : a.Key.CompareTo(b.Key);
            });

            // The first cause's ways go into a new list, so earlier calls leave nothing behind in
            // it.
            WebsiteHelperCause firstCause = ordered[0].Value;
            List<string> firstWays = new List<string>();
            string what = DescribeCause(p, firstCause, firstWays);

            // The first cause's ways, untried ones first, without duplicates.
            List<string> raw = new List<string>();
            // Two passes build raw: untried actions first, then tried ones, each once. Example:
            // ways Paste, Method, Paste with Paste tried gives Method, Paste.
            foreach (string action in firstWays)
            {
                if (!_guideTried.Contains(action) && !raw.Contains(action))
                {
                    raw.Add(action);
                }
            }
            foreach (string action in firstWays)
            {
                if (_guideTried.Contains(action) && !raw.Contains(action))
                {
                    raw.Add(action);
                }
            }

            // Null when the cause suggested no ways; firstWayTried is then false.
            string firstWay = raw.Count > 0 ? raw[0] : null;
            bool firstWayTried = firstWay != null && _guideTried.Contains(firstWay);

            // Everything after the first way is kept for the "Others" view, including actions
            // already tried.
            _guideOtherWays.Clear();
            for (int i = 1; i < raw.Count; i++)
            {
                _guideOtherWays.Add(raw[i]);
            }

            StringBuilder text = new StringBuilder(what);

            // The order in which the other causes' fixes follow the first one.
            List<string> otherFixes = new List<string>();
            // Each other cause adds its fix name once. Names equal to the first cause's name are
            // skipped. Example: first VersionConflict, then GuideNoVersion and HostNotAllowed
            // gives "먼저 버전 확인 → 그다음 다운로드 서버 허용", because GuideNoVersion shares the name "버전 확인".
            foreach (KeyValuePair<int, WebsiteHelperCause> item in ordered)
            {
                string fix = CauseWords(item.Value.Code);
                if (!Object.ReferenceEquals(item.Value, firstCause) && fix != CauseWords(firstCause.Code) && !otherFixes.Contains(fix))
                {
                    otherFixes.Add(fix);
                }
            }
            if (otherFixes.Count > 0)
            {
                text.Append("\r\n해결 순서: 먼저 ").Append(CauseWords(firstCause.Code))
                    .Append(" → 그다음 ").Append(String.Join(" → ", otherFixes.ToArray()))
                    .Append(" (앞의 것이 풀려야 뒤의 확인을 할 수 있습니다).");
            }

            // Happens only when every suggested way has been tried, since untried ways are sorted
            // ahead of tried ones.
            if (firstWayTried)
            {
                text.Append("\r\n이 방법은 이미 시도했지만 통과하지 못했습니다 - 다른 방법도 보세요.");
            }

            // The note explains that the version page field is bypassed, so it is added only when
            // that field holds an address.
            if (firstWay == "FileNameWay")
            {
                if (_versionPageUrl.Text.Trim().Length > 0)
                {
                    text.Append("\r\n누르면: 별도 버전 페이지 대신 파일 이름에서 버전을 읽습니다 (이전 설정은 되돌릴 수 있습니다).");
                }
            }

            // The advice is kept as the main view.
            _guideMainText = text.ToString();
            // Button order: the first way, Others when more ways exist, Details unless it is
            // already the first way, and Revert when a snapshot for this selection survives.
            List<string> mainActions = new List<string>();
            if (firstWay != null)
            {
                mainActions.Add(firstWay);
            }
            if (_guideOtherWays.Count > 0)
            {
                mainActions.Add("Others");
            }
            if (firstWay != "Details")
            {
                mainActions.Add("Details");
            }
            // Revert is shown only when the snapshot is for the selection being looked at now: a
            // snapshot carried over from another candidate would undo settings that were never
            // part of this decision.
            if (_guideSnapshot != null)
            {
                mainActions.Add("Revert");
            }
            _guideMainActions = mainActions.ToArray();
            // Always starts on the main view; the Others view is reached through
            // ShowGuideWays(true).
            ShowGuideWays(false);
        }

        /// <summary>
        /// With others false, or with no other ways stored, shows the main advice. Otherwise it
        /// shows the other ways: the text names all of them, but at most three become buttons, and
        /// Main returns to the main view.
        /// </summary>
        private void ShowGuideWays(bool others)
        {
            if (!others || _guideOtherWays.Count == 0)
            {
                ShowGuideOf("Causes", _guideMainText, _guideMainActions);
                return;
            }

            List<string> actions = new List<string>();
            foreach (string action in _guideOtherWays)
            {
                // Caps the buttons at three plus Main; a fourth or later way is named in the text
                // only.
                if (actions.Count >= 3)
                {
                    break;
                }
                actions.Add(action);
            }
            actions.Add("Main");

            List<string> labels = new List<string>();
            foreach (string action in _guideOtherWays)
            {
                labels.Add(GuideActionLabel(action));
            }
            ShowGuideOf("Causes", "다른 방법: " + String.Join(" · ", labels.ToArray())
                + "\r\n원하는 방법을 누르세요 (누르기 전에는 아무것도 바꾸거나 요청하지 않습니다).", actions.ToArray());
        }

        // Takes the snapshot once, for the current decision, before the first of the guide's
        // actions changes anything - every later action keeps it, so one 되돌리기 restores the
        // user's settings as they were before the guide touched them.

        private void SaveGuideSnapshot()
        {
            // A snapshot taken for another candidate is replaced.
            string choiceFor = GuideChoiceFor();
            // An existing snapshot for the same choice is kept, so it still holds the settings
            // from before the first guide change.
            if (_guideSnapshot != null && String.Equals(_guideSnapshot.ChoiceFor, choiceFor, StringComparison.Ordinal))
            {
                return;
            }

            // Stores the trimmed URL and the selected index, which may be -1; a null regex text is
            // stored as "".
            _guideSnapshot = new GuideSnapshot
            {
                VersionPageUrl = _versionPageUrl.Text.Trim(),
                VersionChoiceIndex = _versionChoice.SelectedIndex,
                CustomRegex = _customRegex.Text ?? "",
                ChoiceFor = choiceFor
            };
        }

        // "Undo the guide's last unsaved settings change": restores the snapshot taken before
        // the first guide action changed anything, then clears it (one undo per change).
        private void RevertGuideSnapshot()
        {
            // Does nothing while busy or when there is no snapshot.
            if (_busy || _guideSnapshot == null)
            {
                return;
            }

            // The snapshot is cleared before restoring, so Revert is not offered again until a new
            // guide action saves one.
            GuideSnapshot snapshot = _guideSnapshot;
            _guideSnapshot = null;

            // Each control is assigned only when its value differs from the snapshot, so unchanged
            // controls are not reassigned.
            if (!String.Equals(_versionPageUrl.Text.Trim(), snapshot.VersionPageUrl, StringComparison.Ordinal))
            {
                _versionPageUrl.Text = snapshot.VersionPageUrl;
            }
            // The index is restored only when it is still a valid item index; a saved -1, or an
            // index beyond the current items, leaves the selection as it is.
            if (snapshot.VersionChoiceIndex >= 0 && snapshot.VersionChoiceIndex < _versionChoice.Items.Count
                && _versionChoice.SelectedIndex != snapshot.VersionChoiceIndex)
            {
                _versionChoice.SelectedIndex = snapshot.VersionChoiceIndex;
            }
            if (!String.Equals(_customRegex.Text ?? "", snapshot.CustomRegex, StringComparison.Ordinal))
            {
                _customRegex.Text = snapshot.CustomRegex;
            }

            // An evidence preview for the old settings must not remain.
            _lastPreview = null;
            _lastPreviewKey = "";
            _guideTried.Clear();
            HideGuide();
            SetStatus("이전 설정으로 되돌렸습니다 (버전이 적힌 다른 페이지 · 버전 확인 방법) · 적용하려면 다시 '시험'을 누르세요.");
            UpdateButtons();
        }

        /// <summary>
        /// True only while the guide is visible and one of its current actions is Revert.
        /// </summary>
        internal bool GuideRevertOffered => _guideShown && Array.IndexOf(_guideActions, "Revert") >= 0;

        // Which guide settings differ from the snapshot taken before the first guide action
        // changed anything.
        private string GuideChangedSettings()
        {
            // Returns "" when there is no snapshot or when the snapshot belongs to another choice.
            // Otherwise it names each changed setting; for example, a cleared page and an edited
            // regex give "버전이 적힌 다른 페이지 비움 · 버전 규칙 변경".
            GuideSnapshot snapshot = _guideSnapshot;
            if (snapshot == null || !String.Equals(snapshot.ChoiceFor, GuideChoiceFor(), StringComparison.Ordinal))
            {
                return "";
            }
            List<string> changed = new List<string>();
            string page = _versionPageUrl.Text.Trim();
            if (!String.Equals(page, snapshot.VersionPageUrl ?? "", StringComparison.Ordinal))
            {
                // The two texts separate a version page that was emptied from one that was changed
                // to another address.
                changed.Add(page.Length == 0 ? "버전이 적힌 다른 페이지 비움" : "버전이 적힌 다른 페이지 변경");
            }
            if (_versionChoice.SelectedIndex != snapshot.VersionChoiceIndex)
            {
                // Names the method now selected; with no selected item the quotes are left empty.
                changed.Add("버전 확인 방법 '" + (_versionChoice.SelectedItem == null ? "" : _versionChoice.SelectedItem.ToString()) + "'");
            }
            if (!String.Equals(_customRegex.Text ?? "", snapshot.CustomRegex ?? "", StringComparison.Ordinal))
            {
                changed.Add("버전 규칙 변경");
            }
            return String.Join(" · ", changed.ToArray());
        }

        // Only https:// and http:// addresses are opened; local files and other protocol
        // handlers are never started from here.
        internal Action<string> BrowserOpener { get; set; }

        /// <summary>
        /// Opens the page address from the URL field, after checking it through Uri.TryCreate and
        /// IsWebAddress.
        /// </summary>
        private void OpenPageInBrowser()
        {
            string text = _url.Text.Trim();
            Uri uri;
            // A relative address, one that cannot be parsed, or a scheme other than http or https
            // only gets a status message, and nothing is opened.
            if (!Uri.TryCreate(text, UriKind.Absolute, out uri) || !IsWebAddress(uri))
            {
                SetStatus("https:// (HTTPS가 없는 사이트는 http://)로 시작하는 공식 페이지 주소만 브라우저에서 엽니다.");
                return;
            }
            try
            {
                // When BrowserOpener is set it replaces the shell open, for example to open pages
                // without starting a real browser.
                if (BrowserOpener != null)
                {
                    BrowserOpener(uri.AbsoluteUri);
                }
                else
                {
                    // Both paths receive the normalized AbsoluteUri, not the raw text.
                    // The shell open passes it to the default handler for the address.
                    LogFolderOpener.ShellOpen(uri.AbsoluteUri);
                }
                // Reported after either path, and any exception from either path becomes a status
                // message instead of propagating.
                SetStatus("브라우저에서 열었습니다: " + uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                SetStatus("브라우저를 열지 못했습니다: " + ex.Message);
            }
        }

        /// <summary>
        /// Accepts null and returns false for it; the scheme must be http or https, compared
        /// without regard to letter case.
        /// </summary>
        internal static bool IsWebAddress(Uri uri)
        {
            return uri != null && uri.IsAbsoluteUri
                && (String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                    || String.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase));
        }

        // The provider helper name the analyzed page implies (SourceForge, GitHub or a saved
        // provider kind), or null when there is none.
        private string ProviderAction()
        {
            // Returns null before any analysis. Otherwise: SourceForge first, then GitHub (a
            // detected GitHub page, or a saved GitHub kind with a non-empty repository), then the
            // detail provider kind when it is non-empty.
            if (_analysisData == null)
            {
                return null;
            }
            if (ProviderIsSourceForge)
            {
                return "SourceForge";
            }
            if (_analysisData.IsGitHub
                || (String.Equals(_analysisData.ProviderKind, "GitHub", StringComparison.OrdinalIgnoreCase) && _analysisData.ProviderRepo.Length > 0))
            {
                return "GitHub";
            }

            return _detailProviderKind.Length > 0 ? _detailProviderKind : null;
        }

        /// <summary>
        /// Guide shown right after analysis, before any test. Checks run in order: no analysis
        /// hides the guide, an unreadable page offers retry, a provider page hides it, and a
        /// listing with only intermediate-page links prompts a pick. Anything else goes to
        /// GuideForVersion with no preview.
        /// </summary>
        private void GuideAfterAnalysis()
        {
            WebsiteHelperAnalysis a = _analysisData;
            if (a == null)
            {
                HideGuide();
                return;
            }
            string providerAction = ProviderAction();

            // When a provider is known it is offered as a third button next to Retry and OpenPage.
            if (String.Equals(a.Kind, "Unavailable", StringComparison.OrdinalIgnoreCase))
            {
                ShowGuide("페이지를 읽지 못했습니다." + (a.Issues.Count > 0 ? " (" + a.Issues[0] + ")" : "")
                    + "\r\n지금 할 수 있는 일: 주소가 맞는지 확인하고 다시 시도하거나, 브라우저에서 공식 페이지를 직접 확인하세요."
                    + (providerAction != null ? " 확인된 다른 출처도 있습니다." : ""),
                    providerAction != null ? new[] { "Retry", "OpenPage", providerAction } : new[] { "Retry", "OpenPage" });
                return;
            }

            // A provider page gets no page-listing guide.
            if (a.IsProviderPage)
            {
                HideGuide();
                return;
            }

            // Applies only when not VersionOnly, the page has no file links but has page choices,
            // and nothing is selected yet.
            if (_purposeNow != "VersionOnly" && a.FileCount == 0 && HasPageChoices(a) && SelectedCandidate() == null)
            {
                ShowGuide("이 페이지에는 파일 링크가 없고 다운로드 안내 화면으로 가는 링크만 있습니다.\r\n지금 할 수 있는 일: 목록에서 원하는 링크를 골라 '시험'하면 그 화면에서 파일을 찾습니다. 찾지 못하면 다운로드 버튼의 링크를 붙여 넣으세요.",
                    providerAction != null ? new[] { "Link", providerAction } : new[] { "Link" });
                return;
            }

            GuideForVersion(null);
        }

        /// <summary>
        /// With p null, advice comes from the selected candidate alone; with p, it comes from the
        /// test result. Version conflicts are checked before a missing version, and the guide is
        /// hidden when neither applies. A selected entry past the built-in version choices counts
        /// as a phrase rule, and it waits for a preview.
        /// </summary>
        private void GuideForVersion(WebsiteHelperPreview p)
        {
            // VersionOnly without a preview gets no guide.
            if (_purposeNow == "VersionOnly" && p == null)
            {
                HideGuide();
                return;
            }

            WebsiteHelperCandidate selected = SelectedCandidate();
            bool manual = _manualHref.Text.Trim().Length > 0;
            // A phrase rule without a preview yet stays quiet.
            bool phrase = _phraseRule != null && !(_versionChoice.SelectedIndex < VersionChoiceValues.Length);

            // Without a preview or a selection, an empty list is used, so no conflict advice
            // appears.
            List<string> conflicts = p != null ? p.Conflicts : (selected != null ? selected.Conflicts : new List<string>());
            // Before a test, a pasted manual link or the lack of a selection never counts as a
            // missing version.
            bool noversion = p != null
                ? p.Version.Length == 0
                : (selected != null && !manual && selected.Version.Length == 0);
            if (phrase && p == null)
            {
                HideGuide();
                return;
            }

            if (conflicts.Count > 0)
            {
                // VersionOnly has no download method, so it offers picking a statement and pasting
                // instead of Method and Paste.
                if (_purposeNow == "VersionOnly")
                {
                    ShowGuide("서로 다른 버전이 표시되어 자동으로 고르지 못했습니다: " + String.Join(", ", conflicts.ToArray())
                        + ".\r\n지금 할 수 있는 일: 목록에서 이 프로그램의 버전 문구를 고르거나, 버전 문구를 붙여 넣으세요.",
                        new[] { "PickStatement", "Paste" });
                    return;
                }
                ShowGuide("서로 다른 버전이 표시되어 자동으로 고르지 못했습니다: " + String.Join(", ", conflicts.ToArray())
                    + ".\r\n지금 할 수 있는 일: 버전 확인 방법을 직접 고르거나, 이 프로그램의 버전 문구를 붙여 넣으세요.",
                    new[] { "Method", "Paste" });
                return;
            }

            if (noversion)
            {
                // With no preview, ShowNoVersionGuide also receives null, even when p was given.
                ShowNoVersionGuide(null);
                return;
            }

            HideGuide();
        }
    }
}
