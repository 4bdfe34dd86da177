/*
 * Contract for a shared busy state with a message and a percentage, driven by Begin, Report,
 * ReportWithProgress and End, and announced through StateChanged.
 */
using System;

namespace Dranotra.FENRAZO.AdminCenter.Services
{
    public interface IProgressService
    {
        bool IsBusy { get; }
        string? Message { get; }
        int Percentage { get; }

        void Begin(string message);
        void Report(string? message);
        void ReportWithProgress(string? message, int percentage);
        void End();

        event EventHandler? StateChanged;
    }
}
