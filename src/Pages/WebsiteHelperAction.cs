/*
 * Turns Website Helper questions into engine requests and wires them onto an app editor. Request
 * builders fill the request's string-keyed Data map, replacing null strings with "" so text keys
 * are present even when empty. The async wrappers send a request through ExecuteStreamingAsync,
 * check cancellation and then Success, and parse the reply into a typed result. Run builds the
 * editor's app record once, reads its name and purpose, and hands the editor delegates that
 * capture the engine, the caller's token, the name and that record. Each delegate goes through
 * WithStop so that either the caller's token or the helper's stop token cancels the call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PortableManager.App.Controls;
using PortableManager.App.Engine;
using PortableManager.App.Infrastructure;

namespace PortableManager.App.Pages
{
    // The website helper's engine calls, wired onto an app editor. Screens that show the shared
    // AppEditorControl call Run() to turn the Website Helper on.
    internal static class WebsiteHelperAction
    {
        // Builds the "analyze this page" request; the shorter overloads fill the missing values with "".
        public static EngineRequest AnalyzeRequest(string pageUrl, string name)
        {
            // Each shorter overload forwards to the next longer one. For example,
            // AnalyzeRequest("u", "n") passes purpose "", then "" for the version page and extra
            // hosts, then "" for the host families, so all six keys end up set.
            return AnalyzeRequest(pageUrl, name, "");
        }

        public static EngineRequest AnalyzeRequest(string pageUrl, string name, string purpose)
        {
            return AnalyzeRequest(pageUrl, name, purpose, "", "");
        }

        public static EngineRequest AnalyzeRequest(string pageUrl, string name, string purpose, string versionPageUrl, string extraHosts)
        {
            return AnalyzeRequest(pageUrl, name, purpose, versionPageUrl, extraHosts, "");
        }

        public static EngineRequest AnalyzeRequest(string pageUrl, string name, string purpose, string versionPageUrl, string extraHosts, string extraHostFamilies)
        {
            // Action names the operation the request asks for. Data carries its inputs under the
            // key names set below.
            EngineRequest request = new EngineRequest { Action = "websiteHelperAnalyze" };
            // The ?? "" on each line means a null argument still produces the key, with an empty
            // string as its value.
            request.Data["PageUrl"] = pageUrl ?? "";
            request.Data["Name"] = name ?? "";
            request.Data["Purpose"] = purpose ?? "";
            request.Data["VersionPageUrl"] = versionPageUrl ?? "";
            request.Data["ExtraHosts"] = extraHosts ?? "";
            request.Data["ExtraHostFamilies"] = extraHostFamilies ?? "";
            return request;
        }

        // One version page reading, for the helper's channel dropdown.
        public static Task<WebsiteHelperVersionPage> VersionPageAsync(
            IUpdaterEngine engine,
            string versionPageUrl, string name, string extraHosts,
            IProgress<EngineProgress> progress, CancellationToken token)
        {
            // The channel-less overload sends an empty Channel rather than leaving the key out.
            return VersionPageAsync(engine, versionPageUrl, name, extraHosts, "", progress, token);
        }

        public static async Task<WebsiteHelperVersionPage> VersionPageAsync(
            IUpdaterEngine engine,
            string versionPageUrl, string name, string extraHosts, string channel,
            IProgress<EngineProgress> progress, CancellationToken token)
        {
            EngineRequest request = new EngineRequest { Action = "websiteHelperVersionPage" };
            request.Data["VersionPageUrl"] = versionPageUrl ?? "";
            request.Data["Name"] = name ?? "";
            request.Data["ExtraHosts"] = extraHosts ?? "";
            request.Data["Channel"] = channel ?? "";

            // The progress reporter is passed straight through. The third argument is sent as
            // null.
            EngineResponse response = await engine.ExecuteStreamingAsync(request, progress, null, token);
            // Cancellation wins over the reply. If the token fired, OperationCanceledException is
            // thrown before Success is checked and before anything is parsed.
            token.ThrowIfCancellationRequested();
            if (!response.Success)
            {
                // A failed reply becomes an InvalidOperationException carrying the engine's
                // message, so callers never receive a partial result.
                throw new InvalidOperationException(response.Message);
            }

            // The result is read from the "VersionPage" entry inside response.Data, not from Data
            // itself.
            return WebsiteHelperVersionPage.From(EngineData.Dictionary(response.Data, "VersionPage"));
        }

        // One version phrase check against a page.
        public static async Task<WebsiteHelperPhraseResult> PhraseRuleAsync(
            IUpdaterEngine engine,
            WebsiteHelperPhraseRequest phrase,
            IProgress<EngineProgress> progress, CancellationToken token)
        {
            EngineRequest request = new EngineRequest { Action = "websiteHelperPhraseRule" };
            request.Data["PageUrl"] = phrase == null ? "" : (phrase.PageUrl ?? "");
            request.Data["PlainText"] = phrase == null ? "" : (phrase.PlainText ?? "");
            request.Data["Phrase"] = phrase == null ? "" : (phrase.Phrase ?? "");
            request.Data["Version"] = phrase == null ? "" : (phrase.Version ?? "");
            // A null phrase sends -1 here, while every text field gets "".
            request.Data["Occurrence"] = phrase == null ? -1 : phrase.Occurrence;
            request.Data["ExtraHosts"] = phrase == null ? "" : (phrase.ExtraHosts ?? "");
            // Render is added only when true. A false or missing phrase leaves the key absent
            // rather than sending false.
            if (phrase != null && phrase.Render)
            {
                request.Data["Render"] = true;
            }

            EngineResponse response = await engine.ExecuteStreamingAsync(request, progress, null, token);
            token.ThrowIfCancellationRequested();
            if (!response.Success)
            {
                throw new InvalidOperationException(response.Message);
            }

            // Unlike the other calls, the phrase result is parsed from the whole response.Data,
            // not from a named sub-entry.
            return WebsiteHelperPhraseResult.From(response.Data);
        }

        // One Custom preview: the builder's choices plus the editor's own app record.
        public static EngineRequest PreviewRequest(WebsiteHelperPreviewRequest choice, string name, IDictionary<string, object> app)
        {
            EngineRequest request = new EngineRequest { Action = "websiteHelperPreview" };
            request.Data["PageUrl"] = choice == null ? "" : (choice.PageUrl ?? "");
            request.Data["Href"] = choice == null ? "" : (choice.Href ?? "");
            request.Data["VersionChoice"] = choice == null ? "" : (choice.VersionChoice ?? "");
            request.Data["CustomVersionRegex"] = choice == null ? "" : (choice.CustomVersionRegex ?? "");
            request.Data["ExtraHosts"] = choice == null ? "" : (choice.ExtraHosts ?? "");
            request.Data["ViaHref"] = choice == null ? "" : (choice.ViaHref ?? "");
            request.Data["Purpose"] = choice == null ? "" : (choice.Purpose ?? "");
            request.Data["ArchivePasswordChoice"] = choice == null ? "" : (choice.ArchivePasswordChoice ?? "");
            request.Data["InstallerChoice"] = choice == null ? "" : (choice.InstallerChoice ?? "");
            request.Data["VersionPageUrl"] = choice == null ? "" : (choice.VersionPageUrl ?? "");
            request.Data["VersionPageRule"] = choice == null ? "" : (choice.VersionPageRule ?? "");
            request.Data["ExtraHostFamilies"] = choice == null ? "" : (choice.ExtraHostFamilies ?? "");
            request.Data["ChannelChoice"] = choice == null ? "" : (choice.ChannelChoice ?? "");
            // Both confirmation flags come out false when choice is null.
            request.Data["ProductConfirmed"] = choice != null && choice.ProductConfirmed;
            request.Data["ReleaseTypeChoice"] = choice == null ? "" : (choice.ReleaseTypeChoice ?? "");
            // VersionRange is added only when set; otherwise the key is absent, not empty.
            if (choice != null && choice.VersionRange != null)
            {
                request.Data["VersionRange"] = choice.VersionRange;
            }
            request.Data["VersionBasisConfirmed"] = choice != null && choice.VersionBasisConfirmed;
            request.Data["ArchiveDuplicateChoice"] = choice == null ? "" : (choice.ArchiveDuplicateChoice ?? "");
            if (choice != null && choice.DeleteItems != null)
            {
                // DeleteItems is sent as the array ToArray returns, and the key is left out when
                // the list is null.
                request.Data["DeleteItems"] = choice.DeleteItems.ToArray();
            }
            request.Data["Name"] = name ?? "";
            // The app record goes in as given, with no "" substitution, so a null app is sent as
            // null.
            request.Data["App"] = app;
            return request;
        }

        public static Task<WebsiteHelperAnalysis> AnalyzeAsync(IUpdaterEngine engine, string pageUrl, string name, CancellationToken token)
        {
            // Forwards with no progress reporter.
            return AnalyzeAsync(engine, pageUrl, name, null, token);
        }

        public static Task<WebsiteHelperAnalysis> AnalyzeAsync(IUpdaterEngine engine, string pageUrl, string name, IProgress<EngineProgress> progress, CancellationToken token)
        {
            // Forwards with an empty purpose.
            return AnalyzeAsync(engine, pageUrl, name, "", progress, token);
        }

        // The helper's download page analysis.
        public static async Task<WebsiteHelperAnalysis> AnalyzeAsync(
            IUpdaterEngine engine, string pageUrl, string name, string purpose,
            IProgress<EngineProgress> progress, CancellationToken token)
        {
            // Uses the three-value AnalyzeRequest, so the version page, extra hosts and host
            // families all go out as "".
            EngineResponse response = await engine.ExecuteStreamingAsync(
                AnalyzeRequest(pageUrl, name, purpose), progress, null, token);
            token.ThrowIfCancellationRequested();
            if (!response.Success)
            {
                throw new InvalidOperationException(response.Message);
            }

            return WebsiteHelperAnalysis.From(EngineData.Dictionary(response.Data, "Analysis"));
        }

        // The full analyze question (see WebsiteHelperAnalyzeRequest); a missing request is treated as empty.
        public static async Task<WebsiteHelperAnalysis> AnalyzeAsync(IUpdaterEngine engine, WebsiteHelperAnalyzeRequest what, string name, IProgress<EngineProgress> progress, CancellationToken token)
        {
            // A null request becomes a default one, whose null fields AnalyzeRequest then turns
            // into "".
            what = what ?? new WebsiteHelperAnalyzeRequest();
            EngineRequest request = AnalyzeRequest(what.PageUrl, name, what.Purpose, what.VersionPageUrl, what.ExtraHosts, what.ExtraHostFamilies);
            // App and VersionRange are optional extras: each key is added only when the request
            // carries a value.
            if (what.App != null)
            {
                request.Data["App"] = what.App;
            }
            if (what.VersionRange != null)
            {
                request.Data["VersionRange"] = what.VersionRange;
            }
            EngineResponse response = await engine.ExecuteStreamingAsync(request, progress, null, token);
            token.ThrowIfCancellationRequested();
            if (!response.Success)
            {
                throw new InvalidOperationException(response.Message);
            }

            // As in the other analyze overload, the result comes from the "Analysis" entry of the
            // reply.
            return WebsiteHelperAnalysis.From(EngineData.Dictionary(response.Data, "Analysis"));
        }

        // One Custom preview, run against the app as the editor would build it right now - see
        // PreviewRequest.
        public static Task<WebsiteHelperPreview> PreviewAsync(IUpdaterEngine engine, WebsiteHelperPreviewRequest choice, string name, IDictionary<string, object> app, CancellationToken token)
        {
            return PreviewAsync(engine, choice, name, app, null, token);
        }

        public static async Task<WebsiteHelperPreview> PreviewAsync(IUpdaterEngine engine, WebsiteHelperPreviewRequest choice, string name, IDictionary<string, object> app, IProgress<EngineProgress> progress, CancellationToken token)
        {
            EngineResponse response = await engine.ExecuteStreamingAsync(PreviewRequest(choice, name, app), progress, null, token);
            token.ThrowIfCancellationRequested();
            if (!response.Success)
            {
                throw new InvalidOperationException(response.Message);
            }

            // The preview is read from the "Preview" entry of the reply.
            return WebsiteHelperPreview.From(EngineData.Dictionary(response.Data, "Preview"));
        }

        // Links the caller's cancellation with the helper's Stop button: the run is cancelled by
        // whichever of the two fires. The linked source is disposed once the run has finished.
        static async Task<T> WithStop<T>(CancellationToken outer, CancellationToken stop, Func<CancellationToken, Task<T>> run)
        {
            // The linked token is cancelled as soon as either outer or stop is cancelled.
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(outer, stop))
            {
                // The await sits inside the using so the linked source stays alive until the run
                // ends, whether it completes or throws. Returning the task without awaiting would
                // dispose the source while the run is still going.
                return await run(linked.Token);
            }
        }

        // Wires the helper delegates onto the editor and shows the Website Helper; returns what the
        // helper returns.
        public static bool Run(AppEditorControl editor, IUpdaterEngine engine, CancellationToken token)
        {
            // With no editor or engine, nothing is wired and the helper is not shown.
            if (editor == null || engine == null)
            {
                return false;
            }

            // The app record is built once here and shared by every delegate below.
            IDictionary<string, object> app = editor.BuildApp();
            // If the editor cannot build an app record, Run returns false before assigning any
            // delegate.
            if (app == null)
            {
                return false;
            }
            // Name and purpose are read once here. Later edits in the editor do not change what
            // these delegates send.
            string name = EngineData.String(app, "Name", "");
            string purpose = AppPurposes.Of(app);

            // Every delegate captures Run's token. The stop token arrives from the editor on each
            // call, so each run gets its own linked source.
            editor.PhraseRuleAnalyzer = (phrase, progress, stop) => WithStop(token, stop, t => PhraseRuleAsync(engine, phrase, progress, t));
            editor.HelperAnalyzer = (what, progress, stop) =>
            {
                // This writes into the caller's request object. A null request skips this step,
                // and AnalyzeAsync then sends an empty request with no App key.
                if (what != null && what.App == null)
                {
                    // Without an app record of its own, the request carries the editor's current one.
                    what.App = app;
                }
                return WithStop(token, stop, t => AnalyzeAsync(engine, what, name, progress, t));
            };
            // The channel-aware version page lookup. The delegate passed to ShowWebsiteHelper
            // below uses the overload without a channel, which sends an empty Channel.
            editor.HelperVersionPageForChannel = (versionPageUrl, extraHosts, channel, progress, stop) => WithStop(token, stop, t => VersionPageAsync(engine, versionPageUrl, name, extraHosts, channel, progress, t));
            // The three positional delegates are page analysis with the captured purpose, preview
            // against the shared app record, and version page lookup. The final false is passed as
            // is. ShowWebsiteHelper's return value becomes Run's result.
            return editor.ShowWebsiteHelper(
                (pageUrl, progress, stop) => WithStop(token, stop, t => AnalyzeAsync(engine, pageUrl, name, purpose, progress, t)),
                (choice, progress, stop) => WithStop(token, stop, t => PreviewAsync(engine, choice, name, app, progress, t)),
                (versionPageUrl, extraHosts, progress, stop) => WithStop(token, stop, t => VersionPageAsync(engine, versionPageUrl, name, extraHosts, progress, t)),
                false);
        }
    }
}
