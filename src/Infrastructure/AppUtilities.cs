/*
 * Declares two outcome enums, one for removing a registration and one for reading shared settings.
 */
using Microsoft.Win32;
using PortableManager.App.Engine;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
namespace PortableManager.App.Infrastructure {
    /// <summary>
    /// Done is the zero default of this outcome.
    /// </summary>
    internal enum RegistrationRemovalOutcome {
        Done,
        UseEngine,
        Busy,
        Refused
    }

    /// <summary>
    /// Ok is first, so a default ShareReadKind reads as success.
    /// </summary>
    internal enum ShareReadKind {
        Ok,
        Empty,
        NotSettings,
        Several,
        Damaged,
        NeedsNewerApp,
        Invalid,
        TooLarge
    }
}
