/*
 * Produces random sample values from a Generator's Random and string sets: a five-word sentence,
 * small integers, recent dates and booleans.
 */
using System;

namespace EVVEVAN.Common.Data.DataGenerator
{
    public static class DefeaultGenerators
    {
        public static string BasicSentence(Generator generator)
        {
            var set = generator.PickRandom<StringSet>(generator.StringSets);
            // The words go adjective, verb, noun, adjective, verb, all from one randomly picked
            // set; only the first character is capitalised.
            var fullSentence = string.Join(" ", generator.PickRandom<string>(set.Adjectives), generator.PickRandom<string>(set.Verbs), generator.PickRandom<string>(set.Nouns), generator.PickRandom<string>(set.Adjectives), generator.PickRandom<string>(set.Verbs));

            return char.ToUpper(fullSentence[0]) + fullSentence.Substring(1);
        }

        public static int SmallIntGenerator(Generator generator)
        {
            // The upper bound is exclusive, so results run from 1 to 29.
            return generator.Random.Next(1, 30);
        }

        public static DateTime DateTimeGenerator(Generator generator)
        {
            var returnDateTime = DateTime.Now;

            var daysRandom = generator.Random.Next(0, 14);
            var minutesRandom = generator.Random.Next(0, 1000);
            // The day offset runs from -14 to -1 and the minute offset from -1000 to -1. Results
            // therefore lie between 14 days 16 hours 40 minutes and 1 day 1 minute before now.
            returnDateTime = returnDateTime.AddDays(-14 + daysRandom);
            returnDateTime = returnDateTime.AddMinutes(-1000 + minutesRandom);
            return returnDateTime;
        }
        public static bool BooleanGenerator(Generator generator)
        {
            // Next(0, 2) yields 0 or 1, so true and false are about equally likely.
            return generator.Random.Next(0, 2) > 0;
        }
    }
}
