using System;

namespace Obvevo.Core.Screen.Api
{
    // Pattern-match messages only: callers `if (phase is ScreenPhase.Streaming s) ...`.
    // No Text or IsTerminal - caller copy belongs in the desktop resource bundle, and
    // terminal-ness is `phase is ScreenPhase.Failed` in the rare caller that wants it.
    public abstract record ScreenPhase
    {
        /// <summary>
        /// The private constructor keeps every subclass nested here, so a switch over these cases
        /// covers all phases and no outside assembly can add one.
        /// </summary>
        private ScreenPhase() { }

        public sealed record Idle : ScreenPhase;

        public sealed record AwaitingConsent(ScreenSessionInfo Info) : ScreenPhase;

        public sealed record Preparing(ScreenSessionInfo Info) : ScreenPhase;

        public sealed record Streaming(ScreenSessionInfo Info) : ScreenPhase;

        /// <summary>
        /// Until is an absolute time, so a paused state stays correct however late it is read.
        /// </summary>
        public sealed record Paused(
            ScreenSessionInfo Info,
            DateTimeOffset Until,
            ScreenPauseReason Reason
        ) : ScreenPhase;

        public sealed record Locked(ScreenSessionInfo Info) : ScreenPhase;

        /// <summary>
        /// Only Failed lacks session info, so callers that need Info must handle it separately.
        /// </summary>
        public sealed record Failed(ScreenFailure Failure) : ScreenPhase;
    }
}
