using System;
using System.IO;
using System.Media;

namespace PortableManager.App.Infrastructure
{
    /// <summary>
    /// Plays the completion sound when a version check or an install/update run ends, as the
    /// settings CompletionSound (on/off, default on) and CompletionSoundMinCount (only when at
    /// least 10 programs were checked or 5 installed/updated, counted by succeeded) say. It never waits for the sound and never
    /// throws: a failure is logged and kept in LastError.
    /// </summary>
    internal sealed class CompletionSoundService : IDisposable
    {
        internal const int MinCheckCount = 10;
        internal const int MinUpdateCount = 5;

        private readonly ConfigRepository _repository;
        private readonly ICompletionSoundPlayer _player;
        private readonly object _gate = new object();
        private string _lastOperation;
        private bool _disposed;

        public CompletionSoundService(ConfigRepository repository)
            : this(repository, new SoundFilePlayer(), DefaultSoundPath()) { }

        internal CompletionSoundService(ConfigRepository repository, ICompletionSoundPlayer player, string soundPath)
        {
            _repository = repository;
            _player = player;
            SoundPath = soundPath;
        }

        internal string SoundPath { get; private set; }

        /// <summary>Why the last sound did not play ("" when it played or was not wanted).</summary>
        internal string LastError { get; private set; }

        /// <summary>
        /// operationId is the sound key of one run ("check:…", "update:…"); a key reported twice
        /// plays once. Cancelled and aborted runs play nothing.
        /// </summary>
        public void OperationCompleted(string operationId, CompletionKind kind, int targets, int succeeded, bool cancelled, bool aborted)
        {
            try
            {
                lock (_gate)
                {
                    if (_disposed || cancelled || aborted || targets <= 0) return;
                    if (!string.IsNullOrEmpty(operationId) && string.Equals(operationId, _lastOperation, StringComparison.Ordinal)) return;
                    _lastOperation = operationId;
                    if (_repository == null || _repository.GetSettingInt("CompletionSound", 1) != 1) return;
                    int minimum = kind == CompletionKind.VersionCheck ? MinCheckCount : MinUpdateCount;
                    if (_repository.GetSettingInt("CompletionSoundMinCount", 0) == 1 && succeeded < minimum) return;
                    LastError = "";
                    if (_player.Play(SoundPath)) return;
                    LastError = string.IsNullOrEmpty(_player.LastError) ? "소리를 재생하지 못했습니다." : _player.LastError;
                }
                AppDiagnostics.Log("COMPLETION_SOUND_FAILED " + operationId + " " + LastError);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                AppDiagnostics.LogException("CompletionSound", ex);
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed) return;
                _disposed = true;
            }
            try { _player.Dispose(); }
            catch (Exception ex) { AppDiagnostics.LogException("CompletionSound.Dispose", ex); }
        }

        private static string DefaultSoundPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Media", "tada.wav");
        }
    }

    /// <summary>
    /// Plays a .wav file with SoundPlayer.Play, which returns at once (the sound plays on its own);
    /// PlaySync is never used. Play reports a failure through its result and LastError.
    /// </summary>
    internal sealed class SoundFilePlayer : ICompletionSoundPlayer
    {
        private SoundPlayer _player;

        public string LastError { get; private set; }

        public bool Play(string path)
        {
            LastError = "";
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    LastError = "소리 파일이 없습니다: " + (path ?? "");
                    return false;
                }
                if (_player == null || !string.Equals(_player.SoundLocation, path, StringComparison.OrdinalIgnoreCase))
                {
                    if (_player != null) _player.Dispose();
                    _player = new SoundPlayer(path);
                }
                _player.Play();
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return false;
            }
        }

        public void Dispose()
        {
            if (_player == null) return;
            _player.Stop();
            _player.Dispose();
            _player = null;
        }
    }
}
