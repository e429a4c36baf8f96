/// <summary>
/// The kinds of block. Spawners, zones and the construction site each filter by type.
/// </summary>
public enum ResourceType
{
    Wood,
    Stone
}
