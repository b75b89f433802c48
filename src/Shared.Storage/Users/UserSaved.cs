/*
 * Holds one user's state from before and after a save, where either side may be null but not both.
 */
using System;

namespace Shared.Storage.Users
{
    public class UserSaved
    {
        /// <summary>
        /// Takes the id from the before state when present and otherwise from the after state,
        /// which the constructor guarantees is set.
        /// </summary>
        public int UserId => UserBeforeSave?.UserId ?? UserAfterSave.UserId;
        public ServerUser UserBeforeSave { get; }
        public ServerUser UserAfterSave { get; }

        public UserSaved(ServerUser userBeforeSave, ServerUser userAfterSave)
        {
            if (userBeforeSave == null && userAfterSave == null)
                throw new ArgumentNullException(nameof(userAfterSave));

            UserBeforeSave = userBeforeSave;
            UserAfterSave = userAfterSave;
        }
    }
}
