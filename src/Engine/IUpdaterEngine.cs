/*
 * Declares the engine contract: a plain request-response call, and a streaming call that also
 * reports progress and consults a callback. Both calls take a cancellation token. Two separate
 * interfaces add prepare and release pairs for standby.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace PortableManager.App.Engine {
    public interface IUpdaterEngine {
        Task<EngineResponse> ExecuteAsync(EngineRequest request, CancellationToken cancellationToken);

        /// <summary>
        /// The interaction handler answers each raised interaction with a bool.
        /// </summary>
        Task<EngineResponse> ExecuteStreamingAsync(
            EngineRequest request,
            IProgress<EngineProgress> progress,
            Func<EngineInteraction, bool> interactionHandler,
            CancellationToken cancellationToken);
    }

    public interface IEngineStandby {
        void PrepareStandby();

        void ReleaseStandby();
    }

    /// <summary>
    /// The change standby is prepared with an action string.
    /// </summary>
    public interface IEngineChangeStandby {
        void PrepareCheckStandby();

        void ReleaseCheckStandby();

        void PrepareChangeStandby(string action);

        void ReleaseChangeStandby();
    }
}
