/*
 * Gives a handle-style noise-suppression API backed by managed ManagedRnnoiseCore objects that
 * live in a dictionary keyed by integer handles. EnsureInitialized runs a sanity check once by
 * denoising a silent 480-sample frame and records whether the core is usable. CreateState makes a
 * core and returns its id as an IntPtr. InitState, ProcessFrame and DestroyState look that id up
 * again. Dictionary access takes the lock, but the core's own work runs outside it.
 */
using System;

namespace Lorrato.RepoNoiseSuppression
{
    public static class NativeRnnoise
    {
        public const int ExpectedSampleRate = 48000;
        public const int ExpectedFrameSize = 480;
        
        /// <summary>
        /// Volatile so the lock-free fast path in EnsureInitialized sees updates made inside the
        /// lock.
        /// </summary>
        private static volatile bool _initialized;
        private static volatile bool _isAvailable;
        private static readonly object SyncRoot = new object();
        
        private static readonly System.Collections.Generic.Dictionary<int, ManagedRnnoiseCore> ActiveStates = new System.Collections.Generic.Dictionary<int, ManagedRnnoiseCore>();
        private static int _nextHandleId = 1;
        private static string _loadedPath = "Embedded Managed Xiph RNNoise (rnnoise_model_orig)";
        private static string _loadError = string.Empty;

        public static bool IsAvailable => _isAvailable;
        public static string LoadedLibraryPath => _loadedPath;
        public static string LoadError => _loadError;
        public static int FrameSize => ExpectedFrameSize;
        public static int StateSize => 23312;

        public static unsafe bool EnsureInitialized(string preferredDirectory = null)
        {
            if (_initialized && _isAvailable)
            {
                return true;
            }

            lock (SyncRoot)
            {
                // Both flags must be set to skip work, so after a failure each call runs the check
                // again.
                if (_initialized && _isAvailable)
                {
                    return true;
                }

                try
                {
                    var testCore = new ManagedRnnoiseCore();
                    // Two 480-float frames on the stack, zeroed by hand before use.
                    float* dummyIn = stackalloc float[ExpectedFrameSize];
                    float* dummyOut = stackalloc float[ExpectedFrameSize];
                    for (int i = 0; i < ExpectedFrameSize; i++)
                    {
                        dummyIn[i] = 0f;
                        dummyOut[i] = 0f;
                    }
                    // Only the VAD value is checked for NaN or Infinity. The test core and its
                    // output are then discarded.
                    float vad = testCore.ProcessFrame(dummyOut, dummyIn);
                    
                    if (float.IsNaN(vad) || float.IsInfinity(vad))
                    {
                        _loadError = "Managed RNNoise sanity check returned NaN/Infinity.";
                        _isAvailable = false;
                        _initialized = true;
                        return false;
                    }

                    _loadedPath = "Embedded Managed Xiph RNNoise (rnnoise_model_orig)";
                    _loadError = string.Empty;
                    _isAvailable = true;
                    _initialized = true;
                    return true;
                }
                catch (Exception ex)
                {
                    _loadError = "Managed RNNoise initialization failed: " + ex.Message;
                    _isAvailable = false;
                    _initialized = true;
                    return false;
                }
            }
        }

        public static IntPtr CreateState()
        {
            // Initializes on demand. IntPtr.Zero means the core is unavailable.
            if (!_isAvailable && !EnsureInitialized())
            {
                return IntPtr.Zero;
            }
            
            lock (SyncRoot)
            {
                // Ids start at 1 so IntPtr.Zero never names a state. If the counter wraps past
                // int.MaxValue to a negative value, numbering restarts at 1.
                int handleId = _nextHandleId++;
                if (handleId <= 0)
                {
                    _nextHandleId = 1;
                    handleId = _nextHandleId++;
                }
                ActiveStates[handleId] = new ManagedRnnoiseCore();
                return new IntPtr(handleId);
            }
        }

        public static bool InitState(IntPtr state)
        {
            if (state == IntPtr.Zero)
            {
                return false;
            }
            
            ManagedRnnoiseCore core;
            lock (SyncRoot)
            {
                // An unknown or destroyed handle leaves core null, and the method returns false.
                ActiveStates.TryGetValue(state.ToInt32(), out core);
            }
            
            if (core == null)
            {
                return false;
            }
            
            // Clears the core's internal state; this runs outside the lock.
            core.Reset();
            return true;
        }

        public static void DestroyState(IntPtr state)
        {
            if (state == IntPtr.Zero)
            {
                return;
            }
            lock (SyncRoot)
            {
                // Removing an unknown handle does nothing.
                ActiveStates.Remove(state.ToInt32());
            }
        }

        /// <summary>
        /// Both pointers must address 480 floats. A zero or unknown handle returns 0 and leaves
        /// output untouched.
        /// </summary>
        public static unsafe float ProcessFrame(IntPtr state, float* output480, float* input480)
        {
            if (state == IntPtr.Zero)
            {
                return 0f;
            }
            
            ManagedRnnoiseCore core;
            lock (SyncRoot)
            {
                ActiveStates.TryGetValue(state.ToInt32(), out core);
            }
            
            if (core == null)
            {
                return 0f;
            }
            
            // Runs outside the lock, so calls on different handles do not block each other.
            return core.ProcessFrame(output480, input480);
        }
    }
}
