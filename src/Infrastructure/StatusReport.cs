namespace PortableManager.App.Infrastructure
{
    /// <summary>Outcome of reading a share json, so the UI can say why nothing changed.</summary>
    internal enum ShareReadKind
    {
        Programs,   // read successfully, it holds this many programs
        Empty,      // read successfully, the file has no programs in it
        Missing,    // the file is not there
        Unreadable  // exists but could not be read - locked or denied
    }

    /// <summary>
    /// A read of a share json, with the text that was read.
    /// </summary>
    internal sealed class ShareReadResult
    {
        public ShareReadKind Kind;
        public int Programs;
        /// <summary>
        /// Message, Json and MinAppVersion start as empty strings rather than null, so callers can
        /// read them without null checks.
        /// </summary>
        public string Message = "";
        public string Json = "";
        public string MinAppVersion = "";
    }
}
