using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The reader stand-in is one device per process: the tests take turns at it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velderen.UCR10.Tests
{
    /// <summary>Writes the stand-in's field file, ucr10-field.txt in the current directory.</summary>
    internal static class Field
    {
        internal const string Reader = "reader firmware=3.7 serial=1A2B3C4D type=0x0F band=4 min=0 max=14 power=20 mode=0";

        /// <summary>
        /// The test's name goes in as a comment, so each test's text differs and the stand-in loads it afresh.
        /// </summary>
        internal static void Write(string lines, [CallerMemberName] string test = "")
        {
            File.WriteAllText("ucr10-field.txt", "# " + test + "\n" + lines + "\n");
        }

        /// <summary>Plugs in the default reader with these tag lines and opens it.</summary>
        internal static Ucr10Reader Open(string tags = "", [CallerMemberName] string test = "")
        {
            Write(Reader + "\n" + tags, test);
            return Ucr10Reader.Open();
        }

        internal static void Unplug() { File.Delete("ucr10-field.txt"); }

        internal static Ucr10Exception Throws(int status, System.Action call)
        {
            var e = Assert.Throws<Ucr10Exception>(call);
            Assert.Equal(status, e.Status);
            return e;
        }
    }
}
