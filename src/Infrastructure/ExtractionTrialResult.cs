/*
 * Carries the engine's verdict on whether a downloaded installer unpacks. From copies that verdict
 * field by field out of a loosely typed dictionary, and Usable turns the outcome string into a
 * yes-or-no answer.
 */
using System;
using System.Collections.Generic;
using PortableManager.App.Engine;

namespace PortableManager.App.Infrastructure
{
    // The engine answer about whether a downloaded installer unpacks into a work folder.
    internal sealed class ExtractionTrialResult
    {
        public string Outcome = "";
        public string Label = "";
        public string Detail = "";
        public string File = "";
        public string MainExe = "";
        public string ExpectedFile = "";
        public bool UseInnounp;
        public bool UseLessmsi;
        public bool MoveDirUp;
        public int Ms;
        public readonly List<string> Notes = new List<string>();

        // True when the trial produced something usable.
        public bool Usable
        {
            // This is an ordinal, case-sensitive comparison, so only these three exact outcome
            // strings count. An empty Outcome or any other spelling gives false.
            get { return Outcome == "Extracted" || Outcome == "MainExe" || Outcome == "NeedsPortableSetup"; }
        }

        public static ExtractionTrialResult From(IDictionary<string, object> d)
        {
            // A null dictionary gives a null result rather than an empty one, so callers must
            // check before reading fields.
            if (d == null) return null;
            ExtractionTrialResult r = new ExtractionTrialResult();
            r.Outcome = EngineData.String(d, "Outcome", "");
            r.Label = EngineData.String(d, "Label", "");
            r.Detail = EngineData.String(d, "Detail", "");
            r.File = EngineData.String(d, "File", "");
            r.MainExe = EngineData.String(d, "MainExe", "");
            // This has to be read after MainExe, because MainExe is passed as the fallback. A
            // response without ExpectedFile then reuses the main executable name.
            r.ExpectedFile = EngineData.String(d, "ExpectedFile", r.MainExe);
            r.UseInnounp = EngineData.Boolean(d, "UseInnounp", false);
            r.UseLessmsi = EngineData.Boolean(d, "UseLessmsi", false);
            r.MoveDirUp = EngineData.Boolean(d, "MoveDirUp", false);
            r.Ms = EngineData.Int32(d, "Ms", 0);
            WebsiteHelperPreview.AddStrings(r.Notes, EngineData.List(d, "Notes"));
            return r;
        }
    }
}
