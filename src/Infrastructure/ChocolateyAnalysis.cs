using System;
using System.Collections;
using System.Collections.Generic;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure {
    // One file inside a Chocolatey package (.nupkg) that could be the download: its path in the
    // package, kind, architecture and how it would be installed.
    internal sealed class ChocolateyPayloadChoice {
        public string Path = "";                     // relative path inside the .nupkg, e.g. tools/app-x64.zip
        public string Kind = "";
        public string KindLabel = "";
        public string Architecture = "";
        public string InstallMode = "Auto";
        public bool Usable;
        public bool Recommended;
        public long Size;
        public readonly List<string> Reasons = new List<string>();
        public readonly List<string> Blockers = new List<string>();

        public string ArchitectureLabel {
            // The same labels as DownloadChoice.ArchitectureLabel.
            get { return DownloadChoice.ArchitectureLabelOf(Architecture); }
        }

        public string ReasonText { get { return String.Join(" · ", (Usable ? Reasons : Blockers).ToArray()); } }

        public static ChocolateyPayloadChoice From(IDictionary<string, object> data) {
            // An entry that is not a dictionary, or names no file, yields no choice.
            if (data == null) { return null; }
            var choice = new ChocolateyPayloadChoice();
            choice.Path = EngineData.String(data, "Path", "").Trim();
            if (choice.Path.Length == 0) { return null; }
            choice.Kind = EngineData.String(data, "Kind", "");
            choice.KindLabel = EngineData.String(data, "KindLabel", choice.Kind);
            choice.Architecture = EngineData.String(data, "Architecture", "");
            choice.InstallMode = ChocolateyInstallMode.NormalizeInstallMode(EngineData.String(data, "InstallMode", "Auto"));
            if (choice.InstallMode.Length == 0) { choice.InstallMode = "Auto"; }
            choice.Usable = EngineData.Boolean(data, "Usable", false);
            choice.Recommended = EngineData.Boolean(data, "Recommended", false);
            choice.Size = EngineData.Int64(data, "Size", 0);
            AddStrings(choice.Reasons, EngineData.List(data, "Reasons"));
            AddStrings(choice.Blockers, EngineData.List(data, "Blockers"));
            return choice;
        }

        private static void AddStrings(List<string> target, IList values) {
            if (values == null) { return; }
            foreach (var item in values) {
                var value = Convert.ToString(item);
                if (!String.IsNullOrWhiteSpace(value)) { target.Add(value.Trim()); }
            }
        }
    }

    // The .NET-side read model of the engine's Chocolatey package analysis (chocolateyAnalyze
    // Data.Chocolatey, and prepareCandidate Data.Chocolatey): which package and version, whether
    // it can be used, and the files inside it to choose from. The package's install scripts are
    // never run, so a package whose script downloads the real file has nothing to offer.
    internal sealed class ChocolateyAnalysis {
        // Null data means the engine sent no analysis, and callers then show none.
        public static ChocolateyAnalysis From(IDictionary<string, object> data) {
            if (data == null) { return null; }
            var analysis = new ChocolateyAnalysis();
            analysis.PackageId = EngineData.String(data, "PackageId", "").Trim();
            analysis.Version = EngineData.String(data, "Version", "");
            analysis.Title = EngineData.String(data, "Title", "");
            analysis.Status = EngineData.String(data, "Status", "");
            analysis.Message = EngineData.String(data, "Message", "");
            analysis.ChosenPath = EngineData.String(data, "ChosenPath", "");
            analysis.NeedsChoice = EngineData.Boolean(data, "NeedsChoice",
                String.Equals(analysis.Status, "NeedsChoice", StringComparison.OrdinalIgnoreCase));
            var candidates = EngineData.List(data, "Candidates");
            if (candidates != null) {
                foreach (var raw in candidates) {
                    var choice = ChocolateyPayloadChoice.From(raw as IDictionary<string, object>);
                    if (choice != null) { analysis.Candidates.Add(choice); }
                }
            }
            analysis._statusLabel = EngineData.String(data, "StatusLabel", "");
            return analysis;
        }

        public string PackageId = "";
        public string Version = "";
        public string Title = "";
        public string Status = "";                   // Ready | NeedsChoice | Unsupported | NoPayload
        public string Message = "";
        public string ChosenPath = "";
        public bool NeedsChoice;
        public readonly List<ChocolateyPayloadChoice> Candidates = new List<ChocolateyPayloadChoice>();
        private string _statusLabel = "";

        public List<ChocolateyPayloadChoice> UsableCandidates {
            get { return Candidates.FindAll(c => c.Usable); }
        }

        // The engine's label, or one made from Status when it sent none.
        public string StatusLabel {
            get {
                if (_statusLabel.Length > 0) { return _statusLabel; }
                switch ((Status ?? "").ToLowerInvariant()) {
                    case "ready": return "사용 가능";
                    case "needschoice": return "받을 파일 선택 필요";
                    case "unsupported": return "사용할 수 없음 (설치 스크립트가 인터넷에서 받는 패키지)";
                    case "nopayload": return "사용할 수 없음 (패키지 안에 쓸 파일이 없음)";
                    default: return UsableCandidates.Count > 0 ? "사용 가능" : "쓸 파일 없음";
                }
            }
        }

        // One line for the status bar: package, version, verdict and the engine's message.
        public string StatusLine() {
            var line = "Chocolatey 패키지 " + (PackageId.Length > 0 ? PackageId : "(ID 없음)")
                + (Version.Length > 0 ? " " + Version : "") + " · " + StatusLabel;
            if (Message.Length > 0) { line += " · " + Message; }
            else if (NeedsChoice && UsableCandidates.Count > 0) { line += " · 후보 " + UsableCandidates.Count + "개 중 받을 파일을 고르세요"; }
            return line + " (저장 안 함)";
        }
    }

    // The install mode of a Chocolatey entry and its payload mode (how the file taken from the
    // package is handled: extracted as an archive or copied as a single file). The editor shows one
    // choice (Auto, Archive or SingleFile) and stores both keys.
    internal static class ChocolateyInstallMode {
        private static readonly string[] ArchiveExtensions = { ".zip", ".7z", ".rar", ".tar", ".gz", ".tgz", ".xz", ".bz2", ".cab" };

        // Known values get their canonical spelling; unknown ones are returned trimmed.
        public static string NormalizeInstallMode(string value) {
            var mode = (value ?? "").Trim();
            if (String.Equals(mode, "Auto", StringComparison.OrdinalIgnoreCase)) { return "Auto"; }
            if (String.Equals(mode, "Archive", StringComparison.OrdinalIgnoreCase)) { return "Archive"; }
            if (String.Equals(mode, "SingleFile", StringComparison.OrdinalIgnoreCase)) { return "SingleFile"; }
            return mode;
        }

        // Archive or SingleFile; anything else (including empty) gives "".
        public static string NormalizePayloadMode(string value) {
            var mode = (value ?? "").Trim();
            if (String.Equals(mode, "Archive", StringComparison.OrdinalIgnoreCase)) { return "Archive"; }
            if (String.Equals(mode, "SingleFile", StringComparison.OrdinalIgnoreCase)) { return "SingleFile"; }
            return "";
        }

        // The payload mode to store for the editor's choice. Auto follows the file: an archive
        // (or no file yet) is extracted, any other file is copied as it is.
        public static object PayloadModeFor(string choice, string payloadPath) {
            var mode = NormalizeInstallMode(choice);
            if (mode == "Archive" || mode == "SingleFile") { return mode; }
            var path = (payloadPath ?? "").Trim();
            if (path.Length == 0) { return "Archive"; }
            foreach (var extension in ArchiveExtensions) {
                if (path.EndsWith(extension, StringComparison.OrdinalIgnoreCase)) { return "Archive"; }
            }
            return "SingleFile";
        }

        // The choice the editor shows for stored values. An explicit Archive/SingleFile install
        // mode is shown as is; otherwise Auto, unless the stored payload mode is not what Auto
        // would store for this file, in which case that payload mode is the choice.
        public static string Displayed(string installMode, string payloadMode, string payloadPath) {
            var mode = NormalizeInstallMode(installMode);
            if (mode == "Archive" || mode == "SingleFile") { return mode; }
            var payload = NormalizePayloadMode(payloadMode);
            if (payload.Length == 0 || payload == (string)PayloadModeFor("Auto", payloadPath)) { return "Auto"; }
            return payload;
        }
    }
}
