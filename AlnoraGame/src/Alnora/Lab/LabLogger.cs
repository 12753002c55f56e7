using Godot;
using System;
using System.Collections.Generic;

namespace Alnora.Lab;

/// <summary>
/// Logger that collects engine and script errors into an in-memory buffer while capturing is
/// active, so lab tests can check which errors fired. Only errors are captured; non-error
/// messages are ignored.
/// </summary>
public sealed partial class LabLogger : Logger
{
    private readonly object _lock = new();
    /// <summary>
    /// Null while not capturing; every access goes through _lock because engine logging can arrive
    /// on any thread.
    /// </summary>
    private List<string>? _cur;

    /// <summary>Start capturing.</summary>
    public void Begin()
    {
        lock (_lock) _cur = new List<string>();
    }

    /// <summary>Stop capturing and return collected errors.</summary>
    public List<string> End()
    {
        lock (_lock)
        {
            // End without a matching Begin returns an empty list instead of null, and a second End
            // does the same.
            var r = _cur ?? new List<string>();
            _cur = null;
            return r;
        }
    }

    // Override _LogError: captures engine errors formatted with file:line for filtering.
    public override void _LogError(
        string function,
        string file,
        int line,
        string code,
        string rationale,
        bool editorNotify,
        int errorType,
        Godot.Collections.Array<Godot.ScriptBacktrace> scriptBacktraces)
    {
        lock (_lock)
        {
            if (_cur == null) return;
            // Some engine errors carry only the failing expression in code, so it stands in when
            // rationale is empty.
            string msg = string.IsNullOrEmpty(rationale) ? code : rationale;
            _cur.Add($"{msg} ({System.IO.Path.GetFileName(file)}:{line})");
        }
    }

    // Override _LogMessage to skip non-error messages — only track errors.
    public override void _LogMessage(string message, bool error)
    {
        // Returns before locking, so ordinary prints never contend with the capture lock.
        if (!error) return;
        lock (_lock)
        {
            if (_cur == null) return;
            // Trims the trailing newline the engine appends so entries compare cleanly.
            _cur.Add(message.TrimEnd());
        }
    }
}
