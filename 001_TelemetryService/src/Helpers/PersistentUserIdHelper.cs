/*
 * Keeps one process-wide user id, fixed by the first meaningful value it is given.
 */
using System.Security.Principal;

namespace TelemetryService.Helpers
{
  public static class PersistentUserIdHelper
  {
    private static string _persistedUserId;

    public static string GetPersistedUserId()
    {

      return _persistedUserId;
    }

    public static void SetPersistedUserId(string userId)
    {

      // A blank id or "Unknown" can be replaced: Set("Unknown") then Set("42") stores "42", and a
      // later Set("7") is ignored.
      if (string.IsNullOrWhiteSpace(_persistedUserId) ||
          _persistedUserId == "Unknown")
      {
        _persistedUserId = userId;
      }

    }
  }
}
