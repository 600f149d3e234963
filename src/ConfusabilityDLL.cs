/*
 * Scores how easily two phrases could be confused by calling a native engine through P/Invoke.
 * Clarity gets an engine handle from setup, transcribes each cleaned phrase once, and keeps the
 * native transcription buffer in a per-instance dictionary. It then hands two transcriptions to
 * getConfusability. Scores are memoized in a static Evaluation that every Clarity instance shares,
 * keyed on an unordered pair of phrases joined by ";;". Dispose returns every stored transcription
 * to the engine before releasing the handle, and ConfusabilityFunctions routes each call to the
 * x64 or x86 library by pointer size.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace ConfusabilityBridge
{
    public class Clarity : System.IDisposable
    {
        /// <summary>
        /// Joins the two phrases of a pair into one dictionary key, so every public entry point
        /// strips it from its inputs before building or comparing keys.
        /// </summary>
        static private string DELIMETER_STR = ";;";

        /// <summary>
        /// Holds scores for unordered pairs of phrases; a pair and its reverse count as the same
        /// pair.
        /// </summary>
        public class Evaluation
        {
            /// <summary>
            /// Keys are "a;;b" in the order the pair was first added, so every read must try both
            /// orders.
            /// </summary>
            private Dictionary<string, UInt64> mResultMap = new Dictionary<string, UInt64>();

            internal Evaluation() { }

            internal void addConfusor(string a, string b, UInt64 confusability)
            {
                // The separator is stripped as contains, lookup and getConfusedWith strip it.
                a = a.Replace(DELIMETER_STR, "");
                b = b.Replace(DELIMETER_STR, "");
                // A pair already present in either order keeps its first score, and the check also
                // keeps Dictionary.Add from throwing on a repeated key.
                if (contains(a, b))
                    return;
                mResultMap.Add(a + DELIMETER_STR + b, confusability);
            }

            public bool contains(string a, string b)
            {
                a = a.Replace(DELIMETER_STR, "");
                b = b.Replace(DELIMETER_STR, "");
                return mResultMap.ContainsKey(a + DELIMETER_STR + b) || mResultMap.ContainsKey(b + DELIMETER_STR + a);
            }

            /// <summary>
            /// Unknown pairs return 0, which looks the same as a stored score of 0, so callers that
            /// need the difference call contains first, as compare does.
            /// </summary>
            public UInt64 lookup(string a, string b)
            {
                a = a.Replace(DELIMETER_STR, "");
                b = b.Replace(DELIMETER_STR, "");

                if (mResultMap.ContainsKey(a + DELIMETER_STR + b))
                {
                    return mResultMap[a + DELIMETER_STR + b];
                }
                else if (mResultMap.ContainsKey(b + DELIMETER_STR + a))
                {
                    return mResultMap[b + DELIMETER_STR + a];
                }
                else
                {
                    return 0;
                }
            }

            /// <summary>
            /// Walks every key and returns the other half of each pair that contains top and has a
            /// score strictly above the threshold. For example, with "cat;;hat"=70 and
            /// "cat;;dog"=20, top "cat" and threshold 50 give ["hat"], while threshold 70 gives an
            /// empty list.
            /// </summary>
            public List<string> getConfusedWith(string top, UInt64 confusionThreshold)
            {
                top = top.Replace(DELIMETER_STR, "");
                var confusedWithList = new List<string>();
                foreach (string key in mResultMap.Keys)
                {
                    if (mResultMap[key] > confusionThreshold)
                    {
                        var splitComps = key.Split(new string[] { DELIMETER_STR }, StringSplitOptions.None);
                        if (splitComps[0] == top)
                        {
                            confusedWithList.Add(splitComps[1]);
                        }
                        else if (splitComps[1] == top)
                        {
                            confusedWithList.Add(splitComps[0]);
                        }
                    }
                }
                return confusedWithList;
            }
        }

        /// <summary>
        /// Pointer and element count exactly as getTranscription returned them; the buffer stays
        /// with the engine until Dispose hands it back through returnTranscription.
        /// </summary>
        private struct TRANSCRIPTION
        {
            public System.IntPtr transcription;
            public UInt64 count;
        }

        /// <summary>
        /// Static, so a score cached by one instance is returned by every other instance and
        /// survives Dispose; clearInternalCache swaps in an empty cache.
        /// </summary>
        private static Evaluation mInternalCache = new Evaluation();
        public static void clearInternalCache()
        {
            mInternalCache = new Evaluation();
        }

        /// <summary>
        /// Zero after Dispose, which keeps cleanup from running twice on the same handle.
        /// </summary>
        private System.IntPtr mConfPtr = System.IntPtr.Zero;
        /// <summary>
        /// Only successful transcriptions are stored here, keyed by the cleaned phrase, and each
        /// one is returned to the engine in Dispose.
        /// </summary>
        private Dictionary<string, TRANSCRIPTION> mTranscriptions = new Dictionary<string, TRANSCRIPTION>();

        public Clarity(string languageCode = "enu")
        {
            mConfPtr = ConfusabilityFunctions.setup(languageCode);
        }

        /// <summary>
        /// Tries the shared cache first, then scores phrases equal apart from case as 100 without
        /// an engine call or a cache entry. Otherwise it transcribes both phrases and caches the
        /// engine's score. For example, "Play;;" and "play" both clean to "play" and score 100.
        /// </summary>
        public UInt64 compare(string a, string b)
        {
            if (mInternalCache.contains(a, b))
            {
                return mInternalCache.lookup(a, b);
            }
            var aClean = a.Replace(DELIMETER_STR, "");
            var bClean = b.Replace(DELIMETER_STR, "");
            if (aClean.ToLower() == bClean.ToLower())
            {
                return 100;
            }
            UInt64 confusability;
            var aTranscription = transcribeString(aClean);
            var bTranscription = transcribeString(bClean);
            // A failed transcription or score is not cached: the pair scores 0 and is tried again
            // on the next call.
            if (!mTranscriptions.ContainsKey(aClean) || !mTranscriptions.ContainsKey(bClean)
                || ConfusabilityFunctions.getConfusability(mConfPtr, aTranscription.transcription, aTranscription.count, bTranscription.transcription, bTranscription.count, out confusability) != 0)
            {
                return 0;
            }
            // The cleaned forms are cached, so later calls with or without the separator find the
            // same entry.
            mInternalCache.addConfusor(aClean, bClean, confusability);
            return confusability;
        }

        /// <summary>
        /// Returns the stored transcription when there is one. On engine failure it returns the
        /// struct without storing it, and compare detects that by checking mTranscriptions rather
        /// than this return value.
        /// </summary>
        private TRANSCRIPTION transcribeString(string trans)
        {
            if (mTranscriptions.ContainsKey(trans))
            {
                return mTranscriptions[trans];
            }
            TRANSCRIPTION transcription = new TRANSCRIPTION();
            if (ConfusabilityFunctions.getTranscription(mConfPtr, trans, out transcription.transcription, out transcription.count) == 0)
            {
                mTranscriptions.Add(trans, transcription);
            }
            return transcription;
        }

        /// <summary>
        /// Scores each unordered pair with i &lt; j, so n strings give n(n-1)/2 calls, for example
        /// 6 for 4 strings. Failed pairs are recorded as 0, and a repeated pair keeps its first
        /// score.
        /// </summary>
        public Evaluation compare(string[] strs)
        {
            Evaluation evals = new Evaluation();
            for (int i = 0; i < strs.Length; i++)
            {
                for (int j = i + 1; j < strs.Length; j++)
                {
                    evals.addConfusor(strs[i], strs[j], this.compare(strs[i], strs[j]));
                }
            }
            return evals;
        }

        /// <summary>
        /// Transcriptions belong to the engine handle, so they are returned before cleanup.
        /// Clearing the dictionary and zeroing the handle make a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            foreach (TRANSCRIPTION elem in mTranscriptions.Values)
            {
                ConfusabilityFunctions.returnTranscription(mConfPtr, elem.transcription);
            }
            mTranscriptions.Clear();
            if (mConfPtr != System.IntPtr.Zero)
            {
                ConfusabilityFunctions.cleanup(mConfPtr);
                mConfPtr = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Also runs after an explicit Dispose; the cleared dictionary and zeroed handle then make
        /// it a no-op.
        /// </summary>
        ~Clarity()
        {
            this.Dispose();
        }
    }

    /// <summary>
    /// Each public method calls the x64 import when IntPtr.Size is 8 and the x86 import otherwise.
    /// Only the x86 imports state Cdecl because x64 has a single calling convention.
    /// </summary>
    public class ConfusabilityFunctions
    {
        [DllImport("confusability\\x86\\Confusability.dll", EntryPoint = "setup", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr setup32(string languageCode);

        [DllImport("confusability\\x64\\Confusability.dll", EntryPoint = "setup")]
        private static extern IntPtr setup64(string languageCode);

        public static IntPtr setup(string languageCode = "enu")
        {
            if (IntPtr.Size == 8)
            {
                return setup64(languageCode);
            }
            else
            {
                return setup32(languageCode);
            }
        }

        [DllImport("confusability\\x86\\Confusability.dll", EntryPoint = "computeConfusability", CallingConvention = CallingConvention.Cdecl)]
        private static extern int computeConfusability32(IntPtr component, string confuseA, string confuseB, out UInt64 confusability);

        [DllImport("confusability\\x64\\Confusability.dll", EntryPoint = "computeConfusability")]
        private static extern int computeConfusability64(IntPtr component, string confuseA, string confuseB, out UInt64 confusability);

        /// <summary>
        /// Takes plain strings and leaves them to default string marshalling, unlike
        /// getTranscription, which passes an explicit UTF-8 buffer.
        /// </summary>
        public static int computeConfusability(IntPtr component, string confuseA, string confuseB, out UInt64 confusability)
        {
            if (IntPtr.Size == 8)
            {
                return computeConfusability64(component, confuseA, confuseB, out confusability);
            }
            else
            {
                return computeConfusability32(component, confuseA, confuseB, out confusability);
            }
        }

        /// <summary>
        /// The x86 entry reports the transcription count as 32 bits, while the x64 entry uses 64
        /// bits.
        /// </summary>
        [DllImport("confusability\\x86\\Confusability.dll", EntryPoint = "getTranscription", CallingConvention = CallingConvention.Cdecl)]
        private static extern int getTranscription32(IntPtr comp, IntPtr transcribe, out System.IntPtr transcriptions, out UInt32 transCount);

        [DllImport("confusability\\x64\\Confusability.dll", EntryPoint = "getTranscription")]
        private static extern int getTranscription64(IntPtr comp, IntPtr transcribe, out System.IntPtr transcriptions, out UInt64 transCount);

        public static int getTranscription(IntPtr comp, string transcribe, out System.IntPtr transcriptions, out UInt64 transCount)
        {
            // The phrase's UTF-8 buffer is freed once the engine has transcribed it.
            using (var utf8 = new Utf8String(transcribe))
            {
                if (IntPtr.Size == 8)
                {
                    return getTranscription64(comp, utf8.IntPtr, out transcriptions, out transCount);
                }
                else
                {
                    // Widens the 32-bit count so callers see one UInt64 signature on both
                    // architectures.
                    UInt32 count32;
                    int res = getTranscription32(comp, utf8.IntPtr, out transcriptions, out count32);
                    transCount = count32;
                    return res;
                }
            }
        }

        [DllImport("confusability\\x86\\Confusability.dll", EntryPoint = "getConfusability", CallingConvention = CallingConvention.Cdecl)]
        private static extern int getConfusability32(IntPtr comp, IntPtr transA, UInt32 transACount, IntPtr transB, UInt32 transBCount, out UInt64 confusability);

        [DllImport("confusability\\x64\\Confusability.dll", EntryPoint = "getConfusability")]
        private static extern int getConfusability64(IntPtr comp, IntPtr transA, UInt64 transACount, IntPtr transB, UInt64 transBCount, out UInt64 confusability);

        public static int getConfusability(IntPtr comp, IntPtr transA, UInt64 transACount, IntPtr transB, UInt64 transBCount, out UInt64 confusability)
        {
            if (IntPtr.Size == 8)
            {
                return getConfusability64(comp, transA, transACount, transB, transBCount, out confusability);
            }
            else
            {
                // The counts compare passes come from getTranscription, which on x86 widened a
                // 32-bit value, so narrowing it back loses nothing.
                return getConfusability32(comp, transA, (UInt32)transACount, transB, (UInt32)transBCount, out confusability);
            }
        }

        [DllImport("confusability\\x86\\Confusability.dll", EntryPoint = "returnTranscription", CallingConvention = CallingConvention.Cdecl)]
        private static extern int returnTranscription32(IntPtr comp, IntPtr transcriptions);

        [DllImport("confusability\\x64\\Confusability.dll", EntryPoint = "returnTranscription")]
        private static extern int returnTranscription64(IntPtr comp, IntPtr transcriptions);

        public static int returnTranscription(IntPtr comp, IntPtr transcriptions)
        {
            if (IntPtr.Size == 8)
            {
                return returnTranscription64(comp, transcriptions);
            }
            else
            {
                return returnTranscription32(comp, transcriptions);
            }
        }

        [DllImport("confusability\\x86\\Confusability.dll", EntryPoint = "cleanup", CallingConvention = CallingConvention.Cdecl)]
        private static extern int cleanup32(IntPtr component);

        [DllImport("confusability\\x64\\Confusability.dll", EntryPoint = "cleanup")]
        private static extern int cleanup64(IntPtr component);

        public static int cleanup(IntPtr component)
        {
            if (IntPtr.Size == 8)
            {
                return cleanup64(component);
            }
            else
            {
                return cleanup32(component);
            }
        }

        /// <summary>
        /// Copies a managed string into unmanaged memory as NUL-terminated UTF-8, and the memory
        /// stays allocated until Dispose. For example, "é" takes 2 bytes plus the terminator, so
        /// BufferLength is 3.
        /// </summary>
        internal class Utf8String : IDisposable
        {
            private IntPtr iPtr;
            private Int32 iBufferSize;

            public IntPtr IntPtr
            {
                get { return iPtr; }
            }

            public Int32 BufferLength
            {
                get { return iBufferSize; }
            }

            public Utf8String(string aValue)
            {
                // A null string yields a zero pointer and a BufferLength of 0, and Dispose then
                // has nothing to free.
                if (aValue == null)
                {
                    iPtr = System.IntPtr.Zero;
                    return;
                }

                byte[] stringData = System.Text.Encoding.UTF8.GetBytes(aValue);
                // The extra byte holds the NUL terminator written just below.
                iPtr = Marshal.AllocHGlobal(stringData.Length + 1);

                Marshal.Copy(stringData, 0, iPtr, stringData.Length);
                Marshal.WriteByte(iPtr, stringData.Length, 0);
                iBufferSize = stringData.Length + 1;
            }

            public void Dispose()
            {
                // The pointer is zeroed after freeing, so calling Dispose again does not free the
                // same block twice.
                if(iPtr != System.IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(iPtr);
                    iPtr = System.IntPtr.Zero;
                }
            }
        }
    }
}
