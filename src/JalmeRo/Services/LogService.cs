using System.Collections.ObjectModel;
using JalmeRo.Models;

namespace JalmeRo.Services;

/// <summary>
/// Gemeinsames Protokoll der App. Wird auch aus Hintergrund-Threads beschrieben; die App bindet
/// Entries mit derselben Sperre (Lock) an die Oberfläche.
/// </summary>
public static class LogService
{
    public static readonly object Lock = new();

    /// <summary>Neueste Einträge zuerst.</summary>
    public static ObservableCollection<LogEntry> Entries { get; } = new();

    public static event Action<LogEntry>? Added;

    public static void Info(string source, string message) => Add("Info", source, message);
    public static void Success(string source, string message) => Add("OK", source, message);
    public static void Error(string source, string message) => Add("Fehler", source, message);

    private static void Add(string level, string source, string message)
    {
        var entry = new LogEntry { Level = level, Source = source, Message = message };
        lock (Lock) Entries.Insert(0, entry);
        Added?.Invoke(entry);
    }
}
