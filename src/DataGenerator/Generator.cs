/*
 * Fills objects with random test data by recursing over a type's shape. Create<T> enters
 * CreateAny<T>. That method builds lists, arrays, dictionaries and other generic collections from
 * a random number of items, and builds classes through their parameterless constructor and public
 * writable members. Structs and strings go to registered creator delegates. Creators are added
 * through For and DslPart.Use, either per type with an optional member-name fragment in
 * CreateFunctions, or per exact member of a declaring type in SpecificCreateFunctions. Random is
 * the single source that PickRandom and CreateList draw on, and it is handed to every creator
 * through the generator.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace EVVEVAN.Common.Data.DataGenerator
{
    public class Generator
    {
        public readonly Random Random;
        public List<StringSet> StringSets = new List<StringSet>()
        {
            new StringSet()
            {
                Verbs = new List<string>()
                            {
                                "kat","hat","kanin","Jens Jensby","Ole Olsby","hest","giraf","tapir","fakir"
                            },
                Nouns = new List<string>() 
                            {
                                "drikker","spiser","slår","giver","vander","indtager","erobrer","farver","lakerer"
                            },
                Adjectives = new List<string>()
                                {
                                    "gul","vred","sort","rød","kommunistisk","offensiv","passiv","død","kørende","uendelig","meget smuk","grim","panisk"
                                }
            }
        };

        /// <summary>
        /// Type-wide creators, newest first. Each holds a Func&lt;Generator, T&gt; stored as object
        /// and a member-name fragment, where "" matches any name.
        /// </summary>
        private List<CreateFunc> CreateFunctions = new List<CreateFunc>();
        /// <summary>
        /// Member-level creators keyed by the type the member is read from. CreateObject searches
        /// them by exact member name before it falls back to type-wide creators.
        /// </summary>
        private Dictionary<Type, List<CreateFunc>> SpecificCreateFunctions = new Dictionary<Type, List<CreateFunc>>();
        /// <summary>
        /// Classes under construction on the current recursion path. The try/finally in
        /// CreateAny&lt;T&gt; removes each entry again, so a later sibling member of the same class
        /// type is still built.
        /// </summary>
        private HashSet<Type> TypesInCreation = new HashSet<Type>();

        public Generator()
        {
            if (Random == null)
                Random = new Random();
            _addDefaultCreators();
        }

        public Generator(int seed)
            : this()
        {
            // Runs after this() has already stored an unseeded Random and registered the defaults.
            // A readonly field may still be reassigned inside a constructor.
            Random = new Random(seed);
        }


        public T Create<T>()
        {
            return CreateAny<T>();
        }

        public T PickRandom<T>(IEnumerable<T> list)
        {
            var ret = list.ToList();
            // The sequence is materialized once, and Next's upper bound is exclusive, so any index
            // 0..Count-1 can come up. An empty sequence gives Next(0, 0) == 0, and ret[0] then
            // throws ArgumentOutOfRangeException.
            return ret[Random.Next(0, ret.Count)];
        }

        private object CreateAny(Type type, String name = "")
        {
            // Bridges a runtime Type to the generic CreateAny<T>. The lookup by a single string
            // parameter selects the generic overload rather than this one, which takes a Type
            // first. Exceptions from inside arrive wrapped in TargetInvocationException.
            var method = GetType().GetMethod("CreateAny", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(string) }, null);

            return method.MakeGenericMethod(type).Invoke(this, new object[] { name });
        }

        /// <summary>
        /// name is the field or property being filled, or "" for top-level values and collection
        /// items. It only affects which creator is chosen for non-class types.
        /// </summary>
        private T CreateAny<T>(String name = "")
        {
            var type = typeof(T);
            if (typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(String))
            {
                // A generic enumerable gets a List of its first type argument: returned as it is
                // where T takes a List, used as the keys of a dictionary, or else handed to T's
                // constructor, as for a HashSet.
                if (type.IsGenericType)
                {
                    var list = CreateList(type.GetGenericArguments().First());
                    if (typeof(IDictionary).IsAssignableFrom(type))
                    {
                        var dictionary = (IDictionary)Activator.CreateInstance(type);
                        // Keys come from the random list, so a duplicate key overwrites the
                        // earlier entry, and the dictionary can hold fewer entries than the list
                        // had items. Each value is a fresh CreateAny of the last type argument.
                        foreach (var key in list) dictionary[key] = CreateAny(type.GetGenericArguments().Last());
                        return (T)dictionary;
                    }
                    // List<int>, IList<int> and IEnumerable<int> take the list as it is. A type
                    // with no constructor accepting it makes Activator.CreateInstance throw.
                    return type.IsInstanceOfType(list) ? (T)list : (T)Activator.CreateInstance(type, list);
                }

                // Arrays are not generic types, so int[] reaches this branch and is copied element
                // by element from a List<int>. A non-generic, non-array enumerable skips both
                // branches and is handled below as a class or a struct.
                if (type.IsArray)
                {
                    var list = CreateList(type.GetElementType());
                    var ret = Array.CreateInstance(type.GetElementType(), list.Count);
                    for (int i = 0; i < list.Count; i++)
                    {
                        ret.SetValue(list[i], i);
                    }
                    return (T)(object)ret;
                }

            }

            // Nullable<T> is a struct, so nullable members come here and need their own creators.
            // A class already being created further up, such as a parent reference, is left null.
            if (type.IsClass && type != typeof(String))
            {
                // Add returns false when the type is already on the path. The finally removes the
                // type even when creating one of its members throws.
                if (!TypesInCreation.Add(type)) return default(T);
                try { return (T)CreateObject<T>(); }
                finally { TypesInCreation.Remove(type); }
            }
            else
            {
                // Values such as int, DateTime or bool? come only from a creator whose delegate
                // type is exactly Func<Generator, T>.
                var creator = GetCreator<T>(name);
                if (creator != null) return creator(this);

                throw new Exception("No matcher found for type [" + typeof(T).FullName + "]");
            }

        }

        private IList CreateList(Type itemtype)
        {
            var ret = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(new[] { itemtype }));
            // The upper bound is exclusive, giving 0 to 29 items, so an empty collection is
            // possible.
            var count = Random.Next(0, 30);

            for (int i = 0; i < count; i++)
            {
                // Items get no member name, so an unnamed creator for the item type is taken
                // before a named one.
                ret.Add(CreateAny(itemtype));
            }

            return ret;
        }

        private object CreateObject<T>()
        {
            var type = typeof(T);
            // Requires a public parameterless constructor; a class without one throws here.
            var ret = Activator.CreateInstance(type);

            // Only creators filed under exactly this type apply here. Ones registered with
            // For<Base, ...> are not found for a derived class.
            var funcs = SpecificCreateFunctions.ContainsKey(type) ? SpecificCreateFunctions[type] : new List<CreateFunc>();

            foreach (var f in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {

                // Member names are compared exactly. When a member was registered twice, the first
                // registration wins, since Use appends. A result of the wrong type makes SetValue
                // throw.
                var match = funcs.FirstOrDefault(x => x.NameMatch == f.Name);
                var obj = match == null ? CreateAny(f.FieldType, f.Name) : ((Delegate)match.Func).DynamicInvoke(this);
                f.SetValue(ret, obj);
            }
            foreach (var prop in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                // Read-only properties keep what the constructor gave them. Fields are always
                // filled, and before any property.
                if (prop.CanWrite)
                {
                    var match = funcs.FirstOrDefault(x => x.NameMatch == prop.Name);
                    var obj = match == null ? CreateAny(prop.PropertyType, prop.Name) : ((Delegate)match.Func).DynamicInvoke(this);
                    prop.SetValue(ret, obj, null);
                }
            }

            return ret;
        }

        private object Create(Type type, String name)
        {
            var genericMethodInfo = GetType().GetMethod("Create", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            var m = genericMethodInfo.MakeGenericMethod(type);
            return m.Invoke(this, new object[] { name });
        }

        private Func<Generator, T> GetCreator<T>(String name = "")
        {
            var matchingCreateFuncs =
                CreateFunctions.Select(x => new { x, f = x.Func as Func<Generator, T> })
                               .Where(f => f.f != null)
                               .Select(f => f.x);

            if (name != null)
            {
                // OrderByDescending is stable: creators whose fragment occurs in name move ahead,
                // and registration order holds within each group. Example: given the default
                // string creator and a later For<string>("Email"), member "UserEmail" matches both
                // and gets the newer Email creator. "Title" and a nameless collection item both
                // get the default.
                matchingCreateFuncs = matchingCreateFuncs.OrderByDescending(x => name.Contains(x.NameMatch));
            }
            // Null when no creator fits, which CreateAny<T> turns into an exception.
            return matchingCreateFuncs.Select(x => x.Func as Func<Generator, T>).FirstOrDefault();
        }

        private void _addDefaultCreators()
        {
            this.For<DateTime>().Use(DefeaultGenerators.DateTimeGenerator);
            this.For<String>().Use(DefeaultGenerators.BasicSentence);
            this.For<int>().Use(DefeaultGenerators.SmallIntGenerator);
            this.For<bool>().Use(DefeaultGenerators.BooleanGenerator);

            // The lambdas yield delegates typed Func<Generator, DateTime?> and so on. Delegate
            // variance does not cover value types, so the plain methods would not match a nullable
            // member.
            this.For<DateTime?>().Use(gen => DefeaultGenerators.DateTimeGenerator(gen));
            this.For<Int32?>().Use(gen => DefeaultGenerators.SmallIntGenerator(gen));
            this.For<bool?>().Use(gen => DefeaultGenerators.BooleanGenerator(gen));
        }

        /// <summary>
        /// nameMatcher is a substring tested against member names. "" lets the creator serve any
        /// member or item of type T.
        /// </summary>
        public DslPart<T> For<T>(String nameMatcher = "")
        {
            return new DslPart<T>(this, nameMatcher);
        }

        /// <summary>
        /// expr must be a plain member access such as x =&gt; x.Name. Use files the creator under
        /// the type the member is read from and under the member's name.
        /// </summary>
        public DslPart<T> For<TIn, T>(System.Linq.Expressions.Expression<Func<TIn, T>> expr)
        {
            return new DslPart<T>(this, expr);
        }

        private class CreateFunc
        {
            public Object Func;
            public String NameMatch = "";
        }

        public class DslPart<T>
        {
            private readonly String _name;
            private readonly System.Linq.Expressions.Expression _expr;
            private readonly Generator _generator;

            public DslPart(Generator g, System.Linq.Expressions.Expression expr)
            {
                _generator = g;
                _expr = expr;
            }

            public DslPart(Generator g, string name)
            {
                _generator = g;
                _name = name;
            }

            public void Use(Func<Generator, T> func)
            {
                if (_expr == null)
                {
                    var funcsField = _generator.GetType().GetField("CreateFunctions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (funcsField != null)
                    {
                        var funcs = funcsField.GetValue(_generator);
                        if (funcs != null)
                        {
                            ((List<CreateFunc>)funcs).Insert(0, new CreateFunc() { NameMatch = _name, Func = func });
                            return;
                        }
                    }
                } else
                {
                    var funcsField = _generator.GetType().GetField("SpecificCreateFunctions", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    if (funcsField != null)
                    {
                        var funcs = funcsField.GetValue(_generator) as Dictionary<Type, List<CreateFunc>>;
                        var exLambda = (System.Linq.Expressions.LambdaExpression)_expr;
                        if (exLambda != null && funcs != null)
                        {
                            // A body that is not a member access, such as a method call or a
                            // conversion like x => (object)x.Id, gives null here and ends in the
                            // exception below.
                            var expr = (exLambda.Body as System.Linq.Expressions.MemberExpression);
                            if (expr != null)
                            {
                                var fieldName = expr.Member.Name;

                                // The key is the type of the expression the member is read from.
                                // For x => x.Address.Street that is the Address type, not TIn.
                                if (!funcs.ContainsKey(expr.Expression.Type))
                                {
                                    funcs.Add(expr.Expression.Type, new List<CreateFunc>());
                                }

                                funcs[expr.Expression.Type].Add(new CreateFunc() { NameMatch = fieldName, Func = func });

                                return;
                            }
                        }
                    }
                }

                throw new InvalidOperationException("Unhandled exception");
            }
        }
    }
}
