/*
 * Implements a database lock whose value is JSON holding a process id and name. A lock belongs to
 * a process when both the id and the name match, with the name compared ignoring case. The name
 * comes from the optional name provider when it returns one, and from the process otherwise. The
 * ownership check compares the lock against the current process. The liveness check compares it
 * against every running process.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Logging;
using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Json;

namespace Shared.Storage.DatabaseInitialization.Locking
{
  public class ProcessDatabaseLockProvider : IDatabaseLockProvider
  {
    private readonly IDatabaseLockCurrentProcessNameProvider _currentProcessNameProvider;

    public ProcessDatabaseLockProvider(IDatabaseLockCurrentProcessNameProvider currentProcessNameProvider = null)
    {
      _currentProcessNameProvider = currentProcessNameProvider;
    }

    public bool IsLockOwnedByMe(string value)
    {
      if (value == null)
      {
        // A null lock value is owned by no one.
        return false;
      }
      using (var currentProcess = Process.GetCurrentProcess())
      {
        return LockBelongsToProcess(CreateDto(value), currentProcess, () => _currentProcessNameProvider?.GetCurrentProcessName());
      }
    }

    public Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default)
    {
      if (value == null)
      {
        return Task.FromResult(false);
      }
      var databaseLock = CreateDto(value);
      var processes = Process.GetProcesses();
      try
      {
        // When the provider returns a name, that name is compared for every process instead of
        // each process's own name.
        return Task.FromResult(processes.Any(p => LockBelongsToProcess(databaseLock, p, () => _currentProcessNameProvider?.GetCurrentProcessName())));
      }
      finally
      {
        // Every Process object is disposed, whatever the result.
        foreach (var process in processes)
        {
          process.Dispose();
        }
      }
    }

    public string CreateLock()
    {
      using (var currentProcess = Process.GetCurrentProcess())
      {
        return JsonConvert.SerializeObject(
          new ProcessDatabaseLockDto
          {
            ProcessId = currentProcess.Id,
            ProcessName = _currentProcessNameProvider?.GetCurrentProcessName() ?? currentProcess.ProcessName
          },
          JsonSettings.Default);
      }
    }

    private bool LockBelongsToProcess(ProcessDatabaseLockDto databaseLock, Process process, Func<string> getProcessName = null)
    {
      // Reading the id or name of another process can throw. Such errors are logged and counted as
      // no match.
      try
      {
        // A value that deserializes to null fails the id comparison first, so the name comparison
        // is never reached.
        return process.Id == databaseLock?.ProcessId &&
          string.Equals(getProcessName?.Invoke() ?? process.ProcessName, databaseLock.ProcessName, StringComparison.OrdinalIgnoreCase);
      }
      catch (Exception e)
      {
        ApplicationLog.WriteError(e);
        return false;
      }
    }

    private ProcessDatabaseLockDto CreateDto(string value)
    {
      return JsonConvert.DeserializeObject<ProcessDatabaseLockDto>(value);
    }
  }
}
