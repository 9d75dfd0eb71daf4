/*
 * Four final states of an update run; Completed is the default.
 */
namespace PortableManager.App.Infrastructure {

    public enum UpdateTerminalState {

        Completed,

        CompletedWithErrors,

        Cancelled,

        Failed
    }
}
