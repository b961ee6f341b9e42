/*
 * Groups three word lists as public fields, initially empty; Generator.StringSets holds a filled
 * instance.
 */
using System.Collections.Generic;

namespace EVVEVAN.Common.Data.DataGenerator
{
    public class StringSet
    {
        public List<string> Verbs = new List<string>();
        public List<string> Nouns = new List<string>();
        public List<string> Adjectives = new List<string>();
    }
}
