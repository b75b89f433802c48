/*
 * This serializable record identifies a process by its id and name.
 */
using Newtonsoft.Json;



namespace Shared.Storage.DatabaseInitialization.Locking
{
  public class ProcessDatabaseLockDto
  {
    public int ProcessId { get; set; }
    public string ProcessName { get; set; }
  }
}
