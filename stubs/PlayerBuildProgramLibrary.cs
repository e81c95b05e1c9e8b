// Stand-in for the editor's player build program library: the members this program calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PlayerBuildProgramLibrary
{
    public abstract class PlayerBuildProgramBase(string[] args) : IDisposable
    {
        protected readonly string[] Args = args;
        public void RunBuildProgram() => SetupPlayerBuild();
        protected abstract void SetupPlayerBuild();
        public void Dispose() { }
    }

    public static class StringExtensions
    {
        public static string Replace(this string text, Dictionary<string, string> replacements) =>
            replacements.Aggregate(text, (result, r) => result.Replace(r.Key, r.Value));
    }
}
