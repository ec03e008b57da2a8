// STAND-IN for the installer's protection layer (integrity check, runtime guard and the access
// sequence of the developer panel), which is not in the repository and is not rebuilt. It checks and
// guards nothing, and its access sequence never opens: no key sequence is accepted.
namespace CakeHookInstaller
{
    public static class ObfuscationCore
    {
        private static bool _sequenceMode;

        public static bool IsInSequenceMode => _sequenceMode;

        public static void InitializeIntegrityCheck()
        {
        }

        public static void BeginAccessSequence() => _sequenceMode = true;

        /// <summary>Ends the sequence at the first key; no key opens the panel.</summary>
        public static bool ProcessSequenceKey(char key)
        {
            _sequenceMode = false;
            return false;
        }

        /// <summary>The access check: never passes.</summary>
        public static bool OpaqueTruth() => false;
    }

    public static class RuntimeGuard
    {
        public static void StartGuard()
        {
        }

        public static void StopGuard()
        {
        }
    }
}
