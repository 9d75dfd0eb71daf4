/*
 * Event handlers and static helpers for the app editor control. The helpers convert stored
 * settings (lists and values read through EngineData) to and from editor text and combo-box
 * choices. They also supply tooltip help text by field caption. Most handlers pass the event on to
 * one method of the control: layout, preview, summary or save-gate refresh. Many of them first
 * check `_loadingValues`, so filling fields from code does not cause refreshes or overwrite
 * remembered choices. The Website version-rule preview is debounced through `_websiteRuleTimer`:
 * text changes restart it, and the tick runs the preview once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PortableManager.App.Engine;

namespace PortableManager.App.Controls {
    public sealed partial class AppEditorControl : UserControl {
        /// <summary>
        /// Help text for an option, looked up by its caption. Returns an empty string
        /// for captions without help.
        /// </summary>
        private static string GetOptionHelpText(string caption) {
            // The match is an exact, case-sensitive string comparison, so a caption only gets help
            // if its label text is spelled exactly as one of these cases. Some captions are shared
            // constants, which keeps the label and its help key identical.
            switch (caption) {
                case "분류":
                    return "프로그램 목록에서 묶어 보여줄 분류입니다. 기본 분류를 선택하거나 직접 이름을 입력할 수 있습니다.";
                case "다운로드 출처":
                    return "이 프로그램의 최신 버전과 받을 파일을 확인하는 곳입니다(예: GitHub, WinGet, Website). 출처에 따라 아래에 보이는 세부 설정 칸이 달라집니다.";
                case "표시 이름":
                    return "프로그램 목록에 보이는 이름입니다. 같은 이름은 두 번 등록할 수 없고, 기본 설치 폴더 이름(예: Apps\\Brave)과 여러 프로그램을 한 번에 업데이트하는 순서에도 쓰입니다. 다운로드 출처의 패키지 이름과 달라도 됩니다.";
                case "Scoop 패키지 이름 (manifest)":
                    return "Scoop Bucket 안에서 이 프로그램을 가리키는 manifest 이름입니다(.json 제외, 예: dont-sleep). 목록에 보이는 '표시 이름'과 달라도 됩니다.";
                case "설치 경로":
                    return "프로그램 파일을 설치하고 업데이트할 폴더입니다. 상대경로는 Portable Manager 폴더 기준이며(예: Apps\\Brave), 상대경로로 두면 Portable Manager 폴더째 다른 곳으로 옮겨도 그대로 쓸 수 있습니다.";
                case "설치 방식":
                    return "다운로드 받은 파일을 어떻게 처리할지 정합니다. 대부분은 Auto(기본값)를 사용합니다.\r\n"
                         + "'압축 해제 ( 반디집 / 7-Zip으로 해제 )'은 확장자와 관계없이 압축 해제를 시도하고, Innounp · lessmsi는 그 도구로 설치 파일을 실행하지 않고 풉니다. '단일 파일'은 해제하지 않고 그대로 복사합니다.\r\n"
                         + "Chocolatey에서는 패키지(.nupkg)에서 선택한 내부 파일에 이 설정이 적용됩니다.\r\n"
                         + "?를 누르면 자세한 도움말 창이 열립니다.";
                case "파일 선택 규칙 (여러 개는 한 줄씩)":
                    return "GitHub 릴리스에서 받을 파일을 고르는 규칙입니다. 규칙 하나는 파일 하나와만 맞아야 하며(여러 개와 맞으면 '여러 파일 중 파일명 버전이 가장 높은 항목 선택'을 켜지 않는 한 업데이트가 멈춤), 여러 파일이 모두 필요하면 한 줄에 하나씩 입력하세요. (이 칸에서는 Enter가 줄바꿈입니다)";

                case "종료할 프로세스 이름":
                    return "업데이트 전에 닫을 프로그램의 실행 파일 이름입니다. 예: brave 또는 brave.exe. 설치 폴더에서 실행 중인 것만 닫으며, 바로 닫히지 않으면 강제로 종료합니다.\r\n"
                         + "설치 반영 방식이 '빠른 덮어쓰기'일 때 비워 두면 닫지 않고 진행합니다('안전 교체 및 자동 복구'와 클린 설치는 이름과 관계없이 설치 폴더에서 실행 중인 프로그램을 닫음).";
                case "클린 설치":
                    return "켜면 업데이트할 때 설치 폴더를 새 버전 파일로 통째로 바꿉니다. 새 버전에 없는 기존 파일(설정·직접 추가한 파일 등)은 남지 않으므로 지킬 항목은 '보존 항목 관리'에 넣으세요. 새 파일 준비를 마친 뒤 교체하며, 설정에서 '빠른 덮어쓰기'를 골라도 안전 교체로 진행합니다.";
                case "압축 해제 후 하위 폴더 1단 올리기":
                    return "압축을 풀었을 때 내부에 폴더가 하나만 있고 실제 프로그램 파일이 그 안에 들어 있는 배포본에서, 그 폴더의 내용을 한 단계 위로 올립니다. PortableApps 출처는 저장하면 항상 켜집니다.";
                case PromoteFolderCaption:
                    return "켜면 압축을 푼 배포 파일(1단 올리기 뒤)에서 '올릴 폴더' 안의 파일과 폴더를 설치 폴더 바로 아래에 놓습니다. 예: FFmpeg의 bin을 고르면 ffmpeg.exe가 설치 폴더 바로 아래에 옵니다. 다른 파일과 폴더는 그대로 두며, 압축을 푼 배포 파일의 맨 위에 같은 이름이 이미 있거나 그 폴더가 없으면 설치 폴더를 건드리지 않고 멈춥니다.";
                case "올릴 폴더":
                    return "압축을 푼 폴더(1단 올리기 뒤) 기준의 상대 경로입니다(예: bin, app\\x64\\bin). [폴더 선택]을 누르면 이번 배포 파일을 받아 풀어 본 폴더 목록에서 고를 수 있습니다(저장 · 설치는 하지 않음). 이름 앞의 공백도 이름의 일부입니다.";
                case ExtractExtraCaption:
                    return ExtractExtraHelp;
                case "보존 항목 관리":
                    return "업데이트할 때 남겨 둘 파일이나 폴더를 지정합니다. 설치 폴더 안의 이름이나 하위 경로를 넣으며(예: settings.ini), 새 버전에 같은 이름이 있어도 덮어쓰지 않고 클린 설치 때도 지우지 않습니다. 목록은 이 버튼을 눌러 확인·수정합니다.";
                case "삭제 항목 관리":
                    return "업데이트·설치가 끝난 뒤 제거할 설치 폴더 내부의 상대경로입니다. 보존 항목과 같은 경로를 동시에 지정하지 마세요. 목록은 이 버튼을 눌러 확인·수정합니다.";
                case "파일 이름 자동 변경 설정":
                    return RenameHelp;
                case "중복 파일 처리 설정":
                    return "받은 파일 안에 같은 경로로 풀리는 내용이 다른 파일이 있을 때 고른 후보(SHA-256)를 이 프로그램에만 저장한 목록입니다. 여기서는 확인하고 지울 수 있습니다. 다시 고르려면 도우미의 EXE 추출 시험을 하거나 업데이트할 때 묻는 창에서 고르세요. 그 경로의 항목을 모두 빼려면 삭제 항목에 넣습니다(풀기 전에 뺌).";
                case "파일 선택 규칙 방식":
                    return "'파일 선택 규칙'을 어떤 방식으로 쓸지 고릅니다. 보통은 '와일드카드'를 쓰고 버전처럼 바뀌는 부분만 *로 바꾸면 됩니다. '정규식'은 정규식을 직접 작성해야 할 때만 고르세요.";
                case "제외할 파일 규칙":
                    return "선택 규칙에는 맞지만 받지 않을 파일을 제외합니다. 예: arm64|mac 처럼 여러 제외 키워드를 | 로 구분할 수 있습니다.";
                case "버전 읽기 규칙":
                    return VersionRuleHelp;
                case "버전 범위":
                    return VersionRangeHelp;
                case "버전 근거":
                    return GitHubVersionSourceHelp;
                case "FileHorse 버전 읽기 규칙":
                    return "FileHorse 페이지에 적힌 최신 버전을 읽는 규칙(정규식)입니다. 버전 부분은 (?<version>...)으로 표시하며, 보통 '페이지 주소로 자동 설정'이 채웁니다. '공식 다운로드 링크 규칙'에 버전 부분이 있으면 그 버전이 우선합니다.";
                case "프리릴리스 포함":
                    return "정식 버전뿐 아니라 beta·RC 같은 시험판도 확인합니다.";
                case "여러 파일 중 파일명 버전이 가장 높은 항목 선택":
                    return "한 규칙에 여러 파일이 맞을 때 파일 이름의 버전이 가장 높은 파일을 고릅니다. 켜면 버전도 릴리스 태그 대신 고른 파일 이름에서 읽습니다.";
                case "낮은 버전 설치 허용":
                    return DowngradeHelp;
                case ProgramPatchCaption:
                    return ProgramPatchHelp;
                case "exe 내부 버전 사용":
                    return "켜면 설치한 EXE 파일의 버전 정보를 읽어 '현재 버전'으로 기록합니다. 다운로드 출처의 버전 표기와 실제 프로그램 버전이 다를 때 쓰며, 프로그램 관리 목록에서만 적용됩니다.";

                case "버전 확인 EXE 상대경로":
                    return VersionExeHelp;
                case "GitHub 저장소":
                    return "버전과 받을 파일을 확인할 GitHub 저장소입니다. owner/repo 형식(예: brave/brave-browser)이나 GitHub 주소를 넣으세요.";
                case "프로그램 ID":
                    return "WinGet · Chocolatey에서 이 프로그램을 가리키는 패키지 ID입니다(예: WinGet Brave.Brave · Chocolatey sumatrapdf.portable). 철자까지 정확히 같아야 하며, 검색으로 추가하면 자동으로 채워집니다.";
                case "아키텍처":
                    return "받을 파일의 CPU 종류(x64 · x86 · arm64 등)를 고릅니다. WinGet의 '자동'은 이 PC에 맞는 파일을 WinGet이 고르게 하며, Scoop은 고른 종류(기본 x64)의 파일을 받습니다.";
                case "설치 파일 형식":
                    return "WinGet에 같은 버전의 설치 파일이 여러 형식(ZIP · MSI · EXE 등)으로 있을 때 받을 형식을 고릅니다. 보통은 '자동'으로 두세요. 고른 형식의 파일이 없으면 다운로드하지 못합니다.";
                case "설치 범위":
                    return WinGetScopeHelp;
                case "언어/로캘":
                    return "WinGet에 언어별 설치 파일이 따로 있을 때 받을 언어를 지정합니다. 예: ko-KR. 보통은 비워 두세요.";
                case "Bucket":
                    return "Scoop manifest가 들어 있는 Bucket 이름입니다. 예: main, extras. 통합 검색으로 추가하면 자동으로 정해집니다.";
                case "Bucket 저장소":
                    return "Bucket의 GitHub 저장소(owner/repo)입니다. 비워두면 알려진 Bucket(main, extras, versions 등)의 기본 저장소를 씁니다. Bucket과 맞지 않는 저장소를 지정하면 manifest를 찾지 못해 버전 확인과 업데이트가 실패할 수 있습니다.";
                case "프로그램 폴더 이름":
                    return "PortableApps.com 패키지가 올라오는 SourceForge 'portableapps' 프로젝트의 폴더 이름입니다. 예: Notepad++ Portable. 검색으로 추가하면 자동으로 채워집니다.";
                case "파일 이름 접두어":
                    return "PortableApps.com 패키지 파일 이름에서 버전 앞부분입니다. 예: NotepadPlusPlusPortable_8.6.2.paf.exe의 NotepadPlusPlusPortable. 폴더에서 이 이름으로 시작하는 패키지 중 버전이 가장 높은 것을 고릅니다.";
                case "온라인 설치형 패키지 허용":
                    return "PortableApps의 online installer 형식 패키지도 버전 확인 후보로 허용합니다. 온라인 설치형은 설치 중에 프로그램을 따로 내려받으므로, 설치 프로그램을 실행하지 않는 이 프로그램에서는 설치하지 않고 이유를 알립니다. 일반 오프라인 패키지를 쓰세요.";
                case "프로젝트 주소 또는 ID":
                    return "SourceForge 프로젝트 주소 또는 프로젝트 ID입니다. 프로젝트 파일 목록과 최신 버전을 조회하는 기준입니다.";
                case "프로젝트 하위 경로":
                    return "SourceForge 프로젝트 파일 목록에서 받을 파일을 찾을 폴더 경로입니다(예: KeePass 2.x). 비워 두면 파일 목록의 맨 위 폴더를 봅니다. 보통 '후보에서 파일 선택'이 채웁니다.";
                case "다운로드 파일 규칙":
                    return "받을 파일 이름 전체와 맞아야 하는 정규식입니다. 파일 이름에서 버전을 읽으므로 버전 부분을 (?<version>...)으로 표시하세요(Website에서 버전을 페이지 본문에서 읽을 때는 없어도 됨). 예: tool-(?<version>[0-9.]+)-win64\\.zip · 보통 파일 후보를 고르면 자동으로 채워집니다.";
                case "폴더 버전 읽기 규칙":
                    return "버전마다 폴더가 따로 있을 때(예: 2.57/) 가장 높은 버전 폴더를 찾는 정규식입니다. 폴더 이름 전체와 맞아야 하고 버전 부분은 (?<version>...)으로 표시합니다. 비워 두면 '프로젝트 하위 경로' 폴더의 파일만 봅니다.";
                case "다운로드 페이지 주소":
                    return "받을 파일의 링크가 있는 공식 페이지 주소입니다(버전 확인 전용은 버전을 읽을 페이지). https://로 시작해야 하며, HTTPS가 없는 사이트만 http:// 주소를 넣을 수 있습니다. http:// 항목은 링크가 바뀌지 않았는지 보장하지 못하고, 다운로드를 허용할 서버 범위는 그대로입니다.";
                case "버전 확인 페이지 주소 (선택)":
                    return "버전이 다운로드 페이지가 아닌 다른 공식 페이지(소식 · 변경 기록 등)에만 적혀 있을 때 그 페이지 주소입니다(https://, HTTPS가 없는 사이트는 http://). 비워 두면 다운로드 페이지에서 버전을 찾습니다.\r\n'버전 찾기 방식'이 '페이지 본문에서 추출'일 때(버전 확인 전용은 항상)만 쓰며, 버전을 읽을 때만 열고 다운로드를 허용할 서버 범위는 넓히지 않습니다. '버전 찾기 규칙'은 Website 설정 도우미에서 이 페이지의 버전 문구를 고르면 만들어집니다. 페이지에 적힌 버전이며, 받은 파일 안의 버전을 확인한 것은 아닙니다.";
                case "필요 폴더 생성":
                    return CreateFoldersHelp;
                case "압축 파일 암호":
                    return ArchivePasswordHelp;
                case "암호 입력":
                    return "직접 입력한 암호를 새로 정하거나 바꿀 때만 입력합니다. 비워 두면 저장된 암호를 그대로 씁니다. 입력한 암호는 화면에 보이지 않고 저장 때 보호됩니다.";

                case "다운로드 저장 폴더":
                    return "받은 설치 파일을 저장할 폴더입니다(상대경로는 Portable Manager 폴더 기준, 예: Installers). 여러 항목이 같은 폴더를 써도 되며, 같은 이름의 파일이 있으면 덮어쓰지 않고 '이름 (2)'로 저장합니다. Portable Manager 폴더 자체나 그 안의 설정·로그·백업·임시 폴더, '프로그램 관리' 프로그램의 설치 폴더와 겹치는 곳은 쓸 수 없고, 받은 설치 파일은 실행하지 않습니다.";
                case "버전 없이 파일만 받기":
                    return "버전을 읽거나 비교하지 않고, 고른 설치 파일을 그대로 받습니다. 파일 이름에 버전이 없고 늘 같은 주소인 설치 파일에 씁니다.";
                case "다운로드를 허용할 서버":
                    return "파일을 실제로 내려받는 서버의 정확한 이름입니다(예: files.example.org · 여러 개는 ;로 구분). 다운로드 페이지의 서버는 자동으로 허용되며, 다운로드 중 거쳐 가는 다른 서버도 모두 여기 있어야 합니다. https:// · 경로 · *는 넣지 않으며, 목록에 없는 서버나 IP · 내부망 주소로 이동하면 요청하기 전에 멈춥니다.";
                case "버전 찾기 방식":
                    return "최신 버전을 어디에서 읽을지 고릅니다. '파일명에서 추출'은 받을 파일 이름의 버전(다운로드 파일 규칙의 (?<version>...) 부분)을 읽고, '페이지 본문에서 추출'은 파일 이름에 버전이 없을 때 페이지에 적힌 'Version 2.52.7' 같은 문구를 '버전 찾기 규칙'으로 읽습니다.";
                case "버전 찾기 규칙":
                    return "페이지에 적힌 버전 문구에서 버전 숫자를 읽는 정규식입니다. 버전 부분을 (?<version>...)으로 표시해야 합니다.\r\n보통 Website 설정 도우미(또는 '다운로드 후보에서 선택')가 페이지의 실제 표기를 보고 만들어 줍니다. 고치면 마지막으로 읽은 페이지에 다시 적용해 바로 아래 '현재 감지 버전'에 보여 줍니다(다시 요청하지 않음).\r\n예: Version\\s*[:\\-]?\\s*v?(?<version>[0-9.]+)";
                case "다운로드 링크의 글자":
                    return "페이지에서 누르는 다운로드 링크(버튼)에 보이는 글자입니다. 예: Download Windows 64-bit ZIP. 대소문자와 공백 수는 따지지 않지만 글자 전체가 같아야 맞습니다(일부 단어만 넣으면 맞지 않음).\r\n링크 조건 칸(다운로드 파일 규칙 · 링크의 글자 · 주소의 항목 · 다운로드 주소 조건)은 모두 채울 필요가 없고, 입력한 조건을 모두 만족하는 링크를 고릅니다. 도우미가 채운 값은 그대로 써도 됩니다.";
                case "주소의 항목 이름":
                    return "다운로드 주소의 ? 뒤에 있는 항목의 이름입니다.\r\n예: https://example.org/download.php?file=tool-x64.zip&id=123 에서 항목 이름 file 의 값은 tool-x64.zip, 항목 이름 id 의 값은 123 입니다.\r\n파일 이름뿐 아니라 id 같은 번호 항목일 수도 있습니다. 보통 도우미가 채웁니다.";
                case "주소 항목의 값 조건":
                    return "앞 칸(주소의 항목 이름)에 들어가는 값이 맞아야 하는 조건입니다. 예: tool*-x64.zip.\r\n* 는 여러 글자, ? 는 한 글자를 뜻합니다. 대소문자는 구분하지 않고 값 전체가 맞아야 합니다. id=123 처럼 파일 이름이 아닌 값도 조건으로 쓸 수 있습니다.";
                case "다운로드 주소 조건 (고급)":
                    return "링크의 전체 주소(href)와 일치해야 하는 정규식입니다. 위 칸의 * ? 와일드카드와는 다른 방식입니다.\r\n일반 사용자는 도우미가 만든 값을 그대로 쓰면 되고, 정규식을 새로 작성할 필요는 없습니다.";
                case DownloadFileNameCaption:
                    return DownloadFileNameHelp;
                case "FileHorse 페이지 주소":
                    return "FileHorse의 해당 프로그램 페이지 주소입니다. FileHorse에서 프로그램·최신 버전을 확인하고, 실제 파일은 제작사 공식 사이트에서 받습니다.";
                case "공식 다운로드 페이지":
                    return "실제 파일을 받는 제작사 공식 다운로드 페이지입니다(FileHorse에서는 프로그램과 최신 버전만 확인합니다).";
                case "공식 다운로드 링크 규칙":
                    return "공식 다운로드 페이지에서 받을 파일 링크의 주소 전체와 맞아야 하는 정규식입니다. 맞는 링크가 정확히 하나여야 하며, 주소에 버전이 있으면 그 부분을 (?<version>...)으로 표시합니다(이 버전이 FileHorse 표시 버전보다 우선). 보통 '페이지 주소로 자동 설정'이나 '후보에서 파일 선택'이 채웁니다.";
                case "공식 다운로드 허용 호스트":
                    return "공식 다운로드 페이지의 서버 말고도 파일을 받아도 되는 서버 이름입니다(예: files.example.org · 여러 개는 ;로 구분). 공식 다운로드 페이지의 서버는 자동으로 허용되며, 목록에 없는 서버로는 받지 않습니다.";
                case "저장할 파일 이름":
                    return "다운로드한 파일을 내 컴퓨터에 저장할 이름입니다. 보통은 비워 두세요(링크 주소의 파일 이름을 씀). 링크 주소에서 파일 이름을 알 수 없을 때만 입력하세요. 예: tool.zip";
                case "패키지 내부 파일 경로":
                    return "Chocolatey nupkg 안에서 실제로 설치에 사용할 파일 또는 압축 파일의 상대경로입니다. 이 파일을 어떻게 처리할지는 '설치 방식'으로 정합니다.";
                case "설치된 Chocolatey CLI가 있으면 메타데이터 조회에 우선 사용":
                    return "켜 두면(기본값) 이 PC에 Chocolatey(choco)가 설치돼 있을 때 최신 버전을 choco로 먼저 조회합니다. 끄거나 choco가 없거나 조회에 실패하면 Chocolatey 사이트에서 패키지를 받아 버전을 확인합니다. 어느 쪽이든 설치 스크립트는 실행하지 않습니다.";
            }
            // Unknown captions fall through to the empty string, so callers can treat a
            // zero-length result as "no help for this field".
            return "";
        }

        /// <summary>
        /// Removes carriage returns, splits on line feeds, trims each line, drops blank lines and
        /// removes case-insensitive duplicates, keeping the first spelling. For example, "a\r\n A
        /// \r\n\r\nb" gives ["a", "b"], because " A " trims to "A" and matches "a". Null input
        /// gives an empty array.
        /// </summary>
        private static string[] Lines(string text) {
            return (text ?? "").Replace("\r", "").Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Copies the non-blank items as strings without trimming them, so leading or trailing
        /// spaces in a path stay part of the value. ListValues trims instead. Duplicates are kept,
        /// and a null list gives an empty list.
        /// </summary>
        private static List<string> PathListValues(IList list) {
            var result = new List<string>();
            if (list == null) return result;
            // Each item goes through Convert.ToString, so non-string entries become text. Null and
            // whitespace-only entries are skipped.
            foreach (var item in list) {
                var value = Convert.ToString(item);
                if (!String.IsNullOrWhiteSpace(value)) result.Add(value);
            }
            return result;
        }

        /// <summary>
        /// Turns path values into an array for storage. Blank entries are dropped and
        /// case-insensitive duplicates are removed, keeping the first spelling. Values are not
        /// trimmed, so " bin" and "bin" stay distinct. Null input gives an empty array.
        /// </summary>
        private static string[] PathListArray(IEnumerable<string> values) {
            return (values ?? Enumerable.Empty<string>())
                .Where(x => !String.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Same filtering as PathListValues, but each kept value is trimmed. Use this for values
        /// where surrounding spaces carry no meaning.
        /// </summary>
        private static List<string> ListValues(IList list) {
            var result = new List<string>();
            if (list == null) return result;
            foreach (var item in list) {
                var value = Convert.ToString(item);
                if (!String.IsNullOrWhiteSpace(value)) result.Add(value.Trim());
            }
            return result;
        }

        /// <summary>
        /// Reads a rule setting that is either a single value or a list of values.
        /// List entries are joined one per line. The fallback covers an empty list,
        /// an empty value and a missing setting.
        /// </summary>
        private static string RuleText(IDictionary<string, object> data, string key, string fallback) {
            // The list form is checked first. When the setting is a list, its single-value form is
            // never consulted, even if the list holds only blank entries.
            var list = EngineData.List(data, key);
            if (list != null) {
                // For example, a list of "a", "" and "b" becomes "a" and "b" on separate lines. A
                // list with only blank entries joins to an empty string and yields the fallback.
                var joined = JoinLines(list);
                if (!String.IsNullOrWhiteSpace(joined)) return joined;
                return fallback;
            }
            var value = EngineData.String(data, key, fallback);
            // A value that is only whitespace is treated as absent, so the fallback is returned
            // instead of blank text.
            if (!String.IsNullOrWhiteSpace(value)) return value;
            return fallback;
        }

        /// <summary>
        /// Items are not trimmed, blank items are skipped and the separator is Environment.NewLine.
        /// A null list gives an empty string.
        /// </summary>
        private static string JoinLines(IList list) {
            if (list == null) return "";
            var lines = new List<string>();
            foreach (var item in list) {
                var text = Convert.ToString(item);
                if (!String.IsNullOrWhiteSpace(text)) lines.Add(text);
            }
            return String.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Used for editable combo boxes. A blank or null value is replaced by the default category
        /// text, and other values are trimmed before matching.
        /// </summary>
        private static void SelectEditableChoice(ComboBox combo, string value) {
            var clean = String.IsNullOrWhiteSpace(value) ? "미분류" : value.Trim();
            foreach (var item in combo.Items) {
                var choice = item as EditorChoice;
                // Matching is against EditorChoice.Value, ignoring case. For example, " Tools "
                // selects an item whose value is "tools". Items that are not EditorChoice are
                // skipped.
                if (choice != null && choice.Value.Equals(clean, StringComparison.OrdinalIgnoreCase)) {
                    combo.SelectedItem = item;
                    return;
                }
            }
            // With no matching item, the selection is cleared and the value is put into the text
            // box. A custom name typed earlier therefore still shows instead of being replaced by
            // a list item.
            combo.SelectedItem = null;
            combo.Text = clean;
        }

        /// <summary>
        /// Used for fixed-choice combo boxes. Null becomes an empty string, but the value is not
        /// trimmed before the case-insensitive match.
        /// </summary>
        private static void SelectChoice(ComboBox combo, string value) {
            var clean = value ?? "";
            foreach (var item in combo.Items) {
                var choice = item as EditorChoice;
                if (choice != null && choice.Value.Equals(clean, StringComparison.OrdinalIgnoreCase)) {
                    combo.SelectedItem = item;
                    return;
                }
            }
            // An unmatched value falls back to the first item, so an unknown stored value shows as
            // the first option. An empty combo box is left as it is.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the fallback when nothing is selected or the selected item is not an
        /// EditorChoice. Text typed into an editable combo box is not returned here.
        /// </summary>
        private static string ChoiceValue(ComboBox combo, string fallback) {
            var choice = combo.SelectedItem as EditorChoice;
            return choice == null ? fallback : choice.Value;
        }

        /// <summary>
        /// Tied to the control's Disposed event, so the tooltip is released together with the
        /// control.
        /// </summary>
        private void OnDisposedReleaseToolTip(object sender, EventArgs e) {
            _toolTip.Dispose();
        }

        /// <summary>
        /// This handler and the four size handlers below all rerun LayoutColumns. Any change to the
        /// control, either column or the body size, or to the control's visibility, therefore
        /// relays out the two columns.
        /// </summary>
        private void OnEditorSizeChanged(object sender, EventArgs e) {
            LayoutColumns();
        }

        private void OnEditorVisibleChanged(object sender, EventArgs e) {
            LayoutColumns();
        }

        private void OnLeftColumnSizeChanged(object sender, EventArgs e) {
            LayoutColumns();
        }

        private void OnRightColumnSizeChanged(object sender, EventArgs e) {
            LayoutColumns();
        }

        private void OnBodySizeChanged(object sender, EventArgs e) {
            LayoutColumns();
        }

        private void OnSaveClick(object sender, EventArgs e) {
            RequestSave();
        }

        private void OnCancelClick(object sender, EventArgs e) {
            // A running preparation is cancelled first. CancelRequested is raised only when
            // CancelPreparation reports nothing to cancel, so the first click stops the work and
            // does not close the editor.
            if (CancelPreparation()) return;
            Raise(CancelRequested);
        }

        private void OnFooterSizeChanged(object sender, EventArgs e) {
            LayoutFooter();
        }

        private void OnOpenSourcePageClick(object sender, EventArgs e) {
            OpenCurrentSourcePage();
        }

        private void OnIncludePreReleaseChanged(object sender, EventArgs e) {
            // The pre-release choice is remembered separately for each purpose, and a null purpose
            // is stored under the empty-string key. It is skipped while values are loading, so
            // filling the checkbox from stored data does not overwrite the remembered choice.
            if (!_loadingValues) _preReleaseByPurpose[_purpose ?? ""] = _includePreRelease.Checked;
        }

        private void OnScoopAdvancedToggleClick(object sender, EventArgs e) {
            // Flips the current open state. SetScoopAdvancedOpen receives the new state rather
            // than a toggle request.
            SetScoopAdvancedOpen(!_scoopAdvancedOpen);
        }

        private void OnScoopBucketChanged(object sender, EventArgs e) {
            // This handler and the next three refresh the Scoop info whenever the bucket, bucket
            // repository, manifest or architecture changes. They do nothing while values are being
            // loaded.
            if (!_loadingValues) UpdateScoopInfo();
        }

        private void OnScoopBucketRepositoryChanged(object sender, EventArgs e) {
            if (!_loadingValues) UpdateScoopInfo();
        }

        private void OnScoopManifestChanged(object sender, EventArgs e) {
            if (!_loadingValues) UpdateScoopInfo();
        }

        private void OnScoopArchitectureChanged(object sender, EventArgs e) {
            if (!_loadingValues) UpdateScoopInfo();
        }

        private void OnSourceForgeProjectChanged(object sender, EventArgs e) {
            // Does nothing during loading or when no source app is being edited, because the card
            // is rebuilt from that app's SourceType.
            if (_loadingValues || _sourceApp == null) return;
            // The flag is read before RestoreAggregatorCard runs because that call can change it.
            // The columns are relaid out only when the flag actually changes, not on every
            // keystroke in the project field.
            var projectWasGiven = _sourceForgeProjectGiven;
            RestoreAggregatorCard(EngineData.String(_sourceApp, "SourceType", ""));
            if (projectWasGiven != _sourceForgeProjectGiven) LayoutColumns();
        }

        private void OnWebsiteDetailsToggleClick(object sender, EventArgs e) {
            ToggleWebsiteDetails();
        }

        private void OnWebsiteDetailsLabelClick(object sender, EventArgs e) {
            ToggleWebsiteDetails();
        }

        private void OnWebsiteRuleTimerTick(object sender, EventArgs e) {
            // The timer is stopped before the preview runs, so each burst of typing produces
            // exactly one preview update.
            _websiteRuleTimer.Stop();
            UpdateWebsiteVersionRulePreview();
        }

        private void OnDisposedReleaseWebsiteRuleTimer(object sender, EventArgs e) {
            _websiteRuleTimer.Dispose();
        }

        private void OnWebsiteDownloadFileNameChanged(object sender, EventArgs e) {
            // A non-empty file name hides the note. Clearing the field again does not bring the
            // note back here.
            if ((_websiteDownloadFileName.Text ?? "").Trim().Length > 0) ShowDownloadNameNote(false);
        }

        private void OnWebsitePageUrlChanged(object sender, EventArgs e) {
            // This handler and the hosts handler below both refresh the Website summary, and
            // neither runs during loading.
            if (!_loadingValues) UpdateWebsiteSummary();
        }

        private void OnWebsiteHostsChanged(object sender, EventArgs e) {
            if (!_loadingValues) UpdateWebsiteSummary();
        }

        private void OnWebsiteModeChanged(object sender, EventArgs e) {
            // Changing the Website mode refreshes the mode-dependent parts of the UI, except while
            // values are loading.
            if (!_loadingValues) UpdateWebsiteModeUi();
        }

        private void OnWebsiteLinkRuleChanged(object sender, EventArgs e) {
            // Changes to link rules refresh the Website preview directly, without the debounce
            // timer.
            if (!_loadingValues) UpdateWebsitePreview();
        }

        private void OnWebsiteVersionRuleTextChanged(object sender, EventArgs e) {
            if (!_loadingValues) {
                // Stopping and then starting the timer resets its interval. The preview therefore
                // runs only after typing pauses for one full interval, not on every character.
                _websiteRuleTimer.Stop();
                _websiteRuleTimer.Start();
            }
        }

        private void OnWebsiteVersionSourceChanged(object sender, EventArgs e) {
            // A change of version source updates the preview immediately, since it is a single
            // selection rather than ongoing typing.
            if (!_loadingValues) UpdateWebsiteVersionRulePreview();
        }

        private void OnSaveGateTextChanged(object sender, EventArgs e) {
            // This handler and the selection handler below recheck whether saving is allowed after
            // a field edit or a selection change. They skip the check while values are loading.
            if (!_loadingValues) UpdateSaveGate();
        }

        private void OnSaveGateSelectionChanged(object sender, EventArgs e) {
            if (!_loadingValues) UpdateSaveGate();
        }

        private void OnWildcardBuilderClick(object sender, EventArgs e) {
            ShowWildcardBuilder();
        }

        private void OnBrowseInstallPathClick(object sender, EventArgs e) {
            BrowseInstallPath();
        }

    }
}
