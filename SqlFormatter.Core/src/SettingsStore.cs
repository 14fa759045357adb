/*
 * Persists FormattingOptions as JSON, by default in settings.json under the local application data
 * folder. Load returns defaults when the file is absent and validates whatever it reads. Save
 * validates first, writes to a temp file beside the target and then swaps it in, so the target is
 * only ever replaced by a fully written file.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace SqlFormatter.Core
{
    public sealed class SettingsStore
    {
        public string FilePath { get; }
        public SettingsStore(string filePath = null) { FilePath = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SsmsSqlFormatter", "settings.json"); }
        public FormattingOptions Load()
        {
            if (!File.Exists(FilePath)) return new FormattingOptions();
            using (var stream = File.OpenRead(FilePath)) {
                var options = (FormattingOptions)new DataContractJsonSerializer(typeof(FormattingOptions)).ReadObject(stream);
                if (options == null) throw new InvalidDataException("Файл настроек пуст.");
                options.Validate(); return options;
            }
        }
        public void Save(FormattingOptions options)
        {
            options.Validate();
            var directory = Path.GetDirectoryName(Path.GetFullPath(FilePath));
            Directory.CreateDirectory(directory);
            // The GUID suffix keeps concurrent saves from sharing a temp name. A successful
            // Replace or Move consumes the temp file, so the finally block only deletes one left
            // behind by a failure.
            var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var stream = File.Create(temp)) new DataContractJsonSerializer(typeof(FormattingOptions)).WriteObject(stream, options);
                // Replace is the only atomic publish operation when the destination already exists.
                if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
                else File.Move(temp, FilePath);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }
}
