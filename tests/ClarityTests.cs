/*
 * Checks the Clarity wrapper and the raw ConfusabilityFunctions calls against the same engine. The
 * tests assert that single-pair and batch scores agree, that batch results ignore pair order and
 * repeats, and how thresholds choose confusions. They also check that the score cache is shared
 * across instances and can be cleared, and that disposal and finalization leave later instances
 * working.
 */
using System;
using System.Runtime.CompilerServices;
using Xunit;

namespace ConfusabilityBridge.Tests
{
    // One class, so its tests run one at a time around the static cache they share.
    public class ClarityTests
    {
        [Fact]
        public void comparesTwoPhrases()
        {
            using (var clarity = new Clarity())
            {
                // A one-word difference must score above unrelated phrases, and a difference in
                // case alone still gives the top score of 100.
                Assert.True(clarity.compare("lights on", "lights off") > clarity.compare("lights on", "play music"));
                Assert.Equal(100UL, clarity.compare("Lights On", "lights on"));
            }
        }

        [Fact]
        public void comparesAList()
        {
            var phrases = new[] { "open door", "close door", "open drawer", "closed drawer" };
            using (var clarity = new Clarity())
            {
                var evals = clarity.compare(phrases);
                for (int i = 0; i < phrases.Length; i++)
                {
                    for (int j = i + 1; j < phrases.Length; j++)
                    {
                        Assert.True(evals.contains(phrases[i], phrases[j]));
                        Assert.Equal(clarity.compare(phrases[i], phrases[j]), evals.lookup(phrases[i], phrases[j]));
                    }
                }
                // Phrases given twice bring the same pair twice, in both orders; it is kept once.
                var repeated = clarity.compare(new[] { "open door", "close door", "open door", "close door" });
                // The pair is asked for in the reverse of its first order and must still match the
                // single-pair score.
                Assert.Equal(clarity.compare("open door", "close door"), repeated.lookup("close door", "open door"));
            }
        }

        [Fact]
        public void readsAnEvaluation()
        {
            using (var clarity = new Clarity())
            {
                var evals = clarity.compare(new[] { "lights on", "lights off", "play music", "call;; mom twice", "call mom" });
                UInt64 score = clarity.compare("lights on", "lights off");
                Assert.True(evals.contains("lights off", "lights on"));
                Assert.Equal(score, evals.lookup("lights off", "lights on"));
                Assert.False(evals.contains("lights on", "dim lights"));
                // A pair that was never compared reads as 0 instead of failing.
                Assert.Equal(0UL, evals.lookup("lights on", "dim lights"));
                // With a threshold of score - 1 the one match is listed, and with a threshold
                // equal to score it is dropped, so the comparison is strictly greater.
                Assert.Equal(new[] { "lights off" }, evals.getConfusedWith("lights on", score - 1));
                Assert.Empty(evals.getConfusedWith("lights on", score));
                Assert.True(evals.contains("call mom", "call;; mom twice"));
                // The stray punctuation does not change the score, and getConfusedWith returns the
                // phrase without it, not as it was passed in.
                Assert.Equal(clarity.compare("call mom", "call mom twice"), evals.lookup("call mom", "call;; mom twice"));
                Assert.Equal(new[] { "call mom twice" }, evals.getConfusedWith("call mom", 50));
            }
        }

        [Fact]
        public void clearsTheSharedCache()
        {
            using (var english = new Clarity("enu"))
            using (var unknown = new Clarity("xxx"))
            {
                // Both instances read the same cache, so the instance with the unknown code
                // returns the English score until the cache is cleared. After that it yields 0.
                UInt64 score = english.compare("wind the clock", "find the lock");
                Assert.NotEqual(0UL, score);
                Assert.Equal(score, unknown.compare("wind the clock", "find the lock"));
                Clarity.clearInternalCache();
                Assert.Equal(0UL, unknown.compare("wind the clock", "find the lock"));
                // The failed score is not cached, so the English instance still scores the pair.
                Assert.Equal(score, english.compare("wind the clock", "find the lock"));
            }
        }

        /// <summary>
        /// NoInlining keeps the instance in its own frame, so it is unreachable once this returns
        /// and GC.Collect can finalize it after the two Dispose calls.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void useAndDisposeTwice()
        {
            var clarity = new Clarity();
            clarity.compare("pack the bag", "back the bag");
            clarity.Dispose();
            clarity.Dispose();
        }

        [Fact]
        public void releasesNativeMemoryOnce()
        {
            useAndDisposeTwice();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            using (var clarity = new Clarity())
            {
                Assert.Equal(50UL, clarity.compare("stop", "Spot!"));
            }
        }

        [Fact]
        public void callsTheEngineDirectly()
        {
            // setup gives IntPtr.Zero for an unrecognized code. The "enu" handle serves every call
            // below and is released by cleanup last.
            Assert.Equal(IntPtr.Zero, ConfusabilityFunctions.setup("xxx"));
            IntPtr comp = ConfusabilityFunctions.setup("enu");
            UInt64 direct;
            Assert.Equal(0, ConfusabilityFunctions.computeConfusability(comp, "turn left", "turn right", out direct));
            using (var clarity = new Clarity())
            {
                Assert.Equal(clarity.compare("turn left", "turn right"), direct);
            }
            IntPtr a, b;
            UInt64 aCount, bCount, score;
            // Transcriptions scored through getConfusability must equal the computeConfusability
            // score, and each pointer goes back through returnTranscription before cleanup.
            Assert.Equal(0, ConfusabilityFunctions.getTranscription(comp, "turn left", out a, out aCount));
            Assert.Equal(0, ConfusabilityFunctions.getTranscription(comp, "turn right", out b, out bCount));
            Assert.Equal(0, ConfusabilityFunctions.getConfusability(comp, a, aCount, b, bCount, out score));
            Assert.Equal(direct, score);
            Assert.Equal(0, ConfusabilityFunctions.returnTranscription(comp, a));
            Assert.Equal(0, ConfusabilityFunctions.returnTranscription(comp, b));
            Assert.Equal(0, ConfusabilityFunctions.cleanup(comp));
        }
    }
}
