/*
 * The small shared types that PatchEngine hands to its callers: the state that Check reports, the
 * progress callback of Check, Install and Restore, and the error whose message is meant for the
 * user as it stands.
 */
using System;

namespace ArabicPatcher
{
    public enum GameState { NotFound, StoreProtected, Mismatch, Original, Arabic, Update, Mixed }

    // step: نص الخطوة الحالية، fraction: من 0 إلى 1
    public delegate void StepProgress(string step, double fraction);

    public class UserError : Exception
    {
        /// <summary>
        /// True when the message tells the user to verify the game's files from its launcher, so
        /// the main window offers the launcher help.
        /// </summary>
        public readonly bool VerifyFiles;

        public UserError(string message, bool verifyFiles) : base(message) { VerifyFiles = verifyFiles; }
    }
}
