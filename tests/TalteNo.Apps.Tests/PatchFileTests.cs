/*
 * Tests the file patching delegates in the inherited temporary folder. The theory builds a basis
 * file, a delta file and a directory, then points one argument at a missing or clashing path. It
 * checks which error is reported and that no target file appears. The other test wraps a librsync
 * delta in the turbo patch format and applies it to a file in place.
 */
using System;
using System.IO;
using System.Linq;
using TalteNo.Core.IO;
using TalteNo.LibTurboPatch;
using TalteNo.Librsync;
using Xunit;
using Path = TalteNo.Core.IO.Path;

namespace TalteNo.Apps.Tests
{
    public class PatchFileTests : Parts
    {
        /// <summary>
        /// Cases: missing basis, missing delta, target equal to the existing basis, and target
        /// equal to an existing directory.
        /// </summary>
        [Theory]
        [InlineData("missing", "delta", "target", typeof(NotExistingFile))]
        [InlineData("basis", "missing", "target", typeof(Librsync.NotExistingDiffFile))]
        [InlineData("basis", "delta", "basis", typeof(ConflictingFile))]
        [InlineData("basis", "delta", "dir", typeof(ConflictingDir))]
        public void PatchFileRefusesMissingInputsAndAnExistingTarget(string basis, string delta, string target, Type expected)
        {
            File.WriteAllText(At("basis"), "basis");
            File.WriteAllText(At("delta"), "delta");
            Directory.CreateDirectory(At("dir"));
            Exception handled = null;

            Get<PatchFileDelegate>()(new Path(At(basis)), new Path(At(delta)), new Path(At(target)),
                e => handled = e, e => handled = e, e => handled = e, e => handled = e, e => handled = e, e => handled = e);

            Assert.IsType(expected, handled);
            // A refused patch must not leave a partial "target" file behind.
            Assert.False(File.Exists(At("target")));
        }

        [Fact]
        public void TurboPatchFilePatchesTheFileInPlace()
        {
            File.WriteAllText(At("file"), string.Concat(Enumerable.Repeat("turbo patch basis\n", 200)));
            File.WriteAllText(At("new"), string.Concat(Enumerable.Repeat("turbo patch basis\n", 150)) + "patched\n");
            string delta = Delta(At("file"), At("new"));
            // The turbo patch file is the ASCII bytes "TURBOPATCH" followed by the librsync delta
            // from the file's content to the new content.
            File.WriteAllBytes(At("turbo"), "TURBOPATCH"u8.ToArray().Concat(File.ReadAllBytes(delta)).ToArray());

            Get<TurboPatchFileDelegate>()(new Path(At("file")), new Path(At("turbo")), null, null, null, null, null, null);

            // The basis file itself now holds the new content, with no separate target path given.
            Assert.Equal(File.ReadAllBytes(At("new")), File.ReadAllBytes(At("file")));
        }
    }
}
