/*
 * Prints lookup results from DatabaseManager for the syllables given as arguments. One argument
 * lists single characters, two list phrases, and any other count lists the top 24 characters by
 * frequency.
 */
using System;
using System.Collections.Generic;
using PriroMex;

namespace Candidates
{
    // Prints the candidates that DatabaseManager gives for one or two typed syllables.
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Runs before any lookup, in the same order the tests use.
            DatabaseManager.InitializeDatabase();

            int totalCount;
            if (args.Length == 1)
            {
                // Page 1 of size 9. totalCount counts every match, not only the nine at most
                // shown.
                List<string> characters = DatabaseManager.FindCharactersByPinyin(args[0], 1, 9, out totalCount);
                Console.WriteLine(string.Join(" ", characters) + " (" + totalCount + " in all)");
            }
            else if (args.Length == 2)
            {
                // The arguments become the syllable sequence. The tests show that a phrase page
                // may also contain ">>>" paging markers, and these print with the phrases.
                List<string> phrases = DatabaseManager.FindPhrasesByPinyinSequence(new List<string>(args), 1, 9, out totalCount);
                Console.WriteLine(string.Join(" ", phrases) + " (" + totalCount + " in all)");
            }
            else
            {
                Console.WriteLine(string.Join(" ", DatabaseManager.FindTop24CharactersByFrequency()));
            }
        }
    }
}
