/// <summary>
/// Defines four client states with fixed integer values; Missing is 0, so default(ClientState) is
/// Missing.
/// </summary>
internal enum ClientState
{
    Missing = 0,
    Unknown = 1,
    Patchable = 2,
    Current = 3,
}
