// Stand-in for UnityEngine.Profiling.Profiler and UnityEngine.Assertions.Assert (Unity is not here):
// there is no profiler to feed, so samples are no-ops; assertions throw AssertionException when they fail.
using System;
using System.Collections.Generic;

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        readonly string userMessage;

        public AssertionException(string message, string userMessage) : base(message)
        {
            this.userMessage = userMessage;
        }

        public override string Message
        {
            get { return userMessage == null ? base.Message : base.Message + "\n" + userMessage; }
        }
    }

    /// <summary>
    /// Unity's Assert methods compile away when UNITY_ASSERTIONS is not defined, as in release
    /// players. These always check and always throw.
    /// </summary>
    public static class Assert
    {
        static void Fail(string message, string userMessage)
        {
            throw new AssertionException(message, userMessage);
        }

        public static void IsTrue(bool condition) { IsTrue(condition, null); }
        public static void IsTrue(bool condition, string message)
        {
            if (!condition) Fail("Value was False\nExpected: True", message);
        }

        public static void IsNotNull<T>(T value) where T : class { IsNotNull(value, null); }
        public static void IsNotNull<T>(T value, string message) where T : class
        {
            if (IsNullValue(value)) Fail("Value was Null\nExpected: Value was not Null", message);
        }

        public static void AreEqual<T>(T expected, T actual) { AreEqual(expected, actual, null); }
        public static void AreEqual<T>(T expected, T actual, string message)
        {
            if (!EqualityComparer<T>.Default.Equals(expected, actual))
                Fail("Values are not equal.\nExpected: " + expected + " == " + actual, message);
        }

        // A destroyed UnityEngine.Object counts as null, as Unity's == does.
        static bool IsNullValue(object value)
        {
            if (value == null) return true;
            Object obj = value as Object;
            return (object)obj != null && obj == null;
        }
    }
}
