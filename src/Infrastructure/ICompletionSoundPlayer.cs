/*
 * A disposable sound player: Play takes a path and returns a bool, and LastError exposes text.
 */
using System;
using System.Media;

namespace PortableManager.App.Infrastructure {

    public interface ICompletionSoundPlayer : IDisposable {

        bool Play(string path);

        string LastError { get; }
    }
}
