/*
 * Switches a website list to installer download-only mode and adds extra allowed hosts, then
 * re-runs the dialog's test so the preview reflects the change. Both methods return early while
 * _busy is set. Both end by awaiting TestAsync. ApplyHost clears the cached preview first, so the
 * next test fetches it again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Controls
{
    internal sealed partial class WebsiteHelperDialog : ThemedDialog
    {
        // 이 목록을 '설치판 다운로드'(설치하지 않고 확인·저장만) 목적으로 돌리고 다시 시험한다.
        private async Task ChooseDownloadOnlyAsync()
        {
            // Ignoring clicks while busy keeps a second test from starting over one already
            // running.
            if (_busy) return;
            // Already an installer list, so only the choice changes and no confirmation is asked
            // before retesting.
            if (_purposeNow == "Installer")
            {
                _installerChoice = "DownloadOnly";
                await TestAsync();
                return;
            }
            // 목적을 바꿀 수 없는 목록은 이 화면에서 고치지 않는다.
            if (!AllowPurposeSwitch)
            {
                MessageBox.Show(this, "이미 등록된 프로그램의 목록은 이 화면에서 바꾸지 않습니다.\r\n" +
                                "설치 파일만 받으려면 '프로그램 추가'에서 '등록할 목록'을 '설치판 다운로드'로 골라 새로 등록하세요.",
                    "Website 설정 도우미", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!Confirm("이 프로그램을 '설치판 다운로드' 목록으로 등록할까요?\r\n\r\n" +
                         "설치하지 않고 버전 확인과 설치 파일 저장만 합니다(받은 설치 파일은 실행하지 않음). " +
                         "프로그램 관리 목록에는 들어가지 않으며, '프로그램 추가'를 누르기 전까지는 반영되지 않습니다.")) return;
            // Purpose and choice are both set before the retest so it runs under the new list
            // type.
            _purposeNow = "Installer";
            _installerChoice = "DownloadOnly";
            await TestAsync();
        }

        private async Task<bool> ApplyHost()
        {
            if (_busy) return false;
            // Version-only lists take no extra hosts; false tells the caller no test ran.
            if (_purposeNow == "VersionOnly") return false;
            var input = (_hostInput.Text ?? "").Trim();
            List<string> hosts;
            // An empty box with pending hosts reuses them. For example, input "" with pending
            // [a.com] gives hosts [a.com], which is later removed from _pendingHosts.
            if (input.Length == 0 && _pendingHosts.Count > 0)
            {
                // 적어 둔 서버 목록을 같이 보낸다 — 적어 둔 서버가 남지 않게 허용
                // 목록으로 옮긴다.
                hosts = new List<string>(_pendingHosts);
            }
            else
            {
                string message;
                if (!WebsiteHostInput.TryParse(input, out hosts, out message))
                {
                    SetStatus("서버를 허용하지 않았습니다: " + message);
                    UpdateHostNote();
                    _hostInput.Focus();
                    return false;
                }
            }
            var acceptedNow = new List<string>();
            foreach (var acceptedHost in hosts)
            {
                // Duplicates are skipped so _extraHosts keeps each host once, while hosts still
                // lists all of them for the status text.
                if (_extraHosts.Contains(acceptedHost)) continue;
                _extraHosts.Add(acceptedHost);
                acceptedNow.Add(acceptedHost);
            }
            _hostInput.Text = "";
            foreach (var acceptedHost in hosts) _pendingHosts.Remove(acceptedHost);
            // Hosts [a.com, b.com] become "a.com, b.com".
            _hostAllowedNow = string.Join(", ", hosts.ToArray());
            // 허용 서버가 달라지면 이전 미리보기는 없앤다(새 확인에서 다시 받기).
            _lastPreview = null;
            _lastPreviewKey = "";
            UpdateHostList();
            UpdateHostNote();
            UpdateButtons();
            bool analysisOnly = _purposeNow == "VersionOnly";
            // With no analysis data, or no chosen file link, there is nothing to test yet, so the
            // host stays accepted but unsaved.
            if (_analysisData == null || (!analysisOnly && CurrentHref().Length == 0))
            {
                SetStatus("서버 " + _hostAllowedNow + "을(를) 이 프로그램의 허용 목록에 넣었습니다 " +
                    "(저장 전) · 받을 파일을 고르고 '시험'을 누르세요.");
                // 미리보기 연결이 없는 동안에는 변수를 빈 상태로 돌려 둔다.
                _hostAllowedNow = "";
                return false;
            }
            // The retest's result is passed back unchanged.
            return await TestAsync();
        }
    }
}
