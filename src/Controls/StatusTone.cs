/*
 * Four status tones; Neutral is first and so the default.
 */
namespace PortableManager.App.Controls {
    internal enum StatusTone { Neutral, Success, Warning, Error }
}
