/*
 * The user record of the store: sign-in email, display name, role and whether still active.
 */
namespace Work.Model;

public sealed record User
{
    public long Id { get; init; }
    public string Email { get; init; } = "";
    public string Name { get; init; } = "";
    public string Role { get; init; } = Roles.Worker;
    public bool Active { get; init; } = true;
}
