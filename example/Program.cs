/*
 * Reads phrases from the command line, scores every pair in one batch with the "enu" engine,
 * prints each pair's score once, then prints, for each phrase, the phrases whose score passes a
 * fixed threshold.
 */
using System;
using ConfusabilityBridge;

namespace ConfusabilityExample
{
    /// <summary>
    /// Scores every pair of the phrases given on the command line, then lists what each phrase is
    /// confused with.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Passed to getConfusedWith, which by the tests lists a phrase only when its score is
        /// strictly above this value.
        /// </summary>
        static private UInt64 CONFUSION_THRESHOLD = 50;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- \"phrase one\" \"phrase two\" [more phrases]");
                return 1;
            }
            using (var clarity = new Clarity("enu"))
            {
                // One batch call scores all pairs. The loops below only read from its result, and
                // j starting at i + 1 prints each pair once.
                var evals = clarity.compare(args);
                for (int i = 0; i < args.Length; i++)
                {
                    for (int j = i + 1; j < args.Length; j++)
                    {
                        Console.WriteLine("\"{0}\" / \"{1}\": {2}", args[i], args[j], evals.lookup(args[i], args[j]));
                    }
                }
                foreach (string phrase in args)
                {
                    var confusedWith = evals.getConfusedWith(phrase, CONFUSION_THRESHOLD);
                    Console.WriteLine("\"{0}\" is confused with: {1}", phrase, confusedWith.Count == 0 ? "nothing" : string.Join(", ", confusedWith));
                }
            }
            return 0;
        }
    }
}
