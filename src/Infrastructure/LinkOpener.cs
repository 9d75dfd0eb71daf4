using System;
using System.Collections.Generic;
using System.Threading;

namespace PortableManager.App.Infrastructure
{
    // 활성 링크를 "열기" 단축에 맞춰 한 번에 엽니다 (v1.4.4). 30개 이상은 호출부(MainForm)가 한 번 묻습니다.
    //  - 링크가 아니거나 http(s) 가 아니면 건너뜀(설치·변경 없음, 탐색기 방침). 한 건 실패해도 나머지는 계속.
    //  - 각 표시는 앞선 표시가 끝나기를 기다리지 않음 — 짧은 호출 뒤 다음 표시.
    //      (Process 호출 자체는 창이 뜨는 동안/디버거에 막혀도 곧 돌아오고, 표시 시작 순서는 목록 순서 그대로.)
    internal static class LinkOpener
    {
        // 이 개수 이상이면 호출부가 묻습니다.
        public const int ConfirmFrom = 30;

        // 확인 문구·창 제목은 이 클래스가 가짐.
        public const string ConfirmTitle = "링크 열기";
        public static string ConfirmText(int count)
        {
            return "30개 이상의 링크가 열리게 됩니다. 계속하시겠습니까?\r\n\r\n"
                 + "열 링크: " + count + "개";
        }

        public static bool NeedsConfirm(int count)
        {
            return count >= ConfirmFrom;
        }

        // 시험용: 실제로 여는 대신 URL 을 받는 자리. null 이면 브라우저를 띄움. 값은 OpenAll 호출 시점에 읽음.
        internal static Action<string> OpenOverride = null;

        // 시험용: 표시 사이 쉬는 시간(밀리초).
        internal static int PauseMilliseconds = 120;

        // 활성 링크를 목록 순서대로 엽니다 (스냅샷 기준 — 여는 도중 목록이 바뀌어도 빠지지 않음).
        // cancel 에는 닫힘(Closing)과 최소화를 함께 넘깁니다.
        // 반환값: '열기 실패 목록'(이름 - 사유). 비어 있으면 모두 열린 것.
        public static List<string> OpenAll(IList<LinkItem> snapshot, CancellationToken cancel)
        {
            var failures = new List<string>();
            if (snapshot == null) return failures;

            for (int i = 0; i < snapshot.Count; i++)
            {
                if (cancel.IsCancellationRequested)
                {
                    // One entry covers every unopened link, the current one included: 5 links
                    // cancelled at index 2 gives 3.
                    failures.Add("(나머지 " + (snapshot.Count - i) + "개 - 중지됨)");
                    break;
                }
                LinkItem it = snapshot[i];
                string url, why;
                // The continue also skips the pause below, so an invalid address costs no wait.
                if (!LinkStore.TryCheckUrl(it.Url, out url, out why)) { failures.Add(it.Name + " - " + why); continue; }
                try
                {
                    // Read once so the null check and the call use the same delegate.
                    Action<string> over = OpenOverride;
                    if (over != null)
                    {
                        over(url);
                    }
                    else
                    {
                        // 표준 기본 브라우저. 프로세스가 바로 끝나도 창만 뜨면 성공이므로, 기다리지 않고 버림.
                        LogFolderOpener.ShellOpen(url);
                    }
                }
                catch (Exception ex) { failures.Add(it.Name + " - " + ex.Message); }

                // No pause after the last link; zero or a negative value turns pausing off.
                if (i < snapshot.Count - 1 && PauseMilliseconds > 0) Thread.Sleep(PauseMilliseconds);
            }
            return failures;
        }
    }
}
