// Stand-in for Unity Localization and the Addressables handle it returns (outside code). String
// tables are JSON files (key to text) shipped with the program under Localization/, named
// "<table>.<locale code>.json"; a table loads on the frame after it is asked for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Localization
{
    /// <summary>A language, named by its code ("en", "de").</summary>
    public class Locale
    {
        private Locale(string code) => Identifier = new LocaleIdentifier(code);

        public LocaleIdentifier Identifier { get; }

        public static Locale CreateLocale(string code) => new Locale(code);

        public override string ToString() => Identifier.Code;
    }

    /// <summary>A locale's code.</summary>
    public readonly struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) => Code = code;

        public string Code { get; }
    }
}

namespace UnityEngine.Localization.Settings
{
    /// <summary>The selected locale and the string tables.</summary>
    public static class LocalizationSettings
    {
        private static Locale selectedLocale = Locale.CreateLocale("en");

        /// <summary>Raised when another locale is selected.</summary>
        public static event Action<Locale> SelectedLocaleChanged;

        /// <summary>The locale the tables load for; "en" until another is selected.</summary>
        public static Locale SelectedLocale
        {
            get => selectedLocale;
            set
            {
                if (ReferenceEquals(selectedLocale, value))
                {
                    return;
                }
                selectedLocale = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        public static LocalizedStringDatabase StringDatabase { get; } = new LocalizedStringDatabase();
    }

    /// <summary>Loads string tables for the selected locale.</summary>
    public class LocalizedStringDatabase
    {
        internal LocalizedStringDatabase() { }

        /// <summary>Starts loading the table for the selected locale; it completes on the next frame.</summary>
        public AsyncOperationHandle<StringTable> GetTableAsync(string tableName)
        {
            var load = new TableLoad(tableName, LocalizationSettings.SelectedLocale.Identifier.Code);
            return new AsyncOperationHandle<StringTable>(load.Result);
        }

        /// <summary>Reads the table's file when the host polls it, then completes the handle.</summary>
        private sealed class TableLoad : AsyncOperation
        {
            private readonly string path;

            public TableLoad(string tableName, string code)
            {
                path = Path.Combine(AppContext.BaseDirectory, "Localization", $"{tableName}.{code}.json");
            }

            public HandleState<StringTable> Result { get; } = new HandleState<StringTable>();

            protected override bool Poll()
            {
                StringTable table = null;
                try
                {
                    if (File.Exists(path))
                    {
                        table = new StringTable(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)));
                    }
                }
                catch (Exception)
                {
                    // A table that can't be read fails the load as a missing one does.
                    table = null;
                }
                Result.Complete(table);
                return true;
            }
        }
    }
}

namespace UnityEngine.Localization.Tables
{
    /// <summary>One locale's texts by key.</summary>
    public class StringTable
    {
        private readonly Dictionary<string, string> entries;

        internal StringTable(Dictionary<string, string> entries) => this.entries = entries ?? new Dictionary<string, string>();

        /// <summary>The entry for the key, or null when the table has none.</summary>
        public StringTableEntry GetEntry(string key) =>
            key != null && entries.TryGetValue(key, out var text) ? new StringTableEntry(text) : null;
    }

    /// <summary>One text of a table.</summary>
    public class StringTableEntry
    {
        private readonly string text;

        internal StringTableEntry(string text) => this.text = text;

        public string GetLocalizedString() => text;

        /// <summary>The text with {0}, {1}... replaced by the arguments (invariant culture).</summary>
        public string GetLocalizedString(params object[] args) =>
            args == null || args.Length == 0 ? text : string.Format(CultureInfo.InvariantCulture, text, args);
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>Where an operation stands.</summary>
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed,
    }

    /// <summary>
    /// A handle to an operation that completes on a later frame. Copies share the operation, so
    /// Completed can be subscribed on any copy; subscribing after completion calls back at once.
    /// </summary>
    public readonly struct AsyncOperationHandle<TObject> where TObject : class
    {
        private readonly HandleState<TObject> state;

        internal AsyncOperationHandle(HandleState<TObject> state) => this.state = state;

        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add => state.Subscribe(this, value);
            remove => state.Unsubscribe(value);
        }

        public AsyncOperationStatus Status => state.Status;

        public TObject Result => state.Result;
    }

    /// <summary>The state every copy of a handle shares.</summary>
    internal sealed class HandleState<TObject> where TObject : class
    {
        private readonly List<Action<AsyncOperationHandle<TObject>>> completed = new();

        public AsyncOperationStatus Status { get; private set; }

        public TObject Result { get; private set; }

        public void Subscribe(AsyncOperationHandle<TObject> handle, Action<AsyncOperationHandle<TObject>> callback)
        {
            if (Status == AsyncOperationStatus.None)
            {
                completed.Add(callback);
            }
            else
            {
                callback?.Invoke(handle);
            }
        }

        public void Unsubscribe(Action<AsyncOperationHandle<TObject>> callback) => completed.Remove(callback);

        /// <summary>Succeeds with the result, or fails when there is none; then calls back, logging what a callback throws.</summary>
        public void Complete(TObject result)
        {
            Result = result;
            Status = result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            var handle = new AsyncOperationHandle<TObject>(this);
            foreach (var callback in completed.ToArray())
            {
                try
                {
                    callback?.Invoke(handle);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            completed.Clear();
        }
    }
}
