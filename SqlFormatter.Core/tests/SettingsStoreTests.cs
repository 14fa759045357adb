/*
 * Checks that SettingsStore round-trips FormattingOptions through a JSON file. A missing file
 * loads defaults, Save creates missing folders and replaces the whole file, and out-of-range or
 * unparsable settings are refused on both Load and Save. Each test works in its own temporary
 * folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using SqlFormatter.Core;
using Xunit;

namespace SqlFormatter.Core.Tests
{
    public sealed class SettingsStoreTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test writes under a fresh GUID folder
        /// and never sees another test's file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "SqlFormatterTests", Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(folder)) Directory.Delete(folder, true); }

        [Fact]
        public void MissingFileGivesDefaults()
        {
            var options = new SettingsStore(Path.Combine(folder, "settings.json")).Load();
            Assert.Equal(4, options.IndentSize);
            Assert.Equal(KeywordCase.Upper, options.KeywordCase);
        }

        [Fact]
        public void SaveCreatesAndReplacesTheFile()
        {
            var store = new SettingsStore(Path.Combine(folder, "new", "settings.json"));
            store.Save(new FormattingOptions { IndentSize = 2, KeywordCase = KeywordCase.Lower, LeadingCommas = true });
            var first = store.Load();
            Assert.Equal(2, first.IndentSize);
            Assert.Equal(KeywordCase.Lower, first.KeywordCase);
            Assert.True(first.LeadingCommas);
            // Only two properties are set here, yet IndentSize reads back as 4 below, so Save
            // writes the whole object rather than merging into the stored one.
            store.Save(new FormattingOptions { UseTabs = true, BlankLineBetweenBatches = false });
            var second = store.Load();
            Assert.True(second.UseTabs);
            Assert.False(second.BlankLineBetweenBatches);
            Assert.Equal(4, second.IndentSize);
            // A single file in the folder shows that replacing the settings leaves no temporary or
            // backup file beside it.
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "new")));
        }

        [Fact]
        public void InvalidSettingsAreRefused()
        {
            var path = Path.Combine(folder, "settings.json");
            var store = new SettingsStore(path);
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, "{\"IndentSize\":12,\"KeywordCase\":1}");
            Assert.Throws<ArgumentException>(() => store.Load());
            File.WriteAllText(path, "not json");
            Assert.ThrowsAny<SerializationException>(() => store.Load());
            File.Delete(path);
            // A refused Save throws before writing, which the next assertion confirms by finding
            // no file.
            Assert.Throws<ArgumentException>(() => store.Save(new FormattingOptions { IndentSize = 9 }));
            Assert.False(File.Exists(path));
        }
    }
}
