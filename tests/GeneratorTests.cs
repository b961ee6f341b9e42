/*
 * xUnit tests for Generator, which fills a new object's public fields and properties with
 * generated values. They check that simple types, nullable values, collections and nested objects
 * are filled, while a member of the created object's own type is left null. They also check that
 * one seed repeats the same values and that a type with no creator fails. Creators registered by
 * member name or by member expression replace the generated value only for the members they match.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EVVEVAN.Common.Data.DataGenerator;
using Xunit;

namespace EVVEVAN.Common.Data.Tests
{
    public class Person
    {
        public string Name;
        public int Age { get; set; }
        public bool Active { get; set; }
        public DateTime Born { get; set; }
        public int? Score { get; set; }
        public DateTime? Left;
        public List<Address> Addresses { get; set; }
        public int[] Numbers;
        public Address Home { get; set; }
        public Person Manager { get; set; }
        public Dictionary<string, int> Tags;
        public HashSet<int> Codes;
    }

    public class Employee : Person
    {
    }

    public class Address
    {
        public string Street { get; set; }
        public int Number;
    }

    public class Account
    {
        public long Balance;
    }

    public class GeneratorTests
    {
        [Fact]
        public void CreateFillsMembersAndRepeatsWithSameSeed()
        {
            var person = new Generator(7).Create<Person>();
            var again = new Generator(7).Create<Person>();

            Assert.False(string.IsNullOrEmpty(person.Name));
            Assert.InRange(person.Age, 1, 29);
            Assert.True(person.Born < DateTime.Now);
            Assert.True(person.Score.HasValue && person.Left.HasValue);
            Assert.NotNull(person.Addresses);
            Assert.NotNull(person.Numbers);
            Assert.False(string.IsNullOrEmpty(person.Home.Street));
            // Manager has the type being created, and it is expected to stay null.
            Assert.Null(person.Manager);
            Assert.NotNull(person.Tags);
            Assert.NotNull(person.Codes);

            Assert.Equal(person.Name, again.Name);
            Assert.Equal(person.Age, again.Age);
            Assert.Equal(person.Score, again.Score);
            Assert.Equal(person.Numbers, again.Numbers);
            Assert.Equal(person.Addresses.Count, again.Addresses.Count);
            Assert.Equal(person.Home.Street, again.Home.Street);
            Assert.Equal(person.Tags, again.Tags);
        }

        [Fact]
        public void CreateThrowsForMemberWithoutCreator()
        {
            // No creator exists for long. The error reaches the caller wrapped in a
            // TargetInvocationException, with the real message on the inner exception.
            var ex = Assert.Throws<TargetInvocationException>(() => new Generator().Create<Account>());

            Assert.Contains("No matcher found for type [System.Int64]", ex.InnerException.Message);
        }

        [Fact]
        public void RegisteredCreatorsFillMatchingMembers()
        {
            var generator = new Generator(1);
            // Matches string members named Street in any type, but not other string members such
            // as Person.Name.
            generator.For<string>("Street").Use(g => "Main street");
            // Applies to Person.Age only, not to other int members such as Address.Number.
            generator.For<Person, int>(x => x.Age).Use(g => 99);

            var person = generator.Create<Person>();

            Assert.Equal("Main street", person.Home.Street);
            Assert.NotEqual("Main street", person.Name);
            Assert.Equal(99, person.Age);
            Assert.NotEqual(99, person.Home.Number);
            // A registration for the derived type sets Age on created Employee objects.
            generator.For<Employee, int>(x => x.Age).Use(g => 77);
            Assert.Equal(77, generator.Create<Employee>().Age);
            // A cast around the member is not a plain member access, so registration throws.
            Assert.Throws<InvalidOperationException>(() => generator.For<Person, object>(x => (object)x.Age).Use(g => 1));
        }
    }
}
