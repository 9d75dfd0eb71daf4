namespace PortableManager.App.Infrastructure
{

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
