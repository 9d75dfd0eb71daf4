/*
 * Turns nested string-keyed dictionaries of engine data into typed records for the website helper:
 * a version-phrase result and a version-page reading. Each From factory copies known keys into
 * fields through EngineData readers. Fields whose keys yield nothing keep their initializer
 * defaults. Nested lists become typed item lists, and any entry that is not itself a dictionary is
 * skipped. String lists go through WebsiteHelperPreview.AddStrings. WebsiteHelperVersionPage.From
 * and WebsiteHelperConflictMember are used by WebsiteHelperPreview.From, which fills a preview's
 * nested version page and its extraction conflict members.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure {
    /// <summary>
    /// Typed copy of a phrase reading: page-level request data sits at the top level of the input,
    /// and everything else comes from its nested "Phrase" dictionary.
    /// </summary>
    internal sealed class WebsiteHelperPhraseResult {
        public bool Ok;
        public string State = "";
        public string Phrase = "";
        public string Version = "";
        public string PageVersion = "";
        /// <summary>
        /// Stays -1 unless the input supplies a location.
        /// </summary>
        public int Location = -1;
        public string Context = "";
        public string Rule = "";
        public string RuleLabel = "";
        public bool Weak;
        public string MockNext = "";
        public string MockRead = "";
        public string PageUrl = "";
        public string EffectiveUrl = "";
        public int Requests;
        /// <summary>
        /// Filled from the "Candidates" list, not from a key named Numbers.
        /// </summary>
        public readonly List<WebsiteHelperPhraseNumber> Numbers = new List<WebsiteHelperPhraseNumber>();
        /// <summary>
        /// Filled from the "Locations" list, not from a key named Places.
        /// </summary>
        public readonly List<WebsiteHelperPhrasePlace> Places = new List<WebsiteHelperPhrasePlace>();
        public readonly List<string> Problems = new List<string>();
        public readonly List<string> Notes = new List<string>();
        /// <summary>
        /// A null input returns an all-default result with Ok false.
        /// </summary>
        public static WebsiteHelperPhraseResult From(IDictionary<string, object> data) {
            WebsiteHelperPhraseResult result = new WebsiteHelperPhraseResult();
            if (data == null) return result;
            result.PageUrl = EngineData.String(data, "PageUrl", "");
            result.EffectiveUrl = EngineData.String(data, "EffectiveUrl", "");
            result.Requests = EngineData.Int32(data, "Requests", 0);
            IDictionary<string, object> phrase = EngineData.Dictionary(data, "Phrase");
            // Without a "Phrase" dictionary, only PageUrl, EffectiveUrl and Requests are set, and
            // Ok stays false.
            if (phrase == null) return result;
            result.Ok = EngineData.Boolean(phrase, "Ok", false);
            result.State = EngineData.String(phrase, "State", "");
            result.Phrase = EngineData.String(phrase, "Phrase", "");
            result.Version = EngineData.String(phrase, "Version", "");
            result.PageVersion = EngineData.String(phrase, "PageVersion", "");
            result.Location = EngineData.Int32(phrase, "Location", -1);
            result.Context = EngineData.String(phrase, "Context", "");
            result.Rule = EngineData.String(phrase, "Rule", "");
            result.RuleLabel = EngineData.String(phrase, "RuleLabel", "");
            result.Weak = EngineData.Boolean(phrase, "Weak", false);
            result.MockNext = EngineData.String(phrase, "MockNext", "");
            result.MockRead = EngineData.String(phrase, "MockRead", "");
            IList numbers = EngineData.List(phrase, "Candidates");
            if (numbers != null) {
                foreach (object item in numbers) {
                    IDictionary<string, object> number = item as IDictionary<string, object>;
                    // Non-dictionary entries are dropped, so Numbers can be shorter than the
                    // source list.
                    if (number == null) continue;
                    result.Numbers.Add(new WebsiteHelperPhraseNumber {
                        Value = EngineData.String(number, "Value", ""),
                        Kind = EngineData.String(number, "Kind", ""),
                        Index = EngineData.Int32(number, "Index", 0),
                        Length = EngineData.Int32(number, "Length", 0),
                        Spaced = EngineData.Boolean(number, "Spaced", false)
                    });
                }
            }
            IList places = EngineData.List(phrase, "Locations");
            if (places != null) {
                foreach (object item in places) {
                    IDictionary<string, object> place = item as IDictionary<string, object>;
                    if (place == null) continue;
                    result.Places.Add(new WebsiteHelperPhrasePlace {
                        Version = EngineData.String(place, "Version", ""),
                        Context = EngineData.String(place, "Context", "")
                    });
                }
            }
            // AddStrings trims each entry and skips blank ones.
            WebsiteHelperPreview.AddStrings(result.Problems, EngineData.List(phrase, "Problems"));
            WebsiteHelperPreview.AddStrings(result.Notes, EngineData.List(phrase, "Notes"));
            return result;
        }
    }

    /// <summary>
    /// Typed copy of a version-page reading, built from the "VersionPage" section of a preview.
    /// </summary>
    internal sealed class WebsiteHelperVersionPage {
        public string VersionPageUrl = "";
        public string EffectiveUrl = "";
        /// <summary>
        /// Stays -1 unless the input supplies a value.
        /// </summary>
        public int Recommended = -1;
        public bool Rendered;
        public readonly List<WebsiteHelperVersionStatement> Candidates = new List<WebsiteHelperVersionStatement>();
        public readonly List<string> Issues = new List<string>();
        public readonly List<string> Notes = new List<string>();
        public string ReadSummary = "";
        public string PlainText = "";
        /// <summary>
        /// A null input returns an all-default page with empty lists.
        /// </summary>
        public static WebsiteHelperVersionPage From(IDictionary<string, object> d) {
            WebsiteHelperVersionPage p = new WebsiteHelperVersionPage();
            if (d == null) return p;
            p.VersionPageUrl = EngineData.String(d, "VersionPageUrl", "");
            p.EffectiveUrl = EngineData.String(d, "EffectiveUrl", "");
            p.Recommended = EngineData.Int32(d, "Recommended", -1);
            p.Rendered = EngineData.Boolean(d, "Rendered", false);
            p.ReadSummary = EngineData.String(d, "ReadSummary", "");
            p.PlainText = EngineData.String(d, "PlainText", "");
            IList candidates = EngineData.List(d, "Candidates");
            if (candidates != null) {
                foreach (object item in candidates) {
                    IDictionary<string, object> c = item as IDictionary<string, object>;
                    // Entries that are not dictionaries are skipped rather than added as empty
                    // statements.
                    if (c == null) continue;
                    p.Candidates.Add(new WebsiteHelperVersionStatement {
                        Version = EngineData.String(c, "Version", ""),
                        Source = EngineData.String(c, "Source", ""),
                        Text = EngineData.String(c, "Text", ""),
                        Rule = EngineData.String(c, "Rule", ""),
                        Ready = EngineData.Boolean(c, "Ready", false),
                        Legacy = EngineData.Boolean(c, "Legacy", false),
                        Why = EngineData.String(c, "Why", ""),
                        Os = EngineData.String(c, "Os", ""),
                        OtherSystem = EngineData.Boolean(c, "OtherSystem", false)
                    });
                }
            }
            WebsiteHelperPreview.AddStrings(p.Issues, EngineData.List(d, "Issues"));
            WebsiteHelperPreview.AddStrings(p.Notes, EngineData.List(d, "Notes"));
            return p;
        }
    }

    /// <summary>
    /// One archive member in an extraction conflict, built by WebsiteHelperPreview.From. Order is a
    /// 1-based position among kept members, and Sha256 is stored in upper case.
    /// </summary>
    internal sealed class WebsiteHelperConflictMember {
        public int Order;
        public long Size;
        public string Sha256 = "";
        public string Preview = "";
    }
}
