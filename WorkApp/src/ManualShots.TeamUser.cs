/*
 * Can reports whether the given permission is contained in Permissions.
 */
using Work.Model;

namespace Work.App;

internal static partial class ManualShots
{
    private sealed partial class TeamStore
    {
        public User CurrentUser { get; }

        public bool Can(string permission) => Permissions.Contains(permission);
    }
}
