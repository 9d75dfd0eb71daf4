/*
 * Event data carrying provider, page URL and name strings, each starting empty rather than null.
 */
using System;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PortableManager.App.Infrastructure
{
    internal sealed class AggregatorAutoFillEventArgs : EventArgs
    {
        public string Provider = "";
        public string PageUrl = "";
        public string Name = "";
    }
}
